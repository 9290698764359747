using System;
using System.Collections.Generic;
using System.Threading;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Composition seam between the editor's content rows and the `IContentBrowse` service a
    /// registered content store supplies.
    ///
    /// Rows address their entity by path (`{path, language}`). This class resolves that path against
    /// the store's `IContentBrowse` chain, so the resulting `ContentRef` is that store's own item
    /// identity.
    ///
    /// Supported
    /// - resolving a `{path, language}` coordinate to its item's `ContentRef`;
    /// - enumerating a link item's live reverse references (read-only);
    /// - describing an item (`ContentStub`) and its presentation (`ContentPresentation`);
    /// - reading a named field's value and its canonical text;
    /// - reading the version number of a pinned snapshot;
    /// - listing lookup options for a source, bounded or page by page.
    ///
    /// Every read answers <c>null</c> when the store, its service or the item is unavailable.
    /// </summary>
    public static class ContractBrowseRows
    {
        // One composition slot, located once.
        private static readonly LocatedOnce<IContentStores> Registry = new LocatedOnce<IContentStores>();

        /// <summary>
        /// The content-store registry, scoped through `PersonReadRoute.InScope`.
        /// Settable for composition and tests.
        /// </summary>
        public static IContentStores Stores
        {
            // Every read goes through the scoped registry, so a caller outside a person's read
            // scope sees only what InScope yields, possibly null.
            get => PersonReadRoute.InScope(Registry.Value);
            set => Registry.Value = value;
        }

        /// <summary>
        /// Resolves a `{path, language}` coordinate against the named store's `IContentBrowse` chain to
        /// its item's `ContentRef`, or `null` when the store supplies no browse service, the path names
        /// nothing, or the read fails (never thrown).
        /// </summary>
        public static ContentRef Resolve(string storeId, string path, string locale)
        {
            // Blank coordinates are refused before the store is looked up, so a malformed row
            // never reaches the browse chain.
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(locale))
            {
                return null;
            }

            IContentBrowse browse = BrowseOf(storeId);
            // The lambda captures the already-resolved browse, so the store lookup is not repeated
            // inside the guarded read.
            return browse is not null ? Safe(() => browse.Resolve(storeId, path, locale)) : null;
        }

        /// <summary>
        /// The store's `IContentBrowse` chain, or <c>null</c> when the registry is absent, the
        /// store is unregistered, it supplies no browse service, or the lookup fails.
        /// </summary>
        public static IContentBrowse BrowseOf(string storeId)
        {
            if (string.IsNullOrWhiteSpace(storeId))
            {
                return null;
            }

            try
            {
                // Either the registry or the store's entry may be missing; both, and any fault
                // while resolving, read as no browse service.
                return Stores?.Resolve(storeId)?.Browse;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The live reverse references of a link item. Never thrown for an unavailable store or a read
        /// fault: those answer <c>null</c>, as does a null or empty item reference.
        /// </summary>
        public static async System.Threading.Tasks.Task<ContentLinkAnswer> ReferrersAnswerAsync(
            ContentRef item, ContentLinkPageRequest page, CancellationToken cancellationToken = default)
        {
            // Unlike the item, a missing page request is a caller error, so it throws instead of
            // answering null.
            if (page is null)
            {
                throw new ArgumentNullException(nameof(page));
            }

            // An empty id can name no item, so it is rejected before any store is consulted.
            if (item is null || item.ItemId == Guid.Empty)
            {
                return null;
            }

            IContentBrowse browse = BrowseOf(item.StoreId);
            if (browse is null)
            {
                return null;
            }

            // The reverse-reference query is answered at Current for the same item.
            ContentRef current = new(item.StoreId, item.ItemId, item.Locale, VersionSelector.Current);

            try
            {
                // The store is asked about the item at Current, whatever version the given
                // reference selected.
                return await browse.ReferrersAnswerAsync(current, page, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The display projection of a content reference; <c>null</c> when the store has no browse
        /// service or the item is unknown/unreadable.
        /// </summary>
        public static ContentStub Describe(ContentRef reference)
        {
            if (reference is null)
            {
                return null;
            }

            IContentBrowse browse = BrowseOf(reference.StoreId);
            return browse is not null ? Safe(() => browse.Describe(reference)) : null;
        }

        /// <summary>
        /// The content options the named source lists, bounded to one page of 10000 rows through
        /// <c>ContentListings.LookupOptionsBoundedAsync</c>. An incomplete or unavailable listing
        /// answers <c>null</c>; cancellation propagates.
        /// </summary>
        public static async System.Threading.Tasks.Task<IReadOnlyList<ContentStub>> LookupOptionsAsync(
            ContentItemDescriptor item, string source, CancellationToken cancellationToken = default)
        {
            if (item is null || item.Id == Guid.Empty || string.IsNullOrWhiteSpace(source))
            {
                return null;
            }

            IContentBrowse browse = BrowseOf(item.StoreId);
            if (browse is null)
            {
                return null;
            }

            // The anchor is the item itself at Current; a missing language reads as "*".
            ContentRef reference = new(
                item.StoreId,
                item.Id,
                string.IsNullOrWhiteSpace(item.LanguageName) ? "*" : item.LanguageName,
                VersionSelector.Current);

            try
            {
                // The 10000-row bound caps how much one call can read; a source with more rows
                // comes back incomplete and so answers null.
                ContentListingRead<ContentStub> read = await ContentListings.LookupOptionsBoundedAsync(
                    browse, reference, source, 10000, cancellationToken).ConfigureAwait(false);
                // A partial listing is dropped entirely rather than returned truncated, so callers
                // never mistake a cut-off list for the full set of options.
                return read is { IsComplete: true } ? read.Rows : null;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// One content-options page through the browse service, anchored on the item at Current.
        /// </summary>
        public static async System.Threading.Tasks.Task<ContentPage<ContentStub>> LookupOptionsPageAsync(
            ContentItemDescriptor item, string source, ContentPageRequest page,
            CancellationToken cancellationToken = default)
        {
            // A missing page request is a caller error and throws, unlike every other missing
            // input here, which answers null.
            if (page is null) throw new ArgumentNullException(nameof(page));

            if (item is null || item.Id == Guid.Empty || string.IsNullOrWhiteSpace(source))
            {
                return null;
            }

            IContentBrowse browse = BrowseOf(item.StoreId);
            if (browse is null)
            {
                return null;
            }

            ContentRef reference = new(
                item.StoreId,
                item.Id,
                string.IsNullOrWhiteSpace(item.LanguageName) ? "*" : item.LanguageName,
                VersionSelector.Current);

            try
            {
                // Cancellation propagates rather than reading as an empty page. An argument fault on a
                // page past the first (a continuation that no longer resolves) also propagates, so the
                // caller can recover. Any other unavailability is one honest null.
                return await browse.LookupOptionsAsync(reference, source, page, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (ArgumentException) when (!page.IsFirst)
            {
                throw;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The presentation of a reference, or <c>null</c> when the store has no browse service or
        /// the item is unknown/unreadable.
        /// </summary>
        public static ContentPresentation PresentationOf(ContentRef reference)
        {
            if (reference is null || reference.ItemId == Guid.Empty)
            {
                return null;
            }

            IContentBrowse browse = BrowseOf(reference.StoreId);
            return browse is not null ? Safe(() => browse.PresentationOf(reference)) : null;
        }

        /// <summary>
        /// The same presentation for an item descriptor, read at Current.
        /// </summary>
        public static ContentPresentation PresentationOf(ContentItemDescriptor item)
        {
            IContentBrowse browse;
            // The out parameter is null whenever the reference is null, so checking the reference
            // alone is enough before using browse.
            ContentRef reference = MovingReferenceFor(item, out browse);
            return reference is not null ? Safe(() => browse.PresentationOf(reference)) : null;
        }

        /// <summary>
        /// A named field's value for a reference, or <c>null</c> when the store has no browse service,
        /// the item/field is unknown, or the read fails.
        /// </summary>
        public static FieldValue FieldValueOf(ContentRef reference, string fieldName)
        {
            if (reference is null || string.IsNullOrWhiteSpace(fieldName))
            {
                return null;
            }

            IContentBrowse browse = BrowseOf(reference.StoreId);
            return browse is not null ? Safe(() => browse.FieldValueOf(reference, fieldName)) : null;
        }

        /// <summary>
        /// A named field's canonical value text: <see cref="FieldValueOf(ContentRef,string)"/>'s
        /// canonical text, or <c>null</c> when there is none.
        /// </summary>
        public static string FieldStringOf(ContentRef reference, string fieldName)
        {
            FieldValue value = FieldValueOf(reference, fieldName);
            // An empty canonical text is treated the same as a missing value, so callers see null
            // rather than "".
            return !string.IsNullOrEmpty(value?.CanonicalValue) ? value.CanonicalValue : null;
        }

        /// <summary>
        /// The version number a pinned snapshot carries, read through the store's editable service.
        /// A moving or unversioned reference, a store without an editable service, or a read fault
        /// answers <c>null</c>; never thrown.
        /// </summary>
        public static int? VersionNumberOf(ContentRef reference)
        {
            // Only a pinned snapshot has a persisted number; Current or an unversioned selector
            // has none to report.
            if (reference is null || reference.Version.IsMoving || reference.Version.IsUnversioned)
            {
                return null;
            }

            try
            {
                // This reads through the editable service, not the browse chain, so a store with
                // browse but no editable service answers null.
                IEditableContent editable = Stores?.Resolve(reference.StoreId)?.Editable;
                return editable is not null ? editable.PersistedVersionOf(reference.Version) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike the lookup methods, a blank language is refused here rather than read as "*", so
        /// a descriptor without a language yields no presentation.
        /// </summary>
        private static ContentRef MovingReferenceFor(ContentItemDescriptor item, out IContentBrowse browse)
        {
            browse = null;
            if (item is null || item.Id == Guid.Empty
                || string.IsNullOrWhiteSpace(item.StoreId)
                || string.IsNullOrWhiteSpace(item.LanguageName))
            {
                return null;
            }

            browse = BrowseOf(item.StoreId);
            return browse is not null
                ? new(item.StoreId, item.Id, item.LanguageName, VersionSelector.Current)
                : null;
        }
        /// <summary>
        /// Restricted to reference types so null can stand for "no answer"; every exception,
        /// including cancellation, is swallowed.
        /// </summary>
        private static T Safe<T>(Func<T> read) where T : class
        {
            try { return read(); } catch (Exception) { return null; }
        }
    }
}
