/*
 * Parses and validates create-item arguments strictly. Duplicate property names fail, each value
 * must have the exact JSON type expected, and strings with surrounding whitespace are rejected
 * rather than trimmed. TryParse checks fields in a fixed order and returns the first failure's
 * message with parsed left null. On success it fills Arguments, whose ToParentCoordinate builds
 * the coordinate of the parent the new item goes under.
 */
namespace Ixrovik.Ai.Functions;

using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Ixrovik.Content;

/// <summary>
///   The argument contract of the create-item tool: parses and validates
///   its exact JSON arguments.
/// </summary>
public static class CreateItemArgumentsContract
{
    public const string ToolName = "create-item";
    /// <summary>
    /// The only coordinate version TryParse accepts; any other value is rejected as legacy.
    /// </summary>
    public const int CurrentCoordinateVersion = 1;

    public sealed class Arguments
    {
        public int CoordinateVersion { get; set; }
        public string Store { get; set; }
        public Guid ParentItemId { get; set; }
        public string Language { get; set; }
        public int Version { get; set; }
        public string TypeKey { get; set; }
        public string Name { get; set; }
        public Guid? ItemId { get; set; }
        public Dictionary<string, string> InitialFields { get; set; }
        public bool IncludeCreatedDescendants { get; set; }
        /// <summary>
        /// The initializer default matches the parser's default of 100 when maxCreatedDescendants
        /// is absent or null.
        /// </summary>
        public int MaxCreatedDescendants { get; set; } = 100;

        /// <summary>
        /// Addresses the parent (store, ParentItemId, language, version), not the item to be
        /// created.
        /// </summary>
        public ContentEditCoordinate ToParentCoordinate() => new ContentEditCoordinate(
            new ContentItemAddress(Store, ParentItemId), Language, Version);
    }

    public static bool TryParse(string json, out Arguments parsed, out string error)
    {
        parsed = null;
        error = null;
        JObject value;
        // Any parse failure lands in the bare catch with one generic message, including duplicate
        // property names, malformed JSON or JSON that is not an object.
        try { value = JObject.Parse(json, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error }); }
        catch { error = "One exact create-item argument object is required"; return false; }
        // The token must be a JSON integer: the string "1" and the float 1.0 both fail before the
        // value is compared to 1.
        if (value["coordinateVersion"]?.Type != JTokenType.Integer ||
            !long.TryParse(value["coordinateVersion"].ToString(), out long coordinateVersion) ||
            coordinateVersion != CurrentCoordinateVersion)
        {
            error = "coordinateVersion 1 is required; legacy create-item arguments are inactive";
            return false;
        }

        string store = ExactString(value, "store");
        // The store must be non-blank, at most 450 characters, free of surrounding whitespace, and
        // free of NUL characters.
        if (string.IsNullOrWhiteSpace(store) || store.Length > 450 || store != store.Trim() || store.IndexOf('\0') >= 0) { error = "An exact parent content store identity is required"; return false; }
        string language = ExactString(value, "language");
        // The same rules, capped at 50 characters, and the wildcard "*" is refused.
        if (string.IsNullOrWhiteSpace(language) || language.Length > 50 || language == "*" ||
            language != language.Trim() || language.IndexOf('\0') >= 0) { error = "An exact parent language is required"; return false; }
        if (!TryNonEmptyGuid(value, "parentItemId", out Guid parentItemId))
        {
            error = "parentItemId must be the parent's exact item GUID as a tool returned it (a path, a name or an empty id is not accepted)";
            return false;
        }
        // Limited to 0 through int.MaxValue, so the (int) cast when building Arguments keeps the
        // value.
        if (value["version"]?.Type != JTokenType.Integer ||
            !long.TryParse(value["version"].ToString(), out long version) || version < 0 || version > int.MaxValue)
        { error = "Parent version must be a nonnegative integer (0 means latest)"; return false; }
        string typeKey = ExactString(value, "typeKey");
        if (string.IsNullOrWhiteSpace(typeKey) || typeKey.Length > 450 || typeKey != typeKey.Trim() || typeKey.IndexOf('\0') >= 0)
        { error = "A non-empty typeKey of a template or branch in the declared store is required (the typeKey get-insertoptions answers); names, paths and legacy templateId arguments are inactive"; return false; }
        // Unlike store and typeKey, the name has no length cap here.
        string name = ExactString(value, "name");
        if (string.IsNullOrWhiteSpace(name) || name != name.Trim() || name.IndexOf('\0') >= 0)
        { error = "An exact non-empty item name is required"; return false; }

        Guid? itemId = null;
        // itemId is optional: absent or null leaves it null, but any other value must pass the
        // GUID rules or the whole parse fails.
        if (value.TryGetValue("itemId", StringComparison.Ordinal, out var itemToken) && itemToken.Type != JTokenType.Null)
        {
            if (!TryNonEmptyGuid(value, "itemId", out Guid parsedItemId))
            { error = "itemId must be a non-empty GUID when supplied"; return false; }
            itemId = parsedItemId;
        }

        Dictionary<string, string> fields = null;
        if (value.TryGetValue("initialFields", StringComparison.Ordinal, out var fieldsToken) && fieldsToken.Type != JTokenType.Null)
        {
            if (fieldsToken.Type != JTokenType.Object)
            { error = "initialFields must be an object whose values are strings or null"; return false; }
            // Ordinal keys. Duplicates cannot reach this loop, because the parse already rejected
            // duplicate property names.
            fields = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (JProperty property in ((JObject)fieldsToken).Properties())
            {
                if (string.IsNullOrWhiteSpace(property.Name) || property.Name.IndexOf('\0') >= 0 ||
                    (property.Value.Type != JTokenType.String && property.Value.Type != JTokenType.Null))
                { error = "initialFields must use non-empty field names or IDs and string or null values"; return false; }
                // A null value is kept as a null entry rather than dropped.
                fields[property.Name] = property.Value.Type == JTokenType.Null ? null : (string)property.Value;
            }
        }

        bool includeDescendants = false;
        if (value.TryGetValue("includeCreatedDescendants", StringComparison.Ordinal, out var descendantsToken) &&
            descendantsToken.Type != JTokenType.Null)
        {
            if (descendantsToken.Type != JTokenType.Boolean)
            { error = "includeCreatedDescendants must be a boolean"; return false; }
            includeDescendants = (bool)descendantsToken;
        }

        int maxDescendants = 100;
        if (value.TryGetValue("maxCreatedDescendants", StringComparison.Ordinal, out var maxToken) && maxToken.Type != JTokenType.Null)
        {
            // Only the int range is enforced, so 0 and negative counts are accepted, while
            // 5000000000 is rejected.
            if (maxToken.Type != JTokenType.Integer || !long.TryParse(maxToken.ToString(), out long parsedMax) ||
                parsedMax < int.MinValue || parsedMax > int.MaxValue)
            { error = "maxCreatedDescendants must be an integer"; return false; }
            maxDescendants = (int)parsedMax;
        }

        parsed = new Arguments
        {
            CoordinateVersion = CurrentCoordinateVersion, Store = store, ParentItemId = parentItemId,
            Language = language, Version = (int)version, TypeKey = typeKey, Name = name,
            ItemId = itemId, InitialFields = fields,
            IncludeCreatedDescendants = includeDescendants, MaxCreatedDescendants = maxDescendants
        };
        return true;
    }

    /// <summary>
    /// Returns null for any non-string token. A number such as 5 therefore fails the blank checks
    /// that follow.
    /// </summary>
    private static string ExactString(JObject value, string name) =>
        value[name]?.Type == JTokenType.String ? (string)value[name] : null;

    /// <summary>
    /// The value must be a string without surrounding whitespace that Guid.TryParse accepts and
    /// that is not Guid.Empty. Non-string tokens, names and paths all fail.
    /// </summary>
    private static bool TryNonEmptyGuid(JObject value, string name, out Guid parsed)
    {
        parsed = Guid.Empty;
        string raw = ExactString(value, name);
        return !string.IsNullOrWhiteSpace(raw) && raw == raw.Trim() &&
            Guid.TryParse(raw, out parsed) && parsed != Guid.Empty;
    }
}
