using System.Collections.Generic;
using System.Buffers;
using System;
using System.Text.Json;
using System.Linq;
using Ixrovik.Extensions.RichText;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;

namespace Ixrovik.Umbraco.Codecs.RichText;

    /// <summary>
    /// Maps a field's stored data-type toolbar value to the engine-neutral toolbar
    /// profile and answers <see cref="IRichTextProfileExtension"/>.
    /// </summary>
    /// <remarks>
    /// <para>Rows and groups are kept in their stored order. All heading
    /// aliases collapse into one block group of the levels found, with the
    /// paragraph first. Every other alias maps through <see cref="Options"/>;
    /// an alias without an entry there is skipped, and a group left with no
    /// option is dropped.</para>
    /// <para>A toolbar value that is not an array of arrays of arrays gives
    /// the default profile.</para>
    /// </remarks>
    internal sealed class UmbracoRichTextProfile : IRichTextProfileExtension
    {
        /// <summary>The stock preset: one row holding the mode switch,
        /// text styles, alignment, lists, block tools, link controls and
        /// media tools, in that order.</summary>
        public static readonly IReadOnlyList<IReadOnlyList<IReadOnlyList<string>>> DefaultToolbar =
        [
            [
                ["Umb.Tiptap.Toolbar.SourceEditor"],
                ["Umb.Tiptap.Toolbar.Bold", "Umb.Tiptap.Toolbar.Italic", "Umb.Tiptap.Toolbar.Underline"],
                ["Umb.Tiptap.Toolbar.TextAlignLeft", "Umb.Tiptap.Toolbar.TextAlignCenter", "Umb.Tiptap.Toolbar.TextAlignRight"],
                ["Umb.Tiptap.Toolbar.BulletList", "Umb.Tiptap.Toolbar.OrderedList"],
                ["Umb.Tiptap.Toolbar.Blockquote", "Umb.Tiptap.Toolbar.HorizontalRule"],
                ["Umb.Tiptap.Toolbar.Link", "Umb.Tiptap.Toolbar.Unlink"],
                ["Umb.Tiptap.Toolbar.MediaPicker", "Umb.Tiptap.Toolbar.EmbeddedMedia"],
            ],
        ];

        /// <summary>The offerable client aliases, bound to their engine-neutral
        /// option kind and value.</summary>
        internal static readonly IReadOnlyDictionary<string, (string Kind, string Value)> Options =
            new Dictionary<string, (string, string)>(StringComparer.Ordinal)
            {
                // Only these aliases become options; an alias missing here, such as the source
                // editor, unlink, media picker or embedded media in the stock preset, is skipped,
                // so a group made only of such aliases is dropped.
                ["Umb.Tiptap.Toolbar.Bold"] = ("mark", "bold"),
                ["Umb.Tiptap.Toolbar.Italic"] = ("mark", "italic"),
                ["Umb.Tiptap.Toolbar.Underline"] = ("mark", "underline"),
                ["Umb.Tiptap.Toolbar.Strike"] = ("mark", "strikethrough"),
                ["Umb.Tiptap.Toolbar.Subscript"] = ("mark", "subscript"),
                ["Umb.Tiptap.Toolbar.Superscript"] = ("mark", "superscript"),
                ["Umb.Tiptap.Toolbar.Blockquote"] = ("block", "blockquote"),
                ["Umb.Tiptap.Toolbar.BulletList"] = ("list", "unordered-list"),
                ["Umb.Tiptap.Toolbar.OrderedList"] = ("list", "ordered-list"),
                ["Umb.Tiptap.Toolbar.TextAlignLeft"] = ("alignment", "left"),
                ["Umb.Tiptap.Toolbar.TextAlignCenter"] = ("alignment", "center"),
                ["Umb.Tiptap.Toolbar.TextAlignRight"] = ("alignment", "right"),
                ["Umb.Tiptap.Toolbar.TextAlignJustify"] = ("alignment", "justify"),
                ["Umb.Tiptap.Toolbar.Link"] = ("link", "link"),
            };

        /// <summary>The level of each heading alias by position
        /// (`Umb.Tiptap.Toolbar.Heading{1..6}`).</summary>
        private static readonly string[] HeadingAliases =
        [
            "Umb.Tiptap.Toolbar.Heading1",
            "Umb.Tiptap.Toolbar.Heading2",
            "Umb.Tiptap.Toolbar.Heading3",
            "Umb.Tiptap.Toolbar.Heading4",
            "Umb.Tiptap.Toolbar.Heading5",
            "Umb.Tiptap.Toolbar.Heading6",
        ];

        /// <summary>An instance without a resolver: every field gets the
        /// default profile.</summary>
        public static readonly UmbracoRichTextProfile Instance = new(resolver: null);

        /// <summary>The stock preset in <see cref="DefaultToolbar"/>,
        /// mapped.</summary>
        public static RichTextToolbarProfile Default { get; } = FromToolbar(DefaultToolbar);

        /// <param name="resolver">Binds the field's data type. When null (or
        /// when the resolver yields nothing) the default profile is used.</param>
        public UmbracoRichTextProfile(Func<ContentRef, RichTextToolbarProfile> resolver = null) => _resolver = resolver;

        /// <summary>
        /// Null is allowed; then every field gets the default profile.
        /// </summary>
        private readonly Func<ContentRef, RichTextToolbarProfile> _resolver;

        /// <summary>
        /// A null source gives no profile at all, unlike a resolver that yields null, which falls
        /// back to the default.
        /// </summary>
        public RichTextToolbarProfile ProfileOf(ContentRef source, Guid field) =>
            source is null ? null : (_resolver?.Invoke(source) ?? Default);

        /// <summary>Maps one data type's stored toolbar value (an array of
        /// rows, each an array of groups, each an array of alias strings) to
        /// the engine-neutral profile. Null or any other shape gives the
        /// default profile.</summary>
        public static RichTextToolbarProfile FromDataType(JsonElement? toolbar)
        {
            // A null value or any non-array root gives the default rather than an empty profile.
            if (toolbar is not { ValueKind: JsonValueKind.Array } rows) return Default;
            List<IReadOnlyList<IReadOnlyList<string>>> all = new();
            foreach (var row in rows.EnumerateArray())
            {
                // One malformed row rejects the whole value, so a partly valid toolbar never
                // yields a partial profile.
                if (row.ValueKind != JsonValueKind.Array) return Default;
                List<IReadOnlyList<string>> groups = new();
                foreach (var group in row.EnumerateArray())
                {
                    // A non-array group likewise falls back to the default for the whole toolbar.
                    if (group.ValueKind != JsonValueKind.Array) return Default;
                    // Non-string entries inside a group are dropped silently rather than rejecting
                    // the value.
                    groups.Add(group.EnumerateArray()
                                    .Where(a => a.ValueKind == JsonValueKind.String)
                                    .Select(a => a.GetString()!).ToArray());
                }
                // A row with no groups is still kept, so later row indexes in group ids stay in
                // line with the stored positions.
                all.Add(groups);
            }
            return FromToolbar(all);
        }

        /// <summary>Maps a toolbar value (the stock preset in
        /// <see cref="DefaultToolbar"/> has this shape) to the engine-neutral
        /// profile. Heading aliases of all rows merge into one block group of
        /// ascending levels with the paragraph first, offered only when a
        /// heading is stored. The mapped options of each (row, group)
        /// position follow in order; a group with no mapped option is
        /// left out.</summary>
        public static RichTextToolbarProfile FromToolbar(IReadOnlyList<IReadOnlyList<IReadOnlyList<string>>> rows)
        {
            // The heading group, if any, is added first so it leads every mapped group.
            List<RichTextToolbarGroup> groups = new();

            // Heading levels of every group, ascending and without repeats.
            int[] levels = rows.SelectMany(r => r).SelectMany(g => g)
                .Select(a => Array.IndexOf(HeadingAliases, a))
                .Where(i => i >= 0).Distinct().Order().ToArray();
            // With no heading alias stored, no paragraph option is offered either.
            if (levels.Length > 0)
                groups.Add(new RichTextToolbarGroup(
                    "format-group",
                    string.Empty,
                    RichTextToolbarDisplay.Dropdown,
                    false,
                    levels.Select(i => new RichTextToolbarOption("block", $"heading-{i + 1}"))
                          .Prepend(new RichTextToolbarOption("block", "paragraph")),
                    -1));

            // Group ids take the stored row and group positions, so dropped groups leave gaps; for
            // example the stock preset maps no option at position 0, so its first id is
            // toolbar-0-1.
            for (int row = 0; row < rows.Count; row++)
                for (int group = 0; group < rows[row].Count; group++)
                {
                    // Duplicate aliases within a group stay duplicated in the options.
                    var options = rows[row][group].Where(Options.ContainsKey)
                        .Select(a => new RichTextToolbarOption(Options[a].Kind, Options[a].Value)).ToArray();
                    // Empty groups are left out rather than shown as empty buttons.
                    if (options.Length == 0) continue;
                    groups.Add(new RichTextToolbarGroup(
                        $"toolbar-{row}-{group}",
                        string.Empty,
                        RichTextToolbarDisplay.Buttons,
                        true,
                        options,
                        row));
                }

            // The profile is built even when no group survives, so an empty stored toolbar gives
            // an empty profile, not the default.
            return new RichTextToolbarProfile(groups, true);
        }
    }
