/*
 * Assembles a SystemStatus report for the current site and language covering setup state,
 * shell-site context, database migrations and schema, search index population, license expiry and
 * AI model pricing, each problem surfaced as a StatusMessage with a severity and sometimes a code.
 * BuildAsync runs the checks in a fixed order and caches a deep copy of the finished report in
 * MemoryCache.Default for five minutes, keyed by site and language. A cached report is reused only
 * while its setup flags and state kind match the freshly resolved setup state. The schema check
 * goes through SystemStatusDbSchemaCache, and the pricing warning has its own five-minute entry.
 * Services not passed in are looked up from ServiceLocator, and several checks log and swallow
 * their own exceptions so one failure does not abort the report.
 */
using Ixrovik.Agents.Memory;
using Ixrovik.DependencyInjection;
using Ixrovik.Globalization;
using Ixrovik.Licensing;
using Ixrovik.Modules;
using Ixrovik.Operations;
using Ixrovik.Search;
using Ixrovik.Services;
using Ixrovik.Settings;
using Ixrovik.Settings.Cutover;
using Ixrovik.Setup;
using Ixrovik.Sites;
using Ixrovik.Users;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Threading.Tasks;

namespace Ixrovik
{
	public static class SystemStatusBuilder
	{
		/// <summary>
		/// Process-wide default cache; the two key prefixes below are how InvalidateCache picks out
		/// this class's entries.
		/// </summary>
		private static readonly MemoryCache Cache = MemoryCache.Default;
		/// <summary>
		/// Both entries use absolute expiry, so a report or pricing warning can be up to five
		/// minutes old unless forceRefresh or InvalidateCache is used.
		/// </summary>
		private static readonly TimeSpan FullStatusCacheDuration = TimeSpan.FromMinutes(5);
		private static readonly TimeSpan ModelPricingWarningCacheDuration = TimeSpan.FromMinutes(5);
		/// <summary>
		/// Codes let consumers recognise a warning without parsing its text; the shell-site,
		/// migration and missing-table errors carry no code.
		/// </summary>
		private const string SearchIndexLowItemsCode = "search-index-low-items";
		private const string SearchIndexQueueStalledCode = "search-index-queue-stalled";
		private const string MigrationChecksumMismatchCode = "migration-checksum-mismatch";
		private const string LicenseExpiringCode = "license-expiring";
		private const string ModelsMissingPricingCode = "models-missing-pricing";
		private const string FullStatusCacheKeyPrefix = "Ixrovik.SystemStatus.Full:";
		private const string ModelPricingWarningCacheKeyPrefix = "Ixrovik.SystemStatus.ModelPricingWarnings:";

		/// <summary>
		/// Keys are collected with ToList before any removal, so the cache is not modified while it
		/// is being enumerated. Entries for every site and language go, but
		/// SystemStatusDbSchemaCache is not touched.
		/// </summary>
		public static void InvalidateCache()
		{
			var keys = Cache
				.Select(entry => entry.Key)
				.Where(key => key.StartsWith(FullStatusCacheKeyPrefix, StringComparison.Ordinal) ||
				              key.StartsWith(ModelPricingWarningCacheKeyPrefix, StringComparison.Ordinal))
				.ToList();

			foreach (var key in keys)
			{
				Cache.Remove(key);
			}
		}

		/// <summary>
		/// Only the first five stores and the migration service are positional. Optional services
		/// left null are either resolved from ServiceLocator (setup state, search settings, AI
		/// models) or cause their check to be skipped (embedding index, license). The returned
		/// object belongs to the caller, and the cache keeps a separate clone.
		/// </summary>
		public static async Task<SystemStatus> BuildAsync(
			EditOperationSqlStore editOperationSqlStore,
			UserBrowseHistoryStore userBrowseHistoryStore,
			UserPreferencesStore userPreferencesStore,
			UserAvatarStore userAvatarStore,
			IDatabaseMigrationService migrationService,
			bool forceRefresh = false,
			IxrovikSettings ixrovikSettings = null,
			IEmbeddingIndexManager embeddingIndexManager = null,
			LicenseValidationResult licenseValidation = null,
			UserDirectoryStore userDirectoryStore = null,
			AgentMemoryStore agentMemoryStore = null,
			ISetupStateProvider setupStateProvider = null,
			IAiModelStore aiModelStore = null,
			ISearchSettingsStore searchSettingsStore = null)
		{
			// Site and language come from ambient context, so each site and language pair gets its
			// own cached report.
			var currentSite = AmbientSites.Current;
			var languageName = AmbientLanguage.CurrentOrDefault(string.Empty);
			var cacheKey = GetFullStatusCacheKey(currentSite?.Name, languageName);

			// Phase 1: determine setup state with the injected provider.
			var setupState = ResolveSetupState(setupStateProvider);
			// Resolved before the cache lookup because a cached report is only valid for the setup
			// state it was built under.
			var settingsExist = setupState.SettingsExist;
			var setupComplete = setupState.SetupComplete;

			// With forceRefresh the cached report is discarded unread. Otherwise a report cached
			// under different setup flags or kind, e.g. SetupComplete false when it is now true,
			// is removed and rebuilt.
			if (forceRefresh)
			{
				Cache.Remove(cacheKey);
			}
			else if (Cache.Get(cacheKey) is SystemStatus cachedFullStatus)
			{
				if (cachedFullStatus.SettingsExist == settingsExist &&
				    cachedFullStatus.SetupComplete == setupComplete &&
				    string.Equals(cachedFullStatus.SetupState, setupState.Kind, StringComparison.Ordinal))
				{
					// A fresh clone keeps callers off the cached instance; the clone also re-reads
					// installed modules rather than reusing the cached list.
					return CloneSystemStatus(cachedFullStatus);
				}

				Cache.Remove(cacheKey);
			}

			// Check 1: when a shell site exists, we must be running in its context
			const string shellSiteName = "shell";
			// With no site named shell the check passes anywhere; if one exists, the current site
			// name must match it case-insensitively, so "Shell" also passes.
			var shellSiteExists = AmbientSites.GetByName(shellSiteName) != null;
			var isInShellSiteContext = string.Equals(currentSite?.Name, shellSiteName, StringComparison.OrdinalIgnoreCase);
			var shellSiteResolved = !shellSiteExists || isInShellSiteContext;

			// Modules, database details and settings-backend details are read fresh on each
			// uncached build; messages are appended below in check order.
			var status = new SystemStatus
			{
				InstalledModules = ModuleRegistry.GetInstalledModules(),
				Messages = new List<StatusMessage>(),
				SettingsExist = settingsExist,
				SetupComplete = setupComplete,
				SetupState = setupState.Kind,
				SetupDiagnosticCode = setupState.DiagnosticCode,
				SetupRemediation = setupState.Remediation,
				CurrentSiteName = currentSite?.Name,
				ShellSiteResolved = shellSiteResolved,
				IxrovikDatabase = BuildIxrovikDatabaseStatus(),
				SettingsBackend = BuildSettingsBackendStatus()
			};

			// The remediation text, or a generic fallback when it is null, becomes an error under
			// the setup diagnostic code.
			if (setupState.DiagnosticCode != null)
			{
				status.Messages.Add(new StatusMessage
				{
					Code = setupState.DiagnosticCode,
					Severity = "error",
					Message = setupState.Remediation ?? "The Ixrovik settings store is unavailable."
				});
			}

			if (!shellSiteResolved)
			{
				status.Messages.Add(new StatusMessage
				{
					Severity = "error",
					Message = "Ixrovik should run in the shell site context, but the current site is '" + (currentSite?.Name ?? "(null)") + "'."
				});
			}

			// Check 2: DB verification (existence + schema)
			// Use a global static cache to avoid I/O on every request, with optional force refresh from callers.
			var dbResult = SystemStatusDbSchemaCache.GetOrCompute(
				forceRefresh,
				() => BuildDbSchemaStatus(
					editOperationSqlStore,
					userBrowseHistoryStore,
					userPreferencesStore,
					userAvatarStore,
					userDirectoryStore,
					agentMemoryStore,
					migrationService));

			// Blank entries are dropped. DB errors become uncoded errors, and every warning is
			// tagged as a checksum mismatch because BuildDbSchemaStatus only produces warnings for
			// that case.
			foreach (var errorMessage in dbResult.ErrorMessages.Where(x => !string.IsNullOrWhiteSpace(x)))
			{
				status.Messages.Add(new StatusMessage { Severity = "error", Message = errorMessage });
			}

			foreach (var warningMessage in dbResult.WarningMessages.Where(x => !string.IsNullOrWhiteSpace(x)))
			{
				status.Messages.Add(new StatusMessage
				{
					Code = MigrationChecksumMismatchCode,
					Severity = "warning",
					Message = warningMessage
				});
			}

			// Check 3: Search index population check
			if (embeddingIndexManager != null)
			{
				// Any exception from the settings read or the index status call is logged and only
				// the search checks are skipped.
				try
				{
					var searchConfigured = IsSearchConfigured(searchSettingsStore);

					// With no embeddings model configured the index is not queried at all.
					if (searchConfigured)
					{
						// Check index status with timeout to prevent blocking
						var indexStatusTask = embeddingIndexManager.GetIndexStatusAsync();
						// WhenAny returns whichever finishes first. On timeout the status task is
						// left running, its result is ignored and no search warning is added, so
						// this check adds at most about eight seconds.
						var timeoutTask = Task.Delay(8000); // 8 second timeout
						var completedTask = await Task.WhenAny(indexStatusTask, timeoutTask).ConfigureAwait(false);
						
						if (completedTask == indexStatusTask)
						{
							// Task completed within timeout
							var indexStatus = await indexStatusTask.ConfigureAwait(false);
							if (indexStatus != null)
							{
								var itemCount = indexStatus.NumberOfIndexedItems;
								// Below 3000 items a warning is added: 0 gets the empty-index
								// wording, and e.g. 1200 gets "has only 1200 indexed items"; 3000
								// or more adds nothing.
								if (itemCount < 3000)
								{
									var warningMessage = itemCount == 0
										? "Search index is configured but empty. " +
										  "Please rebuild the index to enable search functionality."
										: $"Search index is configured but has only {itemCount} indexed items. " +
										  "Consider rebuilding the index to improve search performance.";

									status.Messages.Add(new StatusMessage
									{
										Code = SearchIndexLowItemsCode,
										Severity = "warning",
										Message = warningMessage
									});
								}

								// Pending items are reported only when no rebuild is running; a
								// queue being worked through by a rebuild raises nothing.
								if (indexStatus.PendingCount > 0 && !indexStatus.Rebuilding)
								{
									status.Messages.Add(new StatusMessage
									{
										Code = SearchIndexQueueStalledCode,
										Severity = "warning",
										Message = $"There are {indexStatus.PendingCount} items in the embedding rebuild queue, but the rebuild job is not running. " +
											"Please start the embeddings building on the index status page."
									});
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					TraceLogResolver.Resolve().Warn("Failed to check search index status: " + ex.Message, ex);
					// Don't fail the entire status check if indexing check fails
				}
			}

			// Check 4: License expiry
			if (licenseValidation != null &&
			    licenseValidation.Status != "disabled" &&
			    licenseValidation.IsValid &&
			    licenseValidation.DaysRemaining.HasValue &&
			    licenseValidation.DaysRemaining.Value <= 7 &&
			    licenseValidation.ExpiresAt.HasValue)
			{
				// Reached only for a valid, non-disabled license with a day count and an expiry
				// date and at most 7 days left. E.g. 3 days gives "3 days remaining", 1 gives "1
				// day", and 0 or a negative count switches to the expired wording.
				var daysRemaining = licenseValidation.DaysRemaining.Value;
				var expiresAt = licenseValidation.ExpiresAt.Value;
				
				string warningMessage;
				if (daysRemaining > 0)
				{
					warningMessage = $"License is expiring on {expiresAt:yyyy-MM-dd} ({daysRemaining} day{(daysRemaining == 1 ? "" : "s")} remaining). " +
					                 "Consider renewing in Settings → About → Edit license.";
				}
				else
				{
					warningMessage = $"License expired on {expiresAt:yyyy-MM-dd}. " +
					                 "Please renew in Settings → About → Edit license.";
				}
				
				status.Messages.Add(new StatusMessage
				{
					Code = LicenseExpiringCode,
					Severity = "warning",
					Message = warningMessage
				});
			}

			// Runs last and may add one pricing warning, either freshly computed or taken from its
			// own cache entry.
			AddMissingModelPricingWarnings(status, aiModelStore, forceRefresh);

			// Storing a clone means later changes the caller makes to the returned object cannot
			// reach the cache.
			Cache.Set(cacheKey, CloneSystemStatus(status), new CacheItemPolicy
			{
				AbsoluteExpiration = DateTimeOffset.UtcNow.Add(FullStatusCacheDuration)
			});

			return status;
		}

		/// <summary>
		/// Falls back to ServiceLocator when no provider is passed. A missing provider, a null
		/// result from Get, or any exception becomes a StoreUnavailable state built with the code
		/// settings-store-unavailable.
		/// </summary>
		private static SetupState ResolveSetupState(ISetupStateProvider provider)
		{
			try
			{
				provider ??= ServiceLocator.ServiceProvider.GetService(typeof(ISetupStateProvider)) as ISetupStateProvider;
				return provider?.Get() ?? new SetupState.StoreUnavailable(
					"settings-store-unavailable",
					"ISetupStateProvider is not registered.");
			}
			catch (Exception ex)
			{
				return new SetupState.StoreUnavailable("settings-store-unavailable", ex.Message);
			}
		}

		/// <summary>
		/// True when the search settings have an embeddings model configured.
		/// Safe to call when services are unavailable; returns false on failure.
		/// </summary>
		internal static bool IsSearchConfigured(ISearchSettingsStore searchSettingsStore)
		{
			try
			{
				searchSettingsStore ??= ServiceLocator.ServiceProvider.GetService(typeof(ISearchSettingsStore)) as ISearchSettingsStore;
				var searchSettings = searchSettingsStore?.Get();

				// Configured means only that EmbeddingsModelId is non-null; a missing store or
				// null settings both give false.
				return searchSettings?.EmbeddingsModelId != null;
			}
			catch (Exception ex)
			{
				// ISearchSettingsStore failed — skip search indexing check rather than surfacing a setup error
				TraceLogResolver.Resolve().Warn("Failed to read search settings for the status check: " + ex.Message, ex);
				return false;
			}
		}

		/// <summary>
		/// The pricing result is cached under one fixed key shared by all sites and languages, so
		/// every report sees the same warning until it expires.
		/// </summary>
		private static void AddMissingModelPricingWarnings(SystemStatus status, IAiModelStore aiModelStore, bool forceRefresh)
		{
			if (status == null)
			{
				return;
			}

			try
			{
				// With no model store nothing is cached, so the lookup is tried again on the next
				// call.
				aiModelStore ??= ServiceLocator.ServiceProvider.GetService(typeof(IAiModelStore)) as IAiModelStore;
				if (aiModelStore == null)
				{
					return;
				}

				var warningCacheKey = $"{ModelPricingWarningCacheKeyPrefix}typed";

				if (forceRefresh)
				{
					Cache.Remove(warningCacheKey);
				}

				var cachedWarning = Cache.Get(warningCacheKey);
				// Any non-null entry counts as a hit. A StatusMessage is cloned into the report,
				// while the empty-string marker written when no models were missing adds nothing.
				if (cachedWarning != null)
				{
					if (cachedWarning is StatusMessage cachedMessage)
					{
						status.Messages.Add(CloneStatusMessage(cachedMessage));
					}
					return;
				}

				// Elements are later joined into the message by their string form.
				var missingModels = AiModelPricingCheck.ModelsMissingPricing(aiModelStore.GetAll());
				
				if (missingModels.Count == 0)
				{
					CacheModelPricingWarning(warningCacheKey, null);
					return;
				}

				// At most five are named; e.g. 8 missing models list the first five followed by ",
				// and 3 more", while the count at the start still says 8.
				const int maxModelsToList = 5;
				var modelsToList = missingModels.Take(maxModelsToList).ToList();
				var remainingCount = missingModels.Count - modelsToList.Count;

				var modelList = string.Join(", ", modelsToList);
				if (remainingCount > 0)
				{
					modelList += $", and {remainingCount} more";
				}

				var warningMessage = new StatusMessage
				{
					Code = ModelsMissingPricingCode,
					Severity = "warning",
					Message = $"{missingModels.Count} installed model(s) are missing pricing. " +
					          $"Chat models require both Input and Output Cost Per Million Tokens. " +
					          $"Embeddings models require Input Cost Per Million Tokens only (0 is allowed). " +
					          $"Image models require at least one image token pricing field. " +
					          $"Affected models: {modelList}."
				};

				// The cache and the report each get their own clone, so neither can alter the
				// other's message.
				CacheModelPricingWarning(warningCacheKey, warningMessage);
				status.Messages.Add(CloneStatusMessage(warningMessage));
			}
			catch (Exception ex)
			{
				// Don't fail the status check if model pricing check fails
				TraceLogResolver.Resolve().Warn("Failed to check model pricing configuration: " + ex.Message, ex);
			}
		}

		private static string GetFullStatusCacheKey(string siteName, string languageName)
		{
			// Null parts become empty, e.g. site shell with language de gives
			// Ixrovik.SystemStatus.Full:shell:de, and no site gives Ixrovik.SystemStatus.Full::de.
			return FullStatusCacheKeyPrefix + (siteName ?? string.Empty) + ":" + (languageName ?? string.Empty);
		}

		private static void CacheModelPricingWarning(string cacheKey, StatusMessage warning)
		{
			// MemoryCache rejects null values, so an empty string marks "no warning" and still
			// counts as a cache hit.
			var cacheValue = warning != null ? (object)CloneStatusMessage(warning) : string.Empty;
			Cache.Set(cacheKey, cacheValue, new CacheItemPolicy
			{
				AbsoluteExpiration = DateTimeOffset.UtcNow.Add(ModelPricingWarningCacheDuration)
			});
		}

		private static StatusMessage CloneStatusMessage(StatusMessage message)
		{
			if (message == null)
			{
				return null;
			}

			return new StatusMessage
			{
				Code = message.Code,
				Severity = message.Severity,
				Message = message.Message
			};
		}

		/// <summary>
		/// Messages and nested status objects are deep-copied, but InstalledModules is re-read from
		/// ModuleRegistry, so a clone reflects the modules installed at clone time.
		/// </summary>
		private static SystemStatus CloneSystemStatus(SystemStatus status)
		{
			if (status == null)
			{
				return null;
			}

			return new SystemStatus
			{
				InstalledModules = ModuleRegistry.GetInstalledModules(),
				Messages = status.Messages == null
					? new List<StatusMessage>()
					: status.Messages.Select(CloneStatusMessage).ToList(),
				SettingsExist = status.SettingsExist,
				SetupComplete = status.SetupComplete,
				SetupState = status.SetupState,
				SetupDiagnosticCode = status.SetupDiagnosticCode,
				SetupRemediation = status.SetupRemediation,
				CurrentSiteName = status.CurrentSiteName,
				ShellSiteResolved = status.ShellSiteResolved,
				IxrovikDatabase = CloneIxrovikDatabaseStatus(status.IxrovikDatabase),
				SettingsBackend = CloneSettingsBackendStatus(status.SettingsBackend)
			};
		}

		/// <summary>
		/// Returns null when no ISettingsBackendState is registered; Kind, Phase, Floor and Marker
		/// are rendered with ToString and then Camel.
		/// </summary>
		private static SettingsBackendStatus BuildSettingsBackendStatus()
		{
			var state = ServiceLocator.ServiceProvider.GetService(typeof(ISettingsBackendState)) as ISettingsBackendState;
			if (state == null)
			{
				return null;
			}

			return new SettingsBackendStatus
			{
				Kind = Camel(state.Kind.ToString()),
				Phase = Camel(state.Phase.ToString()),
				Epoch = state.Epoch,
				Fenced = state.Fenced,
				Ambiguous = state.Ambiguous,
				Floor = Camel(state.Floor.ToString()),
				Marker = Camel(state.Marker.ToString()),
				Reason = state.Reason,
				FenceProtocol = state.FenceProtocol,
				CutoverReady = state.CutoverReady,
				DefaultsChecksum = state.DefaultsChecksum,
				GuardArmed = state.GuardArmed
			};
		}

		private static SettingsBackendStatus CloneSettingsBackendStatus(SettingsBackendStatus status)
		{
			if (status == null)
			{
				return null;
			}

			return new SettingsBackendStatus
			{
				Kind = status.Kind,
				Phase = status.Phase,
				Epoch = status.Epoch,
				Fenced = status.Fenced,
				Ambiguous = status.Ambiguous,
				Floor = status.Floor,
				Marker = status.Marker,
				Reason = status.Reason,
				FenceProtocol = status.FenceProtocol,
				CutoverReady = status.CutoverReady,
				DefaultsChecksum = status.DefaultsChecksum,
				GuardArmed = status.GuardArmed
			};
		}

		private static string Camel(string value)
		{
			// Lower-cases only the first character, e.g. "SqlServer" becomes "sqlServer"; null and
			// empty pass through unchanged.
			return string.IsNullOrEmpty(value) ? value : char.ToLowerInvariant(value[0]) + value.Substring(1);
		}

		/// <summary>
		/// A failure resolving connection info gives null details. A blank connection string gives
		/// only the name, and a parse failure keeps the name but leaves database and server null.
		/// </summary>
		private static IxrovikDatabaseStatus BuildIxrovikDatabaseStatus()
		{
			IxrovikConnectionStringInfo connectionInfo;
			try
			{
				connectionInfo = IxrovikConnectionStringResolver.GetConnectionStringInfo();
			}
			catch (Exception ex)
			{
				TraceLogResolver.Resolve().Warn("Failed to resolve Ixrovik database connection details: " + ex.Message, ex);
				return null;
			}

			var status = new IxrovikDatabaseStatus
			{
				ConnectionStringName = connectionInfo?.ConnectionStringName
			};

			if (string.IsNullOrWhiteSpace(connectionInfo?.ConnectionString))
			{
				return status;
			}

			try
			{
				var builder = new SqlConnectionStringBuilder(connectionInfo.ConnectionString);
				status.DatabaseName = GetDatabaseDisplayName(builder);
				status.ServerName = builder.DataSource;
			}
			catch (Exception ex)
			{
				TraceLogResolver.Resolve().Warn("Failed to parse Ixrovik database connection details: " + ex.Message, ex);
			}

			return status;
		}

		/// <summary>
		/// Prefers Initial Catalog. Otherwise the AttachDBFilename file name without its extension
		/// is used, e.g. a path ending in Main.mdf gives Main, falling back to the raw value when
		/// that is blank or Path throws.
		/// </summary>
		private static string GetDatabaseDisplayName(SqlConnectionStringBuilder builder)
		{
			if (builder == null)
			{
				return null;
			}

			if (!string.IsNullOrWhiteSpace(builder.InitialCatalog))
			{
				return builder.InitialCatalog;
			}

			if (string.IsNullOrWhiteSpace(builder.AttachDBFilename))
			{
				return null;
			}

			try
			{
				var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(builder.AttachDBFilename);
				return string.IsNullOrWhiteSpace(fileNameWithoutExtension) ? builder.AttachDBFilename : fileNameWithoutExtension;
			}
			catch
			{
				return builder.AttachDBFilename;
			}
		}

		private static IxrovikDatabaseStatus CloneIxrovikDatabaseStatus(IxrovikDatabaseStatus status)
		{
			if (status == null)
			{
				return null;
			}

			return new IxrovikDatabaseStatus
			{
				ConnectionStringName = status.ConnectionStringName,
				DatabaseName = status.DatabaseName,
				ServerName = status.ServerName
			};
		}

		/// <summary>
		/// Public entry to the same schema builder and SystemStatusDbSchemaCache that BuildAsync
		/// uses.
		/// </summary>
		public static DbSchemaStatusResult GetDbSchemaStatus(
			EditOperationSqlStore editOperationSqlStore,
			UserBrowseHistoryStore userBrowseHistoryStore,
			UserPreferencesStore userPreferencesStore,
			UserAvatarStore userAvatarStore,
			UserDirectoryStore userDirectoryStore,
			AgentMemoryStore agentMemoryStore,
			IDatabaseMigrationService migrationService,
			bool forceRefresh)
		{
			return SystemStatusDbSchemaCache.GetOrCompute(
				forceRefresh,
				() => BuildDbSchemaStatus(
					editOperationSqlStore,
					userBrowseHistoryStore,
					userPreferencesStore,
					userAvatarStore,
					userDirectoryStore,
					agentMemoryStore,
					migrationService));
		}

		private static DbSchemaStatusResult BuildDbSchemaStatus(
			EditOperationSqlStore editOperationSqlStore,
			UserBrowseHistoryStore userBrowseHistoryStore,
			UserPreferencesStore userPreferencesStore,
			UserAvatarStore userAvatarStore,
			UserDirectoryStore userDirectoryStore,
			AgentMemoryStore agentMemoryStore,
			IDatabaseMigrationService migrationService)
		{
			// Migration problems are added first; missing-table messages follow only when the
			// migrations were verified and are fully applied.
			var result = new DbSchemaStatusResult();

			var connectionString = IxrovikConnectionStringResolver.GetConnectionString();
			if (string.IsNullOrWhiteSpace(connectionString))
			{
				// When no connection string is configured, the rest of DB checks are skipped.
				return result;
			}

			var hasPendingMigrations = false;
			var migrationCheckSucceeded = true;

			try
			{
				// A null migration service or a null status adds nothing and leaves the table
				// checks enabled.
				var migrationStatus = migrationService?.GetMigrationStatus();
				if (migrationStatus != null)
				{
					if (migrationStatus.ErrorMessage != null)
					{
						result.ErrorMessages.Add("Failed to verify DB migrations: " + migrationStatus.ErrorMessage);
						migrationCheckSucceeded = false;
					}
					else if (migrationStatus.HasPendingMigrations)
					{
						// Pending migrations are real to-do's; checksum drift on *applied* rows is a review item.
						hasPendingMigrations = true;
						result.ErrorMessages.Add("Pending DB migrations: " + string.Join(", ", migrationStatus.PendingMigrations));
					}

					// Checksum drift gets one warning even when pending migrations or a migration
					// error were found. Names lose the Ixrovik.Migrations. prefix, and blank names
					// are dropped.
					if (migrationStatus.ChecksumMismatches != null && migrationStatus.ChecksumMismatches.Count > 0)
					{
						var names = migrationStatus.ChecksumMismatches
							.Select(x => x.Name?.Replace("Ixrovik.Migrations.", string.Empty))
							.Where(x => !string.IsNullOrWhiteSpace(x));
						result.WarningMessages.Add(
							"Migration journal checksum mismatch: " + string.Join(", ", names) +
							" were recorded with different content than this build ships. Review them under Settings > Status > Migration journal and re-run or accept each one.");
					}
				}
			}
			catch (Exception ex)
			{
				result.ErrorMessages.Add("Failed to verify DB migrations: " + ex.Message);
				migrationCheckSucceeded = false;
			}

			// - If pending migrations exist, do not run other schema checks.
			// - If the migration check failed, do not add further "missing tables" errors.
			var shouldCheckTables = !hasPendingMigrations && migrationCheckSucceeded;

			if (!shouldCheckTables)
			{
				return result;
			}

			// These rely on the store/service implementations.
			if (editOperationSqlStore != null)
			{
				// Each store is checked on its own; a null store is skipped, and one that throws
				// adds a single error such as "Failed to verify edit operations DB schema: ...".
				AddMissingTableErrors(result, "edit operations", editOperationSqlStore.GetMissingTables);
			}

			if (userBrowseHistoryStore != null)
			{
				AddMissingTableErrors(result, "browse history", userBrowseHistoryStore.GetMissingTables);
			}

			if (userPreferencesStore != null)
			{
				AddMissingTableErrors(result, "user preferences", userPreferencesStore.GetMissingTables);
			}

			if (userAvatarStore != null)
			{
				AddMissingTableErrors(result, "user avatars", userAvatarStore.GetMissingTables);
			}

			if (userDirectoryStore != null)
			{
				AddMissingTableErrors(result, "user directory", userDirectoryStore.GetMissingTables);
			}

			if (agentMemoryStore != null)
			{
				AddMissingTableErrors(result, "agent memory", agentMemoryStore.GetMissingTables);
			}

			return result;
		}

		private static void AddMissingTableErrors(
			DbSchemaStatusResult result,
			string areaName,
			Func<System.Collections.Generic.List<string>> getMissingTables)
		{
			try
			{
				// Strings returned by the store are added to the errors unchanged.
				var missingTables = getMissingTables();
				result.ErrorMessages.AddRange(missingTables);
			}
			catch (Exception ex)
			{
				result.ErrorMessages.Add($"Failed to verify {areaName} DB schema: {ex.Message}");
			}
		}
	}
}
