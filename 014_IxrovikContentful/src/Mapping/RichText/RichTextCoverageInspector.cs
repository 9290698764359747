/*
 * Decides whether a Contentful rich-text JSON value has only shapes the canonical HTML writer can
 * emit. It returns the first problem as an uncovered result whose reason carries a path such as
 * document.content[0].content[2]. Inspect checks the root, then InspectMarkup and InspectChild
 * recurse through each container in document order. Keys must match exactly, data must match the
 * node type's fixed shape, child counts must suit the content model, and each child must be
 * allowed under its parent. Inline runs are screened for text-node arrangements HTML would merge
 * or lose, and text nodes get their own checks in InspectText.
 */
using System.Text.Json;

namespace Ixrovik.Contentful.Mapping.RichText;

public static class RichTextCoverageInspector
{
    /// <summary>
    /// Matches one to nine digits with no leading zero, so 1 through 999999999. It is applied to a
    /// number's raw JSON text, so 2.0, 2e0 and 02 are rejected even though they denote 2.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SpanNumber = new(
        "^[1-9][0-9]{0,8}$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// The root must be an object whose nodeType is the string 'document', and a missing or
    /// non-string nodeType is reported as '(none)'. The root is then checked as the document
    /// element at path 'document'.
    /// </summary>
    public static RichTextCoverage Inspect(JsonElement document)
    {
        if (document.ValueKind != JsonValueKind.Object)
        {
            return RichTextCoverage.Uncovered("A rich-text value is a document object.");
        }

        var nodeType = NodeType(document);
        if (!string.Equals(nodeType, "document", StringComparison.Ordinal))
        {
            return RichTextCoverage.Uncovered(
                $"A rich-text value starts at a 'document' node, not '{nodeType ?? "(none)"}'.");
        }

        return InspectMarkup(document, RichTextNodeSet.Element("document"), "document");
    }

    /// <summary>
    /// Checks run in a fixed order: object, named nodeType, text only under an inline model, opaque
    /// placement, element placement under the parent model, and no link inside a link. Only then is
    /// the child's own shape inspected.
    /// </summary>
    private static RichTextCoverage InspectChild(
        JsonElement node,
        RichTextContentModel parentModel,
        string parentType,
        string path)
    {
        if (node.ValueKind != JsonValueKind.Object)
        {
            return RichTextCoverage.Uncovered($"A rich-text node is an object ({path}).");
        }

        var nodeType = NodeType(node);
        if (nodeType is null)
        {
            return RichTextCoverage.Uncovered($"A rich-text node names its nodeType ({path}).");
        }

        if (string.Equals(nodeType, "text", StringComparison.Ordinal))
        {
            if (parentModel != RichTextContentModel.Inline)
            {
                return Misplaced(nodeType, parentType, path);
            }

            return InspectText(node, path);
        }

        if (RichTextNodeSet.IsOpaque(nodeType))
        {
            // An opaque node passes on placement alone; its keys, data and content are not
            // inspected, because the writer carries the whole node in a base64 payload.
            return RichTextNodeSet.OpaquePosition(nodeType, parentModel) is not null
                ? RichTextCoverage.Covered
                : Misplaced(nodeType, parentType, path);
        }

        var element = RichTextNodeSet.Element(nodeType);
        if (!RichTextNodeSet.Holds(parentModel, element.Position))
        {
            return Misplaced(nodeType, parentType, path);
        }

        // A link cannot be nested inside another link.
        if (RichTextNodeSet.IsLink(parentType) && RichTextNodeSet.IsLink(nodeType))
        {
            return Misplaced(nodeType, parentType, path);
        }

        return InspectMarkup(node, element, path);
    }

    private static RichTextCoverage Misplaced(string childType, string parentType, string path) =>
        RichTextCoverage.Uncovered($"'{childType}' cannot appear inside '{parentType}' ({path}).");

    /// <summary>
    /// The order decides which reason is reported. Keys come first, so data and content are known
    /// to exist before they are read. Then come data, the content being an array, the child count
    /// against the model, inline adjacency, and finally each child recursively.
    /// </summary>
    private static RichTextCoverage InspectMarkup(JsonElement node, RichTextElement element, string path)
    {
        var nodeType = element.NodeType;
        var keyShape = CheckKeys(node, $"'{nodeType}' at {path}", "nodeType", "data", "content");
        if (keyShape is not null)
        {
            return keyShape;
        }

        var data = InspectData(node, nodeType, path);
        if (!data.IsCovered)
        {
            return data;
        }

        var contentElement = node.GetProperty("content");
        if (contentElement.ValueKind != JsonValueKind.Array)
        {
            return RichTextCoverage.Uncovered($"The content of '{nodeType}' at {path} is an array.");
        }

        var children = RichTextJson.Content(node);
        // The switch only rejects, and any other count falls through. A Blocks element whose
        // position is Root may be empty. An empty block container elsewhere and an empty inline
        // container are rejected, and a None element must have no children.
        switch (element.Model)
        {
            case RichTextContentModel.Inline when children.Count == 0:
                return RichTextCoverage.Uncovered($"'{nodeType}' at {path} carries no text node; an empty inline container cannot be told from a dropped one.");
            case RichTextContentModel.Blocks when children.Count == 0 && element.Position != RichTextPosition.Root:
                return RichTextCoverage.Uncovered($"'{nodeType}' at {path} carries no block; an empty block container cannot be told from a dropped one.");
            case RichTextContentModel.None when children.Count > 0:
                return RichTextCoverage.Uncovered($"'{nodeType}' at {path} carries children, which the mapping has nowhere to put.");
        }

        // The inline sequence is checked before any child is inspected, so an adjacency problem is
        // reported ahead of a problem inside a child.
        if (element.Model == RichTextContentModel.Inline)
        {
            var inline = InspectInlineSequence(children, path);
            if (!inline.IsCovered)
            {
                return inline;
            }
        }

        for (var index = 0; index < children.Count; index++)
        {
            var child = InspectChild(children[index], element.Model, nodeType, $"{path}.content[{index}]");
            if (!child.IsCovered)
            {
                return child;
            }
        }

        return RichTextCoverage.Covered;
    }

    private static RichTextCoverage InspectInlineSequence(
        IReadOnlyList<JsonElement> children,
        string path)
    {
        // previousMark resets at each non-text child, so only directly adjacent text nodes are
        // compared by mark key. Example: text nodes a and b with equal marks are rejected as [a,
        // b] but pass as [a, link, b].
        var previousMark = (string?)null;
        for (var index = 0; index < children.Count; index++)
        {
            var child = children[index];
            var childPath = $"{path}.content[{index}]";

            if (!IsText(child))
            {
                previousMark = null;
                continue;
            }

            var mark = RichTextJson.MarkKey(child);
            if (previousMark is not null && string.Equals(previousMark, mark, StringComparison.Ordinal))
            {
                return RichTextCoverage.Uncovered(
                    $"Two adjacent text nodes at {childPath} carry the same marks; HTML cannot keep them apart.");
            }

            previousMark = mark;

            // An empty unmarked text node is checked only when the inline list has more than one
            // child, so a container holding just an empty text node passes. Otherwise the node
            // needs no text neighbour and at least one non-text neighbour: [link, '', link]
            // passes, while ['', 'x'] is rejected.
            if (children.Count > 1 && IsEmptyUnmarkedText(child))
            {
                var beside = index > 0 && IsText(children[index - 1])
                          || index + 1 < children.Count && IsText(children[index + 1]);

                // An empty unmarked text node is only kept where a non-text inline borders it.
                var borderedByOpaque =
                    (index > 0 && !IsText(children[index - 1])) ||
                    (index + 1 < children.Count && !IsText(children[index + 1]));

                if (beside || !borderedByOpaque)
                {
                    return RichTextCoverage.Uncovered(
                        $"The empty text node at {childPath} sits beside other text; HTML cannot show an empty text node there.");
                }
            }
        }

        return RichTextCoverage.Covered;
    }

    /// <summary>
    /// A text node must have exactly nodeType, value, marks and data. The value is a string,
    /// possibly empty, data is an empty object, and marks is an array of single-property objects
    /// each naming a covered mark once.
    /// </summary>
    private static RichTextCoverage InspectText(JsonElement node, string path)
    {
        var keyShape = CheckKeys(node, $"the text node at {path}", "nodeType", "value", "marks", "data");
        if (keyShape is not null)
        {
            return keyShape;
        }

        if (node.GetProperty("value").ValueKind != JsonValueKind.String)
        {
            return RichTextCoverage.Uncovered($"A text node carries a string value ({path}).");
        }

        var textData = node.GetProperty("data");
        if (textData.ValueKind != JsonValueKind.Object || textData.EnumerateObject().Any())
        {
            return RichTextCoverage.Uncovered($"A text node with its own data is not covered ({path}).");
        }

        var marks = node.GetProperty("marks");
        if (marks.ValueKind != JsonValueKind.Array)
        {
            return RichTextCoverage.Uncovered($"A text node's marks are an array ({path}).");
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var mark in marks.EnumerateArray())
        {
            // A mark whose single property is not a string 'type' yields a null type, reported as
            // '(none)'. The covered-mark test runs before the repeat test, so repeats are only
            // counted among covered names.
            if (mark.ValueKind != JsonValueKind.Object || mark.EnumerateObject().Count() != 1)
            {
                return RichTextCoverage.Uncovered($"A mark carries only its type ({path}).");
            }

            var type = mark.TryGetProperty("type", out var typeElement) && typeElement.ValueKind == JsonValueKind.String
                ? typeElement.GetString()
                : null;
            if (!RichTextNodeSet.IsCoveredMark(type))
            {
                return RichTextCoverage.Uncovered($"Unsupported rich-text mark '{type ?? "(none)"}' at {path}.");
            }

            if (!seen.Add(type!))
            {
                return RichTextCoverage.Uncovered($"The mark '{type}' is repeated at {path}.");
            }
        }

        return RichTextCoverage.Covered;
    }

    /// <summary>
    /// Each node type has one fixed data shape, and non-object data is rejected first for all of
    /// them.
    /// </summary>
    private static RichTextCoverage InspectData(JsonElement node, string nodeType, string path)
    {
        var data = node.GetProperty("data");
        if (data.ValueKind != JsonValueKind.Object)
        {
            return RichTextCoverage.Uncovered($"The data of '{nodeType}' at {path} is an object.");
        }

        if (string.Equals(nodeType, "hyperlink", StringComparison.Ordinal))
        {
            if (!data.TryGetProperty("uri", out var uriElement)
                || uriElement.ValueKind != JsonValueKind.String)
            {
                return RichTextCoverage.Uncovered($"A hyperlink carries a uri ({path}).");
            }

            if (data.EnumerateObject().Count() != 1)
            {
                return RichTextCoverage.Uncovered($"A hyperlink carries only its uri ({path}).");
            }

            var uri = uriElement.GetString() ?? string.Empty;
            // The prefix test ignores case, so 'IXROVIK:x' is refused as well as 'ixrovik:x'.
            if (uri.StartsWith("ixrovik:", StringComparison.OrdinalIgnoreCase))
            {
                return RichTextCoverage.Uncovered(
                    $"The uri scheme 'ixrovik:' is reserved for canonical references ({path}).");
            }

            return RichTextCoverage.Covered;
        }

        if (RichTextNodeSet.IsLink(nodeType))
        {
            // A link's data must be exactly target, holding only sys, holding only type, linkType
            // and id. The type must be the string 'Link', linkType must equal LinkTypeOf for this
            // node type, and id must be a non-empty string.
            var linkType = RichTextNodeSet.LinkTypeOf(nodeType);
            if (data.EnumerateObject().Count() != 1 || !data.TryGetProperty("target", out var target))
            {
                return RichTextCoverage.Uncovered($"'{nodeType}' carries exactly one target ({path}).");
            }

            if (target.ValueKind != JsonValueKind.Object || target.EnumerateObject().Count() != 1
                || !target.TryGetProperty("sys", out var sys) || sys.ValueKind != JsonValueKind.Object)
            {
                return RichTextCoverage.Uncovered($"The target of '{nodeType}' is a sys link ({path}).");
            }

            if (!sys.EnumerateObject().Select(property => property.Name)
                .ToHashSet(StringComparer.Ordinal)
                .SetEquals(["type", "linkType", "id"]))
            {
                return RichTextCoverage.Uncovered($"The target sys of '{nodeType}' carries type, linkType and id only ({path}).");
            }

            if (sys.GetProperty("type").ValueKind != JsonValueKind.String
                || sys.GetProperty("type").GetString() != "Link"
                || sys.GetProperty("linkType").ValueKind != JsonValueKind.String
                || sys.GetProperty("linkType").GetString() != linkType)
            {
                return RichTextCoverage.Uncovered($"'{nodeType}' points at a {linkType} link ({path}).");
            }

            if (sys.GetProperty("id").ValueKind != JsonValueKind.String
                || string.IsNullOrEmpty(sys.GetProperty("id").GetString()))
            {
                return RichTextCoverage.Uncovered($"'{nodeType}' names a target id ({path}).");
            }

            return RichTextCoverage.Covered;
        }

        if (RichTextNodeSet.IsTableCell(nodeType))
        {
            // A cell may have empty data or any subset of the span properties, and each span
            // present must pass SpanNumber.
            foreach (var property in data.EnumerateObject())
            {
                if (!RichTextNodeSet.CellSpanProperties.Contains(property.Name, StringComparer.Ordinal))
                {
                    return RichTextCoverage.Uncovered($"'{nodeType}' at {path} carries '{property.Name}', which the mapping has nowhere to put.");
                }

                // A span is written back verbatim, so only a plain positive whole number is kept.
                if (property.Value.ValueKind != JsonValueKind.Number
                    || !SpanNumber.IsMatch(property.Value.GetRawText()))
                {
                    return RichTextCoverage.Uncovered($"The {property.Name} of '{nodeType}' at {path} is not a whole number this editor can write back unchanged.");
                }
            }

            return RichTextCoverage.Covered;
        }

        // Paragraph and the block containers are bare; unknown data is rejected rather than paraphrased.
        if (data.EnumerateObject().Any())
        {
            return RichTextCoverage.Uncovered($"'{nodeType}' at {path} carries data the mapping has nowhere to put.");
        }

        return RichTextCoverage.Covered;
    }

    /// <summary>
    /// Returns null when the property names match the expected set exactly. Unexpected names are
    /// reported before missing ones, each the first found in order, so a text node with an extra
    /// 'id' and no 'marks' reports 'id'.
    /// </summary>
    private static RichTextCoverage? CheckKeys(JsonElement node, string what, params string[] expected)
    {
        var actual = node.EnumerateObject().Select(property => property.Name).ToList();
        var unexpected = actual.FirstOrDefault(name => !expected.Contains(name, StringComparer.Ordinal));
        if (unexpected is not null)
        {
            return RichTextCoverage.Uncovered($"Unsupported property '{unexpected}' on {what}.");
        }

        var missing = expected.FirstOrDefault(name => !actual.Contains(name, StringComparer.Ordinal));
        return missing is null ? null : RichTextCoverage.Uncovered($"Missing property '{missing}' on {what}.");
    }

    private static bool IsText(JsonElement node) =>
        string.Equals(NodeType(node), "text", StringComparison.Ordinal);

    /// <summary>
    /// True only for a string value of length zero with an empty marks list.
    /// </summary>
    private static bool IsEmptyUnmarkedText(JsonElement node) =>
        node.TryGetProperty("value", out var value)
        && value.ValueKind == JsonValueKind.String
        && value.GetString()!.Length == 0
        && RichTextJson.Marks(node).Count == 0;

    /// <summary>
    /// Null for a non-object, an absent nodeType or a non-string one. IsText builds on this, so
    /// such nodes count as non-text.
    /// </summary>
    private static string? NodeType(JsonElement node) =>
        node.ValueKind == JsonValueKind.Object
        && node.TryGetProperty("nodeType", out var nodeType)
        && nodeType.ValueKind == JsonValueKind.String
            ? nodeType.GetString()
            : null;
}
