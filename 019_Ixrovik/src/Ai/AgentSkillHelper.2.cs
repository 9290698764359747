/*
 * Builds and caches catalogs of agent skill items read from fixed content-tree roots, and answers
 * which skills a given agent profile may use, preload or show. GetSkills walks the skill roots,
 * keeps items by template name, read rights and the Disabled flag, maps each to an
 * AgentSkillDefinition, sorts them by name and stores the list in MemoryCache.Default for thirty
 * seconds per database, language, user and visibility. The profile-level methods resolve skill ids
 * from the profile, and for one profile id also from the Template Builder settings item, then
 * intersect them with that cached list. Selected skill ids arrive loosely typed through the
 * context data and are parsed recursively from JSON tokens, strings or sequences before being
 * checked against the profile's allowed set. Tools are looked up by item name through a separately
 * cached name-to-item-id map, and the items are re-read on every call.
 */
using Ixrovik.Models;
using Newtonsoft.Json.Linq;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Sitecore.Security;
using Sitecore.Security.Accounts;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;

namespace Ixrovik.Ai
{
    public static class AgentSkillHelper
    {
        private const string AgentSkillTemplateName = "Agent Skill";
        private const string TemplateBuilderSettingsPath = "/sitecore/system/Ixrovik/Settings/Template Builder";
        private const string TemplateBuilderSettingsSkillsFieldName = "Skills";
        private const string TemplateBuilderSettingsPreloadSkillsFieldName = "Preload Skills";
        private const string AllowedAgentProfilesFieldName = "Additional allowed agent profiles";
        private const string AdditionalAllowedToolsFieldName = "Additional Allowed Tools";
        private const string SitecoreAllowancesFieldName = "Sitecore Allowances";
        private const string FilesystemAllowancesFieldName = "Filesystem Allowances";
        private const string SkillCatalogCacheKeyPrefix = "Ixrovik.AgentSkillCatalog:";
        private const string ToolCatalogCacheKeyPrefix = "Ixrovik.AgentToolCatalog:";
        /// <summary>
        /// Only the profile with exactly this id gets the Template Builder settings skills merged
        /// into its allowed and preload sets; every other profile skips that step.
        /// </summary>
        private static readonly Guid TemplateBuilderAgentProfileId = Guid.Parse("6f7a5e6e-0b6d-4f2d-bcc0-8b8bc3ef5374");

        /// <summary>
        /// A skill item reachable from more than one root is kept once, because GetSkills keys its
        /// results by item id.
        /// </summary>
        private static readonly string[] SkillRootPaths =
        {
            "/sitecore/system/Ixrovik/Settings/Agent Skills",
            "/sitecore/system/Ixrovik/System/Agent Skills",
            "/sitecore/system/Ixrovik/System/System Agent Skills"
        };

        /// <summary>
        /// GetSelectableSkillTemplateIds returns the ids of these template items, whereas GetSkills
        /// matches skills by template name and never reads these paths.
        /// </summary>
        private static readonly string[] SelectableSkillTemplatePaths =
        {
            "/sitecore/templates/Ixrovik/Agents/Agent Skill"
        };

        /// <summary>
        /// Walked in this order by GetCachedToolCatalog, and CollectTools keeps the first item seen
        /// for a name, so a tool under an earlier root wins over a same-named tool under a later
        /// one.
        /// </summary>
        private static readonly string[] ToolRootPaths =
        {
            "/sitecore/system/Ixrovik/Settings/AI Tools",
            "/sitecore/system/Ixrovik/System/AI Tools",
            "/sitecore/system/Ixrovik/System/System Ai Tools"
        };

        /// <summary>
        /// Both catalogs are stored as live collections, so every caller within the expiry window
        /// receives the same list or dictionary instance; changing a returned skill list changes
        /// what later callers see.
        /// </summary>
        private static readonly MemoryCache Cache = MemoryCache.Default;
        /// <summary>
        /// Absolute rather than sliding expiry: edits such as toggling Disabled, renaming a skill
        /// or changing read rights reach callers at most 30 seconds later.
        /// </summary>
        private static readonly TimeSpan SkillCatalogCacheDuration = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan ToolCatalogCacheDuration = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Holds only the function name and item id, not the Item, so GetToolsByName re-reads the
        /// item in the requested language on each call.
        /// </summary>
        private sealed class CachedToolDefinition
        {
            public string FunctionName { get; set; }
            public ID ItemId { get; set; }
        }

        /// <summary>
        /// A null database falls back to master. If master cannot be resolved or none of the skill
        /// roots exist, an empty list is returned and nothing is cached, so the lookup is repeated
        /// on the next call.
        /// </summary>
        public static List<AgentSkillDefinition> GetSkills(Database database, bool includeDisabled)
        {
            var db = database ?? Database.GetDatabase("master");
            if (db == null)
            {
                return new List<AgentSkillDefinition>();
            }

            var cacheKey = GetSkillCatalogCacheKey(db, includeDisabled);
            // A hit returns the cached instance without rechecking read rights, which is sound
            // only because the user name is part of the key.
            if (Cache.Get(cacheKey) is List<AgentSkillDefinition> cachedSkillCatalog)
            {
                return cachedSkillCatalog;
            }

            var roots = SkillRootPaths
                .Select(p => db.GetItem(p))
                .Where(i => i != null)
                .ToList();

            if (!roots.Any())
            {
                return new List<AgentSkillDefinition>();
            }

            var byId = new Dictionary<Guid, AgentSkillDefinition>();

            foreach (var root in roots)
            {
                var currentUser = Sitecore.Context.User;
                // GetDescendants covers the whole subtree, so skills nested in folders at any
                // depth are found; the template name must match exactly, so items on templates
                // with another name are ignored.
                var skillItems = root.Axes.GetDescendants()
                    .Where(i => i.TemplateName == AgentSkillTemplateName);

                foreach (var skillItem in skillItems)
                {
                    if (skillItem == null)
                    {
                        continue;
                    }

                    // With no context user the read-rights check is skipped and every skill under
                    // the roots is kept.
                    if (currentUser != null && !skillItem.Security.CanRead(currentUser))
                    {
                        continue;
                    }

                    // Only the literal value "1" counts as disabled; an empty field or any other
                    // value means enabled.
                    var disabled = skillItem["Disabled"] == "1";
                    if (disabled && !includeDisabled)
                    {
                        continue;
                    }

                    // Assigning by key rather than calling Add means an item met twice overwrites
                    // its earlier entry instead of throwing.
                    byId[skillItem.ID.Guid] = new AgentSkillDefinition
                    {
                        Id = skillItem.ID.Guid,
                        Name = skillItem.Name,
                        Disabled = disabled,
                        Description = GetSkillDescription(skillItem),
                        Instructions = skillItem["Instructions"],
                        AllowedAgentProfileIds = ParseReferencedIds(skillItem[AllowedAgentProfilesFieldName]),
                        AdditionalAllowedTools = ParseAllowedToolNames(skillItem, AdditionalAllowedToolsFieldName),
                        SitecoreAllowances = AgentAllowanceParser.ParseSitecoreAllowances(skillItem[SitecoreAllowancesFieldName]),
                        FilesystemAllowances = AgentAllowanceParser.ParseFilesystemAllowances(skillItem[FilesystemAllowancesFieldName])
                    };
                }
            }

            // Sorting is case-insensitive, so "alpha" comes before "Beta"; callers that filter
            // this list keep this order.
            var result = byId.Values
                .OrderBy(x => x.Name, StringComparer.InvariantCultureIgnoreCase)
                .ToList();

            Cache.Set(
                cacheKey,
                result,
                new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.UtcNow.Add(SkillCatalogCacheDuration) });

            return result;
        }

        /// <summary>
        /// Matches the whole name case-insensitively against the cached catalog; a blank name or
        /// unresolvable database gives null, and when two skills share a name only one of them is
        /// returned.
        /// </summary>
        public static AgentSkillDefinition GetSkillByName(Database database, string skillName, bool includeDisabled = false)
        {
            if (string.IsNullOrWhiteSpace(skillName))
            {
                return null;
            }

            var db = database ?? Database.GetDatabase("master");
            if (db == null)
            {
                return null;
            }

            var skills = GetSkills(db, includeDisabled);
            return skills.FirstOrDefault(skill => skill.Name.Equals(skillName, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// The catalog is filtered by the context user's read rights and read in the context
        /// language, so both are part of the key; without them one user could be served another
        /// user's skill list. Example: database "master", language "en", user "sitecore\Admin",
        /// disabled skills excluded gives
        /// "Ixrovik.AgentSkillCatalog:master:en:sitecore\admin:enabled".
        /// </summary>
        private static string GetSkillCatalogCacheKey(Database database, bool includeDisabled)
        {
            var databaseName = database?.Name ?? "master";
            var languageName = (Sitecore.Context.Language?.Name ?? string.Empty)
                .Trim()
                .ToLowerInvariant();
            var userName = (Sitecore.Context.User?.Name ?? string.Empty)
                .Trim()
                .ToLowerInvariant();
            var visibilitySuffix = includeDisabled ? "all" : "enabled";
            return SkillCatalogCacheKeyPrefix + databaseName + ":" + languageName + ":" + userName + ":" + visibilitySuffix;
        }

        /// <summary>
        /// Ids of whichever skill roots exist in the database, in SkillRootPaths order; missing
        /// roots are left out rather than reported.
        /// </summary>
        public static List<Guid> GetSkillRootIds(Database database)
        {
            return GetItemIdsByPath(database, SkillRootPaths);
        }

        public static List<Guid> GetSelectableSkillTemplateIds(Database database)
        {
            return GetItemIdsByPath(database, SelectableSkillTemplatePaths);
        }

        /// <summary>
        /// Uses every profile from AiHelper.GetAgentProfiles as the set to resolve names from.
        /// </summary>
        public static Dictionary<Guid, string> GetAllowedProfileNameLookup(IEnumerable<Guid> profileIds)
        {
            return GetAllowedProfileNameLookup(profileIds, AiHelper.GetAgentProfiles());
        }

        /// <summary>
        /// Empty and duplicate ids are dropped first. Each remaining id that matches a profile maps
        /// to that profile's name, or to the id's text when the name is null; ids with no matching
        /// profile are absent, and profiles sharing an id keep the first one. Example: ids [P, P,
        /// Q] with only profile P named "Editor" available gives {P: "Editor"}.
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

            var profiles = availableProfiles ?? Enumerable.Empty<AgentProfile>();

            return profiles
                .Where(p => ids.Contains(p.Id))
                .GroupBy(p => p.Id)
                .ToDictionary(g => g.Key, g => g.First().Name ?? g.Key.ToString());
        }

        /// <summary>
        /// Reads the "skillIds" entry, which may hold a JSON array, an object with an id, a
        /// delimited string or a plain sequence; duplicates are removed while first-seen order is
        /// kept.
        /// </summary>
        public static List<Guid> GetSelectedSkillIds(AgentContextData contextData)
        {
            if (contextData?.AdditionalData == null)
            {
                return new List<Guid>();
            }

            if (!contextData.AdditionalData.TryGetValue("skillIds", out var rawValue) || rawValue == null)
            {
                return new List<Guid>();
            }

            var output = new List<Guid>();
            ParseSkillIds(rawValue, output);
            return output.Distinct().ToList();
        }

        /// <summary>
        /// Union of the profile's own allowed ids and, for the Template Builder profile only, the
        /// settings item's Skills field; the set collapses duplicates, so the order of the returned
        /// list carries no meaning.
        /// </summary>
        public static List<Guid> GetMergedAllowedSkillIds(AgentProfile profile, bool includeDisabled = false)
        {
            if (profile == null)
            {
                throw new ArgumentNullException(nameof(profile));
            }

            var allowedSkillIds = profile.GetAllowedSkillIds(includeDisabled).ToHashSet();
            AppendTemplateBuilderSettingsSkillIds(profile, allowedSkillIds, TemplateBuilderSettingsSkillsFieldName, includeDisabled);
            return allowedSkillIds.ToList();
        }

        /// <summary>
        /// Same merge as the allowed set but over preload skills, where Item1 of each tuple is the
        /// skill id, and the settings item's Preload Skills field.
        /// </summary>
        public static List<Guid> GetMergedPreloadSkillIds(AgentProfile profile, bool includeDisabled = false)
        {
            if (profile == null)
            {
                throw new ArgumentNullException(nameof(profile));
            }

            var preloadSkillIds = profile.GetPreloadSkills(includeDisabled).Select(x => x.Item1).ToHashSet();
            AppendTemplateBuilderSettingsSkillIds(profile, preloadSkillIds, TemplateBuilderSettingsPreloadSkillsFieldName, includeDisabled);
            return preloadSkillIds.ToList();
        }

        /// <summary>
        /// Merged ids are resolved against the catalog, so ids not present there for this database
        /// and user, such as items outside the skill roots, unreadable items or disabled ones when
        /// excluded, drop out; the result keeps catalog name order.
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

            var db = profile.Database ?? Database.GetDatabase("master");
            return GetSkills(db, includeDisabled)
                .Where(skill => ids.Contains(skill.Id))
                .ToList();
        }

        /// <summary>
        /// Each listed id must resolve in the settings item's language, use the Agent Skill
        /// template (compared case-insensitively here, unlike GetSkills), be enabled unless
        /// includeDisabled is set and be readable by the context user. Unlike GetSkills, it does
        /// not require the skill to sit under a skill root.
        /// </summary>
        private static void AppendTemplateBuilderSettingsSkillIds(
            AgentProfile profile,
            HashSet<Guid> skillIds,
            string fieldName,
            bool includeDisabled)
        {
            if (profile == null || skillIds == null)
            {
                return;
            }

            if (profile.Id != TemplateBuilderAgentProfileId)
            {
                return;
            }

            var db = profile.Database ?? Database.GetDatabase("master");
            if (db == null)
            {
                return;
            }

            // The settings item is read in the profile's language, and the listed skills are then
            // read in that item's language, so Disabled values come from that language version.
            var settingsItem = db.GetItem(TemplateBuilderSettingsPath, profile.Language);
            if (settingsItem == null)
            {
                return;
            }

            var rawSkillList = settingsItem[fieldName];
            if (string.IsNullOrWhiteSpace(rawSkillList))
            {
                return;
            }

            // The field may hold ids separated by pipes, commas or line breaks, with or without
            // braces; empty ids are skipped before any item read.
            foreach (var skillId in ParseGuidListFromDelimitedField(rawSkillList))
            {
                if (skillId == Guid.Empty)
                {
                    continue;
                }

                var skillItem = db.GetItem(new ID(skillId), settingsItem.Language);
                if (skillItem == null)
                {
                    continue;
                }

                if (!skillItem.TemplateName.Equals(AgentSkillTemplateName, StringComparison.InvariantCultureIgnoreCase))
                {
                    continue;
                }

                if (!includeDisabled && skillItem["Disabled"] == "1")
                {
                    continue;
                }

                var currentUser = Sitecore.Context.User;
                if (currentUser != null && !skillItem.Security.CanRead(currentUser))
                {
                    continue;
                }

                skillIds.Add(skillId);
            }
        }

        /// <summary>
        /// Splits on carriage return, line feed, pipe and comma, strips braces and keeps parts that
        /// parse as a Sitecore ID, dropping the rest. Example: "{A}|B,\r\n{A}|junk" gives [A, B].
        /// </summary>
        private static List<Guid> ParseGuidListFromDelimitedField(string fieldValue)
        {
            if (string.IsNullOrWhiteSpace(fieldValue))
            {
                return new List<Guid>();
            }

            var rawParts = fieldValue
                .Split(new[] { '\r', '\n', '|', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x?.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x));

            var output = new List<Guid>();
            foreach (var part in rawParts)
            {
                var normalized = part.Trim().TrimStart('{').TrimEnd('}');
                if (ID.TryParse(normalized, out var parsedId))
                {
                    output.Add(parsedId.Guid);
                }
            }

            return output.Distinct().ToList();
        }

        /// <summary>
        /// Empty when the profile has no configured allowed skills or its merged set is empty;
        /// otherwise catalog entries whose id is allowed, in name order. Note that
        /// FilterSkillIdsByProfile instead lets every requested id through for an unconfigured
        /// profile.
        /// </summary>
        public static List<AgentSkillDefinition> GetAllowedSkillsForProfile(
            AgentProfile profile,
            bool includeDisabled = false,
            IEnumerable<Guid> selectedSkillIds = null)
        {
            if (profile == null)
            {
                throw new ArgumentNullException(nameof(profile));
            }

            var db = profile.Database ?? Database.GetDatabase("master");
            var allSkills = GetSkills(db, includeDisabled);

            // Optional field empty => profile has no skills available (catalog only adds guidance/tool notes; it is not skill-gated).
            if (!profile.HasConfiguredAllowedSkills())
            {
                return new List<AgentSkillDefinition>();
            }

            var allowedSkillIds = GetMergedAllowedSkillIds(profile, includeDisabled).ToHashSet();
            if (!allowedSkillIds.Any())
            {
                return new List<AgentSkillDefinition>();
            }

            return allSkills.Where(skill => allowedSkillIds.Contains(skill.Id)).ToList();
        }

        /// <summary>
        /// Skills that may appear in the catalogue / agent configurator for visibility.
        /// Only the optional Available skills field — does not use Additional allowed skills or the owner profile’s skill list.
        /// Use <see cref="GetAllowedSkillsForProfile"/> when enforcing which skills can be applied.
        /// </summary>
        public static List<AgentSkillDefinition> GetAvailableSkillsForProfileVisibility(
            AgentProfile profile,
            bool includeDisabled = false)
        {
            if (profile == null)
            {
                throw new ArgumentNullException(nameof(profile));
            }

            // Visibility uses the profile's own available-skills ids only; an unconfigured field
            // gives an empty list before any catalog read.
            if (!profile.HasConfiguredAvailableSkillsForVisibility())
            {
                return new List<AgentSkillDefinition>();
            }

            var db = profile.Database ?? Database.GetDatabase("master");
            var allSkills = GetSkills(db, includeDisabled);

            var availableIds = profile.GetAvailableSkillIdsForVisibility(includeDisabled).ToHashSet();
            if (!availableIds.Any())
            {
                return new List<AgentSkillDefinition>();
            }

            return allSkills.Where(skill => availableIds.Contains(skill.Id)).ToList();
        }

        public static List<Guid> GetEffectiveSkillIds(Agent agent)
        {
            // Do not reconcile against GetSkills(..., includeDisabled: true) here: per-agent skills live
            // under each profile's SkillContainerPath, which is not the same tree as GetSkills. Trusting
            // the normalized assigned ids keeps per-agent assignments (e.g. skills resolved from the
            // agent's container) intact when the preload union passes through the same function.
            return AgentSkillResolver.NormalizeAssignedSkillIds(agent?.AssignedSkillIds);
        }

        /// <summary>
        /// The profile supplies only the database; no allowed-skill check is made, so any catalog
        /// skill whose id is requested is returned. Empty input returns before the catalog is
        /// loaded.
        /// </summary>
        public static List<AgentSkillDefinition> GetSkillsByIds(AgentProfile profile, IEnumerable<Guid> skillIds, bool includeDisabled = false)
        {
            if (profile == null)
            {
                throw new ArgumentNullException(nameof(profile));
            }

            var idSet = (skillIds ?? Enumerable.Empty<Guid>()).Where(id => id != Guid.Empty).ToHashSet();
            if (!idSet.Any())
            {
                return new List<AgentSkillDefinition>();
            }

            var db = profile.Database ?? Database.GetDatabase("master");
            var all = GetSkills(db, includeDisabled);
            return all.Where(skill => idSet.Contains(skill.Id)).ToList();
        }

        /// <summary>
        /// Three outcomes: a null or unconfigured profile returns every requested id, a configured
        /// profile with an empty merged set returns none, and otherwise the intersection in
        /// requested order. Example: requested [A, B, C] with allowed {B, C, D} gives [B, C].
        /// </summary>
        public static List<Guid> FilterSkillIdsByProfile(AgentProfile profile, IEnumerable<Guid> skillIds, bool includeDisabled = false)
        {
            var requested = (skillIds ?? Enumerable.Empty<Guid>())
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();

            if (!requested.Any())
            {
                return new List<Guid>();
            }

            if (profile == null || !profile.HasConfiguredAllowedSkills())
            {
                return requested;
            }

            var allowedSkillIds = GetMergedAllowedSkillIds(profile, includeDisabled).ToHashSet();
            if (!allowedSkillIds.Any())
            {
                return new List<Guid>();
            }

            return requested.Where(id => allowedSkillIds.Contains(id)).ToList();
        }

        /// <summary>
        /// Parses the context's selected ids, then narrows them to those the profile allows.
        /// </summary>
        public static List<Guid> GetEffectiveSelectedSkillIds(AgentProfile profile, AgentContextData contextData, bool includeDisabled = false)
        {
            var fromContext = GetSelectedSkillIds(contextData);
            return FilterSkillIdsByProfile(profile, fromContext, includeDisabled);
        }

        /// <summary>
        /// Names are trimmed and compared case-insensitively, and the result is keyed by the first
        /// spelling kept. Example: requesting " Search " and "search" yields one entry keyed
        /// "Search". Names absent from the catalog, or whose item cannot be loaded in the language,
        /// are left out.
        /// </summary>
        public static Dictionary<string, (string functionName, Item item)> GetToolsByName(Database database, Language language, IEnumerable<string> toolNames)
        {
            var requestedNames = (toolNames ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.InvariantCultureIgnoreCase)
                .ToHashSet(StringComparer.InvariantCultureIgnoreCase);

            var result = new Dictionary<string, (string functionName, Item item)>(StringComparer.InvariantCultureIgnoreCase);

            if (!requestedNames.Any())
            {
                return result;
            }

            var db = database ?? Database.GetDatabase("master");
            if (db == null)
            {
                return result;
            }

            var cachedCatalog = GetCachedToolCatalog(db, language);
            foreach (var name in requestedNames)
            {
                if (!cachedCatalog.TryGetValue(name, out var cachedTool))
                {
                    continue;
                }

                // An item removed after the catalog was cached resolves to null here and is
                // dropped instead of being returned stale.
                var item = db.GetItem(cachedTool.ItemId, language);
                if (item != null)
                {
                    result[name] = (cachedTool.FunctionName, item);
                }
            }

            return result;
        }

        /// <summary>
        /// A null language falls back to the context language. No user name is included, so the
        /// tool catalog is shared by all users, unlike the skill catalog. Example:
        /// "Ixrovik.AgentToolCatalog:master:en".
        /// </summary>
        private static string GetToolCatalogCacheKey(Database database, Language language)
        {
            var databaseName = database?.Name ?? "master";
            var languageName = (language?.Name ?? Sitecore.Context.Language?.Name ?? string.Empty).Trim().ToLowerInvariant();
            return ToolCatalogCacheKeyPrefix + databaseName + ":" + languageName;
        }

        /// <summary>
        /// Unlike the skill catalog, the dictionary is cached even when no tool root exists, so an
        /// empty catalog is kept until it expires.
        /// </summary>
        private static Dictionary<string, CachedToolDefinition> GetCachedToolCatalog(Database database, Language language)
        {
            var cacheKey = GetToolCatalogCacheKey(database, language);
            if (Cache.Get(cacheKey) is Dictionary<string, CachedToolDefinition> cachedToolCatalog)
            {
                return cachedToolCatalog;
            }

            var toolsByName = new Dictionary<string, CachedToolDefinition>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var toolRootPath in ToolRootPaths)
            {
                var root = database.GetItem(toolRootPath, language);
                if (root == null)
                {
                    continue;
                }

                CollectTools(root, toolsByName);
            }

            Cache.Set(
                cacheKey,
                toolsByName,
                new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.UtcNow.Add(ToolCatalogCacheDuration) });

            return toolsByName;
        }


        /// <summary>
        /// JToken types are checked before string and IEnumerable because they are themselves
        /// enumerable, and string must precede IEnumerable or each character would be parsed on its
        /// own. Anything unparseable is ignored silently.
        /// </summary>
        private static void ParseSkillIds(object rawValue, List<Guid> output)
        {
            if (rawValue == null)
            {
                return;
            }

            if (rawValue is JArray jArray)
            {
                foreach (var token in jArray)
                {
                    ParseSkillIds(token, output);
                }

                return;
            }

            if (rawValue is JObject jObject)
            {
                // Only the "id" or "Id" property is read; an object with neither, or with another
                // casing, contributes nothing.
                var idToken = jObject["id"] ?? jObject["Id"];
                if (idToken != null)
                {
                    ParseSkillIds(idToken, output);
                }

                return;
            }

            if (rawValue is JValue jValue)
            {
                // Unwraps to the CLR value, so a JSON string reaches the string branch, a JSON
                // null returns at once, and other values fall through to the ToString parse.
                ParseSkillIds(jValue.Value, output);

                return;
            }

            if (rawValue is string rawString)
            {
                // Separators are comma, semicolon and space, so "A, B;C" yields three candidates;
                // each is checked on its own and bad parts are skipped.
                foreach (var part in rawString.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (TryParseGuid(part, out var parsedGuid))
                    {
                        output.Add(parsedGuid);
                    }
                }

                return;
            }

            if (rawValue is IEnumerable enumerable)
            {
                foreach (var item in enumerable)
                {
                    ParseSkillIds(item, output);
                }

                return;
            }

            // Last resort for values such as a boxed Guid, whose text form parses directly.
            if (TryParseGuid(rawValue.ToString(), out var guidValue))
            {
                output.Add(guidValue);
            }
        }

        /// <summary>
        /// Leading and trailing braces are trimmed before Guid.TryParse; on failure guid is left as
        /// Guid.Empty and false is returned.
        /// </summary>
        private static bool TryParseGuid(string value, out Guid guid)
        {
            guid = Guid.Empty;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var normalized = value.Trim().TrimStart('{').TrimEnd('}');
            return Guid.TryParse(normalized, out guid);
        }

        /// <summary>
        /// Same separators as ParseGuidListFromDelimitedField, but parsed as Guid through
        /// TryParseGuid; duplicates removed keeping first order.
        /// </summary>
        private static List<Guid> ParseReferencedIds(string rawValue)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return new List<Guid>();
            }

            var rawParts = rawValue
                .Split(new[] { '\r', '\n', '|', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => v.Trim())
                .Where(v => !string.IsNullOrWhiteSpace(v));

            var output = new List<Guid>();
            foreach (var part in rawParts)
            {
                if (TryParseGuid(part, out var guid))
                {
                    output.Add(guid);
                }
            }

            return output.Distinct().ToList();
        }

        /// <summary>
        /// A referenced item can be a tool or a folder: CollectToolNames walks each referenced
        /// subtree, so referencing a folder grants every tool beneath it. The names returned are
        /// item names, not function names, sorted case-insensitively.
        /// </summary>
        private static List<string> ParseAllowedToolNames(Item skillItem, string fieldName)
        {
            if (skillItem == null || string.IsNullOrWhiteSpace(fieldName))
            {
                return new List<string>();
            }

            var rawValue = skillItem[fieldName];
            var referencedIds = ParseReferencedIds(rawValue);
            if (!referencedIds.Any())
            {
                return new List<string>();
            }

            var toolNames = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var referencedId in referencedIds)
            {
                // Referenced items are read in the skill item's language; a skill with no database
                // or a dangling reference is skipped.
                var referencedItem = skillItem.Database?.GetItem(new ID(referencedId), skillItem.Language);
                if (referencedItem == null)
                {
                    continue;
                }

                CollectToolNames(referencedItem, toolNames);
            }

            return toolNames
                .OrderBy(x => x, StringComparer.InvariantCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// The Description field wins; the "__Long description" field is used only when Description
        /// is blank. The value is trimmed, and null is returned when both are blank.
        /// </summary>
        private static string GetSkillDescription(Item skillItem)
        {
            if (skillItem == null)
            {
                return null;
            }

            var descriptionCandidates = new[]
            {
                skillItem["Description"],
                skillItem["__Long description"]
            };

            foreach (var raw in descriptionCandidates)
            {
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    return raw.Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// An item counts as a tool when its Function Name field is non-blank and it has a name;
        /// recursion continues below tools as well as folders.
        /// </summary>
        private static void CollectToolNames(Item item, HashSet<string> output)
        {
            if (item == null || output == null)
            {
                return;
            }

            var functionName = item["Function Name"];
            if (!string.IsNullOrWhiteSpace(functionName) && !string.IsNullOrWhiteSpace(item.Name))
            {
                output.Add(item.Name.Trim());
            }

            if (item.HasChildren)
            {
                foreach (Item child in item.Children)
                {
                    CollectToolNames(child, output);
                }
            }
        }

        /// <summary>
        /// Depth-first, parent before children; the first item seen for a name, compared
        /// case-insensitively, is kept and later duplicates are ignored. Function names are stored
        /// trimmed.
        /// </summary>
        private static void CollectTools(Item item, Dictionary<string, CachedToolDefinition> tools)
        {
            if (item == null || tools == null)
            {
                return;
            }

            var functionName = item["Function Name"];
            if (!string.IsNullOrWhiteSpace(functionName) && !string.IsNullOrWhiteSpace(item.Name))
            {
                var normalizedToolName = item.Name.Trim();
                if (!tools.ContainsKey(normalizedToolName))
                {
                    tools[normalizedToolName] = new CachedToolDefinition
                    {
                        FunctionName = functionName.Trim(),
                        ItemId = item.ID
                    };
                }
            }

            if (item.HasChildren)
            {
                foreach (Item child in item.Children)
                {
                    CollectTools(child, tools);
                }
            }
        }

        /// <summary>
        /// A null database falls back to master; blank or missing paths are skipped, and ids are
        /// de-duplicated while path order is kept.
        /// </summary>
        private static List<Guid> GetItemIdsByPath(Database database, IEnumerable<string> paths)
        {
            var db = database ?? Database.GetDatabase("master");
            if (db == null)
            {
                return new List<Guid>();
            }

            return (paths ?? Enumerable.Empty<string>())
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => db.GetItem(path))
                .Where(item => item != null)
                .Select(item => item.ID.Guid)
                .Distinct()
                .ToList();
        }
    }
}
