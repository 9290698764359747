using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.AiSearch;

/// <summary>
/// Identifies every embedding request that may share one upstream call: which
/// provider catalogue item serves it, which model name it asks that upstream
/// to answer with, the vector dimensionality, the passage prefix, and whether
/// body images travel with the text. The model <i>name</i> is part of the
/// identity on purpose: one provider catalogue item stands for one upstream,
/// and each of its models needs its own vector, so a shared provider with two
/// models can never collapse them into one call.
/// </summary>
/// <remarks>
/// Names are compared with their exact stored spelling.
/// </remarks>
public sealed class EmbeddingRequestKey : IEquatable<EmbeddingRequestKey>
{
    /// <summary>
    /// Builds a key from the four knobs that decide which vector an embedding
    /// is: the catalogue provider item, the upstream model name, the requested
    /// dimensionality, and the passage prefix. Image support is recorded
    /// alongside because it changes which body the vector is computed over.
    /// </summary>
    public EmbeddingRequestKey(Guid? providerItemId, string modelName, int? dimensions, string documentPrefix, bool supportsImages)
    {
        ProviderItemId = providerItemId;
        ModelName = modelName;
        Dimensions = dimensions;
        DocumentPrefix = documentPrefix;
        SupportsImages = supportsImages;
    }

    /// <summary>Id of the model-provider catalogue item the embedding is created through.</summary>
    public Guid? ProviderItemId { get; }

    /// <summary>
    /// Name of the model the upstream is asked for. It takes part in grouping
    /// because one provider item may carry several models, each projecting its
    /// own vector, and those vectors must never share a call.
    /// </summary>
    public string ModelName { get; }

    /// <summary>Vector dimensionality requested from the provider model.</summary>
    public int? Dimensions { get; }

    /// <summary>Asymmetric passage prefix prepended to indexed text.</summary>
    public string DocumentPrefix { get; }

    /// <summary>True when body images travel with the text for multimodal embeddings.</summary>
    public bool SupportsImages { get; }

    /// <summary>
    /// Equality must match GetHashCode field for field, with ordinal string comparison, or grouping
    /// could split or merge keys wrongly. Two null ids, model names or prefixes count as equal.
    /// </summary>
    public bool Equals(EmbeddingRequestKey other)
    {
        if (other is null) { return false; }
        if (ReferenceEquals(this, other)) { return true; }
        return ProviderItemId == other.ProviderItemId
            && string.Equals(ModelName, other.ModelName, StringComparison.Ordinal)
            && Dimensions == other.Dimensions
            && string.Equals(DocumentPrefix, other.DocumentPrefix, StringComparison.Ordinal)
            && SupportsImages == other.SupportsImages;
    }

    public override bool Equals(object obj) =>
        Equals(obj as EmbeddingRequestKey);

    /// <summary>
    /// unchecked lets the multiply wrap instead of throwing in a checked build. Ordinal string
    /// hashes keep keys that Equals calls equal in the same bucket.
    /// </summary>
    public override int GetHashCode()
    {
        unchecked
        {
            // A null ProviderItemId hashes to 0, the same as a null model name or prefix further
            // down.
            var hash = ProviderItemId.GetHashCode();
            hash = (hash * 397) ^ (ModelName is null ? 0 : StringComparer.Ordinal.GetHashCode(ModelName));
            hash = (hash * 397) ^ Dimensions.GetHashCode();
            hash = (hash * 397) ^ (DocumentPrefix is null ? 0 : StringComparer.Ordinal.GetHashCode(DocumentPrefix));
            hash = (hash * 397) ^ SupportsImages.GetHashCode();
            return hash;
        }
    }

    /// <summary>
    /// Partitions targets into request groups, preserving the input order both
    /// of the groups and of the members within each group.
    /// </summary>
    public static IReadOnlyList<EmbeddingRequestGroup<T>> Group<T>(IEnumerable<T> targets, Func<T, EmbeddingRequestKey> keySelector)
    {
        // Null targets are read as an empty sequence, but a null selector has no fallback.
        if (keySelector is null) { throw new ArgumentNullException(nameof(keySelector)); }

        var groups = new List<EmbeddingRequestGroup<T>>();
        var members = new Dictionary<EmbeddingRequestKey, List<T>>();
        foreach (var target in targets ?? Enumerable.Empty<T>())
        {
            // The selector must not return null: a null dictionary key throws.
            var key = keySelector(target);
            if (!members.TryGetValue(key, out var bucket))
            {
                bucket = new List<T>();
                members.Add(key, bucket);
                // The group holds the same list that is filled below, so members added later
                // appear in it. This also keeps groups in order of each key's first appearance.
                groups.Add(new EmbeddingRequestGroup<T>(key, bucket));
            }
            bucket.Add(target);
        }
        return groups;
    }
}

/// <summary>One request key and every member that shares it, in input order.</summary>
public sealed class EmbeddingRequestGroup<T>
{
    /// <summary>Pairs a grouping key with the members that answer to it.</summary>
    public EmbeddingRequestGroup(EmbeddingRequestKey key, IReadOnlyList<T> members)
    {
        Key = key;
        Members = members;
    }

    /// <summary>The settings shared by every member.</summary>
    public EmbeddingRequestKey Key { get; }

    /// <summary>The members that share Key, in the order they were supplied.</summary>
    public IReadOnlyList<T> Members { get; }
}
