/*
 * Builds one SystemStatus from several checks: site context, settings item and setup flag,
 * database migrations and tables, search index health, license expiry and model pricing. The
 * result goes into MemoryCache.Default for five minutes under a key per site and language. Model
 * pricing warnings are cached separately per settings item, and forceRefresh drops both entries
 * before rebuilding. Statuses are cloned on the way into and out of the cache, so callers can
 * change what they get back without touching the cached copy. Failures in the index and pricing
 * checks are logged as warnings and do not stop the build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Threading.Tasks;
using Ixrovik.Operations;
using Ixrovik.Search;
using Ixrovik.Services;
using Ixrovik.Settings;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Globalization;

namespace Ixrovik
{
    public static class SystemStatusBuilder
    {
        private const string SearchIndexLowItemsCode = "search-index-low-items";
        private const string SearchIndexQueueStalledCode = "search-index-queue-stalled";
        private const string LicenseExpiringCode = "license-expiring";
        private const string ModelsMissingPricingCode = "models-missing-pricing";
        private const string FullStatusCacheKeyPrefix = "Ixrovik.SystemStatus.Full:";
        private const string ModelPricingWarningCacheKeyPrefix = "Ixrovik.SystemStatus.ModelPricingWarnings:";
        /// <summary>
        /// This is the process-wide cache shared with every other user of MemoryCache.Default; the
        /// key prefixes keep these entries apart.
        /// </summary>
        private static readonly MemoryCache Cache = MemoryCache.Default;
        private static readonly TimeSpan FullStatusCacheDuration = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan ModelPricingWarningCacheDuration = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Checks turn off when their inputs are null. The index check needs both ixrovikSettings
        /// and embeddingIndexManager, and the license check needs licenseValidation.
        /// </summary>
        public static async Task<SystemStatus> BuildAsync(
            EditOperationSqlStore editOperationSqlStore,
            UserBrowseHistoryStore userBrowseHistoryStore,
            UserPreferencesStore userPreferencesStore,
            IDatabaseMigrationService migrationService,
            bool forceRefresh = false,
            IxrovikSettings ixrovikSettings = null,
            IEmbeddingIndexManager embeddingIndexManager = null,
            Ixrovik.Licensing.LicenseValidationResult licenseValidation = null)
        {
            var currentSiteName = Sitecore.Context.Site?.Name;
            var languageName = Sitecore.Context.Language?.Name ?? string.Empty;
            // For example, site "shell" and language "en" give
            // "Ixrovik.SystemStatus.Full:shell:en".
            var fullStatusCacheKey = GetFullStatusCacheKey(currentSiteName, languageName);
            if (forceRefresh)
            {
                // Only the entry for this site and language is removed; the rebuilt status is
                // cached again at the end.
                Cache.Remove(fullStatusCacheKey);
            }
            else if (Cache.Get(fullStatusCacheKey) is SystemStatus cachedStatus)
            {
                return CloneSystemStatus(cachedStatus);
            }

            // Settings are always read from master, whatever the context database is.
            var master = Sitecore.Configuration.Factory.GetDatabase("master");
            var settingsItem = master?.GetItem("/sitecore/system/Ixrovik/Settings");
            var settingsExist = settingsItem != null;

            // Read setup complete flag
            var setupCompleteFieldId = Sitecore.Data.ID.Parse("6d8f2a1c-3e9b-4e5a-8f7d-2c1b0a9e8d7c");
            // Setup counts as complete only when the field exists and its value is exactly "1". A
            // missing settings item or field gives false.
            var setupComplete = settingsItem != null
                && settingsItem.Fields[setupCompleteFieldId] != null
                && SettingsFieldReader.GetFieldValue(settingsItem, setupCompleteFieldId, null) == "1";

            // The comparison ignores case, so "Shell" also passes. A null site name fails and
            // appears as "(null)" in the error.
            var shellSiteResolved = string.Equals(currentSiteName, "shell", StringComparison.OrdinalIgnoreCase);

            var status = new SystemStatus
            {
                Messages = new List<StatusMessage>(),
                SettingsExist = settingsExist,
                SetupComplete = setupComplete,
                CurrentSiteName = currentSiteName,
                ShellSiteResolved = shellSiteResolved
            };

            // Outside the shell site an error is added, but every later check still runs.
            if (!shellSiteResolved)
            {
                status.Messages.Add(new StatusMessage
                {
                    Severity = "error",
                    Message = $"Ixrovik should run in the shell site context, but the current site is '{currentSiteName ?? "(null)"}'."
                });
            }

            // The schema result comes through SystemStatusDbSchemaCache, with forceRefresh passed
            // on and BuildDbSchemaStatus given as the delegate that produces it. Blank entries in
            // its messages are skipped.
            var dbSchemaStatus = SystemStatusDbSchemaCache.GetOrCompute(forceRefresh, () => BuildDbSchemaStatus(editOperationSqlStore, userBrowseHistoryStore, userPreferencesStore, migrationService));
            foreach (var errorMessage in dbSchemaStatus.ErrorMessages.Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                status.Messages.Add(new StatusMessage
                {
                    Severity = "error",
                    Message = errorMessage
                });
            }

            // Check search index status
            if (ixrovikSettings != null && embeddingIndexManager != null)
            {
                try
                {
                    // The master root item is passed to GetSearchSettingsItem. Without master or
                    // search settings, no index message is added.
                    var rootItem = master?.GetRootItem();
                    if (rootItem != null)
                    {
                        var searchSettings = ixrovikSettings.GetSearchSettingsItem(rootItem);
                        if (searchSettings != null)
                        {
                            var indexStatusTask = embeddingIndexManager.GetIndexStatusAsync();
                            // The index status is awaited for at most 8000 ms. If the delay
                            // finishes first, the check adds no message and the status task is
                            // left running.
                            var completedFirst = await Task.WhenAny(indexStatusTask, Task.Delay(8000)).ConfigureAwait(false);
                            if (completedFirst == indexStatusTask)
                            {
                                var indexStatus = await indexStatusTask.ConfigureAwait(false);
                                if (indexStatus != null)
                                {
                                    var indexedCount = indexStatus.NumberOfIndexedItems;
                                    // For example, 0 items gives the empty-index message, 1200
                                    // gives the "only 1200 indexed items" message, and 3000 or
                                    // more gives none.
                                    if (indexedCount < 3000)
                                    {
                                        var rebuildMessage = indexedCount == 0
                                            ? "Search index is configured but empty. Please rebuild the index to enable search functionality."
                                            : $"Search index is configured but has only {indexedCount} indexed items. Consider rebuilding the index to improve search performance (recommended minimum: 3000 items).";
                                        status.Messages.Add(new StatusMessage
                                        {
                                            Code = SearchIndexLowItemsCode,
                                            Severity = "warning",
                                            Message = rebuildMessage
                                        });
                                    }

                                    // A non-empty queue is reported as stalled only while no
                                    // rebuild is running.
                                    if (indexStatus.PendingCount > 0 && !indexStatus.Rebuilding)
                                    {
                                        status.Messages.Add(new StatusMessage
                                        {
                                            Code = SearchIndexQueueStalledCode,
                                            Severity = "warning",
                                            Message = $"There are {indexStatus.PendingCount} items in the embedding rebuild queue, but the rebuild job is not running. Please start the embeddings building on the index status page."
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception here, including one from the awaited status task, is logged,
                    // and messages added before it stay in place.
                    Log.Warn($"Failed to check search index status: {ex.Message}", ex, typeof(SystemStatusBuilder));
                }
            }

            // Applies only to a valid license that is not disabled, has both days remaining and an
            // expiry date, and has seven or fewer days left.
            if (licenseValidation != null
                && licenseValidation.Status != "disabled"
                && licenseValidation.IsValid
                && licenseValidation.DaysRemaining.HasValue
                && licenseValidation.DaysRemaining.Value <= 7
                && licenseValidation.ExpiresAt.HasValue)
            {
                var days = licenseValidation.DaysRemaining.Value;
                var expiresAt = licenseValidation.ExpiresAt.Value;
                // Zero or negative days give the expired text. For example, 1 gives "(1 day
                // remaining)" and 3 gives "(3 days remaining)".
                var message = days <= 0
                    ? $"License expired on {expiresAt:yyyy-MM-dd}. Please renew in Settings → About → Edit license."
                    : $"License is expiring on {expiresAt:yyyy-MM-dd} ({days} day{(days == 1 ? "" : "s")} remaining). Consider renewing in Settings → About → Edit license.";
                status.Messages.Add(new StatusMessage
                {
                    Code = LicenseExpiringCode,
                    Severity = "warning",
                    Message = message
                });
            }

            AddMissingModelPricingWarnings(status, settingsItem, forceRefresh);

            // The expiry is absolute, so the entry ages out five minutes after this build however
            // often it is read.
            Cache.Set(
                fullStatusCacheKey,
                CloneSystemStatus(status),
                new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.UtcNow.Add(FullStatusCacheDuration) });

            return status;
        }

        /// <summary>
        /// Adds at most one combined warning. The pricing cache holds either a StatusMessage or an
        /// empty string meaning no warning, because a MemoryCache entry cannot be null; either kind
        /// ends the method on a hit.
        /// </summary>
        private static void AddMissingModelPricingWarnings(SystemStatus status, Item settingsItem, bool forceRefresh)
        {
            if (status == null || settingsItem == null)
                return;

            try
            {
                var cacheKey = GetModelPricingWarningCacheKey(settingsItem);
                if (forceRefresh)
                    Cache.Remove(cacheKey);

                if (Cache.Get(cacheKey) is object cached)
                {
                    if (cached is StatusMessage cachedWarning)
                    {
                        status.Messages.Add(CloneStatusMessage(cachedWarning));
                    }

                    return;
                }

                // Only a direct child named exactly "Ai Models" is searched. If it is missing, "no
                // warning" is cached.
                var modelsRoot = settingsItem.Children["Ai Models"];
                if (modelsRoot == null)
                {
                    CacheModelPricingWarning(cacheKey, null);
                    return;
                }

                // Checks every descendant with one of the three model templates. Each is named by
                // its Model Name field or else its item name, duplicates are removed ignoring
                // case, and the list is sorted.
                var missingPricingNames = modelsRoot.Axes.GetDescendants()
                    .Where(item => item.TemplateName == "Ai Chat Model"
                                || item.TemplateName == "Ai Embeddings Model"
                                || item.TemplateName == "Ai Image Model")
                    .Where(IsPricingMissing)
                    .Select(item => string.IsNullOrWhiteSpace(item["Model Name"])
                        ? item.Name
                        : item["Model Name"])
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(name => name)
                    .ToList();

                if (missingPricingNames.Count == 0)
                {
                    CacheModelPricingWarning(cacheKey, null);
                    return;
                }

                // For example, 8 names list the first five followed by ", and 3 more"; with 5 or
                // fewer no suffix is added.
                var exampleNames = missingPricingNames.Take(5).ToList();
                var remainingCount = missingPricingNames.Count - exampleNames.Count;
                var exampleSummary = string.Join(", ", exampleNames);
                if (remainingCount > 0)
                    exampleSummary += $", and {remainingCount} more";

                var warning = new StatusMessage
                {
                    Code = ModelsMissingPricingCode,
                    Severity = "warning",
                    Message = $"{missingPricingNames.Count} installed model(s) are missing pricing. Chat models require both Input and Output Cost Per Million Tokens. Embeddings models require Input Cost Per Million Tokens only (0 is allowed). Image models require at least one image token pricing field. Affected models: {exampleSummary}."
                };

                CacheModelPricingWarning(cacheKey, warning);
                status.Messages.Add(CloneStatusMessage(warning));
            }
            catch (Exception ex)
            {
                Log.Warn($"Failed to check model pricing configuration: {ex.Message}", ex, typeof(SystemStatusBuilder));
            }
        }

        /// <summary>
        /// Uses the database, language and ID of the settings item, falling back to master for the
        /// database and to empty for the other parts.
        /// </summary>
        private static string GetModelPricingWarningCacheKey(Item settingsItem)
        {
            // For example, a settings item in master and "en" gives
            // "Ixrovik.SystemStatus.ModelPricingWarnings:master:en:{item ID}".
            var databaseName = settingsItem?.Database?.Name ?? "master";
            var languageName = settingsItem?.Language?.Name ?? string.Empty;
            var itemId = settingsItem?.ID.ToString() ?? string.Empty;
            return $"{ModelPricingWarningCacheKeyPrefix}{databaseName}:{languageName}:{itemId}";
        }

        private static string GetFullStatusCacheKey(string siteName, string languageName)
        {
            return $"{FullStatusCacheKeyPrefix}{siteName ?? string.Empty}:{languageName ?? string.Empty}";
        }

        private static void CacheModelPricingWarning(string cacheKey, StatusMessage warning)
        {
            // A null warning is stored as an empty string, so the next lookup finds a hit and
            // skips the descendant scan.
            var cacheValue = warning == null ? (object)string.Empty : CloneStatusMessage(warning);
            Cache.Set(
                cacheKey,
                cacheValue,
                new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.UtcNow.Add(ModelPricingWarningCacheDuration) });
        }

        private static StatusMessage CloneStatusMessage(StatusMessage message)
        {
            if (message == null)
                return null;

            return new StatusMessage
            {
                Code = message.Code,
                Severity = message.Severity,
                Message = message.Message
            };
        }

        /// <summary>
        /// Copies each message through CloneStatusMessage and turns a null list into an empty one.
        /// </summary>
        private static SystemStatus CloneSystemStatus(SystemStatus status)
        {
            if (status == null)
                return null;

            return new SystemStatus
            {
                Messages = status.Messages == null
                    ? new List<StatusMessage>()
                    : status.Messages.Select(CloneStatusMessage).ToList(),
                SettingsExist = status.SettingsExist,
                SetupComplete = status.SetupComplete,
                CurrentSiteName = status.CurrentSiteName,
                ShellSiteResolved = status.ShellSiteResolved
            };
        }

        /// <summary>
        /// A null item counts as priced. Embeddings models need only an input cost, and "0" passes
        /// because only blank values count as missing. Image models need any one of three fields.
        /// Every other template, chat models included, needs both input and output cost.
        /// </summary>
        private static bool IsPricingMissing(Item modelItem)
        {
            if (modelItem == null)
                return false;

            if (modelItem.TemplateName == "Ai Embeddings Model")
                return string.IsNullOrWhiteSpace(modelItem["Input Cost Per Million Tokens"]);

            if (modelItem.TemplateName == "Ai Image Model")
            {
                var hasTextInputCost = !string.IsNullOrWhiteSpace(modelItem["Input Text Token Cost Per Million"]);
                var hasImageInputCost = !string.IsNullOrWhiteSpace(modelItem["Input Image Token Cost Per Million"]);
                var hasImageOutputCost = !string.IsNullOrWhiteSpace(modelItem["Output Image Token Cost Per Million"]);
                return !(hasTextInputCost || hasImageInputCost || hasImageOutputCost);
            }

            var inputMissing = string.IsNullOrWhiteSpace(modelItem["Input Cost Per Million Tokens"]);
            var outputMissing = string.IsNullOrWhiteSpace(modelItem["Output Cost Per Million Tokens"]);
            return inputMissing || outputMissing;
        }

        /// <summary>
        /// A migration error or a thrown exception is reported, and the table checks still run.
        /// Pending migrations add one message that lists them and skip the table checks, so only
        /// that list is shown. A null migrationService or store just leaves out that check.
        /// </summary>
        private static DbSchemaStatusResult BuildDbSchemaStatus(
            EditOperationSqlStore editOperationSqlStore,
            UserBrowseHistoryStore userBrowseHistoryStore,
            UserPreferencesStore userPreferencesStore,
            IDatabaseMigrationService migrationService)
        {
            var result = new DbSchemaStatusResult();
            var hasPendingMigrations = false;

            try
            {
                var migrationStatus = migrationService?.GetMigrationStatus();
                if (migrationStatus != null)
                {
                    if (migrationStatus.ErrorMessage != null)
                    {
                        result.ErrorMessages.Add($"Failed to verify DB migrations: {migrationStatus.ErrorMessage}");
                    }
                    else if (migrationStatus.HasPendingMigrations)
                    {
                        hasPendingMigrations = true;
                        result.ErrorMessages.Add($"Pending DB migrations: {string.Join(", ", migrationStatus.PendingMigrations)}");
                    }
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessages.Add($"Failed to verify DB migrations: {ex.Message}");
            }

            if (!hasPendingMigrations)
            {
                if (editOperationSqlStore != null)
                    result.ErrorMessages.AddRange(editOperationSqlStore.GetMissingTables());
                if (userBrowseHistoryStore != null)
                    result.ErrorMessages.AddRange(userBrowseHistoryStore.GetMissingTables());
                if (userPreferencesStore != null)
                    result.ErrorMessages.AddRange(userPreferencesStore.GetMissingTables());
            }

            return result;
        }
    }
}
