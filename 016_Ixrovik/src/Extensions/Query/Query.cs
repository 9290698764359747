using System.Globalization;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Query;

/// <summary>
/// An opaque listing cursor the synthesized offset path issues: the next offset, read by nothing but this type.
/// </summary>
/// <remarks>
/// The offset path of <see cref="ContentQueryPage"/> carries its cursor as <c>offset:</c> followed by
/// the next offset in decimal (e.g. <c>offset:150</c>). That rendering is this package's own and stays
/// opaque: a client keeps whatever cursor a response issued and hands it back unread. A cursor that is
/// malformed or not of this form is never read as an offset — this type reports that it recognized nothing.
/// </remarks>
public static class ContentQueryContinuation
{
    /// <summary>
    /// The prefix is compared ordinally, so "Offset:" or " offset:" is not recognized as an offset
    /// cursor.
    /// </summary>
    private const string OffsetPrefix = "offset:";

    /// <summary>Renders one offset as the opaque cursor that continues a listing there.</summary>
    /// <param name="skip">The zero-based offset the next page begins at; at least <c>0</c>.</param>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="skip"/> is negative.</exception>
    public static string Offset(int skip)
    {
        if (skip < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(skip));
        }
        // The invariant culture keeps the digits ASCII whatever the current culture, so
        // TryReadOffset can always read them back.
        return OffsetPrefix + skip.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Reads an offset back out of a cursor, reporting whether the cursor was one this package issued.</summary>
    /// <param name="continuation">The client's cursor, or null.</param>
    /// <param name="skip">When this returns <see langword="true"/>, the offset the cursor names; otherwise 0, which the caller must not read.</param>
    /// <returns><see langword="true"/> when the cursor is this package's offset cursor — within range and not overflowing; otherwise <see langword="false"/>.</returns>
    public static bool TryReadOffset(string? continuation, out int skip)
    {
        // skip is reset first, so every false return leaves 0.
        skip = 0;
        if (continuation is null || !continuation.StartsWith(OffsetPrefix, StringComparison.Ordinal))
        {
            return false;
        }
        var digits = continuation.Substring(OffsetPrefix.Length);
        // Only ASCII digits pass; signs, spaces, and non-ASCII digits are refused even where
        // int.TryParse would accept them. Leading zeros are allowed, so "offset:007" reads as 7.
        if (digits.Length == 0 || digits.Any(character => character < '0' || character > '9'))
        {
            return false;
        }
        // A value past int.MaxValue, such as "offset:99999999999", makes TryParse return false and
        // leaves skip at 0.
        return int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out skip);
    }
}

/// <summary>
/// Shaping of one page of content-query rows: the synthesized offset cursor, a store's native cursor,
/// and the empty result.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Offset"/> shapes a page that had already been selected and issues the <c>offset:</c> cursor
/// when more rows remain. Prefer <see cref="Empty"/> for the empty result and <see cref="Cursor"/> for a
/// native store cursor.
/// </para>
/// <para>
/// This package only shapes data a store has already answered and never guesses a total the store did not state.
/// </para>
/// </remarks>
public static class ContentQueryPage
{
    /// <summary>
    /// Shapes one synthesized-offset page: <paramref name="total"/> matching rows, <paramref name="rows"/> the page
    /// selected at <paramref name="skip"/>. When more rows remain, the result carries the next page's <c>offset:</c> cursor.
    /// </summary>
    /// <param name="total">The total matching rows.</param>
    /// <param name="rows">The page's rows exactly as selected; must be non-null.</param>
    /// <param name="skip">The offset <paramref name="rows"/> begins at; at least <c>0</c>.</param>
    /// <param name="truncated">Whether the scan stopped before testing everything it could.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="rows"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="skip"/> is negative.</exception>
    public static ContentQueryResult Offset(int total, IReadOnlyList<ContentQueryRow> rows, int skip, bool truncated = false)
    {
        if (rows is null)
        {
            throw new ArgumentNullException(nameof(rows));
        }
        if (skip < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(skip));
        }
        // next is the offset just after this page. For example, skip 100 and 50 rows give next =
        // 150, the cursor "offset:150".
        var next = skip + rows.Count;
        // No cursor is issued on an empty page or once next reaches the total, so the listing
        // always ends rather than looping on zero rows.
        return new ContentQueryResult(total, rows, truncated, rows.Count > 0 && next < total ? ContentQueryContinuation.Offset(next) : null);
    }

    /// <summary>Wraps rows the store pages with its own native cursor, passing the store's cursor and optional total
    /// straight through.</summary>
    /// <param name="rows">The page's rows exactly as the store returned them.</param>
    /// <param name="continuation">The store's own cursor for the following page, surfaced verbatim on the result.</param>
    /// <param name="total">The whole count when the store states one, or <see langword="null"/>.</param>
    /// <param name="truncated">Whether the store stopped before testing everything it could.</param>
    public static ContentQueryResult Cursor(IReadOnlyList<ContentQueryRow> rows, string? continuation, int? total = null, bool truncated = false)
    {
        // The store's cursor and total pass through unchecked, because this path never reads them.
        return new ContentQueryResult(total, rows, truncated, continuation);
    }

    /// <summary>The empty result: zero rows, a known zero total and no cursor.</summary>
    /// <param name="truncated">Whether the scan stopped before it could tell whether a result existed at all.</param>
    public static ContentQueryResult Empty(bool truncated = false)
    {
        // Unlike the cursor path, the total here is a known 0, not null.
        return new ContentQueryResult(0, Array.Empty<ContentQueryRow>(), truncated, null);
    }
}

/// <summary>
/// A listing offered a cursor the offset path never issued. Its message points at the one rule
/// least surprising downstream: ask the first page again, then follow that page's cursor.
/// </summary>
public sealed class ContentQueryContinuationException : ArgumentException
{
    /// <summary>Names the cursor that matches no offset cursor of this package.</summary>
    /// <param name="continuation">The client's cursor, verbatim.</param>
    public ContentQueryContinuationException(string continuation)
        : base($"The continuation '{continuation}' was not issued by this store for this listing; ask the first page again.", "Continuation")
    {
        // The cursor is kept verbatim so a caller can report exactly what was sent.
        Continuation = continuation;
    }

    /// <summary>The cursor the offset path never issued, verbatim.</summary>
    public string Continuation { get; }
}

/// <summary>
/// The request normalization applied before a listing, exposed for stores and tests that must assemble
/// identical requests.
/// </summary>
/// <remarks>
/// Fields are trimmed, blank collapses to absent, <c>sortBy</c> canonicalizes to <c>updated</c> or <c>name</c>,
/// <c>skip</c> floors at 0, <c>take</c> defaults to 50 and caps at 200, and a cursor reading as this
/// package's own offset cursor is taken as that offset: the value is replaced and the cursor cleared.
/// </remarks>
public static class ContentQueryNormalization
{
    /// <summary>Normalizes a request before its listing runs.</summary>
    /// <param name="request">The incoming query request; must be non-null.</param>
    /// <returns>A copy with the normalization applied: trimmed fields, collapsed blanks, <c>take</c> defaulted and capped, and an offset cursor folded into <c>skip</c>.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="request"/> is <see langword="null"/>.</exception>
    public static ContentQueryRequest Normalize(ContentQueryRequest request)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        var contentTypeId = request.ContentTypeId;
        var text = request.Text;
        // A blank cursor is treated as absent; otherwise it is trimmed before being tested as an
        // offset cursor.
        var continuation = string.IsNullOrWhiteSpace(request.Continuation) ? null : (request.Continuation ?? string.Empty).Trim();
        var skip = Math.Max(0, request.Skip);
        // An offset cursor overrides the request's own Skip, and is cleared so stores never see
        // it. Any other cursor is left for the store.
        if (ContentQueryContinuation.TryReadOffset(continuation, out var continued))
        {
            skip = continued;
            continuation = null;
        }

        return new ContentQueryRequest
        {
            ScopeId = request.ScopeId,
            ContentTypeId = string.IsNullOrWhiteSpace(contentTypeId) ? null : (contentTypeId ?? string.Empty).Trim(),
            Text = string.IsNullOrWhiteSpace(text) ? null : (text ?? string.Empty).Trim(),
            SortBy = string.Equals(request.SortBy?.Trim(), "updated", StringComparison.OrdinalIgnoreCase) ? "updated" : "name",
            SortDescending = request.SortDescending,
            Skip = skip,
            Take = request.Take <= 0 ? 50 : Math.Min(request.Take, 200),
            Continuation = continuation,
        };
    }

    /// <summary>
    /// Normalizes a request, then refuses any cursor the offset path never issued.
    /// </summary>
    /// <param name="request">The incoming query request; must be non-null.</param>
    /// <returns>The request <see cref="Normalize"/> produces, guaranteed to carry no continuation.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="request"/> is <see langword="null"/>.</exception>
    /// <exception cref="ContentQueryContinuationException">Thrown when <see cref="Normalize"/> leaves a cursor the offset path never issued.</exception>
    public static ContentQueryRequest NormalizeOffsetPaging(ContentQueryRequest request)
    {
        var normalized = Normalize(request);
        var surviving = normalized.Continuation;
        // After normalization, any cursor still present was not an offset cursor, so the offset
        // path cannot honour it.
        if (surviving is not null)
        {
            throw new ContentQueryContinuationException(surviving);
        }

        return normalized;
    }
}
