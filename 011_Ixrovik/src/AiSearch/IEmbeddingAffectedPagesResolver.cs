using Ixrovik.Content.Contracts;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.AiSearch;

/// <summary>
/// Single owner of the expensive embedding dependency traversal: which rendered
/// pages a changed media/component item's embeddings can influence.
///
/// Purity invariant (the correctness contract the embedding work queue relies
/// on): the result depends ONLY on the change EVENT — the item reference, the
/// store/database the event fired on, the event kind and the lookup evidence
/// carried since the CURRENT watermark window — e.g. references removed by a
/// delete still count through baseline join. It must never vary with replica
/// identity, observation time or later content state, so every replica and a
/// watermark replay resolve the same pages. A ContentChangeAvailable lock
/// mismatch (another writer superseded the event before the lookup ran) yields an
/// EMPTY result — the winning newer event's own filing owns the superset — never a
/// plain search-index lookup that would observe post-winner (or missing) state.
/// </summary>
public interface IEmbeddingAffectedPagesResolver
{
    /// <summary>
    /// Resolves the affected-page superset for a changed item.
    /// </summary>
    Task<IReadOnlyList<Guid>> ResolveAffectedPageIdsAsync(
        ContentRef item,
        CancellationToken cancellationToken = default(CancellationToken));
}
