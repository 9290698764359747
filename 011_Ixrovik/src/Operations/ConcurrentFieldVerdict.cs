namespace Ixrovik.Operations;

/// <summary>How a field stands against the base its writer read.</summary>
public enum ConcurrentFieldVerdict
{
    /// <summary>The field still holds the value the writer read.</summary>
    Unchanged,

    /// <summary>The field already holds the value the writer writes.</summary>
    AlreadyWritten,

    /// <summary>Someone else changed the field after the writer read it.</summary>
    ChangedByOthers
}
