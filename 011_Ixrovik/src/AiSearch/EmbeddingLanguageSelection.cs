using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.AiSearch;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.AiSearch
{
    /// <summary>
    /// Which content versions an embedding pass covers: one version per language that
    /// carries its own content, or a single unversioned fallback.
    /// </summary>
    public sealed class EmbeddingLanguagePlan<TItem>
    {
        public EmbeddingLanguagePlan(IReadOnlyList<TItem> items, bool isUnversionedFallback)
        {
            Items = items;
            IsUnversionedFallback = isUnversionedFallback;
        }

        /// <summary>The versions to build candidates for, in the order the languages were supplied.</summary>
        public IReadOnlyList<TItem> Items { get; }

        /// <summary>
        /// True when no version of the item carries its own presence in any selected language
        /// and the plan fell back to the first loaded item as its unversioned document.
        /// </summary>
        public bool IsUnversionedFallback { get; }
    }

    /// <summary>
    /// Version selection for the embedding-store delivery pass. An item with no
    /// version-qualifying language keeps one unversioned fallback document rather than
    /// vanishing.
    /// The selection runs against plain values so the rule is testable without a live item
    /// repository.
    /// </summary>
    public static class EmbeddingLanguageSelection
    {
        /// <summary>
        /// Selects the versions to embed from a language stream.
        /// </summary>
        /// <param name="languages">The item's languages, in any order; duplicates are ignored.</param>
        /// <param name="languageName">An independent language identity for each stream item.</param>
        /// <param name="load">Loads the version for a language; a null result skips that language.</param>
        /// <param name="hasOwnVersion">
        /// Whether a loaded version carries its own presence in that language.
        /// </param>
        public static EmbeddingLanguagePlan<TItem> Select<TLanguage, TItem>(
            IEnumerable<TLanguage> languages,
            Func<TLanguage, string> languageName,
            Func<TLanguage, TItem> load,
            Func<TItem, bool> hasOwnVersion)
            where TItem : class
        {
            if (languageName == null) throw new ArgumentNullException(nameof(languageName));
            if (load == null) throw new ArgumentNullException(nameof(load));
            if (hasOwnVersion == null) throw new ArgumentNullException(nameof(hasOwnVersion));

            var selected = new List<TItem>();
            TItem firstLoaded = null;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var language in languages ?? Enumerable.Empty<TLanguage>())
            {
                var identity = languageName(language) ?? string.Empty;
                // Identities compare ignoring case, so "en" and "EN" count once; a null name maps
                // to the empty string and is deduplicated with it.
                if (!seen.Add(identity)) continue;

                var item = load(language);
                // A language whose load yields null is skipped and can never become the fallback.
                if (item == null) continue;

                // The first loaded item stands as the unversioned item to embed when no
                // language holds a version of its own.
                if (firstLoaded == null) firstLoaded = item;

                // Order of selected follows the first occurrence of each language in the input.
                if (hasOwnVersion(item)) selected.Add(item);
            }

            // The fallback is used only when no loaded item qualifies; with nothing loaded the
            // plan is empty and not marked as fallback.
            if (selected.Count > 0) return new EmbeddingLanguagePlan<TItem>(selected, false);
            return firstLoaded != null
                ? new EmbeddingLanguagePlan<TItem>(new[] { firstLoaded }, true)
                : new EmbeddingLanguagePlan<TItem>(Array.Empty<TItem>(), false);
        }
    }

    /// <summary>
    /// Applies the language selection to a stored item: a locale qualifies when the store
    /// reports content in it, or every locale qualifies when the store reports none.
    /// </summary>
    internal static class EmbeddingLanguageVersions
    {
        public static EmbeddingLanguagePlan<ContentStub> Select(string store, Guid itemId, IEnumerable<string> locales)
        {
            // A null result from the store means it reports no locales, and every loaded locale
            // then qualifies; an empty list instead qualifies none, leaving the fallback.
            var localesWithContent = ContractItemReads.LocalesOf(store, itemId);
            // Locale matching here is ordinal and case-sensitive, unlike the case-insensitive
            // deduplication in Select.
            var withContentSet = localesWithContent == null
                ? null
                : new HashSet<string>(localesWithContent, StringComparer.Ordinal);

            return EmbeddingLanguageSelection.Select<string, ContentStub>(
                locales ?? Enumerable.Empty<string>(),
                locale => locale,
                locale => Describe(store, itemId, locale),
                stub => withContentSet == null || withContentSet.Contains(stub.Reference.Locale));
        }

        private static ContentStub Describe(string store, Guid itemId, string locale)
        {
            if (string.IsNullOrWhiteSpace(locale)) return null;

            var stub = ContractBrowseTree.Describe(store, itemId, locale);
            // A stub whose reference points at a different store is treated as missing, so only
            // the requested store's content is embedded.
            if (stub == null || !string.Equals(stub.Reference.StoreId, store, StringComparison.Ordinal)) return null;
            return stub;
        }
    }
}
