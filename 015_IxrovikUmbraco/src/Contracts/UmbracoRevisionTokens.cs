using System.Globalization;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// Revision tokens for an Umbraco document: the store counter it was issued at joined to the
/// document's stable key. The prefix names the Umbraco integration; the middle segment is the
/// counter, the last the document key — a GUID, which holds no dot, so the token splits on
/// its first dot alone. Issuing needs no store access.
/// </summary>
internal static class UmbracoRevisionTokens
{
    /// <summary>The prefix naming the Umbraco integration's own revision tokens.</summary>
    public const string Prefix = "umb1.";

    /// <summary>Issues the token for a document at a store counter.</summary>
    public static RevisionToken Issue(Guid documentKey, long revision)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(revision);
        if (documentKey == Guid.Empty)
        {
            throw new ArgumentException("A document key is required.", nameof(documentKey));
        }

        // For counter 42 this gives "umb1.42." followed by the hyphenated document key.
        return RevisionToken.From(Prefix + revision.ToString(CultureInfo.InvariantCulture) + "." + documentKey.ToString("D"));
    }

    /// <summary>Reads a token this integration issued; false for any other shape.</summary>
    public static bool TryRead(RevisionToken token, out Guid documentKey, out long revision)
    {
        documentKey = Guid.Empty;
        revision = 0;

        string? value = token?.Value;
        if (value is null || !value.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        ReadOnlySpan<char> rest = value.AsSpan(Prefix.Length);
        int dot = rest.IndexOf('.');
        // A dot first means an empty counter, so the token is refused.
        if (dot <= 0)
        {
            return false;
        }

        // NumberStyles.None refuses signs and spaces, so a read counter is never negative, as
        // Issue demands.
        if (!long.TryParse(rest[..dot], NumberStyles.None, CultureInfo.InvariantCulture, out revision))
        {
            return false;
        }

        if (!Guid.TryParseExact(rest[(dot + 1)..], "D", out documentKey) || documentKey == Guid.Empty)
        {
            // A failed read leaves both outputs at their defaults, even when the counter parsed.
            revision = 0;
            return false;
        }

        return true;
    }
}
