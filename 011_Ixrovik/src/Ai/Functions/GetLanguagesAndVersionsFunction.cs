/*
 * Implements the get-languages-and-versions agent tool: it parses arguments through
 * GetLanguagesAndVersionsArgumentsContract, then for each item reference lists its locales, reads
 * version numbers per locale and checks read access on the latest version's row. Readable locales
 * that match the filters are reported. When a filter names a locale the item lacks, readable
 * locales are also gathered as hints and passed to DescribeUnmatchedLanguages. Results are
 * serialized as one JSON array of per-item objects; an empty result, or a store that throws
 * NotSupportedException, becomes an error result instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    /// <summary>Reports the actual locales and versions of exact store-qualified item GUIDs.</summary>
    public class GetLanguagesAndVersionsFunction : BaseAgentFunction
    {
        public GetLanguagesAndVersionsFunction(Ixrovik.ITraceLog traceLog)
            : base(traceLog) { }

        public override string FunctionName => GetLanguagesAndVersionsArgumentsContract.ToolName;

        public override string Description =>
            "Discovers actual locales and versions for exact store-qualified item GUIDs. "
            + "Requires coordinateVersion:1; paths and default-store guesses are inactive.";

        public override string DefaultFolderName => "Content";

        public override System.Threading.Tasks.Task<GptFunctionParameters> GetParametersAsync(
            AgentFunctionCallContext context)
        {
            // The schema mirrors what TryParse accepts, but extra properties, padded strings and
            // empty GUIDs are rejected only by TryParse.
            return System.Threading.Tasks.Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["coordinateVersion"] = new GptFunctionParameter { type = "integer", description = "Required contract version: 1." },
                    ["items"] = new GptFunctionParameter
                    {
                        type = "array", description = "Nonempty exact item references.",
                        items = new ArrayItems { type = "object", properties = new Dictionary<string, GptFunctionParameter> { ["store"] = new GptFunctionParameter { type = "string" }, ["itemId"] = new GptFunctionParameter { type = "string" } }, required = new List<string>{ "store", "itemId" } }
                    },
                    ["languages"] = new GptFunctionParameter { type = "array", description = "Optional exact, case-preserved locale filters.", items = new ArrayItems { type = "string" } }
                },
                required = new List<string> { "coordinateVersion", "items" }
            });
        }

        public override System.Threading.Tasks.Task<ToolCallResult> ExecuteAsync(
            string args, string callId, bool isComplete,
            AgentFunctionCallContext context, Ixrovik.Operations.User user = null)
        {
            // Until the call's arguments are complete no work is done and a null result is
            // returned.
            if (!isComplete)
            {
                return System.Threading.Tasks.Task.FromResult<ToolCallResult>(null);
            }

            string error;
            GetLanguagesAndVersionsArgumentsContract.Arguments parsed;
            if (!GetLanguagesAndVersionsArgumentsContract.TryParse(args, out parsed, out error))
            {
                return System.Threading.Tasks.Task.FromResult(new ToolCallResult { Error = error });
            }

            System.Collections.Generic.IReadOnlyList<string> siblingRoles =
                AgentToolReadGate.SiblingReadersOf(context, user);

            try
            {
                System.Collections.Generic.List<object> output = new System.Collections.Generic.List<object>();
                foreach (GetLanguagesAndVersionsArgumentsContract.ItemReference reference in parsed.Items)
                {
                    System.Collections.Generic.List<object> visibleLocales = new System.Collections.Generic.List<object>();
                    System.Collections.Generic.List<string> visibleLanguages = new System.Collections.Generic.List<string>();
                    // A null locale list is treated as empty, so such an item contributes no
                    // locales instead of throwing.
                    System.Collections.Generic.IReadOnlyList<string> locales =
                        ContractAgentReads.LocalesOf(
                            reference.Store,
                            reference.Id) ?? System.Array.Empty<string>();
                    // True when at least one filter names a locale this item lacks (ordinal,
                    // case-sensitive); false with no filters. Example: filters [en, de-DE] against
                    // locales [en, fr] give true because de-DE is absent.
                    bool explicitFilterPresent = parsed.Languages.Any(
                        requested => !locales.Contains(
                            requested, StringComparer.Ordinal));
                    foreach (string locale in locales)
                    {
                        bool requested = parsed.Languages.Count == 0
                            || parsed.Languages.Contains(
                                locale, StringComparer.Ordinal);
                        // Unrequested locales are skipped unless some filter went unmatched; in
                        // the example above fr is still read so it can serve as a hint, though it
                        // is never reported.
                        if (!requested && !explicitFilterPresent)
                        {
                            continue;
                        }
                        // Zero and negative numbers are dropped, duplicates removed and the rest
                        // sorted ascending, e.g. [3, 0, 1, 3, 2] becomes [1, 2, 3]; a locale with
                        // no positive versions is neither reported nor used as a hint.
                        int[] versions = (ContractAgentReads.VersionNumbersOf(
                                reference.Store,
                                reference.Id,
                                locale) ?? System.Array.Empty<int>())
                            .Where(version => version > 0)
                            .Distinct()
                            .OrderBy(version => version).ToArray();
                        if (versions.Length > 0)
                        {
                            // Access is decided on the highest version alone: if that row is
                            // missing or MayReadAll rejects it, the whole locale is left out,
                            // older versions included.
                            int latestVersion = versions[versions.Length - 1];
                            AgentItemRow latestItem = ContractAgentReads.ExactItem(
                                reference.Store,
                                reference.Id,
                                locale,
                                latestVersion);
                            if (latestItem != null
                                && AgentToolReadGate.MayReadAll(latestItem, siblingRoles))
                            {
                                // Every readable locale is kept for the unmatched-filter
                                // hints; only requested locales are reported.
                                visibleLanguages.Add(locale);
                                if (requested)
                                {
                                    // count is the number of distinct positive versions and latest
                                    // their maximum; for [1, 2, 3] that gives count 3, latest 3.
                                    visibleLocales.Add(new
                                    {
                                        locale,
                                        count = versions.Length,
                                        latest = latestVersion,
                                        versions
                                    });
                                }
                            }
                        }
                    }
                    // The same unmatched filters that set explicitFilterPresent, kept in request
                    // order.
                    string[] requestedAll = parsed.Languages
                        .Where(requested => !locales.Contains(
                            requested, StringComparer.Ordinal))
                        .ToArray();
                    // Hints are built only when a filter went unmatched and at least one locale
                    // was readable; otherwise unmatched stays null.
                    System.Collections.Generic.List<string> unmatched =
                        explicitFilterPresent && visibleLanguages.Count > 0
                            ? DescribeUnmatchedLanguages(
                                reference.Store,
                                requestedAll,
                                visibleLanguages)
                            : null;
                    // An item with nothing to report and no hints is left out of the output.
                    if (visibleLocales.Count > 0 || unmatched != null)
                    {
                        // Two anonymous shapes keep unmatchedLanguages absent from the JSON,
                        // rather than null, when there are no hints.
                        output.Add(unmatched != null
                            ? new
                            {
                                coordinateVersion = 1,
                                store = reference.Store,
                                itemId = reference.Id,
                                locales = visibleLocales,
                                unmatchedLanguages = unmatched
                            }
                            : (object)new
                            {
                                coordinateVersion = 1,
                                store = reference.Store,
                                itemId = reference.Id,
                                locales = visibleLocales
                            });
                    }
                }

                // If no item produced an entry, a single error result replaces an empty array.
                return System.Threading.Tasks.Task.FromResult(output.Count == 0
                    ? new ToolCallResult { Error = "No accessible items or versions found" }
                    : new ToolCallResult
                    {
                        Json = Newtonsoft.Json.JsonConvert.SerializeObject(output)
                    });
            }
            catch (NotSupportedException ex)
            {
                // Only NotSupportedException from the store reads becomes an error result; other
                // exceptions propagate to the caller.
                return System.Threading.Tasks.Task.FromResult(new ToolCallResult
                {
                    Error = "Language/version discovery is unavailable for this content store: " + ex.Message
                });
            }
        }

        /// <summary>
        /// Describes the explicitly requested languages that matched no locale of
        /// the item, using the readable locales as hints.
        /// </summary>
        private static System.Collections.Generic.List<string> DescribeUnmatchedLanguages(
            string store,
            System.Collections.Generic.IEnumerable<string> unmatched,
            System.Collections.Generic.IReadOnlyList<string> readableLocales)
        {
            // Each unmatched filter gets one description from ItemLanguageGuidance, with the
            // store's declared locales fetched again per filter; null descriptions are dropped,
            // and an all-null outcome returns null so the caller omits the key.
            System.Collections.Generic.List<string> descriptions =
                new System.Collections.Generic.List<string>();
            foreach (string requested in unmatched)
            {
                string description = ItemLanguageGuidance.UnmatchedLanguageFilter(
                    requested,
                    IsLanguageDefined(store, requested),
                    readableLocales,
                    DeclaredLocaleNames(store));
                if (description != null)
                {
                    descriptions.Add(description);
                }
            }
            return descriptions.Count > 0 ? descriptions : null;
        }

        private static System.Collections.Generic.IReadOnlyList<string> DeclaredLocaleNames(string store)
        {
            System.Collections.Generic.IReadOnlyList<ContentStoreLocale> declared =
                ContractItemReads.StoreLocalesOf(store);
            // A null store locale list becomes an empty array; the cast gives a List and an array
            // the same IReadOnlyList type so ?? can combine them.
            return (System.Collections.Generic.IReadOnlyList<string>)declared?.Select(locale => locale.Code).ToList()
                ?? System.Array.Empty<string>();
        }
    }
}
