using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Ixrovik.Magnolia.Protocol;

/// <summary>
/// A page's composition token, the precondition the connector issues for a page's areas and
/// components: the page's token (workspace and uuid), its write ordinal, and the hash of its
/// <c>composition</c> aspect, joined by colons. The twin of <see cref="ItemToken"/>.
/// </summary>
/// <param name="Workspace">The workspace that holds the page.</param>
/// <param name="Page">The page's identity, as the token spells it.</param>
/// <param name="Ordinal">The page's write ordinal, as the change log's <c>ord</c> counts it.</param>
/// <param name="Composition">The hash of the page's areas and components.</param>
public sealed record CompositionToken(string Workspace, string Page, long Ordinal, string Composition)
{
    /// <summary>The canonical token: workspace, page, ordinal and composition hash, colon-joined.</summary>
    public override string ToString()
        => string.Join(':', Workspace, Page, Ordinal.ToString(CultureInfo.InvariantCulture), Composition);

    /// <summary>Reads a composition token, or false when the text is not one.</summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out CompositionToken? token)
    {
        token = null;
        if (string.IsNullOrEmpty(text))
            return false;

        // Exactly four parts: an item token, with five, never reads as a composition token.
        var parts = text.Split(':');
        if (parts.Length != 4
            || !TokenParts.IsWorkspace(parts[0])
            || !TokenParts.IsUuid(parts[1])
            || !TokenParts.TryOrdinal(parts[2], out var ordinal)
            || !TokenParts.IsHash(parts[3]))
            return false;

        token = new CompositionToken(parts[0], parts[1], ordinal, parts[3]);
        // Only the canonical spelling is taken, as for an item token.
        if (!string.Equals(token.ToString(), text, StringComparison.Ordinal))
            token = null;
        return token is not null;
    }
}
