/*
 * Flattens HTML node trees into plain text by walking each node recursively into one shared
 * StringBuilder, with Append choosing per node type and tag and AppendChildren recursing into
 * children. Readable then splits the text on newlines, collapses spacing, trims each line and
 * drops empty or marker-only lines. Outline re-reads that output for heading lines, so it depends
 * on the "#" prefix format that Append writes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Converts fetched HTML into readable plain text for the model (H-7): drops chrome, renders list items with a
    /// hyphen, prefixes heading levels, and collapses whitespace, with block-breaking newlines so sentences stay intact.
    /// </summary>
    internal static class WebPageText
    {
        /// <summary>
        /// A tag in this set is dropped with its whole subtree, so any text inside it never reaches
        /// the output.
        /// </summary>
        private static readonly HashSet<string> Skipped = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "script", "style", "noscript", "template", "svg", "canvas", "iframe", "object", "embed",
            "head", "select", "option", "textarea", "button", "input"
        };

        /// <summary>
        /// Block tags get a newline before and after their content so neighbouring blocks stay on
        /// separate lines; the extra blank lines this creates are removed in Readable.
        /// </summary>
        private static readonly HashSet<string> Blocks = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "p", "div", "section", "article", "header", "footer", "main", "nav", "aside", "ul", "ol", "table",
            "thead", "tbody", "tr", "td", "th", "blockquote", "figure", "figcaption", "form", "dl", "dt", "dd",
            "br", "hr", "address", "pre", "details", "summary", "fieldset", "legend", "caption"
        };

        /// <summary>
        /// Leaves out '\n' so line breaks survive, and includes the non-breaking space so it
        /// collapses like an ordinary one.
        /// </summary>
        private static readonly Regex Spaces = new Regex(@"[ \t\f\v\u00A0]+", RegexOptions.Compiled);

        /// <summary>Flattens <paramref name="roots"/> (a parsed document's body, or the whole document when there is no body).</summary>
        public static string Readable(IEnumerable<HtmlNode> roots)
        {
            StringBuilder text = new StringBuilder();
            foreach (HtmlNode root in roots ?? Enumerable.Empty<HtmlNode>())
            {
                Append(root, text);
                // The newline after each root keeps text from separate roots on separate lines.
                text.Append('\n');
            }

            IEnumerable<string> lines = text.ToString().Split('\n')
                .Select(line => Spaces.Replace(line, " ").Trim())
                .Where(line => line.Length > 0 && line != "-" && !Regex.IsMatch(line, @"^#+$"));
            return string.Join("\n", lines);
        }

        /// <summary>The page's headings, in order, for a navigable overview; <c>null</c> when it has none.</summary>
        public static IReadOnlyList<string> Outline(string readable)
        {
            List<string> headings = (readable ?? string.Empty).Split('\n')
                .Where(line => Regex.IsMatch(line, @"^#{1,6} \S")).ToList();
            // Returns null, not an empty list, when no line matches.
            return headings.Count == 0 ? null : headings;
        }

        private static void Append(HtmlNode node, StringBuilder text)
        {
            switch (node.NodeType)
            {
                case HtmlNodeType.Comment:
                    return;

                case HtmlNodeType.Text:
                    // Newlines inside a text node become spaces, so only structural tags start a
                    // new line; "a\nb" becomes "a b".
                    text.Append(HtmlEntity.DeEntitize(((HtmlTextNode)node).Text).Replace('\r', ' ').Replace('\n', ' '));
                    return;
            }

            string name = node.Name ?? string.Empty;
            if (Skipped.Contains(name))
            {
                return;
            }

            // Matches h1 to h6 in either case; the digit sets the count of '#', so h3 writes "###
            // ".
            if (name.Length == 2 && (name[0] == 'h' || name[0] == 'H') && name[1] >= '1' && name[1] <= '6')
            {
                text.Append('\n').Append('#', name[1] - '0').Append(' ');
                AppendChildren(node, text);
                text.Append('\n');
                return;
            }

            if (string.Equals(name, "li", System.StringComparison.OrdinalIgnoreCase))
            {
                text.Append("\n- ");
                AppendChildren(node, text);
                text.Append('\n');
                return;
            }

            if (string.Equals(name, "img", System.StringComparison.OrdinalIgnoreCase))
            {
                string alt = node.GetAttributeValue("alt", string.Empty);
                if (!string.IsNullOrWhiteSpace(alt))
                {
                    // Spaces on both sides keep the alt text from fusing with the words around it.
                    text.Append(' ').Append(HtmlEntity.DeEntitize(alt)).Append(' ');
                }

                return;
            }

            bool block = Blocks.Contains(name);
            if (block)
            {
                text.Append('\n');
            }

            AppendChildren(node, text);

            if (block)
            {
                text.Append('\n');
            }
        }

        private static void AppendChildren(HtmlNode node, StringBuilder text)
        {
            foreach (HtmlNode child in node.ChildNodes)
            {
                Append(child, text);
            }
        }
    }
}
