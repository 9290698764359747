namespace Ixrovik.Content.Contracts;

using Ixrovik.Utils;

/// <summary>
/// One outbound link a content store states: which source item, which
/// target item, under which field.
/// </summary>
public sealed class ContentLinkRow
{
    public ContentLinkRow(
        ContentRef source,
        ContentRef target,
        string fieldName,
        ContentReferenceKind kind,
        Guid? fieldId = null)
    {
        Source = source ?? throw new ArgumentNullException(nameof(source));
        // Source and target are not required to belong to the same store.
        Target = target ?? throw new ArgumentNullException(nameof(target));
        FieldName = ContentArguments.Required(fieldName, nameof(fieldName));
        if (!Enum.IsDefined(typeof(ContentReferenceKind), kind))
            throw new ArgumentOutOfRangeException(nameof(kind));
        Kind = kind;
        // Guid.Empty counts as no field identity, as it does in FieldValue.
        FieldId = fieldId == Guid.Empty ? null : fieldId;
    }

    /// <summary>The store's source for the relationship.</summary>
    public ContentRef Source { get; }

    /// <summary>The store's target for the relationship.</summary>
    public ContentRef Target { get; }

    /// <summary>The store's name for the linking field.</summary>
    public string FieldName { get; }

    /// <summary>Whether the target is content or media.</summary>
    public ContentReferenceKind Kind { get; }

    /// <summary>The store's stable identity for the linking field, or absent
    /// when it does not have one.</summary>
    public Guid? FieldId { get; }
}
