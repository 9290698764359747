using System;
using Ixrovik.Utils;

namespace Ixrovik.Content.Contracts
{
    /// <summary>Names one item within one backend store.</summary>
    public sealed class ContentRef : IEquatable<ContentRef>
    {
        public ContentRef(string storeId, Guid itemId, string locale, VersionSelector version)
            : this(storeId, itemId, locale, version, null)
        {
        }

        /// <param name="nativeId">The backend's own key for the item; blank becomes null.</param>
        public ContentRef(string storeId, Guid itemId, string locale, VersionSelector version, string nativeId)
        {
            // Store and locale are required, while the item id is taken as given, including the
            // empty GUID.
            StoreId = ContentArguments.Required(storeId, nameof(storeId));
            ItemId = itemId;
            Locale = ContentArguments.Required(locale, nameof(locale));
            Version = version ?? throw new ArgumentNullException(nameof(version));
            NativeId = string.IsNullOrWhiteSpace(nativeId) ? null : nativeId.Trim();
        }

        public string StoreId { get; }

        public Guid ItemId { get; }

        /// <summary>The backend's own key for interoperability.</summary>
        public string NativeId { get; }

        /// <summary>A concrete language from the store, or the invariant locale.</summary>
        public string Locale { get; }

        public VersionSelector Version { get; }

        public bool IsMoving => Version.IsMoving;

        public ContentRef WithVersion(VersionSelector version)
        {
            return new ContentRef(StoreId, ItemId, Locale, version, NativeId);
        }

        /// <summary>The same coordinates, carrying the store's native key (null removes it).</summary>
        public ContentRef WithNativeId(string? nativeId)
        {
            return new ContentRef(StoreId, ItemId, Locale, Version, nativeId);
        }

        public ContentItemAddress ToAddress()
        {
            return new ContentItemAddress(StoreId, ItemId);
        }

        /// <summary>
        /// The native id plays no part in equality or the hash, so two references that differ only
        /// in native key are equal. The locale compares case-insensitively and the store ordinally.
        /// </summary>
        public bool Equals(ContentRef? other)
        {
            return other != null
                && string.Equals(StoreId, other.StoreId, StringComparison.Ordinal)
                && ItemId == other.ItemId
                && string.Equals(Locale, other.Locale, StringComparison.OrdinalIgnoreCase)
                && Version.Equals(other.Version);
        }

        public override bool Equals(object? obj)
        {
            return obj is ContentRef other && Equals(other);
        }

        /// <summary>
        /// Uses the same comparers as Equals so that equal references hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hash = StringComparer.Ordinal.GetHashCode(StoreId);
                hash = hash * 397 ^ ItemId.GetHashCode();
                hash = hash * 397 ^ StringComparer.OrdinalIgnoreCase.GetHashCode(Locale);
                hash = hash * 397 ^ Version.GetHashCode();
                return hash;
            }
        }

        public override string ToString()
        {
            // A store that contains slashes makes this text ambiguous, so it is for display only
            // and is not meant to be parsed.
            return StoreId + "/" + ItemId.ToString("D") + "/" + Locale + "/" + Version.Value;
        }
    }

    /// <summary>The locale contract's own spellings.</summary>
    public static class ContentLocales
    {
        public const string Invariant = "(invariant)";

        public static bool IsInvariant(string? locale)
        {
            return string.Equals(locale, Invariant, StringComparison.Ordinal);
        }

        public static bool IsInvariant(ContentRef? reference)
        {
            return reference != null && IsInvariant(reference.Locale);
        }
    }

    /// <summary>
    /// A transportable reference to a content item: `ixrovik:entry/{store}/{target}` for
    /// an entry, `ixrovik:asset/{store}/{target}` for an asset.
    /// </summary>
    /// <remarks>
    /// The target is the last segment and the store is everything between the kind and
    /// it, so a store may carry slashes while the target carries none. No segment carries
    /// whitespace.
    /// </remarks>
    public sealed class ContentReferenceValue : IEquatable<ContentReferenceValue>
    {
        public const string Scheme = "ixrovik:";

        private const string EntryKind = "entry";
        private const string AssetKind = "asset";

        public ContentReferenceValue(string store, string target, ContentReferenceKind kind = ContentReferenceKind.Entry)
        {
            // Only the store may contain slashes; parsing relies on the target being the one
            // segment after the final slash.
            Store = Segment(store, nameof(store), allowSlash: true);
            Target = Segment(target, nameof(target), allowSlash: false);
            // A cast from an undefined integer is rejected, so Format never falls back to `entry`
            // for an unknown kind.
            if (!Enum.IsDefined(typeof(ContentReferenceKind), kind))
                throw new ArgumentOutOfRangeException(nameof(kind));
            Kind = kind;
        }

        public string Store { get; }
        public string Target { get; }
        public ContentReferenceKind Kind { get; }

        public string Format()
        {
            return Scheme + (Kind == ContentReferenceKind.Asset ? AssetKind : EntryKind) + "/" + Store + "/" + Target;
        }

        /// <summary>True when the text is trying to be a reference, whether or not it is valid.</summary>
        public static bool LooksLikeReference(string? text)
        {
            return text != null && text.StartsWith(Scheme, StringComparison.Ordinal);
        }

        public static bool TryParse(string? text, out ContentReferenceValue? value)
        {
            value = null;
            if (!LooksLikeReference(text))
                return false;

            // Once the scheme is matched, the kind is everything before the first slash and must
            // be non-empty.
            var rest = text![Scheme.Length..];
            var slash = rest.IndexOf('/');
            if (slash <= 0)
                return false;

            var kindText = rest.Substring(0, slash);
            ContentReferenceKind kind;
            if (string.Equals(kindText, EntryKind, StringComparison.Ordinal))
                kind = ContentReferenceKind.Entry;
            else if (string.Equals(kindText, AssetKind, StringComparison.Ordinal))
                kind = ContentReferenceKind.Asset;
            else
                return false;

            // The target is the final segment; everything BETWEEN the kind and it is the
            // store.
            var lastSlash = rest.LastIndexOf('/');
            // A second slash is required, and the string must not end in it: `ixrovik:entry/x`
            // has no store, and `ixrovik:entry/s/` has an empty target.
            if (lastSlash <= slash || lastSlash == rest.Length - 1)
                return false;

            // Everything between the two slashes becomes the store: `ixrovik:asset/a/b/c` gives
            // store `a/b` and target `c`.
            var store = rest.Substring(slash + 1, lastSlash - slash - 1);
            var target = rest.Substring(lastSlash + 1);
            // Segment rules such as no whitespace are enforced only by the constructor, so its
            // exceptions turn into a failed parse.
            try
            {
                value = new ContentReferenceValue(store, target, kind);
            }
            catch (ArgumentException)
            {
                return false;
            }
            return true;
        }

        public static ContentReferenceValue? Parse(string? text)
        {
            return TryParse(text, out var value) ? value : null;
        }

        /// <summary>Whether the store this value names is the store the reference is in.</summary>
        public bool IsInSameStoreAs(ContentRef reference)
        {
            if (reference == null)
                throw new ArgumentNullException(nameof(reference));

            return string.Equals(Store, reference.StoreId, StringComparison.Ordinal);
        }

        public bool Equals(ContentReferenceValue? other)
        {
            // Ordinal: these segments are IDs and machine names, never culture text.
            return other != null
                && Kind == other.Kind
                && string.Equals(Store, other.Store, StringComparison.Ordinal)
                && string.Equals(Target, other.Target, StringComparison.Ordinal);
        }

        public override bool Equals(object? obj)
        {
            return obj is ContentReferenceValue other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hash = StringComparer.Ordinal.GetHashCode(Store);
                hash = hash * 397 ^ StringComparer.Ordinal.GetHashCode(Target);
                hash = hash * 397 ^ (int)Kind;
                return hash;
            }
        }

        public override string ToString()
        {
            return Format();
        }

        private static string Segment(string value, string argument, bool allowSlash)
        {
            ContentArguments.Required(value, argument);
            if (!allowSlash && value.IndexOf('/') >= 0)
                throw new ArgumentException("A reference target carries no slash.", argument);
            if (value.IndexOfAny(new[] { ' ', '\t', '\r', '\n' }) >= 0)
                throw new ArgumentException("A reference segment carries no whitespace.", argument);
            return value;
        }
    }
}
