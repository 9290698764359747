using Microsoft.Extensions.Logging.Abstractions;

namespace Ixrovik.Server.Security;

/// <summary>
/// Ends a Ixrovik subject's linked accounts at the CMS: the runtime half of disabling an
/// account, an account deletion, the person unlinking, and a link being replaced. The vault is
/// the source of truth, and a CMS holds a copy of the token the host never sees: without this,
/// the copy survives every one of those causes. The linked-account sweep (see
/// <see cref="LinkedAccountEndSweep"/>) ends the links of accounts disabled or deleted
/// elsewhere through this type as well.
/// </summary>
/// <remarks>
/// Each provider carries its own mechanism for ending a link at the CMS;
/// <see cref="LinkEndOutcome"/> carries the result home. One fixed rule is applied before any
/// of that, here: the secret is ended at the CMS only when no other active link holds it.
/// When the other links cannot be read, the token is kept and the end is retried, so the
/// seam errs toward keeping the token.
/// </remarks>
internal sealed class LinkedAccountEnds
{
    /// <summary>The reason the account disabled hook passes: the account was disabled.</summary>
    public const string DisabledReason = "the account was disabled";

    /// <summary>The reason the account deleted hook passes: the account was deleted.</summary>
    public const string DeletedReason = "the account was deleted";

    /// <summary>The reason the person's own unlink passes.</summary>
    public const string UnlinkedReason = "the person unlinked it";

    /// <summary>The reason passed when a mount retired the link rows.</summary>
    public const string MountRetiredReason = "the mount it was linked through was disconnected or connected to another store";

    /// <summary>The reason a replacing link's save passes for the card it replaced.</summary>
    public const string ReplacedReason = "a new link replaced it";

    /// <summary>Why a linked account's provider has nothing to end it with on this host.</summary>
    internal const string NoParticipant = "no integration of the CMS is composed on this host";

    /// <summary>Why the vault is not composed on this host.</summary>
    private const string NoVault = "the linked-account vault is not composed on this host";

    /// <summary>Why the person's other links could not be read, so whether one still holds the secret is unknown.</summary>
    internal const string HoldersUnknown = "the person's other links could not be read, so another may still use the secret";

    private readonly IServiceProvider _services;

    private readonly ILogger<LinkedAccountEnds> _logger;

    /// <summary>
    /// Holds one token while a sweep is requested: released by a runtime ending, waited
    /// on by the sweep's interval (see <see cref="LinkedAccountEndSweep"/>).
    /// </summary>
    private readonly SemaphoreSlim _sweepRequested = new(0, 1);

    /// <summary>Creates the ends seam.</summary>
    /// <param name="services">Resolves the vault and the providers' participants on every call.</param>
    /// <param name="logger">Receives the per-record failure logging.</param>
    public LinkedAccountEnds(IServiceProvider services, ILogger<LinkedAccountEnds> logger)
    {
        _services = services;
        _logger = logger;
    }

    /// <summary>
    /// Ends every active link row of a subject, per record: revoked in the vault first
    /// (unusable on every node at once), then ended at the CMS (the secret is not ended there
    /// while another active link holds it). The subject's sessions are not touched.
    /// </summary>
    /// <remarks>
    /// A link the vault does not unlink when its record comes up (the person reconnected in the
    /// meantime) is left alone: revoking its record would unlink a reconnected account.
    /// </remarks>
    /// <param name="subjectId">The subject whose accounts ended.</param>
    /// <param name="reason">Why the links ended: the disabled or deleted reason, logged with each ending.</param>
    /// <returns>
    /// <see langword="true"/> when every link of the subject is ended, at the CMS too or only in
    /// the vault. <see langword="false"/> when some could not be ended at all (the vault could
    /// not be listed or a revoke failed): they are left to the sweep.
    /// </returns>
    public async Task<bool> EndAllAsync(Guid subjectId, string reason)
    {
        // A blank reason is refused because every log line of the ending carries it.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        ILinkedCmsTokenVault? vault;
        IReadOnlyList<ILinkedAccountEndParticipant> participants;
        IReadOnlyList<LinkedCmsTokenRecord> links;
        try
        {
            vault = _services.GetService<ILinkedCmsTokenVault>();
            if (vault is null)
            {
                // With no vault on this host there is nothing to revoke, so the ending counts as
                // complete and no sweep is requested.
                return true;
            }

            // Participants are listed once for the whole subject and shared by every record's CMS
            // end below.
            participants = _services.GetServices<ILinkedAccountEndParticipant>().ToList();
            // The listing is not cancellable, so an ending that has started is never cut short by
            // a token.
            links = await vault.ListActiveAsync(
                    provider: null,
                    scope: null,
                    subjectId: subjectId,
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "The linked accounts of subject {SubjectId} could not be listed to end them ({Reason}). No node answers them while the account is disabled or gone; the linked-account sweep ends them and retries until it can.",
                subjectId,
                reason);
            // A listing failure wakes the sweep now so the subject is retried without waiting out
            // the sweep interval.
            RequestSweep();
            return false;
        }

        // Each record is revoked in the vault before it is ended at the CMS: from there the link
        // is dead on every node whatever the participants manage.
        var revoked = 0;
        var left = 0;
        foreach (var link in links)
        {
            // Read the secret before it ends: the holder check compares tokens, and the revoked
            // record would leave the check nothing to compare against.
            string? secret = null;
            // A failed read leaves the secret null. The holder check then reports no holder, and
            // the participant gets no token copy to end.
            try
            {
                var credential = await vault.ReadCredentialAsync(link.Id, CancellationToken.None)
                    .ConfigureAwait(false);
                secret = credential?.Secret;
            }
            catch (Exception exception)
            {
                _logger.LogWarning(
                    exception,
                    "The {Provider} link {LinkId} of subject {SubjectId} could not be read before it ends; it is revoked in the vault only.",
                    link.Provider,
                    link.Id,
                    subjectId);
            }

            try
            {
                // False from the vault means the person reconnected since the listing. The record
                // is neither counted nor ended at the CMS.
                if (!await vault.UnlinkAsync(link, CancellationToken.None).ConfigureAwait(false))
                {
                    // The link is active again (the person reconnected): it is left alone.
                    continue;
                }

                revoked++;
            }
            catch (Exception exception)
            {
                // Only failed revokes count as left. CMS-side failures are retried in the
                // background and do not make this method return false.
                left++;
                _logger.LogError(
                    exception,
                    "The {Provider} link {LinkId} of subject {SubjectId} could not be revoked in the vault ({Reason}); the linked-account sweep retries it.",
                    link.Provider,
                    link.Id,
                    subjectId,
                    reason);
                continue;
            }

            // Reached only after a successful revoke, so the CMS end never runs for a record that
            // is still usable in the vault.
            await EndAtCmsAsync(
                    vault,
                    participants,
                    new LinkedAccountEnd(subjectId, link, secret, reason),
                    _logger)
                .ConfigureAwait(false);
            // Dropped as soon as the record's CMS end has been handed off, so the token copy is
            // not kept for the rest of the loop.
            secret = null;
        }

        if (links.Count > 0)
        {
            _logger.LogInformation(
                "Ended {Count} of {Listed} linked account(s) of subject {SubjectId} ({Left} left for the sweep): {Reason}.",
                revoked,
                links.Count,
                subjectId,
                left,
                reason);
        }

        // Example: 3 listed, 2 revoked, 1 reconnected, 0 failed returns true. A single failed
        // revoke returns false and requests a sweep.
        if (left == 0)
        {
            return true;
        }

        RequestSweep();
        return false;
    }

    /// <summary>
    /// A link the person ended with their own account: its CMS account ends like any other
    /// ending. Called after the vault revoked the record.
    /// </summary>
    /// <param name="services">The host's services: the vault and the composed providers.</param>
    /// <param name="link">The revoked record.</param>
    /// <param name="secret">The token copy read off the record before the revoke, if the node managed.</param>
    /// <returns>The CMS-side outcome.</returns>
    internal static Task<LinkEndOutcome> EndedByThePersonAsync(
        IServiceProvider services,
        LinkedCmsTokenRecord link,
        string? secret) => EndedOutsideAsync(services, link, secret, UnlinkedReason);

    /// <summary>
    /// A link a new one replaced: the card it replaced is revoked with the save, and its CMS
    /// account ends here when nothing remaining holds its secret. Best-effort: a failed end is
    /// logged.
    /// </summary>
    /// <param name="services">The host's services: the vault and the composed providers.</param>
    /// <param name="link">The revoked record the save replaced.</param>
    /// <param name="secret">The token copy read off the record before the save replaced it, if the node managed.</param>
    /// <returns>A task that completes when the CMS side has been ended or its failure logged.</returns>
    internal static Task EndedByReplacementAsync(
        IServiceProvider services,
        LinkedCmsTokenRecord link,
        string? secret) => EndedOutsideAsync(services, link, secret, ReplacedReason);

    /// <summary>
    /// Completes a link ended from outside a provider's own dispose path: resolves the vault and
    /// the participants, and ends the record at the CMS. Every miss degrades rather than fails,
    /// since the vault already ended the record on every node.
    /// </summary>
    /// <param name="services">The host's services: the vault and the composed providers.</param>
    /// <param name="link">The ended record.</param>
    /// <param name="secret">The token copy read off the record before it ended, if the node managed.</param>
    /// <param name="reason">Why the link ended, logged with the outcome.</param>
    private static async Task<LinkEndOutcome> EndedOutsideAsync(
        IServiceProvider services,
        LinkedCmsTokenRecord link,
        string? secret,
        string reason)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(link);
        // Without a logger factory the ending still runs; its logging goes nowhere.
        ILogger? factoryLogger = services.GetService<ILoggerFactory>()?.CreateLogger<LinkedAccountEnds>();
        var logger = factoryLogger ?? NullLogger.Instance;
        try
        {
            var vault = services.GetService<ILinkedCmsTokenVault>();
            if (vault is null)
            {
                // With no vault the holder check cannot run, so nothing is sent to the CMS.
                return LinkEndOutcome.NotSent(NoVault);
            }

            var participants = services.GetServices<ILinkedAccountEndParticipant>().ToList();
            return await EndAtCmsAsync(
                    vault,
                    participants,
                    new LinkedAccountEnd(link.SubjectId, link, secret, reason),
                    logger)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            logger.LogError(
                exception,
                "The {Provider} link {LinkId} of subject {SubjectId} was ended in the vault ({Reason}); ending it at the CMS failed.",
                link.Provider,
                link.Id,
                link.SubjectId,
                reason);
            // Only the exception's type name goes into the outcome; the exception itself is logged
            // just above.
            return LinkEndOutcome.Failed(exception.GetType().Name);
        }
    }

    /// <summary>
    /// Ends at the CMS the link rows a disconnect or reconnect of a mount binding retired.
    /// </summary>
    /// <remarks>
    /// Revoking is the durable act; ending the links at the CMS here follows, through each
    /// composed provider's ending participant. Best-effort: a failed end is logged.
    /// </remarks>
    /// <param name="revoked">The revoked rows with their secrets, read before the disconnect.</param>
    /// <returns>A task that completes once every row was tried at the CMS.</returns>
    internal async Task RetiredAsync(
        IReadOnlyList<(LinkedCmsTokenRecord Link, byte[]? Secret)> revoked)
    {
        ArgumentNullException.ThrowIfNull(revoked);
        // An empty list returns before any service is resolved and before the summary log, which
        // reads the first row's provider.
        if (revoked.Count == 0)
        {
            return;
        }

        try
        {
            var vault = _services.GetService<RuntimeLinkedCmsTokenStore>();
            var participants = _services.GetServices<ILinkedAccountEndParticipant>().ToList();
            // This path needs the concrete runtime store because it turns stored ciphertext into a
            // secret with SecretOf.
            if (vault is null || participants.Count == 0)
            {
                return;
            }

            foreach (var (link, ciphertext) in revoked)
            {
                await EndAtCmsAsync(
                        vault,
                        participants,
                        new LinkedAccountEnd(link.SubjectId, link, vault.SecretOf(ciphertext), MountRetiredReason),
                        _logger)
                    .ConfigureAwait(false);
            }

            // The summary names the first row's provider for the whole list.
            _logger.LogInformation(
                "Ended {Count} linked account(s) of a retired {Provider} mount binding at the CMS: {Reason}.",
                revoked.Count,
                revoked[0].Link.Provider,
                MountRetiredReason);
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "The linked accounts of a retired mount binding were revoked in the vault; ending them at the CMS failed.");
        }
    }

    /// <summary>
    /// Ends one vault-revoked record at the CMS: the secret unless another active link holds
    /// it; the holder check reads the vault (its active set and their credentials).
    /// </summary>
    /// <param name="vault">The vault the record lives in, source of the holder check's reads.</param>
    /// <param name="participants">Every composed provider's ending participant (the caller lists them once for a whole subject).</param>
    /// <param name="ended">Everything about the ending: who, the record, the secret, and why the link ended.</param>
    /// <param name="logger">Receives the logging.</param>
    /// <param name="delay">Waits between a retriable answer's retries (<see langword="null"/> uses <see cref="Task.Delay(TimeSpan)"/>); tests skip the waits.</param>
    /// <returns>
    /// The outcome across every composed integration of the link's provider, combined
    /// weakest-wins (<see cref="LinkEndOutcome.Weakest"/>), or the no-participant, holder-kept
    /// and holders-unknown outcomes when none was asked. A retriable answer or a failure is
    /// retried in the background within <see cref="ParticipantRetryDelays"/>; an exhausted retry
    /// logs an error.
    /// </returns>
    internal static async Task<LinkEndOutcome> EndAtCmsAsync(
        ILinkedCmsTokenVault vault,
        IReadOnlyList<ILinkedAccountEndParticipant> participants,
        LinkedAccountEnd ended,
        ILogger logger,
        Func<TimeSpan, Task>? delay = null)
    {
        var link = ended.Link;
        // Participants are matched to the link by ordinal provider name; a host may compose
        // several integrations of one provider, and each is asked.
        var mine = participants.Where(participant =>
                string.Equals(participant.Provider, link.Provider, StringComparison.Ordinal))
            .ToList();
        if (mine.Count == 0)
        {
            logger.LogWarning(
                "The {Provider} link {LinkId} of subject {SubjectId} was ended in the vault, but no integration of that CMS is composed on this host: nothing was sent to the CMS, and what the link holds there is not ended.",
                link.Provider,
                link.Id,
                ended.SubjectId);
            // NotSent here is not retried: no retry could reach a CMS this host has no integration
            // for.
            return LinkEndOutcome.NotSent(NoParticipant);
        }

        // The holder check runs once per ending, ahead of every integration's own end: whether
        // another link holds the secret is a fact about the link, not about which integration
        // ends the secret's copy.
        var holding = await AnotherLinkHoldingAsync(vault, link, ended.Secret).ConfigureAwait(false);
        // When another active link holds the same token, ending it at the CMS would break that
        // link. It is left for that link's own ending.
        if (holding.HolderId is { } holderId)
        {
            logger.LogInformation(
                "The secret of {Link} is still held by the person's {Provider} link {HolderId}, so it is not ended at the CMS now; it ends there when that link ends.",
                ended,
                link.Provider,
                holderId);
            return LinkEndOutcome.KeptForAnotherLink;
        }

        // An unreadable holder set never leads to an end now. Each participant gets a background
        // retry that checks again first.
        if (holding.Unknown)
        {
            // Keeping the secret is the safe side; the end is retried in the background.
            logger.LogWarning(
                "The {Provider} link {LinkId} of subject {SubjectId} was ended in the vault, but the person's other links could not be read, so whether one still uses its secret is unknown: it is kept at the CMS for now, and asked again in the background.",
                link.Provider,
                link.Id,
                ended.SubjectId);
            foreach (var participant in mine)
            {
                // Fire-and-forget: the caller returns at once, and the retry task logs its own
                // result.
                _ = RetryInBackgroundAsync(vault, participant, ended, logger, delay ?? (wait => Task.Delay(wait)));
            }

            return LinkEndOutcome.NotSent(HoldersUnknown);
        }

        // The outcome stays null only when the list is empty, and the early return above rules
        // that out.
        LinkEndOutcome? outcome = null;
        foreach (var participant in mine)
        {
            LinkEndOutcome ownOutcome;
            try
            {
                ownOutcome = await participant.LinkEndedAsync(ended, CancellationToken.None).ConfigureAwait(false);
                // A non-final answer is kept in the combined outcome and also retried in the
                // background.
                if (!ownOutcome.IsFinal)
                {
                    logger.LogWarning(
                        "Ending the {Provider} link {LinkId} of subject {SubjectId} at the CMS answered {Outcome} ({Reason}; {Participant}); the vault row is revoked, and the CMS end is retried in the background.",
                        link.Provider,
                        link.Id,
                        ended.SubjectId,
                        ownOutcome.Spelling,
                        ownOutcome.Reason,
                        participant.GetType().Name);
                    _ = RetryInBackgroundAsync(vault, participant, ended, logger, delay ?? (wait => Task.Delay(wait)));
                }
            }
            catch (Exception exception)
            {
                // The revoke stands; ending the copy at the CMS is retried.
                logger.LogWarning(
                    exception,
                    "Ending the {Provider} link {LinkId} of subject {SubjectId} at the CMS failed ({Participant}); the vault row is revoked, and the CMS end is retried in the background.",
                    link.Provider,
                    link.Id,
                    ended.SubjectId,
                    participant.GetType().Name);
                _ = RetryInBackgroundAsync(vault, participant, ended, logger, delay ?? (wait => Task.Delay(wait)));
                ownOutcome = LinkEndOutcome.Failed(exception.GetType().Name);
            }

            // The weakest answer wins, so one integration that did not finish makes the whole
            // ending report as not finished.
            outcome = outcome is null ? ownOutcome : LinkEndOutcome.Weakest(outcome, ownOutcome);
        }

        return outcome!;
    }

    /// <summary>
    /// Retries a kept or failed CMS end a few times in the background. Each retry re-runs the
    /// holder check: when another link came to hold the secret during the waits, the retry
    /// stops without ending it. Exhausted retries log an error: the token copy stays at the CMS.
    /// </summary>
    private static Task RetryInBackgroundAsync(
        ILinkedCmsTokenVault vault,
        ILinkedAccountEndParticipant participant,
        LinkedAccountEnd ended,
        ILogger logger,
        Func<TimeSpan, Task> delay) => Task.Run(async () =>
    {
        var link = ended.Link;
        Exception? lastError = null;
        LinkEndOutcome? lastOutcome = null;
        // Each attempt first waits its delay and then checks the holders again. The result is at
        // most three attempts over about 2.5 minutes in total.
        for (var attempt = 0; attempt < ParticipantRetryDelays.Count; attempt++)
        {
            try
            {
                // The wait comes before the first retry too, giving a transient CMS or vault
                // failure time to pass.
                await delay(ParticipantRetryDelays[attempt]).ConfigureAwait(false);
                var holding = await AnotherLinkHoldingAsync(vault, link, ended.Secret).ConfigureAwait(false);
                if (holding.HolderId is { } holderId)
                {
                    logger.LogInformation(
                        "The secret of {Link} is held again by the person's {Provider} link {HolderId} (a relink during the retry's wait), so it is not ended at the CMS; it ends there when that link ends.",
                        ended,
                        link.Provider,
                        holderId);
                    return;
                }

                // An unknown holder set uses up an attempt without asking the participant.
                if (holding.Unknown)
                {
                    // Still unknown: keep waiting between retries.
                    lastOutcome = LinkEndOutcome.NotSent(HoldersUnknown);
                    lastError = null;
                    continue;
                }

                var outcome = await participant.LinkEndedAsync(ended, CancellationToken.None)
                    .ConfigureAwait(false);
                if (outcome.IsFinal)
                {
                    logger.LogInformation(
                        "Ended the {Provider} link {LinkId} of subject {SubjectId} at the CMS on retry {Attempt} ({Outcome}; {Participant}).",
                        link.Provider,
                        link.Id,
                        ended.SubjectId,
                        attempt + 1,
                        outcome.Spelling,
                        participant.GetType().Name);
                    return;
                }

                // Keep the latest retriable answer and clear an earlier exception: the final
                // report must describe the participant's current answer.
                lastOutcome = outcome;
                lastError = null;
            }
            catch (Exception exception)
            {
                // An exception replaces any earlier retriable answer, so the final log reports
                // whatever the last attempt produced.
                lastOutcome = null;
                lastError = exception;
            }
        }

        // lastError is null when the last attempt gave an answer rather than throwing. The log
        // then carries that answer only.
        logger.LogError(
            lastError,
            "Ending the {Provider} link {LinkId} of subject {SubjectId} at the CMS failed {Attempts} more times ({Participant}; last answer: {LastAnswer}); the retries gave up. The vault row is revoked, so no node uses the link; what it holds at the CMS has to be ended there.",
            link.Provider,
            link.Id,
            ended.SubjectId,
            ParticipantRetryDelays.Count,
            participant.GetType().Name,
            lastOutcome is null ? "an error" : lastOutcome.Spelling + " (" + lastOutcome.Reason + ")");
    });

    /// <summary>
    /// Finds another active link of the provider on the same token when the secret is at hand:
    /// the caller reads it off the record before the record ends.
    /// </summary>
    /// <param name="vault">The vault the active set and the credentials are read from.</param>
    /// <param name="link">The link whose secret is being ended.</param>
    /// <param name="secret">The link's token, already read.</param>
    internal static Task<SecretHolding> AnotherLinkHoldingAsync(ILinkedCmsTokenVault vault, LinkedCmsTokenRecord link, string? secret)
    {
        // With no secret there is nothing to compare, so no holder is reported and the participant
        // may end whatever the link holds.
        if (string.IsNullOrEmpty(secret))
        {
            return Task.FromResult(SecretHolding.None);
        }

        // The secret is already read, so this lazy read costs nothing.
        return AnotherLinkHoldingAsync(vault, link, () => Task.FromResult<string?>(secret!));
    }

    /// <summary>
    /// Finds another active link of the same subject and provider whose token is the link's
    /// secret. Both sides of the match are read off the vault. Any failed read answers
    /// <see cref="SecretHolding.UnknownHolding"/>.
    /// </summary>
    /// <param name="vault">The vault whose active links are read.</param>
    /// <param name="link">The link whose secret is about to end.</param>
    /// <param name="secretOf">The target's own credential read (lazy: read only when there is another link to compare with).</param>
    /// <returns>The holder, or <see cref="SecretHolding.None"/> when nothing remaining holds it.</returns>
    internal static async Task<SecretHolding> AnotherLinkHoldingAsync(
        ILinkedCmsTokenVault vault,
        LinkedCmsTokenRecord link,
        Func<Task<string?>> secretOf)
    {
        ArgumentNullException.ThrowIfNull(vault);
        ArgumentNullException.ThrowIfNull(link);
        ArgumentNullException.ThrowIfNull(secretOf);

        try
        {
            IReadOnlyList<LinkedCmsTokenRecord> links = await vault.ListActiveAsync(
                    provider: link.Provider,
                    scope: null,
                    subjectId: link.SubjectId,
                    CancellationToken.None)
                .ConfigureAwait(false);

            // The link itself is excluded. Links that name different CMS users are skipped without
            // reading their credentials.
            var others = links.Where(other =>
                    other.Id != link.Id && MayHoldTheSameToken(other, link))
                .ToList();
            // When no other link is left to compare, the target's secret is never read.
            if (others.Count == 0)
            {
                return SecretHolding.None;
            }

            var secret = await secretOf().ConfigureAwait(false);
            if (string.IsNullOrEmpty(secret))
            {
                // An empty secret cannot match another link's token, so no holder is reported.
                return SecretHolding.None;
            }

            foreach (var other in others)
            {
                var credential = await vault.ReadCredentialAsync(other.Id, CancellationToken.None).ConfigureAwait(false);
                // Ordinal equality of the decrypted tokens decides holding; an unreadable other
                // credential gives null and does not match.
                if (string.Equals(credential?.Secret, secret, StringComparison.Ordinal))
                {
                    // The first match found wins; the remaining links are not read.
                    return new SecretHolding(other.Id, false);
                }
            }
        }
        catch (Exception)
        {
            // The other links cannot be read, so whether one holds the secret is unknown:
            // answering "no holder" could end a secret another link still uses.
            return SecretHolding.UnknownHolding;
        }

        return SecretHolding.None;
    }

    /// <summary>
    /// Whether two links could hold the same token, before the equal-secret comparison that
    /// decides it: only links that both name a CMS user, and name different ones, are ruled out.
    /// </summary>
    /// <param name="other">One active link of the same subject and provider.</param>
    /// <param name="link">The link whose token is about to end.</param>
    /// <returns><see langword="false"/> only when the two links name different CMS users.</returns>
    private static bool MayHoldTheSameToken(LinkedCmsTokenRecord other, LinkedCmsTokenRecord link) =>
        string.IsNullOrEmpty(other.CmsUserId)
        || string.IsNullOrEmpty(link.CmsUserId)
        || string.Equals(other.CmsUserId, link.CmsUserId, StringComparison.Ordinal);

    /// <summary>
    /// Wakes the linked-account sweep early, so that an ending left incomplete does not wait out
    /// the sweep's interval. Harmless when nothing waits: the latch keeps at most one pending
    /// request.
    /// </summary>
    internal void RequestSweep()
    {
        try
        {
            // With a maximum of one, many requests collapse into a single pending wake; the extra
            // Release throws and is swallowed below.
            _sweepRequested.Release();
        }
        catch (SemaphoreFullException)
        {
            // A request is already pending.
        }
    }

    /// <summary>Waits for a sweep request or the timeout, whichever comes first.</summary>
    /// <param name="timeout">The interval time the sweep would otherwise wait.</param>
    /// <param name="cancellationToken">Ends the wait with the host.</param>
    /// <returns><see langword="true"/> when a request arrived, otherwise <see langword="false"/>.</returns>
    internal Task<bool> WaitForSweepRequestAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // A successful wait takes the pending request, so requests made before the wait still wake
        // the sweep once.
        return _sweepRequested.WaitAsync(timeout, cancellationToken);
    }

    /// <summary>
    /// The background retries' waits before each attempt (about two and a half minutes in all).
    /// Tests substitute the delay function.
    /// </summary>
    internal static readonly IReadOnlyList<TimeSpan> ParticipantRetryDelays =
    [
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(2),
    ];

    /// <summary>
    /// What was found about the secret's other holders: who, or that the check could not tell.
    /// </summary>
    /// <param name="HolderId">The other link that holds the secret; <see langword="null"/> when nothing does.</param>
    /// <param name="Unknown">Some active link could not be read, so whether one holds the secret is unknown.</param>
    internal readonly record struct SecretHolding(long? HolderId, bool Unknown)
    {
        /// <summary>Nothing else holds the secret: the CMS token ends with the link.</summary>
        public static SecretHolding None { get; } = new(null, false);

        /// <summary>The check could not tell: the secret is kept at the CMS and rechecked later.</summary>
        public static SecretHolding UnknownHolding { get; } = new(null, true);
    }
}
