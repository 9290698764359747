using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Ixrovik.Content;
using Ixrovik.Extensions.Changes;

namespace Ixrovik.Integrations.Kit;

/// <summary>
/// The pair of local-write-journal wires every integration store runs writes under (D007 §4, §6, §7): before a write, its
/// intent is recorded with the fence its decision was read at, and after its answer, the answer's resolution is recorded
/// against the store's own answer. The recording after the write is best-effort (the answer the store's own transaction
/// settled on stands whatever reaches the journal beside it): the operation is failed when the store provably wrote nothing
/// or its answer did not move the fence, and completed when the answer moved it.
/// </summary>
public sealed class JournalledWrites
{
    private readonly ILocalWriteJournal? _journal;
    private readonly Func<string> _storeId;
    private readonly string _sourceName;
    private readonly Func<Exception, bool> _nothingWritten;
    private readonly ILogger _logger;

    /// <param name="storeId">this instance's store (the journal keeps one per store): <c>Content-&lt;locator&gt;</c>.</param>
    /// <param name="sourceName">how the store reads in refusals (<c>CPC</c>, <c>AutoCode</c>).</param>
    /// <param name="nothingWritten">whether an error the write raised names the store having written nothing.</param>
    public JournalledWrites(ILocalWriteJournal? journal, Func<string> storeId, string sourceName, Func<Exception, bool> nothingWritten, ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceName);
        _journal = journal;
        _storeId = storeId ?? throw new ArgumentNullException(nameof(storeId));
        _sourceName = sourceName;
        _nothingWritten = nothingWritten ?? throw new ArgumentNullException(nameof(nothingWritten));
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>whether a journal is wired and the store's locator is known: whether a write would be recorded at all (captures
    /// skip the concern entirely when not).</summary>
    public bool Participates => Journal(out _) is not null;

    /// <summary>
    /// Records the intent of one fenced set of writes against <paramref name="nativeId"/> before it runs, runs
    /// <paramref name="write"/>, and hands the store's answer to <paramref name="answered"/> to
    /// record the answer's resolution against. Nothing is recorded when no journal is wired or the locator
    /// is unknown.
    /// </summary>
    /// <typeparam name="T">the store's own answer to the writes.</typeparam>
    /// <param name="fence">the revision the store's own state is at: a fresh stamp, or the instance's book-kept fence (D007 §4).</param>
    /// <param name="write">the store's own write.</param>
    /// <param name="answered">the store's answer, as the journal's recording of what its illustration is owed: what the answer reported, and where the write landed; null when it reported nothing of either.</param>
    public async Task<T> RunAsync<T>(string resourceKind, string nativeId, Func<RevisionIdentity?> fence, Func<Task<T>> write, Func<T, JournalledWriteAnswer?> answered, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(resourceKind);
        ArgumentException.ThrowIfNullOrWhiteSpace(nativeId);
        ArgumentNullException.ThrowIfNull(fence);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(answered);
        // declares the operation when a journal is wired and a fence is known, and declares none otherwise.
        LocalWriteOperation? operation = null;
        // The store id is read once here and reused for both the intent and its resolution, so
        // both land under the same store.
        var journal = Journal(out var storeId);
        if (journal is not null)
        {
            try
            {
                // With no fence known nothing is declared, and the write then runs unjournalled,
                // including the resolution after it.
                if (fence() is { } fenceAt)
                    operation = await journal.BeginAsync(storeId!, resourceKind, nativeId, fenceAt, null, Guid.NewGuid(), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // A failed intent record refuses the write before it runs, so no store change ever
                // happens without its intent on record.
                throw new Content.ContentWriteUnavailableException($"The change was refused before it reached {_sourceName}: the write journal of instant updates could not record it. Try again.", error);
            }
        }
        T answer;
        try
        {
            answer = await write().ConfigureAwait(false);
        }
        catch (Exception error) when (operation is not null && _nothingWritten(error))
        {
            // Resolution uses CancellationToken.None so a cancelled caller still gets its intent
            // resolved.
            await ResolveAsync(operation, "failed by the store's refusal", () => journal!.FailAsync(operation, CancellationToken.None)).ConfigureAwait(false);
            throw;
        }
        if (operation is not null)
            await ResolveAsync(operation, "resolved by the store's answer", () =>
                answered(answer) is { } resolution && resolution.Revision is { } revision
                ? revision.Ordinal > operation.BaseRevision.Ordinal
                    ? journal!.CompleteAsync(operation, revision, resolution.Deltas, resolution.Written, CancellationToken.None)
                    : journal!.FailAsync(operation, CancellationToken.None)
                : Task.CompletedTask).ConfigureAwait(false);
        return answer;
    }

    /// <summary>
    /// Records the values the store carries for one kind and item as of <paramref name="revision"/>. Never raises for a
    /// journal that cannot record the observation: the refresh is not refused for it.
    /// </summary>
    /// <param name="values">the values the body carries for the kind and item as of <paramref name="revision"/>.</param>
    public async Task ObserveAsync(string resourceKind, string nativeId, Func<RevisionIdentity?> revision, Func<IReadOnlyList<ObservedFieldValue>> values, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(revision);
        ArgumentNullException.ThrowIfNull(values);
        if (Journal(out var storeId) is not { } journal)
            return;
        try
        {
            // The revision and values are produced only once a journal participates, so their cost
            // is skipped otherwise.
            if (revision() is { } at)
                await journal.ObserveAsync(new ObservedValues(storeId, resourceKind, nativeId, at, values()), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // only the journalling has been refused; the caller's import stands.
        }
    }

    /// <summary>
    /// Never throws: a journal failure here is logged and swallowed so the store's completed write
    /// is still returned.
    /// </summary>
    private async Task ResolveAsync(LocalWriteOperation operation, string resolution, Func<Task> record)
    {
        try
        {
            await record().ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // the store's own commit stands whatever the journal did with the intent: the intent stays unresolved, which is
            // conservative rather than wrong.
            _logger.LogWarning(error, "The write journal could not record that {Source} write intent {OperationId} ({ResourceKind} {NativeId} of store {StoreId}, fenced on {Fence}) was {Resolution}; the intent stays unresolved and the write's own outcome stands.", _sourceName, operation.OperationId, operation.ResourceKind, operation.NativeId, operation.StoreId, operation.BaseRevision.Id, resolution);
        }
    }

    private ILocalWriteJournal? Journal(out string? storeId)
    {
        // A null store id reads as empty, which makes the journal not participate.
        storeId = _storeId() ?? string.Empty;
        return _journal is null || string.IsNullOrWhiteSpace(storeId) || !_journal.Participates(storeId) ? null : _journal;
    }
}

/// <summary>what one store answer reports of the journal's own fence line (D007 §4): the fence the change set moved to, and the writes it carries.</summary>
public sealed class JournalledWriteAnswer(RevisionIdentity revision, IReadOnlyList<LocalWriteDelta> deltas, IReadOnlyList<ObservedFieldValue>? written = null)
{
    public RevisionIdentity Revision { get; } = revision;
    public IReadOnlyList<LocalWriteDelta> Deltas { get; } = deltas;
    /// <summary>the values the write left in the store, when the store reported them.</summary>
    public IReadOnlyList<ObservedFieldValue>? Written { get; } = written;
}
