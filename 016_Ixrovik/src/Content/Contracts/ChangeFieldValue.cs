namespace Ixrovik.Content.Contracts;

/// <summary>
/// One field's change: its value before, its value after, and whether the
/// field was removed.
/// </summary>
public sealed class ChangeFieldValue
{
    public ChangeFieldValue(
        Guid fieldId,
        string? originalValue,
        string? value,
        bool removed)
    {
        FieldId = fieldId;
        OriginalValue = originalValue;
        // A removed field always has a null Value, whatever was passed; the original value is
        // still kept.
        Value = removed ? null : value;
        Removed = removed;
    }

    public Guid FieldId { get; }

    public string? OriginalValue { get; }

    /// <summary>The new value; <c>null</c> when the field was removed.</summary>
    public string? Value { get; }

    public bool Removed { get; }
}
