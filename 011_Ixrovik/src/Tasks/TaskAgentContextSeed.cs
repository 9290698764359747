using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Models;
using Ixrovik.Operations;

namespace Ixrovik.Tasks;

/// <summary>
/// Parses the typed task-agent current-item context while still allowing
/// genuinely unrelated errors to propagate.
/// </summary>
public static class TaskAgentContextSeed
{
    public const string CurrentItemPropertyKey = "context.currentItemId";
    public const string CurrentItemRefPropertyKey = "context.currentItemRef";

    /// <summary>Returns the generation-scoped safe/default selection. A plain
    /// GUID from older clients is deliberately not a mutation authority.</summary>
    public static ItemDescriptor? ResolveCurrentItemRef(
        IReadOnlyDictionary<string, object>? propertiesByKey)
    {
        if (propertiesByKey == null ||
            !propertiesByKey.TryGetValue(CurrentItemRefPropertyKey, out object? raw) || raw == null)
            return null;
        try
        {
            // A string value is parsed as JSON; any other object is serialized into a JObject.
            JObject value = raw is string s ? JObject.Parse(s) : JObject.FromObject(raw);
            // Every field must have its exact JSON type. Only coordinateVersion 1 is accepted, and
            // version must be a non-negative int.
            if (value["coordinateVersion"]?.Type != JTokenType.Integer ||
                value["coordinateVersion"]!.ToString() != "1" ||
                value["database"]?.Type != JTokenType.String ||
                value["id"]?.Type != JTokenType.String ||
                value["language"]?.Type != JTokenType.String ||
                value["version"]?.Type != JTokenType.Integer ||
                !int.TryParse(value["version"]!.ToString(), out int version) || version < 0 ||
                !Guid.TryParse((string)value["id"]!, out Guid id))
                return null;
            // Validation failures surface as ArgumentException and turn into a null result.
            TaskContentCoordinates.Validate((string)value["database"]!, id, (string)value["language"]!);
            return new ItemDescriptor
            {
                Database = (string)value["database"]!,
                Id = id.ToString("D"),
                Language = (string)value["language"]!,
                Version = version
            };
        }
        catch (ArgumentException)
        {
            // Malformed or invalid references mean no selection rather than an error.
            return null;
        }
        catch (JsonException)
        {
            // Unparseable JSON also yields no selection. Other exception types propagate.
            return null;
        }
    }

    /// <summary>Returns the item id from the task-agent context properties, or
    /// null when absent/malformed — no broad catch so unrelated errors surface.</summary>
    public static string? ResolveCurrentItemId(
        IReadOnlyDictionary<string, object>? propertiesByKey)
    {
        if (propertiesByKey == null)
            return null;
        // Only a string holding a GUID counts; any other value type returns null.
        if (propertiesByKey.TryGetValue(CurrentItemPropertyKey, out object? raw) &&
            raw is string s && Guid.TryParse(s, out Guid parsed))
            return parsed.ToString("D");
        return null;
    }
}
