/*
 * Defines get-only value types for two exchanges with a content store: an item change with
 * optional pre- and post-images and per-field edits, and a conditional delete. A delete request
 * names a coordinate, an expected revision and a mode. The receipt must confirm deletion of that
 * same coordinate and, when asked, carry a root backup made of shared fields plus per-locale
 * fields and versions. Each constructor checks its own rules and throws before returning, so any
 * instance that exists has passed them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Utils;

namespace Ixrovik.Content
{
    /// <summary>
    /// One field's edit: its id, the value before and after, and a flag for removing the field;
    /// nothing here is validated.
    /// </summary>
    public sealed class ExternalContentFieldChange
    {
        public ExternalContentFieldChange(Guid fieldId, string originalValue, string value, bool removeField)
        {
            FieldId = fieldId;
            OriginalValue = originalValue;
            Value = value;
            RemoveField = removeField;
        }

        public Guid FieldId { get; }
        public string OriginalValue { get; }
        public string Value { get; }
        public bool RemoveField { get; }
    }

    public sealed class ExternalContentDescriptor
    {
        /// <summary>
        /// Shortcut that leaves HasLayout null.
        /// </summary>
        public ExternalContentDescriptor(string name, string path, Guid templateId, Guid parentId)
            : this(name, path, templateId, parentId, null)
        {
        }

        public ExternalContentDescriptor(string name, string path, Guid templateId, Guid parentId, bool? hasLayout)
        {
            Name = name;
            Path = path;
            TemplateId = templateId;
            ParentId = parentId;
            HasLayout = hasLayout;
        }

        public string Name { get; }
        public string Path { get; }
        public Guid TemplateId { get; }
        public Guid ParentId { get; }
        public bool? HasLayout { get; }
    }

    public sealed class ExternalContentChange
    {
        /// <summary>
        /// Only Kind, ItemId and the two images are positional; every other detail is an optional
        /// argument, with Origin defaulting to External and Version to 0.
        /// </summary>
        public ExternalContentChange(
            ExternalContentChangeKind kind,
            Guid itemId,
            ExternalContentDescriptor preImage,
            ExternalContentDescriptor postImage,
            string languageName = null,
            IReadOnlyList<Guid> changedFieldIds = null,
            Guid oldParentId = default,
            IReadOnlyList<Guid> subtreeIds = null,
            IReadOnlyList<Guid> referrerIds = null,
            ContentChangeOrigin origin = ContentChangeOrigin.External,
            int version = 0,
            IReadOnlyList<ExternalContentFieldChange> fieldChanges = null,
            bool renamed = false,
            string oldName = null,
            bool templateChanged = false,
            bool notificationsSuppressed = false)
        {
            Kind = kind;
            ItemId = itemId;
            PreImage = preImage;
            PostImage = postImage;
            LanguageName = languageName;
            FieldChanges = fieldChanges;
            // An explicit id list wins; otherwise ids are derived from fieldChanges, and both null
            // leaves ChangedFieldIds null. Passing changedFieldIds as null with two field changes
            // fills the list from those two.
            ChangedFieldIds = changedFieldIds ?? (fieldChanges == null ? null : ContentValueCopies.DeriveIds(fieldChanges));
            OldParentId = oldParentId;
            SubtreeIds = subtreeIds;
            ReferrerIds = referrerIds;
            Origin = origin;
            Version = version;
            Renamed = renamed;
            OldName = oldName;
            TemplateChanged = templateChanged;
            NotificationsSuppressed = notificationsSuppressed;
            // The image check runs last, on the already stored Kind and images, so if it throws,
            // the half-built change is never returned.
            ContentArguments.RequireExternalChangeImages(Kind, PreImage, PostImage);
        }

        public ExternalContentChangeKind Kind { get; }
        public Guid ItemId { get; }
        public ExternalContentDescriptor PreImage { get; }
        public ExternalContentDescriptor PostImage { get; }
        public string LanguageName { get; }
        public IReadOnlyList<Guid> ChangedFieldIds { get; }
        public Guid OldParentId { get; }
        public IReadOnlyList<Guid> SubtreeIds { get; }
        public IReadOnlyList<Guid> ReferrerIds { get; }
        public ContentChangeOrigin Origin { get; }
        public int Version { get; }
        public IReadOnlyList<ExternalContentFieldChange> FieldChanges { get; }
        public bool Renamed { get; }
        public string OldName { get; }
        public bool TemplateChanged { get; }
        public bool NotificationsSuppressed { get; }
    }

    /// <summary>
    /// Coordinate-preserving recycled predecessor. Shared values plus every
    /// known language, current version and history are one closed backup unit:
    /// a store that cannot capture all of it refuses the request.
    /// </summary>
    public sealed class ContentConditionalDeleteRequest
    {
        /// <summary>
        /// The coordinate is checked first, so a null coordinate throws ArgumentNullException even
        /// when the revision is also missing.
        /// </summary>
        public ContentConditionalDeleteRequest(
            ContentEditCoordinate coordinate,
            string expectedRevision,
            ContentDeleteMode mode,
            bool captureRootBackup)
        {
            Coordinate = coordinate ?? throw new ArgumentNullException(nameof(coordinate));
            // A missing, empty or whitespace-only revision is refused with its own exception type,
            // so every request carries an expected revision.
            if (string.IsNullOrWhiteSpace(expectedRevision))
            {
                throw new ContentRevisionRequiredException();
            }

            // Only Recycle and Hard pass; any other value, including a cast of an undefined
            // number, throws.
            if (mode != ContentDeleteMode.Recycle && mode != ContentDeleteMode.Hard)
            {
                throw new ArgumentOutOfRangeException(nameof(mode));
            }

            ExpectedRevision = expectedRevision;
            Mode = mode;
            CaptureRootBackup = captureRootBackup;
        }

        public ContentEditCoordinate Coordinate { get; }
        public string ExpectedRevision { get; }
        public ContentDeleteMode Mode { get; }
        public bool CaptureRootBackup { get; }
    }

    public sealed class ContentRootBackup
    {
        public ContentRootBackup(
            ContentItemAddress item,
            ContentItemHeader header,
            Guid? parentId,
            Guid branchId,
            IReadOnlyDictionary<Guid, string> sharedFields,
            IReadOnlyList<ContentRootBackupLocale> locales,
            string providerRestoreMetadata = null)
        {
            Item = item ?? throw new ArgumentNullException(nameof(item));
            Header = header ?? throw new ArgumentNullException(nameof(header));
            // An empty item id is refused, and the header must describe the same item as the
            // address it is stored under.
            if (item.ItemId == Guid.Empty || header.Id != item.ItemId)
            {
                throw new ArgumentException("Backup identity must match its explicit store coordinate.", nameof(header));
            }

            ParentId = parentId;
            BranchId = branchId;
            SharedFields = ContentValueCopies.CopyFields(sharedFields);
            if (locales == null)
            {
                throw new ArgumentNullException(nameof(locales));
            }

            // Locales are compared ordinally, so en and EN may sit side by side but the same
            // spelling twice is refused; an empty list passes.
            if (locales.Any(locale => locale == null)
                || locales.Select(locale => locale.Locale).Distinct(StringComparer.Ordinal).Count() != locales.Count)
            {
                throw new ArgumentException("Backup locales must be non-null and ordinally unique.", nameof(locales));
            }

            // ToArray takes a snapshot, so later changes to the caller's list do not reach
            // Locales.
            Locales = Array.AsReadOnly(locales.ToArray());
            ProviderRestoreMetadata = providerRestoreMetadata;
        }

        public ContentItemAddress Item { get; }
        public ContentItemHeader Header { get; }
        public Guid? ParentId { get; }
        public Guid BranchId { get; }
        public IReadOnlyDictionary<Guid, string> SharedFields { get; }
        public IReadOnlyList<ContentRootBackupLocale> Locales { get; }
        public string ProviderRestoreMetadata { get; }
    }

    public sealed class ContentRootBackupLocale
    {
        public ContentRootBackupLocale(
            string locale,
            IReadOnlyDictionary<Guid, string> unversionedFields,
            IReadOnlyList<ContentRootBackupVersion> versions)
        {
            // A locale must be explicit; null, empty and whitespace names throw.
            if (string.IsNullOrWhiteSpace(locale))
            {
                throw new ArgumentException("An explicit locale is required.", nameof(locale));
            }

            Locale = locale;
            UnversionedFields = ContentValueCopies.CopyFields(unversionedFields);
            if (versions == null)
            {
                throw new ArgumentNullException(nameof(versions));
            }

            // Version numbers must be distinct; an empty list is allowed.
            if (versions.Any(version => version == null)
                || versions.Select(version => version.Version).Distinct().Count() != versions.Count)
            {
                throw new ArgumentException("Backup versions must be non-null and unique.", nameof(versions));
            }

            // Version 0 stands for current and may only appear alone: {0} and {1, 2} pass, {0, 1}
            // throws.
            if (versions.Any(version => version.Version == 0) && versions.Count != 1)
            {
                throw new ArgumentException("Current cannot be mixed with numbered history.", nameof(versions));
            }

            Versions = Array.AsReadOnly(versions.ToArray());
        }

        public string Locale { get; }
        public IReadOnlyDictionary<Guid, string> UnversionedFields { get; }
        public IReadOnlyList<ContentRootBackupVersion> Versions { get; }
    }

    public sealed class ContentRootBackupVersion
    {
        public ContentRootBackupVersion(int version, IReadOnlyDictionary<Guid, string> fields)
        {
            // Negative numbers throw; 0 is allowed and is what the locale check treats as current.
            if (version < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(version));
            }

            Version = version;
            Fields = ContentValueCopies.CopyFields(fields);
        }

        public int Version { get; }
        public IReadOnlyDictionary<Guid, string> Fields { get; }
    }

    public sealed class ContentConditionalDeleteReceipt
    {
        public ContentConditionalDeleteReceipt(
            ContentConditionalDeleteRequest request,
            ContentConditionalWriteReceipt writeReceipt,
            ContentRootBackup rootBackup)
        {
            // The request is needed only for the checks below and is not kept on the receipt.
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            WriteReceipt = writeReceipt ?? throw new ArgumentNullException(nameof(writeReceipt));
            // A receipt for a write that did not delete, or that deleted another coordinate, is
            // refused.
            if (!writeReceipt.Deleted || !request.Coordinate.Equals(writeReceipt.Coordinate))
            {
                throw new ArgumentException("The receipt must acknowledge deletion of the requested coordinate.", nameof(writeReceipt));
            }

            // A backup is required when the request asked for one, but may also be supplied when
            // it did not.
            if (request.CaptureRootBackup && rootBackup == null)
            {
                throw new ArgumentException("Requested root capture cannot be omitted from a successful receipt.", nameof(rootBackup));
            }

            // The backup's item address must equal the requested coordinate's item, which ties it
            // to the same root and store.
            if (rootBackup != null && !rootBackup.Item.Equals(request.Coordinate.Item))
            {
                throw new ArgumentException("The backup belongs to another root or store.", nameof(rootBackup));
            }

            RootBackup = rootBackup;
        }

        public ContentConditionalWriteReceipt WriteReceipt { get; }
        public ContentRootBackup RootBackup { get; }
    }
}
