using System;
using System.Text.Json.Nodes;

namespace Ixrovik.Umbraco.Management;

/// <summary>One operation of a JSON patch list sent to the installation's management interface.</summary>
/// <param name="Op">'replace', 'add' or 'remove'.</param>
/// <param name="Path">A path in the installation's filter syntax, as composed by <see cref="UmbracoPatchPaths"/>.</param>
/// <param name="Value">The new value; always null in a removal.</param>
public sealed record UmbracoPatchOperation(string Op, string Path, JsonNode? Value)
{
    /// <summary>
    /// Replaces the value at the path.
    /// </summary>
    public static UmbracoPatchOperation Replace(string path, JsonNode? value) => new("replace", path, value);

    /// <summary>
    /// Adds the value at the path; a final '-' segment appends it.
    /// </summary>
    public static UmbracoPatchOperation Add(string path, JsonNode? value) => new("add", path, value);

    /// <summary>
    /// Removes the value at the path.
    /// </summary>
    public static UmbracoPatchOperation Remove(string path) => new("remove", path, null);

    /// <summary>
    /// Appends a new value entry with the given alias, culture and segment.
    /// </summary>
    public static UmbracoPatchOperation AddValue(string alias, string? culture, string? segment, JsonNode? value) =>
        new("add", "/values/-", new JsonObject
        {
            ["alias"] = alias,
            ["culture"] = culture,
            ["segment"] = segment,
            ["value"] = value?.DeepClone(),
        });

    /// <summary>
    /// Replaces the value of an existing entry, or appends a new entry when there is none.
    /// </summary>
    public static UmbracoPatchOperation SetValue(string alias, string? culture, string? segment, JsonNode? value, bool entryExists) =>
        entryExists
            ? Replace(UmbracoPatchPaths.Value(alias, culture, segment), value)
            : AddValue(alias, culture, segment, value);

    /// <summary>
    /// Builds the object sent in the patch list; the record itself stays unchanged, and each call
    /// gives a fresh object.
    /// </summary>
    internal JsonObject ToJson()
    {
        var patchOperation = new JsonObject { ["op"] = Op, ["path"] = Path };
        // A removal carries no value field at all, rather than a null one, so the op name decides
        // whether the key is written.
        if (!string.Equals(Op, "remove", StringComparison.Ordinal))
        {
            // The value is cloned because a JsonNode can belong to only one parent, and the
            // record's node may be serialized more than once or reused by the caller.
            patchOperation["value"] = Value?.DeepClone();
        }

        return patchOperation;
    }
}
