using System.Globalization;
using System.Linq;
namespace Ixrovik.Umbraco.Protocol
{
    /// <summary>
    ///     The names of the revision headers, and their parse and format, shared by every adapter build so
    ///     neither needs a package reference to the other for the header contract.
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         A header value is a comma-separated list of <c>uuid=value</c> pairs, in the order they were
    ///         given. Empty and absent are the same thing.
    ///     </para>
    ///     <para>
    ///         <see cref="Format(System.Collections.Generic.IEnumerable{System.Collections.Generic.KeyValuePair{System.Guid, long}})" />
    ///         and <see cref="TryParse" /> carry numeric revisions. The string form is the separate
    ///         <see cref="FormatCommitted" /> and <see cref="TryParseCommitted" />, whose values are
    ///         <see cref="IxrovikRevisionIds" /> ids.
    ///     </para>
    /// </remarks>
    public static class IxrovikRevisionHeaders
    {
        /// <summary>The tree the client expected, as of the request it sent.</summary>
        public const string ExpectedRevision = "Ixrovik-Expected-Revision";

        /// <summary>The tree as it stands after the request.</summary>
        public const string Revision = "Ixrovik-Revision";

        /// <summary><c>uuid=N</c> pairs: each entity the request mutated, where it stood before.</summary>
        public const string RevisionBase = "Ixrovik-Revision-Base";

        /// <summary>Formats a request's expected revisions into the header's value.</summary>
        /// <param name="revisions">
        ///     The revisions the client expects its mutations to be based on, keyed by entity. Not null.
        ///     A <em>new</em> entity carries <c>0</c>.
        /// </param>
        /// <returns>
        ///     Pairs formatted as <c>uuid=N</c> and joined by <c>", "</c>. <see cref="string.Empty" /> for empty input.
        /// </returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="revisions" /> is null.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">A revision is negative.</exception>
        public static string Format(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<System.Guid, long>> revisions)
        {
            // A null list fails here, before any pair is read; a negative revision only throws
            // once string.Join enumerates the projection below.
            System.ArgumentNullException.ThrowIfNull(revisions);

            return string.Join(", ", revisions.Select(kv =>
            {
                // Zero stays allowed because a new entity carries 0, so only negatives are
                // refused.
                System.ArgumentOutOfRangeException.ThrowIfNegative(kv.Value);
                // The D format gives the hyphenated 36-character uuid, and the invariant culture
                // keeps the digits plain, e.g. "…=42".
                return $"{kv.Key:D}={kv.Value.ToString(CultureInfo.InvariantCulture)}";
            }));
        }

        /// <summary>Formats a single pair as <c>uuid=N</c>.</summary>
        /// <param name="entityKey">The entity this revision belongs to.</param>
        /// <param name="revision">
        ///     The revision: positive for a tree that exists, <c>0</c> for a <em>new</em> entity. Negative is refused.
        /// </param>
        public static string Format(System.Guid entityKey, long revision) =>
            Format(new[] { new System.Collections.Generic.KeyValuePair<System.Guid, long>(entityKey, revision) });

        /// <summary>Parses a request's revision headers.</summary>
        /// <remarks>
        ///     Forgiving of spacing around entries and of the uuid's casing; strict about shape. One failure
        ///     in the list rejects the whole header. A repeated entity keeps its last value.
        /// </remarks>
        /// <param name="header">The header's value, or null or empty when the client sent none.</param>
        /// <param name="revisions">The parsed revisions. Empty when <paramref name="header" /> is, or when parsing fails.</param>
        /// <returns><see langword="false" /> on any malformed pair or revision.</returns>
        public static bool TryParse(string? header, out System.Collections.Generic.IReadOnlyDictionary<System.Guid, long> revisions)
        {
            var parsed = new System.Collections.Generic.Dictionary<System.Guid, long>();
            // The out value is set at once so every return path leaves a dictionary, never null.
            revisions = parsed;

            // Splitting and the uuid check are shared with the committed form, so both headers
            // agree on what counts as a well-formed pair.
            var entries = Pairs(header, out var wellFormed);
            if (!wellFormed)
            {
                return false;
            }

            foreach (var entry in entries)
            {
                // NumberStyles.None refuses signs, spaces and separators, so "-1", "+1" and
                // "1,000" all fail and only bare digits pass.
                if (!long.TryParse(entry.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedValue))
                {
                    // A fresh empty dictionary replaces the partly filled one, so a rejected
                    // header never exposes the pairs read before the failure.
                    revisions = new System.Collections.Generic.Dictionary<System.Guid, long>();
                    return false;
                }

                // The indexer, not Add, lets a repeated entity overwrite its earlier value instead
                // of throwing.
                parsed[entry.Key] = parsedValue;
            }

            return true;
        }

        /// <summary>
        ///     Formats the string revisions a response committed into the header's value.
        /// </summary>
        /// <param name="revisionIds">The revision ids, keyed by entity, each readable by <see cref="IxrovikRevisionIds.TryRead" />.</param>
        /// <returns>
        ///     <c>uuid=revision:hash</c> pairs joined by <c>", "</c>, in the order given.
        /// </returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="revisionIds" /> is null.</exception>
        /// <exception cref="System.ArgumentException">An id is not a revision id.</exception>
        public static string FormatCommitted(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<System.Guid, string>> revisionIds)
        {
            System.ArgumentNullException.ThrowIfNull(revisionIds);

            return string.Join(", ", revisionIds.Select(kv =>
            {
                // Ids are checked on the way out so this side never writes a value the other
                // side's TryParseCommitted would reject.
                if (!IxrovikRevisionIds.TryRead(kv.Value, out _, out _))
                {
                    throw new System.ArgumentException($"'{kv.Value}' is not a revision id.", nameof(revisionIds));
                }

                // The id goes in unchanged; TryRead has already shown it holds no comma or equals
                // sign that could break the split.
                return $"{kv.Key:D}={kv.Value}";
            }));
        }

        /// <summary>
        ///     Parses the revision ids a response put in <see cref="Revision" />.
        /// </summary>
        /// <remarks>
        ///     One failure in the list rejects the whole header.
        /// </remarks>
        /// <param name="header">The header's value, or null or empty when the response carried none.</param>
        /// <param name="revisionIds">The ids, keyed by entity. Empty when <paramref name="header" /> is, or when parsing fails.</param>
        public static bool TryParseCommitted(string? header, out System.Collections.Generic.IReadOnlyDictionary<System.Guid, string> revisionIds)
        {
            var parsed = new System.Collections.Generic.Dictionary<System.Guid, string>();
            revisionIds = parsed;

            var entries = Pairs(header, out var wellFormed);
            if (!wellFormed)
            {
                return false;
            }

            foreach (var entry in entries)
            {
                if (!IxrovikRevisionIds.TryRead(entry.Value, out _, out _))
                {
                    // As in TryParse, the partial result is dropped so failure always yields an
                    // empty map.
                    revisionIds = new System.Collections.Generic.Dictionary<System.Guid, string>();
                    return false;
                }

                parsed[entry.Key] = entry.Value;
            }

            return true;
        }

        private static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<System.Guid, string>> Pairs(string? header, out bool wellFormed)
        {
            var result = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<System.Guid, string>>();
            wellFormed = true;

            // Null, empty and whitespace-only all parse as a well-formed, empty list.
            if (string.IsNullOrWhiteSpace(header))
            {
                return result;
            }

            // RemoveEmptyEntries drops stray commas such as "a, ,b" or a trailing comma, and
            // TrimEntries removes the spacing around each pair.
            var separators = System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries;

            foreach (var entry in header.Split(',', separators))
            {
                var separator = entry.IndexOf('=');
                // Refuses a missing key ("=5"), a missing value ("uuid="), no equals sign (-1) and
                // a key Guid.TryParse cannot read; the value is split at the first equals sign.
                if (separator <= 0 || separator == entry.Length - 1 || !System.Guid.TryParse(entry.AsSpan(0, separator), out var entityKey))
                {
                    wellFormed = false;
                    // A new list is returned, not the partial one, so callers never see pairs from
                    // a rejected header.
                    return new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<System.Guid, string>>();
                }

                result.Add(new System.Collections.Generic.KeyValuePair<System.Guid, string>(entityKey, entry[(separator + 1)..]));
            }

            return result;
        }
    }
}
