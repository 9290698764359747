using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.AiSearch;

/// <summary>Counts from one grouped send: calls actually made, storages performed.</summary>
public sealed class GroupedSendResult
{
    /// <summary>Pairs the count of stored vectors with the count of provider calls made.</summary>
    public GroupedSendResult(int storedGenerations, int embeddingCalls)
    {
        StoredGenerations = storedGenerations;
        EmbeddingCalls = embeddingCalls;
    }

    /// <summary>Number of targets stored with a vector.</summary>
    public int StoredGenerations { get; }

    /// <summary>Number of provider embedding calls made for the whole batch.</summary>
    public int EmbeddingCalls { get; }
}

/// <summary>
/// The grouped send shared by every consumer that pushes embeddings for a
/// batch of targets.
/// </summary>
/// <remarks>
/// A group performs at most one provider embedding call, no call at all when
/// every member is already unchanged, and one stored vector per remaining
/// member of a successful call.
/// </remarks>
public static class GroupedEmbeddingSender
{
    /// <summary>
    /// Sends one grouped batch.
    /// </summary>
    /// <param name="groups">Request groups, in send order.</param>
    /// <param name="isUnchanged">True when a member's stored state already matches the current generation and content version.</param>
    /// <param name="embed">
    /// Performs the group's single provider embedding call using the first
    /// member that needs a vector; returns null or an empty vector on failure.
    /// </param>
    /// <param name="store">Stores the returned vector for one member.</param>
    public static async Task<GroupedSendResult> SendAsync<TTarget>(IEnumerable<EmbeddingRequestGroup<TTarget>> groups, Func<TTarget, Task<bool>> isUnchanged, Func<TTarget, Task<float[]>> embed, Func<TTarget, float[], Task> store)
    {
        if (isUnchanged == null) { throw new ArgumentNullException(nameof(isUnchanged)); }
        if (embed == null) { throw new ArgumentNullException(nameof(embed)); }
        if (store == null) { throw new ArgumentNullException(nameof(store)); }

        var stored = 0;
        var calls = 0;
        foreach (var group in groups ?? new EmbeddingRequestGroup<TTarget>[0])
        {
            var needing = new List<TTarget>();
            foreach (var target in group.Members)
            {
                bool unchanged;
                // A check that throws counts as changed, so the member is re-embedded rather than
                // skipped.
                try { unchanged = await isUnchanged(target); }
                catch { unchanged = false; }
                if (!unchanged) { needing.Add(target); }
            }
            // No call is made or counted when every member is already unchanged.
            if (needing.Count == 0) { continue; }

            // The call is counted before embed runs, so a failed or empty result still counts as a
            // call.
            calls++;
            // One vector serves the whole group. This is sound only because members with equal
            // keys must produce the same vector.
            var vector = await embed(needing[0]);
            // A failed embed skips storing for every member of this group; later groups still go
            // ahead.
            if (vector == null || vector.Length == 0) { continue; }
            foreach (var target in needing)
            {
                // An exception from store is not caught: it ends the whole send, and the counts
                // are lost.
                await store(target, vector);
                stored++;
            }
        }
        return new GroupedSendResult(stored, calls);
    }
}
