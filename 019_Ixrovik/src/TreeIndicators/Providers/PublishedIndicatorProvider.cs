/*
 * Produces one publishing indicator per tree item by comparing the item with each publishing
 * target database. GetIndicatorsAsync fetches the publishing target items once. For every item,
 * GetPublishingStatus opens each target's database and asks CheckPublishStatus for a database
 * name, status and message per target. DetermineOverallStatus folds those tuples into one severity
 * and tooltip, which go to the caller's onResult callback. Label, icon and priority come from the
 * config item passed to Create; the parameterless instance exists only to build configured ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Sitecore.Publishing;
using Sitecore.SecurityModel;

namespace Ixrovik.TreeIndicators.Providers
{
    /// <summary>
    /// Provides published state indicators for tree items.
    /// Shows whether items are published (online) or unpublished (cloud crossed out).
    /// </summary>
    public class PublishedIndicatorProvider : IIndicatorProvider
    {
        /// <summary>
        /// Set only by the private constructor, so it stays null on an instance made with the
        /// parameterless constructor, and Id, Label, Icon and Priority would throw a
        /// NullReferenceException there.
        /// </summary>
        private readonly Item _configItem;

        #region Field Names

        /// <summary>
        /// Field names read from the config item; an empty Label or Icon field falls back to the
        /// default text in the properties below.
        /// </summary>
        private const string LabelFieldName = "Label";
        private const string IconFieldName = "Icon";
        private const string PriorityFieldName = "Priority";

        #endregion

        /// <summary>
        /// Template constructor - creates unconfigured instance for factory.
        /// </summary>
        public PublishedIndicatorProvider()
        {
        }

        /// <summary>
        /// Runtime constructor - creates configured instance.
        /// </summary>
        private PublishedIndicatorProvider(Item configItem)
        {
            // Failing fast here guarantees every configured instance has a config item to read its
            // properties from.
            _configItem = configItem ?? throw new ArgumentNullException(nameof(configItem));
        }

        /// <inheritdoc />
        public string ProviderType => "published";

        /// <inheritdoc />
        public IIndicatorProvider Create(Item configItem)
        {
            // Each call returns a new instance bound to the given config item and leaves the
            // current instance unchanged.
            return new PublishedIndicatorProvider(configItem);
        }

        #region Configuration Properties

        /// <inheritdoc />
        public string Id => _configItem.Name.ToLowerInvariant().Replace(" ", "-");

        /// <inheritdoc />
        public string Label => !string.IsNullOrEmpty(_configItem[LabelFieldName])
            ? _configItem[LabelFieldName]
            : "Published Status";

        /// <inheritdoc />
        public string Icon => !string.IsNullOrEmpty(_configItem[IconFieldName])
            ? _configItem[IconFieldName]
            : "cloud";

        /// <inheritdoc />
        public int Priority
        {
            get
            {
                // An empty or non-numeric Priority field yields 40; for example "15" gives 15,
                // while "high" gives 40.
                return int.TryParse(_configItem[PriorityFieldName], out var priority)
                    ? priority
                    : 40;
            }
        }

        #endregion

        /// <inheritdoc />
        public async Task GetIndicatorsAsync(
            IEnumerable<Item> items,
            Language language,
            Func<IndicatorItemResult, Task> onResult,
            IndicatorContext context = null)
        {
            // Get publishing targets for each item's database
            Item[] publishingTargets = null;

            // Items are handled one after another, and each callback is awaited before the next
            // item is checked.
            foreach (var item in items)
            {
                // The target list is read only from the first item's database and reused for all
                // later items; if the lookup returns null, it is tried again on the next item.
                if (publishingTargets == null)
                {
                    var targetList = PublishManager.GetPublishingTargets(item.Database);
                    publishingTargets = targetList?.ToArray();
                }

                // With no targets there is nothing to compare, so the item gets no indicator; an
                // empty array is kept, so every remaining item is skipped as well.
                if (publishingTargets == null || publishingTargets.Length == 0)
                    continue;

                var result = GetPublishingStatus(item, publishingTargets);
                // A null result means no target's database could be opened, and then no indicator
                // is sent for this item.
                if (result != null)
                {
                    await onResult(result);
                }
            }
        }

        /// <summary>
        /// Publishing state for an item in a target database
        /// </summary>
        private enum PublishStatus
        {
            /// <summary>
            /// Set when the target holds the same version number with an equal revision value.
            /// </summary>
            Published,
            NotPublished,
            VersionMismatch,
            RevisionMismatch,
            /// <summary>
            /// No version is valid for publishing now, and the target holds no version of the item
            /// in this language.
            /// </summary>
            Restricted,
            /// <summary>
            /// No version is valid for publishing now, yet the target still holds a version in this
            /// language.
            /// </summary>
            StalePublished,
            /// <summary>
            /// The item passed in is not the version that would be published; another version is
            /// valid.
            /// </summary>
            NotValidVersion
        }

        /// <summary>
        /// Gets the publishing status for an item across all publishing targets.
        /// </summary>
        private IndicatorItemResult GetPublishingStatus(Item item, Item[] publishingTargets)
        {
            // One entry for each target whose database could be opened, holding that database's
            // name, the status and a tooltip message.
            var targetStatuses = new List<(string DbName, PublishStatus Status, string Message)>();

            // Reads run with security checks switched off, so the current user's access rights
            // don't hide items in the source or target databases; normal checks resume when the
            // using block ends.
            using (new SecurityDisabler())
            {
                foreach (var publishingTarget in publishingTargets)
                {
                    // Each publishing target item names its database in the "Target database"
                    // field.
                    var targetDbName = publishingTarget["Target database"];
                    // Passing false makes the lookup return null instead of throwing when no
                    // database has that name, so such a target is skipped below.
                    var targetDb = Factory.GetDatabase(targetDbName, false);

                    if (targetDb == null)
                        continue;

                    var status = CheckPublishStatus(item, targetDb, targetDbName);
                    targetStatuses.Add(status);
                }
            }

            // No targets configured
            if (targetStatuses.Count == 0)
                return null;

            // Determine overall status (show worst issue or success)
            return DetermineOverallStatus(item.ID, targetStatuses);
        }

        /// <summary>
        /// Checks publish status for an item in a specific target database.
        /// </summary>
        private (string DbName, PublishStatus Status, string Message) CheckPublishStatus(
            Item item,
            Database targetDb,
            string targetDbName)
        {
            // An item that isn't publishable at all gets no valid version, so it takes the same
            // path as one whose versions are all restricted.
            var valid = item.Publishing.IsPublishable(DateTime.Now, true)
                ? item.Publishing.GetValidVersion(DateTime.Now, true, targetDb)
                : null;

            // Looks up the item in the target database in the same language; null, or a result
            // with no versions, means nothing in that language is published there.
            var current = targetDb.GetItem(item.ID, item.Language);

            // No valid version for publishing
            if (valid == null)
            {
                // Separates an old version left behind in the target from an item that was never
                // published.
                if (current != null && current.Versions.Count > 0)
                {
                    return (targetDbName, PublishStatus.StalePublished,
                        $"Version {current.Version} still published but no valid version");
                }
                return (targetDbName, PublishStatus.Restricted, "No valid version - check publish restrictions");
            }

            // Current version is valid
            if (valid.Version.Number == item.Version.Number)
            {
                // Never published in this target
                if (current == null)
                {
                    // Reached only when the item passed in is the valid version; from here on,
                    // that version is compared with what the target holds.
                    return (targetDbName, PublishStatus.NotPublished, "Item not yet published");
                }

                // Item exists but no versions
                if (current.Versions.Count == 0)
                {
                    return (targetDbName, PublishStatus.NotPublished, "Language version not yet published");
                }

                // Version mismatch (different version is now current)
                if (current.Version.Number != valid.Version.Number)
                {
                    // Example: version 3 is valid while the target holds version 2, giving
                    // "Published: v2, Current: v3".
                    return (targetDbName, PublishStatus.VersionMismatch,
                        $"Published: v{current.Version.Number}, Current: v{valid.Version.Number}");
                }

                // Revision mismatch (same version, different content)
                if (current.Statistics.Revision != valid.Statistics.Revision)
                {
                    // Same version number but a different revision value, meaning the source
                    // version changed after it was last published.
                    return (targetDbName, PublishStatus.RevisionMismatch, "Changes not yet published");
                }

                // Fully published and up to date
                return (targetDbName, PublishStatus.Published, "Published");
            }

            // Not the valid version
            return (targetDbName, PublishStatus.NotValidVersion,
                $"This version ({item.Version.Number}) is not valid for publishing. Valid: v{valid.Version.Number}");
        }

        /// <summary>
        /// Determines the overall publish status across multiple target databases.
        /// </summary>
        private IndicatorItemResult DetermineOverallStatus(
            ID itemId,
            List<(string DbName, PublishStatus Status, string Message)> targetStatuses)
        {
            // Check for worst status first

            // All published = success
            bool allPublished = targetStatuses.All(t => t.Status == PublishStatus.Published);

            // Any restricted = error
            bool anyRestricted = targetStatuses.Any(t => t.Status == PublishStatus.Restricted);

            // Any not published or mismatched = warning
            bool anyUnpublished = targetStatuses.Any(t =>
                t.Status == PublishStatus.NotPublished ||
                t.Status == PublishStatus.VersionMismatch ||
                t.Status == PublishStatus.RevisionMismatch);

            // Any not valid version = neutral info
            bool anyNotValid = targetStatuses.Any(t => t.Status == PublishStatus.NotValidVersion);

            // Build tooltip from all target messages
            string severity;
            string tooltip;

            // Branch order sets the precedence: all Published, then any Restricted, then any
            // NotValidVersion, then any NotPublished or mismatch, and the final branch takes
            // whatever remains, such as StalePublished alone or mixed only with Published.
            // Example: Published on one target and RevisionMismatch on another gives a warning,
            // but adding a Restricted target makes it an error.
            if (allPublished)
            {
                severity = "success";
                // The database is named only when there is a single target, e.g. "Published to
                // web"; three targets give "Published to all 3 targets".
                tooltip = targetStatuses.Count == 1
                    ? $"Published to {targetStatuses[0].DbName}"
                    : $"Published to all {targetStatuses.Count} targets";
            }
            else if (anyRestricted)
            {
                severity = "error";
                var restrictedTargets = targetStatuses.Where(t => t.Status == PublishStatus.Restricted).ToList();
                // A single restricted target shows its own database and message; several show only
                // their count.
                tooltip = restrictedTargets.Count == 1
                    ? $"{restrictedTargets[0].DbName}: {restrictedTargets[0].Message}"
                    : $"{restrictedTargets.Count} target(s) have publish restrictions";
            }
            else if (anyNotValid)
            {
                // Ranks above the unpublished states, and only the first NotValidVersion message
                // is shown, even when several targets report one.
                severity = "neutral";
                // Only shown when item itself is not the valid version (version history view)
                tooltip = targetStatuses.First(t => t.Status == PublishStatus.NotValidVersion).Message;
            }
            else if (anyUnpublished)
            {
                severity = "warning";
                var unpublishedTargets = targetStatuses
                    .Where(t => t.Status == PublishStatus.NotPublished ||
                               t.Status == PublishStatus.VersionMismatch ||
                               t.Status == PublishStatus.RevisionMismatch)
                    .ToList();

                // One affected target shows its database and message, e.g. "web: Changes not yet
                // published"; several show only the count.
                if (unpublishedTargets.Count == 1)
                {
                    tooltip = $"{unpublishedTargets[0].DbName}: {unpublishedTargets[0].Message}";
                }
                else
                {
                    tooltip = $"Not published to {unpublishedTargets.Count} target(s)";
                }
            }
            else
            {
                // Mixed or unknown
                severity = "info";
                // Lists at most the first two targets, joined by "; ", then adds how many were
                // left out.
                var sb = new StringBuilder();
                foreach (var target in targetStatuses.Take(2))
                {
                    if (sb.Length > 0) sb.Append("; ");
                    sb.Append($"{target.DbName}: {target.Message}");
                }
                if (targetStatuses.Count > 2)
                {
                    // Example: with four targets, the first two are listed, followed by " (+2
                    // more)".
                    sb.Append($" (+{targetStatuses.Count - 2} more)");
                }
                tooltip = sb.ToString();
            }

            // ItemId is the source item's ID, passed in from GetPublishingStatus.
            return new IndicatorItemResult
            {
                ItemId = itemId,
                Severity = severity,
                Tooltip = tooltip
            };
        }
    }
}
