using System;
using System.Collections.Generic;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Search;

namespace Ixrovik.AiSearch;

/// <summary>
/// Works out, per content store, whether its content reaches the AI search index
/// and why not when it does not, so the stores it leaves out on purpose are stated
/// rather than left for a reader to work out from a silent absence.
/// </summary>
/// <remarks>
/// Living in the AI search module keeps the exclusion rule single-sourced: the
/// indexing service and this listing read the same registration.
/// </remarks>
public static class EmbeddingStoreCoverage
{
    /// <summary>Why a store is left out of embedding indexing altogether.</summary>
    internal const string ExcludedReason = "Its integration leaves it out of the AI search index: only the content people author is indexed, not a publishing target's or a system store's copy.";

    /// <summary>
    /// Why a store read as the signed-in person is left out: the collection pass runs
    /// with no person signed in, so it never holds that person's copy.
    /// </summary>
    internal const string ReadsAsPersonReason = "It is read only as the signed-in person. The AI search index is built without a person, so it holds none of this store's content; searches find its content by name and full text, as the person who searches.";

    /// <summary>Why a store is indexed even though a rebuild does not read it whole.</summary>
    internal const string IndexedOnSaveReason = "A rebuild does not read this store whole; its items are indexed as they are saved or changed.";

    /// <summary>
    /// Reports every registered store that is not indexed the ordinary way, with
    /// why. When the store list cannot be read, nothing is reported.
    /// </summary>
    public static IReadOnlyList<StoreIndexCoverage> Of(IContentStores stores, IEnumerable<IEmbeddingStoreExclusion> exclusions, Func<string, bool> readsAsPerson)
    {
        var result = new List<StoreIndexCoverage>();
        IReadOnlyList<ContentStore> registered;
        try
        {
            // Reading the store list may throw; that is treated like a null list, so the method
            // reports nothing instead of failing.
            registered = stores?.Stores;
        }
        catch (Exception)
        {
            registered = null;
        }
        if (registered == null) { return result; }

        foreach (var store in registered)
        {
            // Entries with no usable Id are skipped because the coverage row is keyed by the Id.
            if (store == null || string.IsNullOrWhiteSpace(store.Id)) { continue; }
            var reason = ReasonFor(stores, store.Id, exclusions, readsAsPerson, out var coverage);
            if (reason == null) { continue; }
            result.Add(new StoreIndexCoverage
            {
                Store = store.Id,
                Name = string.IsNullOrWhiteSpace(store.Name) ? store.Id : store.Name,
                Coverage = coverage,
                Reason = reason
            });
        }
        return result;
    }

    // Null means the store is indexed the way a rebuild reads whole, which is the
    // ordinary case; every other store is listed with why.
    private static string ReasonFor(IContentStores stores, string storeId, IEnumerable<IEmbeddingStoreExclusion> exclusions, Func<string, bool> readsAsPerson, out string coverage)
    {
        // Excluded and person-only stores share this state. Only the on-save case below changes
        // it.
        coverage = StoreIndexCoverageKind.NotIndexed;

        // The registration is the single decision, so it is asked first and
        // nothing below may overturn it.
        if (!EmbeddingIndexScope.Indexes(storeId, exclusions))
        {
            return ExcludedReason;
        }

        // A store read only as the signed-in person is never seen by the
        // collection pass, which runs with no person signed in.
        bool sessionOnly;
        // A throwing or null predicate counts as not person-only, so the check continues to the
        // backend instead of failing the whole listing.
        try { sessionOnly = readsAsPerson != null && readsAsPerson(storeId); }
        catch (Exception) { sessionOnly = false; }
        if (sessionOnly)
        {
            return ReadsAsPersonReason;
        }

        // A store a rebuild does not read whole is indexed as its items change
        // instead, and the listing says so.
        ContentBackend backend;
        // If resolving fails, the store is treated as an ordinary one and left out of the listing.
        try { backend = stores.Resolve(storeId); }
        catch (Exception) { backend = null; }
        // Only a backend that a rebuild cannot enumerate whole is listed as indexed on save.
        if (backend is not null && backend.ListingReach != ContentListingReach.Complete)
        {
            coverage = StoreIndexCoverageKind.IndexedOnSave;
            return IndexedOnSaveReason;
        }

        return null;
    }
}
