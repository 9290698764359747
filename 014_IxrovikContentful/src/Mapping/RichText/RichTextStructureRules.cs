using System.Text.Json;

namespace Ixrovik.Contentful.Mapping.RichText;

/// <summary>
/// The one definition of what it means for a Contentful document to fit Ixrovik's
/// editing surface (pos.0009 A7, A8).
/// </summary>
public static class RichTextStructureRules
{
    /// <summary>
    /// These are structural nodes that every document needs to stay well formed, so they are never
    /// reported, whatever the model enables.
    /// </summary>
    private static readonly HashSet<string> AlwaysAllowed = new(StringComparer.Ordinal)
    {
        RichTextNodeSet.Document,
        RichTextNodeSet.Paragraph,
        RichTextNodeSet.Text,
        RichTextNodeSet.ListItem,
        RichTextNodeSet.TableRow,
        RichTextNodeSet.TableCell,
        RichTextNodeSet.TableHeaderCell,
    };

    /// <summary>
    /// Every mark type occurring in the value that the model does not enable, in order
    /// of first occurrence.
    /// </summary>
    public static IReadOnlyList<string> MarksOutside(JsonElement document, IReadOnlyCollection<string> enabled)
    {
        ArgumentNullException.ThrowIfNull(enabled);
        var outside = new List<string>();
        Walk(document, node =>
        {
            // A node without a marks array, or with marks that are not an array, is skipped rather
            // than treated as an error.
            if (!node.TryGetProperty("marks", out var marks) || marks.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            foreach (var mark in marks.EnumerateArray())
            {
                // Malformed mark entries are skipped; only a string type can be compared against
                // the enabled set.
                if (mark.ValueKind != JsonValueKind.Object
                    || !mark.TryGetProperty("type", out var typeValue)
                    || typeValue.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var alias = typeValue.GetString();
                // An empty type is ignored. List.Contains keeps the result free of duplicates in
                // first-seen order, at a cost quadratic in the number of distinct outside marks.
                if (!string.IsNullOrEmpty(alias) && !enabled.Contains(alias) && !outside.Contains(alias))
                {
                    outside.Add(alias);
                }
            }
        });
        return outside;
    }

    /// <summary>
    /// Every node type occurring in the value that is neither always allowed nor one the
    /// model allows, in order of first occurrence.
    /// </summary>
    public static IReadOnlyList<string> NodeTypesOutside(JsonElement document, IReadOnlyCollection<string> enabled)
    {
        ArgumentNullException.ThrowIfNull(enabled);
        var outside = new List<string>();
        Walk(document, node =>
        {
            // A node without a string nodeType is not reported, but Walk still descends into its
            // content.
            if (!node.TryGetProperty("nodeType", out var type) || type.ValueKind != JsonValueKind.String)
            {
                return;
            }

            var nodeType = type.GetString();
            if (!string.IsNullOrEmpty(nodeType)
                && !AlwaysAllowed.Contains(nodeType!)
                && !enabled.Contains(nodeType!)
                && !outside.Contains(nodeType!))
            {
                outside.Add(nodeType!);
            }
        });
        return outside;
    }

    /// <summary>
    /// The names in a JSON array of strings, or <c>null</c> when the value is absent or not
    /// such an array.
    /// </summary>
    /// <remarks>
    /// A non-string element returns <c>null</c> rather than being skipped: guessing at a
    /// malformed value produces a wrong conclusion where not knowing produces none.
    /// </remarks>
    public static IReadOnlyCollection<string>? Names(JsonElement? list)
    {
        // Null and a non-array both give null, so an absent list is never read as "nothing
        // allowed".
        if (list is not { ValueKind: JsonValueKind.Array } array)
        {
            return null;
        }

        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var element in array.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            // Duplicate names collapse in the set; comparison is ordinal, matching the node and
            // mark tables.
            names.Add(element.GetString()!);
        }
        return names;
    }

    private static void Walk(JsonElement node, Action<JsonElement> visit)
    {
        // Non-object entries, such as strings inside content, are neither visited nor descended
        // into.
        if (node.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // Visits parent before children, which gives the first-occurrence order the callers report
        // in. Recursion depth follows document nesting.
        visit(node);
        if (node.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in content.EnumerateArray())
            {
                Walk(child, visit);
            }
        }
    }
}
