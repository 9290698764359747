using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Security;
using Ixrovik.Settings;

namespace Ixrovik.PublicSites
{
    /// <summary>
    /// Reads the canonical publishing records and validates each into a settings entry:
    /// its content root, its languages and its origin.
    /// </summary>
    public class PublicSiteSettingsStore : IPublicSiteSettingsStore
    {
        /// <summary>
        /// The key of the per-request cache in HttpContext.Items; InvalidateRequestCache removes
        /// it.
        /// </summary>
        private const string CacheKey = "Ixrovik.PublicSiteSettings";
        private readonly IPublicSiteStore _store;

        /// <summary>Wires the canonical publishing store this view over.</summary>
        public PublicSiteSettingsStore(IPublicSiteStore store)
        {
            _store = store ?? throw new ArgumentNullException("store");
        }

        /// <summary>
        /// The validated read model, cached for the current request only.
        /// </summary>
        public IReadOnlyList<PublicSiteSettingsEntry> GetEntries()
        {
            // Outside a request there is no cache, so every call reads and validates the store
            // again.
            if (HttpContext.Current?.Items[CacheKey] is IReadOnlyList<PublicSiteSettingsEntry> cached)
            {
                return cached;
            }

            var entries = _store.GetAll().Select(ReadEntry).ToList();
            if (HttpContext.Current != null)
            {
                // The cached list is shared by everything else in the request, so callers must not
                // change it.
                HttpContext.Current.Items[CacheKey] = entries;
            }

            return entries;
        }

        /// <summary>Drops the per-request entry cache after an editor save or delete.</summary>
        public static void InvalidateRequestCache()
        {
            HttpContext.Current?.Items.Remove(CacheKey);
        }

        /// <summary>The "/Languages" place inside a store, by the model's Place constants — named, never rebuilt by hand.</summary>
        public static string LanguagePlace(string storeId, string code)
        {
            var languages = StorePlaces.Of(storeId, StorePlace.Languages);
            // Returns null when the store has no languages place. LanguageOf and DescribeLocaleOf
            // use null to choose the locale fallback.
            return languages == null ? null : languages.TrimEnd('/') + "/" + code;
        }

        private static string Trimmed(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>Stamps a fresh entry with the canonical record's input fingerprint.</summary>
        private static string RevisionOf(PublicSiteConfig config)
        {
            // Field order and the "\n" separator are part of the fingerprint; changing either
            // changes every Revision. Language order counts too.
            var parts = new[]
            {
                config.Name,
                config.Store,
                config.RootItemId.ToString("N"),
                config.Origin,
                string.Join("|", config.Languages ?? new List<string>()),
                config.Ga4PropertyId,
                config.Ga4HostName,
                config.Ga4StreamId,
                config.SearchConsoleProperty,
                config.ClarityProjectId,
            };
            var input = string.Join("\n", parts);
            using (SHA256 sha256 = SHA256.Create())
            {
                // Only the first 8 hash bytes are kept, as lowercase hex without dashes: 16
                // characters.
                return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(input)), 0, 8)
                    .Replace("-", "").ToLowerInvariant();
            }
        }

        private PublicSiteSettingsEntry ReadEntry(PublicSiteConfig config)
        {
            // Null languages count as no restriction. A list of only blank values still counts as
            // a restriction and then yields the no-usable-language warning.
            var configuredLanguages = config.Languages ?? new List<string>();
            var entry = new PublicSiteSettingsEntry
            {
                Id = config.Id.Value,
                Name = config.Name,
                Store = string.IsNullOrWhiteSpace(config.Store) ? null : config.Store.Trim(),
                RootItemId = config.RootItemId,
                RootPath = config.RootPath,
                SiteName = config.SiteName,
                Origin = config.Origin,
                HasLanguageRestriction = configuredLanguages.Count > 0,
                Analytics = new PublicSiteAnalyticsSettings
                {
                    Ga4PropertyId = Trimmed(config.Ga4PropertyId),
                    Ga4HostName = Trimmed(config.Ga4HostName),
                    Ga4StreamId = Trimmed(config.Ga4StreamId),
                    SearchConsoleProperty = Trimmed(config.SearchConsoleProperty),
                    ClarityProjectId = Trimmed(config.ClarityProjectId),
                },
                Revision = RevisionOf(config), // fingerprint of the input record
            };

            // Validation runs in the system's own authority: whether the referenced
            // content exists is not a caller's business. The entry it produces is plain
            // data, returned out of the scope.
            string store = PublicSiteStores.Of(config.Store);
            ContentStub root;
            using (SystemContentScope.Enter())
            {
                // An empty root id skips the lookup and leads to the missing-root warning.
                root = config.RootItemId == Guid.Empty
                ? null
                    : ContractPublishReads.Describe(
                        store,
                        config.RootItemId,
                        PublicSiteStores.DescribeLocaleOf(store),
                        0);
                var resolvedLanguages = new List<string>();
                foreach (string rawLanguage in configuredLanguages.Where(value => !string.IsNullOrWhiteSpace(value)))
                {
                    string code = rawLanguage.Trim();
                    string language = PublicSiteStores.LanguageOf(store, code);
                    if (language == null)
                    {
                        entry.Warnings.Add(
                            $"Mapping '{config.Name}' has an unresolved language reference '{code}'.");
                        continue;
                    }

                    resolvedLanguages.Add(language);
                }
                entry.Languages = resolvedLanguages
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            // Legacy records (no store named) are checked against the legacy content tree, by
            // passing null instead of the resolved store.
            if (root == null || !PublicSiteMatcher.IsInContentTree(PublicSiteStores.IsLegacy(config.Store) ? null : store, root.Place))
            {
                entry.Warnings.Add("Mapping '" + config.Name + "' has a missing or invalid content root.");
            }
            else
            {
                entry.RootPath = root.Place;
                entry.RootDisplayName = root.DisplayName;
            }

            // Only when nothing else went wrong, so unresolved-reference warnings are not repeated
            // as a general one.
            if (entry.HasLanguageRestriction && entry.Languages.Count == 0 && entry.Warnings.Count == 0)
            {
                entry.Warnings.Add(
                    "Mapping '" + config.Name + "' restricts languages but contains no usable language references.");
            }

            string normalized;
            string error;
            if (PublicOrigin.TryNormalize(config.Origin, out normalized, out error))
            {
                entry.Origin = normalized;
            }
            else
            {
                entry.Warnings.Add("Mapping '" + config.Name + "': " + error);
            }

            // The language condition is only a safeguard; any restriction with no languages
            // already carries a warning.
            entry.IsUsable = entry.Warnings.Count == 0
                && (!entry.HasLanguageRestriction || entry.Languages.Count > 0);
            return entry;
        }
    }

    /// <summary>
    /// The named store a PUBLISHING configuration binds to, and the legacy fallback.
    ///
    /// New records name their store explicitly. A record that does not is legacy and binds to
    /// the store named by <see cref="LegacyStoreName"/>.
    /// </summary>
    public static class PublicSiteStores
    {
        /// <summary>The store name a configuration that names no store binds to.</summary>
        public const string LegacyStoreName = "master";

        /// <summary>
        /// The store a configuration's own content lives in, by NAME. An unnamed store
        /// resolves to the legacy store name.
        /// </summary>
        public static string Of(string configuredStore)
            => string.IsNullOrWhiteSpace(configuredStore)
                ? ContractPublishReads.StoreIdNamed(LegacyStoreName)
                : configuredStore.Trim();

        /// <summary>The store id to PERSIST for a configuration: empty for a store that is the default, named only when one was tracked — so existing records keep meaning what they did.</summary>
        public static string Persisted(string storeId)
        {
            // Blank input is stored as empty, which means legacy.
            if (string.IsNullOrWhiteSpace(storeId))
            {
                return string.Empty;
            }

            string store = Of(null);
            // If the legacy store id cannot be resolved, the given id is always stored as named.
            return store == null || !string.Equals(store, storeId.Trim(), StringComparison.Ordinal)
                ? storeId.Trim()
                : string.Empty;
        }

        /// <summary>A configuration that named no store.</summary>
        public static bool IsLegacy(string configuredStore) => string.IsNullOrWhiteSpace(configuredStore);

        /// <summary>The store to look the entry's content up in, or null for the legacy content tree.</summary>
        public static string TreeStoreOf(PublicSiteEntry entry)
            => entry != null && !IsLegacy(entry.Store) ? entry.Store : null;

        /// <summary>
        /// Whether a configuration binds to the given store, for PAGE resolution.
        /// A page without a store matches every configuration.
        /// </summary>
        public static bool Maps(PublicSiteEntry entry, string storeId)
        {
            if (entry == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(storeId))
            {
                return true;
            }

            string store = Of(entry.Store);
            // If the legacy store cannot be resolved, only legacy entries match the page. Named
            // stores are compared exactly, with case.
            return store == null ? IsLegacy(entry.Store) : string.Equals(store, storeId, StringComparison.Ordinal);
        }

        /// <summary>
        /// The name of the language item with a given code in this store; when the store
        /// has no languages place, the code of the store's matching locale. Null when
        /// neither resolves.
        /// </summary>
        public static string LanguageOf(string storeId, string code)
        {
            if (string.IsNullOrWhiteSpace(storeId) || string.IsNullOrWhiteSpace(code))
            {
                return null;
            }

            // The code is the final segment of a language's path inside the store's own
            // languages place.
            string lookup = PublicSiteSettingsStore.LanguagePlace(storeId, code.Trim());
            if (lookup != null)
            {
                // Language items are described in "en" whatever code is looked up.
                return ContractPublishReads.DescribeByPath(storeId, lookup, "en")?.Name;
            }

            IReadOnlyList<ContentStoreLocale> locales =
                ContractPublishReads.Stores?.Resolve(storeId)?.Locales;
            // The match ignores case, but the store's own spelling of the code is returned.
            ContentStoreLocale current = locales?.FirstOrDefault(
                locale => string.Equals(locale?.Code, code.Trim(), StringComparison.OrdinalIgnoreCase));
            return current?.Code;
        }

        /// <summary>The locale to describe a store's items in: "en" when the store has a languages place, else the store's default locale, else "en".</summary>
        public static string DescribeLocaleOf(string storeId)
        {
            if (string.IsNullOrWhiteSpace(storeId))
            {
                return "en";
            }

            if (PublicSiteSettingsStore.LanguagePlace(storeId, "en") != null)
            {
                return "en";
            }

            return ContractPublishReads.Stores?.Resolve(storeId)?.DefaultLocale ?? "en";
        }
    }
}
