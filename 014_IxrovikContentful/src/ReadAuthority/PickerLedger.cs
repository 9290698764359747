using System.Text.Json.Nodes;

namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>
/// The versioned picker <em>accepted</em>: the panel's A (Done) and C (Bound) as one
/// storable schema. The panel left the representation open — the identity is open, the
/// representation is ours. <c>cfp1.&lt;listingDigest&gt;.&lt;doneBits&gt;.&lt;u&gt;.&lt;ids&gt;</c>:
/// the digest welds the state to the listing it was issued for (the ledger's, mirroring the
/// read's builder.Filters digest), doneBits returns in its fixed, owner-sorted segment
/// order, the bound is settled instants as <b>timestamps, not ordinals</b> per the panel's
/// own caution (an append-only CMA makes a timestamp a valid lower bound; the equal-instant
/// remainder stays inside it). Text as wire bytes not as an re-authored language:
/// untrusted in, refused, never normalised. Internal and immutable; I1/I11.
/// </summary>
internal sealed record PickerState(bool[] Done, PickerBound Bound)
{
    const string Prefix = "cfp1";

    /// <summary>
    /// The first ask served none of this. An absent token is the first ask (nothing
    /// travelled), a wrong-version, wrong-listing, malformed or wrong-arity token is a
    /// <see cref="System.ArgumentException"/> the generic settles to one honest question —
    /// clients cache continuation tokens.
    /// </summary>
    public static PickerState Read(string? continuation, string digest, int segments)
    {
        if (continuation is null)
        {
            return new(new bool[segments], null);
        }

        var parts = continuation.Split('.');
        if (parts.Length == 5 && parts[0] == Prefix && parts[1] == digest && parts[2].Length == segments
            && parts[2].All(flag => flag is '0' or '1')
            && Decode(parts[3]) is { Length: > 0 } at
            && DateTimeOffset.TryParse(at, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var settled)
            && Decode(parts[4]) is { } ids)
        {
            return new(parts[2].Select(flag => flag == '1').ToArray(), new(at, settled, ids.Split(',', StringSplitOptions.RemoveEmptyEntries)));
        }

        throw new ArgumentException("The continuation was not issued by this listing; ask the first page again.", nameof(continuation));
    }

    public static string Write(string digest, bool[] done, PickerBound bound)
        => string.Join('.', Prefix, digest, new string(done.Select(flag => flag ? '1' : '0').ToArray()), Encode(bound.UpdatedAt), Encode(string.Join(',', bound.Shown)));

    static string Encode(string text) => System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static string? Decode(string encoded)
    {
        var padded = encoded.Replace('-', '+').Replace('_', '/');
        padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
        try
        {
            return System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(padded));
        }
        catch (System.FormatException)
        {
            return null;
        }
    }
}

/// <summary>
/// One review key, the one total order the whole contract compares by: the newest instant
/// first, then the id in case-sensitive <em>ordinal</em> order
/// (<see cref="System.StringComparer.Ordinal"/>). The instant is the authority's clock
/// (stamped server-side). A missing other key sorts after this one.
/// </summary>
internal sealed record PickerKey(string UpdatedAt, DateTimeOffset Instant, string Id) : IComparable<PickerKey>
{
    public int CompareTo(PickerKey? other)
    {
        if (other is null)
        {
            return -1;
        }

        var at = other.Instant.CompareTo(Instant);
        return at != 0 ? at : StringComparer.Ordinal.Compare(Id, other.Id);
    }

    /// <summary>The key of a retrieved item, or null when the document cannot be keyed — it then never ships, as it cannot be ordered or deduped.</summary>
    public static PickerKey? Of(JsonObject document)
    {
        if (document["sys"]?["id"] is not JsonValue idNode
            || !idNode.TryGetValue<string>(out var id)
            || id.Length == 0
            || document["sys"]?["updatedAt"] is not JsonValue stampNode
            || !stampNode.TryGetValue<string>(out var stamp)
            || !DateTimeOffset.TryParse(stamp, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var at))
        {
            return null;
        }

        return new(stamp, at, id);
    }
}

/// <summary>One row of the gapless review order: the space-shaped document carrying its id <b>inside</b> (the model the cache and sparse listing already use) and its authority-awarded read instant, the Fetched block's evidence.</summary>
internal sealed record PickerRow(PickerKey Key, JsonObject Document, DateTimeOffset ReadUtc);
