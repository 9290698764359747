/*
 * Parses HTML written by the canonical rich-text writer back into a Contentful rich-text document
 * in two passes. A hand-written tokenizer first builds a tree of elements and decoded text strings
 * under a nameless root. A recursive walk then turns that tree into JSON nodes, led by the content
 * model each node type allows for its children (blocks, list items, rows, cells or inline). Block
 * levels go through Children and Structural, while inline content goes through ReadInline, which
 * tracks the seam before each child to restore the empty texts Contentful keeps around non-text
 * nodes. Any unexpected shape ends in an exception built by Declined, so a parse yields a whole
 * document or nothing.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Contentful.Mapping.RichText;

/// <summary>
/// Reads the canonical HTML profile back into Contentful's rich-text JSON: the inverse of
/// <see cref="CanonicalRichTextWriter"/>. Only the writer's own shapes are read; anything else is
/// declined, so nothing outside the profile is ever written to the space.
/// </summary>
public static class CanonicalRichTextParser
{
    /// <summary>
    /// These elements are attached but never pushed on the open stack in Tokenize, so no closing
    /// tag is expected for them; every other tag must be closed explicitly.
    /// </summary>
    private static readonly HashSet<string> VoidTags = new(StringComparer.Ordinal) { "br", "hr" };

    /// <exception cref="RichTextNotRepresentableException">The value is not one of this profile's own output.</exception>
    public static JsonObject Parse(string html, string storeId)
    {
        // The store id is needed later, when a link's reference is checked against this store. A
        // null html reads as empty and gives a document whose content is an empty array.
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        // The root stands for the document itself: its empty tag never appears in the input, which
        // is how Name tells it apart and how Tokenize knows only the root is left.
        var root = new Element("", new Dictionary<string, string>(StringComparer.Ordinal));
        Tokenize(html ?? string.Empty, root);
        return Node(RichTextNodeSet.Document, Children(root, RichTextContentModel.Blocks, storeId));
    }

    // ─── HTML → tree ─────────────────────────────────────────────────────────

    private sealed record Element(string Tag, Dictionary<string, string> Attributes)
    {
        public List<object> Children { get; } = [];
    }

    private static void Tokenize(string html, Element root)
    {
        // The stack holds the chain of still-open elements, innermost on top; text and new
        // elements always go to whatever is on top.
        var open = new Stack<Element>();
        open.Push(root);
        var text = new StringBuilder();
        var index = 0;
        while (index < html.Length)
        {
            // A text run reaches up to the next '<' or the end of input; it is decoded now and
            // buffered until the next tag flushes it into the element on top.
            if (html[index] != '<')
            {
                var next = html.IndexOf('<', index);
                var end = next < 0 ? html.Length : next;
                text.Append(Decode(html[index..end]));
                index = end;
                continue;
            }
            FlushText(text, open.Peek());
            var close = html.IndexOf('>', index);
            if (close < 0) throw Declined("A tag is not closed.");
            var tag = html[(index + 1)..close];
            index = close + 1;
            if (tag.StartsWith('/'))
            {
                var name = tag[1..];
                // A closing tag must match the innermost open element exactly, and one arriving
                // when only the root is open is declined. For example, '<p><b>x</p>' fails here
                // because <b> is on top when </p> arrives.
                if (open.Count == 1 || !string.Equals(open.Peek().Tag, name, StringComparison.Ordinal))
                    throw Declined($"The closing tag '{name}' does not match the open element.");
                open.Pop();
                continue;
            }
            // The new element is attached to its parent before it is pushed, so the tree grows as
            // tags open.
            var element = ReadTag(tag);
            open.Peek().Children.Add(element);
            if (!VoidTags.Contains(element.Tag)) open.Push(element);
        }
        FlushText(text, open.Peek());
        // Any element left on the stack besides the root was opened and never closed.
        if (open.Count != 1) throw Declined($"The element '{open.Peek().Tag}' is not closed.");
    }

    /// <summary>
    /// Returns at once on an empty buffer, so consecutive tags leave no empty text children between
    /// them.
    /// </summary>
    private static void FlushText(StringBuilder text, Element parent)
    {
        if (text.Length == 0) return;
        parent.Children.Add(text.ToString());
        text.Clear();
    }

    // Attributes are always double-quoted in the profile.
    private static Element ReadTag(string tag)
    {
        var space = tag.IndexOf(' ');
        var name = space < 0 ? tag : tag[..space];
        // The name runs to the first space and must be non-empty ASCII letters and digits, so
        // forms such as '!--', '!DOCTYPE' or 'br/' are declined.
        if (name.Length == 0 || !name.All(char.IsAsciiLetterOrDigit)) throw Declined($"'<{tag}>' is not a tag of this profile.");
        var attributes = new Dictionary<string, string>(StringComparer.Ordinal);
        var rest = space < 0 ? string.Empty : tag[(space + 1)..];
        while (rest.Length > 0)
        {
            // Each attribute reads as name="value": the name is everything before the first '="',
            // and the value runs to the next quote and is decoded. For example, 'colspan="2"
            // rowspan="3"' yields two entries, with the trim dropping the space between them. A
            // repeated name keeps its last value.
            var equals = rest.IndexOf("=\"", StringComparison.Ordinal);
            if (equals <= 0) throw Declined($"The attributes of '<{name}>' are not written as this profile writes them.");
            var quote = rest.IndexOf('"', equals + 2);
            if (quote < 0) throw Declined($"An attribute of '<{name}>' is not closed.");
            attributes[rest[..equals]] = Decode(rest[(equals + 2)..quote]);
            rest = rest[(quote + 1)..].TrimStart(' ');
        }
        return new Element(name, attributes);
    }

    private static string Decode(string value)
    {
        if (!value.Contains('&')) return value;
        var builder = new StringBuilder(value.Length);
        for (var index = 0; index < value.Length; index++)
        {
            if (value[index] != '&')
            {
                builder.Append(value[index]);
                continue;
            }
            // A reference runs from '&' to the next ';', and the loop index then jumps to that
            // semicolon. Only the five listed names and numeric forms are read, so '&#x41;' and
            // '&#65;' both give 'A'; the 'x' may be either case.
            var semicolon = value.IndexOf(';', index);
            if (semicolon < 0) throw Declined("A character reference is not closed.");
            var entity = value[(index + 1)..semicolon];
            builder.Append(entity switch
            {
                "amp" => "&",
                "lt" => "<",
                "gt" => ">",
                "quot" => "\"",
                "nbsp" => "\u00A0",
                _ when entity.StartsWith("#x", StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(entity[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex) => char.ConvertFromUtf32(hex),
                _ when entity.StartsWith('#')
                    && int.TryParse(entity[1..], NumberStyles.None, CultureInfo.InvariantCulture, out var code) => char.ConvertFromUtf32(code),
                _ => throw Declined($"'&{entity};' is not a character reference of this profile."),
            });
            index = semicolon;
        }
        return builder.ToString();
    }

    // ─── tree → document ─────────────────────────────────────────────────────

    private static JsonArray Children(Element parent, RichTextContentModel model, string storeId)
    {
        // Inline content uses a separate walk that keeps text. Every other model accepts only
        // elements, so any text child, even whitespace between tags, is declined.
        if (model == RichTextContentModel.Inline) return Inline(parent, storeId);
        var content = new JsonArray();
        foreach (var child in parent.Children)
        {
            if (child is not Element element)
                throw Declined($"Text stands where '{Name(parent)}' holds only elements.");
            content.Add(Structural(element, model, storeId));
        }
        return content;
    }

    private static JsonObject Structural(Element element, RichTextContentModel model, string storeId)
    {
        // A div carrying the embed-kind attribute is a block placeholder, handled before the tag
        // lookup because its node type comes from the attribute rather than the tag.
        if (element.Tag == "div" && element.Attributes.ContainsKey(RichTextNodeSet.EmbedKindAttribute))
            return Embedded(element, RichTextPosition.Block, model);

        // The parent's model decides what a tag maps to: 'li' is a list item only among list
        // items, and 'tr' is a row only among rows. Block and cell tags are looked up in the node
        // set, and a tag with no node in that model is declined.
        var nodeType = model switch
        {
            RichTextContentModel.Blocks => RichTextNodeSet.BlockNodeForTag(element.Tag),
            RichTextContentModel.ListItems => element.Tag == "li" ? RichTextNodeSet.ListItem : null,
            RichTextContentModel.Rows => element.Tag == "tr" ? RichTextNodeSet.TableRow : null,
            RichTextContentModel.Cells => RichTextNodeSet.CellNodeForTag(element.Tag),
            _ => null,
        } ?? throw Declined($"'<{element.Tag}>' cannot stand there.");
        // The node's element description gives the model for its own children, which drives the
        // recursion below.
        var kind = RichTextNodeSet.Element(nodeType)!;

        if (nodeType == RichTextNodeSet.Hr)
            return Node(nodeType, []);

        if (nodeType == RichTextNodeSet.Table)
        {
            // The writer wraps the rows in one explicit body.
            if (element.Children is not [Element { Tag: "tbody" } body])
                throw Declined("A table holds its rows in one body.");
            return Node(nodeType, Children(body, kind.Model, storeId));
        }

        var data = new JsonObject();
        // Span properties are optional, but one that is present must be a plain unsigned integer,
        // since NumberStyles.None allows no sign, spaces or separators.
        if (RichTextNodeSet.IsTableCell(nodeType))
        {
            foreach (var property in RichTextNodeSet.CellSpanProperties)
            {
                if (!element.Attributes.TryGetValue(property, out var span)) continue;
                if (!int.TryParse(span, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                    throw Declined($"A cell's {property} is not a number.");
                data[property] = number;
            }
        }
        return Node(nodeType, Children(element, kind.Model, storeId), data);
    }

    private static JsonArray Inline(Element parent, string storeId)
    {
        var content = new JsonArray();
        // The walk starts with no marks. Marks from enclosing mark tags are passed down and copied
        // onto each text.
        ReadInline(parent, [], content, storeId);
        // An empty inline container is one empty text, as Contentful keeps it.
        if (content.Count == 0) content.Add(Text(string.Empty, []));
        return content;
    }

    // The writer marks every seam beside a non-text node where no text stands with a gap, so a
    // non-text node with neither text nor a gap beside it had an empty text there.
    private enum Seam { Start, Text, Gap, NonText }

    private static void ReadInline(Element parent, IReadOnlyList<string> marks, JsonArray content, string storeId)
    {
        // The seam records what came just before the current child, so a non-text node knows
        // whether an empty text must be restored in front of it.
        var seam = Seam.Start;
        foreach (var child in parent.Children)
        {
            if (child is string text)
            {
                AppendText(content, text, marks);
                seam = Seam.Text;
                continue;
            }
            var element = (Element)child;
            if (element.Tag == "br")
            {
                // A line break becomes a newline inside the current text, merged with neighbouring
                // text that carries the same marks.
                AppendText(content, "\n", marks);
                seam = Seam.Text;
                continue;
            }
            if (RichTextNodeSet.MarkForTag(element.Tag) is { } mark)
            {
                // Nested mark tags stack their marks in nesting order, so '<b><i>x</i></b>' gives
                // one text x carrying the mark of b followed by the mark of i.
                var inner = marks.Append(mark).ToList();
                var before = content.Count;
                ReadInline(element, inner, content, storeId);
                // A mark around nothing is an empty text carrying it.
                if (content.Count == before) content.Add(Text(string.Empty, inner));
                seam = Seam.Text;
                continue;
            }
            // Gap markers, embeds and links are accepted only outside marks.
            if (marks.Count > 0)
                throw Declined($"'<{element.Tag}>' stands inside a mark.");
            if (element.Tag == "span" && element.Attributes.ContainsKey(RichTextNodeSet.BareGapAttribute))
            {
                // A gap marker must be empty. It produces no node and only records that the seam
                // was written bare.
                if (element.Children.Count != 0) throw Declined("A seam marker holds nothing.");
                seam = Seam.Gap;
                continue;
            }
            JsonObject node;
            if (element.Tag == "span" && element.Attributes.ContainsKey(RichTextNodeSet.EmbedKindAttribute))
                node = Embedded(element, RichTextPosition.Inline, RichTextContentModel.Inline);
            else if (element.Tag == "a")
                node = Link(element, storeId);
            else
                throw Declined($"'<{element.Tag}>' cannot stand inside text.");
            // At the start, or right after another non-text node, neither text nor a gap came
            // first, so the empty text is restored. A lone '<a href="...">x</a>' thus reads as
            // empty text, hyperlink, empty text; a gap span before it drops the leading empty
            // text.
            if (seam is Seam.Start or Seam.NonText) content.Add(Text(string.Empty, []));
            content.Add(node);
            seam = Seam.NonText;
        }
        // The same rule applies at the end: a trailing non-text node gets an empty text after it
        // unless a gap marker followed.
        if (seam == Seam.NonText) content.Add(Text(string.Empty, []));
    }

    // Text beside text with the same marks is one text, as the writer cannot tell them apart.
    private static void AppendText(JsonArray content, string value, IReadOnlyList<string> marks)
    {
        // Merging needs the last node to be a text with exactly the same marks in the same order;
        // otherwise a new text node starts.
        if (content.Count > 0 && content[^1] is JsonObject last
            && last["nodeType"]?.GetValue<string>() == RichTextNodeSet.Text
            && MarksOf(last).SequenceEqual(marks))
        {
            last["value"] = last["value"]!.GetValue<string>() + value;
            return;
        }
        content.Add(Text(value, marks));
    }

    private static IEnumerable<string> MarksOf(JsonObject text) =>
        (text["marks"] as JsonArray ?? []).Select(mark => mark!["type"]!.GetValue<string>());

    private static JsonObject Link(Element element, string storeId)
    {
        if (!element.Attributes.TryGetValue("href", out var href))
            throw Declined("A link names no address.");
        // An href that does not look like a content reference is an external hyperlink whose
        // address is kept as the uri.
        if (!ContentReferenceValue.LooksLikeReference(href))
            return Node(RichTextNodeSet.Hyperlink, Inline(element, storeId), new JsonObject { ["uri"] = href });

        // A reference must parse and name this store; its kind then picks both the node type and
        // the link type of the target.
        if (!ContentReferenceValue.TryParse(href, out var reference)
            || !string.Equals(reference!.Store, storeId, StringComparison.Ordinal))
            throw Declined($"The link '{href}' names nothing in this store.");
        var nodeType = RichTextNodeSet.NodeTypeFor(reference.Kind);
        return Node(nodeType, Inline(element, storeId),
            new JsonObject { ["target"] = RichTextJson.SysLink(RichTextNodeSet.LinkTypeOf(nodeType)!, reference.Target) });
    }

    private static JsonObject Embedded(Element element, RichTextPosition position, RichTextContentModel parent)
    {
        var nodeType = element.Attributes[RichTextNodeSet.EmbedKindAttribute];
        // The node type must be allowed at this position under this parent, and the element must
        // be that position's placeholder tag, before the payload is decoded with the writer's own
        // decoder.
        if (RichTextNodeSet.OpaquePosition(nodeType, parent) != position
            || RichTextNodeSet.PlaceholderTag(position) != element.Tag)
            throw Declined($"The placeholder for '{nodeType}' cannot stand there.");
        if (!element.Attributes.TryGetValue(RichTextNodeSet.EmbedPayloadAttribute, out var payload))
            throw Declined($"The placeholder for '{nodeType}' carries no payload.");
        return (JsonObject)CanonicalRichTextWriter.DecodeEmbedPayload(payload, nodeType);
    }

    /// <summary>
    /// Every node gets data and content, with empty ones used when none are given.
    /// </summary>
    private static JsonObject Node(string nodeType, JsonArray content, JsonObject? data = null) => new()
    {
        ["nodeType"] = nodeType,
        ["data"] = data ?? new JsonObject(),
        ["content"] = content,
    };

    private static JsonObject Text(string value, IEnumerable<string> marks) => new()
    {
        ["nodeType"] = RichTextNodeSet.Text,
        ["value"] = value,
        ["marks"] = new JsonArray(marks.Select(mark => (JsonNode)new JsonObject { ["type"] = mark }).ToArray()),
        ["data"] = new JsonObject(),
    };

    private static string Name(Element element) => element.Tag.Length == 0 ? "the document" : "<" + element.Tag + ">";

    /// <summary>
    /// Every refusal ends with the same closing sentence after its specific reason.
    /// </summary>
    private static RichTextNotRepresentableException Declined(string reason) =>
        new(reason + " The value is not one this rich-text profile wrote, so it was not rewritten.");
}
