namespace Ixrovik.Typo3.Contracts;

/// <summary>
/// Stable reason words for a refused TYPO3 connection, rendered from and never parsed back out of display text.
/// </summary>
public static class Typo3ConnectionRefusals
{
    /// <summary>The guard's refusal: what the answer names is not a TYPO3 source at all.</summary>
    public const string NotTypo3 = "not-typo3";

    /// <summary>The configured workspace is not one that is served.</summary>
    public const string WorkspaceNotServed = "workspace-not-served";

    /// <summary>The backend group that opts in to the connection is missing.</summary>
    public const string OptInGroupMissing = "opt-in-group-missing";
}
