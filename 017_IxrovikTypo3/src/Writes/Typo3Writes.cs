using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Ixrovik.Extensions.Changes;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Typo3.Contracts;
using Ixrovik.Typo3.Http;
using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Protocol.Answers;
using Ixrovik.Typo3.Protocol.Requests;

namespace Ixrovik.Typo3.Writes;

/// <summary>The TYPO3 connector's writes, as <c>typo3-ext</c> serves them: one signed
/// send per write, with its own durable mutation IDs, journalled when the journal
/// participates.</summary>
internal sealed class Typo3Writes
{
    /// <summary>How many own mutation IDs are remembered, so <see cref="IsOwn"/> can tell
    /// this Ixrovik's own operations from an outside change.</summary>
    public const int OwnCapacity = 8192;

    /// <summary>How long an own mutation stays remembered — an hour.</summary>
    public static readonly TimeSpan OwnLifetime = TimeSpan.FromHours (1);

    /// <summary>How long a write refused as <c>locked</c> waits before its one resend.</summary>
    internal static readonly TimeSpan LockedPause = TimeSpan.FromMilliseconds (500);

    private readonly JournalledWrites _journal;
    private readonly RecentNotes<Guid, byte> _own;
    private readonly TimeProvider _time;

    /// <summary>Per-record ordering (<see cref="ItemWriteLanes{TKey}"/>): commands record
    /// their own versions, so one record's writes must run one at a time.</summary>
    public ItemWriteLanes<RecordAddress> Lanes { get; } = new ();

    public Typo3Writes (
        ConnectorClient client,
        ILocalWriteJournal journal,
        string storeId,
        TimeProvider? time = null,
        ILogger? logger = null,
        Func<Guid>? ids = null)
    {
        ArgumentNullException.ThrowIfNull (client);
        ArgumentException.ThrowIfNullOrWhiteSpace (storeId);
        _time = time ?? TimeProvider.System;
        // The shared list holds at most OwnCapacity IDs for at most OwnLifetime each; an own write
        // that was noted earlier than that reads as not own.
        _own = new RecentNotes<Guid, byte> (OwnCapacity, OwnLifetime, time);
        // Both senders draw on this one wrapped generator, so every ID either of them mints is
        // noted in _own before it is sent, and IsOwn can tell it from an outside change.
        ids = OwnIds (ids ?? (() => MutationIds.New (time)));
        Sender = new MutationSender<MutationAnswer> (client, Typo3Connector.Sending, time, ids);
        Publications = new MutationSender<PublishAnswer> (client, Typo3Connector.Sending, time, ids);
        // The store ID is read through a delegate, and ProvesNothingWritten decides which send
        // outcomes the journal may take as proof that nothing landed.
        _journal = new JournalledWrites (
            journal,
            () => storeId,
            Typo3Connector.Sending.Cms,
            JournalledMutationSends.ProvesNothingWritten,
            logger);
    }

    /// <summary>The mutation sender on the <c>typo3-ext</c> wire.</summary>
    public MutationSender<MutationAnswer> Sender { get; }

    /// <summary>The sender for a publication: the same wire, another endpoint.</summary>
    public MutationSender<PublishAnswer> Publications { get; }

    /// <summary>Whether the journal writes it is handed.</summary>
    public bool Journals => _journal.Participates;

    /// <summary>Sends one write with its durable mutation ID and accepts it on the
    /// TYPO3's own answer — the new version's token — inside the per-record lane. A
    /// <c>locked</c> refusal is sent once more, with the SAME mutation ID, after a pause
    /// long enough for the other command to finish.</summary>
    /// <param name="tokenOf">The new version's token on an accepted answer.</param>
    /// <param name="deltas">The write's journal state.</param>
    public async Task<MutationSendResult<MutationAnswer>> RunAsync (
        RecordAddress record,
        string fence,
        string endpoint,
        object body,
        string subject,
        Func<MutationAnswer, string> tokenOf,
        IReadOnlyList<LocalWriteDelta> deltas,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull (record);
        ArgumentNullException.ThrowIfNull (tokenOf);
        using ItemWriteLane lane = await Lanes.EnterAsync (record, cancellationToken).ConfigureAwait (false);
        // The ID is drawn once, outside the send delegate, so the locked resend and the journal
        // row both carry this same mutation.
        Guid mutationId = Sender.NewId();
        return await JournalledMutationSends.RunAsync<MutationAnswer> (
            _journal,
            "record",
            Typo3Revisions.NativeIdOf (record),
            () => Typo3Revisions.Of (fence),
            () => SendAsync (Sender, endpoint, body, subject, mutationId, cancellationToken),
            answer => answer.ReceiptIsUnavailable ? null : Typo3Revisions.Of (tokenOf (answer)),
            deltas,
            cancellationToken).ConfigureAwait (false);
    }

    /// <summary>Sends one publication, inside the record's lane like every write: it
    /// mutates the record, so the guard must not interleave with an edit of it.</summary>
    public async Task<MutationSendResult<PublishAnswer>> PublishAsync (
        RecordAddress record,
        PublishRequest body,
        string subject,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull (record);
        ArgumentNullException.ThrowIfNull (body);
        using ItemWriteLane lane = await Lanes.EnterAsync (record, cancellationToken).ConfigureAwait (false);
        // A publication bypasses the journal and takes a fresh ID from the shared generator, but
        // it still gets the single locked resend.
        return await SendAsync (Publications, "publish", body, subject, Publications.NewId(), cancellationToken)
            .ConfigureAwait (false);
    }

    /// <summary>Whether <paramref name="mutation"/> is one this Ixrovik itself sent.</summary>
    public bool IsOwn (Guid mutation) => _own.TryGet (mutation, out _);

    /// <summary>The write's mutation-ID generator, remembering each ID it produces so
    /// <see cref="IsOwn"/> can recognise it later. Wraps whatever generator the sender was
    /// given.</summary>
    private Func<Guid> OwnIds (Func<Guid> ids)
        => () =>
        {
            Guid mutation = ids();
            // The note's value is unused, since IsOwn only checks that the key is there.
            _own.Note (mutation, 0);
            return mutation;
        };

    /// <summary>One write, and the one allowed resend when TYPO3 refused it as
    /// <c>locked</c>.</summary>
    private async Task<MutationSendResult<TReceipt>> SendAsync<TReceipt> (
        MutationSender<TReceipt> sender,
        string endpoint,
        object body,
        string subject,
        Guid mutationId,
        CancellationToken cancellationToken)
        where TReceipt : class
    {
        // One mutation ID stands for one logical mutation: the resend reuses it,
        // so the journal's one mutation row stays true.
        MutationSendResult<TReceipt> result = await sender
            .SendAsync (endpoint, body, subject, mutationId, cancellationToken)
            .ConfigureAwait (false);

        // Only a Refused result whose refusal is "locked" gets the resend; success, any other
        // refusal and every other failure are returned just as they came.
        if (result is not MutationSendResult<TReceipt>.Refused refused || !refused.Refusal.Is ("locked"))
            return result;
        try
        {
            // The pause runs on _time, so a fake TimeProvider in tests can step past it without
            // waiting the real 500 ms.
            await Task.Delay (LockedPause, _time, cancellationToken).ConfigureAwait (false);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A cancel during the pause hands back the first locked refusal, not an exception; the
            // resend is never attempted.
            return result;
        }

        // There is at most one resend: if this one is refused as locked again, that refusal is
        // returned to the caller.
        return await sender.SendAsync (endpoint, body, subject, mutationId, cancellationToken).ConfigureAwait (false);
    }
}
