/*
 * Strictly validates JSON arguments for the copy-item and move-items tools and turns them into
 * typed exact coordinates. Any unknown property or duplicated property name is rejected, and
 * coordinateVersion must be exactly 1. Each coordinate must give a store, a language, a GUID
 * itemId and an integer version, each checked by its JSON type with no coercion. Both public Try
 * methods stop at the first failure, return false with a message and leave parsed null. Copy
 * requires the source and target parent to be in the same store, and move requires 1 to 100
 * distinct items, all in the target parent's store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Ixrovik.Content;

namespace Ixrovik.Ai.Functions;

public static class StructuralItemMutationArgumentsContract
{
    /// <summary>
    /// These are the tool names. CurrentCoordinateVersion is the only coordinateVersion value that
    /// TryCoordinateVersion accepts.
    /// </summary>
    public const string CopyToolName = "copy-item";
    public const string MoveToolName = "move-items";
    public const int CurrentCoordinateVersion = 1;

    public static bool TryParseCopy(string json, out CopyArguments parsed, out string error)
    {
        parsed = null;
        // Because of short-circuiting, error holds the message from the first failing check. A
        // missing "source" is a null token, so it fails as "source must be one canonical object".
        if (!TryParseObject(json, new[] { "coordinateVersion", "source", "targetParent", "name", "copyChildren" }, out var root, out error)
            || !TryCoordinateVersion(root, out error)
            || !TryParseCoordinate(root["source"], "source", out var source, out error)
            || !TryParseCoordinate(root["targetParent"], "targetParent", out var targetParent, out error))
        {
            return false;
        }

        // The store comparison is ordinal, so "Master" and "master" count as different stores.
        if (!SameStore(source, targetParent))
        {
            error = "Copy source and target parent must belong to the same exact store";
            return false;
        }

        // The name is optional. If present, it must be a JSON string that is non-blank, has no
        // surrounding whitespace and has no NUL. For example, " Copy" fails, and a number or an
        // explicit JSON null also fails because ExactString returns null for non-strings.
        var name = ExactString(root, "name");
        if (root["name"] != null
            && (string.IsNullOrWhiteSpace(name) || name != name.Trim() || name.IndexOf('\0') >= 0))
        {
            error = "name must be an exact non-empty string when supplied";
            return false;
        }

        var copyChildren = false;
        // copyChildren defaults to false. A string such as "true" is rejected because only a JSON
        // boolean token is accepted.
        if (root["copyChildren"] != null)
        {
            if (root["copyChildren"].Type != JTokenType.Boolean)
            {
                error = "copyChildren must be a boolean when supplied";
                return false;
            }

            copyChildren = (bool)root["copyChildren"];
        }

        parsed = new CopyArguments
        {
            CoordinateVersion = CurrentCoordinateVersion,
            Source = source,
            TargetParent = targetParent,
            Name = name,
            CopyChildren = copyChildren
        };
        return true;
    }

    public static bool TryParseMove(string json, out MoveArguments parsed, out string error)
    {
        parsed = null;
        if (!TryParseObject(json, new[] { "coordinateVersion", "items", "targetParent" }, out var root, out error)
            || !TryCoordinateVersion(root, out error)
            || !TryParseCoordinate(root["targetParent"], "targetParent", out var targetParent, out error)
            || root["items"] is not JArray itemArray || itemArray.Count == 0)
        {
            // When items is missing, is not an array or is empty, every earlier check has passed
            // and error is still null, so ??= supplies this message; a message from an earlier
            // failure is kept.
            error ??= "At least one exact move item is required";
            return false;
        }

        // The limit is 100 items per call; an array of 101 items is rejected before any item is
        // parsed.
        if (itemArray.Count > 100)
        {
            error = "At most 100 move items are accepted in one call";
            return false;
        }

        var roots = new List<MoveRoot>();
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var token in itemArray)
        {
            // Each element must be an object with only the four coordinate keys;
            // TryParseCoordinate then validates the values.
            if (!TryParseObject(token, new[] { "store", "itemId", "language", "version" }, "Each move item", out var item, out error)
                || !TryParseCoordinate(item, "move item", out var coordinate, out error))
            {
                return false;
            }

            if (!SameStore(coordinate, targetParent))
            {
                error = "Every move item and the target parent must belong to the same exact store";
                return false;
            }

            // The key ignores language and version. For example, the same item GUID in store
            // "master" listed once for "en" and once for "de" is a duplicate. NUL cannot occur in
            // a validated store, so the separator cannot make two keys collide.
            var key = $"{coordinate.Store}\0{coordinate.ItemId:D}";
            if (!keys.Add(key))
            {
                error = "Duplicate exact move coordinates are not accepted";
                return false;
            }

            // The roots keep the input order of the array.
            roots.Add(new MoveRoot { Coordinate = coordinate });
        }

        parsed = new MoveArguments
        {
            CoordinateVersion = CurrentCoordinateVersion,
            Items = roots,
            TargetParent = targetParent
        };
        return true;
    }

    private static bool TryCoordinateVersion(JObject root, out string error)
    {
        error = null;
        // The value must be a JSON integer token equal to 1. The string "1" and the float 1.0 are
        // rejected, and so is an integer too large for long, because its parse fails.
        if (root["coordinateVersion"] is JValue version
            && version.Type == JTokenType.Integer
            && long.TryParse(root["coordinateVersion"].ToString(), out var value)
            && value == CurrentCoordinateVersion)
        {
            return true;
        }

        error = "coordinateVersion 1 is required; legacy structural mutation arguments are inactive";
        return false;
    }

    private static bool TryParseCoordinate(JToken token, string label, out ExactCoordinate parsed, out string error)
    {
        parsed = null;
        // The label names the coordinate in error messages, for example "targetParent requires an
        // exact language".
        if (!TryParseObject(token, new[] { "store", "itemId", "language", "version" }, label, out var value, out error))
        {
            return false;
        }

        var store = ExactString(value, "store");
        // The store must be a non-blank string of at most 450 characters, with no surrounding
        // whitespace and no NUL.
        if (string.IsNullOrWhiteSpace(store) || store.Length > 450 || store != store.Trim()
            || store.IndexOf('\0') >= 0)
        {
            error = $"{label} requires an exact content store identity";
            return false;
        }

        var language = ExactString(value, "language");
        // The language must be at most 50 characters, untrimmed text is refused, and "*" is
        // refused so that a wildcard cannot stand in for one exact language.
        if (string.IsNullOrWhiteSpace(language) || language.Length > 50 || language == "*"
            || language != language.Trim() || language.IndexOf('\0') >= 0)
        {
            error = $"{label} requires an exact language";
            return false;
        }

        var itemIdText = ExactString(value, "itemId");
        // itemId must be a JSON string holding a non-empty GUID. A path string fails
        // Guid.TryParse, and Guid.Empty is refused explicitly.
        if (string.IsNullOrWhiteSpace(itemIdText) || itemIdText != itemIdText.Trim()
            || !Guid.TryParse(itemIdText, out var itemId) || itemId == Guid.Empty)
        {
            error = $"{label} requires a non-empty item GUID; paths are inactive";
            return false;
        }

        // The range check makes the int cast below lossless. For example, 2147483647 is accepted
        // and 2147483648 or -1 is rejected.
        if (value["version"] is not JValue version || version.Type != JTokenType.Integer
            || !long.TryParse(value["version"].ToString(), out var versionNumber)
            || versionNumber < 0 || versionNumber > int.MaxValue)
        {
            error = $"{label} version must be a nonnegative integer";
            return false;
        }

        parsed = new ExactCoordinate
        {
            Store = store,
            ItemId = itemId,
            Language = language,
            Version = (int)versionNumber
        };
        return true;
    }

    private static bool TryParseObject(string json, IEnumerable<string> allowed,
        out JObject parsed, out string error)
    {
        parsed = null;
        try
        {
            // With DuplicatePropertyNameHandling.Error, input such as {"a":1,"a":2} throws. That,
            // malformed text, null input and a top-level array all end in the catch below.
            parsed = JObject.Parse(json, new JsonLoadSettings
            {
                DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
            });
        }
        catch
        {
            error = "One canonical structural mutation argument object is required";
            return false;
        }

        // Only top-level keys are checked here; nested coordinate objects are checked by their own
        // TryParseObject calls.
        return Only(parsed, allowed, "The structural mutation", out error);
    }

    private static bool TryParseObject(JToken token, IEnumerable<string> allowed, string label,
        out JObject parsed, out string error)
    {
        parsed = token as JObject;
        if (parsed == null)
        {
            error = $"{label} must be one canonical object";
            return false;
        }

        return Only(parsed, allowed, label, out error);
    }

    /// <summary>
    /// Only the first disallowed property is reported, and missing allowed properties are not
    /// treated as errors here.
    /// </summary>
    private static bool Only(JObject value, IEnumerable<string> allowed, string label, out string error)
    {
        var allowedSet = new HashSet<string>(allowed, StringComparer.Ordinal);
        var inactive = value.Properties().FirstOrDefault(property => !allowedSet.Contains(property.Name));
        if (inactive != null)
        {
            error = $"{label} contains inactive property '{inactive.Name}'";
            return false;
        }

        error = null;
        return true;
    }

    private static bool SameStore(ExactCoordinate left, ExactCoordinate right)
        => string.Equals(left.Store, right.Store, StringComparison.Ordinal);

    /// <summary>
    /// Only a string token counts. A number, boolean, null, object or absent key yields null, so
    /// callers treat them all as missing.
    /// </summary>
    private static string ExactString(JObject value, string name)
        => value[name] is JValue leaf && leaf.Type == JTokenType.String ? (string)value[name] : null;

    public sealed class ExactCoordinate
    {
        public string Store { get; set; }
        public Guid ItemId { get; set; }
        public string Language { get; set; }
        public int Version { get; set; }

        /// <summary>
        /// ToCoordinate wraps Store and ItemId in a ContentItemAddress and adds the language and
        /// version.
        /// </summary>
        public ContentEditCoordinate ToCoordinate()
            => new ContentEditCoordinate(new ContentItemAddress(Store, ItemId), Language, Version);
    }

    public sealed class MoveRoot
    {
        public ExactCoordinate Coordinate { get; set; }
    }

    public sealed class CopyArguments
    {
        public int CoordinateVersion { get; set; }
        public ExactCoordinate Source { get; set; }
        public ExactCoordinate TargetParent { get; set; }
        public string Name { get; set; }
        public bool CopyChildren { get; set; }
    }

    public sealed class MoveArguments
    {
        public int CoordinateVersion { get; set; }
        public IReadOnlyList<MoveRoot> Items { get; set; }
        public ExactCoordinate TargetParent { get; set; }
    }
}
