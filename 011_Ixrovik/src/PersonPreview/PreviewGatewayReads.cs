using Ixrovik.Extensions.Preview;


namespace Ixrovik.PersonPreview;

/// <summary>
/// The port's own reading of the request, kept same-teeth with the extension contract. Adapters
/// hand it raw facts; it reads the <c>/ixrovik/preview/{storeId}{vendorPath}</c> shape, and it
/// presolves one ticket form before vendor code can register a read: a header carries the
/// presented key under the slot's name and optional scheme, a query slot carries its own value,
/// and the first slot presented in declaration order answers. Every successful <see cref="PresentedKey"/>
/// therefore means one explicitly declared adapter slot was found; a slot-free extension exposes none.
/// A query slot with no value counts as not presented.
/// </summary>
internal static class PreviewGatewayReads
{
    /// <summary>
    /// Splits one target into the store id and the vendor path the extension receives. The store
    /// id is the first segment, percent-decoded once, because routing and Location both need its
    /// real bytes; a malformed escape refuses the request outright rather than miscounting
    /// segments or aliasing a decoded id to a distinct inert rule. An empty id or a reserved
    /// vendor-exchange step ever being taken as a store is refused here, before any extension
    /// code runs.
    /// </summary>
    internal static bool TryParseTarget(
        string target, out string storeId, out string vendorPath, out string query )
    {
        // Every out value is set before any early return, so a refused target leaves empty strings
        // rather than partial results.
        storeId = vendorPath = query = string.Empty;
        if ( string.IsNullOrEmpty( target ) )
        {
            return false;
        }

        var queryAt = target.IndexOf( '?' );
        var path = queryAt < 0 ? target : target[..queryAt];
        // The query keeps its raw encoding; only the store id is decoded here, and vendor path and
        // query pass through untouched.
        query = queryAt < 0 ? string.Empty : target[( queryAt + 1 )..];

        const string prefix = "/ixrovik/preview/";
        // The prefix is matched case-insensitively, but the segments after it keep their case.
        if ( !path.StartsWith( prefix, StringComparison.OrdinalIgnoreCase ) )
        {
            return false;
        }

        var rest = path[prefix.Length..];
        var slash = rest.IndexOf( '/' );
        var rawStoreId = slash < 0 ? rest : rest[..slash];

        // A bare "/ixrovik/preview/abc" with no further slash gives the vendor path "/", so the
        // extension never receives an empty path.
        vendorPath = slash < 0 ? "/" : rest[slash..];
        try
        {
            // Decoded exactly once: "a%2Fb" becomes the id "a/b", and the decoded slash is never
            // re-split into a second segment.
            storeId = Uri.UnescapeDataString( rawStoreId );
        }
        catch ( UriFormatException )
        {
            return false;
        }

        // A trailing "/ixrovik/preview/" leaves an empty id and is refused; a reserved name is
        // refused even when it arrived percent-encoded.
        return storeId.Length > 0 && !PreviewPaths.IsReserved( storeId );
    }

    /// <summary>
    /// The one presented-key reading shared by the owning-extension scan and the strip, so the
    /// two can never disagree about which slot produced the key (an adapter may declare several
    /// slots spanning classes, and the first presented in declaration order answers for both).
    /// </summary>
    internal static string PresentedKey(
        Func<string, string> header, string query, IReadOnlyList<PersonPreviewCredentialSlot> slots )
    {
        foreach ( var slot in slots )
        {
            string presented = null;
            if ( slot.Kind == PersonPreviewCredentialKind.Header )
            {
                // A missing header and an empty header are both treated as not presented, and the
                // next slot is tried.
                var value = header( slot.Name ) ?? string.Empty;
                if ( value.Length == 0 )
                {
                    continue;
                }

                if ( slot.Scheme is null )
                {
                    // With no scheme the whole trimmed value is the key.
                    presented = value.Trim();
                }
                else if ( value.StartsWith(
                             slot.Scheme + " ", StringComparison.OrdinalIgnoreCase ) )
                {
                    // The scheme must be followed by exactly one space; "Bearer  x" yields "x"
                    // after the trim, while a header carrying a different scheme leaves this slot
                    // unpresented.
                    presented = value[(slot.Scheme.Length + 1)..].Trim();
                }
            }
            else
            {
                presented = QueryValue( query, slot.Name );
            }

            // A value that is empty after trimming or after the scheme counts as absent, so the
            // scan moves on instead of answering with "".
            if ( !string.IsNullOrEmpty( presented ) )
            {
                return presented;
            }
        }

        return null;
    }

    /// <summary>
    /// The raw query string minus every ticket pair this request actually uses. Names only what
    /// was declared; a ticket shape the extension never declared must survive for the extension.
    /// </summary>
    internal static string WithoutSlots(
        string query, IReadOnlyList<PersonPreviewCredentialSlot> slots )
    {
        var names = ( slots ?? Array.Empty<PersonPreviewCredentialSlot>() )
            .Where( slot => slot.Kind == PersonPreviewCredentialKind.Query )
            .Select( slot => slot.Name )
            .ToArray();
        // Without query slots, or with an empty query, the string is returned unchanged, not
        // rebuilt.
        if ( names.Length == 0 || query.Length == 0 )
        {
            return query;
        }

        // Split on the raw string, decide on the decoded name, and rejoin the exact raw chunks:
        // decoding the whole string first would re-separate an encoded ampersand and smuggle an
        // escaped fragment past the strip as if it were a boundary.
        var kept = query
            .Split( '&' )
            .Where( pair => !names.Contains(
                       Decode( pair.Split( '=', 2 )[0] ), StringComparer.Ordinal ) );

        // Empty chunks such as "a&&b" survive the join, so pairs that are not stripped keep their
        // exact raw form.
        return string.Join( "&", kept );
    }

    // One query pair's value by name. Null when absent; a valueless pair is presented-but-empty,
    // which presence checks treat as absent.
    private static string QueryValue( string query, string name )
    {
        // The first matching pair wins; a later duplicate of the same name is never read.
        foreach ( var pair in query.Split( new[] { '&' }, StringSplitOptions.RemoveEmptyEntries ) )
        {
            var parts = pair.Split( '=', 2 );
            if ( !string.Equals(
                 Decode( parts[0] ), name, StringComparison.Ordinal ) )
            {
                continue;
            }

            // "key" with no "=" returns an empty string, which the caller treats as absent; "key="
            // gives the same.
            return parts.Length < 2 ? string.Empty : Decode( parts[1] );
        }

        return null;
    }

    // A malformed escape is kept verbatim rather than throwing, so one bad pair cannot fail the
    // whole strip and leak the ticket.
    private static string Decode( string value )
    {
        try
        {
            // The plus sign is turned into a space before decoding, following form encoding, so
            // "a+b" reads as "a b" while "%2B" stays a literal plus.
            return Uri.UnescapeDataString( value.Replace( '+', ' ' ) );
        }
        catch ( UriFormatException )
        {
            return value;
        }
    }
}
