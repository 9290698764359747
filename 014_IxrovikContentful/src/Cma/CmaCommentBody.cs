/*
 * Models a comment body as a list of paragraphs, each holding text and mention inline nodes, and
 * converts it to and from Contentful Rich Text JSON. Parse walks the root's content array:
 * paragraph blocks go through ParseInline node by node, and any other block is reduced to its
 * concatenated text. ToJson writes the same shape back through InlineJson. FromPlainText builds
 * one paragraph per line, and Normalized removes empty text nodes and merges neighbouring text
 * runs. Paragraph and document override record equality so that they compare their content element
 * by element instead of by list reference.
 */
using System.Text.Json.Nodes;

namespace Ixrovik.Contentful.Cma;

public abstract record CmaCommentInline
{
    /// <summary>
    /// A private protected constructor lets only types in this assembly derive, so the inline kinds
    /// stay the ones InlineJson switches over.
    /// </summary>
    private protected CmaCommentInline()
    {
    }
}

public sealed record CmaCommentText : CmaCommentInline
{
    public CmaCommentText(string value)
    {
        Value = value ?? throw new ArgumentNullException(nameof(value));
    }

    public string Value { get; }
}

public sealed record CmaCommentMention : CmaCommentInline
{
    public CmaCommentMention(CmaCommentMentionKind kind, string id)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        Kind = kind;
        Id = id;
    }

    public CmaCommentMentionKind Kind { get; }

    public string Id { get; }
}

public sealed record CmaCommentParagraph
{
    private readonly IReadOnlyList<CmaCommentInline> content;

    public CmaCommentParagraph(IEnumerable<CmaCommentInline> content)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Select is lazy, so ToArray is what makes a null node throw here at construction; it also
        // copies the nodes, so later changes to the caller's collection don't reach the paragraph.
        this.content = content.Select(node => node ?? throw new ArgumentException("A paragraph holds no null node.", nameof(content))).ToArray();
    }

    public CmaCommentParagraph(params CmaCommentInline[] content)
        : this((IEnumerable<CmaCommentInline>)content)
    {
    }

    public IReadOnlyList<CmaCommentInline> Content
    {
        get { return content; }
    }

    /// <summary>
    /// Without this override, record equality would compare the arrays by reference, and two
    /// paragraphs with equal nodes would be unequal.
    /// </summary>
    public bool Equals(CmaCommentParagraph? other)
    {
        return other is not null && Content.SequenceEqual(other.Content);
    }

    public override int GetHashCode()
    {
        // The hash folds each node's hash into a seed of 17 as hash * 31 + h, so it agrees with
        // the sequence Equals; an empty paragraph hashes to 17.
        return Content.Aggregate(17, (hash, node) => hash * 31 + node.GetHashCode());
    }
}

public sealed record CmaCommentDocument
{
    private readonly IReadOnlyList<CmaCommentParagraph> paragraphs;

    public CmaCommentDocument(IEnumerable<CmaCommentParagraph> paragraphs)
    {
        ArgumentNullException.ThrowIfNull(paragraphs);
        this.paragraphs = paragraphs.Select(paragraph => paragraph ?? throw new ArgumentException("A document holds no null paragraph.", nameof(paragraphs))).ToArray();
    }

    public CmaCommentDocument(params CmaCommentParagraph[] paragraphs)
        : this((IEnumerable<CmaCommentParagraph>)paragraphs)
    {
    }

    public IReadOnlyList<CmaCommentParagraph> Paragraphs
    {
        get { return paragraphs; }
    }

    public bool Equals(CmaCommentDocument? other)
    {
        return other is not null && Paragraphs.SequenceEqual(other.Paragraphs);
    }

    public override int GetHashCode()
    {
        return Paragraphs.Aggregate(17, (hash, paragraph) => hash * 31 + paragraph.GetHashCode());
    }

    public static CmaCommentDocument FromPlainText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // CRLF is collapsed first so it counts as a single break, and a lone CR or LF then splits
        // on its own; "a\r\n\nb" becomes three paragraphs with an empty one in the middle, and ""
        // becomes one empty paragraph.
        return new CmaCommentDocument(text.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n', '\r')
            .Select(line => line.Length == 0
                ? new CmaCommentParagraph([])
                : new CmaCommentParagraph(new CmaCommentInline[] { new CmaCommentText(line) })));
    }

    public CmaCommentDocument Normalized()
    {
        return new CmaCommentDocument(Paragraphs.Select(paragraph =>
        {
            var nodes = new List<CmaCommentInline>();
            foreach (var node in paragraph.Content)
            {
                var text = node as CmaCommentText;
                // Empty text nodes are dropped, so a paragraph holding only empty text ends up
                // with no nodes.
                if (text is { Value.Length: 0 })
                {
                    continue;
                }

                // A text node that follows another text node is appended to it, and a mention ends
                // the run: [a, "", b, mention, c] becomes [ab, mention, c].
                if (text is not null && nodes.Count > 0 && nodes[^1] is CmaCommentText previous)
                {
                    nodes[^1] = new CmaCommentText(previous.Value + text.Value);
                    continue;
                }

                nodes.Add(node);
            }

            return new CmaCommentParagraph(nodes);
        }));
    }

    // --- codec (Contentful Rich Text vocabulary) ----------------------------------

    public JsonObject ToJson()
    {
        return new JsonObject
        {
            ["nodeType"] = "document",
            ["data"] = new JsonObject(),
            ["content"] = new JsonArray(Paragraphs.Select(paragraph => (JsonNode)new JsonObject
            {
                ["nodeType"] = "paragraph",
                ["data"] = new JsonObject(),
                ["content"] = new JsonArray((paragraph.Content.Count == 0
                        ? (IReadOnlyList<CmaCommentInline>)[new CmaCommentText(string.Empty)]
                        : paragraph.Content)
                    .Select(InlineJson)
                    .ToArray())
            }).ToArray())
        };
    }

    public static CmaCommentDocument Parse(JsonNode body)
    {
        // A root that is not an object, or whose nodeType is missing or not a string, fails here
        // as well.
        if (body is not JsonObject root || Text(root["nodeType"]) != "document")
        {
            throw new FormatException("The comment body is not a rich-text document.");
        }

        var paragraphs = new List<CmaCommentParagraph>();
        foreach (var block in Children(root))
        {
            // A foreign block degrades to the text it holds.
            var nodes = new List<CmaCommentInline>();
            if (Text(block["nodeType"]) == "paragraph")
            {
                foreach (var node in Children(block))
                {
                    nodes.Add(ParseInline(node));
                }
            }
            else
            {
                // The block's text from all its descendants is joined into one text node, so
                // nested structure is lost, and a block with no text becomes a single empty text
                // node.
                nodes.Add(new CmaCommentText(FlatText(block)));
            }

            paragraphs.Add(new CmaCommentParagraph(nodes));
        }

        return new CmaCommentDocument(paragraphs);
    }

    // A foreign inline degrades in place; a mention of neither a user nor a team keeps its text.
    private static CmaCommentInline ParseInline(JsonObject node)
    {
        var kind = Text(node["nodeType"]);
        if (kind == "text")
        {
            return new CmaCommentText(Text(node["value"]) ?? string.Empty);
        }

        if (kind == "mention")
        {
            var link = node["data"]?["target"]?["sys"];
            var id = Text(link?["id"]);
            CmaCommentMentionKind? mention = Text(link?["linkType"]) switch
            {
                "User" => CmaCommentMentionKind.User,
                "Team" => CmaCommentMentionKind.Team,
                _ => null
            };
            // A mention is kept only when linkType is exactly "User" or "Team" and the id is not
            // blank; otherwise it falls through to FlatText, which gives "" for a mention with no
            // content.
            if (mention is { } target && !string.IsNullOrWhiteSpace(id))
            {
                return new CmaCommentMention(target, id);
            }
        }

        return new CmaCommentText(FlatText(node));
    }

    private static JsonNode InlineJson(CmaCommentInline node)
    {
        switch (node)
        {
            case CmaCommentText text:
                return new JsonObject
                {
                    ["nodeType"] = "text",
                    ["value"] = text.Value,
                    ["marks"] = new JsonArray(),
                    ["data"] = new JsonObject()
                };
            case CmaCommentMention mention:
                return new JsonObject
                {
                    ["nodeType"] = "mention",
                    ["data"] = new JsonObject
                    {
                        ["target"] = new JsonObject
                        {
                            ["sys"] = new JsonObject
                            {
                                ["id"] = mention.Id,
                                ["type"] = "Link",
                                ["linkType"] = mention.Kind == CmaCommentMentionKind.Team ? "Team" : "User"
                            }
                        }
                    },
                    ["content"] = new JsonArray()
                };
            default:
                throw new ArgumentOutOfRangeException(nameof(node));
        }
    }

    private static IEnumerable<JsonObject> Children(JsonObject node)
    {
        // A missing or non-array content counts as empty, and items that are not objects, such as
        // strings, numbers or nulls, are skipped.
        return (node["content"] as JsonArray ?? new JsonArray()).OfType<JsonObject>();
    }

    private static string FlatText(JsonObject node)
    {
        // A text node gives its value, and any other node gives the joined text of its children,
        // found recursively: a node with children [text "a", { content: [text "b"] }] gives "ab".
        return Text(node["nodeType"]) == "text"
            ? Text(node["value"]) ?? string.Empty
            : string.Concat(Children(node).Select(FlatText));
    }

    private static string? Text(JsonNode? node)
    {
        // Only a JSON string gives text; numbers, booleans, objects, arrays and missing nodes give
        // null.
        return node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    }
}
