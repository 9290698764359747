namespace Ixrovik.AiSearch;

/// <summary>
/// Decides whether a queryable full content store is excluded from embedding
/// consumption (maintenance phase B). A PURE FUNCTION of persisted settings and the
/// queryable-store snapshot — no retained state — so it is inherently coherent across
/// generations and every replica.
/// </summary>
public interface IEmbeddingStoreExclusion
{
    /// <summary>
    /// True when <paramref name="storeId"/> is a queryable full content store that the
    /// embedding content-store mapping would leave unmapped: a queryable store that
    /// ISN'T already mapped, isn't platform-internal (database/system), and isn't the
    /// store the mapping synthesized by name. Everything else — mapped stores, an
    /// explicitly-configured name, system/database stores, stores without a database,
    /// unknown stores — is treated as ordinary (not excluded).
    /// </summary>
    bool Excludes(string storeId);
}
