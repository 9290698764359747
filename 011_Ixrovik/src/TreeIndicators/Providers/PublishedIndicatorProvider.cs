/*
 * Turns publish-target comparisons into one tree indicator per row. Each row is mapped to a
 * content reference for its store, item, locale and version, and the distinct references go to the
 * publish status service in one batch. Each row's per-target results are then reduced to a
 * severity and tooltip. The parameterless instance acts as a factory; Create binds the
 * configuration that Id, Label, Icon and Priority read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Settings;
using Ixrovik.Operations;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.TreeIndicators.Providers
{
    public class PublishedIndicatorProvider : IIndicatorProvider
    {
        private readonly TreeIndicatorConfig _config;

        /// <summary>
        /// Leaves _config unset, so the config-backed properties need an instance returned by
        /// Create.
        /// </summary>
        public PublishedIndicatorProvider()
        {
        }

        private PublishedIndicatorProvider(TreeIndicatorConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public string ProviderType => "published";

        public IIndicatorProvider Create(TreeIndicatorConfig config) =>
            new PublishedIndicatorProvider(config);

        /// <summary>
        /// The key is lowercased and only spaces become hyphens, so "Live Sites" yields
        /// "live-sites".
        /// </summary>
        public string Id => _config.Key.ToLowerInvariant().Replace(" ", "-");
        public string Label => string.IsNullOrEmpty(_config.Label) ? "Published Status" : _config.Label;
        public string Icon => string.IsNullOrEmpty(_config.Icon) ? "cloud" : _config.Icon;
        public int Priority => _config.Priority;

        public async Task GetIndicatorsAsync(IEnumerable<ContractRow> items, string languageName, Func<IndicatorItemResult, Task> onResult, IndicatorContext? context = null)
        {
            // The status is evaluated for the current language version of each item against the
            // publishing targets, not for any version anywhere. A target that still serves an old
            // published version while the current version was saved but never republished is
            // therefore reported. References are resolved for exactly the item/locale/version the
            // tree row describes; the indicator result remains keyed back to the editor item.
            var resolvable = items
                .Select(item => (Item: item, Reference: ContractPublishReads.ReferenceFor(item.StoreId, item.ItemId, item.Locale, item.Version)))
                .Where(pair => pair.Reference is not null)
                .ToArray();

            // Rows whose reference could not be resolved were filtered out above; with none left,
            // the service is not called.
            if (resolvable.Length == 0)
                return;

            // Distinct means a reference shared by several rows is compared once. The returned map
            // is keyed by reference, so those rows all read the same result below.
            var comparisons = Service().GetTargetComparisons(resolvable.Select(pair => pair.Reference!).Distinct().ToArray());

            if (comparisons is null)
                return;

            // Callbacks are awaited one at a time in the order of the incoming rows. A row with no
            // map entry or an empty target list gets no callback, so the tree shows nothing for
            // it.
            foreach (var (item, reference) in resolvable)
            {
                if (!comparisons.TryGetValue(reference!, out var values) || values.Count == 0)
                    continue;

                await onResult(DetermineOverallStatus(item.ItemId, values));
            }
        }

        /// <summary>
        /// The branches are tested in a fixed order: all Published gives success, then any
        /// Restricted gives error, then any NotValidVersion gives neutral, then any of the four
        /// issue statuses gives warning, and anything else gives info. For Published, Published and
        /// VersionMismatch, the single issue gives a warning naming that target and its Detail
        /// text.
        /// </summary>
        private static IndicatorItemResult DetermineOverallStatus(Guid itemId, IReadOnlyList<PublishTargetComparison> values)
        {
            var allPublished = values.All(value => value.Status == PublishComparisonStatus.Published);
            var hasRestriction = values.Any(value => value.Status == PublishComparisonStatus.Restricted);
            var hasNotValid = values.Any(value => value.Status == PublishComparisonStatus.NotValidVersion);
            var issues = values.Where(value => value.Status is PublishComparisonStatus.RevisionMismatch
                or PublishComparisonStatus.NotPublished or PublishComparisonStatus.LanguageNotPublished
                or PublishComparisonStatus.VersionMismatch).ToArray();

            string severity;
            string tooltip;
            if (allPublished)
            {
                severity = "success";
                tooltip = values.Count == 1 ? $"Published to {values[0].TargetKey}" : $"Published to all {values.Count} targets";
            }
            else if (hasRestriction)
            {
                severity = "error";
                var restrictedTargets = values.Where(value => value.Status == PublishComparisonStatus.Restricted).ToArray();
                tooltip = restrictedTargets.Length == 1 ? $"{restrictedTargets[0].TargetKey}: No valid version - check publish restrictions" : $"{restrictedTargets.Length} target(s) have publish restrictions";
            }
            else if (hasNotValid)
            {
                severity = "neutral";
                var notValid = values.First(candidate => candidate.Status == PublishComparisonStatus.NotValidVersion);
                tooltip = $"This version is not valid for publishing. Valid: v{notValid.ValidVersion}";
            }
            else if (issues.Length > 0)
            {
                severity = "warning";
                tooltip = issues.Length == 1 ? $"{issues[0].TargetKey}: {Detail(issues[0])}" : $"Not published to {issues.Length} target(s)";
            }
            else
            {
                // Reached when no target is an issue, restriction or invalid version, yet not all
                // are Published, such as Published plus Archived. Only the first two targets are
                // described: four values give "A: ...; B: ... (+2 more)".
                severity = "info";
                var summary = new System.Text.StringBuilder();
                foreach (var value in values.Take(2))
                {
                    if (summary.Length > 0)
                        summary.Append("; ");
                    summary.Append($"{value.TargetKey}: {Detail(value)}");
                }
                if (values.Count > 2)
                    summary.Append($" (+{values.Count - 2} more)");
                tooltip = summary.ToString();
            }
            return new IndicatorItemResult { ItemId = itemId, Severity = severity, Tooltip = tooltip };
        }

        /// <summary>
        /// Statuses without a case here use the comparison's SpiDetail, or the enum name when that
        /// is null.
        /// </summary>
        private static string Detail(PublishTargetComparison value) => value.Status switch
        {
            PublishComparisonStatus.Published => "Published",
            PublishComparisonStatus.NotPublished => "Item not yet published",
            PublishComparisonStatus.LanguageNotPublished => "Language version not yet published",
            PublishComparisonStatus.VersionMismatch => $"Published: v{value.PublishedVersion}, Current: v{value.ValidVersion}",
            PublishComparisonStatus.RevisionMismatch => "Changes not yet published",
            PublishComparisonStatus.StalePublished => $"Version {value.PublishedVersion} still published but no valid version",
            PublishComparisonStatus.NotValidVersion => $"Current version (v{value.CurrentVersion}) is not the publishable version",
            PublishComparisonStatus.Archived => "Archived",
            _ => value.SpiDetail ?? value.Status.ToString()
        };

        /// <summary>
        /// The service is resolved on every call rather than held in a field.
        /// </summary>
        private static IPublishStatusService Service() =>
            NativeAdapterAccess.Resolve<IPublishStatusService>(null, "Native publish status");
    }
}
