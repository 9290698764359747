using System;

namespace Ixrovik.AiSearch;

/// <summary>
/// Retargets embedding-content/settings resolution while an operation moves
/// AI-search state to a newer generation so expensive writes agree with that
/// transaction rather than the old queryable bridge.
///
/// Only <see cref="EmbeddingInvalidationService"/> may open this scope: invalidation
/// is the one place that stops consumption, drains the generation fence, writes the
/// new settings/prefix/signature, invalidates every cached view and starts
/// uninterrupted replacement. The page index's landscape bridge only READS the model
/// after that transaction — it consumes through this same single mutator (no second
/// retarget mechanism).
/// </summary>
public interface IEmbeddingBuildScope
{
    /// <summary>Activates the thread snapshot. The caller owns the scope; nest calls
    /// by capturing <see cref="Current"/> before then disposing in LIFO order.</summary>
    IDisposable Begin();
}
