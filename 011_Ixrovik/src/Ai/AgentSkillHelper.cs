/*
 * Builds, caches and filters the catalog of agent skill definitions, and works out which skills a
 * given agent profile may use, preload or show. GetSkills reads the skill store through
 * ServiceLocator and projects each config into an AgentSkillDefinition. It caches the sorted list
 * in the process-wide MemoryCache for 30 seconds, keyed by database, ambient language, user and
 * disabled mode; InvalidateSkillCatalog drops all such entries at once. The profile methods filter
 * that cached catalog by skill ids that come from the profile and, for one fixed profile id, from
 * template builder settings. A missing service yields empty results rather than an exception.
 * Skill ids selected in loosely typed context data are parsed recursively from JSON tokens,
 * strings or sequences.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using Ixrovik.DependencyInjection;
using Ixrovik.Globalization;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Security;
using Ixrovik.Settings;

namespace Ixrovik.Ai
{
	public static class AgentSkillHelper
	{
		/// <summary>
		/// Every catalog cache key starts with this prefix, so InvalidateCacheByPrefix can find all
		/// catalogs without knowing which databases, languages or users were cached.
		/// </summary>
		private const string SkillCatalogCacheKeyPrefix = "Ixrovik.AgentSkillCatalog:";
		/// <summary>
		/// Only the profile with this id gets extra skill ids merged in from template builder
		/// settings by AppendTemplateBuilderSettingsSkillIds.
		/// </summary>
		private static readonly Guid TemplateBuilderAgentProfileId = Guid.Parse("6f7a5e6e-0b6d-4f2d-bcc0-8b8bc3ef5374");
		/// <summary>
		/// The default MemoryCache is shared by the whole process, so the prefix is what keeps
		/// these keys apart from other entries.
		/// </summary>
		private static readonly MemoryCache Cache = MemoryCache.Default;
		private static readonly TimeSpan SkillCatalogCacheDuration = TimeSpan.FromSeconds(30);

		public static void InvalidateSkillCatalog()
		{
			InvalidateCacheByPrefix(SkillCatalogCacheKeyPrefix);
		}

		private static void InvalidateCacheByPrefix(string prefix)
		{
			// The keys are copied into a list before any removal, so the cache is not changed
			// while it is still being enumerated. Matching is ordinal and case-sensitive.
			foreach (var key in Cache.Where(kvp => kvp.Key != null && kvp.Key.StartsWith(prefix, StringComparison.Ordinal))
				.Select(kvp => kvp.Key)
				.ToList())
			{
				Cache.Remove(key);
			}
		}

		/// <summary>
		/// Callers receive the cached list instance itself and must not modify it, because later
		/// calls within the 30-second window return the same object. A null or whitespace database
		/// name means "master".
		/// </summary>
		public static List<AgentSkillDefinition> GetSkills(string databaseName, bool includeDisabled)
		{
			var cacheKey = GetSkillCatalogCacheKey(string.IsNullOrWhiteSpace(databaseName) ? "master" : databaseName, includeDisabled);
			if (Cache.Get(cacheKey) is List<AgentSkillDefinition> cached)
			{
				return cached;
			}

			// When no skill store is registered, an empty list is returned and nothing is cached,
			// so the next call tries the store again.
			var skillStore = ServiceLocator.ServiceProvider?.GetService(typeof(IAgentSkillStore)) as IAgentSkillStore;
			if (skillStore == null)
			{
				return new List<AgentSkillDefinition>();
			}

			// Each config must have an Id, because Id.Value throws on a null one. The result is
			// sorted by name without regard to case, so lists filtered from it by the profile
			// methods keep that order.
			var skills = skillStore.GetAll(includeDisabled)
				.Select(config => new AgentSkillDefinition
				{
					Id = config.Id.Value,
					Name = config.Key,
					Disabled = config.Disabled,
					Description = config.Description,
					Instructions = config.Instructions,
					AllowedAgentProfileIds = config.AllowedAgentProfileIds.ToList(),
					AdditionalAllowedTools = ResolveToolNames(config.AdditionalAllowedToolIds),
					ContentAllowances = AgentAllowanceParser.ParseContentAllowances(config.ContentAllowancesRaw),
					FilesystemAllowances = AgentAllowanceParser.ParseFilesystemAllowances(config.FilesystemAllowancesRaw),
					Providers = ParseList(config.ProvidersRaw),
					RequiredCapabilities = ParseList(config.RequiredCapabilitiesRaw)
				})
				.OrderBy(x => x.Name, StringComparer.InvariantCultureIgnoreCase)
				.ToList();

			// The expiry is absolute, so an entry lives 30 seconds from the moment it was stored
			// however often it is read.
			Cache.Set(cacheKey, skills, new CacheItemPolicy
			{
				AbsoluteExpiration = DateTimeOffset.UtcNow.Add(SkillCatalogCacheDuration)
			});

			return skills;
		}

		/// <summary>
		/// Splits on newlines, carriage returns, commas and pipes, trims each token and removes
		/// case-insensitive duplicates, keeping the first spelling. Example: "a, B|\nb,,c" splits
		/// into "a", " B", "b", "c", trims to "a", "B", "b", "c" and dedupes to "a", "B", "c".
		/// </summary>
		internal static List<string> ParseList(string raw)
		{
			var tokens = (raw ?? string.Empty).Split(new[] { '\n', '\r', ',', '|' }, StringSplitOptions.RemoveEmptyEntries);
			return tokens
				.Select(entry => entry.Trim())
				.Where(entry => entry.Length > 0)
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToList();
		}

		/// <summary>
		/// Empty and repeated ids are dropped first. When no ids remain or no tool store is
		/// registered, the result is an empty list. Otherwise the ids are expanded against every
		/// tool from the store, blank function names are skipped, and the names are deduped and
		/// sorted without regard to case.
		/// </summary>
		private static List<string> ResolveToolNames(IEnumerable<Guid> toolIds)
		{
			var ids = (toolIds ?? Enumerable.Empty<Guid>())
				.Where(id => id != Guid.Empty)
				.Distinct()
				.ToList();
			if (!ids.Any())
			{
				return new List<string>();
			}

			var toolStore = ServiceLocator.ServiceProvider?.GetService(typeof(IAgentToolStore)) as IAgentToolStore;
			if (toolStore == null)
			{
				return new List<string>();
			}

			return AgentToolMerge.ExpandTargets(toolStore.GetAll(), ids)
				.Select(tool => tool.FunctionName)
				.Where(name => !string.IsNullOrWhiteSpace(name))
				.Distinct(StringComparer.InvariantCultureIgnoreCase)
				.OrderBy(name => name, StringComparer.InvariantCultureIgnoreCase)
				.ToList();
		}

		/// <summary>
		/// Returns null for a blank name or when no skill matches. The lookup is case-insensitive
		/// against the cached catalog for that database.
		/// </summary>
		public static AgentSkillDefinition GetSkillByName(string databaseName, string skillName, bool includeDisabled = false)
		{
			if (string.IsNullOrWhiteSpace(skillName))
			{
				return null;
			}

			return GetSkills(databaseName, includeDisabled)
				.FirstOrDefault(skill => skill.Name.Equals(skillName, StringComparison.InvariantCultureIgnoreCase));
		}

		private static string GetSkillCatalogCacheKey(string database, bool includeDisabled)
		{
			var normalizedDatabase = string.IsNullOrWhiteSpace(database) ? "master" : database;
			var language = (AmbientLanguage.Current ?? string.Empty).Trim().ToLowerInvariant();
			var user = (ContentSubjects.DescribeAmbient()?.UserName ?? string.Empty).Trim().ToLowerInvariant();
			var disabledMode = includeDisabled ? "all" : "enabled";
			// The key holds database, ambient language and user name, each trimmed and
			// lower-cased, plus the enabled/all mode, so one user's catalog is never served to
			// another user or language. Example: database "web", language "en", user "Admin" with
			// includeDisabled false gives "Ixrovik.AgentSkillCatalog:web:en:admin:enabled".
			return $"{SkillCatalogCacheKeyPrefix}{normalizedDatabase}:{language}:{user}:{disabledMode}";
		}

		/// <summary>
		/// Collects root ids from two sources. The first is top-level folders in the
		/// "agent-settings-folders" area owned by "agent-skills"; the second is store items at the
		/// paths of every registered AgentSkillItemRoots. Only SettingsStoreUnavailableException is
		/// swallowed; any other failure from the repository propagates. Duplicates are removed,
		/// keeping first-seen order.
		/// </summary>
		public static List<Guid> GetSkillRootIds(string storeName)
		{
			var roots = new List<Guid>();

			// Authored storage (agent-settings-folders).
			var repo = ServiceLocator.ServiceProvider?.GetService(typeof(IAgentSettingsRepository)) as IAgentSettingsRepository;
			if (repo != null)
			{
				try
				{
					roots.AddRange(repo.GetArea<SettingsFolderConfig>("agent-settings-folders")
						.Where(state => state.Effective.OwnerArea == "agent-skills" && !state.Effective.ParentId.HasValue)
						.Select(state => state.Id));
				}
				catch (SettingsStoreUnavailableException)
				{
					// Enumerate nothing on an unreadable store.
				}
			}

			var itemRootRegistrations = ServiceLocator.ServiceProvider?.GetService(typeof(IEnumerable<AgentSkillItemRoots>)) as IEnumerable<AgentSkillItemRoots>
				?? Enumerable.Empty<AgentSkillItemRoots>();
			var itemRootPaths = itemRootRegistrations.SelectMany(roots => roots.Paths).ToList();
			if (itemRootPaths.Count > 0)
			{
				// The store name serves as the database name, so a blank value resolves to
				// "master" inside GetItemIdsByPath.
				roots.AddRange(GetItemIdsByPath(storeName, itemRootPaths));
			}

			return roots.Distinct().ToList();
		}

		/// <summary>
		/// The result holds just the one template id whatever database name is passed.
		/// </summary>
		public static List<Guid> GetSelectableSkillTemplateIds(string databaseName)
		{
			return new List<Guid>
			{
				Ids.AgentSkillTemplateId
			};
		}

		public static Dictionary<Guid, string> GetAllowedProfileNameLookup(IEnumerable<Guid> profileIds)
		{
			return GetAllowedProfileNameLookup(profileIds, AiHelper.GetAgentProfiles());
		}

		/// <summary>
		/// Ids with no matching profile are left out of the dictionary. When several profiles share
		/// an id, the first one's name wins, and a null name falls back to the id's string form.
		/// </summary>
		public static Dictionary<Guid, string> GetAllowedProfileNameLookup(IEnumerable<Guid> profileIds, IEnumerable<AgentProfile> availableProfiles)
		{
			var ids = (profileIds ?? Enumerable.Empty<Guid>())
				.Where(id => id != Guid.Empty)
				.Distinct()
				.ToList();
			if (!ids.Any())
			{
				return new Dictionary<Guid, string>();
			}

			return (availableProfiles ?? Enumerable.Empty<AgentProfile>())
				.Where(p => ids.Contains(p.Id))
				.GroupBy(p => p.Id)
				.ToDictionary(g => g.Key, g => g.First().Name ?? g.Key.ToString());
		}

		/// <summary>
		/// Reads the "skillIds" entry of the context data's additional data and accepts any shape
		/// ParseSkillIds understands. A missing or null entry yields an empty list, and duplicates
		/// are removed in first-seen order.
		/// </summary>
		public static List<Guid> GetSelectedSkillIds(AgentContextData contextData)
		{
			if (contextData?.AdditionalData == null)
			{
				return new List<Guid>();
			}

			if (!contextData.AdditionalData.TryGetValue("skillIds", out var raw) || raw == null)
			{
				return new List<Guid>();
			}

			var output = new List<Guid>();
			ParseSkillIds(raw, output);
			return output.Distinct().ToList();
		}

		public static List<Guid> GetMergedAllowedSkillIds(AgentProfile profile, bool includeDisabled = false)
		{
			return GetMergedAllowedSkillIds(profile, includeDisabled, null, null);
		}

		/// <summary>
		/// Callers may pass a catalog and settings they already hold; a null argument makes the
		/// merge step resolve them from the service provider instead. The HashSet keeps ids that
		/// come from both the profile and the settings only once.
		/// </summary>
		internal static List<Guid> GetMergedAllowedSkillIds(
			AgentProfile profile,
			bool includeDisabled,
			IReadOnlyList<AgentSkillConfig> skillCatalog,
			TemplateBuilderSettings templateBuilderSettings)
		{
			if (profile == null)
			{
				throw new ArgumentNullException(nameof(profile));
			}

			var skillIds = new HashSet<Guid>(skillCatalog == null
				? profile.GetAllowedSkillIds(includeDisabled)
				: profile.GetAllowedSkillIds(includeDisabled, skillCatalog));

			AppendTemplateBuilderSettingsSkillIds(
				profile,
				skillIds,
				settings => settings.SkillIds,
				includeDisabled,
				skillCatalog,
				templateBuilderSettings);

			return skillIds.ToList();
		}

		public static List<Guid> GetMergedPreloadSkillIds(AgentProfile profile, bool includeDisabled = false)
		{
			return GetMergedPreloadSkillIds(profile, includeDisabled, null, null);
		}

		internal static List<Guid> GetMergedPreloadSkillIds(
			AgentProfile profile,
			bool includeDisabled,
			IReadOnlyList<AgentSkillConfig> skillCatalog,
			TemplateBuilderSettings templateBuilderSettings)
		{
			if (profile == null)
			{
				throw new ArgumentNullException(nameof(profile));
			}

			// Preload skills arrive as objects and are reduced to their ids before the template
			// builder ids are merged in.
			var skillIds = new HashSet<Guid>((skillCatalog == null
					? profile.GetPreloadSkills(includeDisabled)
					: profile.GetPreloadSkills(includeDisabled, skillCatalog))
				.Select(x => x.Id));

			AppendTemplateBuilderSettingsSkillIds(
				profile,
				skillIds,
				settings => settings.PreloadSkillIds,
				includeDisabled,
				skillCatalog,
				templateBuilderSettings);

			return skillIds.ToList();
		}

		/// <summary>
		/// Ids that are merged but missing from the cached catalog are silently dropped. The result
		/// follows the catalog's name order, not the order of the ids.
		/// </summary>
		public static List<AgentSkillDefinition> GetPreloadSkillsForProfile(AgentProfile profile, bool includeDisabled = false)
		{
			if (profile == null)
			{
				throw new ArgumentNullException(nameof(profile));
			}

			var ids = GetMergedPreloadSkillIds(profile, includeDisabled);
			if (!ids.Any())
			{
				return new List<AgentSkillDefinition>();
			}

			return GetSkills(profile.DatabaseName, includeDisabled)
				.Where(skill => ids.Contains(skill.Id))
				.ToList();
		}

		/// <summary>
		/// This does nothing unless the profile has the fixed template builder id. If either the
		/// settings store or the skill store is needed but not registered, the method returns
		/// without adding anything. A configured id is added only if the catalog contains it, so
		/// ids in the settings that the catalog lacks are ignored.
		/// </summary>
		private static void AppendTemplateBuilderSettingsSkillIds(
			AgentProfile profile,
			HashSet<Guid> skillIds,
			Func<TemplateBuilderSettings, IEnumerable<Guid>> select,
			bool includeDisabled,
			IReadOnlyList<AgentSkillConfig> skillCatalog = null,
			TemplateBuilderSettings templateBuilderSettings = null)
		{
			if (profile == null || skillIds == null)
			{
				return;
			}

			if (profile.Id != TemplateBuilderAgentProfileId)
			{
				return;
			}

			if (templateBuilderSettings == null || skillCatalog == null)
			{
				var serviceProvider = ServiceLocator.ServiceProvider;
				if (templateBuilderSettings == null)
				{
					var store = serviceProvider?.GetService(typeof(ITemplateBuilderSettingsStore)) as ITemplateBuilderSettingsStore;
					if (store == null)
					{
						return;
					}

					templateBuilderSettings = store.Get();
				}

				if (skillCatalog == null)
				{
					var skillStore = serviceProvider?.GetService(typeof(IAgentSkillStore)) as IAgentSkillStore;
					if (skillStore == null)
					{
						return;
					}

					skillCatalog = skillStore.GetAll(includeDisabled);
				}
			}

			// The selector may return null; the empty Guid is removed so it can never match a
			// catalog entry.
			var configuredIds = new HashSet<Guid>((select(templateBuilderSettings) ?? Enumerable.Empty<Guid>())
				.Where(id => id != Guid.Empty));
			if (configuredIds.Count == 0)
			{
				return;
			}

			foreach (var config in skillCatalog)
			{
				if (configuredIds.Contains(config.Id.Value))
				{
					skillIds.Add(config.Id.Value);
				}
			}
		}

		/// <summary>
		/// A profile with no configured allowed skills gets an empty list here.
		/// FilterSkillIdsByProfile treats the same case as "no restriction" instead.
		/// </summary>
		public static List<AgentSkillDefinition> GetAllowedSkillsForProfile(AgentProfile profile, bool includeDisabled = false, IEnumerable<Guid> selectedSkillIds = null)
		{
			if (profile == null)
			{
				throw new ArgumentNullException(nameof(profile));
			}

			var allSkills = GetSkills(profile.DatabaseName, includeDisabled);
			if (!profile.HasConfiguredAllowedSkills())
			{
				return new List<AgentSkillDefinition>();
			}

			var allowedSkillIds = new HashSet<Guid>(GetMergedAllowedSkillIds(profile, includeDisabled));
			if (!allowedSkillIds.Any())
			{
				return new List<AgentSkillDefinition>();
			}

			return allSkills.Where(skill => allowedSkillIds.Contains(skill.Id)).ToList();
		}

		/// <summary>
		/// The same pattern as the allowed-skills lookup, but driven by the profile's visibility
		/// configuration and ids, with no template builder merge.
		/// </summary>
		public static List<AgentSkillDefinition> GetAvailableSkillsForProfileVisibility(AgentProfile profile, bool includeDisabled = false)
		{
			if (profile == null)
			{
				throw new ArgumentNullException(nameof(profile));
			}

			if (!profile.HasConfiguredAvailableSkillsForVisibility())
			{
				return new List<AgentSkillDefinition>();
			}

			var allSkills = GetSkills(profile.DatabaseName, includeDisabled);
			var availableIds = new HashSet<Guid>(profile.GetAvailableSkillIdsForVisibility(includeDisabled));
			if (!availableIds.Any())
			{
				return new List<AgentSkillDefinition>();
			}

			return allSkills.Where(skill => availableIds.Contains(skill.Id)).ToList();
		}

		public static List<Guid> GetEffectiveSkillIds(Models.Agent agent)
		{
			return AgentSkillResolver.NormalizeAssignedSkillIds(agent?.AssignedSkillIds);
		}

		/// <summary>
		/// Empty ids are ignored, and ids not in the catalog drop out. The output follows the
		/// catalog's name order rather than the input order.
		/// </summary>
		public static List<AgentSkillDefinition> GetSkillsByIds(AgentProfile profile, IEnumerable<Guid> skillIds, bool includeDisabled = false)
		{
			if (profile == null)
			{
				throw new ArgumentNullException(nameof(profile));
			}

			var idSet = new HashSet<Guid>((skillIds ?? Enumerable.Empty<Guid>())
				.Where(id => id != Guid.Empty));
			if (!idSet.Any())
			{
				return new List<AgentSkillDefinition>();
			}

			return GetSkills(profile.DatabaseName, includeDisabled)
				.Where(skill => idSet.Contains(skill.Id))
				.ToList();
		}

		/// <summary>
		/// A null profile, or one without configured allowed skills, passes every non-empty id
		/// through unchanged. A profile whose merged allowed set is empty lets none through.
		/// Example: given ids A and B and an allowed set {B, C}, the result is [B].
		/// </summary>
		public static List<Guid> FilterSkillIdsByProfile(AgentProfile profile, IEnumerable<Guid> skillIds, bool includeDisabled = false)
		{
			var normalizedSkillIds = (skillIds ?? Enumerable.Empty<Guid>())
				.Where(id => id != Guid.Empty)
				.Distinct()
				.ToList();
			if (!normalizedSkillIds.Any())
			{
				return new List<Guid>();
			}

			if (profile == null || !profile.HasConfiguredAllowedSkills())
			{
				return normalizedSkillIds;
			}

			var allowedSkillIds = new HashSet<Guid>(GetMergedAllowedSkillIds(profile, includeDisabled));
			if (!allowedSkillIds.Any())
			{
				return new List<Guid>();
			}

			return normalizedSkillIds
				.Where(id => allowedSkillIds.Contains(id))
				.ToList();
		}

		/// <summary>
		/// Selection from the context data is parsed first and then narrowed by the profile's
		/// allowed skills, with the same pass-through rule for unrestricted profiles.
		/// </summary>
		public static List<Guid> GetEffectiveSelectedSkillIds(AgentProfile profile, AgentContextData contextData, bool includeDisabled = false)
		{
			var selectedSkillIds = GetSelectedSkillIds(contextData);
			return FilterSkillIdsByProfile(profile, selectedSkillIds, includeDisabled);
		}

		/// <summary>
		/// Keys are the trimmed requested names, compared without regard to case. Each key maps to
		/// the first tool whose trimmed function name matches, and names with no match are simply
		/// absent. Example: a request for " Search " yields the key "Search" paired with the tool's
		/// trimmed function name.
		/// </summary>
		public static Dictionary<string, (string FunctionName, AgentToolConfig Tool)> GetToolsByName(IEnumerable<string> toolNames)
		{
			var requestedNames = new HashSet<string>((toolNames ?? Enumerable.Empty<string>())
				.Where(x => !string.IsNullOrWhiteSpace(x))
				.Select(x => x.Trim()), StringComparer.InvariantCultureIgnoreCase);
			var result = new Dictionary<string, (string FunctionName, AgentToolConfig Tool)>(StringComparer.InvariantCultureIgnoreCase);
			if (!requestedNames.Any())
			{
				return result;
			}

			var toolStore = ServiceLocator.ServiceProvider?.GetService(typeof(IAgentToolStore)) as IAgentToolStore;
			if (toolStore == null)
			{
				return result;
			}

			var allTools = toolStore.GetAll();
			foreach (var toolName in requestedNames)
			{
				var configured = allTools.FirstOrDefault(candidate =>
					!string.IsNullOrWhiteSpace(candidate.FunctionName)
					&& string.Equals(candidate.FunctionName.Trim(), toolName, StringComparison.InvariantCultureIgnoreCase));
				if (configured != null)
				{
					result[toolName] = (configured.FunctionName.Trim(), configured);
				}
			}

			return result;
		}

		/// <summary>
		/// Walks a loosely typed value recursively: arrays recurse per element, objects through
		/// their "id" or "Id" property, and JSON values through their underlying value. Strings are
		/// checked before the general IEnumerable case because a string is itself enumerable and
		/// would otherwise recurse character by character. Tokens that do not parse as a Guid are
		/// skipped without error.
		/// </summary>
		private static void ParseSkillIds(object rawValue, List<Guid> output)
		{
			if (rawValue == null)
			{
				return;
			}

			if (rawValue is Newtonsoft.Json.Linq.JArray array)
			{
				foreach (var token in array)
				{
					ParseSkillIds(token, output);
				}
				return;
			}

			if (rawValue is Newtonsoft.Json.Linq.JObject obj)
			{
				var idToken = obj["id"] ?? obj["Id"];
				if (idToken != null)
				{
					ParseSkillIds(idToken, output);
				}
				return;
			}

			if (rawValue is Newtonsoft.Json.Linq.JValue jvalue)
			{
				ParseSkillIds(jvalue.Value, output);
				return;
			}

			if (rawValue is string text)
			{
				// Commas, semicolons and spaces all separate ids, so "x,y z" gives the three
				// tokens "x", "y" and "z".
				foreach (var token in text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
				{
					if (TryParseGuid(token, out var parsedToken))
					{
						output.Add(parsedToken);
					}
				}
				return;
			}

			if (rawValue is System.Collections.IEnumerable enumerable)
			{
				foreach (var value in enumerable)
				{
					ParseSkillIds(value, output);
				}
				return;
			}

			// Any other value, such as a boxed Guid, is tried through its string form.
			if (TryParseGuid(rawValue.ToString(), out var parsed))
			{
				output.Add(parsed);
			}
		}

		private static bool TryParseGuid(string value, out Guid guid)
		{
			guid = Guid.Empty;
			if (string.IsNullOrWhiteSpace(value))
			{
				return false;
			}

			// Braces are trimmed separately, so a value with only a leading or only a trailing
			// brace still parses.
			return Guid.TryParse(value.Trim().TrimStart('{').TrimEnd('}'), out guid);
		}

		/// <summary>
		/// Returns an empty list when the named store does not exist. Blank paths and paths that do
		/// not resolve are skipped, and the resolved item ids are deduped.
		/// </summary>
		internal static List<Guid> GetItemIdsByPath(string databaseName, IEnumerable<string> paths)
		{
			var storeId = ContractBrowseTree.StoreIdNamed(string.IsNullOrWhiteSpace(databaseName) ? "master" : databaseName);
			if (storeId == null)
			{
				return new List<Guid>();
			}

			return (paths ?? Enumerable.Empty<string>())
				.Where(path => !string.IsNullOrWhiteSpace(path))
				.Select(path => ContractBrowseTree.ResolvePlace(storeId, path))
				.Where(reference => reference != null)
				.Select(reference => reference.ItemId)
				.Distinct()
				.ToList();
		}
	}
}
