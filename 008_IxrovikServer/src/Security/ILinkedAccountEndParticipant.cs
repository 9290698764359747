/*
 * Lets a component keyed by a provider name receive a LinkedAccountEnd and answer with a
 * LinkEndOutcome.
 */
namespace Ixrovik.Server.Security;

public interface ILinkedAccountEndParticipant
{
    string Provider { get; }

    Task<LinkEndOutcome> LinkEndedAsync(
        LinkedAccountEnd ended,
        CancellationToken cancellationToken);
}
