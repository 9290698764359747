using Ixrovik.Server.Security;

namespace Ixrovik.Typo3.Server.People;

/// <summary>
/// Ending a TYPO3 link leaves nothing to do at the CMS.
/// </summary>
internal sealed class Typo3LinkEndParticipant : ILinkedAccountEndParticipant
{
    /// <inheritdoc />
    public string Provider => "typo3";

    /// <inheritdoc />
    public Task<LinkEndOutcome> LinkEndedAsync(LinkedAccountEnd ended, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ended);
        return Task.FromResult(LinkEndOutcome.NothingAtCms);
    }
}
