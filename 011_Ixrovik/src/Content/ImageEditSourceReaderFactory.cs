using Ixrovik.Ai.Functions;
using Ixrovik.Content.Contracts;
using Ixrovik.ComponentProviders;
using Ixrovik.Operations;

namespace Ixrovik.Content;
using Editor;

/// <summary>
/// Constructed per snapshot (takes the invocation's schema guard). Resolves
/// which image field an image edit targets and the assigned asset's source
/// identity (parsed file path), reading components and locale items through
/// contract operations -- field descriptors return live LiveViews,
/// so reading re-resolves events through the factory rather than holding a
/// view across a completed mutation.
/// </summary>
public delegate Ixrovik.Content.Editor.IImageEditSourceReader ImageEditSourceReaderFactory(ISchemaRestrictionGuard guard, IMediaEditor media, ITraceLog log, Ixrovik.Services.IAgentDocumentRepository documents);
