namespace Ixrovik.Ai.Functions;

using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Shared argument handling for agent content-tool calls: strict parsing, exact property matching,
/// and exact store addressing.
/// </summary>
public static class AgentToolArguments
{
    /// <summary>
    /// Largest store name accepted as an exact address: longer input is refused before any registry or
    /// store comparison, so a hostile call cannot burn time in the matching loops.
    /// </summary>
    public const int MaxStoreLength = 450;

    /// <summary>
    /// Parses a tool-call argument document into a JSON object, or returns null when it is missing,
    /// empty, invalid JSON, contains duplicate property names, or is not a JSON object — so a caller
    /// cannot pass security arguments ("unsafe", "approved", "store") more than once and have one
    /// parser honour a property the other read last.
    /// </summary>
    public static JObject ParseObject(string json)
    {
        // Missing or blank input is treated exactly like malformed JSON, yielding null with no
        // distinction.
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            // Duplicate property names throw here and so return null. JObject.Parse also rejects
            // any top-level value that is not an object.
            return JObject.Parse(json,
                new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
        }
        catch (Exception)
        {
            // Every parse failure collapses to null, so callers report a single invalid-arguments
            // error.
            return null;
        }
    }

    /// <summary>
    /// Returns the first property of the argument object that is not one of the allowed names (exact,
    /// case-sensitive match, as the schema declares it), or null when every property is recognised or
    /// the arguments are null. A typo of a security argument such as "unsafe" must be refused
    /// rather than silently ignored.
    /// </summary>
    /// <param name="value">Parsed arguments, as <see cref="ParseObject"/> returns.</param>
    /// <param name="allowed">The exact, case-sensitive property names the call accepts.</param>
    /// <param name="where">An array element being checked, such as "sections[3]", or null for the root.</param>
    public static string UnknownArgument(JObject value, IReadOnlyCollection<string> allowed, string where = null)
    {
        // Ordinal comparison means "Store" is reported as unknown when only "store" is allowed. A
        // null object yields no unknown argument.
        var unknown = value?.Properties().FirstOrDefault(property => !allowed.Contains(property.Name, StringComparer.Ordinal));
        if (unknown == null)
            return null;

        // Example: "Unknown argument 'Store' in sections[3]. The arguments are: store, id."
        return $"Unknown argument '{unknown.Name}'" + (string.IsNullOrEmpty(where) ? string.Empty : $" in {where}") +
               ". The arguments are: " + string.Join(", ", allowed) + ".";
    }

    /// <summary>
    /// True when a store value is usable as an exact store address: present, no longer than
    /// <see cref="MaxStoreLength"/> (checked before anything else touches it), and byte-exact — no
    /// surrounding whitespace and no NUL character. A malformed value names nothing, so callers
    /// stop with <see cref="StoreNotRegistered"/>.
    /// </summary>
    public static bool IsExactStore(string store)
    {
        // The length test runs before Trim and IndexOf so that oversized input is never scanned in
        // full. Values with leading or trailing whitespace, or containing NUL, are refused instead
        // of normalised.
        return !string.IsNullOrWhiteSpace(store)
            && store.Length <= MaxStoreLength
            && store == store.Trim()
            && store.IndexOf('\0') < 0;
    }

    /// <summary>
    /// The named property's string value when it is a string usable as an exact store address
    /// (<see cref="IsExactStore"/>); null when the property is absent, not a string, or malformed.
    /// </summary>
    public static string ExactStoreOf(JObject value, string name)
    {
        // An ordinal lookup, so a differently-cased 'store' property is not read.
        var token = value?.GetValue(name, StringComparison.Ordinal);
        // A store sent as a number or boolean yields null rather than being converted to a string.
        var store = token?.Type == JTokenType.String ? (string)token : null;
        return IsExactStore(store) ? store : null;
    }

    /// <summary>
    /// The refusal <paramref name="entries"/> needs, or null when it is acceptable: an absent or null
    /// value is accepted unless the call requires one; otherwise it must be an array — non-empty when
    /// required — whose every element is an object carrying only <paramref name="allowed"/> names and
    /// an exact 'store'.
    /// </summary>
    public static string EntriesRefusal(JToken entries, string name,
        IReadOnlyCollection<string> allowed, bool required)
    {
        // Absent and JSON null are handled alike. They are refused only when the entries are
        // required.
        if (entries == null || entries.Type == JTokenType.Null)
            return required
                ? $"{name} array is required and must not be empty"
                : null;

        // A non-array value is always refused. An empty array is refused only when the entries are
        // required.
        if (entries is not JArray array || (required && array.Count == 0))
            return $"{name} must be an array of objects {{{string.Join(", ", allowed)}}}" +
                   (required ? " and must not be empty" : string.Empty);

        // Stops at the first bad element and names it by index, so only one fault is reported per
        // call.
        for (var index = 0; index < array.Count; index++)
        {
            var where = $"{name}[{index}]";
            if (array[index] is not JObject entry)
                return $"{where} must be an object {{{string.Join(", ", allowed)}}}";

            var unknown = UnknownArgument(entry, allowed, where);
            if (unknown != null)
                return unknown;

            // Every entry must carry its own exact store. There is no default inherited from
            // elsewhere in the call.
            if (ExactStoreOf(entry, "store") == null)
                return StoreRequired("store", where);
        }

        return null;
    }

    /// <summary>Refusal text for an item reference that names no store address at all.</summary>
    public static string StoreRequired(string name, string where = null)
    {
        return $"'{name}'" + (string.IsNullOrEmpty(where) ? string.Empty : $" in {where}") +
               " is required: an exact content store id, as item rows name it under 'store'.";
    }

    /// <summary>Refusal text for a store reference that resolves to no registered store.</summary>
    public static string StoreNotRegistered(string store)
    {
        return $"No content store is registered as '{store}'. Name the store exactly as the item's rows " +
               "name it under 'store'.";
    }
}
