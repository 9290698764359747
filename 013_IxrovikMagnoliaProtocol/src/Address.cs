using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ixrovik.Magnolia.Protocol;

/// <summary>A node's identity: a workspace token and a UUID, nothing path-ish.</summary>
public sealed record NodeAddress
{
    /// <summary>A site workspace.</summary>
    public const string Website = "website";

    /// <summary>A dam (media) workspace.</summary>
    public const string Dam = "dam";

    /// <summary>The canonical node token.</summary>
    public NodeAddress(string Workspace, string Uuid)
    {
        this.Workspace = Workspace;
        this.Uuid = Uuid;
    }

    /// <summary>The workspace that holds the node.</summary>
    public string Workspace { get; init; }

    /// <summary>The node's identity — lowercase canonical, dashes intact.</summary>
    public string Uuid { get; init; }

    /// <summary>A node's address from a workspace and identity.</summary>
    public static NodeAddress Of(string workspace, Guid uuid) =>
        TokenParts.IsWorkspace(workspace ?? "")
            ? new NodeAddress(workspace, uuid.ToString("D"))
            : throw new ArgumentException("A workspace name is required.", nameof(workspace));

    /// <summary>The identity as a <see cref="Guid"/>.</summary>
    public Guid UuidValue => Guid.ParseExact(Uuid, "D");

    /// <summary>The canonical node token — the workspace, a colon, the identity.</summary>
    public override string ToString() => Workspace + ":" + Uuid;

    /// <summary>Reads a node token as a node's address, or false when it is not one.</summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out NodeAddress? address)
    {
        // The out value stays null on every false return.
        address = null;
        if (string.IsNullOrEmpty(text))
            return false;

        // The last colon is the cut, since a workspace name has no colon; a token that starts with
        // a colon, or has none, is refused.
        var cut = text.LastIndexOf(':');
        if (cut <= 0)
            return false;

        var workspace = text[..cut];
        // The identity is rebuilt through Of, so Uuid always holds the lowercase "D" form,
        // whatever case the text used.
        return TokenParts.IsWorkspace(workspace) && Guid.TryParseExact(text[(cut + 1)..], "D", out var uuid)
            ? (address = Of(workspace, uuid)) is not null
            : false;
    }
}

/// <summary>An addressable thing's place within a node — the routes a part token names.
/// A path is the rest of the token after the node's token and a slash: one or more segments joined by
/// <c>/</c>, each a name; the upward <c>..</c> is never a segment.</summary>
public sealed partial record PartAddress
{
    /// <summary>A part address viewed through its route — the node it lies in and its path, with the
    /// path's own <see cref="Segments"/>.</summary>
    public PartAddress(NodeAddress Anchor, string Path)
    {
        this.Anchor = Anchor;
        this.Path = Path;
    }

    /// <summary>The addressed record's node.</summary>
    public NodeAddress Anchor { get; init; }

    /// <summary>The addressed record's path.</summary>
    public string Path { get; init; }

    /// <summary>The path's segments.</summary>
    public IReadOnlyList<string> Segments => Path.Split('/');

    /// <summary>The token — the anchor's token, a slash, the path.</summary>
    public override string ToString() => Anchor?.ToString() + "/" + Path;

    /// <summary>A part address from an anchor and a path, or null when the path is not one.</summary>
    public static PartAddress? Of(NodeAddress anchor, string path)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        // An anchor is required, but a bad path gives null, not an exception, unlike
        // NodeAddress.Of with a bad workspace.
        return IsPath(path) ? new PartAddress(anchor, path) : null;
    }

    /// <summary>Reads a part token as a part address, or false when it is no part token.</summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out PartAddress? address)
    {
        address = null;
        if (string.IsNullOrEmpty(text))
            return false;

        var colon = text.IndexOf(':');
        // A token needs a non-empty text before its first colon.
        if (colon <= 0)
            return false;

        var slash = text.IndexOf('/', colon);
        // Searching for the slash from the colon, so the workspace part cannot hold one; the first
        // slash after it ends the node token, as a UUID has no slash.
        if (slash < 0
            || !NodeAddress.TryParse(text[..slash], out var anchor)
            || !string.Equals(anchor.ToString(), text[..slash], StringComparison.Ordinal))
            return false;

        // Everything after the first slash is the path, slashes and all; an empty path is refused.
        var path = text[(slash + 1)..];
        if (!IsPath(path))
            return false;

        address = new PartAddress(anchor, path);
        return true;
    }

    /// <summary>A path's segment test — each segment a name, never the upward <c>..</c>.</summary>
    public static bool IsPath(string? path) =>
        !string.IsNullOrEmpty(path)
        && path.Split('/').All(segment => segment is not ".." && Segment().IsMatch(segment));

    /// <summary>
    /// A segment starts with a letter, digit or underscore, so "." and ".." never match here, and
    /// an empty segment from "a//b" or a trailing slash fails the whole path.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_][A-Za-z0-9._-]*$")]
    private static partial Regex Segment();
}

/// <summary>The token forms' shared shape tests, kept beside the types that read them.</summary>
internal static class TokenParts
{
    /// <summary>A workspace name — a letter first, letters, digits, dots, dashes, underscores.</summary>
    public static bool IsWorkspace(string text) =>
        text.Length > 0
        && char.IsAsciiLetter(text[0])
        && text.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <summary>A canonical UUID.</summary>
    public static bool IsUuid(string text) => text.Length == 36 && Guid.TryParseExact(text, "D", out _);

    /// <summary>An ordinal — digits alone, no sign, no separator, no surrounding space.</summary>
    public static bool TryOrdinal(string text, out long ordinal) =>
        long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out ordinal);

    /// <summary>A resource hash — one or more letters, digits, dashes or underscores.</summary>
    public static bool IsHash(string text) => text.Length > 0 && text.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}
