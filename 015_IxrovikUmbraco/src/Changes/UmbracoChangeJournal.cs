using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Ixrovik.Extensions.Changes;
using Ixrovik.Integrations.Kit;
using Ixrovik.Umbraco.Contracts;
using Ixrovik.Umbraco.Http;
using Ixrovik.Umbraco.Protocol;

namespace Ixrovik.Umbraco.Changes;

/// <summary>
/// A store's write-time journal context for the Umbraco integration.
/// </summary>
/// <remarks>
/// The Umbraco half of the journalled-write seam: the kind vocabulary
/// (documents and media), the revision normalisation, the
/// nothing-was-written refusal set, the acknowledgement deltas, and the
/// observed values of a document. The journalling itself runs through
/// the Kit's <c>JournalledWrites</c>.
/// </remarks>
internal sealed class UmbracoChangeJournal
{
    /// <summary>
    /// Kind of the document write context (the document's 128-bit id in
    /// its canonical form).
    /// </summary>
    public const string DocumentKind = "document";

    /// <summary>Media kind (<see cref="DocumentKind"/>).</summary>
    public const string MediaKind = "media";

    /// <summary>
    /// Capacity of the id → revision ownership table; overflow clears
    /// it.
    /// </summary>
    public const int OwnWritesCapacity = 4096;

    /// <summary>
    /// All journalling goes through this, with the refusal filter below deciding which failures
    /// count as nothing written.
    /// </summary>
    private readonly JournalledWrites _writes;
    /// <summary>
    /// Keyed by container id with only the latest acknowledged revision, so an older echo of the
    /// same id is no longer recognised as own.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> _own = new();

    public UmbracoChangeJournal(ILocalWriteJournal journal, string storeId, ILogger? logger = null)
    {
        // A blank store id is refused because the journal entries are keyed by store.
        if (string.IsNullOrWhiteSpace(storeId))
            throw new ArgumentException("A journal belongs to one store.", nameof(storeId));
        // Only an Umbraco refusal classed as nothing written is passed as a no-write failure;
        // every other error is treated as a write that may have landed.
        _writes = new JournalledWrites(
            journal,
            () => storeId,
            "Umbraco",
            error => error is UmbracoRefusedException refused && NothingWritten(refused),
            logger);
    }

    /// <summary>
    /// Whether a journal was supplied.
    /// </summary>
    public bool Participates => _writes.Participates;

    /// <summary>
    /// Runs <paramref name="write"/> through the journal, recording the
    /// acknowledged revisions as own writes as soon as the write
    /// returns.
    /// </summary>
    /// <param name="kind">Write context kind (<see cref="DocumentKind"/> or
    /// <see cref="MediaKind"/>).</param>
    /// <param name="id">The container's 128-bit identity.</param>
    /// <param name="revision">The last revision the caller holds.</param>
    /// <param name="contentHash">The store-recorded hash the caller's
    /// write is conditioned on.</param>
    /// <param name="deltas">Field deltas the acknowledgement contributes.</param>
    /// <param name="write">The write, returning Umbraco's envelope.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    public Task<UmbracoWriteAck> WriteAsync(
        string kind,
        Guid id,
        long revision,
        string contentHash,
        IReadOnlyList<LocalWriteDelta> deltas,
        Func<Task<UmbracoWriteAck>> write,
        CancellationToken cancellationToken)
    {
        // Checked up front so a missing write fails before any journal entry is made.
        ArgumentNullException.ThrowIfNull(write);
        return _writes.RunAsync(
            kind,
            NativeId(id),
            () => UmbracoRevisions.OfStated(revision, contentHash),
            async () =>
            {
                // Own revisions are noted before the journal answer is built, so a notification
                // arriving during the rest of the journalling is already recognised as an echo.
                UmbracoWriteAck ack = await write().ConfigureAwait(false);
                NoteOwn(ack);
                return ack;
            },
            ack => new JournalledWriteAnswer(
                UmbracoRevisions.OfId(ack.RevisionIdOf(id)),
                deltas),
            cancellationToken);
    }

    /// <summary>
    /// Records an observed document with its observed field values.
    /// </summary>
    public Task ObserveAsync(IxrovikDocument document, CancellationToken cancellationToken = default)
    {
        // The document is not null-checked here; a null document fails on reading its id.
        return _writes.ObserveAsync(
            DocumentKind,
            NativeId(document.Id),
            () => UmbracoRevisions.OfStated(document.Revision, document.ContentHash),
            () => UmbracoObservedValues.Of(document),
            cancellationToken);
    }

    /// <summary>
    /// Whether the id's pending notification echoes a write this store
    /// made under exactly that revision.
    /// </summary>
    public bool IsOwn(Guid id, RevisionIdentity? revision) =>
        revision is not null
        && _own.TryGetValue(id, out string? own)
        && string.Equals(own, revision.Id, StringComparison.Ordinal);

    /// <summary>
    /// The journal key for a 128-bit id (canonical rendering).
    /// </summary>
    public static string NativeId(Guid id) => id.ToString("D");

    /// <summary>
    /// Whether a refusal shows that nothing was written. Unavailability,
    /// server errors and unexpected answers do not: the request may have
    /// landed.
    /// </summary>
    internal static bool NothingWritten(UmbracoRefusedException refused)
        => refused.Kind switch
        {
            UmbracoRefusalKind.Unavailable => false,
            UmbracoRefusalKind.ServerError => false,
            UmbracoRefusalKind.UnexpectedAnswer => false,
            // Only a failed connection or name lookup means the request
            // never reached the server.
            UmbracoRefusalKind.Unreachable =>
                refused.InnerException is System.Net.Http.HttpRequestException
                {
                    // Other request errors such as timeouts may come after the request was sent,
                    // so they count as possibly written.
                    HttpRequestError: System.Net.Http.HttpRequestError.ConnectionError
                        or System.Net.Http.HttpRequestError.NameResolutionError,
                },
            _ => true,
        };

    /// <summary>
    /// Clearing on overflow forgets all earlier own writes, so their late echoes are then treated
    /// as outside changes.
    /// </summary>
    private void NoteOwn(UmbracoWriteAck ack)
    {
        // An acknowledgement without revisions leaves the table untouched and so can never trigger
        // a clear.
        if (ack.RevisionIds.Count == 0) return;
        // The check runs once per acknowledgement, so one acknowledgement can push the table above
        // the capacity until the next write.
        if (_own.Count >= OwnWritesCapacity)
            _own.Clear();
        foreach ((Guid id, string revision) in ack.RevisionIds)
            _own[id] = revision;
    }
}
