using System.Collections.Generic;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.ComponentProviders.SchemaProviders;
using Ixrovik.Operations;
using Ixrovik.Search;
using Ixrovik.Services;

namespace Ixrovik.Services
{
    /// <summary>
    /// Picks the text and languages used for search embeddings; every entry point returns an empty
    /// result rather than throwing on a null item.
    /// </summary>
    public static class EmbeddingTextContentResolver
    {
        public static IReadOnlyList<string> GetEmbeddingLanguages(ContentRef item)
        {
            if (item == null)
            {
                return new string[0];
            }
            // Prefers the store's declared locales; only when none are declared does the item's
            // own locale stand in as the single language.
            return ContractSearchReads.DeclaredLocales(item.StoreId) ?? new[] { item.Locale };
        }

        /// <summary>
        /// Builds the text of one item, routing an item with a presentation layout through
        /// page-aware text. With a null <paramref name="pageBuilder"/> every item contributes
        /// plain field text.
        /// </summary>
        public static string GetTextForEmbeddingItem(ContentItemDescriptor itemInLanguage, IPageEmbeddingTextBuilder pageBuilder,
            PageSchema pageSchema = null)
        {
            if (itemInLanguage == null)
            {
                return string.Empty;
            }

            // A descriptor with no store or no resolvable locale yields a null coordinate, which
            // is then checked for a presentation layout like any other.
            if (pageBuilder != null && EmbeddingPageItemHelper.HasPresentationLayout(CoordinateOf(itemInLanguage)))
            {
                return pageBuilder.BuildEmbeddingText(itemInLanguage, pageSchema);
            }

            // Without a builder or a layout, the plain field text includes the fallback notice.
            return EmbeddingTextContentBuilder.CreateTextContent(itemInLanguage, includeItemPath: true);
        }

        /// <summary>
        /// Contract-row form of text-for-embedding.
        /// </summary>
        public static string GetTextForEmbeddingItem(Ixrovik.Content.Contracts.ContentStub itemInLanguage, Ixrovik.Services.IPageEmbeddingTextBuilder pageBuilder,
            Ixrovik.ComponentProviders.SchemaProviders.PageSchema pageSchema = null)
        {
            if (itemInLanguage == null)
            {
                return string.Empty;
            }
            if (pageBuilder != null && EmbeddingPageItemHelper.HasPresentationLayout(itemInLanguage.Reference))
            {
                return pageBuilder.BuildEmbeddingText(itemInLanguage, pageSchema);
            }
            return EmbeddingTextContentBuilder.CreateTextContent(itemInLanguage, includeItemPath: true);
        }

        /// <summary>
        /// Contract-row text-for-embedding resolved against a given store set and read gate.
        /// A null reads set resolves through the default registry.
        /// </summary>
        public static string GetTextForEmbeddingItem(Ixrovik.Content.Contracts.ContentStub itemInLanguage,
            Ixrovik.Services.IPageEmbeddingTextBuilder pageBuilder, Ixrovik.ComponentProviders.SchemaProviders.PageSchema pageSchema,
            SearchStoreReads reads)
        {
            return GetTextForEmbeddingItem(itemInLanguage, pageBuilder, pageSchema, reads, null);
        }

        public static string GetTextForEmbeddingItem(Ixrovik.Content.Contracts.ContentStub itemInLanguage,
            Ixrovik.Services.IPageEmbeddingTextBuilder pageBuilder, Ixrovik.ComponentProviders.SchemaProviders.PageSchema pageSchema,
            SearchStoreReads reads, EmbeddingTextReadGate readGate)
        {
            if (itemInLanguage == null)
            {
                return string.Empty;
            }
            // A null reads set falls back to the registry so the layout check and both text paths
            // read the same stores.
            var readsResolved = reads ?? Ixrovik.Search.SearchStoreReads.Registry;
            if (pageBuilder != null && EmbeddingPageItemHelper.HasPresentationLayout(itemInLanguage.Reference, readsResolved))
            {
                // The read gate is passed through only on the page path; plain field text takes no
                // gate.
                return pageBuilder.BuildEmbeddingText(itemInLanguage, pageSchema, readsResolved, readGate);
            }
            return EmbeddingTextContentBuilder.CreateTextContent(itemInLanguage, includeItemPath: true, readsResolved);
        }

        /// <summary>
        /// The (store, item, language) coordinate of a descriptor, resolving the store's
        /// default locale when the descriptor carries none.
        /// </summary>
        internal static ContentRef CoordinateOf(ContentItemDescriptor item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.StoreId))
            {
                return null;
            }
            // A blank language name falls back to the store default; if that is also blank the
            // coordinate is null rather than built with an empty locale.
            var locale = string.IsNullOrWhiteSpace(item.LanguageName)
                ? ContractStructureReads.DefaultLocaleOf(item.StoreId)
                : item.LanguageName;
            return string.IsNullOrWhiteSpace(locale)
                ? null
                : new ContentRef(item.StoreId, item.Id, locale, VersionSelector.Current);
        }
    }

    /// <summary>
    /// A read gate held as a value: the account captured when it was created, not the
    /// ambient account at the time the text is resolved.
    /// </summary>
    public sealed class EmbeddingTextReadGate
    {
        private readonly string _account;

        private EmbeddingTextReadGate(string account)
        {
            _account = account;
        }

        public static EmbeddingTextReadGate As(string capturedAccount)
        {
            return new EmbeddingTextReadGate(capturedAccount);
        }

        public string Account => _account;

        /// <summary>
        /// Whether the captured account may read the row.
        /// </summary>
        public bool MayRead(ContentStub row)
        {
            var coordinate = row?.Reference;
            // A null row or reference denies; only an explicit true from the access check grants,
            // so a null answer also denies.
            return coordinate != null && ContractAccess.MayReadAs(
                coordinate.StoreId, coordinate.ItemId, coordinate.Locale, _account) == true;
        }
    }
}
