/*
 * Keeps an in-memory mailbox of capture jobs that workers long-poll for, while the job's state
 * stays with the UI owner that asked. Offer stores an Entry under the job id and wakes waiting
 * polls. PollAsync sweeps and then claims pending entries the worker can serve, oldest first,
 * re-checking the account stamp and assigning the worker. Each claim becomes a wire offer that
 * carries a signed run-as cookie. CompleteAsync, Withdraw, Sweep and identity changes remove
 * entries and queue per-worker cancellations, which go out with the worker's next poll answer. All
 * ownership reads and changes happen under the owner's SyncRoot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Ixrovik.CaptureSidecar;

/// <summary>The account a capture runs as; bindable only with both a subject and a security stamp.</summary>
public sealed class CaptureIdentity
{
    /// <summary>
    /// The account is required and trimmed. Blank account and display names fall back to the
    /// trimmed UserId, so " u1 " with no other names gives "u1" for all three.
    /// </summary>
    public CaptureIdentity(string userId, string? displayName, Guid? subjectId, Guid? securityStamp, string? accountName = null)
    {
        if (string.IsNullOrWhiteSpace(userId))
            throw new ArgumentException("An account is required.", nameof(userId));
        UserId = userId.Trim();
        AccountName = string.IsNullOrWhiteSpace(accountName) ? UserId : accountName.Trim();
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? UserId : displayName.Trim();
        SubjectId = subjectId;
        SecurityStamp = securityStamp;
    }

    public string UserId { get; }

    public string DisplayName { get; }

    public string AccountName { get; }

    public Guid? SubjectId { get; }

    public Guid? SecurityStamp { get; }

    /// <summary>
    /// The public CaptureJob constructor refuses identities that fail this check, and OfferOf and
    /// IsIdentityCurrentAsync unwrap both values with ! on that basis.
    /// </summary>
    public bool IsBindable => SubjectId.HasValue && SecurityStamp.HasValue;

    /// <summary>
    /// Null or blank names never match. The name is trimmed and compared ignoring case, so "  U1 "
    /// is owned by UserId "u1".
    /// </summary>
    public bool Owns(string? sessionUserName)
    {
        return !string.IsNullOrWhiteSpace(sessionUserName) && string.Equals(sessionUserName.Trim(), UserId, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// A subject and stamp pair; a blank account name is stored as null, not as an empty string.
/// </summary>
public sealed class CaptureSubject
{
    public CaptureSubject(Guid subjectId, Guid securityStamp, string? accountName = null)
    {
        SubjectId = subjectId;
        SecurityStamp = securityStamp;
        AccountName = string.IsNullOrWhiteSpace(accountName) ? null : accountName;
    }

    public Guid SubjectId { get; }

    public Guid SecurityStamp { get; }

    public string? AccountName { get; }
}

/// <summary>The item a capture is about.</summary>
public sealed class CaptureJobTarget
{
    /// <summary>
    /// With Ignore, a null NativeId is left out of the JSON instead of being written as null.
    /// </summary>
    [JsonProperty("nativeId", NullValueHandling = NullValueHandling.Ignore)]
    public string? NativeId { get; set; }

    [JsonProperty("version")]
    public int Version { get; set; }

    [JsonProperty("site", NullValueHandling = NullValueHandling.Ignore)]
    public string? Site { get; set; }

    [JsonProperty("store")]
    public string Store { get; set; } = string.Empty;

    [JsonProperty("itemId")]
    public string ItemId { get; set; } = string.Empty;

    [JsonProperty("language")]
    public string Language { get; set; } = string.Empty;
}

/// <summary>One job offered to the workers: an account-bound capture, or an anonymous public-web screenshot.</summary>
public sealed class CaptureJob
{
    /// <summary>
    /// The kind is checked before anything else, and each job gets a fresh JobId. The identity must
    /// carry both subject and stamp, a null allowlist becomes empty, and jobs built here never have
    /// blocked ranges.
    /// </summary>
    public CaptureJob(string callbackId, string kind, CaptureIdentity identity, string dialogType, object? parameters, CaptureJobTarget? target, string? previewUrl, object? renderContext, string? hostEntry, IReadOnlyList<string>? allowlist)
    {
        if (!CaptureJobKinds.IsKnown(kind))
            throw new ArgumentException("Unknown job kind.", nameof(kind));
        JobId = CaptureSecrets.NewId();
        CallbackId = callbackId ?? throw new ArgumentNullException(nameof(callbackId));
        Kind = kind;
        Identity = identity ?? throw new ArgumentNullException(nameof(identity));
        if (!identity.IsBindable)
            throw new ArgumentException("A worker capture needs an account with a subject and a stamp.", nameof(identity));
        DialogType = dialogType;
        Parameters = parameters;
        Target = target;
        PreviewUrl = previewUrl;
        RenderContext = renderContext;
        HostEntry = hostEntry;
        Allowlist = allowlist ?? Array.Empty<string>();
        BlockedRanges = Array.Empty<string>();
    }

    /// <summary>
    /// Sets the public-web kind directly, without the IsKnown check, and leaves Identity null. The
    /// null identity counts as current in IsIdentityCurrentAsync and gets an empty cookie in
    /// OfferOf.
    /// </summary>
    private CaptureJob(string callbackId, object parameters, IReadOnlyList<string> blockedRanges, string? requestedBy)
    {
        JobId = CaptureSecrets.NewId();
        CallbackId = callbackId ?? throw new ArgumentNullException(nameof(callbackId));
        Kind = "public-web";
        Identity = null;
        RequestedBy = requestedBy;
        DialogType = "capture-url-screenshot";
        Parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
        Allowlist = Array.Empty<string>();
        BlockedRanges = blockedRanges ?? throw new ArgumentNullException(nameof(blockedRanges));
    }

    public static CaptureJob ForPublicWeb(string callbackId, object parameters, IReadOnlyList<string> blockedRanges, string? requestedBy)
    {
        return new CaptureJob(callbackId, parameters, blockedRanges, requestedBy);
    }

    public string JobId { get; }

    public string CallbackId { get; }

    public string Kind { get; }

    public CaptureIdentity? Identity { get; }

    public string? RequestedBy { get; }

    public string DialogType { get; }

    public object? Parameters { get; }

    public CaptureJobTarget? Target { get; }

    public string? PreviewUrl { get; }

    public object? RenderContext { get; }

    public string? HostEntry { get; }

    /// <summary>
    /// Never null: each constructor stores an empty array when no list applies.
    /// </summary>
    public IReadOnlyList<string> Allowlist { get; }

    public IReadOnlyList<string> BlockedRanges { get; }
}

/// <summary>The wire offer a worker receives when it claims a job.</summary>
public sealed class CaptureJobOffer
{
    [JsonProperty("parameters", NullValueHandling = NullValueHandling.Ignore)]
    public object? Parameters { get; set; }

    [JsonProperty("target", NullValueHandling = NullValueHandling.Ignore)]
    public CaptureJobTarget? Target { get; set; }

    [JsonProperty("previewUrl", NullValueHandling = NullValueHandling.Ignore)]
    public string? PreviewUrl { get; set; }

    [JsonProperty("renderContext", NullValueHandling = NullValueHandling.Ignore)]
    public object? RenderContext { get; set; }

    [JsonProperty("blockedRanges", NullValueHandling = NullValueHandling.Ignore)]
    public IReadOnlyList<string>? BlockedRanges { get; set; }

    /// <summary>
    /// The entry deadline in Unix milliseconds; the cookie expires at the same instant.
    /// </summary>
    [JsonProperty("deadlineUnixMs")]
    public long DeadlineUnixMs { get; set; }

    [JsonProperty("jobId")]
    public string JobId { get; set; } = string.Empty;

    /// <summary>
    /// The attempt id must match the worker ownership for IsAttemptActive and CompleteAsync to
    /// accept it.
    /// </summary>
    [JsonProperty("attemptId")]
    public string AttemptId { get; set; } = string.Empty;

    [JsonProperty("kind")]
    public string Kind { get; set; } = string.Empty;

    [JsonProperty("dialogType")]
    public string DialogType { get; set; } = string.Empty;

    [JsonProperty("allowlist")]
    public IReadOnlyList<string> Allowlist { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Empty for jobs without an identity, such as public-web screenshots.
    /// </summary>
    [JsonProperty("cookie")]
    public string Cookie { get; set; } = string.Empty;
}

/// <summary>The answer to a worker long-poll: claimed jobs and attempts the worker must cancel.</summary>
public sealed class CapturePollAnswer
{
    [JsonProperty("wantedVersion", NullValueHandling = NullValueHandling.Ignore)]
    public string? WantedVersion { get; set; }

    [JsonProperty("securityMinimum", NullValueHandling = NullValueHandling.Ignore)]
    public string? SecurityMinimum { get; set; }

    [JsonProperty("browserMaxAgeDays", NullValueHandling = NullValueHandling.Ignore)]
    public int? BrowserMaxAgeDays { get; set; }

    [JsonProperty("webRefusal", NullValueHandling = NullValueHandling.Ignore)]
    public string? WebRefusal { get; set; }

    [JsonProperty("protocolVersion")]
    public int ProtocolVersion { get; set; } = 1;

    [JsonProperty("jobs")]
    public IReadOnlyList<CaptureJobOffer> Jobs { get; set; } = Array.Empty<CaptureJobOffer>();

    /// <summary>
    /// Attempt ids drained from this worker's cancel queue at the moment of answering.
    /// </summary>
    [JsonProperty("cancelledAttempts")]
    public IReadOnlyList<string> CancelledAttempts { get; set; } = Array.Empty<string>();
}

/// <summary>The web's worker-facing half: queued jobs are offered to workers that long-poll, the worker claims
/// one (the claim answer carries the run-as cookie), and result/failure answers complete the UI owner's pending callback.
/// The job state lives with the UI that asked; this is only the mailbox.</summary>
public sealed class CaptureJobQueue : IDisposable
{
    /// <summary>The daemon↔web protocol version.</summary>
    public const int ProtocolVersion = 1;

    /// <summary>
    /// Used both as the ownership cancel reason and as the end code passed to the owner.
    /// </summary>
    public const string IdentityChangedCode = "capture-identity-changed";

    private readonly CaptureCookieSigner _signer;
    private readonly ICaptureSubjects _subjects;
    private readonly CaptureServiceOptions _options;
    private readonly Func<DateTime> _utcNow;
    private readonly ICaptureAttemptCredentials? _credentials;
    /// <summary>
    /// One entry per job id while the job is on offer or claimed. Completion, withdrawal, a sweep
    /// end, an identity change or a failed preparation removes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _entries = new ConcurrentDictionary<string, Entry>(StringComparer.Ordinal);
    /// <summary>
    /// Per-worker queues of attempt ids the worker must stop. Withdraw, lease expiry and identity
    /// changes fill them; DrainCancelled empties them into poll answers.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentQueue<string>> _cancelled = new ConcurrentDictionary<Guid, ConcurrentQueue<string>>();
    private System.Threading.Timer? _sweeper;

    /// <summary>Every offer wakes the long-polls waiting on the outgoing signal.</summary>
    private TaskCompletionSource<bool> _offered = NewSignal();

    public CaptureJobQueue(CaptureCookieSigner signer, ICaptureSubjects subjects, CaptureServiceOptions options, Func<DateTime>? utcNow = null, ICaptureAttemptCredentials? credentials = null)
    {
        _signer = signer ?? throw new ArgumentNullException(nameof(signer));
        _subjects = subjects ?? throw new ArgumentNullException(nameof(subjects));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // Every time comparison goes through this clock, so tests can drive it.
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _credentials = credentials;
    }

    /// <summary>The offered job, or null.</summary>
    public CaptureJob? FindJob(string? jobId)
    {
        return jobId is not null && _entries.TryGetValue(jobId, out var entry) ? entry.Job : null;
    }

    /// <summary>Start the 1 Hz sweep: unclaimed offers time out, lease-expired attempts are cancelled and give their
    /// claim back.</summary>
    public void StartSweeping()
    {
        // ??= keeps repeated calls to a single timer, first firing after one second. Its callback
        // can overlap the Sweep inside PollAsync, which is why Sweep works on a snapshot.
        _sweeper ??= new Timer(_ => Sweep(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public void Dispose()
    {
        // Only stops the timer; entries and cancel queues remain.
        _sweeper?.Dispose();
    }

    /// <summary>Put a job on offer and wake waiting workers; the UI owner moves from pending to offered-to-workers.</summary>
    public void Offer(CaptureJob job, ICaptureJobOwner owner)
    {
        if (job is null)
            throw new ArgumentNullException(nameof(job));
        if (owner is null)
            throw new ArgumentNullException(nameof(owner));
        var now = _utcNow();
        // Ownership changes under the owner lock before the entry is visible, so a claim that
        // finds the entry sees the ownership already marked.
        lock (owner.SyncRoot)
            owner.Ownership.MarkOfferedToWorkers();
        // Deadline = now + JobBudget, e.g. offered at t with a 60 s budget gives t+60 s as lease
        // deadline and cookie expiry. A reused job id overwrites its entry.
        _entries[job.JobId] = new Entry(job, owner, now, now + _options.JobBudget);
        // Swaps in a fresh signal and completes the old one, so every poll waiting on it wakes and
        // later polls wait on the new one.
        Interlocked.Exchange(ref _offered, NewSignal()).TrySetResult(true);
    }

    /// <summary>Whether the web still holds this exact attempt as its worker owner with a live lease.</summary>
    public bool IsAttemptActive(string? jobId, string? attemptId)
    {
        // Null ids or a job no longer in the mailbox count as inactive.
        if (jobId is null || attemptId is null || !_entries.TryGetValue(jobId, out var entry))
            return false;
        lock (entry.Owner.SyncRoot)
        {
            var ownership = entry.Owner.Ownership;
            // Active needs all three: a worker owner, the same attempt id compared ordinally, and
            // a lease not expired at the current clock.
            return ownership.Kind == CaptureOwnerKind.Worker
                && string.Equals(ownership.AttemptId, attemptId, StringComparison.Ordinal)
                && !ownership.IsWorkerLeaseExpired(_utcNow());
        }
    }

    /// <summary>The worker long-poll: claim what it can serve, or wait up to the given time for a new offer. Every claim re-checks
    /// the current stamp and, when credentials are wired, prepares the preview URL for the attempt; a failure hands the claim
    /// back and returns the job to its owner.</summary>
    public async Task<CapturePollAnswer> PollAsync(CaptureWorkerLiveness worker, TimeSpan wait, CancellationToken cancellationToken, string? requestAuthority = null)
    {
        if (worker is null)
            throw new ArgumentNullException(nameof(worker));
        // Clamps the wait to between zero and MaxPollWait: with a 30 s maximum, 90 s becomes 30 s
        // and a negative wait becomes zero, giving one claim pass and an immediate answer.
        var cap = wait < TimeSpan.Zero ? TimeSpan.Zero : wait > _options.MaxPollWait ? _options.MaxPollWait : wait;
        var until = _utcNow() + cap;
        while (true)
        {
            // Read before claiming; reading after would miss an offer made during ClaimAsync until
            // the next one-second wake.
            var signal = Volatile.Read(ref _offered);
            // Sweeping here drops timed-out and expired entries before claiming, even when
            // StartSweeping was never called.
            Sweep();
            var offers = await ClaimAsync(worker, requestAuthority, cancellationToken).ConfigureAwait(false);
            var remaining = until - _utcNow();
            // Answers as soon as anything is claimed or time is up; cancellations ride only on the
            // answer.
            if (offers.Count > 0 || remaining <= TimeSpan.Zero)
            {
                return new CapturePollAnswer { Jobs = offers, CancelledAttempts = DrainCancelled(worker.WorkerId) };
            }

            // Sleeps at most one second so sweeps and claims repeat; with 0.4 s remaining it
            // sleeps 0.4 s.
            var delay = Task.Delay(remaining < TimeSpan.FromSeconds(1) ? remaining : TimeSpan.FromSeconds(1), cancellationToken);
            // WhenAny does not throw when the delay is cancelled, so the next line raises the
            // cancellation.
            await Task.WhenAny(signal.Task, delay).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
        }
    }

    /// <summary>Accept a result or failure answer; Accepted when it arrived from the attempt's live worker owner.</summary>
    public async Task<CaptureCompletion> CompleteAsync(Guid workerId, string? jobId, string? attemptId, string? resultJson, string? error, CancellationToken cancellationToken)
    {
        // Missing ids or an unknown job answer Stale without touching any owner.
        if (string.IsNullOrEmpty(jobId) || string.IsNullOrEmpty(attemptId) || !_entries.TryGetValue(jobId, out var entry))
        {
            return CaptureCompletion.Stale;
        }

        // The lock is released before the awaited stamp check, so TryCompleteFromWorker re-checks
        // the attempt under the lock afterwards.
        lock (entry.Owner.SyncRoot)
        {
            var ownership = entry.Owner.Ownership;
            if (ownership.Kind != CaptureOwnerKind.Worker
                || ownership.WorkerId != workerId
                || !string.Equals(ownership.AttemptId, attemptId, StringComparison.Ordinal))
            {
                return CaptureCompletion.Stale;
            }
        }

        // A stale stamp ends the job for every party instead of delivering the result.
        if (!await IsIdentityCurrentAsync(entry.Job.Identity, cancellationToken).ConfigureAwait(false))
        {
            EndForIdentityChange(entry);
            return CaptureCompletion.IdentityChanged;
        }

        var accepted = false;
        lock (entry.Owner.SyncRoot)
            accepted = entry.Owner.Ownership.TryCompleteFromWorker(workerId, attemptId, _utcNow());
        if (!accepted)
            return CaptureCompletion.Stale;
        // Only the accepting caller removes the entry, tells the credentials the attempt ended and
        // hands the result to the owner, outside the lock.
        _entries.TryRemove(jobId, out _);
        AttemptEnded(entry.Job, attemptId);
        entry.Owner.Completed(resultJson, error);
        return CaptureCompletion.Accepted;
    }

    /// <summary>The UI gave up (timeout, cancel): pull the job back off the offer and tell a live attempt to cancel.</summary>
    public void Withdraw(string callbackId)
    {
        // Every entry with this callback id is withdrawn; the snapshot lets removal happen while
        // iterating.
        foreach (var entry in _entries.Values.Where(e => e.Job.CallbackId == callbackId).ToList())
        {
            _entries.TryRemove(entry.Job.JobId, out _);
            string? attempt = null;
            Guid? worker = null;
            lock (entry.Owner.SyncRoot)
            {
                // Only a worker-owned job has a live attempt to cancel; the worker id is read
                // regardless but used only together with an attempt.
                attempt = entry.Owner.Ownership.Kind == CaptureOwnerKind.Worker ? entry.Owner.Ownership.AttemptId : null;
                worker = entry.Owner.Ownership.WorkerId;
                // The owner's state goes back, but ReturnedFromWorkers is not called, since the UI
                // itself gave up.
                entry.Owner.Ownership.ReturnFromWorkers();
            }

            if (attempt is not null && worker is not null)
                Cancelled(worker.Value).Enqueue(attempt);
            if (attempt is not null)
                AttemptEnded(entry.Job, attempt);
        }
    }

    /// <summary>
    /// Decides each entry's fate under its owner lock and acts afterwards. A null end keeps the
    /// entry, an empty end removes it silently, and a non-empty end removes it and tells the owner
    /// why.
    /// </summary>
    public void Sweep()
    {
        var now = _utcNow();
        foreach (var entry in _entries.Values.ToList())
        {
            string? end = null;
            string? endedAttempt = null;
            lock (entry.Owner.SyncRoot)
            {
                var ownership = entry.Owner.Ownership;
                if (ownership.IsEnded)
                {
                    // Ownership that already ended elsewhere is dropped without telling the owner.
                    end = string.Empty;
                }
                else if (ownership.Kind == CaptureOwnerKind.Worker)
                {
                    if (ownership.IsWorkerLeaseExpired(now))
                    {
                        var attempt = ownership.AttemptId!;
                        var worker = ownership.WorkerId!.Value;
                        // An expired lease releases the attempt and queues its cancel for the
                        // worker that held it.
                        ownership.ReleaseWorker(attempt);
                        Cancelled(worker).Enqueue(attempt);
                        endedAttempt = attempt;
                        end = "lease-expired";
                    }
                }
                else if (ownership.Kind == CaptureOwnerKind.Pending && now - entry.OfferedUtc >= _options.ClaimTimeout)
                {
                    end = "unclaimed";
                }
                else if (ownership.Kind == CaptureOwnerKind.Browser)
                {
                    // A job whose owner has moved to the browser is dropped silently.
                    end = string.Empty;
                }
            }

            if (endedAttempt is not null)
                AttemptEnded(entry.Job, endedAttempt);
            // Only the caller that removes the entry returns and notifies the owner, so concurrent
            // sweeps notify once.
            if (end is not null && _entries.TryRemove(entry.Job.JobId, out _))
            {
                lock (entry.Owner.SyncRoot)
                    entry.Owner.Ownership.ReturnFromWorkers();
                if (end.Length > 0)
                    entry.Owner.ReturnedFromWorkers(end);
            }
        }
    }

    private async Task<IReadOnlyList<CaptureJobOffer>> ClaimAsync(CaptureWorkerLiveness worker, string? requestAuthority, CancellationToken cancellationToken)
    {
        var offers = new List<CaptureJobOffer>();
        // Only kinds the worker lists, oldest offer first, over a snapshot.
        foreach (var entry in _entries.Values.Where(e => worker.Capabilities.Contains(e.Job.Kind)).OrderBy(e => e.OfferedUtc).ToList())
        {
            bool offered;
            lock (entry.Owner.SyncRoot)
                offered = entry.Owner.Ownership.Kind == CaptureOwnerKind.Pending;
            if (!offered)
            {
                continue;
            }

            // The stamp is re-checked before assigning, so a changed account never reaches a
            // worker.
            if (!await IsIdentityCurrentAsync(entry.Job.Identity, cancellationToken).ConfigureAwait(false))
            {
                EndForIdentityChange(entry);
                continue;
            }

            string? attempt;
            lock (entry.Owner.SyncRoot)
                attempt = entry.Owner.Ownership.AssignWorker(worker.WorkerId, entry.DeadlineUtc);
            if (attempt is null)
            {
                continue;
            }

            var previewUrl = entry.Job.PreviewUrl;
            if (_credentials is not null)
            {
                // The preview URL for this attempt; failing to prepare it hands the claim back and returns the job to its owner.
                try
                {
                    // The prepared URL replaces the job's preview URL for this attempt only.
                    previewUrl = await _credentials.PrepareAsync(entry.Job, attempt, entry.DeadlineUtc, requestAuthority, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    ReturnUnprepared(entry, attempt);
                    continue;
                }
                catch (OperationCanceledException)
                {
                    ReturnUnprepared(entry, attempt);
                    throw;
                }

                // The awaited preparation may have outlived the attempt (withdrawn, swept or
                // expired); then the credentials hear it ended and nothing is offered.
                if (!IsAttemptActive(entry.Job.JobId, attempt))
                {
                    AttemptEnded(entry.Job, attempt);
                    continue;
                }
            }

            offers.Add(OfferOf(entry, attempt, previewUrl));
        }

        return offers;
    }

    /// <summary>
    /// Releases and returns the claim; the owner hears "credentials-unavailable" only if this call
    /// removed the entry.
    /// </summary>
    private void ReturnUnprepared(Entry entry, string attempt)
    {
        lock (entry.Owner.SyncRoot)
        {
            entry.Owner.Ownership.ReleaseWorker(attempt);
            entry.Owner.Ownership.ReturnFromWorkers();
        }

        AttemptEnded(entry.Job, attempt);
        if (_entries.TryRemove(entry.Job.JobId, out _))
            entry.Owner.ReturnedFromWorkers("credentials-unavailable");
    }

    /// <summary>
    /// Credential clean-up failures are swallowed so withdrawal, sweep and completion paths keep
    /// going.
    /// </summary>
    private void AttemptEnded(CaptureJob job, string attempt)
    {
        try
        {
            _credentials?.Ended(job, attempt);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>The wire offer for an attempt: the run-as cookie, the request bounds and the deadline.</summary>
    private CaptureJobOffer OfferOf(Entry entry, string attempt, string? previewUrl)
    {
        var job = entry.Job;
        // Cookie expiry and offer deadline share the entry deadline.
        var deadline = CaptureCookieSigner.ToUnixMs(entry.DeadlineUtc);
        // Bound jobs get a signed payload tying attempt, account stamp, host entry and target
        // together; the unwraps rely on IsBindable.
        var cookie = job.Identity is null
            ? string.Empty
            : _signer.Issue(new CaptureCookiePayload
            {
                JobId = job.JobId,
                AttemptId = attempt,
                UserId = job.Identity.UserId,
                SubjectId = job.Identity.SubjectId!.Value,
                SecurityStamp = job.Identity.SecurityStamp!.Value,
                HostEntry = job.HostEntry,
                Store = job.Target?.Store ?? string.Empty,
                ItemId = job.Target?.ItemId ?? string.Empty,
                NativeId = job.Target?.NativeId,
                Language = job.Target?.Language ?? string.Empty,
                ItemVersion = job.Target?.Version ?? 0,
                ExpiresUnixMs = deadline,
            });
        return new CaptureJobOffer
        {
            JobId = job.JobId,
            AttemptId = attempt,
            Kind = job.Kind,
            DialogType = job.DialogType,
            Parameters = job.Parameters,
            Target = job.Target,
            PreviewUrl = previewUrl,
            RenderContext = job.RenderContext,
            Allowlist = job.Allowlist,
            BlockedRanges = job.BlockedRanges.Count == 0 ? null : job.BlockedRanges,
            DeadlineUnixMs = deadline,
            Cookie = cookie,
        };
    }

    private Task<bool> IsIdentityCurrentAsync(CaptureIdentity? identity, CancellationToken cancellationToken)
    {
        // A job without an identity is always current.
        return identity is null
            ? Task.FromResult(true)
            : _subjects.IsCurrentAsync(identity.SubjectId!.Value, identity.SecurityStamp!.Value, cancellationToken);
    }

    /// <summary>
    /// Does nothing if the ownership already ended. Otherwise it captures any worker attempt before
    /// Cancel, removes the entry, queues the cancel and tells the owner with the identity-changed
    /// code.
    /// </summary>
    private void EndForIdentityChange(Entry entry)
    {
        string? attempt = null;
        Guid? worker = null;
        lock (entry.Owner.SyncRoot)
        {
            var ownership = entry.Owner.Ownership;
            if (ownership.IsEnded)
            {
                return;
            }

            if (ownership.Kind == CaptureOwnerKind.Worker)
            {
                attempt = ownership.AttemptId;
                worker = ownership.WorkerId;
            }

            ownership.Cancel(IdentityChangedCode);
        }

        _entries.TryRemove(entry.Job.JobId, out _);
        if (attempt is not null && worker is not null)
            Cancelled(worker.Value).Enqueue(attempt);
        if (attempt is not null)
            AttemptEnded(entry.Job, attempt);
        entry.Owner.Ended(IdentityChangedCode, "Capture ended: the account it runs as changed (password, roles or sign-out) while it ran. Ask again.");
    }

    private ConcurrentQueue<string> Cancelled(Guid workerId)
    {
        // Creates a worker's queue on first use.
        return _cancelled.GetOrAdd(workerId, _ => new ConcurrentQueue<string>());
    }

    private IReadOnlyList<string> DrainCancelled(Guid workerId)
    {
        if (!_cancelled.TryGetValue(workerId, out var queue))
        {
            return Array.Empty<string>();
        }

        var result = new List<string>();
        // Takes what is queued now; ids enqueued concurrently land in this answer or the next.
        while (queue.TryDequeue(out var attempt))
        {
            result.Add(attempt);
        }

        return result;
    }

    private static TaskCompletionSource<bool> NewSignal()
    {
        // Asynchronous continuations keep TrySetResult in Offer from running woken polls inline on
        // the offering thread.
        return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Pairs a job with its owner and timing; its fields never change.
    /// </summary>
    private sealed class Entry
    {
        public Entry(CaptureJob job, ICaptureJobOwner owner, DateTime offeredUtc, DateTime deadlineUtc)
        {
            Job = job;
            Owner = owner;
            OfferedUtc = offeredUtc;
            DeadlineUtc = deadlineUtc;
        }

        public CaptureJob Job { get; }

        /// <summary>The pending UI that asked.</summary>
        public ICaptureJobOwner Owner { get; }

        /// <summary>
        /// Drives claim order and the unclaimed timeout.
        /// </summary>
        public DateTime OfferedUtc { get; }

        /// <summary>
        /// The worker lease deadline and the cookie expiry.
        /// </summary>
        public DateTime DeadlineUtc { get; }
    }
}
