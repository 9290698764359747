/*
 * Teardown runs in a fixed order: linked accounts are ended first, and then each participant
 * resolved from the service provider is told the subject id, user name and whether the account was
 * deleted. Failures while composing or calling participants are logged and not thrown. A failure
 * in the linked-account step reaches the caller, and no participant is notified.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ixrovik.Users;

namespace Ixrovik.Server.Security;

/// <summary>
/// Ends what runs for a disabled or deleted account: first the linked account
/// ends, then every registered account-end participant in turn. A participant
/// that fails is logged and the remaining participants still run.
/// </summary>
internal sealed class AccountEnds
{
    private readonly IServiceProvider _services;
    private readonly LinkedAccountEnds _links;
    private readonly ILogger<AccountEnds> _logger;

    public AccountEnds(
        IServiceProvider services,
        LinkedAccountEnds links,
        ILogger<AccountEnds> logger)
    {
        _services = services;
        _links = links;
        _logger = logger;
    }

    public async Task EndAsync(Guid subjectId, string userName, bool deleted)
    {
        await _links.EndAllAsync(
            subjectId,
            deleted ? "the account was deleted" : "the account was disabled").ConfigureAwait(false);
        IReadOnlyList<IAccountEndParticipant> participants;
        try
        {
            // Resolution is materialized inside the try so that a failure while building the
            // participants is caught here; in that case no participant is notified.
            participants = _services.GetServices<IAccountEndParticipant>().ToList();
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "What runs for the {Ended} account {UserName} could not be ended: its participants could not be composed.",
                deleted ? "deleted" : "disabled",
                userName);
            return;
        }

        foreach (var participant in participants)
        {
            try
            {
                // The subject id goes out as a hyphenated string ("D" format).
                await participant.AccountEndedAsync(subjectId.ToString("D"), userName, deleted).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.LogError(
                    exception,
                    "Ending what {Participant} keeps for the {Ended} account {UserName} failed.",
                    participant.GetType().Name,
                    deleted ? "deleted" : "disabled",
                    userName);
            }
        }
    }
}
