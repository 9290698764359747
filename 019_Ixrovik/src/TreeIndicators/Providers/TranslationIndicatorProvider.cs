/*
 * Reports which language versions each tree item is missing, in one of two modes chosen by the
 * config item. With Current Language Only set, GetIndicatorsAsync only checks whether the item has
 * a version in the language passed in and warns if it does not. Otherwise it checks each language
 * from item.Languages, narrowed to the ones selected in the Languages field when any resolve. It
 * then reports the missing languages with a severity and tooltip based on how many are missing.
 * Items with nothing missing produce no callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sitecore.Data.Items;
using Sitecore.Globalization;

namespace Ixrovik.TreeIndicators.Providers
{
    /// <summary>
    /// Provides translation status indicators for tree items.
    /// Shows when items are missing translations in one or more languages.
    /// </summary>
    public class TranslationIndicatorProvider : IIndicatorProvider
    {
        /// <summary>
        /// Null on the parameterless instance; every configuration property and
        /// GetConfiguredLanguages read from it.
        /// </summary>
        private readonly Item _configItem;

        #region Field Names

        /// <summary>
        /// Holds language item IDs separated by '|'; GetConfiguredLanguages turns them into
        /// language names.
        /// </summary>
        private const string LanguagesFieldName = "Languages";
        private const string CurrentLanguageOnlyFieldName = "Current Language Only";
        private const string LabelFieldName = "Label";
        private const string IconFieldName = "Icon";
        private const string PriorityFieldName = "Priority";

        #endregion

        /// <summary>
        /// Template constructor - creates unconfigured instance for factory.
        /// </summary>
        public TranslationIndicatorProvider()
        {
        }

        /// <summary>
        /// Runtime constructor - creates configured instance.
        /// </summary>
        private TranslationIndicatorProvider(Item configItem)
        {
            _configItem = configItem ?? throw new ArgumentNullException(nameof(configItem));
        }

        /// <inheritdoc />
        public string ProviderType => "translation";

        /// <inheritdoc />
        public IIndicatorProvider Create(Item configItem)
        {
            return new TranslationIndicatorProvider(configItem);
        }

        #region Configuration Properties

        /// <inheritdoc />
        public string Id => _configItem.Name.ToLowerInvariant().Replace(" ", "-");

        /// <inheritdoc />
        public string Label => !string.IsNullOrEmpty(_configItem[LabelFieldName])
            ? _configItem[LabelFieldName]
            : "Translation Status";

        /// <inheritdoc />
        public string Icon => !string.IsNullOrEmpty(_configItem[IconFieldName])
            ? _configItem[IconFieldName]
            : "globe";

        /// <inheritdoc />
        public int Priority
        {
            get
            {
                // Defaults to 30 when the Priority field is empty or not an integer.
                return int.TryParse(_configItem[PriorityFieldName], out var priority)
                    ? priority
                    : 30;
            }
        }

        /// <summary>
        /// Names of the configured languages to check, read from the selected language items.
        /// Empty means check all available languages.
        /// </summary>
        private IEnumerable<string> GetConfiguredLanguages()
        {
            var languagesField = _configItem[LanguagesFieldName];
            // An empty or whitespace-only field returns no names, which GetIndicatorsAsync reads
            // as "check every available language".
            if (string.IsNullOrWhiteSpace(languagesField))
                return Enumerable.Empty<string>();

            // Field contains language item IDs (droptree), we need language names
            var languageIds = languagesField.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(id => id.Trim())
                .Where(id => !string.IsNullOrEmpty(id));

            // Get language names from item IDs
            var languageNames = new List<string>();
            foreach (var langId in languageIds)
            {
                // Each ID is looked up in the config item's own database, and IDs that resolve to
                // no item are dropped, so a field naming only missing items also behaves as empty.
                var langItem = _configItem.Database.GetItem(langId);
                if (langItem != null)
                {
                    // The language item's name serves as the language name, matched later without
                    // regard to case.
                    languageNames.Add(langItem.Name);
                }
            }

            return languageNames;
        }

        /// <summary>
        /// Whether to check only the current content editor language.
        /// </summary>
        private bool CurrentLanguageOnly
        {
            // Only the exact value "1" turns the mode on; any other content, empty included,
            // leaves it off.
            get { return _configItem[CurrentLanguageOnlyFieldName] == "1"; }
        }

        #endregion

        /// <inheritdoc />
        public async Task GetIndicatorsAsync(
            IEnumerable<Item> items,
            Language language,
            Func<IndicatorItemResult, Task> onResult,
            IndicatorContext context = null)
        {
            // Configuration is read once before the loop rather than per item, including the
            // database lookups behind the language IDs.
            bool currentLanguageOnly = CurrentLanguageOnly;
            var configuredLanguages = GetConfiguredLanguages().ToList();
            var hasConfiguredLanguages = configuredLanguages.Any();

            foreach (var item in items)
            {
                if (currentLanguageOnly)
                {
                    // Simple check - does the current language version exist?
                    var currentVersion = item.Database.GetItem(item.ID, language);
                    // A missing item and an item with no versions in that language both count as
                    // untranslated; the tooltip names the language passed in.
                    if (currentVersion == null || currentVersion.Versions.Count == 0)
                    {
                        await onResult(new IndicatorItemResult
                        {
                            ItemId = item.ID,
                            Severity = "warning",
                            Tooltip = $"No version in {language.Name}"
                        });
                    }
                    // In this mode, the language filtering and severity rules below never apply.
                    continue;
                }

                // Available languages check
                var availableLanguages = item.Languages;

                // An item with one language or none is skipped, since there is nothing to compare
                // against.
                if (availableLanguages == null || availableLanguages.Length <= 1)
                    continue;

                var missingLanguages = new List<string>();

                // Determine which languages to check
                var languagesToCheck = hasConfiguredLanguages
                    ? availableLanguages.Where(l => configuredLanguages.Contains(l.Name, StringComparer.OrdinalIgnoreCase))
                    : availableLanguages.AsEnumerable();

                // Each checked language costs a separate database lookup for that language's
                // version.
                foreach (var lang in languagesToCheck)
                {
                    var version = item.Database.GetItem(item.ID, lang);
                    if (version == null || version.Versions.Count == 0)
                    {
                        missingLanguages.Add(lang.Name);
                    }
                }

                if (missingLanguages.Count == 0)
                    continue;

                // Warning when all or all but one of the checked languages are missing
                int missingCount = missingLanguages.Count;
                // The total is the number of configured languages, including any the item doesn't
                // list, or else every language the item lists.
                int totalCount = hasConfiguredLanguages ? configuredLanguages.Count : availableLanguages.Length;

                // Example: with 4 languages, 3 or 4 missing gives "warning" and 1 or 2 missing
                // gives "info"; with 2 languages, even 1 missing is a warning.
                string severity = missingCount >= totalCount - 1 ? "warning" : "info";

                // Up to three names are listed, e.g. "Missing: de, fr"; with more, only counts are
                // shown, e.g. "Missing 5 of 8 languages".
                string tooltip = missingLanguages.Count <= 3
                    ? $"Missing: {string.Join(", ", missingLanguages)}"
                    : $"Missing {missingCount} of {totalCount} languages";

                await onResult(new IndicatorItemResult
                {
                    ItemId = item.ID,
                    Severity = severity,
                    Tooltip = tooltip
                });
            }
        }
    }
}
