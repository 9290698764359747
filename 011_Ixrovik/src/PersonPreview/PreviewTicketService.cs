/*
 * Issues, redeems and checks per-person preview credentials in three stages. A mint stores the
 * hash of a short-lived one-use code with a grant naming the person, stamp, host, audience,
 * serving stores and any session, review or capture binding. A head's signed redemption spends
 * that code for a hashed ticket. Each gateway read is checked against the ticket, the host's live
 * entry and key, and the person's stamp, then slides the ticket. Throttle buckets guard every
 * stage, an in-memory nonce table refuses replayed signatures, and revocations, a purge and
 * outcome lookups work on the same store rows.
 */
using Microsoft.Extensions.Logging;

using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Preview;
using Ixrovik.Preview.Protocol.Signing;
using Ixrovik.Security;
using Ixrovik.UrlProviders;

namespace Ixrovik.PersonPreview;

/// <summary>
/// Ixrovik's preview gatekeeper for per-person preview (protocol version 2): it mints
/// one-use codes for a signed-in person, redeems them for tickets on a head's signed
/// request, and authorizes the gateway's reads against those tickets. A registry entry
/// takes part once it enables <see cref="RenderingHostEntry.PreviewTicket"/> and signs its
/// redemptions with <see cref="RenderingHostEntry.PreviewKey"/>; a store answers through its
/// <see cref="IPersonPreviewExtension"/>.
/// </summary>
public sealed class PreviewTicketService : IPersonPreviewTicketGateway
{
    // Remembers the nonces of signed redemptions until they expire, so none is presented twice.
    private sealed class PreviewNonces
    {
        /// <summary>
        /// Recorded means the nonce was stored. Replayed means the same key id and nonce is held
        /// with an expiry that has not passed. Full means the table is still at its cap after
        /// expired entries were dropped, and the caller answers that as a throttle.
        /// </summary>
        internal enum Outcome
        {
            Recorded,
            Replayed,
            Full
        }

        private readonly object _lock = new object();
        /// <summary>
        /// Maps key id plus nonce to the Unix second until which that pair counts as used; keys
        /// compare ordinally, so pairs that differ only in case are distinct entries.
        /// </summary>
        private readonly Dictionary<string, long> _nonces = new(StringComparer.Ordinal);
        /// <summary>
        /// Once this many pairs are held and none has expired, new pairs are refused rather than
        /// evicted, so a live nonce is never forgotten to make room.
        /// </summary>
        private const int MaxNonces = 4096;

        /// <summary>
        /// All work happens under one lock, so two concurrent redemptions with the same pair cannot
        /// both be recorded. Expiry is inclusive: a pair held until 1000 is Replayed at now 1000,
        /// and at 1001 it may be recorded again, overwriting the old value.
        /// </summary>
        public Outcome TryRecord(string keyId, string nonce, long validToUnixSeconds, long nowUnixSeconds)
        {
            // The NUL character joins the two parts so that each nonce is tracked per signing key.
            var key = keyId + "\0" + nonce;
            lock (_lock)
            {
                // Purge the expired entries only when the table is full.
                if (_nonces.Count >= MaxNonces)
                {
                    // The matches are copied with ToArray before removal, because removing from a
                    // Dictionary while enumerating it throws. Only entries strictly older than now
                    // go; one expiring exactly now stays.
                    foreach (var entry in _nonces.Where(entry => entry.Value < nowUnixSeconds).ToArray())
                        _nonces.Remove(entry.Key);
                }
                // An entry whose expiry has passed is not a replay. It can still be here because
                // purging runs only at the cap, and it falls through to be overwritten below.
                if (_nonces.TryGetValue(key, out var expires) && expires >= nowUnixSeconds)
                    return Outcome.Replayed;
                // Checked again after the purge: if nothing had expired, the table is still at
                // 4096 and this pair is not stored.
                if (_nonces.Count >= MaxNonces)
                    return Outcome.Full;
                _nonces[key] = validToUnixSeconds;
                return Outcome.Recorded;
            }
        }
    }
    /// <summary>
    /// Every dependency except the clock and the review-guest service is required. The content
    /// stores and extensions arrive as factories and are invoked on each lookup, so the instances
    /// current at that moment are used. Without a review-guest service, mints bind no review and
    /// gateway reads skip the review check.
    /// </summary>
    internal PreviewTicketService(
        IPreviewTicketStore store,
        IRenderingHostRegistry registry,
        Func<IContentStores> stores,
        Func<IContentExtensions> extensions,
        IPreviewSubjectValidator subjects,
        IPreviewEditSessions sessions,
        PreviewThrottle throttle,
        PreviewOptions options,
        ILogger<PreviewTicketService> logger,
        TimeProvider? clock = null,
        IPreviewReviewGuests? reviewGuests = null)
    {
        _reviewGuests = reviewGuests;
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _stores = stores ?? throw new ArgumentNullException(nameof(stores));
        _extensions = extensions ?? throw new ArgumentNullException(nameof(extensions));
        _subjects = subjects ?? throw new ArgumentNullException(nameof(subjects));
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _throttle = throttle ?? throw new ArgumentNullException(nameof(throttle));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // A supplied TimeProvider replaces system time for signature freshness, nonce expiry and
        // purge scheduling; code and ticket expiry use the store's DbNow instead.
        _clock = clock ?? TimeProvider.System;
        // The origin set is built once from the options; the callback logs each configured origin
        // it reports as ignored.
        _origins = new PreviewRedemptionOrigins(_options.Origins,
            ignored => _logger.LogWarning(
                "[Preview] Ignoring a redemption origin that is not an absolute http or https URL: {Origin}.", ignored));
    }

    private readonly IPreviewTicketStore _store;
    private readonly IRenderingHostRegistry _registry;
    private readonly Func<IContentStores> _stores;
    private readonly Func<IContentExtensions> _extensions;
    private readonly IPreviewSubjectValidator _subjects;
    private readonly IPreviewEditSessions _sessions;
    private readonly PreviewThrottle _throttle;
    private readonly PreviewOptions _options;
    private readonly TimeProvider _clock;
    private readonly ILogger _logger;
    private readonly IPreviewReviewGuests? _reviewGuests;
    private readonly PreviewRedemptionOrigins _origins;
    /// <summary>
    /// UTC ticks before which no purge starts. At zero the first mint purges, and Interlocked
    /// access lets concurrent mints agree on a single winner.
    /// </summary>
    private long _nextPurgeTicks;
    /// <summary>
    /// Zero until AttachSessionEnd first runs, then one for the life of the service.
    /// </summary>
    private int _sessionEndAttached;
    /// <summary>
    /// Held in memory per instance, so nonces recorded here are not seen by another instance of
    /// this service.
    /// </summary>
    private readonly PreviewNonces _nonces = new();

    /// <summary>
    /// Each bucket name keeps its own throttle counters: mints per person, redemptions per source
    /// address and per signing key, reads per ticket, and ticket-less reads per address. Each
    /// bucket has its per-minute limit in the options.
    /// </summary>
    private const string MintBucket = "mint";
    private const string RedeemAddressBucket = "redeem-address";
    private const string RedeemKeyBucket = "redeem-key";
    private const string ReadBucket = "read";
    private const string FailedTicketBucket = "failed-ticket";

    private static readonly TimeSpan PurgeInterval = TimeSpan.FromMinutes(10);

    /// <inheritdoc />
    public async Task<PreviewMintResult> MintAsync(PreviewMintRequest request, CancellationToken cancellationToken)
    {
        // Order matters. Host resolution and the store lookup come before the throttle, so a frame
        // that is not opted in or has no serving store does not use up the person's mint
        // allowance. The code itself is inserted last, after the purge and the optional review
        // binding.
        if (request == null)
            throw new ArgumentNullException(nameof(request));

        var entry = EntryForFrame(request.FrameUrl, request.RequestAuthority);
        // Not opted in is reported in the result's status slot with no refusal. The throttle, by
        // contrast, carries a 429 refusal.
        if (entry == null)
            return new PreviewMintResult(null, null, 0, null, "preview-not-opted-in", null);

        var stores = ServingStoresOf(entry);
        if (stores.Count == 0)
        {
            _logger.LogInformation(
                "[Preview] Host {Host} opted in, but none of its preview stores serves as a person; no code.", entry.Name);
            return new PreviewMintResult(null, null, 0, entry.Name, "preview-no-store", null);
        }

        var person = request.Person;
        // The throttle key is the subject id without hyphens ("N"), while the session check below
        // uses the hyphenated form ("D").
        if (!_throttle.TryAcquire(MintBucket, person.SubjectId.ToString("N"), _options.MintsPerMinutePerPerson))
            return new PreviewMintResult(null, null, 0, entry.Name, null,
                new PreviewRefusal(429, "preview-throttled", "Too many preview codes were requested; try again in a minute."));

        // An edit session counts only while it is live and owned by this person.
        var session = request.EditSessionId is { } candidate
                      && _sessions.IsOwnedLive(candidate, person.SubjectId.ToString("D"))
            ? candidate
            : (Guid?)null;

        // The code's cap is at most 8 hours, and no longer than the person's sign-in.
        var capSeconds = 8 * 60 * 60;
        // Without a known remaining sign-in, the cap stays at 28800 seconds. Otherwise the
        // remaining seconds are floored and clamped to 0..28800: 90.7 s gives 90, a negative value
        // gives 0, and ten hours gives 28800.
        if (request.LoginRemaining is { } remaining)
            capSeconds = (int)Math.Min(Math.Max(Math.Floor(remaining.TotalSeconds), 0), 8 * 60 * 60);

        // Awaited only when a purge is due; otherwise a completed task comes back at once. Purge
        // failures are logged, not thrown.
        await PurgeWhenDueAsync(cancellationToken).ConfigureAwait(false);

        // A review is bound only when a review-guest service exists and the request carried a
        // cookie; even then the service may return no binding.
        PreviewReviewBinding? review = _reviewGuests == null || request.RequestCookie == null
            ? null : await _reviewGuests.BindAsync(person, request.RequestCookie, cancellationToken).ConfigureAwait(false);

        // Only the hash of the code reaches the store; the plaintext goes back to the caller once.
        // The code id is separate, so logs and outcome lookups never need the code itself.
        var code = PreviewSecrets.NewCode();
        var codeId = Guid.NewGuid();
        // The grant snapshots the security stamp and the host's audience. Redemption and every
        // read compare them with current values, so a changed sign-in or a recreated host
        // invalidates what was minted.
        var grant = new PreviewGrant(
            SubjectId: person.SubjectId,
            UserName: person.UserName,
            SecurityStamp: person.SecurityStamp,
            HostName: entry.Name,
            Audience: PreviewSecrets.Audience(entry),
            Stores: stores,
            EditSessionId: session,
            Review: review,
            MintAuthority: MintAuthorityOf(request.RequestAuthority),
            Capture: null);
        // The code lives 60 seconds, and capSeconds goes to the store alongside it. The seconds
        // reported back come from the store's answer, not from this arithmetic. Redemption refuses
        // the code once either ExpiresUtc or CapUtc has passed.
        var issued = await _store.InsertCodeAsync(
            codeId, PreviewSecrets.Hash(code), grant,
            lifetimeSeconds: 60, capSeconds: capSeconds, cancellationToken: cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "[Preview] Minted code {CodeId} for host {Host} ({StoreCount} store(s), edit session {SessionBound}, review {ReviewBound}).",
            codeId, entry.Name, stores.Count, session != null ? "bound" : "not bound", review?.ReviewId.ToString("D") ?? "not bound");
        return new PreviewMintResult(code, codeId, issued.ExpiresInSeconds, entry.Name, null, null);
    }

    /// <summary>
    /// Mints a code for a supervised capture: bound to the capture job, capped at the
    /// capture's remaining time (at most 8 hours).
    /// </summary>
    internal async Task<PreviewMintResult> MintCaptureAsync(
        PreviewPerson person, string frameUrl, string requestAuthority,
        PreviewCaptureBinding capture, TimeSpan remaining, CancellationToken cancellationToken)
    {
        // Unlike MintAsync, this path has no per-person throttle and binds neither an edit session
        // nor a review. The grant carries the capture binding instead, and RevokeCaptureJobAsync
        // can later revoke by its job.
        if (person == null)
            throw new ArgumentNullException(nameof(person));
        if (capture == null)
            throw new ArgumentNullException(nameof(capture));

        var entry = EntryForFrame(frameUrl, requestAuthority);
        if (entry == null)
            return new PreviewMintResult(null, null, 0, null, "preview-not-opted-in", null);

        var stores = ServingStoresOf(entry);
        if (stores.Count == 0)
            return new PreviewMintResult(null, null, 0, entry.Name, "preview-no-store", null);

        // The code lives no longer than the capture's remaining time.
        var capSeconds = (int)Math.Min(Math.Floor(remaining.TotalSeconds), 8 * 60 * 60);
        // Example: 30.4 s remaining floors to 30, and the code below then lives min(60, 30) = 30
        // s. Ten hours remaining caps at 28800. Zero or less is refused as expired before anything
        // is stored.
        if (capSeconds <= 0)
            return new PreviewMintResult(null, null, 0, entry.Name, null,
                new PreviewRefusal(410, "preview-ticket-expired", "The capture's deadline has passed."));

        await PurgeWhenDueAsync(cancellationToken).ConfigureAwait(false);

        var code = PreviewSecrets.NewCode();
        var codeId = Guid.NewGuid();
        var grant = new PreviewGrant(
            SubjectId: person.SubjectId,
            UserName: person.UserName,
            SecurityStamp: person.SecurityStamp,
            HostName: entry.Name,
            Audience: PreviewSecrets.Audience(entry),
            Stores: stores,
            EditSessionId: null,
            Review: null,
            MintAuthority: MintAuthorityOf(requestAuthority),
            Capture: capture);
        // Taking the smaller of 60 and the cap keeps a code from outliving a capture that has less
        // than a minute left.
        var issued = await _store.InsertCodeAsync(
            codeId, PreviewSecrets.Hash(code), grant,
            lifetimeSeconds: Math.Min(60, capSeconds), capSeconds: capSeconds,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "[Preview] Minted capture code {CodeId} for host {Host} (capture job {JobId}, {CapSeconds} s).",
            codeId, entry.Name, capture.JobId, capSeconds);
        return new PreviewMintResult(code, codeId, issued.ExpiresInSeconds, entry.Name, null, null);
    }

    /// <inheritdoc />
    public async Task<PreviewRedeemResult> RedeemAsync(string code, Func<string, string?> header, string? sourceAddress, CancellationToken cancellationToken)
    {
        // Redemption runs the cheap, unauthenticated checks first and the store work last: address
        // throttle, signature presence, parsing, freshness, key lookup, verification, key
        // throttle, nonce, code shape, spend, the spent-code checks, then the ticket. The key
        // throttle and nonce come after verification, so an unsigned or forged request can neither
        // drain a head's key bucket nor fill the nonce table.
        if (header == null)
            throw new ArgumentNullException(nameof(header));

        // The address bucket runs before the signature is read; the key bucket once it is verified.
        if (!_throttle.TryAcquire(RedeemAddressBucket, sourceAddress, _options.RedemptionsPerMinutePerAddress))
            return Refused(429, "preview-throttled", "Too many redemptions; try again in a minute.");

        // An Authorization header only changes the log text; the refusal is the same 401 either
        // way.
        if (!PreviewSignatureCore.IsPresented(header))
        {
            _logger.LogInformation(
                "[Preview] Redemption refused ({Refusal}): it carries no signature{Bearer}.",
                "preview-redemption-unsigned",
                string.IsNullOrEmpty(header("Authorization")) ? string.Empty : " (a version 1 bearer key)");
            // The protocol makes a bearer presentation fail rather than be read as old.
            return Refused(401, "preview-redemption-unsigned", "Ixrovik accepts only redemptions signed with the head's key (preview protocol 2); update the head's Ixrovik preview package.");
        }

        // A null result means the signature headers were present but could not be parsed.
        var signature = PreviewSignatureCore.Read(header);
        if (signature == null)
            return SignatureRefused("preview-signature-invalid", "The redemption's signature is malformed.", null);

        var now = _clock.GetUtcNow();
        // Freshness is judged against this service's clock, so a head whose clock has drifted is
        // refused here as stale.
        if (!PreviewSignatureCore.IsFresh(signature, now))
            return SignatureRefused("preview-signature-stale", "The redemption was signed too long ago, or the head's clock is off.", signature);

        var entries = EntriesForKey(signature.KeyId);
        if (entries.Count == 0)
            return SignatureRefused("preview-key-unknown", "No head opted into per-person preview here has the key this redemption was signed with.", signature);
        // entries[0] is used only once the count is known to be exactly one. When a key is shared,
        // every host holding it is refused, not just one.
        var entry = entries[0];
        if (entries.Count > 1)
        {
            // Two heads must never share a preview key; refuse rather than guess which one signed.
            _logger.LogError(
                "[Preview] The hosts {Hosts} share one preview key ({KeyId}); none of them redeems until each has its own.",
                string.Join(", ", entries.Select(entry => entry.Name)), signature.KeyId);
            return SignatureRefused("preview-key-unknown", "More than one head here has the key this redemption was signed with; give each head its own preview key.", signature);
        }

        // Verification is against the single entry found, over the presented code. EntriesForKey
        // already skipped blank keys, so the empty-string fallback only satisfies the nullable
        // type.
        if (!PreviewSignatureCore.Verify(signature, entry.PreviewKey ?? string.Empty, code))
            return SignatureRefused("preview-signature-invalid", "The redemption's signature does not match it.", signature);

        if (!_throttle.TryAcquire(RedeemKeyBucket, signature.KeyId, _options.RedemptionsPerMinutePerKey))
            return Refused(429, "preview-throttled", "Too many redemptions; try again in a minute.");

        // The pair is held until 120 seconds after the signed timestamp, in Unix seconds like the
        // clock reading passed beside it. Recorded falls out of the switch, and redemption
        // continues.
        switch (_nonces.TryRecord(signature.KeyId, signature.Nonce, signature.Timestamp + 120,
            now.ToUnixTimeSeconds()))
        {
            case PreviewNonces.Outcome.Replayed:
                _logger.LogWarning(
                    "[Preview] A signed redemption by key {KeyId} (host {Host}) was presented again.", signature.KeyId, entry.Name);
                return SignatureRefused("preview-signature-replayed", "This signed redemption was presented before.", signature);
            // Answered as a throttle: the table is at its cap with no expired nonce to drop.
            case PreviewNonces.Outcome.Full:
                return Refused(429, "preview-throttled", "Too many redemptions; try again in a minute.");
        }

        // A shape check keeps random bearer guesses out; the gateway treats anything unknown alike.
        if (!PreviewSecrets.LooksLikeCode(code))
        {
            _logger.LogInformation(
                "[Preview] Redemption refused ({Refusal}) for an unknown code {HashPrefix}.", "preview-code-invalid", PreviewSecrets.HashPrefix(code));
            return Refused(400, "preview-code-invalid", "The preview code is not valid.");
        }

        // The spend looks the code up by hash. Its DbNow, not this service's clock, decides expiry
        // in the checks that follow.
        var spend = await _store.SpendCodeAsync(PreviewSecrets.Hash(code), cancellationToken).ConfigureAwait(false);
        switch (spend.State)
        {
            // Answered exactly like a malformed code, so a caller cannot tell a well-shaped guess
            // from a code that never existed.
            case PreviewSpendState.Unknown:
                _logger.LogInformation(
                    "[Preview] Redemption refused ({Refusal}) for an unknown code {HashPrefix}.", "preview-code-invalid", PreviewSecrets.HashPrefix(code));
                return Refused(400, "preview-code-invalid", "The preview code is not valid.");
            // A second presentation is logged as a warning with the code's id and host, which the
            // existing row supplies.
            case PreviewSpendState.AlreadySpent:
                _logger.LogWarning(
                    "[Preview] Code {CodeId} was presented again after it was spent (host {Host}).", spend.Code.CodeId, spend.Code.HostName);
                return Refused(400, "preview-code-spent", "The preview code was already used.");
        }

        var row = spend.Code;
        // The checks run on the row the spend just returned, so a code refused here has still gone
        // through the spend. RefuseCodeAsync records the refusal on that row.
        var refusal = await CheckSpentCodeAsync(row, spend.DbNow, signature, cancellationToken).ConfigureAwait(false);
        if (refusal != null)
            return await RefuseCodeAsync(row, refusal, cancellationToken).ConfigureAwait(false);

        var ticket = PreviewSecrets.NewTicket();
        var ticketId = Guid.NewGuid();
        // The ticket is stored by hash and linked to the code row. It gets 900 seconds, the same
        // span each successful gateway read later slides it by.
        var issued = await _store.InsertTicketAsync(
            ticketId, PreviewSecrets.Hash(ticket), row,
            900, 60, cancellationToken).ConfigureAwait(false);
        // An empty id or no remaining seconds means the store issued no ticket for this row.
        if (issued.Id == Guid.Empty || issued.ExpiresInSeconds <= 0)
        {
            // No ticket was issued for the code; it is refused as revoked.
            return await RefuseCodeAsync(row, new PreviewRefusal(400, "preview-code-revoked", "The preview code was revoked (the person signed out or the edit session ended)."), cancellationToken).ConfigureAwait(false);
        }

        _logger.LogInformation(
            "[Preview] Code {CodeId} redeemed by host {Host}: ticket {TicketId} ({ExpiresIn} s).", row.CodeId, row.HostName, issued.Id, issued.ExpiresInSeconds);
        return new PreviewRedeemResult(ticket, issued.Id, issued.ExpiresInSeconds, null);
    }

    // Checks a code this redemption spent: still live, for this host and its key, signed for
    // an accepted origin, and for the person's current sign-in.
    private async Task<PreviewRefusal?> CheckSpentCodeAsync(
        PreviewCodeRow row, DateTime now, PreviewSignatureCore.Fields signature, CancellationToken cancellationToken)
    {
        // The reason "session" is the one RevokeEditSessionAsync writes. Codes revoked for any
        // other reason, such as a person or capture revocation, get the generic revoked refusal.
        if (row.RevokedUtc is not null)
            return row.RevokedReason == "session"
                ? new PreviewRefusal(401, "preview-code-session", "The edit session this preview code belonged to has ended.")
                : new PreviewRefusal(400, "preview-code-revoked", "The preview code was revoked.");
        // Both the code's own expiry and its cap are checked, and a time equal to DbNow already
        // counts as expired.
        if (row.ExpiresUtc <= now || row.CapUtc <= now)
            return new PreviewRefusal(400, "preview-code-expired", "The preview code has expired.");

        // The code must belong to the live entry whose key signed this redemption.
        var entry = LiveEntry(row.HostName, row.Audience);
        // The entry here is found from the code's host name and audience, not from the signing
        // key. A code minted for one host but redeemed with another host's valid signature
        // therefore fails this key id comparison.
        if (entry == null || !string.Equals(PreviewSignatureCore.KeyIdOf(entry.PreviewKey),
                signature.KeyId, StringComparison.Ordinal))
            return new PreviewRefusal(401, "preview-code-audience", "The preview code does not belong to this host, or the host's preview key is wrong.");

        // The redemption must be signed for an origin this Ixrovik accepts for the code's mint address.
        if (!_origins.Accepts(signature.Origin, row.MintAuthority))
        {
            _logger.LogWarning(
                "[Preview] Code {CodeId} (host {Host}) was redeemed with a signature for another origin {Origin}.",
                row.CodeId, row.HostName, signature.Origin);
            return new PreviewRefusal(401, "preview-signature-origin", "The redemption was signed for another address than this Ixrovik's; check the head's Ixrovik URL, or add it to Ixrovik:Preview:Origins.");
        }

        // The stamp check runs last, after the checks that work only on the row, the registry and
        // the origin set.
        if (!await _subjects.IsCurrentAsync(row.SubjectId, row.SecurityStamp, cancellationToken).ConfigureAwait(false))
            return new PreviewRefusal(401, "preview-code-stamp", "The person's sign-in changed since the preview code was issued.");

        return null;
    }

    /// <summary>
    /// Records the refusal code as the code's outcome before returning it. OutcomeAsync later
    /// reports that outcome with the status "refused".
    /// </summary>
    private async Task<PreviewRedeemResult> RefuseCodeAsync(PreviewCodeRow row, PreviewRefusal refusal, CancellationToken cancellationToken)
    {
        await _store.RecordCodeOutcomeAsync(row.CodeId, refusal.Code, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation(
            "[Preview] Redemption of code {CodeId} (host {Host}) refused: {Refusal}.", row.CodeId, row.HostName, refusal.Code);
        return new PreviewRedeemResult(null, null, 0, refusal);
    }

    /// <summary>
    /// Every signature refusal is a 401. The log names the key id, or "(none)" when the signature
    /// could not be read.
    /// </summary>
    private PreviewRedeemResult SignatureRefused(string code, string message, PreviewSignatureCore.Fields? signature)
    {
        _logger.LogInformation("[Preview] Redemption refused ({Refusal}) for key {KeyId}.", code, signature?.KeyId ?? "(none)");
        return Refused(401, code, message);
    }

    private static PreviewRedeemResult Refused(int status, string code, string message)
        => new(null, null, 0, new PreviewRefusal(status, code, message));

    /// <summary>
    /// The registry entries opted into per-person preview that own a given preview key.
    /// Two entries sharing one key are returned together, so the caller can refuse them
    /// as ambiguous rather than guess.
    /// </summary>
    private List<RenderingHostEntry> EntriesForKey(string keyId)
    {
        // Entries with the flag off or a blank key are skipped, so each returned entry has a
        // non-blank preview key. Matches keep registry order.
        var matches = new List<RenderingHostEntry>();
        foreach (var entry in _registry.GetEntries())
        {
            if (entry == null || !entry.PreviewTicket || string.IsNullOrWhiteSpace(entry.PreviewKey))
                continue;
            if (string.Equals(PreviewSignatureCore.KeyIdOf(entry.PreviewKey), keyId, StringComparison.Ordinal))
                matches.Add(entry);
        }
        return matches;
    }

    /// <summary>
    /// Normalises the request authority a mint carried into the grant: trimmed, lower
    /// case, and null when empty or longer than 255 characters.
    /// </summary>
    private static string? MintAuthorityOf(string? requestAuthority)
    {
        // Example: " AbC:8443 " becomes "abc:8443". An empty value, a whitespace-only value or a
        // 256-character value becomes null.
        var authority = requestAuthority?.Trim().ToLowerInvariant();
        return string.IsNullOrEmpty(authority) || authority.Length > 255 ? null : authority;
    }

    /// <inheritdoc />
    public Task<PreviewGatewayOutcome> ServeGatewayAsync(PreviewGatewayRequest request, CancellationToken cancellationToken)
    {
        if (request == null)
            throw new ArgumentNullException(nameof(request));
        // The whole read is handed to PreviewGatewayFlow together with this instance.
        return PreviewGatewayFlow.ServeAsync(this, request, cancellationToken);
    }

    /// <summary>The throttle and options the gateway flow uses.</summary>
    internal PreviewThrottle Throttle => _throttle;
    internal PreviewOptions Options => _options;

    /// <summary>Validates an already-extracted ticket against an already-extracted store id and credential.</summary>
    internal async Task<PreviewGatewayDecision> AuthorizeAsync(
        string? ticket, string storeId, Func<IReadOnlyList<PersonPreviewCredentialSlot>, string> presentedKey,
        string? sourceAddress, CancellationToken cancellationToken)
    {
        // Reads without a usable ticket (missing, misshaped or unknown) go through FailedTicket
        // and its per-address throttle. A known ticket that is revoked or expired is declined
        // without being recorded, and every later refusal is recorded against the ticket. The
        // per-ticket read throttle comes only after all checks, so refused reads do not count
        // against it.
        if (presentedKey == null)
            throw new ArgumentNullException(nameof(presentedKey));
        // Resolved first so that every decline, even one for a missing ticket, carries the store's
        // extension.
        var extension = ExtensionOf(storeId);

        if (string.IsNullOrEmpty(ticket))
            return FailedTicket(sourceAddress, extension, 401, "preview-ticket-missing", "This preview read carries no ticket.");
        if (!PreviewSecrets.LooksLikeTicket(ticket))
            return FailedTicket(sourceAddress, extension, 401, "preview-ticket-invalid", "The preview ticket is not valid.");

        // Looked up by hash; the ticket's expiry is judged by the store's DbNow returned with it.
        var found = await _store.FindTicketAsync(PreviewSecrets.Hash(ticket), cancellationToken).ConfigureAwait(false);
        var row = found.Ticket;
        if (row == null)
        {
            _logger.LogInformation("[Preview] Gateway read refused ({Refusal}) for an unknown ticket {HashPrefix}.", "preview-ticket-invalid", PreviewSecrets.HashPrefix(ticket));
            return FailedTicket(sourceAddress, extension, 401, "preview-ticket-invalid", "The preview ticket is not valid.");
        }

        if (row.RevokedUtc is not null)
            return Decline(extension, 401, "preview-ticket-revoked", "The preview ticket was revoked.");
        if (row.ExpiresUtc <= found.DbNow)
            return Decline(extension, 401, "preview-ticket-expired", "The preview ticket has expired.");

        // Store coverage is tested before the extension, so a store outside the ticket gets 403
        // whether or not it serves preview.
        if (!row.Stores.Contains(storeId, StringComparer.Ordinal))
            return await RecordAsync(row, storeId, extension, 403, "preview-ticket-audience", "The preview ticket does not cover this content store.", cancellationToken).ConfigureAwait(false);
        if (extension == null)
            return await RecordAsync(row, storeId, null, 404, "preview-surface-not-served", "This content store serves no per-person preview.", cancellationToken).ConfigureAwait(false);

        // The ticket is checked against the LIVE entry: its presence, flag and audience,
        // and the credential derived from its preview key. A changed entry revokes the ticket.
        var entry = LiveEntry(row.HostName, row.Audience);
        // A host whose flag was turned off, that was removed, or whose audience changed finds no
        // live entry here. The ticket is revoked first, so later reads stop at the revoked check
        // above.
        if (entry == null)
        {
            await _store.RevokeTicketAsync(row.TicketId, "entry", cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("[Preview] Ticket {TicketId} revoked: host {Host}'s preview entry changed.", row.TicketId, row.HostName);
            return await RecordAsync(row, storeId, extension, 401, "preview-ticket-revoked", "The preview ticket was revoked (the host's preview configuration changed).", cancellationToken).ConfigureAwait(false);
        }
        // The callback receives the extension's credential slots, or an empty list when it
        // declares none, and returns whatever the read presented. That value must match the
        // credential derived from the live preview key and this ticket.
        if (!PreviewSignatureCore.IsGatewayCredential(entry.PreviewKey, ticket,
                presentedKey(extension.CredentialSlots ?? Array.Empty<PersonPreviewCredentialSlot>())))
            return await RecordAsync(row, storeId, extension, 403, "preview-ticket-audience", "The preview ticket belongs to another host, or the read does not carry the ticket's credential of the host's preview key.", cancellationToken).ConfigureAwait(false);
        // The person's sign-in is checked before the read.
        if (!await _subjects.IsCurrentAsync(row.SubjectId, row.SecurityStamp, cancellationToken).ConfigureAwait(false))
        {
            await _store.RevokeTicketAsync(row.TicketId, "stamp", cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("[Preview] Ticket {TicketId} revoked: the person's security stamp changed.", row.TicketId);
            return await RecordAsync(row, storeId, extension, 401, "preview-ticket-revoked", "The preview ticket was revoked (the person's sign-in changed).", cancellationToken).ConfigureAwait(false);
        }

        // The row's subject and user name become the identity the read acts as.
        var actingSubject = new ActingSubject(ActingSubjectKind.Person, row.SubjectId.ToString("D"), row.UserName);

        // A ticket bound to a review also needs the store's review guest for the person.
        PersonPreviewReviewGuest? reviewGuest = null;
        // The guest extension is looked up only for review-bound tickets. When the store has none,
        // the review check is skipped and the grant carries no guest.
        var guestExtension = row.Review is not null && _reviewGuests != null
            ? GuestExtensionOf(storeId) : null;
        if (row.Review is { } binding && _reviewGuests != null && guestExtension != null)
        {
            var scope = await _reviewGuests.ScopeAsync(binding, actingSubject, storeId, cancellationToken).ConfigureAwait(false);
            if (scope.Guest == null)
            {
                // A scope with neither a guest nor a refusal of its own is answered as an ended
                // review.
                var refusal = scope.Refusal ?? new PreviewRefusal(403, "preview-review-ended", "The review this preview belongs to has ended.");
                _logger.LogInformation(
                    "[Preview] Ticket {TicketId} (review {ReviewId}) refused: {Refusal}.",
                    row.TicketId, binding.ReviewId, refusal.Code);
                return await RecordAsync(row, storeId, extension, refusal.Status, refusal.Code, refusal.Message, cancellationToken).ConfigureAwait(false);
            }
            reviewGuest = scope.Guest;
        }

        // Counted per ticket id, and only for reads that passed every other test.
        if (!_throttle.TryAcquire(ReadBucket, row.TicketId.ToString("N"), _options.ReadsPerMinutePerTicket))
            return await RecordAsync(row, storeId, extension, 429, "preview-throttled", "Too many preview reads for this ticket; try again in a minute.", cancellationToken).ConfigureAwait(false);

        // Every test passed: the ticket slides by another 15 minutes.
        var lifetime = await _store.SlideTicketAsync(row.TicketId, 900, cancellationToken).ConfigureAwait(false);
        // Each successful read extends the ticket by 900 seconds. A null or non-positive answer
        // means the ticket ended meanwhile; it is declined, not recorded.
        if (lifetime is not { } life || life <= 0)
            return Decline(extension, 401, "preview-ticket-expired", "The preview ticket has expired.");

        // The guest extension goes into the grant only alongside a guest.
        return new PreviewGatewayDecision(new PreviewGatewayGrant(row.TicketId, actingSubject, extension, life, reviewGuest, reviewGuest == null ? null : guestExtension), null, extension);
    }

    /// <summary>
    /// Records a refusal against a ticket; a recording fault is logged and never replaces
    /// the refusal itself.
    /// </summary>
    internal async Task RecordRefusalAsync(Guid ticketId, string storeId, int status, string code, string message, CancellationToken cancellationToken)
    {
        // Cancellation still propagates. Any other fault is logged, so the caller's refusal goes
        // out unchanged.
        try
        {
            await _store.RecordRefusalAsync(ticketId, status, code, message, outcomeStore: storeId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _logger.LogWarning(error, "[Preview] Could not record refusal {Refusal} against ticket {TicketId}.", code, ticketId);
        }
    }

    /// <summary>
    /// Only reads with no usable ticket count here. Once an address passes its limit, the 429
    /// replaces the refusal it would otherwise have got.
    /// </summary>
    private PreviewGatewayDecision FailedTicket(string? sourceAddress, IPersonPreviewExtension? extension, int status, string code, string message)
    {
        if (!_throttle.TryAcquire(FailedTicketBucket, sourceAddress, _options.FailedTicketsPerMinutePerAddress))
            return Decline(extension, 429, "preview-throttled", "Too many preview reads without a valid ticket; try again in a minute.");
        return Decline(extension, status, code, message);
    }

    private static PreviewGatewayDecision Decline(IPersonPreviewExtension? extension, int status, string code, string message)
        => new(null, new PreviewRefusal(status, code, message), extension);

    private async Task<PreviewGatewayDecision> RecordAsync(PreviewTicketRow row, string storeId, IPersonPreviewExtension? extension, int status, string code, string message, CancellationToken cancellationToken)
    {
        await RecordRefusalAsync(row.TicketId, storeId, status, code, message, cancellationToken).ConfigureAwait(false);
        return Decline(extension, status, code, message);
    }

    /// <inheritdoc />
    public async Task<PreviewOutcomeView?> OutcomeAsync(Guid codeId, Guid subjectId, CancellationToken cancellationToken)
    {
        // An unknown code and a code owned by another subject both give null, so the answer
        // reveals nothing about other people's codes.
        var row = await _store.FindOutcomeAsync(codeId, cancellationToken).ConfigureAwait(false);
        if (row == null || row.Code.SubjectId != subjectId)
            return null;

        var code = row.Code;
        var dbNow = row.DbNow;
        // For a spent code, the outcome decides: "redeemed" stays, "presented" reads as redeeming,
        // and any other outcome, such as a refusal code, reads as refused. Revocation and expiry
        // are consulted only for unspent codes, and an expiry equal to DbNow already counts as
        // expired.
        var codeStatus = code.SpentUtc is not null
            ? (string.Equals(code.Outcome, "redeemed", StringComparison.Ordinal)
                ? "redeemed"
                : string.Equals(code.Outcome, "presented", StringComparison.Ordinal) ? "redeeming" : "refused")
            : code.RevokedUtc is not null ? "revoked"
            : code.ExpiresUtc <= dbNow ? "expired" : "pending";
        // The raw outcome is exposed only for spent codes.
        var codeOutcome = code.SpentUtc is not null ? code.Outcome : null;

        string? ticketStatus = null;
        int? secondsRemaining = null;
        if (row.Ticket is { } ticket)
        {
            // Precedence is revoked, then expired, then replaced, then live. Seconds remaining are
            // given only for live or replaced tickets and never fall below zero; 89.6 seconds left
            // truncates to 89.
            ticketStatus = ticket.RevokedUtc is not null ? "revoked"
                : ticket.ExpiresUtc <= dbNow ? "expired"
                : ticket.ReplacedUtc is not null ? "replaced" : "live";
            if (ticketStatus == "live" || ticketStatus == "replaced")
                secondsRemaining = (int)Math.Max(0, (ticket.ExpiresUtc - dbNow).TotalSeconds);
        }

        // SpecifyKind only labels the stored time as UTC, without shifting it.
        var refusal = row.Refusal is { } kept
            ? new PreviewOutcomeRefusalView(kept.Status, kept.Code, kept.Message, kept.Store, DateTime.SpecifyKind(kept.AtUtc, DateTimeKind.Utc))
            : null;

        return new PreviewOutcomeView(code.CodeId, code.HostName, codeStatus, codeOutcome, code.TicketId, ticketStatus, secondsRemaining, refusal);
    }

    /// <inheritdoc />
    public async Task<int> RevokePersonAsync(Guid subjectId, string reason, CancellationToken cancellationToken)
    {
        // The count is whatever the store reports; nothing is logged when it is zero.
        var count = await _store.RevokeSubjectAsync(subjectId, reason, cancellationToken).ConfigureAwait(false);
        if (count > 0)
            _logger.LogInformation(
                "[Preview] Revoked {Count} preview code(s) and ticket(s) of subject {SubjectId} ({Reason}).", count, subjectId, reason);
        return count;
    }

    /// <summary>
    /// Subscribes once to the end of edit sessions: every session that ends has its
    /// preview codes and tickets revoked.
    /// </summary>
    public void AttachSessionEnd()
    {
        // The exchange returns the previous value, so only the first caller subscribes, even among
        // concurrent callers; later calls return at once.
        if (Interlocked.Exchange(ref _sessionEndAttached, 1) == 1)
            return;
        // The revocation task is discarded rather than awaited, and RevokeEndedSessionAsync
        // catches its failures so none go unobserved.
        _sessions.OnEnded(sessionId => _ = RevokeEndedSessionAsync(sessionId));
    }

    /// <summary>
    /// Revokes an ended edit session's codes and tickets, logging rather than throwing
    /// when that fails.
    /// </summary>
    private async Task RevokeEndedSessionAsync(Guid sessionId)
    {
        try
        {
            // An ended-session callback has no caller token, so this revocation cannot be
            // cancelled.
            await RevokeEditSessionAsync(sessionId, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // Unlike RecordRefusalAsync, this catches cancellation too, since nothing awaits the
            // task.
            _logger.LogWarning(error, "[Preview] Revoking the preview codes and tickets of ended edit session {SessionId} failed.", sessionId);
        }
    }

    /// <inheritdoc />
    public async Task<int> RevokeEditSessionAsync(Guid editSessionId, CancellationToken cancellationToken)
    {
        // "session" is the reason CheckSpentCodeAsync turns into the session-ended refusal.
        var count = await _store.RevokeEditSessionAsync(editSessionId, "session", cancellationToken).ConfigureAwait(false);
        if (count > 0)
            _logger.LogInformation(
                "[Preview] Revoked {Count} preview code(s) and ticket(s) of ended edit session {SessionId}.", count, editSessionId);
        return count;
    }

    /// <summary>
    /// Revokes every preview code and ticket a capture job started.
    /// </summary>
    internal async Task<int> RevokeCaptureJobAsync(Guid captureJobId, CancellationToken cancellationToken)
    {
        // CheckSpentCodeAsync answers codes revoked with the reason "capture" using the generic
        // revoked refusal.
        var count = await _store.RevokeCaptureJobAsync(captureJobId, "capture", cancellationToken).ConfigureAwait(false);
        if (count > 0)
            _logger.LogInformation(
                "[Preview] Revoked {Count} preview code(s) and ticket(s) of capture job {JobId}.", count, captureJobId);
        return count;
    }

    /// <summary>
    /// Finds the registry entry a person's URL answers to: the preview-serving proxy
    /// entry at <c>/ixrovik/proxy/&lt;name&gt;</c> (only on this request's own
    /// authority), or a direct head whose address prefixes the URL. An entry counts
    /// only when its mode and flag qualify right now.
    /// </summary>
    internal RenderingHostEntry? EntryForFrame(string? frameUrl, string? requestAuthority)
    {
        // Blank input matches nothing. A leading slash marks a local path on this request's
        // authority; anything else must be an absolute http or https URL.
        if (string.IsNullOrWhiteSpace(frameUrl))
            return null;

        var local = frameUrl!.Trim();
        string path;
        Uri? absolute = null;
        if (local.StartsWith("/", StringComparison.Ordinal))
        {
            // Protocol-relative ("//host/...") is not local; the shared boundary refuses it.
            if (!LocalPaths.IsLocalPath(local))
                return null;
            path = local;
        }
        else
        {
            if (!Uri.TryCreate(local, UriKind.Absolute, out absolute)
                || (absolute.Scheme != Uri.UriSchemeHttp && absolute.Scheme != Uri.UriSchemeHttps))
                return null;
            path = absolute.AbsolutePath;
        }

        // The built-in proxy lives on this Ixrovik, so its path binds only on this
        // request's own authority.
        if ((absolute == null || string.Equals(absolute.Authority, requestAuthority, StringComparison.OrdinalIgnoreCase))
            && TryProxyName(path, out var name
        ))
        {
            // A path naming a proxy decides the answer: the entry must be in proxy mode with the
            // flag set, or the result is null, and no direct host is tried. An absolute URL takes
            // this branch only when its authority equals the request's, ignoring case.
            var entry = _registry.FindByName(name);
            return entry is { Mode: RenderingHostMode.Proxy, PreviewTicket: true } ? entry : null;
        }

        // A local path that names no proxy cannot match a direct host, because that match needs a
        // scheme and server.
        if (absolute == null)
            return null;

        foreach (var candidate in _registry.GetEntries())
        {
            if (candidate is null
                || candidate.Mode != RenderingHostMode.Direct
                || !candidate.PreviewTicket
                || !Uri.TryCreate(candidate.Url, UriKind.Absolute, out var directUrl))
                continue;
            // Scheme, host and port must match, ignoring case.
            if (Uri.Compare(directUrl, absolute, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
                continue;
            // Example: an entry path "/site/" trims to "/site" and matches "/site" and
            // "/site/page" but not "/sitemap". An entry at the server root trims to empty and
            // matches every path there. The first matching entry in registry order wins.
            var directPath = directUrl.AbsolutePath.TrimEnd('/');
            if (directPath.Length == 0
                || absolute.AbsolutePath.Equals(directPath, StringComparison.OrdinalIgnoreCase)
                || absolute.AbsolutePath.StartsWith(directPath + "/", StringComparison.OrdinalIgnoreCase))
                return candidate;
        }
        return null;
    }

    /// <summary>
    /// The internal store ids an entry's grant would name: the configured names resolved
    /// through the content store's live registry, reserved ids removed, and only those
    /// that actually serve as a person.
    /// </summary>
    internal IReadOnlyList<string> ServingStoresOf(RenderingHostEntry entry)
    {
        // Invoked on every call; a null registry yields no ids.
        var contentStores = _stores();
        var ids = new List<string>();
        foreach (var named in entry.PreviewStores ?? Array.Empty<string>())
        {
            string? id;
            try
            {
                // Any exception while resolving a name counts the same as an unknown name.
                id = contentStores?.StoreNamed(named)?.Id;
            }
            catch (Exception)
            {
                // One bad name must not fail the whole mint.
                id = null;
            }
            // Blank and reserved ids are dropped, and two names resolving to one id contribute it
            // only once.
            if (string.IsNullOrWhiteSpace(id) || PreviewPaths.IsReserved(id) || ids.Contains(id, StringComparer.Ordinal))
                continue;
            var extension = ExtensionOf(id);
            // Only a store whose person-preview extension declares at least one surface counts as
            // serving. An empty result makes the mint answer preview-no-store.
            if (extension is { Surfaces: { Count: > 0 } })
                ids.Add(id);
        }
        return ids;
    }

    /// <summary>
    /// The registry entry a grant still describes: same host, flag still set, and same
    /// audience. The audience is what keeps a renamed or deleted-and-recreated host from
    /// inheriting an earlier grant's access.
    /// </summary>
    private RenderingHostEntry? LiveEntry(string hostName, byte[] audience)
    {
        // Finding the host by name alone is not enough; its flag and audience must still agree
        // with the grant.
        var entry = _registry.FindByName(hostName);
        if (entry == null || !entry.PreviewTicket)
            return null;
        // SequenceEqual compares the bytes, so arrays that differ in length or content never
        // match.
        if (!PreviewSecrets.Audience(entry).AsSpan().SequenceEqual(audience))
            return null;
        return entry;
    }

    /// <summary>The store's review-guest provider, or null when it has none (or is unknown).</summary>
    internal IReviewGuestPreviewExtension? GuestExtensionOf(string storeId)
    {
        if (string.IsNullOrWhiteSpace(storeId)) return null;
        // Any failure while resolving the extension is read as no provider.
        try { return _extensions()?.Of<IReviewGuestPreviewExtension>(storeId); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Shared by the store listing for mints and by gateway reads; a blank id or any failure while
    /// resolving it gives null.
    /// </summary>
    private IPersonPreviewExtension? ExtensionOf(string storeId)
    {
        if (string.IsNullOrWhiteSpace(storeId))
            return null;
        try
        {
            return _extensions()?.Of<IPersonPreviewExtension>(storeId);
        }
        catch (Exception)
        {
            // No host wired, or an unknown id: either way there is no provider.
            return null;
        }
    }

    private static bool TryProxyName(string path, out string name)
    {
        // Example: the prefix followed by "docs/page" yields "docs", and so does the prefix
        // followed by "docs" alone. The prefix test ignores case, but the name keeps its case.
        name = string.Empty;
        const string prefix = "/ixrovik/proxy/";
        if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return false;
        // "/ixrovik/proxy/" with nothing after it gives an empty name and does not match.
        var remainder = path[prefix.Length..];
        var slash = remainder.IndexOf('/');
        name = slash < 0 ? remainder : remainder[..slash];
        return name.Length > 0;
    }

    private Task PurgeWhenDueAsync(CancellationToken cancellationToken)
    {
        // Only the caller that moves the due time forward with CompareExchange runs the purge; a
        // concurrent caller that read the same due value loses and returns at once. The next due
        // time is set before the purge starts, so after a failed purge the next one waits a full
        // ten minutes.
        var now = _clock.GetUtcNow().UtcTicks;
        var due = Interlocked.Read(ref _nextPurgeTicks);
        if (now < due || Interlocked.CompareExchange(ref _nextPurgeTicks, now + PurgeInterval.Ticks, due) != due)
            return Task.CompletedTask;
        return PurgeSafeAsync(cancellationToken);
    }

    private async Task PurgeSafeAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation propagates to the mint; any other failure is logged and the mint goes
            // on.
            await _store.PurgeAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _logger.LogWarning(error, "[Preview] Purging ended preview codes and tickets failed; retried later.");
        }
    }
}
