using System.Globalization;
using System.Linq;

namespace Ixrovik.Umbraco.Protocol
{
    /// <summary>
    ///     The string a revision is committed as, and the one place that composes and reads one.
    /// </summary>
    /// <remarks>
    ///     The form is one token: <c>revision:hash12</c>, the decimal revision number followed by a prefix of
    ///     its content hash.
    /// </remarks>
    public static class IxrovikRevisionIds
    {
        /// <summary>
        ///     The number of hash characters kept in an id — twelve hex characters, 48 bits.
        /// </summary>
        public const int ContentHashPrefixLength = 12;

        /// <summary>Formats the committed id for a revision and its content hash.</summary>
        /// <param name="revision">The revision's number, which starts at 1.</param>
        /// <param name="contentHash">
        ///     The content hash: lower-case letters and digits, cut to <see cref="ContentHashPrefixLength" />.
        ///     Empty is refused.
        /// </param>
        public static string Of(long revision, string contentHash)
        {
            // A revision number starts at 1; 0 is the header form for a new entity and never
            // becomes an id.
            System.ArgumentOutOfRangeException.ThrowIfLessThan(revision, 1);

            // Upper-case hex is refused, not lowered, so the same hash cannot yield two different
            // ids.
            if (string.IsNullOrEmpty(contentHash) || contentHash.Any(c => !IsHashCharacter(c)))
            {
                throw new System.ArgumentException("A content hash is lower-case letters and digits.", nameof(contentHash));
            }

            // A hash shorter than twelve characters is kept whole; e.g. revision 7 with
            // "abcdef0123456789" gives "7:abcdef012345".
            var prefix = contentHash.Length <= ContentHashPrefixLength ? contentHash : contentHash[..ContentHashPrefixLength];
            return $"{revision.ToString(CultureInfo.InvariantCulture)}:{prefix}";
        }

        /// <summary>
        ///     Reads an id written by <see cref="Of" />.
        /// </summary>
        /// <remarks>
        ///     The part before the first colon must be a positive decimal; the part after it must be one to
        ///     <see cref="ContentHashPrefixLength" /> lower-case letters or digits.
        /// </remarks>
        /// <param name="id">The recorded value, or null.</param>
        /// <param name="revision">The decimal before the first colon. Zero when the id does not parse.</param>
        /// <param name="hashPrefix">Everything after the first colon. Empty when the id does not parse.</param>
        public static bool TryRead(string? id, out long revision, out string hashPrefix)
        {
            revision = 0;
            hashPrefix = string.Empty;

            if (string.IsNullOrEmpty(id))
            {
                return false;
            }

            // Only the first colon splits; any later colon lands in the suffix and fails the
            // character check.
            var colon = id.IndexOf(':', System.StringComparison.Ordinal);
            // NumberStyles.None plus the check against 1 refuses signs, spaces and zero, matching
            // what Of accepts.
            if (colon <= 0 || !long.TryParse(id.AsSpan(0, colon), NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) || parsed < 1)
            {
                return false;
            }

            var suffix = id[(colon + 1)..];
            // One to twelve lower-case letters or digits, the same set Of writes, so every id Of
            // produces reads back.
            if (suffix.Length > ContentHashPrefixLength || suffix.Length == 0 || suffix.Any(c => !IsHashCharacter(c)))
            {
                return false;
            }

            revision = parsed;
            hashPrefix = suffix;
            return true;
        }

        private static bool IsHashCharacter(char c) => c is (>= 'a' and <= 'z') or (>= '0' and <= '9');
    }
}
