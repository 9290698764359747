/*
 * Reports and performs Sitecore publishing for one item. GetPublishingTargets resolves each
 * configured publishing target to its database and runs GetPublishingStatus to classify the item
 * against it. ExecutePublish first checks the whole operation payload and returns an error message
 * before any publish if a check fails. It then runs one Publisher call for every target and
 * language pair and reports progress through the optional context. ExecutePublish also writes back
 * onto the operation it receives: the normalized PublishMode and the lists of targets and
 * languages it published.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Publishing;
using Sitecore.SecurityModel;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Encapsulates all Sitecore publishing-target and publish-execution operations
    /// used by the Publish workflow action.
    ///
    /// Three concerns live here, kept together because they all deal with Sitecore
    /// publishing primitives and share the same target/language resolution logic:
    ///
    ///   1. Publishing target introspection — enumerate the configured
    ///      publishing targets and return their status for an item/language/version.
    ///   2. Low-level publish execution — invoke Sitecore's <see cref="Publisher"/>
    ///      to publish a selected version+language to a target database.
    ///   3. Operation validation & execution — validate a <see cref="PublishItemOperation"/>
    ///      payload and execute it inside a <see cref="LongRunningOperationContext"/>,
    ///      emitting <see cref="LongRunningOperationContext.ReportProgress"/> updates.
    /// </summary>
    public static class PublishItemService
    {
        /// <summary>
        /// Describes the publish status of an item version for a specific target database.
        /// </summary>
        public class PublishTargetStatusInfo
        {
            /// <summary>
            /// Display name of the publishing target item.
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// Raw value of the target's "Target database" field, the same key that ExecutePublish
            /// matches selections against.
            /// </summary>
            public string TargetDatabase { get; set; }

            /// <summary>
            /// Machine-readable status value consumed by the client UI.
            /// </summary>
            public string Status { get; set; }

            /// <summary>
            /// Human-readable description of the current publish status.
            /// </summary>
            public string Message { get; set; }
        }

        /// <summary>
        /// Returns the publishing targets configured in Sitecore, enriched with
        /// human-readable status information for the currently selected item,
        /// language and version.
        /// </summary>
        public static IReadOnlyList<PublishTargetStatusInfo> GetPublishingTargets(Item item)
        {
            // A null item yields an empty list instead of throwing.
            if (item == null)
            {
                return Array.Empty<PublishTargetStatusInfo>();
            }

            // Both a null result and an empty result from the publish manager lead to an empty
            // list.
            var publishingTargets = PublishManager.GetPublishingTargets(item.Database)?.ToArray();
            if (publishingTargets == null || publishingTargets.Length == 0)
            {
                return Array.Empty<PublishTargetStatusInfo>();
            }

            // The ToList inside this block makes the query run while security is disabled; a lazy
            // sequence would run after the disabler was disposed.
            using (new SecurityDisabler())
            {
                return publishingTargets
                    .Select(target =>
                    {
                        var targetDatabaseName = target["Target database"];
                        // Passing false gives null for an unknown database name instead of
                        // throwing, and such targets are then dropped by the Where filter.
                        var targetDatabase = Factory.GetDatabase(targetDatabaseName, false);
                        if (targetDatabase == null)
                        {
                            return null;
                        }

                        var status = GetPublishingStatus(item, targetDatabase);

                        return new PublishTargetStatusInfo
                        {
                            Name = target.DisplayName,
                            TargetDatabase = targetDatabaseName,
                            Status = status.RawStatus,
                            Message = status.Message
                        };
                    })
                    .Where(x => x != null)
                    .ToList();
            }
        }

        /// <summary>
        /// Executes a validated <see cref="PublishItemOperation"/> payload.
        /// Returns null on success or an error message when validation fails.
        /// </summary>
        public static string ExecutePublish(PublishItemOperation operation, LongRunningOperationContext context)
        {
            if (operation == null)
            {
                return "Publish operation is required.";
            }

            // Item takes precedence and MainItem is the fallback.
            var item = Helper.GetItem(operation.Item ?? operation.MainItem);
            if (item == null)
            {
                return "Item not found.";
            }

            // Selections are trimmed, blanks are dropped and duplicates are removed without regard
            // to case, so [" web", "WEB", ""] becomes ["web"].
            var selectedTargets = PublishItemValidation.NormalizeSelections(operation.TargetDatabases).ToList();
            if (!selectedTargets.Any())
            {
                return "Select at least one publishing target.";
            }

            var selectedLanguages = PublishItemValidation.NormalizeSelections(operation.Languages).ToList();
            if (!selectedLanguages.Any())
            {
                return "Select at least one language.";
            }

            // The normalized value is stored back, so the operation afterwards holds only "smart"
            // or "republish".
            operation.PublishMode = PublishItemValidation.NormalizePublishMode(operation.PublishMode);

            var availableTargets = PublishManager.GetPublishingTargets(item.Database)?.ToArray() ?? Array.Empty<Item>();
            var targetItems = availableTargets
                .Where(target => selectedTargets.Contains(target["Target database"], StringComparer.OrdinalIgnoreCase))
                .ToList();

            if (!targetItems.Any())
            {
                return "None of the selected publishing targets are available.";
            }

            // The request is all-or-nothing: selecting "web" and "preview" when only "web" is
            // configured returns "not found: preview" and publishes nothing.
            var missingTargets = selectedTargets
                .Where(selected => !targetItems.Any(target =>
                    string.Equals(target["Target database"], selected, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            if (missingTargets.Any())
            {
                return $"Publishing target(s) not found: {string.Join(", ", missingTargets)}";
            }

            var languages = new List<Language>();
            var missingLanguages = new List<string>();
            foreach (var languageName in selectedLanguages)
            {
                // Database languages are searched first, then the item's own languages, both
                // without regard to case.
                var language = item.Database.Languages.FirstOrDefault(x =>
                                    string.Equals(x.Name, languageName, StringComparison.OrdinalIgnoreCase))
                                ?? item.Languages.FirstOrDefault(x =>
                                    string.Equals(x.Name, languageName, StringComparison.OrdinalIgnoreCase));

                if (language == null)
                {
                    missingLanguages.Add(languageName);
                    continue;
                }

                languages.Add(language);
            }

            // Any unknown language rejects the whole operation before publishing starts.
            if (missingLanguages.Any())
            {
                return $"Language(s) not found on the current database: {string.Join(", ", missingLanguages)}";
            }

            if (!languages.Any())
            {
                return "No valid languages were selected.";
            }

            // One publish runs per target and language pair, so 2 targets and 3 languages give 6
            // publishes.
            var totalPublishes = targetItems.Count * languages.Count;
            var completed = 0;

            // The lists are replaced, so they reflect only this execution.
            operation.PublishedTargets = new List<string>();
            operation.PublishedLanguages = new List<string>();

            foreach (var publishTarget in targetItems)
            {
                var targetDatabaseName = publishTarget["Target database"];
                // Returning here stops the loop, but targets handled in earlier iterations have
                // already been published and recorded.
                var targetDatabase = Factory.GetDatabase(targetDatabaseName, false);
                if (targetDatabase == null)
                {
                    return $"Target database '{targetDatabaseName}' was not found.";
                }

                foreach (var language in languages)
                {
                    // Cancellation is checked before each publish, so a running Publisher call is
                    // not interrupted.
                    context?.ThrowIfCancellationRequested();

                    completed++;
                    // Progress is counted before the publish runs. With 6 in total, the third pair
                    // gives round(300/6) = 50, and the sixth would give 100 but is capped at 99 so
                    // that 100 is reported only after the loop.
                    var percent = (int)Math.Round(completed * 100d / totalPublishes);
                    context?.ReportProgress(
                        Math.Min(percent, 99),
                        $"Publishing to {targetDatabase.Name} ({language.Name})...",
                        completed,
                        totalPublishes);

                    // The source is the item's own database, and RootItem limits the publish to
                    // this item.
                    var publishOptions = new PublishOptions(
                        item.Database,
                        targetDatabase,
                        ResolvePublishMode(operation.PublishMode),
                        language,
                        DateTime.UtcNow)
                    {
                        RootItem = item
                    };

                    // These options take effect only when PublishOptions has a writable public
                    // property of that name; otherwise they are ignored.
                    SetPropertyIfExists(publishOptions, "Deep", operation.IncludeSubitems);
                    SetPropertyIfExists(publishOptions, "PublishRelatedItems", operation.PublishRelatedItems);

                    using (new SecurityDisabler())
                    {
                        var publisher = new Publisher(publishOptions);
                        publisher.Publish();
                    }

                    // Each target and language is recorded once, however many pairs include it.
                    if (!operation.PublishedTargets.Contains(targetDatabase.Name))
                    {
                        operation.PublishedTargets.Add(targetDatabase.Name);
                    }

                    if (!operation.PublishedLanguages.Contains(language.Name))
                    {
                        operation.PublishedLanguages.Add(language.Name);
                    }
                }
            }

            // The final report uses the full count, so the finished state is 100 and total of
            // total.
            context?.ReportProgress(100, "Publish completed.", totalPublishes, totalPublishes);

            return null;
        }

        /// <summary>
        /// A null target, a missing property or a read-only property makes this a no-op. A value of
        /// the wrong type makes SetValue throw.
        /// </summary>
        private static void SetPropertyIfExists(object target, string propertyName, object value)
        {
            var property = target?.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (property != null && property.CanWrite)
            {
                property.SetValue(target, value, null);
            }
        }

        /// <summary>
        /// The mode is normalized again, so raw strings work too: only "republish", in any case,
        /// maps to Full, and everything else, including null, maps to Smart.
        /// </summary>
        private static PublishMode ResolvePublishMode(string publishMode)
        {
            return PublishItemValidation.NormalizePublishMode(publishMode) == "republish"
                ? PublishMode.Full
                : PublishMode.Smart;
        }

        /// <summary>
        /// The checks run in a fixed order and the first match wins. Restricted or stale is decided
        /// first, then whether the current version is the publishable one, then whether the target
        /// has the item, then version equality, then revision equality.
        /// </summary>
        private static (string RawStatus, string Message) GetPublishingStatus(Item item, Database targetDatabase)
        {
            // Publishability is evaluated against local time, while ExecutePublish stamps
            // publishes with UTC.
            var now = DateTime.Now;
            var publishableVersion = item.Publishing.IsPublishable(now, true)
                ? item.Publishing.GetValidVersion(now, true, targetDatabase)
                : null;

            // The target copy is looked up in the same language as the source item.
            var targetItem = targetDatabase.GetItem(item.ID, item.Language);

            if (publishableVersion == null)
            {
                // The target still holds versions even though nothing is publishable now.
                if (targetItem != null && targetItem.Versions.Count > 0)
                {
                    return (
                        "stale-published",
                        $"Version {targetItem.Version} is still published, but no version is currently publishable.");
                }

                return (
                    "restricted",
                    "No valid version is publishable. Check publish restrictions and workflow.");
            }

            // The item's selected version is not the one that would be published.
            if (publishableVersion.Version.Number != item.Version.Number)
            {
                return (
                    "not-valid-version",
                    $"Current version v{item.Version.Number} is not the publishable version. Valid version: v{publishableVersion.Version.Number}.");
            }

            if (targetItem == null || targetItem.Versions.Count == 0)
            {
                return (
                    "not-published",
                    "This item version has not been published yet.");
            }

            if (targetItem.Version.Number != publishableVersion.Version.Number)
            {
                return (
                    "version-mismatch",
                    $"Published version is v{targetItem.Version.Number}; current publishable version is v{publishableVersion.Version.Number}.");
            }

            // Equal version numbers with different revisions mean the version was edited after it
            // was last published.
            if (targetItem.Statistics.Revision != publishableVersion.Statistics.Revision)
            {
                return (
                    "revision-mismatch",
                    "Changes exist that have not been published yet.");
            }

            return (
                "published",
                "Published and up to date.");
        }
    }
}
