namespace Ixrovik.Operations;

/// <summary>
/// What a concurrent editing session knows about one field by the time it sends its write, reconciled
/// against what the page held when that user last read it.
/// </summary>
public enum ConcurrentFieldVerdict
{
    /// <summary>The intervening edits never touched this field.</summary>
    AsRead,

    /// <summary>Someone else's edit reached this field but the persisted value already equals what was
    /// just written.</summary>
    Converged,

    /// <summary>Someone else's edit changed this field under the value the user read before writing
    /// into it.</summary>
    ChangedByOthers
}
