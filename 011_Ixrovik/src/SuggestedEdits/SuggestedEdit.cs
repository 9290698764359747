/*
 * Holds one suggested field edit: the page coordinate (store, id, language, version), the target
 * item coordinate, the field, its old and new values, and authorship and status data.
 */
namespace Ixrovik.SuggestedEdits;

public class SuggestedEdit
{
    public Guid Id { get; set; }

    /// <summary>
    /// Non-null exactly when SuggestedEditIdentity.IsQualified rejects the record, so any missing
    /// store, language or id, or a negative version, makes the edit read-only.
    /// </summary>
    public string? ReadOnlyReason => SuggestedEditIdentity.IsQualified(this)
        ? null
        : "Unresolved legacy suggestion provenance.";

    public Guid MainItemId { get; set; }

    public string? MainItemStore { get; set; }

    public string? MainItemLanguage { get; set; }

    public int MainItemVersion { get; set; }

    public string? MainItemName { get; set; }

    public string? Type { get; set; }

    public Guid ItemId { get; set; }

    public string? TargetStore { get; set; }

    public string? ItemLanguage { get; set; }

    /// <summary>
    /// Null means no target version was recorded; IsQualified accepts null but rejects a negative
    /// value.
    /// </summary>
    public int? ItemVersion { get; set; }

    public string? ItemName { get; set; }

    public Guid FieldId { get; set; }

    public string? OldValue { get; set; }

    public string? NewValue { get; set; }

    public string? Author { get; set; }

    public string? AuthorDisplayName { get; set; }

    public DateTime Created { get; set; }

    public string? Status { get; set; }

    public string? UpdatedBy { get; set; }

    public DateTime Updated { get; set; }

    public string? Comments { get; set; }
}
