/*
 * Builds a toolbar profile for one Rich Text field from the field's validation rules. For reads
 * the enabled node types and marks through Enabled and the forbidden node families through
 * NoneAllowed. It filters fixed option tables with them and assembles a format group plus an
 * optional dropdown group of marks, lists and links. Groups inside the dropdown are separated by
 * dividers, and link kinds are reported only when the allowed hyperlink types are a strict subset.
 */
using Ixrovik.Contentful.Cda;
using Ixrovik.Extensions.RichText;

namespace Ixrovik.Contentful.Mapping.RichText;

/// <summary>
/// Derives an editable toolbar from the declared Rich Text node and mark rules.
/// An absent rule allows every node or mark family the editor can represent; a
/// declared rule narrows the family independently of the other. For example a
/// <c>marks</c> rule of <c>bold</c>, <c>italic</c> and <c>code</c> shows only
/// those marks, while absent marks also yields every editable mark. Conversely,
/// declaring only <c>asset-hyperlink</c> yields the asset link button without the others.
/// </summary>
public static class RichTextFieldToolbar
{
    /// <summary>
    /// The order of entries in these tables sets the order of the options in the toolbar.
    /// </summary>
    private static readonly string[] Marks =
    [
        "bold", "italic", "underline", "strikethrough", "code", "subscript", "superscript",
    ];
    private static readonly string[] Headings =
    [
        "heading-1", "heading-2", "heading-3", "heading-4", "heading-5", "heading-6",
    ];
    private static readonly string[] Lists = ["unordered-list", "ordered-list"];
    private static readonly string[] Hyperlinks = ["hyperlink", "entry-hyperlink", "asset-hyperlink"];
    /// <summary>
    /// Every entry of Hyperlinks needs a key here, or the lookup that builds linkKinds throws.
    /// </summary>
    private static readonly Dictionary<string, string> LinkKinds = new(StringComparer.Ordinal)
    {
        ["hyperlink"] = "web",
        ["entry-hyperlink"] = "entry",
        ["asset-hyperlink"] = "asset",
    };

    public static RichTextToolbarProfile For(CdaContentTypeField field)
    {
        ArgumentNullException.ThrowIfNull(field, nameof(field));
        // Null means no enabledNodeTypes rule exists, so every node type stays allowed unless
        // NoneAllowed forbids it.
        var nodeTypes = Enabled(field, "enabledNodeTypes");
        var none = NoneAllowed(field);
        // A node type passes only when the allow-list is absent or contains it, and no zero-size
        // rule forbids it. Both checks apply together.
        bool Allowed(string nodeType) =>
            (nodeTypes is null || nodeTypes.Contains(nodeType)) && !none.Contains(nodeType);
        // A divider is inserted only when options already exist, so the first group has none and
        // an empty group leaves no stray divider. For example, with no marks but two lists the
        // buttons start with unordered-list, with no leading divider.
        void Append(List<RichTextToolbarOption> groups, IEnumerable<RichTextToolbarOption> options)
        {
            var added = options.ToList();
            if (added.Count == 0) return;
            if (groups.Count > 0) groups.Add(Option("divider", "divider"));
            groups.AddRange(added);
        }
        var marks = Enabled(field, "enabledMarks");
        // Structure allow-list: absent = every editable format; declared = exactly.
        var format = new List<RichTextToolbarOption> { Option("block", "paragraph") };
        format.AddRange(Headings.Where(Allowed).Select(heading => Option("block", heading)));
        var buttons = new List<RichTextToolbarOption>();
        // Marks are filtered only by enabledMarks; the forbidden node set does not apply to them.
        Append(buttons, Marks.Where(mark => marks is null || marks.Contains(mark)).Select(mark => Option("mark", mark)));
        var listOptions = Lists.Where(Allowed).Select(list => Option("list", list)).ToList();
        // Blockquote joins the list group but is emitted as a block option.
        if (Allowed("blockquote")) listOptions.Add(Option("block", "blockquote"));
        Append(buttons, listOptions);
        var links = Hyperlinks.Where(Allowed).ToList();
        // All allowed hyperlink types collapse into a single link button.
        if (links.Count > 0) Append(buttons, [Option("link", "link")]);
        // Kinds are listed only when one or two hyperlink types are allowed; with all three or
        // none, linkKinds stays null. For example, only asset-hyperlink gives ["asset"].
        int selectedLink = links.Count;
        IEnumerable<string>? linkKinds = selectedLink is > 0 and < 3
            ? links.Select(nodeType => LinkKinds[nodeType])
            : null;
        // The format group is always present; the dropdown group is added only when it holds at
        // least one option.
        var groups = new List<RichTextToolbarGroup>
        {
            new("format-group", string.Empty, RichTextToolbarDisplay.Buttons, false, format, -1),
        };
        if (buttons.Count > 0)
            groups.Add(new("toolbar-0", "Toolbar 1", RichTextToolbarDisplay.Dropdown, true, buttons, 0));
        return new(groups, false, null, true, linkKinds);
    }

    private static IReadOnlyCollection<string>? Enabled(CdaContentTypeField field, string kind)
    {
        // The first rule carrying the key wins, and later rules with the same key are ignored. A
        // null Validations list is treated as empty.
        foreach (var rule in field.Validations ?? [])
            if (rule.Constraints?.TryGetValue(kind, out var values) == true)
                return RichTextStructureRules.Names(values);
        return null;
    }

    /// <summary>
    /// Node families forbidden with an explicit <c>size.max == 0</c> node rule.
    /// </summary>
    private static HashSet<string> NoneAllowed(CdaContentTypeField field)
    {
        var forbidden = new HashSet<string>(StringComparer.Ordinal);
        foreach (var rule in field.Validations ?? [])
        {
            // Rules without an object-valued nodes constraint are skipped.
            if (rule.Constraints?.TryGetValue("nodes", out var nodes) != true
                || nodes.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
            foreach (var property in nodes.EnumerateObject())
            {
                // Each property names a node family. Any criterion in its array whose numeric
                // size.max is at or below zero forbids the whole family, so a negative maximum
                // counts as well.
                if (property.Value.ValueKind != System.Text.Json.JsonValueKind.Array) continue;
                foreach (var criterion in property.Value.EnumerateArray())
                    if (criterion.ValueKind == System.Text.Json.JsonValueKind.Object
                        && criterion.TryGetProperty("size", out var size)
                        && size.ValueKind == System.Text.Json.JsonValueKind.Object
                        && size.TryGetProperty("max", out var max)
                        && max.ValueKind == System.Text.Json.JsonValueKind.Number
                        && max.GetDouble() <= 0)
                        forbidden.Add(property.Name);
            }
        }
        return forbidden;
    }

    private static RichTextToolbarOption Option(string type, string id) => new(type, id);
}
