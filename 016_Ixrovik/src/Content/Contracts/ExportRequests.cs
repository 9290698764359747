using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Utils;

namespace Ixrovik.Content.Contracts
{
    /// <summary>
    /// One exported item: its address, name, type and parent, the fields
    /// shared by all its versions, every locale with its versions, an
    /// optional branch key, and what the export refused.
    /// </summary>
    public sealed class ContentExportItem
    {
        public ContentExportItem(ContentItemAddress item, string name, string typeKey,
            ContentItemAddress? parent,
            IReadOnlyList<ContentExportField> sharedFields,
            IReadOnlyList<ContentExportLocale> locales,
            string? branchKey = null,
            IReadOnlyList<ContentExportRefusal>? refused = null)
        {
            Item = item ?? throw new ArgumentNullException(nameof(item));
            // A Guid.Empty item id is refused here, while the parent is checked only for its
            // store, not for its id.
            if (item.ItemId == Guid.Empty)
            {
                throw new ArgumentException(
                    "An exported item has an identity.", nameof(item));
            }
            Name = ContentArguments.Required(name, nameof(name));
            TypeKey = ContentArguments.Required(typeKey, nameof(typeKey));
            if (parent is not null
                && !string.Equals(parent.StoreId, item.StoreId, StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "An item's parent is in its own store.", nameof(parent));
            }
            Parent = parent;
            SharedFields = Freeze(sharedFields, nameof(sharedFields));
            if (locales is null)
            {
                throw new ArgumentNullException(nameof(locales));
            }
            var exported = locales.ToList();
            if (exported.Any(locale => locale is null))
            {
                throw new ArgumentException(
                    "A locale cannot be null.", nameof(locales));
            }
            // Locales are compared ignoring case, so "en" and "EN" count as one locale exported
            // twice.
            if (exported
                    .Select(locale => locale.Locale)
                    .Distinct(StringComparer.OrdinalIgnoreCase).Count()
                != exported.Count)
            {
                throw new ArgumentException(
                    "Each locale is exported once.", nameof(locales));
            }
            Locales = exported.AsReadOnly();
            // Only a blank branch key is refused; null means the item has no prototype.
            if (branchKey is not null && branchKey.Trim().Length == 0)
            {
                throw new ArgumentException(
                    "An item was made from a prototype or was not; use null for none.",
                    nameof(branchKey));
            }
            BranchKey = branchKey;
            // When refused is null, Refused becomes an empty list, so it is never null.
            var declined = refused is not null
                ? refused.ToList()
                : new List<ContentExportRefusal>();
            if (declined.Any(refusal => refusal is null))
            {
                throw new ArgumentException(
                    "A refusal cannot be null.", nameof(refused));
            }
            Refused = declined.AsReadOnly();
        }

        /// <summary>The exported item's exact address.</summary>
        public ContentItemAddress Item { get; }

        /// <summary>The item's tree name.</summary>
        public string Name { get; }

        /// <summary>
        /// The item's content type on the store's own wire.
        /// </summary>
        public string TypeKey { get; }

        /// <summary>The item's parent in its tree; absent on a root.</summary>
        public ContentItemAddress? Parent { get; }

        /// <summary>
        /// The prototype the item branches from, when the item was made
        /// from the store's branching machinery; null for none.
        /// </summary>
        public string? BranchKey { get; }

        /// <summary>
        /// Values shared by every version of every locale of the item.
        /// </summary>
        public IReadOnlyList<ContentExportField> SharedFields { get; }

        /// <summary>Every exported locale the item carries.</summary>
        public IReadOnlyList<ContentExportLocale> Locales { get; }

        /// <summary>
        /// What the export declined to serialize, in the backend's own words.
        /// </summary>
        public IReadOnlyList<ContentExportRefusal> Refused { get; }

        /// <summary>
        /// Copies the list and refuses null entries, so later changes to the caller's list do not
        /// reach the export record; shared by the locale and version types.
        /// </summary>
        internal static IReadOnlyList<ContentExportField> Freeze(
            IReadOnlyList<ContentExportField>? fields, string argument)
        {
            if (fields is null)
            {
                throw new ArgumentNullException(argument);
            }
            var frozen = fields.ToList();
            if (frozen.Any(field => field is null))
            {
                throw new ArgumentException("A field cannot be null.", argument);
            }
            return frozen.AsReadOnly();
        }
    }

    /// <summary>
    /// One locale of an exported item: the fields shared by its versions,
    /// and one entry per exact version, each exported once. An unversioned
    /// store holds a single version per locale.
    /// </summary>
    public sealed class ContentExportLocale
    {
        public ContentExportLocale(string locale,
            IReadOnlyList<ContentExportField> unversionedFields,
            IReadOnlyList<ContentExportVersion> versions)
        {
            Locale = ContentArguments.Required(locale, nameof(locale));
            UnversionedFields = ContentExportItem.Freeze(unversionedFields, nameof(unversionedFields));
            if (versions is null)
            {
                throw new ArgumentNullException(nameof(versions));
            }
            var exported = versions.ToList();
            if (exported.Any(version => version is null))
            {
                throw new ArgumentException("A version cannot be null.", nameof(versions));
            }
            // Versions must be unique by VersionSelector equality; any case rules for that come
            // from VersionSelector, not from here.
            if (exported.Select(version => version.Version).Distinct().Count() != exported.Count)
            {
                throw new ArgumentException(
                    "Each version is exported once.", nameof(versions));
            }
            // If any version is unversioned, it must be the only version, so a list of two with
            // one unversioned is refused.
            if (exported.Any(version => version.Version.IsUnversioned)
                && exported.Count != 1)
            {
                throw new ArgumentException(
                    "An unversioned store holds one version per locale.",
                    nameof(versions));
            }
            Versions = exported.AsReadOnly();
        }

        public string Locale { get; }

        /// <summary>
        /// Values shared by every version of the locale.
        /// </summary>
        public IReadOnlyList<ContentExportField> UnversionedFields { get; }

        /// <summary>One entry per exact version of the locale.</summary>
        public IReadOnlyList<ContentExportVersion> Versions { get; }
    }

    /// <summary>
    /// The fields of one exact version.
    /// </summary>
    public sealed class ContentExportVersion
    {
        public ContentExportVersion(VersionSelector version,
            IReadOnlyList<ContentExportField> fields)
        {
            Version = version ?? throw new ArgumentNullException(nameof(version));
            if (version.IsMoving)
            {
                throw new ArgumentException(
                    "An export names exact versions.", nameof(version));
            }
            Fields = ContentExportItem.Freeze(fields, nameof(fields));
        }

        /// <summary>The exact version within its locale.</summary>
        public VersionSelector Version { get; }

        public IReadOnlyList<ContentExportField> Fields { get; }
    }

    /// <summary>
    /// One stored value, identified by a field id, a name, or both.
    /// </summary>
    public sealed class ContentExportField
    {
        public ContentExportField(Guid? fieldId, string? name, string value,
            string? typeKey = null, bool isBookkeeping = false, int? storedOrder = null)
        {
            // A field needs at least one usable identity; an id of Guid.Empty counts as absent, so
            // Guid.Empty together with a blank name is refused.
            if ((fieldId is null || fieldId == Guid.Empty)
                && string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException(
                    "A stored value is identified by a field id, a name, or both.",
                    nameof(name));
            }
            // Guid.Empty, blank names and blank type keys are all stored as null, so readers only
            // have to check for null.
            FieldId = fieldId is null || fieldId == Guid.Empty ? null : fieldId;
            Name = string.IsNullOrWhiteSpace(name) ? null : name;
            // Value is not validated and is stored exactly as given, null included.
            Value = value;
            TypeKey = string.IsNullOrWhiteSpace(typeKey) ? null : typeKey;
            IsBookkeeping = isBookkeeping;
            // "is < 0" is false for null, so an absent order is accepted and only a negative one
            // is refused.
            if (storedOrder is < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(storedOrder));
            }
            StoredOrder = storedOrder;
        }

        /// <summary>
        /// The field's identity, when known; an empty id counts as absent.
        /// </summary>
        public Guid? FieldId { get; }

        /// <summary>
        /// The name the store gave the field, when known.
        /// </summary>
        public string? Name { get; }

        /// <summary>The wire value exactly.</summary>
        public string Value { get; }

        /// <summary>The type key the store writes with the value, when known.</summary>
        public string? TypeKey { get; }

        /// <summary>
        /// The entry is the store's own bookkeeping for the item
        /// (system modification metadata).
        /// </summary>
        public bool IsBookkeeping { get; }

        /// <summary>
        /// The field's stored sort for the exported version, never negative;
        /// absent where the store does not state one.
        /// </summary>
        public int? StoredOrder { get; }
    }

    /// <summary>
    /// One refusal reported to the caller, in the backend's own words: a
    /// field the export declined to serialize, and why.
    /// </summary>
    public sealed class ContentExportRefusal
    {
        public ContentExportRefusal(string field, string reason, string? locale = null)
        {
            Field = ContentArguments.Required(field, nameof(field));
            Reason = ContentArguments.Required(reason, nameof(reason));
            Locale = locale;
        }

        /// <summary>The refused field, named by the backend: its name, or its id where the name is unknown.</summary>
        public string Field { get; }

        /// <summary>The locale of the refusal, where the refusal is per locale.</summary>
        public string? Locale { get; }

        /// <summary>The backend's words.</summary>
        public string Reason { get; }
    }
}
