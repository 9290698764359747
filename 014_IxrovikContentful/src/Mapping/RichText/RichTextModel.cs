using System.Text.Json;
using Ixrovik.Contentful.Cda;

namespace Ixrovik.Contentful.Mapping.RichText;

/// <summary>
/// One authored position. The node type is retained independently so a canonical
/// Rich Text export remains comparable to this provider-independent representation.
/// </summary>
public sealed record RichTextElement(
    string NodeType,
    string Tag,
    RichTextContentModel Model,
    RichTextPosition Position);

/// <summary>An unresolved object/unknown node identified before metadata resolution.</summary>
public sealed record RichTextOpaqueKind(
    string NodeType,
    RichTextPosition Position,
    RichTextOpaqueTarget Target);
