/*
 * Turns a Contentful rich-text JSON document into HTML text, and refuses any document the coverage
 * inspector rejects before writing anything. Render validates the document and then starts a
 * recursive walk. RenderChildren iterates a node's content under its content model, and RenderNode
 * chooses between text, an opaque placeholder, a horizontal rule and an ordinary element. Opaque
 * nodes travel whole as base64 JSON inside placeholders, and DecodeEmbedPayload reads that JSON
 * back. A single StringBuilder is threaded through every call.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixrovik.Contentful.Mapping.RichText;

/// <summary>
/// Serializes covered Contentful rich text into the canonical HTML profile. Uncovered values are
/// rejected before anything is written.
/// </summary>
public static class CanonicalRichTextWriter
{
    /// <summary>
    /// An empty element that marks the seam beside a non-text inline, so adjacent tags can be read
    /// back apart.
    /// </summary>
    private const string BareGap = "<span data-ixrovik-bare=\"\"></span>";

    /// <summary>
    /// Coverage is checked before any output exists, so an unrepresentable document throws with the
    /// inspector's reason. Link nodes other than hyperlinks need storeId to build their href.
    /// </summary>
    public static string Render(JsonElement document, string storeId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);

        var coverage = RichTextCoverageInspector.Inspect(document);
        if (!coverage.IsCovered)
        {
            throw new RichTextNotRepresentableException(coverage.Reason!);
        }

        var builder = new System.Text.StringBuilder();
        // Only the root's children are written; the document node itself gets no wrapper tag.
        RenderChildren(document, RichTextContentModel.Blocks, builder, storeId);
        return builder.ToString();
    }

    // ─── document → HTML ─────────────────────────────────────────────────────

    private static void RenderChildren(
        JsonElement parent,
        RichTextContentModel model,
        System.Text.StringBuilder builder,
        string storeId)
    {
        var children = RichTextJson.Content(parent);

        if (model == RichTextContentModel.Inline)
        {
            // A non-text inline gets a BareGap before it when it is first or follows another
            // non-text inline. A trailing non-text child also gets one after it. Every non-text
            // inline is therefore bordered by text or a gap on both sides. Example: [text, link,
            // link] yields text, link, gap, link, gap, and a lone embed yields gap, embed, gap.
            for (var index = 0; index < children.Count; index++)
            {
                if (!IsText(children[index])
                        && (index == 0 || !IsText(children[index - 1])))
                {
                    builder.Append(BareGap);
                }

                RenderNode(children[index], model, builder, storeId);
            }

            if (children.Count > 0 && !IsText(children[^1]))
            {
                builder.Append(BareGap);
            }
        }
        else
        {
            foreach (var child in children)
            {
                RenderNode(child, model, builder, storeId);
            }
        }
    }

    private static void RenderNode(
        JsonElement node,
        RichTextContentModel parentModel,
        System.Text.StringBuilder builder,
        string storeId)
    {
        var nodeType = node.GetProperty("nodeType").GetString()!;

        if (string.Equals(nodeType, "text", StringComparison.Ordinal))
        {
            RenderText(node, builder);
            return;
        }

        if (RichTextNodeSet.IsOpaque(nodeType))
        {
            // OpaquePosition is non-null here because the inspector only covers an opaque node
            // when a position exists for it under this parent's model.
            RenderOpaque(node, nodeType, RichTextNodeSet.OpaquePosition(nodeType, parentModel)!.Value, builder);
            return;
        }

        var element = RichTextNodeSet.Element(nodeType);

        // A horizontal rule is a bare void tag with no attributes, children or closing tag.
        if (string.Equals(nodeType, "hr", StringComparison.Ordinal))
        {
            builder.Append("<hr>");
            return;
        }

        builder.Append('<').Append(element.Tag);

        if (RichTextNodeSet.IsLink(nodeType))
        {
            builder.Append(" href=\"").Append(EncodeAttribute(HrefOf(node, nodeType, storeId))).Append('"');
        }

        // A cell carries its spans as attributes; the number is written back verbatim.
        if (RichTextNodeSet.IsTableCell(nodeType))
        {
            AppendSpans(node, builder);
        }

        builder.Append('>');

        // A table's rows are wrapped in an explicit tbody inside the table tag.
        if (string.Equals(nodeType, "table", StringComparison.Ordinal))
        {
            builder.Append("<tbody>");
            RenderChildren(node, element.Model, builder, storeId);
            builder.Append("</tbody>");
        }
        else
        {
            RenderChildren(node, element.Model, builder, storeId);
        }

        builder.Append("</").Append(element.Tag).Append('>');
    }

    /// <summary>
    /// Spans are written in the order of CellSpanProperties, and an absent property is skipped. The
    /// inspector only admits number tokens of one to nine digits with no leading zero, so the raw
    /// text is digits only. A span P of 2 gives P="2".
    /// </summary>
    private static void AppendSpans(JsonElement cell, System.Text.StringBuilder builder)
    {
        var data = cell.GetProperty("data");
        foreach (var property in RichTextNodeSet.CellSpanProperties)
        {
            if (!data.TryGetProperty(property, out var value))
            {
                continue;
            }

            builder.Append(' ').Append(property).Append("=\"").Append(value.GetRawText()).Append('"');
        }
    }

    /// <summary>
    /// A hyperlink's href is its stored uri, which the inspector requires to be a string outside
    /// the reserved 'ixrovik:' scheme. Every other link type composes its href from the node type,
    /// storeId and target id.
    /// </summary>
    private static string HrefOf(JsonElement node, string nodeType, string storeId) =>
        string.Equals(nodeType, "hyperlink", StringComparison.Ordinal)
            ? node.GetProperty("data").GetProperty("uri").GetString() ?? string.Empty
            : RichTextNodeSet.CanonicalHref(nodeType, storeId, RichTextJson.LinkTargetId(node)!);

    /// <summary>
    /// Marks are opened in list order and closed in reverse so the tags nest, and each newline in
    /// the value becomes a br tag. Example: marks [m1, m2] on "a\nb" give
    /// &lt;t1&gt;&lt;t2&gt;a&lt;br&gt;b&lt;/t2&gt;&lt;/t1&gt;, where t1 and t2 are the marks' tags.
    /// An empty value writes only the mark tags.
    /// </summary>
    private static void RenderText(JsonElement node, System.Text.StringBuilder builder)
    {
        var marks = RichTextJson.Marks(node);

        foreach (var mark in marks)
        {
            builder.Append('<').Append(RichTextNodeSet.TagForMark(mark)).Append('>');
        }

        var lines = (node.GetProperty("value").GetString() ?? string.Empty).Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            if (index > 0)
            {
                builder.Append("<br>");
            }

            builder.Append(EncodeText(lines[index]));
        }

        for (var index = marks.Count - 1; index >= 0; index--)
        {
            builder.Append("</").Append(RichTextNodeSet.TagForMark(marks[index])).Append('>');
        }
    }

    /// <summary>
    /// Carries an opaque node's Contentful JSON, base64-encoded, inside a placeholder element. The
    /// node's type, its target and its plain-text label travel as separate attributes.
    /// </summary>
    private static void RenderOpaque(JsonElement node, string nodeType, RichTextPosition position, System.Text.StringBuilder builder)
    {
        var tag = RichTextNodeSet.PlaceholderTag(position);
        // The whole node, as canonical JSON, is UTF-8 encoded and then base64-encoded. Base64 has
        // no ampersand or quote, so the payload goes into its attribute at the end without
        // EncodeAttribute.
        var encoded = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(RichTextJson.CanonicalString(node)));

        builder.Append('<').Append(tag)
            .Append(' ').Append("data-ixrovik-embed").Append("=\"").Append(EncodeAttribute(nodeType)).Append('"');

        // Only link-id and resource-URN kinds carry a target. Any other kind, or a nodeType with
        // no kind, leaves the target null and the attribute is omitted, as it is for an empty
        // target.
        var target = RichTextNodeSet.OpaqueKind(nodeType)?.Target switch
        {
            RichTextOpaqueTarget.LinkId => RichTextJson.LinkTargetId(node),
            RichTextOpaqueTarget.ResourceUrn => RichTextJson.ResourceUrn(node),
            _ => null,
        };
        if (!string.IsNullOrEmpty(target))
        {
            builder.Append(' ').Append("data-ixrovik-target").Append("=\"").Append(EncodeAttribute(target)).Append('"');
        }

        // The label attribute is written only when the node has plain text.
        var label = RichTextJson.PlainText(node);
        if (label.Length > 0)
        {
            builder.Append(' ').Append("data-ixrovik-label").Append("=\"").Append(EncodeAttribute(label)).Append('"');
        }

        builder.Append(' ').Append("data-ixrovik-node").Append("=\"").Append(encoded).Append('"')
            .Append("></").Append(tag).Append('>');
    }

    private static bool IsText(JsonElement node) =>
        node.TryGetProperty("nodeType", out var nodeType)
        && string.Equals(nodeType.GetString(), "text", StringComparison.Ordinal);

    // ─── escaping ────────────────────────────────────────────────────────────

    /// <summary>Decodes a placeholder payload back into the node it carries, or declines if the text
    /// has been mangled out of any shape this profile wrote.</summary>
    internal static JsonNode DecodeEmbedPayload(string payload, string nodeType)
    {
        // Three checks run in order: the payload must be base64 of UTF-8 JSON, that JSON must be
        // an object, and its nodeType must be a string ordinally equal to the placeholder's type.
        // A payload holding JSON null parses to no node and fails the second check.
        JsonNode? parsed;
        try
        {
            parsed = JsonNode.Parse(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
        }
        catch (Exception exception) when (exception is FormatException or System.Text.Json.JsonException)
        {
            throw new RichTextNotRepresentableException(
                $"The placeholder for '{nodeType}' carries a payload that is no longer readable; the value was not rewritten.");
        }

        if (parsed is not JsonObject node)
        {
            throw new RichTextNotRepresentableException(
                $"The placeholder for '{nodeType}' carries no embed node.");
        }

        if (node["nodeType"] is not JsonValue typed
            || !typed.TryGetValue<string>(out var type) || type != nodeType)
        {
            throw new RichTextNotRepresentableException(
                $"The placeholder for '{nodeType}' carries a different node.");
        }

        return node;
    }

    // A carriage return is written as a numeric reference so it survives storage that drops or
    // normalises raw carriage returns.

    internal static string EncodeText(string value)
    {
        // Escapes for element text: &, < and > become entities, a no-break space becomes &nbsp;
        // and a carriage return becomes &#13;, while quotes are left as they are. Example: "a<b\r"
        // becomes a&lt;b&#13;.
        var builder = new System.Text.StringBuilder(value.Length);
        foreach (var character in value)
        {
            switch (character)
            {
                case '&': builder.Append("&amp;"); break;
                case '<': builder.Append("&lt;"); break;
                case '>': builder.Append("&gt;"); break;
                case '\u00A0': builder.Append("&nbsp;"); break;
                case '\r': builder.Append("&#13;"); break;
                default: builder.Append(character); break;
            }
        }

        return builder.ToString();
    }

    internal static string EncodeAttribute(string value)
    {
        // Escapes for double-quoted attribute values: & and " become entities, along with the
        // no-break space and carriage return as in EncodeText. The characters < and > are left
        // unchanged, which a quoted attribute value permits.
        var builder = new System.Text.StringBuilder(value.Length);
        foreach (var character in value)
        {
            switch (character)
            {
                case '&': builder.Append("&amp;"); break;
                case '"': builder.Append("&quot;"); break;
                case '\u00A0': builder.Append("&nbsp;"); break;
                case '\r': builder.Append("&#13;"); break;
                default: builder.Append(character); break;
            }
        }

        return builder.ToString();
    }
}
