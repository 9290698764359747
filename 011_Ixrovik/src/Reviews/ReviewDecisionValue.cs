namespace Ixrovik.Reviews;

/// <summary>
/// A reviewer's decision.
/// </summary>
public enum ReviewDecisionValue
{
    /// <summary>
    /// Only two outcomes; a review with no decision carries no value here.
    /// </summary>
    Approved,
    Rejected
}
