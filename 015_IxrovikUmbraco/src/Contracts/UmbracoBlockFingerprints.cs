using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Ixrovik.Umbraco.Codecs;
using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Contracts;

/// The serving side of what `UmbracoBlockEntry.Fingerprint` pairs
/// with: the hashes of every block in a value, read back under the
/// revision the selection echoes — never recomputed against the
/// store, which would let an older selection hash differently from
/// its own edit.
///
/// Bounded. One document's revisions are tiny; they are bounded
/// against a long-running host anyway.
internal sealed class UmbracoBlockFingerprints
{
    /// <summary>
    /// Upper bound on the number of (document, revision) pairs held before the whole map is dropped
    /// and refilled from empty.
    /// </summary>
    public const int Capacity = 1024;

    private readonly ConcurrentDictionary<(Guid Document, long Revision), IReadOnlyDictionary<Guid, string>> _held = new();

    public void Note(Guid documentId, long? revision, IReadOnlyList<UmbracoValue> values)
    {
        // A read with no revision cannot be echoed back by a selection, so nothing is recorded for
        // it.
        if (revision is not long held)
            return;
        // Reaching capacity clears every entry rather than evicting one; a fingerprint asked for
        // after a clear comes back null until its revision is noted again.
        if (_held.Count >= Capacity)
            _held.Clear();
        // A second note for the same document and revision replaces the earlier hashes.
        _held[(documentId, held)] = Of(values);
    }

    /// <summary>The hash of one block as it stood at a revision this
    /// serving side has seen — no other material form exists.</summary>
    public string? At(Guid documentId, long revision, Guid blockKey)
        => _held.TryGetValue((documentId, revision), out var held)
            ? held.GetValueOrDefault(blockKey)
            : null;

    /// <summary>The hash of every block in a value, by key — over the
    /// same slice `UmbracoBlockEdits.Place` writes, so a fingerprint
    /// round-trips to its block.</summary>
    public static IReadOnlyDictionary<Guid, string> Of(IReadOnlyList<UmbracoValue> values)
    {
        var found = new Dictionary<Guid, string>();
        foreach (var value in values)
        {
            var json = value.EditorAlias switch
            {
                "Umbraco.BlockGrid" or "Umbraco.BlockList"
                    when value.Value.ValueKind == System.Text.Json.JsonValueKind.Object
                        => System.Text.Json.Nodes.JsonNode.Parse(value.Value.GetRawText()) as System.Text.Json.Nodes.JsonObject,
                "Umbraco.RichText"
                    when value.Value.ValueKind == System.Text.Json.JsonValueKind.Object
                        && value.Value.TryGetProperty("blocks", out var blocks)
                        && blocks.ValueKind == System.Text.Json.JsonValueKind.Object
                        => System.Text.Json.Nodes.JsonNode.Parse(blocks.GetRawText()) as System.Text.Json.Nodes.JsonObject,
                _ => null,
            };
            // Values with no recognised layout alias are skipped, so only grid, list and rich-text
            // block values yield fingerprints.
            if (json is null || UmbracoBlockEdits.LayoutAliasOf(json) is null)
                continue;
            foreach (var key in ContentKeys(json))
            {
                // Keys that occur in contentData but cannot be located in the layout get no
                // fingerprint and are left out of the map.
                var fingerprint = Of(json, key);
                if (fingerprint is not null)
                    found[key] = fingerprint;
            }
        }
        return found;
    }

    /// <summary>A fingerprint over one block: each of its content
    /// entries with the cultures and segments it is exposed for, and
    /// each of its settings entries. `null` when the block cannot be
    /// located in the value.</summary>
    public static string? Of(System.Text.Json.Nodes.JsonObject value, Guid blockKey)
    {
        // A block key absent from the layout yields null rather than a hash of nothing.
        if (UmbracoBlockEdits.Locate(value, blockKey) is not var (items, index))
            return null;

        var block = (System.Text.Json.Nodes.JsonObject)items[index];
        var text = new StringBuilder();
        foreach (var contentKey in UmbracoBlockEdits.ContentKeysOf(block))
        {
            // Each field ends with '|', so an empty entry still takes a place and adjacent keys
            // cannot run together into the same text.
            text.Append(contentKey.ToString("N")).Append('|').Append(Entry(value, "contentData", "key", contentKey)).Append('|');
            // Culture/segment pairs are sorted ordinally, so the order of the expose list never
            // changes the hash; a missing culture or segment is written as the literal "null".
            var exposed = Entries(value, "expose", "contentKey", contentKey)
                .Select(e => (e["culture"]?.ToJsonString() ?? "null") + "/" + (e["segment"]?.ToJsonString() ?? "null"))
                .OrderBy(c => c, StringComparer.Ordinal);
            text.Append(string.Join(",", exposed)).Append('|');
        }
        // Settings are hashed after all content, in the order the block lists its settings keys.
        foreach (var settingsKey in UmbracoBlockEdits.SettingsKeysOf(block))
            text.Append(settingsKey.ToString("N")).Append('|').Append(Entry(value, "settingsData", "key", settingsKey)).Append('|');
        return Hash(text.ToString());
    }

    /// <summary>A fingerprint over one block's settings member and its
    /// span. `null` when the block carries no span and has no
    /// settings either — never a hash of an empty string, which every
    /// such block would share and so could not name one edit.
    /// The span's dimensions ride in along: resizing changes that
    /// block's presentation on every screen the grid renders, and
    /// nothing else it carries.</summary>
    public static string? SettingsOf(System.Text.Json.Nodes.JsonObject value, Guid blockKey)
    {
        if (UmbracoBlockEdits.Locate(value, blockKey) is not var (items, index))
            return null;
        var block = (System.Text.Json.Nodes.JsonObject)items[index];
        // With neither span present this is exactly "x", which the return below tests for; a block
        // with only columnSpan 4 gives "4x".
        var span = block["columnSpan"]?.ToJsonString() + "x" + block["rowSpan"]?.ToJsonString();
        var settingsKey = UmbracoBlockEdits.KeyOf(block, "settingsKey");
        // A block without a settingsKey contributes an empty settings part.
        var settings = settingsKey is Guid held ? Entry(value, "settingsData", "key", held) : "";
        return span == "x" && settings.Length == 0 ? null : Hash(span + "|" + settings);
    }

    /// <summary>
    /// Entries without a parseable key are dropped; a missing or non-array contentData gives no
    /// keys.
    /// </summary>
    private static IEnumerable<Guid> ContentKeys(System.Text.Json.Nodes.JsonObject value)
        => value["contentData"] is System.Text.Json.Nodes.JsonArray list
            ? list.OfType<System.Text.Json.Nodes.JsonObject>().Select(e => UmbracoBlockEdits.KeyOf(e, "key")).OfType<Guid>()
            : [];

    /// <summary>Every entry of a list naming one key in the given
    /// member, in the list's own order.</summary>
    private static IEnumerable<System.Text.Json.Nodes.JsonObject> Entries(
        System.Text.Json.Nodes.JsonObject value, string list, string member, Guid key)
        => value[list] is System.Text.Json.Nodes.JsonArray array
            ? array.OfType<System.Text.Json.Nodes.JsonObject>().Where(e => UmbracoBlockEdits.KeyOf(e, member) == key)
            : [];

    /// The serialised `contentData`/`settingsData` entry for one key
    /// — its element type and its non-null values, ordered — not the
    /// entry's position in its Umbraco array: Umbraco reorders
    /// `contentData` on read, so a same-content selection back from a
    /// concurrent save and the save itself must fingerprint alike.
    /// Empty when no entry carries the key.
    private static string Entry(System.Text.Json.Nodes.JsonObject value, string list, string member, Guid key)
    {
        // Only the first entry with a matching key is hashed; any duplicates after it are ignored.
        var entry = Entries(value, list, member, key).FirstOrDefault();
        if (entry is null)
            return "";
        // Null values are left out, so a property set to null and an absent property fingerprint
        // alike.
        string[] pick = entry["values"] is System.Text.Json.Nodes.JsonArray picked
            ? picked.OfType<System.Text.Json.Nodes.JsonObject>()
                .Where(v => v["value"] is not null)
                .Select(v => v["alias"]?.ToJsonString() + "/" + (v["culture"]?.ToJsonString() ?? "null") + "/" + (v["segment"]?.ToJsonString() ?? "null") + "=" + v["value"]!.ToJsonString())
                .OrderBy(v => v, StringComparer.Ordinal)
                .ToArray()
            : [];
        // A missing contentTypeKey gives an empty prefix before the colon.
        return entry["contentTypeKey"]?.ToJsonString() + ":" + string.Join(";", pick);
    }

    /// <summary>
    /// 32 hex characters keep the first 128 bits of the SHA-256 digest, lower-cased.
    /// </summary>
    private static string Hash(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..32].ToLowerInvariant();
}
