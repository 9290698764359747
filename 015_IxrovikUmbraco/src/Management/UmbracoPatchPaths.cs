using System;

namespace Ixrovik.Umbraco.Management;

/// <summary>JSON paths in the installation's filter syntax: <c>values</c> are addressed by alias, culture and segment, and a block by the property it sits on, the matching value entry and its own key. An alias containing a separator is refused.</summary>
public static class UmbracoPatchPaths
{
    /// <summary>
    /// The path to one value's own <c>value</c> field.
    /// </summary>
    public static string Value(string alias, string? culture, string? segment = null) =>
        Values(alias, culture, segment) + "/value";

    /// <summary>
    /// The path to the value entry.
    /// </summary>
    public static string Values(string alias, string? culture, string? segment = null) =>
        "/values[" + Filter(alias, culture, segment) + "]";

    /// <summary>
    /// The path to a value inside a block, in either its <c>contentData</c> or its <c>settingsData</c>.
    /// </summary>
    public static string BlockValue(string propertyAlias, string? propertyCulture, Guid blockKey, string blockValueAlias, string? blockValueCulture = null, string? propertySegment = null, string? blockValueSegment = null, bool settings = false, bool inRichText = false) =>
        Blocks(propertyAlias, propertyCulture, propertySegment, inRichText) + "/" + (settings ? "settingsData" : "contentData")
        + "[key=" + blockKey.ToString("D") + "]/values[" + Filter(blockValueAlias, blockValueCulture, blockValueSegment) + "]/value";

    /// <summary>
    /// The path to a block's value entry, without its <c>value</c> field.
    /// </summary>
    public static string BlockValueEntry(string propertyAlias, string? propertyCulture, Guid blockKey, string blockValueAlias, string? blockValueCulture = null, string? propertySegment = null, string? blockValueSegment = null, bool settings = false, bool inRichText = false)
    {
        // Every BlockValue path ends in this suffix, so cutting its length off leaves the entry
        // path.
        const string FieldOnly = "/value";
        var value = BlockValue(propertyAlias, propertyCulture, blockKey, blockValueAlias, blockValueCulture, propertySegment, blockValueSegment, settings, inRichText);
        // For example, ".../values[alias=x,culture=null,segment=null]/value" loses its last six
        // characters and ends at the closing bracket.
        return value[..^FieldOnly.Length];
    }

    /// <summary>
    /// The path where a new value entry is appended to a block's <c>values</c>.
    /// </summary>
    public static string BlockValueAppend(string propertyAlias, string? propertyCulture, Guid blockKey, string? propertySegment = null, bool settings = false, bool inRichText = false) =>
        Blocks(propertyAlias, propertyCulture, propertySegment, inRichText) + "/" + (settings ? "settingsData" : "contentData")
        + "[key=" + blockKey.ToString("D") + "]/values/-";

    /// <summary>
    /// A block inside rich text sits one level deeper, under the value's blocks, than a block
    /// editor's value does.
    /// </summary>
    private static string Blocks(string propertyAlias, string? propertyCulture, string? propertySegment, bool inRichText) =>
        Value(propertyAlias, propertyCulture, propertySegment) + (inRichText ? "/blocks" : "");

    /// <summary>
    /// The path to a variant's own <c>name</c>.
    /// </summary>
    public static string VariantName(string? culture, string? segment = null) =>
        "/variants[culture=" + (culture ?? "null") + ",segment=" + (segment ?? "null") + "]/name";

    /// <summary>
    /// Null culture and segment are written as the literal word null, so an invariant entry is
    /// matched as culture=null,segment=null rather than by leaving the field out.
    /// </summary>
    private static string Filter(string alias, string? culture, string? segment)
    {
        // These characters separate paths and filters, so an alias containing one would change
        // which entry the path selects; an empty alias is refused too.
        if (string.IsNullOrEmpty(alias) || alias.IndexOfAny(['/', '[', ']', '=', ',']) >= 0)
        {
            throw new ArgumentException("Not a property alias.", nameof(alias));
        }

        return $"alias={alias},culture={(culture ?? "null")},segment={(segment ?? "null")}";
    }
}
