/*
 * Reads and builds the reserved owner Link field on Contentful content types and entries.
 * OwnerLinkOf finds the field only when its id matches the configured name exactly, it is not
 * omitted, and it has the parent-link shape. WritableOwnerLinkOf also rejects disabled fields, and
 * OwnerCells uses it to build a default-locale Entry link pointing at a page. StoreSetLinks maps
 * the parent and owner link ids to explanations of why the store sets them itself. The two
 * LinkedEntryId overloads pull the target entry id out of a link value, given either as a
 * JsonElement cell or as a locale-keyed JsonNode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.Json;
using Ixrovik.Contentful.Cda;

namespace Ixrovik.Contentful;

/// <summary>
/// Lookups for the reserved <c>ownerPage</c> Link field on a content type, which names the page an item
/// belongs to.
/// </summary>
internal static class ContentfulOwnership
{
    /// <summary>
    /// A blank owner field name returns null without scanning the fields. The id match is ordinal,
    /// so "OwnerPage" does not match "ownerPage".
    /// </summary>
    internal static CdaContentTypeField? OwnerLinkOf(
        CdaContentType type, string ownerField) =>
        string.IsNullOrWhiteSpace(ownerField) ? null : type.Fields.FirstOrDefault(field =>
            string.Equals(field.Id, ownerField, StringComparison.Ordinal) && !field.Omitted && ContentfulPlacement.IsParentLinkShape(field.Type, field.LinkType));

    internal static CdaContentTypeField? WritableOwnerLinkOf(
        CdaContentType type, string ownerField) =>
        OwnerLinkOf(type, ownerField) is { Disabled: false } field ? field : null;

    internal static IReadOnlyDictionary<string, string> StoreSetLinks(CdaContentType type, Contracts.IContentfulPilotEntries entries)
    {
        var links = new Dictionary<string, string>(StringComparer.Ordinal);
        var parent = ContentfulPlacement.ParentLinkOf(type, entries.ParentLinkField);
        if (parent is not null)
        {
            links[parent.Id] =
                "The parent link: set from the parent when the item is created; use a move to change an item's parent.";
        }

        var owner = OwnerLinkOf(type, entries.OwnerLinkField);
        if (owner is not null)
        {
            // TryAdd keeps the parent text when the parent and owner links resolve to the same
            // field id; it neither throws nor overwrites.
            links.TryAdd(owner.Id,
                "The owner link: set to the page the item was made on; removing the item from that page deletes it when nothing else uses it.");
        }

        return links;
    }

    internal static string? OwnerSysIdOf(
        ContentfulRawFields? values, CdaContentTypeField? ownerLink, string defaultLocale)
    {
        if (values is null || ownerLink is null)
        {
            return null;
        }

        // Only the default-locale cell is read, and a missing cell gives null.
        return values.TryGetValue(ownerLink.Id, defaultLocale, out var cell)
            ? LinkedEntryId(cell)
            : null;
    }

    internal static string? LinkedEntryId(JsonElement cell)
    {
        // A non-object cell, a missing sys, a linkType other than "Entry" (for example "Asset") or
        // a non-string id all return null.
        if (cell.ValueKind != JsonValueKind.Object ||
            !cell.TryGetProperty("sys", out var sys) || sys.ValueKind != JsonValueKind.Object ||
            !sys.TryGetProperty("linkType", out var linkType) || linkType.GetString() != "Entry" ||
            !sys.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return id.GetString();
    }

    internal static string? LinkedEntryId(JsonNode? field, string locale)
    {
        // Walks field[locale].sys, so a missing locale or a non-Entry link gives null.
        return field is JsonObject { } shape &&
               shape[locale] is JsonObject { } localized &&
               localized["sys"] is JsonObject { } sys &&
               (string?)sys["linkType"] == "Entry"
            ? (string?)sys["id"]
            : null;
    }

    internal static JsonObject? OwnerCells(
        CdaContentType blockType, string ownerField, string pageSysId, string defaultLocale)
    {
        var owner = WritableOwnerLinkOf(blockType, ownerField);
        // Returns null when the type has no writable owner link. Otherwise the result is {ownerId:
        // {locale: {sys: {type: "Link", linkType: "Entry", id: pageSysId}}}}, ready to merge into
        // an entry's fields.
        return owner is null ? null : new JsonObject
        {
            [owner.Id] = new JsonObject
            {
                [defaultLocale] = new JsonObject
                {
                    ["sys"] = new JsonObject
                    {
                        ["type"] = "Link",
                        ["linkType"] = "Entry",
                        ["id"] = pageSysId
                    }
                }
            }
        };
    }
}
