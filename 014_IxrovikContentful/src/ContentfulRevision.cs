using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cma;

namespace Ixrovik.Contentful;

/// <summary>
/// Binds a content-op revision to the issuing CMA version and the entry's stable creation identity. A bare CMA version cannot identify an
/// item alone: the store can create "another" entry whose first version (<c>1</c>) equals a quote from a deleted predecessor, and a
/// history restore bumps the version back down through previously-used values. The creation timestamp is immutable, never reused within
/// an environment, and the one fact restore does not touch, so the token pins WHICH entry was read: both must match the live entry
/// before a write is issued.
/// </summary>
internal static class ContentfulRevision
{
    /// <summary>The single reason shared by every place the coordinates cannot be recorded or acted on.</summary>
    internal const string MissingIncarnationReason =
        "CMA did not return the entry creation identity; reload before further editing.";

    /// <summary>
    /// The token, or <see langword="null"/> when no identity was reported: a store write has to be refused typed, and a reader degrades
    /// to unrevisioned as nothing is stored against one.
    /// </summary>
    public static string? TryIssue(ContentEditCoordinate coordinate, string entry, CmaEntry pair) =>
        TryIssue(coordinate, entry, pair.Version, pair);

    /// <summary>
    /// The token naming <paramref name="entry"/> and the state the CMA reported for it, pinned to that entry's incarnation, or
    /// <see langword="null"/> when no identity or no positive version was reported: a revision pins an author's read, and an empty slot
    /// has no read to pin.
    /// </summary>
    public static string? TryIssue(ContentEditCoordinate coordinate, string entry, int version, CmaEntry incarnationOf)
    {
        var incarnation = Incarnation(incarnationOf);
        // A version of zero or below never yields a token, matching the CmaVersion > 0 rule Decode
        // enforces. Every issued token can therefore be decoded again.
        return incarnation is null || version <= 0 ? null : Encode(coordinate, entry, version, incarnation);
    }

    /// <summary>The strict form for the write path: an identity that cannot be recorded refuses the write rather than vanishing into a placeholder.</summary>
    /// <exception cref="ContentWriteUnavailableException">The CMA did not report the entry's identity.</exception>
    public static string Issue(ContentEditCoordinate coordinate, string entry, CmaEntry pair) =>
        TryIssue(coordinate, entry, pair) ?? throw new ContentWriteUnavailableException(MissingIncarnationReason);

    /// <summary>
    /// The token a reader displays for a revision after a write: the freshly issued one, or, when the CMA reported no identity, the
    /// original read's incarnation QUOTED at the entry's new version rather than re-read.
    /// </summary>
    public static string Acknowledged(ContentEditCoordinate coordinate, string entry, CmaEntry pair, string original) =>
        TryIssue(coordinate, entry, pair) ?? Encode(coordinate, entry, pair.Version, Decode(original).Incarnation);

    /// <summary>
    /// The coordinate version is always 0 here. Tokens issued through this coordinate carry Version
    /// 0, and Require only accepts them against a coordinate with that same version.
    /// </summary>
    public static ContentEditCoordinate CoordinateOf(ContentRef reference) =>
        new(reference.ToAddress(), reference.Locale, 0);

    /// <summary>
    /// The same revision re-bound to <paramref name="locale"/>; the revision itself when it already names that locale.
    /// <see langword="null"/> — never a handle this API did not issue itself — when the incoming one does not decode.
    /// </summary>
    public static string? AtLocale(string revision, string locale)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(locale);
        Token token;
        try { token = Decode(revision); }
        catch (ContentRevisionConflictException) { return null; }
        // Returning the input unchanged when the locale already matches keeps the exact string, so
        // ordinal string equality with the original still holds. Only the locale changes, and it
        // is matched exactly here although Names treats locale casing as equal.
        return string.Equals(token.Locale, locale, StringComparison.Ordinal) ? revision : Encode(token with { Locale = locale });
    }

    private static string Encode(ContentEditCoordinate coordinate, string entry, int version, string incarnation) =>
        Encode(new Token(
            coordinate.Item.StoreId,
            coordinate.Item.ItemId,
            entry,
            coordinate.Locale,
            coordinate.Version,
            version,
            incarnation));

    private static string Encode(Token token) =>
        "cf2." + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(token));

    internal static string? Incarnation(CmaEntry pair)
    {
        var created = pair.CreatedAt;
        // The raw document is the source of truth for sys.createdAt when the model did not carry one; no identity means no revision.
        if (created is null
            && pair.SourceDocument?["sys"] is System.Text.Json.Nodes.JsonObject system
            && system["createdAt"] is System.Text.Json.Nodes.JsonValue value
            && value.TryGetValue(out string? text)
            && DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var instant))
            created = instant;
        // Normalising to UTC round-trip text makes the same instant reported with different
        // offsets yield one string. For example, +02:00 at 12:00 and Z at 10:00 both become
        // "...T10:00:00.0000000+00:00". A default timestamp is treated as no identity.
        return created is { } timestamp && timestamp != default ? timestamp.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// The write guard: the incarnation the token carries must still name the entry this cell reads. A token from an entry that was
    /// deleted and created again names nothing live.
    /// </summary>
    public static void RequireIncarnation(string revision, CmaEntry pair) =>
        RequireIncarnationOf(Decode(revision).Incarnation, pair);

    /// <summary>
    /// The same check against an identity the original read captured DIRECTLY — for sidecar entries whose model never grew a creation
    /// timestamp, where the token's compact wire form is the only place the identity was kept.
    /// </summary>
    public static void RequireIncarnationOf(string incarnation, CmaEntry pair)
    {
        // When both sides lack an identity, Incarnation returns null and the ordinal compare
        // fails. A token carrying an incarnation therefore never passes against an entry that
        // reports none.
        if (string.Equals(incarnation, Incarnation(pair), StringComparison.Ordinal)) return;
        throw new ContentRevisionConflictException(currentRevision: null, KindOf(incarnation, pair));
    }

    /// <summary>Whether <paramref name="revision"/> names the entry <paramref name="pair"/> is — the read-path counterpart to <see cref="RequireIncarnation"/>.</summary>
    public static bool IsOfIncarnation(string revision, CmaEntry pair)
    {
        // An undecodable revision is reported as not belonging to this entry, instead of throwing
        // on the read path.
        try { return string.Equals(Decode(revision).Incarnation, Incarnation(pair), StringComparison.Ordinal); }
        catch (ContentRevisionConflictException) { return false; }
    }

    /// <summary>What <paramref name="pair"/>'s entry makes of <paramref name="revision"/> — <c>Stale</c> when an unreadable token
    /// nevertheless names a store entry. The read path's mirror of <see cref="ConflictKind"/>.</summary>
    public static ContentRevisionConflictKind ConflictKindAgainst(string revision, CmaEntry pair)
    {
        // An undecodable token is still classed as Stale instead of Missing, because the entry it
        // is checked against exists.
        try { return KindOf(Decode(revision).Incarnation, pair); }
        catch (ContentRevisionConflictException) { return ContentRevisionConflictKind.Changed; }
    }

    /// <summary>
    /// Whether two tokens name the same state of the same slot and locale: the same cell, CMA version and incarnation. Identical tokens
    /// agree when present; unreadable is no agreement.
    /// </summary>
    public static bool SameState(string? left, string? right)
    {
        // Two identical non-null strings agree without decoding, even if neither would decode. Two
        // nulls never agree, because a missing revision pins no read.
        if (string.Equals(left, right, StringComparison.Ordinal)) return left is not null;
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        try
        {
            var asked = Decode(left);
            var current = Decode(right);
            // Locale here is case-insensitive, so tokens differing only in locale casing still
            // count as the same state when everything else matches.
            return Names(asked, current.Store, current.Item, current.Entry, current.Locale, current.Version)
                && asked.CmaVersion == current.CmaVersion
                && string.Equals(asked.Incarnation, current.Incarnation, StringComparison.Ordinal);
        }
        catch (ContentRevisionConflictException) { return false; }
    }

    /// <summary>The incarnation a revision names, or <c>null</c> — the form a recorded trace carries, so a reader can be told apart from its author.</summary>
    public static string? IncarnationOf(string? revision)
    {
        if (string.IsNullOrWhiteSpace(revision)) return null;
        try { return Decode(revision).Incarnation; }
        catch (ContentRevisionConflictException) { return null; }
    }

    /// <summary>
    /// Kind the retry around the CAS acts on: a quote naming the incumbent's incarnation lost a race against text this issuer legitimately
    /// wrote — the lifecycle's own publish or unpublish — and re-reading settles it; naming any other entry is history.
    /// </summary>
    private static ContentRevisionConflictKind KindOf(string incarnation, CmaEntry pair)
    {
        var current = Incarnation(pair);
        // An entry with no readable identity counts as Stale rather than Recreated. Without an
        // identity there is no evidence a different entry took its place, so re-reading is the
        // only sensible step.
        return current is null || string.Equals(incarnation, current, StringComparison.Ordinal)
            ? ContentRevisionConflictKind.Changed
            : ContentRevisionConflictKind.Replaced;
    }

    /// <summary>
    /// The CMA version the token was issued at, WITHOUT proving it is current — for the sidecar, whose optimistic concurrency is the CAS
    /// miss itself and is classified after the fact from whether its entry exists at all. <see langword="null"/> for an empty or
    /// unreadable token.
    /// </summary>
    public static int? CmaVersionOf(string? revision)
    {
        if (string.IsNullOrWhiteSpace(revision)) return null;
        try { return Decode(revision).CmaVersion; }
        catch (ContentRevisionConflictException) { return null; }
    }

    /// <summary>
    /// The CMA version a revision pins within this coordinate and entry, or <see langword="null"/> when the revision is absent or does
    /// not belong here — the non-throwing form for bounding a search, where the compare-and-set below it is still the safety.
    /// </summary>
    public static int? VersionFor(string? revision, ContentEditCoordinate coordinate, string entry)
    {
        if (string.IsNullOrWhiteSpace(revision)) return null;
        try { return Require(revision, coordinate, entry); }
        catch (ContentRevisionConflictException) { return null; }
    }

    /// <summary>
    /// Requires a revision issued by this slot's own earlier read, and returns the CMA version it captured for the entry to move OFF of
    /// (adopted as the PUT's If-Match, never fetched from the store as "the current version", which would neutralize concurrency).
    /// </summary>
    public static int Require(string? revision, ContentEditCoordinate coordinate, string entry)
    {
        // A missing revision is its own exception type, kept apart from a conflict, so callers can
        // tell "never read" from "read something else".
        if (string.IsNullOrWhiteSpace(revision)) throw new ContentRevisionRequiredException();
        var token = Decode(revision);
        // The CMA version comes back only when every coordinate field matches. A token from
        // another slot, locale or entry is treated as not issued, even if its version happens to
        // be current.
        return Names(token, coordinate.Item.StoreId, coordinate.Item.ItemId, entry, coordinate.Locale, coordinate.Version)
            ? token.CmaVersion
            : throw NotIssued();
    }

    /// <summary>
    /// Classifies a compare-and-set loss against the live revision: the same cell at a different state, or a live revision that does not
    /// decode, is <see cref="ContentRevisionConflictKind.Changed"/>; the same cell of a different incarnation is
    /// <see cref="ContentRevisionConflictKind.Replaced"/>; anything else — an absent or unreadable quote, another slot — is
    /// <see cref="ContentRevisionConflictKind.NotIssuedForItem"/>.
    /// </summary>
    internal static ContentRevisionConflictKind ConflictKind(string? quoted, string current)
    {
        // A live revision that cannot be decoded is Stale. Re-reading can recover from it, and it
        // is checked before the quote because the quote's shape does not matter then.
        Token live;
        try { live = Decode(current); }
        catch (ContentRevisionConflictException) { return ContentRevisionConflictKind.Changed; }

        // No quote short-circuits as Missing: the read path quotes whenever it has a token to give, and an absent one means the read
        // found no entry at all.
        if (string.IsNullOrWhiteSpace(quoted)) return ContentRevisionConflictKind.NotIssuedForItem;

        try
        {
            var asked = Decode(quoted);
            return Names(asked, live.Store, live.Item, live.Entry, live.Locale, live.Version)
                ? string.Equals(asked.Incarnation, live.Incarnation, StringComparison.Ordinal)
                    ? ContentRevisionConflictKind.Changed
                    : ContentRevisionConflictKind.Replaced
                : ContentRevisionConflictKind.NotIssuedForItem;
        }
        catch (ContentRevisionConflictException) { return ContentRevisionConflictKind.NotIssuedForItem; }
    }

    /// <summary>
    /// Locale compares case-insensitively while store, entry and incarnation compare ordinally, so
    /// "en-US" and "en-us" name the same cell. Token.Version is the coordinate's version and is
    /// distinct from CmaVersion; both must line up for a token to count as issued here.
    /// </summary>
    private static bool Names(Token token, string store, Guid item, string entry, string locale, int version) =>
        token.Item == item
        && token.Version == version
        && string.Equals(token.Store, store, StringComparison.Ordinal)
        && string.Equals(token.Entry, entry, StringComparison.Ordinal)
        && string.Equals(token.Locale, locale, StringComparison.OrdinalIgnoreCase);

    private static ContentRevisionConflictException NotIssued() => new(currentRevision: null, ContentRevisionConflictKind.NotIssuedForItem);

    private static Token Decode(string revision)
    {
        try
        {
            // Reject oversized or foreign-prefixed input before any Base64 or JSON work, so an
            // arbitrary string costs one length check and one prefix compare. Every decode failure
            // surfaces as the same Missing conflict, whatever the cause.
            if (revision.Length > 16_384 || !revision.StartsWith("cf2.", StringComparison.Ordinal)) throw NotIssued();
            var token = JsonSerializer.Deserialize<Token>(Convert.FromBase64String(revision[4..]));
            // A token without a usable CMA version would compare-and-set with ?version=0, which the CMA reads as "these are my
            // default-locale fields — write ALL of them", silently erasing every composed value of every other locale (the erased
            // composition survives only in history). Nothing this build issues has one.
            return token is { CmaVersion: > 0 } && !string.IsNullOrWhiteSpace(token.Incarnation) ? token : throw NotIssued();
        }
        catch (Exception exception) when (exception is FormatException or JsonException) { throw NotIssued(); }
    }

    private sealed record Token(string Store, Guid Item, string Entry, string Locale, int Version, int CmaVersion, string Incarnation);
}
