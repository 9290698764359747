using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Reader;
namespace Ixrovik.Contentful.ReadAuthority;
internal sealed partial class ContentfulScopedPersonReads
{
    private sealed partial record ListedPage;
    private sealed record Position(
        int Segment,
        int Skip,
        string Next)
    {
        /// <summary>Resolves one concrete listing position from a caller-held continuation.</summary>
        /// <param name="paging">How the listing part follows its tables.</param>
        /// <param name="skip">The first listed row, used only on the first page.</param>
        /// <param name="maximumSkip">The largest part table the receiving generation accepts.</param>
        internal static Position Parse(string continuation, string digest, int segments, ContentfulListingPaging paging, int skip, int maximumSkip)
        {
            if (continuation is null)
            {
                // Offset paging honours the caller's skip, with negatives raised to zero. Cursor
                // paging always starts at row zero of the first segment.
                var start = paging == ContentfulListingPaging.Offset ? Math.Max(0, skip) : 0;
                // A start beyond maximumSkip gives null rather than throwing, so the caller
                // decides how to answer an out-of-range first page.
                return start <= maximumSkip ? new Position(0, start, null) : null;
            }
            // The split is limited to three parts so the reference may itself contain dots. A
            // missing prefix gives an empty array, which fails the length check below.
            var parts = continuation.StartsWith(ContinuationPrefix, StringComparison.Ordinal)
                ? continuation[ContinuationPrefix.Length..].Split('.', 3)
                : [];
            // The digest ties the token to this listing. NumberStyles.None rejects signs and
            // whitespace, and the segment index must fall below segments.
            if (parts.Length == 3 && parts[0] == digest && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var at) && at < segments && parts[2].Length > 0)
            {
                var marker = parts[2][0];
                var reference = parts[2][1..];
                if (paging == ContentfulListingPaging.Offset && marker == 's' && int.TryParse(reference, NumberStyles.None, CultureInfo.InvariantCulture, out var position) && position <= maximumSkip)
                {
                    return new Position(at, position, null);
                }
                if (paging == ContentfulListingPaging.Cursor && marker == 'c')
                {
                    // A bare 'c' marker with no reference starts that segment from its beginning,
                    // with no link.
                    if (reference.Length == 0)
                    {
                        return new Position(at, 0, null);
                    }
                    var link = Decode(reference);
                    if (link is { Length: > 0 })
                    {
                        return new Position(at, 0, link);
                    }
                }
            }
            // Every mismatch falls through to this single rejection, whichever check failed.
            throw new ArgumentException(
                $"The continuation '{continuation}' was not issued by this listing; ask the first page again.",
                nameof(continuation));
        }
    }
    /// <summary>One rendered page of personnel rows and the position of the next one.</summary>
    /// <param name="Rows">The personnel identifiers in this page's order.</param>
    /// <param name="Continuation">The position of the next page; <see langword="null"/> on the final page.</param>
    internal sealed record TreePage(IReadOnlyList<Guid> Rows, string Continuation, long? Total);
    /// <summary>The fields merging reads from a candidate's checked row, for the re-page-two statement.</summary>
    private sealed record MergeKey(double Sort, string Name, string Id);
    /// <summary>The stored sort field, then the rendering's display-name order, then the identifier.</summary>
    private sealed class MergeOrder(ContentDisplayNameOrder names) : IComparer<MergeKey>
    {
        public int Compare(MergeKey x, MergeKey y)
        {
            if (ReferenceEquals(x, y))
            {
                return 0;
            }
            // Nulls sort after every key.
            if (x is null)
            {
                return 1;
            }
            if (y is null)
            {
                return -1;
            }
            // Double.CompareTo orders NaN before every number, so a missing sort value still gives
            // a consistent order.
            var bySort = x.Sort.CompareTo(y.Sort);
            if (bySort != 0)
            {
                return bySort;
            }
            var byName = names.Compare(x.Name, y.Name);
            // The ordinal identifier tie-break makes the order total, so equal sort values and
            // names still merge in the same sequence every time.
            return byName == 0 ? StringComparer.Ordinal.Compare(x.Id, y.Id) : byName;
        }
    }
    /// <summary>A cursor-paged table's position: the rows taken, the next link, and the identifiers already served.</summary>
    private sealed record CursorState(int Taken, string Next, IReadOnlyList<string> Excluded);
    /// <summary>The type-one composite: where every table stands, and which table is paged by cursor.</summary>
    /// <param name="Offsets">The merged first position not yet served from each table.</param>
    /// <param name="Totals">Each table's current shared total, or <see langword="null"/> when none is known.</param>
    /// <param name="Cursors">Each cursor-paged table's own position, or <see langword="null"/> while it is offset-paged.</param>
    /// <param name="Whole">Whether a cursor-paged table has been enumerated in full this round.</param>
    private sealed partial record ContinuationState(
        int[] Offsets,
        long?[] Totals,
        CursorState[] Cursors,
        bool[] Whole)
    {
        private const string Prefix = "ct1";
        internal static ContinuationState Read(IReadOnlyList<ContentfulModelType> types, string parentSysId, string continuation)
        {
            var offsets = new int[types.Count];
            var totals = new long?[types.Count];
            var cursors = new CursorState[types.Count];
            var whole = new bool[types.Count];
            if (continuation is null)
            {
                return new ContinuationState(offsets, totals, cursors, whole);
            }
            var parts = continuation.Split('|');
            // A token holds the prefix, the parent (written as "~" when null), then one clause per
            // type. A different type count or parent rejects it.
            if (parts.Length != types.Count + 2 || parts[0] != Prefix || parts[1] != (parentSysId ?? "~"))
            {
                throw Foreign(continuation);
            }
            for (var i = 0; i < types.Count; i++)
            {
                // Clauses must follow the types' current order by identifier. Reordering or
                // renaming a type invalidates tokens already issued.
                var clause = parts[i + 2].Split(':');
                if (clause.Length != 3 || clause[0] != types[i].Id)
                {
                    throw Foreign(continuation);
                }
                if (clause[1].StartsWith('c'))
                {
                    // A cursor clause reads "c<taken>:<n|s><base64url>". The empty check
                    // guarantees CursorOf can read the reference's first character.
                    if (!int.TryParse(clause[1].AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var taken) || clause[2].Length == 0)
                    {
                        throw Foreign(continuation);
                    }
                    var state = CursorOf(taken, clause[2]) ?? throw Foreign(continuation);
                    cursors[i] = state;
                    continue;
                }
                var isWhole = clause[1].StartsWith('w');
                whole[i] = isWhole;
                // Only the plain form accepts a sign, so -1 is the lowest offset allowed. A "w"
                // offset must be unsigned.
                if (!int.TryParse(isWhole ? clause[1][1..] : clause[1], isWhole ? NumberStyles.None : NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var offset) || offset < -1)
                {
                    throw Foreign(continuation);
                }
                if (clause[2].Length != 0 && !long.TryParse(clause[2], NumberStyles.None, CultureInfo.InvariantCulture, out _))
                {
                    throw Foreign(continuation);
                }
                offsets[i] = offset;
                // An empty total field round-trips as null.
                totals[i] = clause[2].Length == 0 ? null : long.Parse(clause[2], CultureInfo.InvariantCulture);
            }
            // At least one table must still hold a cursor or a non-negative offset. Otherwise the
            // token is rejected.
            if (Enumerable.Range(0, types.Count).All(index => cursors[index] is null && offsets[index] < 0))
            {
                throw Foreign(continuation);
            }
            return new ContinuationState(offsets, totals, cursors, whole);
        }
        internal static string Write(IReadOnlyList<ContentfulModelType> types, string parentSysId, int[] offsets, long?[] totals, CursorState[] cursors, bool[] whole)
        {
            return $"{Prefix}|{parentSysId ?? "~"}|"
                + string.Join('|', types.Select((type, index) =>
                {
                    var cursor = cursors[index];
                    // For example, "person:w12:40" is an offset of 12 and a total of 40 after a
                    // whole enumeration. "person:c5:nL2Zvbw" is 5 rows taken with next link
                    // "/foo".
                    return cursor is null
                        ? $"{type.Id}:{(whole[index] ? "w" : string.Empty)}{offsets[index].ToString(CultureInfo.InvariantCulture)}:{totals[index]?.ToString(CultureInfo.InvariantCulture) ?? string.Empty}"
                        : $"{type.Id}:c{cursor.Taken.ToString(CultureInfo.InvariantCulture)}:{(cursor.Next is null ? "s" + Encode(string.Join(',', cursor.Excluded)) : "n" + Encode(cursor.Next))}";
                }));
        }
        /// <summary>One continuing reference, well-formed as that reader's own.</summary>
        private static CursorState CursorOf(int taken, string reference)
        {
            // The first character picks the kind and the rest is the encoded payload.
            var decoded = Decode(reference[1..]);
            return decoded is null
                ? null
                : reference[0] switch
                {
                    'n' when decoded.StartsWith('/') => new CursorState(taken, decoded, Array.Empty<string>()),
                    's' => new CursorState(taken, null, decoded.Split(',', StringSplitOptions.RemoveEmptyEntries)),
                    _ => null
                };
        }
        private static string Encode(string text)
        {
            // Base64url without padding keeps '|', ':' and '.' out of the encoded text, so it
            // cannot break the separators.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        private static string Decode(string encoded)
        {
            var padded = encoded.Replace('-', '+').Replace('_', '/');
            // Restores padding to a multiple of four. For example, a length of 6 gets two '='
            // characters.
            padded = padded.PadRight(padded.Length + ((4 - (padded.Length % 4)) % 4), '=');
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(padded));
            }
            catch (FormatException)
            {
                // Malformed input returns null, which callers turn into a rejection.
                return null;
            }
        }
        private static ArgumentException Foreign(string continuation)
        {
            return new ArgumentException("The continuation was not issued by this listing.", nameof(continuation));
        }
    }
}
