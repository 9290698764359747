using Ixrovik.Utils;

namespace Ixrovik.Extensions.RichText;

/// <summary>
/// One style choice in a rich-text toolbar profile — what an author picks and what the published page styles
/// the element with.
/// </summary>
public sealed class RichTextCssClass
{
    /// <summary>Creates a style choice.</summary>
    /// <param name="label">The name an author reads in the dropdown.</param>
    /// <param name="className">The class the published page applies.</param>
    /// <param name="tags">The elements the class styles, e.g. <c>h2</c> or <c>img</c>.</param>
    /// <exception cref="ArgumentException">Thrown when <paramref name="className"/> is blank.</exception>
    public RichTextCssClass(string label, string className, IEnumerable<string>? tags = null)
    {
        // Only the class name is required; a blank label falls back to it, so Label is never
        // blank.
        ClassName = ContentArguments.Required(className, nameof(className));
        Label = string.IsNullOrWhiteSpace(label) ? ClassName : label.Trim();
        // Blank tags are dropped and the rest are trimmed and lower-cased, so " H2 " becomes "h2".
        // Duplicates are kept.
        var kept = tags?.Where(tag => !string.IsNullOrWhiteSpace(tag)).Select(tag => tag.Trim().ToLowerInvariant()).ToList();
        // An empty list collapses to null, which offers the class everywhere. For example, tags {
        // " " } gives null, not an empty list.
        Tags = kept is null || kept.Count == 0 ? null : kept;
    }

    /// <summary>The name an author reads in the dropdown; the class name when none is stated.</summary>
    public string Label { get; }

    /// <summary>The class the published page applies.</summary>
    public string ClassName { get; }

    /// <summary>The elements the class styles, e.g. <c>h2</c> or <c>img</c>; <see langword="null"/> offers the class everywhere.</summary>
    public IReadOnlyList<string>? Tags { get; }
}

/// <summary>
/// A rich-text toolbar: the groups of commands it shows.
/// </summary>
public sealed class RichTextToolbar
{
    /// <summary>Builds a toolbar from its groups.</summary>
    internal RichTextToolbar(IReadOnlyList<RichTextToolbarGroup> groups)
    {
        // The list is taken as given; the public profile constructor always passes a fresh list.
        Groups = groups;
    }

    /// <summary>The toolbar's groups, in order.</summary>
    public IReadOnlyList<RichTextToolbarGroup> Groups { get; }
}

/// <summary>A group of related commands in a rich-text toolbar profile.</summary>
public sealed class RichTextToolbarGroup
{
    /// <summary>Creates a group.</summary>
    /// <exception cref="ArgumentException">Thrown when <paramref name="id"/> is blank.</exception>
    public RichTextToolbarGroup(string id, string label, RichTextToolbarDisplay display, bool showIconsOnly, IEnumerable<RichTextToolbarOption> options, int? row = null)
    {
        Id = ContentArguments.Required(id, nameof(id));
        // A null label becomes empty rather than null, so Label is never null, though it may be
        // blank.
        Label = label ?? string.Empty;
        // Any display other than Dropdown, including an undefined enum value, renders as
        // "buttons".
        Display = display == RichTextToolbarDisplay.Dropdown ? "dropdown" : "buttons";
        ShowIconsOnly = showIconsOnly;
        // The options are copied once, so a lazy sequence is run a single time and later changes
        // to the source are not seen.
        Options = (options ?? throw new ArgumentNullException(nameof(options))).ToList();
        Row = row;
    }

    /// <summary>The group's stable identity.</summary>
    public string Id { get; }

    /// <summary>What the group is called.</summary>
    public string Label { get; }

    /// <summary><c>buttons</c> or <c>dropdown</c>.</summary>
    public string Display { get; }

    /// <summary>Whether the group reads as icons alone.</summary>
    public bool ShowIconsOnly { get; }

    /// <summary>Its commands, in the order the toolbar shows them.</summary>
    public IReadOnlyList<RichTextToolbarOption> Options { get; }

    /// <summary>Which row of the toolbar the group sits on; <see langword="null"/> lets the editor place it.</summary>
    public int? Row { get; }
}

/// <summary>A command in a rich-text toolbar profile.</summary>
public sealed class RichTextToolbarOption
{
    /// <summary>Creates an option without a label override; the action's own name reads instead.</summary>
    public RichTextToolbarOption(string type, string id)
        : this(type, id, label: null)
    {
    }

    /// <summary>Creates an option.</summary>
    /// <exception cref="ArgumentException">Thrown when <paramref name="type"/> or <paramref name="id"/> is blank.</exception>
    public RichTextToolbarOption(string type, string id, string? label)
    {
        Type = ContentArguments.Required(type, nameof(type));
        Id = ContentArguments.Required(id, nameof(id));
        // A blank label becomes null, so the action's own name reads instead; any other label is
        // trimmed.
        Label = string.IsNullOrWhiteSpace(label) ? null : label.Trim();
    }

    /// <summary>The command kind — <c>action</c> for a toolbar action, <c>group</c> for a nested group.</summary>
    public string Type { get; }

    /// <summary>The stable command identity; for an action this is the editor action's identifier.</summary>
    public string Id { get; }

    /// <summary>The name an author reads on the command; <see langword="null"/> reads the action's own name.</summary>
    public string? Label { get; }
}

/// <summary>The options a specific rich-text field renders behind its toolbar.</summary>
public sealed class RichTextToolbarProfile
{
    /// <summary>Creates a profile from the toolbar and the link attributes, with no style choices and no
    /// restriction; link attributes are offered unless stated otherwise.</summary>
    public RichTextToolbarProfile(IEnumerable<RichTextToolbarGroup> groups, bool linkAttributes = true)
        : this(groups, linkAttributes, classes: null)
    {
    }

    /// <summary>Creates a profile from the toolbar, the style choices and the link attributes, with no
    /// restriction.</summary>
    public RichTextToolbarProfile(IEnumerable<RichTextToolbarGroup> groups, bool linkAttributes, IEnumerable<RichTextCssClass>? classes)
        : this(groups, linkAttributes, classes, restrictsContent: false)
    {
    }

    /// <summary>Creates a profile from the toolbar, the style choices, the link attributes and whether content is
    /// restricted, with no restriction on link kinds.</summary>
    public RichTextToolbarProfile(IEnumerable<RichTextToolbarGroup> groups, bool linkAttributes, IEnumerable<RichTextCssClass>? classes, bool restrictsContent)
        : this(groups, linkAttributes, classes, restrictsContent, linkKinds: null)
    {
    }

    /// <summary>Creates a profile from the toolbar, the style choices, the link attributes, whether content is
    /// restricted, and which kinds of link may be chosen.</summary>
    public RichTextToolbarProfile(IEnumerable<RichTextToolbarGroup> groups, bool linkAttributes, IEnumerable<RichTextCssClass>? classes, bool restrictsContent, IEnumerable<string>? linkKinds)
    {
        // Groups are copied at construction; a null groups argument throws before any other field
        // is set.
        Toolbar = new RichTextToolbar((groups ?? throw new ArgumentNullException(nameof(groups))).ToList());
        LinkAttributes = linkAttributes;
        // Null style choices are dropped; if none remain, Classes is null, which offers every
        // choice the definition provides.
        var kept = classes?.Where(@class => @class is not null).ToList();
        Classes = kept is null || kept.Count == 0 ? null : kept;
        RestrictsContent = restrictsContent;
        // Link kinds are trimmed, blanks are dropped, and exact duplicates are removed with
        // ordinal, case-sensitive comparison, so "Mail" and "mail" both stay.
        var kinds = linkKinds?.Where(kind => !string.IsNullOrWhiteSpace(kind)).Select(kind => kind.Trim()).Distinct(StringComparer.Ordinal).ToList();
        // If every kind was blank or none were given, the result is null, which keeps all link
        // kinds. An empty list would wrongly mean none are allowed.
        LinkKinds = kinds is null || kinds.Count == 0 ? null : kinds;
    }

    /// <summary>The toolbar the field draws.</summary>
    public RichTextToolbar Toolbar { get; }

    /// <summary>The style choices the field offers, in the order they read; <see langword="null"/> offers every choice the definition provides.</summary>
    public IReadOnlyList<RichTextCssClass>? Classes { get; }

    /// <summary>Whether the field offers link attributes.</summary>
    public bool LinkAttributes { get; }

    /// <summary>
    /// Whether the definition restricts which content the field accepts.
    /// </summary>
    public bool RestrictsContent { get; }

    /// <summary>The kinds of link that may be chosen — e.g. <c>external</c>, <c>mail</c>, <c>media</c>, <c>anchor</c>, <c>internal</c>; <see langword="null"/> keeps all of them.</summary>
    public IReadOnlyList<string>? LinkKinds { get; }
}
