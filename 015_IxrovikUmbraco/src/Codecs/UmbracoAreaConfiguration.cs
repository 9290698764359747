using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Codecs;

/// <summary>
/// One Umbraco Block Grid area: a slot a block can be dropped into, inside a block's
/// content <c>areas</c>.
///
/// <see cref="Key"/> is the area's own GUID; <see cref="Alias"/> is its authoring name.
/// The blocks the area admits are named by element type (<see cref="AllowedElementTypes"/>)
/// and by group (<see cref="AllowedGroups"/>).
/// </summary>
public sealed record UmbracoAreaConfiguration(
    Guid Key,
    string Alias,
    int? MinAllowed,
    int? MaxAllowed,
    int? ColumnSpan = null,
    IReadOnlyList<Guid>? AllowedElementTypes = null,
    IReadOnlyList<Guid>? AllowedGroups = null);

/// <summary>
/// One Umbraco Block Grid block configuration: a content element type a grid can hold, with its
/// paired <i>settings</i> element type where the block has one.
/// </summary>
public sealed record UmbracoBlockTypeConfiguration(
    Guid ContentElementTypeKey,
    Guid? SettingsElementTypeKey,
    bool AllowAtRoot,
    bool AllowInAreas,
    IReadOnlyList<UmbracoAreaConfiguration> Areas,
    Guid? GroupKey = null,
    string? Thumbnail = null);

/// <summary>
/// One Block Grid data type's configuration: where a block may sit, what may go in a given area
/// of which blocks, and how many.
///
/// Built from the data type's <c>gridColumns</c>/<c>blocks</c>/<c>validationLimit</c> config by
/// <see cref="From(UmbracoDataType)"/>.
/// </summary>
public sealed record UmbracoBlockConfiguration(
    IReadOnlyList<UmbracoBlockTypeConfiguration> Blocks,
    int? Min,
    int? Max,
    int? GridColumns = null)
{
    public static UmbracoBlockConfiguration From(UmbracoDataType dataType)
    {
        ArgumentNullException.ThrowIfNull(dataType);
        // A non-number or a value outside the Int32 range, such as 1e10 or 2.5, leaves the column
        // count null rather than failing the parse.
        int? gridColumns = dataType.Config("gridColumns") is { ValueKind: JsonValueKind.Number } g
            && g.TryGetInt32(out var gc) ? gc : null;
        // The blocks and limits come from the JSON overload; GridColumns is added afterwards
        // because that overload never sets it.
        return From(dataType.Config("blocks"), dataType.Config("validationLimit")) with
        {
            GridColumns = gridColumns,
        };
    }

    /// <summary>
    /// Parse Umbraco's block-configuration shapes: <c>blocks</c> =
    /// <c>[{contentElementTypeKey, settingsElementTypeKey?, areas: [{key, alias, minAllowed?,
    /// maxAllowed?, columnSpan?, specifiedAllowance?: [{groupKey?, elementTypeKey?}]}],
    /// allowAtRoot?, allowInAreas?, groupKey?, thumbnail?}]</c>;
    /// <c>validationLimit</c> = <c>{min?, max?}</c>. Only well-typed entries are kept — a malformed
    /// row stops at itself, not at the configuration around it. A row without a parseable
    /// <c>contentElementTypeKey</c> is no block and is skipped.
    /// </summary>
    public static UmbracoBlockConfiguration From(JsonElement? blocks, JsonElement? validationLimit = null)
    {
        var typed = new List<UmbracoBlockTypeConfiguration>();
        if (blocks is { ValueKind: JsonValueKind.Array } bb)
        {
            foreach (var entry in bb.EnumerateArray())
            {
                // A row without a valid contentElementTypeKey is not a block and is dropped whole,
                // along with its areas.
                if (entry.ValueKind != JsonValueKind.Object
                    || !Guid.TryParse(Str(entry, "contentElementTypeKey"), out var contentKey))
                    continue;

                var areas = new List<UmbracoAreaConfiguration>();
                if (entry.TryGetProperty("areas", out var aa) && aa.ValueKind == JsonValueKind.Array)
                {
                    foreach (var area in aa.EnumerateArray())
                    {
                        if (area.ValueKind != JsonValueKind.Object
                            || !Guid.TryParse(Str(area, "key"), out var areaKey))
                            continue;
                        var alias = Str(area, "alias");
                        // An area must have both a parseable key and a non-empty alias, otherwise
                        // the whole area is skipped while its block is kept.
                        if (alias is not { Length: > 0 })
                            continue;

                        // specifiedAllowance rows name either an element type or a group;
                        // an elementTypeKey takes precedence over a groupKey in the same row.
                        var types = new List<Guid>();
                        var groups = new List<Guid>();
                        if (area.TryGetProperty("specifiedAllowance", out var sa) && sa.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var listed in sa.EnumerateArray())
                            {
                                if (listed.ValueKind != JsonValueKind.Object)
                                    continue;
                                // A row carrying both keys counts only as an element type; its
                                // groupKey is dropped. A row with neither parseable key is
                                // skipped.
                                if (Guid.TryParse(Str(listed, "elementTypeKey"), out var listedType))
                                    types.Add(listedType);
                                else if (Guid.TryParse(Str(listed, "groupKey"), out var listedGroup))
                                    groups.Add(listedGroup);
                            }
                        }

                        areas.Add(new UmbracoAreaConfiguration(
                            areaKey,
                            alias,
                            Int(area, "minAllowed"),
                            Int(area, "maxAllowed"),
                            Int(area, "columnSpan"),
                            AllowedElementTypes: types,
                            AllowedGroups: groups));
                    }
                }

                typed.Add(new UmbracoBlockTypeConfiguration(
                    contentKey,
                    Guid.TryParse(Str(entry, "settingsElementTypeKey"), out var settingsKey) ? settingsKey : null,
                    AllowAtRoot: !entry.TryGetProperty("allowAtRoot", out var ar) || ar.ValueKind != JsonValueKind.False,
                    AllowInAreas: entry.TryGetProperty("allowInAreas", out var ai) && ai.ValueKind == JsonValueKind.True,
                    Areas: areas,
                    GroupKey: Guid.TryParse(Str(entry, "groupKey"), out var groupKey) ? groupKey : null,
                    Thumbnail: Str(entry, "thumbnail") is { } t && !string.IsNullOrWhiteSpace(t) ? t.Trim() : null));
            }
        }

        int? min = null;
        int? max = null;
        // Limits are read only from an object; any other shape leaves both Min and Max null.
        if (validationLimit is { ValueKind: JsonValueKind.Object } vl)
        {
            min = Int(vl, "min");
            max = Int(vl, "max");
        }

        return new UmbracoBlockConfiguration(typed, min, max);
    }

    /// <summary>The block configured for an instance's element type; <c>null</c> for a type this
    /// configuration does not admit.</summary>
    public UmbracoBlockTypeConfiguration? BlockType(Guid contentElementTypeKey) =>
        Blocks.FirstOrDefault(b => b.ContentElementTypeKey == contentElementTypeKey);

    /// <summary>
    /// The blocks that may sit at the top level of the grid.
    /// </summary>
    public IReadOnlyList<UmbracoBlockTypeConfiguration> AtRoot() =>
        Blocks.Where(b => b.AllowAtRoot).ToArray();

    /// <summary>The blocks an area admits: its authored allowance, or — when it names none — every
    /// block that may sit in an area at all. A block is in the allowance when its element type is
    /// listed or its <see cref="UmbracoBlockTypeConfiguration.GroupKey"/> names a listed group.</summary>
    public IReadOnlyList<UmbracoBlockTypeConfiguration> InArea(UmbracoAreaConfiguration area)
    {
        ArgumentNullException.ThrowIfNull(area);
        var types = area.AllowedElementTypes ?? Array.Empty<Guid>();
        var groups = area.AllowedGroups ?? Array.Empty<Guid>();
        // An area with no allowance rows, or whose rows all failed to parse, falls back to every
        // block that may sit in an area. An area listing only unknown keys therefore admits
        // nothing rather than everything.
        if (types.Count == 0 && groups.Count == 0)
            return Blocks.Where(b => b.AllowInAreas).ToArray();
        // An explicit allowance ignores AllowInAreas, so a listed block is admitted even when its
        // allowInAreas is false. A block without a GroupKey can match only by element type.
        return Blocks.Where(b => types.Contains(b.ContentElementTypeKey)
                                 || (b.GroupKey is { } group && groups.Contains(group))).ToArray();
    }

    /// <summary>
    /// Only a JSON string counts; a number or object under the same name reads as absent, so
    /// Guid.TryParse fails and the field is treated as missing.
    /// </summary>
    private static string? Str(JsonElement element, string name) =>
        element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Missing, non-numeric, fractional or out-of-range values all become null, so null means "not
    /// set" and is never distinguished from "invalid".
    /// </summary>
    private static int? Int(JsonElement element, string name) =>
        element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;
}
