namespace Ixrovik.Operations;

/// <summary>
/// Which editing surface a page runs on.
/// </summary>
public enum EditingRoute
{
    /// <summary>Whole-model solve-and-diff.</summary>
    Legacy,

    /// <summary>Operation apply against a revision.</summary>
    Contract
}
