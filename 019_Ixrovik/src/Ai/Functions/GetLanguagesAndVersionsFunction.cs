/*
 * Answers an agent tool call by reporting which languages hold at least one version of each
 * requested item in the master database, how many versions each has and the highest version
 * number. The argument string is parsed into GetLanguagesAndVersionsArgs. Each item is resolved by
 * ID or path and then read again once per language defined in the database. The results are
 * serialized with Newtonsoft.Json as ItemLanguageVersionInfo records, each holding a list of
 * LanguageVersionInfo entries. Missing arguments, an empty result set and any exception during the
 * lookup come back as an Error on the result rather than as a thrown exception.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.ComponentProviders;
using Ixrovik.ComponentProviders.SchemaProviders;
using Ixrovik.Services;
using Ixrovik.Operations;

using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Data.Fields;
using Sitecore.Configuration;
using Sitecore.Globalization;
using Sitecore.Data.Managers;

namespace Ixrovik.Ai.Functions;

public class GetLanguagesAndVersionsFunction : BaseAgentFunction
{
    public GetLanguagesAndVersionsFunction(ITraceLog traceLog) : base(traceLog)
    {
    }

    public override string FunctionName => "get-languages-and-versions";
    public override string Description => "Returns a list of languages and the number of versions per language for requested items. Use this to discover which languages an item has content in and how many versions exist.";
    public override string DefaultFolderName => "Content";

    /// <summary>
    /// Advertises the argument schema to the model: items is required, and languages narrows the
    /// report when present.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                { "items", new GptFunctionParameter { type = "array", items = new ArrayItems { type = "string" }, description = "Array of item IDs (GUIDs) or paths to retrieve language/version information for" } },
                { "languages", new GptFunctionParameter { type = "array", items = new ArrayItems { type = "string" }, description = "Optional. Array of language codes to filter by (e.g. ['en', 'de']). If not specified, returns all languages that have versions." } }
            },
            required = new() { "items" }
        });
    }

    public override Task<ToolCallResult?> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User? user = null)
    {
        TraceLog.Info<GetLanguagesAndVersionsFunction>($"[GET LANGUAGES AND VERSIONS] Called with isComplete={isComplete}, callId={callId}, args={args}");
        // An incomplete call, or blank arguments below, yields null rather than an error result.
        if (!isComplete)
        {
            TraceLog.Info<GetLanguagesAndVersionsFunction>("[GET LANGUAGES AND VERSIONS] Returning null - not complete");
            return Task.FromResult<ToolCallResult?>(null);
        }

        if (string.IsNullOrWhiteSpace(args))
        {
            TraceLog.Info<GetLanguagesAndVersionsFunction>("[GET LANGUAGES AND VERSIONS] Returning null - args is null or empty");
            return Task.FromResult<ToolCallResult?>(null);
        }

        var getLanguagesAndVersionsArgs = ParseFunctionArgs<GetLanguagesAndVersionsArgs>(args);
        // A null parse result, a missing items array and an empty items array all give the same
        // error. Blank entries inside a non-empty array are skipped later instead.
        if (getLanguagesAndVersionsArgs == null || getLanguagesAndVersionsArgs.Items == null || getLanguagesAndVersionsArgs.Items.Length == 0)
        {
            return Task.FromResult<ToolCallResult?>(new ToolCallResult { Error = "At least one item ID or path is required" });
        }

        try
        {
            var database = Factory.GetDatabase("master");
            var results = new List<ItemLanguageVersionInfo>();
            // Holds every language defined in the master database. Each found item is read again
            // once per entry, so the work grows with items times languages.
            var allLanguages = LanguageManager.GetLanguages(database).ToList();
            // Stays null when no language filter is given. That null later decides both which
            // languages are checked and whether items with no versions are kept.
            HashSet<string> requestedLanguages = null;
            if (getLanguagesAndVersionsArgs.Languages != null && getLanguagesAndVersionsArgs.Languages.Length > 0)
            {
                // Codes are lowercased, and the set also ignores case, so 'EN' and 'en' both match
                // a database language named 'en'.
                requestedLanguages = new HashSet<string>(getLanguagesAndVersionsArgs.Languages.Select(l => l.ToLowerInvariant()), StringComparer.OrdinalIgnoreCase);
            }

            foreach (var itemIdOrPath in getLanguagesAndVersionsArgs.Items)
            {
                if (string.IsNullOrWhiteSpace(itemIdOrPath)) continue;
                // Items that cannot be resolved are logged and skipped; they do not fail the whole
                // call.
                Item item = GetItemByIdOrPath(database, itemIdOrPath);
                if (item == null)
                {
                    TraceLog.Warn<GetLanguagesAndVersionsFunction>($"Item not found: {itemIdOrPath}");
                    continue;
                }

                var itemLanguageVersions = new List<LanguageVersionInfo>();
                foreach (var language in allLanguages)
                {
                    if (requestedLanguages != null && !requestedLanguages.Contains(language.Name.ToLowerInvariant()))
                        continue;

                    // The item is fetched again in each language because its version list is read
                    // per language.
                    var itemInLanguage = database.GetItem(item.ID, language);
                    if (itemInLanguage == null)
                        continue;

                    var versions = itemInLanguage.Versions.GetVersionNumbers();
                    // Languages in which the item has no versions are left out of that item's list
                    // entirely.
                    if (versions == null || versions.Length == 0)
                        continue;

                    var latestVersion = itemInLanguage.Versions.GetLatestVersion();
                    // LatestVersion takes the number of the latest version. When that is null it
                    // falls back to the highest number in versions: with versions 1, 2 and 5,
                    // VersionCount is 3 and the fallback is 5.
                    itemLanguageVersions.Add(new LanguageVersionInfo
                    {
                        Language = language.Name,
                        VersionCount = versions.Length,
                        LatestVersion = latestVersion?.Version?.Number ?? versions.Max(v => v.Number)
                    });
                }

                // Without a filter, an item with no versions in any language is dropped. With a
                // filter, a found item is kept even with an empty languages list, so it still
                // appears when it has no versions in the requested languages.
                if (itemLanguageVersions.Count > 0 || requestedLanguages != null)
                {
                    results.Add(new ItemLanguageVersionInfo
                    {
                        Id = item.ID.Guid,
                        Name = item.Name,
                        Path = item.Paths.Path,
                        Languages = itemLanguageVersions
                    });
                }
            }

            // Reached when every entry was blank or unresolved, or, without a filter, when no
            // found item had any version.
            if (results.Count == 0)
            {
                return Task.FromResult<ToolCallResult?>(new ToolCallResult { Error = "No items found or no versions exist for the specified criteria" });
            }

            return Task.FromResult<ToolCallResult?>(new ToolCallResult
            {
                Json = JsonConvert.SerializeObject(results)
            });
        }
        catch (Exception ex)
        {
            // Any exception from the database lookups is logged, and its message is returned to
            // the caller as an error.
            TraceLog.Error<GetLanguagesAndVersionsFunction>("Error getting languages and versions", ex);
            return Task.FromResult<ToolCallResult?>(new ToolCallResult { Error = $"Failed to get languages and versions: {ex.Message}" });
        }
    }

    /// <summary>
    /// Deserialization target for the tool arguments; its JSON names match the parameter schema
    /// above.
    /// </summary>
    public class GetLanguagesAndVersionsArgs
    {
        [JsonProperty("items")]
        public string[] Items { get; set; }

        [JsonProperty("languages")]
        public string[] Languages { get; set; }
    }

    /// <summary>
    /// One entry per reported item: Id is the item's GUID and Path is its full content path.
    /// </summary>
    public class ItemLanguageVersionInfo
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("languages")]
        public List<LanguageVersionInfo> Languages { get; set; }
    }

    /// <summary>
    /// Per-language summary, created only for languages where the item has at least one version.
    /// </summary>
    public class LanguageVersionInfo
    {
        [JsonProperty("language")]
        public string Language { get; set; }

        [JsonProperty("versionCount")]
        public int VersionCount { get; set; }

        [JsonProperty("latestVersion")]
        public int LatestVersion { get; set; }
    }
}
