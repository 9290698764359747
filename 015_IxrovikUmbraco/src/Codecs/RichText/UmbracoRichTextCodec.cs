using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Markup;

namespace Ixrovik.Umbraco.Codecs.RichText;

/// <summary>
/// The result of reading an Umbraco rich text value: canonical markup, or a refusal. A value the
/// codec cannot represent is refused, never a crash.
/// </summary>
public sealed record UmbracoRichTextRead(string? Canonical, UmbracoRichTextRefusalKind? RefusalKind, string? Refusal)
{
    public bool IsCovered => Refusal is null;
}

/// <summary>
/// The result of building a rich text value out of canonical markup: the value (markup plus the
/// blocks the placeholders anchor) to set, or a refusal.
/// </summary>
public sealed record UmbracoRichTextWrite(JsonNode? Value, UmbracoRichTextRefusalKind? RefusalKind, string? Refusal)
{
    public bool IsWritable => Refusal is null;
}

/// <summary>
/// Umbraco rich text (a markup string, or <c>{markup, blocks}</c>), translated to and from canonical markup.
///
/// Only what comes back as <em>the same markup</em> is readable: stored markup that is not in the codec's
/// own spelling is refused. The blocks value is carried in whole, and every block anchor in the markup
/// must name a block the value holds, once.
/// </summary>
public static class UmbracoRichTextCodec
{
    /// <summary>Read Umbraco's stored rich text value as canonical markup.</summary>
    public static UmbracoRichTextRead Read(JsonElement stored, string storeId)
    {
        ArgumentException.ThrowIfNullOrEmpty(storeId);
        try
        {
            var (markup, blocks) = Split(stored);

            // No property value at all, or empty markup, reads as no canonical markup.
            if (markup.Length == 0)
            {
                return new UmbracoRichTextRead(null, null, null);
            }

            var document = RtParser.Parse(markup, RtDialect.Stored, storeId);
            var canonical = RtSpelling.Canonical(document);

            // Markup that is not in the codec's own spelling is markup a write cannot put back, so
            // it is not readable either — reading it would hand the adapter a value a no-change
            // update would destroy.
            string stored2;
            try
            {
                stored2 = WriteMarkup(canonical, storeId, RtPreimage.Of(document), BlockKeys(blocks));
            }
            catch (UmbracoRichTextNotRepresentableException e)
            {
                throw new UmbracoRichTextNotRepresentableException(e.Kind, "the stored value does not round-trip: " + e.Message);
            }
            if (!string.Equals(stored2, markup, StringComparison.Ordinal))
            {
                throw new UmbracoRichTextNotRepresentableException(
                    UmbracoRichTextRefusalKind.NotByteExact,
                    FirstDifference(markup, stored2));
            }

            return new UmbracoRichTextRead(canonical, null, null);
        }
        catch (UmbracoRichTextNotRepresentableException e)
        {
            return new UmbracoRichTextRead(null, e.Kind, e.Reason);
        }
    }

    /// <summary>
    /// The content the property's stored value references — media by image placeholder or media link,
    /// documents by document link — empty when the value is absent, is not rich text, or references nothing.
    /// </summary>
    internal static UmbracoRichTextReferences References(JsonElement stored, string storeId)
    {
        ArgumentException.ThrowIfNullOrEmpty(storeId);
        try
        {
            var (markup, _) = Split(stored);
            if (markup.Length == 0)
            {
                return UmbracoRichTextReferences.None;
            }
            var documents = new List<Guid>();
            var media = new List<Guid>();
            CollectReferences(RtParser.Parse(markup, RtDialect.Stored, storeId), documents, media);
            return new UmbracoRichTextReferences(documents, media);
        }
        catch (UmbracoRichTextNotRepresentableException)
        {
            return UmbracoRichTextReferences.None;
        }
    }

    private static void CollectReferences(
        IEnumerable<RtNode> nodes, List<Guid> documents, List<Guid> media)
    {
        foreach (var node in nodes)
        {
            switch (node)
            {
                // An image placeholder references a media item by its key.
                case RtPlaceholder { Kind: "image", Target: { } udi }:
                    media.Add(Guid.Parse(udi));
                    break;

                case RtElement element:
                    // A link to another content item references that content.
                    switch (element.Link)
                    {
                        case { Kind: RtLinkKind.Document } link:
                            documents.Add(link.Key);
                            break;
                        case { Kind: RtLinkKind.Media } link:
                            media.Add(link.Key);
                            break;
                    }
                    CollectReferences(element.Children, documents, media);
                    break;
            }
        }
    }

    /// <summary>Write canonical markup as Umbraco's stored rich text value.</summary>
    /// <remarks>
    /// <paramref name="preimage"/> is the value the store holds now: its blocks value rides along, so
    /// every block anchor in the markup keeps its data. Without it, the value carries no blocks.
    /// </remarks>
    public static UmbracoRichTextWrite Write(string canonical, string storeId, JsonElement? preimage = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(storeId);
        try
        {
            var preMarkup = "";
            JsonElement? preBlocks = null;
            if (preimage is { } before)
            {
                (preMarkup, preBlocks) = Split(before);
            }
            var blockKeys = BlockKeys(preBlocks);

            // An emptied rich text is no property value at all. But emptying it while it has
            // blocks would delete them, so that is refused.
            if (string.IsNullOrEmpty(canonical))
            {
                if (blockKeys.Count > 0)
                {
                    throw new UmbracoRichTextNotRepresentableException(
                        UmbracoRichTextRefusalKind.ClearsBlocks,
                        $"the rich text holds {blockKeys.Count} block(s); emptying it would delete them (remove the blocks through the page's components first)");
                }
                return new UmbracoRichTextWrite(null, null, null);
            }

            var stored = WriteMarkup(canonical, storeId, RtPreimage.From(preMarkup, storeId), blockKeys);

            // Executable markup is refused, whether in the canonical input or in its stored spelling.
            if ((ExecutableMarkup.Find(canonical) ?? ExecutableMarkup.Find(stored)) is { } pattern)
            {
                throw new UmbracoRichTextNotRepresentableException(
                    UmbracoRichTextRefusalKind.ExecutableContent,
                    ExecutableMarkup.StoreRefusal(pattern));
            }

            var markup = new JsonObject
            {
                ["markup"] = stored,
                ["blocks"] = preBlocks is { } b ? JsonNode.Parse(b.GetRawText()) : null,
            };
            return new UmbracoRichTextWrite(markup, null, null);
        }
        catch (UmbracoRichTextNotRepresentableException e)
        {
            return new UmbracoRichTextWrite(null, e.Kind, e.Reason);
        }
    }

    /// <summary>
    /// Replay recorded markup — that of an undo — onto the store's <em>current</em> value: the recorded
    /// markup is set with the current blocks value, and every block it anchors must be among the current
    /// blocks, once.
    /// </summary>
    public static UmbracoRichTextWrite Replay(JsonElement? before, JsonElement? current, string storeId)
    {
        ArgumentException.ThrowIfNullOrEmpty(storeId);
        try
        {
            var markup = before is { } b ? Split(b).Markup : "";
            var blocks = current is { } c ? Split(c).Blocks : null;
            var blockKeys = BlockKeys(blocks);

            // As in Write: emptying rich text that has blocks would delete them.
            if (markup.Length == 0)
            {
                if (blockKeys.Count > 0)
                {
                    throw new UmbracoRichTextNotRepresentableException(
                        UmbracoRichTextRefusalKind.ClearsBlocks,
                        $"the rich text holds {blockKeys.Count} block(s) now; emptying it would delete them");
                }
                return new UmbracoRichTextWrite(null, null, null);
            }

            var anchored = new HashSet<Guid>();
            CheckBlocks(RtParser.Parse(markup, RtDialect.Stored, storeId), blockKeys, anchored);

            var value = new JsonObject
            {
                ["markup"] = markup,
                ["blocks"] = blocks is { } underlying ? JsonNode.Parse(underlying.GetRawText()) : null,
            };
            return new UmbracoRichTextWrite(value, null, null);
        }
        catch (UmbracoRichTextNotRepresentableException e)
        {
            return new UmbracoRichTextWrite(null, e.Kind, e.Reason);
        }
    }

    /// <summary>
    /// Parse canonical markup, check that every block anchor has block data and is anchored once,
    /// and spell it as Umbraco stores it.
    /// </summary>
    private static string WriteMarkup(
        string canonical, string storeId, RtPreimage preimage, IReadOnlySet<Guid> blockKeys)
    {
        var document = RtParser.Parse(canonical, RtDialect.Canonical, storeId);
        CheckBlocks(document, blockKeys, new());
        return RtSpelling.Stored(document, preimage);
    }

    private static void CheckBlocks(
        IEnumerable<RtNode> nodes, IReadOnlySet<Guid> blockKeys, HashSet<Guid> seen)
    {
        foreach (var node in nodes)
        {
            switch (node)
            {
                case RtPlaceholder { Kind: "block" or "inline-block" } p:
                {
                    var key = Guid.Parse(p.Target!);
                    if (!blockKeys.Contains(key))
                    {
                        throw new UmbracoRichTextNotRepresentableException(
                            UmbracoRichTextRefusalKind.BlockWithoutData,
                            $"the block {key:D} is anchored, and the value's blocks hold no such block");
                    }
                    if (!seen.Add(key))
                    {
                        throw new UmbracoRichTextNotRepresentableException(
                            UmbracoRichTextRefusalKind.DuplicateBlock, $"the block {key:D} is anchored twice");
                    }
                    break;
                }

                case RtElement element:
                    CheckBlocks(element.Children, blockKeys, seen);
                    break;
            }
        }
    }

    private static (string Markup, JsonElement? Blocks) Split(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Undefined:
            case JsonValueKind.Null:
                return ("", null);

            case JsonValueKind.String:
                return (value.GetString()!, null);

            case JsonValueKind.Object:
                var markup = "";
                if (value.TryGetProperty("markup", out var m))
                {
                    if (m.ValueKind == JsonValueKind.String)
                    {
                        markup = m.GetString()!;
                    }
                    else if (m.ValueKind != JsonValueKind.Null)
                    {
                        throw new UmbracoRichTextNotRepresentableException(
                            UmbracoRichTextRefusalKind.NotRichText, $"the markup member is {m.ValueKind}");
                    }
                }

                JsonElement? blocks = null;
                if (value.TryGetProperty("blocks", out var b))
                {
                    if (b.ValueKind == JsonValueKind.Object)
                    {
                        blocks = b.Clone();
                    }
                    else if (b.ValueKind != JsonValueKind.Null)
                    {
                        throw new UmbracoRichTextNotRepresentableException(
                            UmbracoRichTextRefusalKind.UnreadableBlocks, $"the blocks member is {b.ValueKind}");
                    }
                }
                return (markup, blocks);

            default:
                throw new UmbracoRichTextNotRepresentableException(
                    UmbracoRichTextRefusalKind.NotRichText,
                    $"a rich text value is markup or {{markup, blocks}}, not {value.ValueKind}");
        }
    }

    /// <summary>The key of every block the value's contentData holds, anchored or not.</summary>
    private static IReadOnlySet<Guid> BlockKeys(JsonElement? blocks)
    {
        var keys = new HashSet<Guid>();
        if (blocks is not { } b || !b.TryGetProperty("contentData", out var data) || data.ValueKind == JsonValueKind.Null)
        {
            return keys;
        }
        if (data.ValueKind != JsonValueKind.Array)
        {
            throw new UmbracoRichTextNotRepresentableException(
                UmbracoRichTextRefusalKind.UnreadableBlocks, "contentData is not a list");
        }
        foreach (var block in data.EnumerateArray())
        {
            if (block.ValueKind != JsonValueKind.Object
                || !block.TryGetProperty("key", out var key)
                || key.ValueKind != JsonValueKind.String
                || !Guid.TryParse(key.GetString(), out var guid))
            {
                throw new UmbracoRichTextNotRepresentableException(
                    UmbracoRichTextRefusalKind.UnreadableBlocks, "a block's content data names no key");
            }
            keys.Add(guid);
        }
        return keys;
    }

    private static string FirstDifference(string stored, string back)
    {
        var i = 0;
        while (i < stored.Length && i < back.Length && stored[i] == back[i])
        {
            i++;
        }
        var from = Math.Max(0, i - 12);
        return $"the stored markup is not in the spelling its canonical form writes back (from offset {i}: " +
               $"stored '{RtParser.Clip(stored[from..])}', written back '{RtParser.Clip(back[Math.Min(from, back.Length)..])}')";
    }
}

/// <summary>
/// One row of the codec's construct journal: a construct found in stored Umbraco markup, the extension
/// it belongs to, its coverage status, a stored example, the canonical form it reads as, and the refusal
/// it meets when it is not covered.
/// </summary>
internal sealed record UmbracoRichTextConstruct(
    string Construct,
    string? Extension,
    UmbracoRichTextCoverageStatus Status,
    string StoredExample,
    string? Canonical = null,
    UmbracoRichTextRefusalKind? Refusal = null);
