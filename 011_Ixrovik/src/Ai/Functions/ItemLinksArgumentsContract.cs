using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Ixrovik.Operations;
namespace Ixrovik.Ai.Functions

{
/// <summary>
/// Validation for the referrer/outgoing-link tools' argument objects.
/// Every failure is reported as a named field error in the tool result.
/// </summary>
public static class ItemLinksArgumentsContract
{
    /// <summary>
    /// Tool name used as the prefix of the error text when the argument object cannot be parsed at
    /// all.
    /// </summary>
    public const string ReferrersToolName = "get-item-referrers";
    public const string OutgoingLinksToolName = "get-item-outgoing-links";

    /// <summary>
    /// Top-level names a call may carry; any other key is refused by name before anything else is
    /// read.
    /// </summary>
    private static readonly string[] Allowed = { "items", "paths", "store", "language", "limitPerItem", "attributes" };
    /// <summary>
    /// Keys an items entry may carry; an extra key is refused with the entry's index in the
    /// message.
    /// </summary>
    private static readonly string[] ItemAllowed = { "store", "id", "language", "version" };

    /// <summary>One item the caller addresses by identity; the store is its provider id exactly as a referrer row reports it.</summary>
    public sealed class Item
    {
        public string Store { get; set; }
        public Guid Id { get; set; }
        public string Language { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// Whether the batch targets items by identity, paths, or both. At
    /// least one of the two lists is non-empty after a successful parse.
    /// </summary>
    public sealed class Arguments
    {
        /// <summary>The provider id a path list is resolved against; absent with items, where each row names its own store.</summary>
        public string Store { get; set; }
        public string Language { get; set; }
        public List<Item> Items { get; set; } = new List<Item>();
        public List<string> Paths { get; set; } = new List<string>();
        public int? LimitPerItem { get; set; }
        public JToken Attributes { get; set; }
    }

    /// <summary>
    /// Returns false with error set and parsed null on the first bad field, so at most one error is
    /// reported per call. Fields are checked in a fixed order: unknown keys, items, paths, store,
    /// language, limitPerItem, and then the at-least-one rule.
    /// </summary>
    public static bool TryParse(string toolName, string json, out Arguments parsed, out string error)
    {
        parsed = null;
        var payload = AgentToolArguments.ParseObject(json);
        if (payload is null)
        {
            error = toolName + " takes one argument object with items and/or paths";
            return false;
        }

        error = AgentToolArguments.UnknownArgument(payload, Allowed);
        if (error is not null) return false;

        // Attributes is kept as the raw token here and is validated later against each tool's own
        // defaults.
        var arguments = new Arguments { Attributes = payload["attributes"] };

        var itemsToken = payload["items"];
        if (itemsToken is not null && itemsToken.Type != JTokenType.Null)
        {
            if (!(itemsToken is JArray itemsArray))
            {
                error = "items must be an array of {store, id, language, version}";
                return false;
            }

            for (var index = 0; index < itemsArray.Count; index++)
            {
                var name = "items[" + index + "]";
                if (!(itemsArray[index] is JObject itemObject))
                {
                    error = name + " must be an object {store, id, language, version}";
                    return false;
                }

                error = AgentToolArguments.UnknownArgument(itemObject, ItemAllowed, name);
                if (error is not null) return false;

                var store = AgentToolArguments.ExactStoreOf(itemObject, "store");
                if (store is null)
                {
                    error = AgentToolArguments.StoreRequired("store", name);
                    return false;
                }

                // A missing id becomes an empty string so it fails the GUID test below. The empty
                // GUID is refused as well, so every Item carries a real id.
                var id = PageMutationArgumentsContract.ExactString(itemObject, "id")?.Trim() ?? string.Empty;
                if (!Guid.TryParse(id, out var itemId) || itemId == Guid.Empty)
                {
                    error = name + ".id must be the item's GUID; name items by path in paths";
                    return false;
                }

                if (!TryOptionalLanguage(itemObject["language"], name + ".language", out var itemLanguage, out error))
                    return false;
                if (!TryOptionalVersion(itemObject["version"], name + ".version", out var itemVersion, out error))
                    return false;

                arguments.Items.Add(new Item { Store = store, Id = itemId, Language = itemLanguage, Version = itemVersion });
            }
        }

        var pathsToken = payload["paths"];
        if (pathsToken is not null && pathsToken.Type != JTokenType.Null)
        {
            // One element refusing refuses the path list; a path that merely
            // resolves to nothing is a per-entry reason, not a refused list.
            if (!(pathsToken is JArray pathsArray)
                || pathsArray.Any(path => path.Type != JTokenType.String))
            {
                error = "paths must be an array of item paths";
                return false;
            }

            // Blank and whitespace-only paths are dropped silently. A list made only of blanks
            // counts as no paths, so 'store' then becomes forbidden rather than required.
            arguments.Paths = pathsArray.Select(path => ((string)path).Trim())
                .Where(path => path.Length > 0).ToList();
        }

        // This is the raw token, so it is read before deciding whether store is required or
        // forbidden. A store sent with items only is refused so its meaning stays unambiguous.
        var storeToken = payload.GetValue("store", StringComparison.Ordinal);
        if (arguments.Paths.Count > 0)
        {
            arguments.Store = AgentToolArguments.ExactStoreOf(payload, "store");
            if (arguments.Store is null)
            {
                error = "'store' is required with paths: the exact content store id the paths are resolved in, as item rows name it under 'store'";
                return false;
            }
        }
        else if (storeToken is not null && storeToken.Type != JTokenType.Null)
        {
            error = "'store' names the store of paths; with no paths, each items entry names its own store";
            return false;
        }

        if (!TryOptionalLanguage(payload["language"], "language", out var language, out error)) return false;
        arguments.Language = language;

        var limit = payload["limitPerItem"];
        if (limit is not null && limit.Type != JTokenType.Null)
        {
            // An integer token, or a float with no fractional part such as 5.0, is accepted; 5.5
            // is refused. The range check keeps the cast to int from overflowing. Zero and
            // negative values pass here and are left to the service's default and cap.
            if (limit.Type != JTokenType.Integer
                && (limit.Type != JTokenType.Float || Math.Abs((double)limit - Math.Round((double)limit)) >= double.Epsilon)
                || (double)limit < int.MinValue || (double)limit > int.MaxValue)
            {
                error = "limitPerItem must be a whole number (the service applies its default and its cap)";
                return false;
            }

            arguments.LimitPerItem = (int?)(double)limit;
        }

        // Checked last, so a malformed field is reported ahead of this emptiness check.
        if (arguments.Items.Count == 0 && arguments.Paths.Count == 0)
        {
            error = "Provide at least one items entry or path.";
            return false;
        }

        parsed = arguments;
        return true;
    }

    /// <summary>
    /// Resolves what the caller asked about to the clearance-filtered rows,
    /// identity references first and then paths, deduplicated on exact
    /// coordinate so the same item named both by identity and by path is
    /// one target.
    /// </summary>
    internal static List<ItemDescriptor> ResolveRequestedItems(
        Arguments arguments, Func<AgentItemRow, bool> mayRead, List<string> pathReasons)
    {
        var rows = new List<ItemDescriptor>();
        foreach (var item in arguments.Items)
        {
            // With no language, the item is read by id alone. With a language, an exact version
            // that is missing falls back to the latest (version 0); version 0 is never retried.
            var row = item.Language is null
                ? ContractAgentReads.ItemById(item.Store, item.Id)
                : ContractAgentReads.Describe(item.Store, item.Id, item.Language, item.Version)
                  ?? (item.Version > 0 ? ContractAgentReads.Describe(item.Store, item.Id, item.Language, 0) : null);
            // Rows the caller may not read are dropped silently, with no reason added, so their
            // existence is not revealed.
            if (row is not null && mayRead(row)) rows.Add(row.ToItemDescriptor());
        }

        foreach (var path in arguments.Paths)
        {
            // With no language, paths resolve in "en", unlike identity items, which use their own
            // default.
            var row = ContractAgentReads.ResolvePath(arguments.Store, path, arguments.Language ?? "en", out var refusal);
            if (row is not null && mayRead(row)) rows.Add(row.ToItemDescriptor());
            else if (refusal is not null) pathReasons.Add(refusal.Message);
        }

        // The key ignores case, so ids or languages that differ only in case collapse to one. The
        // first occurrence wins, which keeps identity rows ahead of path rows.
        return rows
            .GroupBy(item => $"{item.Database}|{item.Id}|{item.Language}|{item.Version}",
                StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
    }

    /// <summary>
    /// Absent or null means the item's own default language, which resolves
    /// per item; a language must be one exact locale and "*" is refused.
    /// </summary>
    private static bool TryOptionalLanguage(JToken token, string name, out string language, out string error)
    {
        language = null;
        error = null;
        if (token is null || token.Type == JTokenType.Null) return true;
        var value = token.Type == JTokenType.String ? ((string)token).Trim() : null;
        if (value == null || value == "*")
        {
            error = name + " must be one exact locale, or left out";
            return false;
        }

        // A blank string is accepted and treated the same as leaving the language out.
        language = value.Length == 0 ? null : value;
        return true;
    }

    /// <summary>Absent or null means the item's latest real version; zero says the same explicitly.</summary>
    private static bool TryOptionalVersion(JToken token, string name, out int version, out string error)
    {
        version = 0;
        error = null;
        if (token is null || token.Type == JTokenType.Null) return true;
        // Only JSON integers are accepted, so 2.0 is refused. Parsing as long catches values above
        // int.MaxValue.
        if (token.Type != JTokenType.Integer || !long.TryParse(token.ToString(), out var parsed) || parsed > int.MaxValue)
        {
            error = name + " must be an integer (0 for the latest)";
            return false;
        }

        // Negative versions are not refused; they clamp to 0, meaning latest.
        version = parsed > 0 ? (int)parsed : 0;
        return true;
    }
}
}
