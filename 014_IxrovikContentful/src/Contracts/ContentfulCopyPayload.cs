/*
 * Turns a copy command's record into a marked JSON string and back. Write serializes the kind, the
 * per-item flag and each copied entry behind a fixed prefix. TryRead checks the prefix, parses the
 * JSON and rebuilds the entries, and it answers false instead of throwing on text it cannot
 * accept.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Ixrovik.Contentful.Contracts;

// This provider writes the ledger entry for the mutations one command makes. This is its small
// private record: the marker says which action was recorded, and the entries say which copied
// items and generated fields can be cleared.
internal sealed class ContentfulCopyPayload
{
    /// <summary>
    /// Every written record starts with this marker, and TryRead rejects text without it, using an
    /// ordinal comparison, before any parsing.
    /// </summary>
    private const string Prefix = "contentful-copy:";
    private ContentfulCopyPayload(
        ContentfulCopyPayloadKind kind, bool perItem,
        IReadOnlyList<ContentfulCopiedEntry> entries)
    {
        Kind = kind; PerItem = perItem; Entries = entries;
    }

    public ContentfulCopyPayloadKind Kind { get; }
    // Records are written per item; older batches remain a whole-command record.
    public bool PerItem { get; }
    public IReadOnlyList<ContentfulCopiedEntry> Entries { get; }

    public static string Write(
        ContentfulCopyPayloadKind kind, bool perItem, IReadOnlyList<ContentfulCopiedEntry> entries)
    {
        // An empty record is refused here, and TryRead likewise rejects an empty entries array, so
        // a readable record always names at least one entry.
        if (entries is null || entries.Count == 0)
            throw new ArgumentException("A copy names what it made.", nameof(entries));
        var list = new JsonArray();
        // Ids are written in the "N" form, 32 hex digits with no hyphens, the only form TryRead's
        // TryParseExact accepts. Fields are deep-cloned because a JSON node that already has a
        // parent cannot be added to a second one.
        foreach (var entry in entries)
            list.Add(new JsonObject
            {
                ["source"] = entry.SourceItemId.ToString("N"),
                ["item"] = entry.ItemId.ToString("N"),
                ["type"] = entry.ContentTypeId,
                ["name"] = entry.Name,
                ["parent"] = entry.ParentItemId.ToString("N"),
                ["locale"] = entry.Locale,
                ["revision"] = entry.Revision,
                ["depth"] = entry.Depth,
                ["fields"] = entry.Fields.DeepClone(),
            });
        return Prefix + new JsonObject
        {
            // Any kind other than Made is written as "unmade".
            ["kind"] = kind == ContentfulCopyPayloadKind.Made ? "made" : "unmade",
            ["perItem"] = perItem,
            ["entries"] = list,
        }.ToJsonString();
    }

    public static bool TryRead(string? text, out ContentfulCopyPayload? payload)
    {
        payload = null;
        if (text is null || !text.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        try
        {
            var root = JsonNode.Parse(text[Prefix.Length..]) as JsonObject;
            if (root?["entries"] is not JsonArray array || array.Count == 0) return false;
            // An unknown or missing kind maps to null, and the read fails rather than picking a
            // default.
            var kind = root["kind"]?.GetValue<string>() switch
            {
                "made" => (ContentfulCopyPayloadKind?)ContentfulCopyPayloadKind.Made,
                "unmade" => ContentfulCopyPayloadKind.Unmade,
                _ => null,
            };
            if (kind is null) return false;
            var entries = new List<ContentfulCopiedEntry>();
            foreach (var node in array)
            {
                // One malformed entry fails the whole record, and no partial list is returned. A
                // value of the wrong JSON kind, such as a number where a string belongs, throws
                // from GetValue and is caught below as false.
                if (node is not JsonObject item ||
                    item["fields"] is not JsonObject fields ||
                    !Guid.TryParseExact(item["source"]?.GetValue<string>(), "N", out var source) ||
                    !Guid.TryParseExact(item["item"]?.GetValue<string>(), "N", out var itemId) ||
                    !Guid.TryParseExact(item["parent"]?.GetValue<string>(), "N", out var parent) ||
                    item["type"]?.GetValue<string>() is not { Length: > 0 } type ||
                    item["name"]?.GetValue<string>() is not { Length: > 0 } name ||
                    item["locale"]?.GetValue<string>() is not { Length: > 0 } locale ||
                    item["revision"]?.GetValue<string>() is not { Length: > 0 } revision ||
                    item["depth"]?.GetValue<int>() is not { } depth)
                    return false;
                // The record stores nothing for the third and last arguments, so they are rebuilt
                // as the item id in "N" form and null.
                entries.Add(new ContentfulCopiedEntry(source, itemId, itemId.ToString("N"), type, name, parent, locale, revision, fields.DeepClone().AsObject(), depth, null));
            }
            // A record without perItem reads as false.
            payload = new ContentfulCopyPayload(kind.Value, root["perItem"]?.GetValue<bool>() ?? false, entries);
            return true;
        }
        catch (Exception) { return false; }
    }
}
