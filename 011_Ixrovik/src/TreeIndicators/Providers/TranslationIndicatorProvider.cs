/*
 * Flags tree rows whose item lacks language versions. With CurrentLanguageOnly set, each row is
 * checked only in the language passed in. Otherwise the row's store languages are checked,
 * narrowed to the configured language items when any resolve. A row gets a warning or info result
 * when at least one of two or more expected languages has no version. Configured language names
 * are looked up once per call, before the rows are walked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Settings;

namespace Ixrovik.TreeIndicators.Providers
{
    public class TranslationIndicatorProvider : IIndicatorProvider
    {
        private const string DefaultDatabaseName = "master";

        private static string DefaultStoreId => ContractPublishReads.StoreIdNamed(DefaultDatabaseName);

        private readonly TreeIndicatorConfig _config;

        /// <summary>
        /// Factory instance: _config stays unset, so config-backed members need an instance
        /// returned by Create.
        /// </summary>
        public TranslationIndicatorProvider()
        {
        }

        private TranslationIndicatorProvider(TreeIndicatorConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public string ProviderType => "translation";

        public IIndicatorProvider Create(TreeIndicatorConfig config) =>
            new TranslationIndicatorProvider(config);

        public string Id => _config.Key.ToLowerInvariant().Replace(" ", "-");
        public string Label => string.IsNullOrEmpty(_config.Label) ? "Translation Status" : _config.Label;
        public string Icon => string.IsNullOrEmpty(_config.Icon) ? "globe" : _config.Icon;
        public int Priority => _config.Priority;

        /// <summary>
        /// Returns the list of language names to check (empty means all languages).
        /// </summary>
        private IEnumerable<string> GetConfiguredLanguages()
        {
            if (_config.LanguageIds.Count == 0)
                return Enumerable.Empty<string>();

            var languageNames = new List<string>();
            foreach (var langId in _config.LanguageIds)
            {
                // Language metadata is an item in the default store's sys-languages tree.
                var langStub = ContractPublishReads.DescribeInStoreDefault(DefaultStoreId, langId);
                // Ids that do not resolve are skipped. If none resolve, the result is empty, which
                // the caller treats as "check every language".
                if (langStub != null)
                {
                    languageNames.Add(langStub.Name);
                }
            }
            return languageNames;
        }

        private bool CurrentLanguageOnly => _config.CurrentLanguageOnly;

        internal static bool IsMissingVersion(ContractRow item, string languageName)
        {
            if (item == null)
                return false;

            var versionNumbers = ContractItemReads.VersionNumbersOf(item.StoreId, item.ItemId, languageName);
            // A null version list counts as present; only an empty list marks the language as
            // missing.
            return versionNumbers != null && versionNumbers.Count == 0;
        }

        internal static IReadOnlyList<string> DeclaredLanguageNames(string storeId)
        {
            // A store with no locale list yields an empty array, and blank codes are dropped.
            var locales = ContractItemReads.StoreLocalesOf(storeId);
            IReadOnlyList<string>? names = locales?
                .Select(locale => locale.Code)
                .Where(code => !string.IsNullOrWhiteSpace(code))
                .ToList();
            return names ?? Array.Empty<string>();
        }

        public async Task GetIndicatorsAsync(IEnumerable<ContractRow> items, string languageName, Func<IndicatorItemResult, Task> onResult, IndicatorContext? context = null)
        {
            var currentLanguageOnly = CurrentLanguageOnly;
            var configuredLanguages = GetConfiguredLanguages().ToList();
            var hasConfiguredLanguages = configuredLanguages.Any();

            foreach (var item in items)
            {
                // In this mode only the requested language is checked, so a row gets at most one
                // warning, and the per-store locale read below is skipped.
                if (currentLanguageOnly)
                {
                    if (IsMissingVersion(item, languageName))
                    {
                        await onResult(new IndicatorItemResult
                        {
                            ItemId = item.ItemId,
                            Severity = "warning",
                            Tooltip = "No version in " + languageName
                        });
                    }
                    continue;
                }

                var availableLanguages = DeclaredLanguageNames(item.StoreId);

                // Matching is case-insensitive and keeps the order of the store's locale list, so
                // tooltips name missing languages in that order.
                var expectedLanguages = hasConfiguredLanguages
                    ? availableLanguages.Where(l => configuredLanguages.Contains(l, StringComparer.OrdinalIgnoreCase)).ToList()
                    : availableLanguages.ToList();

                if (expectedLanguages.Count <= 1)
                {
                    // No indicator if fewer than 2 languages expected (nothing to translate)
                    continue;
                }

                var missingLanguages = new List<string>();

                foreach (var lang in expectedLanguages)
                {
                    if (IsMissingVersion(item, lang))
                        missingLanguages.Add(lang);
                }

                if (missingLanguages.Count > 0)
                {
                    var missingCount = missingLanguages.Count;
                    var totalCount = expectedLanguages.Count;

                    // The threshold is the total minus one. With 4 expected, 3 missing gives
                    // warning and 2 gives info; with 2 expected, a single missing language already
                    // gives warning.
                    var severity = missingCount >= totalCount - 1 ? "warning" : "info"; // Most/all missing: warning; some missing: info

                    // Up to three names are listed; with 5 of 8 missing, the tooltip reads
                    // "Missing 5 of 8 languages".
                    var tooltip = missingCount <= 3
                        ? $"Missing: {string.Join(", ", missingLanguages)}"
                        : $"Missing {missingCount} of {totalCount} languages";

                    await onResult(new IndicatorItemResult
                    {
                        ItemId = item.ItemId,
                        Severity = severity,
                        Tooltip = tooltip
                    });
                }
            }
        }
    }
}
