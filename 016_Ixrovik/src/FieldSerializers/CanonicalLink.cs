using Ixrovik.Content.Contracts;
using System;

namespace Ixrovik.FieldSerializers;

/// <summary>
/// A link value — the target it points at and the presentation its anchor carries.
/// </summary>
public sealed class CanonicalLink
{
    /// <summary>Every member a stored link may hold, in its canonical order.</summary>
    public static readonly string[] MemberNames =
    {
        "type", "reference", "url", "anchor", "query", "text", "title", "window", "rel", "class", "style"
    };

    /// <summary>
    /// The types a link may name: entry, asset, external, anchor, mailto and javascript.
    /// </summary>
    public static readonly string[] Types = { "entry", "asset", "external", "anchor", "mailto", "javascript" };

    /// <summary>
    /// Type must be null, empty or exactly one of Types, compared case-sensitively; anything else
    /// throws ArgumentOutOfRangeException. Every string member is blanked, so null and "" make the
    /// same link.
    /// </summary>
    public CanonicalLink(string? type = null, ContentReferenceValue? reference = null, string? url = null,
        string? anchor = null, string? query = null, string? text = null, string? title = null,
        string? window = null, string? rel = null, string? cssClass = null, string? style = null)
    {
        if (!string.IsNullOrEmpty(type) && Array.IndexOf(Types, type) < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(type), type, "Not a canonical link type.");
        }
        Type = Blank(type);
        // The reference is kept as given; only the string members are blanked.
        Reference = reference;
        Url = Blank(url);
        Anchor = Blank(anchor);
        Query = Blank(query);
        Text = Blank(text);
        Title = Blank(title);
        Window = Blank(window);
        Rel = Blank(rel);
        CssClass = Blank(cssClass);
        Style = Blank(style);
    }

    public string? Type { get; }

    public ContentReferenceValue? Reference { get; }

    public string? Url { get; }

    public string? Anchor { get; }

    public string? Query { get; }

    public string? Text { get; }

    public string? Title { get; }

    public string? Window { get; }

    public string? Rel { get; }

    /// <summary>The CSS class list the link's anchor carries; the member is <c>class</c> in canonical form.</summary>
    public string? CssClass { get; }

    /// <summary>The inline style the link's anchor carries.</summary>
    public string? Style { get; }

    /// <summary>A link's members and their text in canonical form; null where unset.</summary>
    public string? Member(string name) => name switch
    {
        "type" => Type,
        "reference" => Reference?.Format(),
        "url" => Url,
        "anchor" => Anchor,
        "query" => Query,
        "text" => Text,
        "title" => Title,
        "window" => Window,
        "rel" => Rel,
        "class" => CssClass,
        "style" => Style,
        _ => throw new ArgumentOutOfRangeException(nameof(name), name, "Not a canonical link member.")
    };

    /// <summary>
    /// Maps "" to null, so an unset member has a single form and FormatLink never writes an empty
    /// value.
    /// </summary>
    private static string? Blank(string? value) =>
        string.IsNullOrEmpty(value) ? null : value;
}
