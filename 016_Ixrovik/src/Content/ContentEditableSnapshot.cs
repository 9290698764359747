/*
 * Defines the value that addresses one item in one locale at one version, and an immutable read of
 * that coordinate's field values. The coordinate compares and hashes by its three parts, so it can
 * serve as a dictionary key. A snapshot is either editable, carrying a revision token, or
 * read-only, carrying a reason. The constructor enforces that it is always exactly one of the two.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Ixrovik.Content
{
    /// <summary>
    /// An immutable item-language-version coordinate.
    /// Equality compares item address, locale and version
    /// without flattening them into one display/key string.
    /// </summary>
    public sealed class ContentEditCoordinate : IEquatable<ContentEditCoordinate>
    {
        public ContentEditCoordinate(ContentItemAddress item, string locale, int version)
        {
            Item = item ?? throw new ArgumentNullException(nameof(item));
            // An empty item identity is rejected. An empty locale string and version 0 are both
            // accepted.
            if (item.ItemId == Guid.Empty)
                throw new ArgumentException("An item identity is required.", nameof(item));
            Locale = locale ?? throw new ArgumentNullException(nameof(locale));
            if (version < 0)
                throw new ArgumentOutOfRangeException(nameof(version));
            Version = version;
        }

        public ContentItemAddress Item { get; }
        public string StoreId => Item.StoreId;
        public string Locale { get; }
        public int Version { get; }

        public bool Equals(ContentEditCoordinate other)
        {
            // Locale is compared ordinally and case-sensitively, so "en" and "EN" make different
            // coordinates. Item comparison is left to the address's own Equals.
            return other != null
                && Item.Equals(other.Item)
                && string.Equals(Locale, other.Locale, StringComparison.Ordinal)
                && Version == other.Version;
        }

        /// <summary>
        /// A non-coordinate object becomes null through the cast and compares unequal.
        /// </summary>
        public override bool Equals(object other) => Equals(other as ContentEditCoordinate);

        public override int GetHashCode()
        {
            unchecked
            {
                // The hash combines the same three parts that Equals compares, using the ordinal
                // string hash to match ordinal equality. The unchecked block lets the
                // multiplication by 397 wrap on overflow instead of throwing.
                int hash = Item.GetHashCode();
                hash = hash * 397 ^ System.StringComparer.Ordinal.GetHashCode(Locale);
                hash = hash * 397 ^ Version;
                return hash;
            }
        }
    }

    /// <summary>Immutable field values plus the tokens needed for safe operations on the same coordinate.</summary>
    public sealed class ContentEditableSnapshot
    {
        public ContentEditableSnapshot(
            ContentEditCoordinate coordinate,
            ContentItemHeader header,
            Guid? parentId,
            IReadOnlyDictionary<Guid, string> fields,
            string revision,
            string readOnlyReason = null)
        {
            Coordinate = coordinate ?? throw new ArgumentNullException(nameof(coordinate));
            Header = header ?? throw new ArgumentNullException(nameof(header));
            // The header must describe the same item identity as the coordinate.
            if (header.Id != coordinate.Item.ItemId)
                throw new ArgumentException("Snapshot identity does not match its coordinate.", nameof(header));
            if (fields == null)
                throw new ArgumentNullException(nameof(fields));
            // These three checks allow only two states: a non-blank revision with no reason, or a
            // null revision with a non-blank reason.
            if (revision != null && string.IsNullOrWhiteSpace(revision))
                throw new ArgumentException("Revision cannot be blank.", nameof(revision));
            if (revision == null && string.IsNullOrWhiteSpace(readOnlyReason))
                throw new ArgumentException("A tokenless snapshot must explain why editing is unavailable.", nameof(readOnlyReason));
            if (revision != null && readOnlyReason != null)
                throw new ArgumentException("A read-only snapshot cannot issue an editable token.", nameof(revision));
            ParentId = parentId;
            // The values are copied into a new dictionary, so changes to the caller's map do not
            // reach the snapshot.
            Fields = new ReadOnlyDictionary<Guid, string>(
                fields.ToDictionary(pair => pair.Key, pair => pair.Value));
            Revision = revision;
            ReadOnlyReason = readOnlyReason;
        }

        public ContentEditCoordinate Coordinate { get; }
        public ContentItemHeader Header { get; }
        public Guid? ParentId { get; }
        public IReadOnlyDictionary<Guid, string> Fields { get; }

        /// <summary>Opaque backend token. Null means browse only.</summary>
        public string Revision { get; }
        /// <summary>
        /// Write ability follows only from the presence of a token, and the constructor ties a null
        /// token to a stated reason.
        /// </summary>
        public bool CanWrite => Revision != null;
        public string ReadOnlyReason { get; }
    }
}
