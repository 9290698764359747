/*
 * Renders a Contentful Rich Text JSON tree as HTML by recursive descent, appending everything to
 * one shared StringBuilder. Render starts at the root, RenderNode dispatches on nodeType, and Wrap
 * and RenderChildren recurse into each node's content array, so the HTML nesting follows the tree
 * in document order. The optional asset URL resolver is passed down every call because only
 * embedded asset blocks use it. Text, hrefs, image sources and embedded entry ids are HTML-encoded
 * before they are appended.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace Ixrovik.Contentful.Mapping;

/// <summary>
/// Renders a Contentful Rich Text document (<c>nodeType</c>/<c>content</c>/<c>value</c>/<c>marks</c>
/// AST) as HTML. Ported from the POC's <c>Mapping/RichTextHtmlRenderer.cs</c> — a miniature renderer
/// covering the node/mark set editors actually use (paragraphs, headings 1-6, lists, blockquotes,
/// hr, text with bold/italic/underline/code, hyperlinks, images via the asset URL resolver,
/// and embedded entries as HTML comments). Unrecognized node types fall back to rendering their children.
/// </summary>
public static class RichTextHtmlRenderer
{
    /// <summary>
    /// With no resolver, every embedded asset block renders as nothing.
    /// </summary>
    public static string Render(JsonElement document, Func<string, string>? assetUrl = null)
    {
        var sb = new StringBuilder();
        RenderNode(document, sb, assetUrl);
        return sb.ToString();
    }

    private static void RenderNode(JsonElement node, StringBuilder sb, Func<string, string>? assetUrl)
    {
        // Strings, arrays, null and other non-object elements add no output, so malformed children
        // are skipped instead of throwing.
        if (node.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // A node with no nodeType falls to the default branch, which still renders its children.
        var nodeType = node.TryGetProperty("nodeType", out var nt) ? nt.GetString() : null;
        switch (nodeType)
        {
            case "document":
                RenderChildren(node, sb, assetUrl);
                break;

            case "paragraph":
                Wrap(node, sb, "p", assetUrl);
                break;

            case "heading-1":
            case "heading-2":
            case "heading-3":
            case "heading-4":
            case "heading-5":
            case "heading-6":
                // The final character of the node type is the level digit, so "heading-3" becomes
                // "h3".
                Wrap(node, sb, "h" + nodeType[^1], assetUrl);
                break;

            case "unordered-list":
                Wrap(node, sb, "ul", assetUrl);
                break;

            case "ordered-list":
                Wrap(node, sb, "ol", assetUrl);
                break;

            case "list-item":
                Wrap(node, sb, "li", assetUrl);
                break;

            case "blockquote":
                Wrap(node, sb, "blockquote", assetUrl);
                break;

            case "hr":
                sb.Append("<hr />");
                break;

            case "text":
                RenderText(node, sb);
                break;

            case "hyperlink":
                var uri = node.TryGetProperty("data", out var data) && data.TryGetProperty("uri", out var uriEl)
                    ? uriEl.GetString()
                    : null;
                // A hyperlink without data.uri still renders as a link, with href "#".
                sb.Append("<a href=\"").Append(WebUtility.HtmlEncode(uri ?? "#")).Append("\">");
                RenderChildren(node, sb, assetUrl);
                sb.Append("</a>");
                break;

            case "embedded-asset-block":
            {
                var assetId = LinkTargetId(node);
                // An image is written only when the node has a target id, a resolver was supplied
                // and the resolver returns non-null; otherwise the block is dropped with no
                // placeholder.
                var assetResolved =
                    assetId is not null
                    && assetUrl is not null
                        ? assetUrl(assetId)
                        : null;
                if (assetResolved is not null)
                {
                    sb.Append("<img src=\"").Append(WebUtility.HtmlEncode(assetResolved)).Append("\" />");
                }
                break;
            }

            case "embedded-entry-block":
            case "embedded-entry-inline":
                // Embedded entries are kept as HTML comments holding the target id, or "?" when it
                // is absent; encoding turns any '>' in the id into "&gt;", so it cannot close the
                // comment early.
                sb.Append("<!-- embedded entry ").Append(WebUtility.HtmlEncode(LinkTargetId(node) ?? "?")).Append(" -->");
                break;

            default:
                RenderChildren(node, sb, assetUrl);
                break;
        }
    }

    private static void Wrap(JsonElement node, StringBuilder sb, string tag, Func<string, string>? assetUrl)
    {
        sb.Append('<').Append(tag).Append('>');
        RenderChildren(node, sb, assetUrl);
        sb.Append("</").Append(tag).Append('>');
    }

    private static void RenderChildren(JsonElement node, StringBuilder sb, Func<string, string>? assetUrl)
    {
        // A node with no content array has no children to render, but Wrap still emits the empty
        // tag pair, e.g. "<p></p>".
        if (!node.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var child in content.EnumerateArray())
        {
            RenderNode(child, sb, assetUrl);
        }
    }

    private static void RenderText(JsonElement node, StringBuilder sb)
    {
        // A missing or null value becomes an empty string, and any mark tags are still emitted
        // around it.
        var value = node.TryGetProperty("value", out var v) ? v.GetString() ?? "" : "";
        var tags = new List<string>();
        if (node.TryGetProperty("marks", out var marks) && marks.ValueKind == JsonValueKind.Array)
        {
            foreach (var mark in marks.EnumerateArray())
            {
                var markType = mark.TryGetProperty("type", out var mt) ? mt.GetString() : null;
                var tag = markType switch
                {
                    "bold" => "strong",
                    "italic" => "em",
                    "underline" => "u",
                    "code" => "code",
                    _ => null,
                };
                // Marks other than the four listed are ignored, while a repeated known mark adds
                // its tag twice.
                if (tag is not null)
                {
                    tags.Add(tag);
                }
            }
        }

        // Tags open in mark order and close in reverse, so the nesting stays well-formed: marks
        // bold then italic on "x" give "<strong><em>x</em></strong>".
        foreach (var tag in tags)
        {
            sb.Append('<').Append(tag).Append('>');
        }
        sb.Append(WebUtility.HtmlEncode(value));
        for (var i = tags.Count - 1; i >= 0; i--)
        {
            sb.Append("</").Append(tags[i]).Append('>');
        }
    }

    /// <summary>
    /// Follows data.target.sys.id and returns null as soon as any step is missing.
    /// </summary>
    private static string? LinkTargetId(JsonElement node) =>
        node.TryGetProperty("data", out var data)
        && data.TryGetProperty("target", out var target)
        && target.TryGetProperty("sys", out var sys)
        && sys.TryGetProperty("id", out var id)
            ? id.GetString()
            : null;
}
