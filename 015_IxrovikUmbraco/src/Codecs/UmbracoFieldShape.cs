using Ixrovik.Content;

namespace Ixrovik.Umbraco.Codecs;

/// <summary>
/// What Umbraco does with a property editor's value, stated in the vocabulary an agent
/// understands. Read only from the editor and its configuration, never from the property's
/// current value, which is empty exactly where the kind is needed.
/// </summary>
public sealed record UmbracoFieldShape(
    UmbracoFieldRole Role,
    ContentFieldKind Kind,
    string EditorAlias,
    IReadOnlyList<string>? AllowedValues = null,
    bool Multiple = false,
    string? ReadOnlyReason = null);
