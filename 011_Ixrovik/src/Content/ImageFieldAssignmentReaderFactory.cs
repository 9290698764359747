using Ixrovik.ComponentProviders;

namespace Ixrovik.Content;
using Editor;

/// <summary>
/// Reads asset-to-field assignments through committed content state, following an
/// unassigned media module to its media library item.
/// Constructed per snapshot (captures the invocation's page lookup).
/// </summary>
public delegate Ixrovik.Content.Editor.IImageFieldAssignmentReader ImageFieldAssignmentReaderFactory(IPageItemLookup lookup);
