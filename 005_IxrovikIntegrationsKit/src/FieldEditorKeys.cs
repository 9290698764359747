using Ixrovik.Content;

namespace Ixrovik.Integrations.Kit;

/// <summary>
/// The editor key a field of a generic kind is edited with, the same for every integration: the editor's own field
/// type names, lower-case. A kind with no generic editor has none, and the integration names its native one.
/// </summary>
public static class FieldEditorKeys
{
    /// <summary>The editor key for <paramref name="kind"/>, or null where the kind has no generic editor.</summary>
    public static string? Of(ContentFieldKind kind) => kind switch
    {
        ContentFieldKind.Text => "single-line text",
        ContentFieldKind.MultilineText => "multi-line text",
        ContentFieldKind.RichText => "rich text",
        ContentFieldKind.Boolean => "checkbox",
        ContentFieldKind.Integer => "integer",
        ContentFieldKind.Number => "number",
        ContentFieldKind.Date => "date",
        ContentFieldKind.DateTime => "datetime",
        ContentFieldKind.Image => "image",
        ContentFieldKind.Link => "general link",
        ContentFieldKind.Reference => "droplink",
        ContentFieldKind.ReferenceList => "multilist",
        ContentFieldKind.Attachment => "file",
        _ => null,
    };
}
