/*
 * Runs a mutation send as a journalled write on JournalledWrites and returns the send's own
 * result. A Refused or NotWritten result is thrown inside the write as a private exception, so the
 * write does not complete. That exception is then caught outside the write and its result is
 * returned unchanged. Any other result completes the write with the caller's deltas and a revision
 * taken from the receipt when the result is Answered, or null otherwise. ProvesNothingWritten
 * recognises that exception through its marker interface.
 */
using Ixrovik.Extensions.Changes;

namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>
/// Runs a mutation send inside a journalled write, and leaves the journal untouched when
///   the send provably wrote nothing.
/// </summary>
public static partial class JournalledMutationSends
{
    public static async Task<MutationSendResult<TReceipt>> RunAsync<TReceipt>(
        this JournalledWrites writes,
        string resourceKind,
        string nativeId,
        Func<RevisionIdentity> fence,
        Func<Task<MutationSendResult<TReceipt>>> send,
        Func<TReceipt, RevisionIdentity> revisionOf,
        IReadOnlyList<LocalWriteDelta> deltas,
        CancellationToken cancellationToken = default)
        where TReceipt : class
    {
        ArgumentNullException.ThrowIfNull(writes);
        ArgumentNullException.ThrowIfNull(send);
        ArgumentNullException.ThrowIfNull(revisionOf);

        try
        {
            return await writes.RunAsync<MutationSendResult<TReceipt>>(
                resourceKind,
                nativeId,
                fence,
                async () =>
                {
                    var result = await send().ConfigureAwait(false);

                    // A refused or unsent change wrote nothing: abandon the journalled write.
                    if (result is MutationSendResult<TReceipt>.Refused or MutationSendResult<TReceipt>.NotWritten)
                    {
                        // Throwing rather than returning is what leaves the journal untouched; the
                        // result rides inside the exception so the catch below can still return
                        // it.
                        throw new NothingWritten<TReceipt>(result);
                    }

                    return result;
                },
                result => new JournalledWriteAnswer(
                    result is MutationSendResult<TReceipt>.Answered answered ? revisionOf(answered.Answer) : null,
                    deltas,
                    null),
                cancellationToken).ConfigureAwait(false);
        }
        catch (NothingWritten<TReceipt> nothingWritten)
        {
            // Only this private type is caught, so any other exception from the send or the
            // journal still propagates.
            return nothingWritten.Result;
        }
    }

    public static bool ProvesNothingWritten(Exception error) => error is INothingWritten;

    private sealed class NothingWritten<TReceipt> : Exception, INothingWritten
        where TReceipt : class
    {
        public NothingWritten(MutationSendResult<TReceipt> result)
            : base("Nothing was written.")
        {
            Result = result;
        }

        public MutationSendResult<TReceipt> Result { get; }
    }
}
