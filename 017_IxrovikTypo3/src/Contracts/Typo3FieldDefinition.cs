using Ixrovik.Content;
using Ixrovik.Typo3.Protocol.Answers;

namespace Ixrovik.Typo3.Contracts;


/// <summary>
/// One TYPO3 field as shown to the editor.
/// </summary>
internal sealed record Typo3FieldDefinition(string Name, string Table,
    SchemaField Schema, ContentFieldKind Kind, string? ReadOnlyReason,
    Guid FieldId, int Order, string? Tab, int TabOrder)
{
    /// <summary>User-facing TYPO3 field label.</summary>
    public string Label => string.IsNullOrWhiteSpace(Schema.Label) ? Name : Schema.Label;

    /// <summary>Whether the field's translation mode is `exclude`.</summary>
    public bool Shared => string.Equals(Schema.Translation, "exclude",
        StringComparison.Ordinal);

    /// <summary>TYPO3 required flag copied as a hint.</summary>
    public bool Required => Schema.Required;
}
