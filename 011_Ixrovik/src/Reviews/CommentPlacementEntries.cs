using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.Reviews
{
    /// <summary>
    /// The comment entries placed on a main page. They are read from the
    /// page's composition: each placed component's data source counts when
    /// it names a known store and a non-empty item. A page that cannot be
    /// read has no placed entries.
    /// </summary>
    internal static class CommentPlacementEntries
    {
        /// <summary>
        /// Every instance key the page's composition places, with the entry
        /// each one carries. Missing, unreadable, and no-composition pages
        /// read as empty. A cancellation propagates.
        /// </summary>
        internal static async Task<IReadOnlyList<KeyValuePair<string, ContentRef>>> ReadAsync(
            ContentBackend backend, ContractRow page, CancellationToken cancellationToken)
        {
            var result = new List<KeyValuePair<string, ContentRef>>();
            if (backend?.Composition == null || page == null)
            {
                return result;
            }
            CompositionView composition;
            try
            {
                composition = await backend.Composition
                    .LoadCompositionAsync(page.Stub.Reference, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown before the general catch so a cancelled read stops the
                // caller instead of reading as a page with no placements.
                throw;
            }
            catch (Exception)
            {
                // Any other load failure reads as an unreadable page, giving an empty list rather
                // than an error.
                return result;
            }
            if (composition == null)
            {
                return result;
            }
            foreach (var slot in composition.Slots)
            {
                foreach (var placed in slot.Components)
                {
                    var entry = placed.DataSource;
                    // Only entries naming a known store and a non-empty item count; components
                    // without a data source are skipped.
                    if (entry != null && CommentIdentity.IsStore(entry.StoreId) && entry.ItemId != Guid.Empty)
                    {
                        result.Add(new KeyValuePair<string, ContentRef>(placed.InstanceKey, entry));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The entry the page's composition places for the named component,
        /// or null when it does not place one there, when the page is
        /// unreadable, or when the entry's store does not offer comments.
        /// </summary>
        internal static async Task<ContentRef> CommentEntryOfAsync(
            ContractRow page, Guid componentId, CancellationToken cancellationToken)
        {
            // With no store offering comments, no entry can qualify, so the lookup ends before
            // resolving a backend.
            if (page == null || componentId == Guid.Empty || !CommentThreads.AnyOffers(ContractRowReads.Stores))
            {
                return null;
            }
            ContentBackend backend;
            try
            {
                backend = ContractRowReads.Stores?.Resolve(page.StoreId);
            }
            catch (Exception)
            {
                // A store that fails to resolve is treated like an unreadable page.
                return null;
            }
            // The "D" format gives the hyphenated form, the one compared against instance keys.
            var wanted = componentId.ToString("D");
            var placements = await ReadAsync(backend, page, cancellationToken).ConfigureAwait(false);
            foreach (var placement in placements)
            {
                if (CompositionRead.SameComponent(placement.Key, wanted))
                {
                    // The first matching placement decides the result; a match whose store offers
                    // no comments yields null rather than a search for a later match.
                    return CommentThreads.Offers(placement.Value.StoreId) ? placement.Value : null;
                }
            }
            return null;
        }
    }
}
