namespace Ixrovik.Changes;

/// <summary>
///     One field's change: its prior value, its new value, and whether the field was removed.
/// </summary>
public sealed class ContentFieldChangeInfo
{
    /// <summary>
    /// RemoveField marks a field removal; Value may then be null.
    /// </summary>
    public ContentFieldChangeInfo(Guid fieldId, string? originalValue, string? value, bool removeField)
    {
        FieldId = fieldId;
        OriginalValue = originalValue;
        Value = value;
        RemoveField = removeField;
    }

    public Guid FieldId { get; }
    public string? OriginalValue { get; }
    public string? Value { get; }
    public bool RemoveField { get; }
}
