namespace Ixrovik.Content.Contracts;

/// <summary>One recorded write of one field: the field, named by its identity or its name, and the native value
/// it held before the operation beside the one the operation left it holding.</summary>
public sealed class LegacyFieldChange
{
    /// <summary>Creates a recorded field change.</summary>
    /// <exception cref="ArgumentException">Neither a field identity nor a field name is supplied.</exception>
    public LegacyFieldChange(Guid fieldId, string? fieldName, string? previousNativeValue, string? newNativeValue)
    {
        // A whitespace-only name counts as no name, yet it is stored as given when an identity is
        // present.
        if (fieldId == Guid.Empty && string.IsNullOrWhiteSpace(fieldName))
        {
            throw new ArgumentException("A recorded field change names the field one way or the other.", nameof(fieldId));
        }
        FieldId = fieldId;
        FieldName = fieldName;
        PreviousNativeValue = previousNativeValue;
        NewNativeValue = newNativeValue;
    }

    /// <summary>The field's identity, or <see cref="Guid.Empty"/> where the record names the field by name alone.</summary>
    public Guid FieldId { get; }

    /// <summary>The field's name, where the record carries one.</summary>
    public string? FieldName { get; }

    /// <summary>The native value the field held before the operation.</summary>
    public string? PreviousNativeValue { get; }

    /// <summary>The native value the operation left the field holding.</summary>
    public string? NewNativeValue { get; }

    /// <summary>The value a replay in the given direction writes: the previous value for an undo, otherwise the new one.</summary>
    public string? ValueFor(ReplayDirection direction)
    {
        // Downward is the undo, so it writes the previous value; any other direction writes the
        // new one. Either may be null.
        return direction == ReplayDirection.Undo ? PreviousNativeValue : NewNativeValue;
    }
}
