using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Ixrovik.Magnolia.Protocol;

/// <summary>
/// A node's item token, the write precondition the connector issues for one node: the node's
/// token (workspace and uuid), its write ordinal, and the two hashes of its <c>own</c> and
/// <c>item</c> aspects, joined by colons.
/// </summary>
/// <param name="Workspace">The workspace that holds the node.</param>
/// <param name="Uuid">The node's identity, as the token spells it.</param>
/// <param name="Ordinal">The node's write ordinal, as the change log's <c>ord</c> counts it.</param>
/// <param name="Own">The hash of the node's own record.</param>
/// <param name="Item">The hash of the node together with its owned descendants.</param>
public sealed record ItemToken(string Workspace, string Uuid, long Ordinal, string Own, string Item)
{
    /// <summary>The canonical token: workspace, uuid, ordinal, own hash and item hash, colon-joined.</summary>
    public override string ToString()
        => string.Join(':', Workspace, Uuid, Ordinal.ToString(CultureInfo.InvariantCulture), Own, Item);

    /// <summary>Reads an item token, or false when the text is not one.</summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out ItemToken? token)
    {
        token = null;
        if (string.IsNullOrEmpty(text))
            return false;

        // No part may hold a colon, so an item token splits into exactly five parts; a
        // composition token, with four, never reads as one.
        var parts = text.Split(':');
        if (parts.Length != 5
            || !TokenParts.IsWorkspace(parts[0])
            || !TokenParts.IsUuid(parts[1])
            || !TokenParts.TryOrdinal(parts[2], out var ordinal)
            || !TokenParts.IsHash(parts[3])
            || !TokenParts.IsHash(parts[4]))
            return false;

        token = new ItemToken(parts[0], parts[1], ordinal, parts[3], parts[4]);
        // A token is taken only in its canonical spelling (an ordinal with leading zeros is not),
        // so the fence sent back is the text the connector issued.
        if (!string.Equals(token.ToString(), text, StringComparison.Ordinal))
            token = null;
        return token is not null;
    }
}
