/*
 * Defines the provider-neutral data shapes that content reads, queries, publishing and writes pass
 * between callers and providers, plus the exceptions those writes raise. Many types are immutable
 * and check their inputs in the constructor, so an instance already keeps its rules: required
 * strings are non-null, optional strings are null rather than blank, and sizes and counts that are
 * checked are not negative. A few descriptors carry members marked to be skipped by both JSON
 * serializers, so those values live in memory but are absent from serialized output. Write-side
 * requests and the revision guard refuse to go ahead without an exact parent version, a required
 * revision or unique field identities.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixrovik.Content.Contracts;
using Ixrovik.Providers;
using Ixrovik.Utils;

namespace Ixrovik.Content {
    /// <summary>Optional read options.</summary>
    public sealed class ContentReadOptions {
        bool preserveLanguageName;
        public bool PreserveLanguageName {
            get {
                return preserveLanguageName;
            }
            set {
                preserveLanguageName = value;
            }
        }
        public ContentReadOptions() { }
    }
    /// <summary>
    /// Both switches start on, so a new instance permits standard and default values until a caller
    /// turns one off.
    /// </summary>
    public sealed class ContentFieldReadOptions {
        public bool AllowStandardValue { get; set; } = true;
        public bool AllowDefaultValue { get; set; } = true;
        public ContentFieldReadOptions() { }
    }

    public sealed class ContentItemDescriptor {
        System.Guid lineageId;
        /// <summary>
        /// The shortest overload forwards with isMediaItem false, and the next overload adds null
        /// statistics, so every constructor ends in the full one.
        /// </summary>
        public ContentItemDescriptor(System.Guid id, string name, string displayName, string path, string storeId, string languageName, int version, System.Guid templateId, string templateName, System.Guid parentId, bool hasChildren) : this(id, name, displayName, path, storeId, languageName, version, templateId, templateName, parentId, hasChildren, false) { }
        public ContentItemDescriptor(System.Guid id, string name, string displayName, string path, string storeId, string languageName, int version, System.Guid templateId, string templateName, System.Guid parentId, bool hasChildren, bool isMediaItem) : this(id, name, displayName, path, storeId, languageName, version, templateId, templateName, parentId, hasChildren, isMediaItem, null) { }

        public ContentItemDescriptor(System.Guid id, string name, string displayName, string path, string storeId, string languageName, int version, System.Guid templateId, string templateName, System.Guid parentId, bool hasChildren, bool isMediaItem, ContentItemStatistics? statistics) {
            Id = id;
            Name = name;
            DisplayName = displayName;
            Path = path;
            // Only StoreId goes through the required-argument helper; the other strings are stored
            // exactly as given, null included.
            StoreId = Ixrovik.Utils.ContentArguments.Required(storeId, nameof(storeId));
            LanguageName = languageName;
            Version = version;
            TemplateId = templateId;
            TemplateName = templateName;
            ParentId = parentId;
            HasChildren = hasChildren;
            IsMediaItem = isMediaItem;
            Statistics = statistics;
        }

        public System.Guid Id { get; }
        public string Name { get; }
        public string DisplayName { get; }
        public string Path { get; }
        public string StoreId { get; }
        public string LanguageName { get; }
        public int Version { get; }
        /// <summary>
        /// BranchId, IsEmbeddedItem, TypeKey and NativeId are the only settable members. Each of
        /// them, like IsMediaItem and Statistics, carries JsonIgnore for both Newtonsoft.Json and
        /// System.Text.Json, so serialized output omits them.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public System.Guid BranchId {
            get {
                return lineageId;
            }
            set {
                lineageId = value;
            }
        }

        [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public bool IsEmbeddedItem { get; set; }
        public System.Guid TemplateId { get; }
        [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public string TypeKey { get; set; }
        public string TemplateName { get; }
        [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public string NativeId { get; set; }
        public System.Guid ParentId { get; }
        public bool HasChildren { get; }
        [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public bool IsMediaItem { get; }
        [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public ContentItemStatistics? Statistics { get; }
    }

    public sealed class ContentItemStatistics {
        public ContentItemStatistics(System.DateTime created, System.DateTime updated, string updatedBy) {
            Created = created;
            Updated = updated;
            // A null UpdatedBy becomes an empty string, so readers need not test for null. Created
            // and Updated are taken as given, with no check of their order or DateTimeKind.
            UpdatedBy = updatedBy ?? string.Empty;
        }

        public System.DateTime Created { get; }
        public System.DateTime Updated { get; }
        public string UpdatedBy { get; }
    }

    /// <summary>A provider-neutral field descriptor.</summary>
    public sealed class ContentFieldDescriptor {
        System.Guid id;
        /// <summary>
        /// Starts at 0, not null. A descriptor whose order was never set reports position 0 unless
        /// a caller sets null explicitly.
        /// </summary>
        System.Nullable<int> itemFieldOrder = 0;
        bool shared;
        public ContentFieldDescriptor(System.Guid id, string name, string typeKey, string value, string displayName = null, string source = null, ContentFieldKind kind = ContentFieldKind.Unknown, string nativeType = null) {
            this.id = id;
            Name = name;
            TypeKey = typeKey;
            Kind = kind;
            // NativeType falls back to the type key when none is given, so it is null only when
            // typeKey is null too.
            NativeType = nativeType ?? typeKey;
            Value = value;
            // This uses IsNullOrEmpty, not a whitespace test. A display name of " " is kept, while
            // null or "" falls back to Name.
            DisplayName = string.IsNullOrEmpty(displayName) ? name : displayName;
            Source = source;
        }

        public System.Guid Id {
            get {
                return id;
            }
        }

        [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public System.Nullable<int> ItemFieldOrder {
            get {
                return itemFieldOrder;
            }
            set {
                itemFieldOrder = value;
            }
        }

        public string Name { get; }

        public string DisplayName { get; }

        public string TypeKey { get; }

        public ContentFieldKind Kind { get; }

        public string NativeType { get; }

        public string Value { get; }

        public string? Source { get; }

        [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public bool Shared {
            get {
                return shared;
            }
            set {
                shared = value;
            }
        }
    }

    /// <summary>A pairing of field identity and new value.</summary>
    public sealed class ContentFieldChange {
        /// <summary>
        /// Neither part is checked: an empty field id or a null value is stored as given.
        /// </summary>
        public ContentFieldChange(System.Guid fieldId, string value) {
            FieldId = fieldId;
            Value = value;
        }

        public System.Guid FieldId { get; }

        public string Value { get; }
    }

    /// <summary>
    /// Value identity for an item within a store. Two addresses are equal when their store ids
    /// match ordinally, case included, and their item ids match.
    /// </summary>
    public sealed class ContentItemAddress : System.IEquatable<ContentItemAddress> {
        public ContentItemAddress(string storeId, System.Guid itemId) {
            StoreId = Ixrovik.Utils.ContentArguments.Required(storeId, nameof(storeId));
            ItemId = itemId;
        }

        public string StoreId { get; }
        public System.Guid ItemId { get; }

        public bool Equals(ContentItemAddress other) {
            return other != null && string.Equals(StoreId, other.StoreId, System.StringComparison.Ordinal) && ItemId == other.ItemId;
        }
        public override bool Equals(object obj) {
            // No == operator is declared, so other != null is a reference test and does not call
            // back into Equals.
            var other = obj as ContentItemAddress;
            return other != null && Equals(other);
        }
        public override int GetHashCode() {
            // Multiplication binds before XOR, so this computes (storeHash * 397) ^ itemHash.
            // Equals also compares StoreId ordinally, so equal addresses always produce the same
            // hash.
            return System.StringComparer.Ordinal.GetHashCode(StoreId) * 397 ^ ItemId.GetHashCode();
        }
    }

    /// <summary>Editor-visible built-in properties.</summary>
    public sealed class ContentItemFacts {
        public System.Nullable<System.DateTimeOffset> CreatedUtc { get; set; }
        public string? CreatedBy { get; set; }
        public System.Nullable<System.DateTimeOffset> UpdatedUtc { get; set; }
        public string? UpdatedBy { get; set; }
        public string? Revision { get; set; }
        public System.Nullable<int> SortOrder { get; set; }
        public string? DisplayName { get; set; }
        public string? Icon { get; set; }
        public string? Thumbnail { get; set; }
        public bool Hidden { get; set; }
        public bool ReadOnly { get; set; }
        public ContentItemLock? Lock { get; set; }
        public System.Nullable<System.Guid> WorkflowStateId { get; set; }
        public bool HasLayout { get; set; }
    }

    public sealed class ContentItemLock {
        public ContentItemLock(string owner, System.Nullable<System.DateTimeOffset> acquiredUtc = null) {
            // The owner goes through the required-argument helper. The acquisition time is
            // optional and defaults to null.
            Owner = Ixrovik.Utils.ContentArguments.Required(owner, nameof(owner));
            AcquiredUtc = acquiredUtc;
        }

        public string Owner { get; }
        public System.Nullable<System.DateTimeOffset> AcquiredUtc { get; }
    }

    /// <summary>Identities of the system fields presented as built-in facts.</summary>
    public static class IxrovikSystemFieldIds {
        /// <summary>
        /// Each id is parsed once, when the class is first used. The twelve ids match by name the
        /// ContentItemFacts properties other than WorkflowStateId and HasLayout.
        /// </summary>
        public static readonly System.Guid CreatedUtc = new System.Guid("{D5925A74-2A79-436d-A2F7-741C47CB37C3}");
        public static readonly System.Guid CreatedBy = new System.Guid("{98A2424D-7CFB-45be-AF62-B34C7E295331}");
        public static readonly System.Guid UpdatedUtc = new System.Guid("{02BEA6F2-EEA1-46aa-BC40-A0114FCB9A9F}");
        public static readonly System.Guid UpdatedBy = new System.Guid("{963F78F7-6031-4479-A633-E844697E8CC8}");
        public static readonly System.Guid Revision = new System.Guid("{062A937F-40A6-44AB-B95E-E22E1C7D17B0}");
        public static readonly System.Guid SortOrder = new System.Guid("{C0BBA822-E5F3-4695-877A-83AA1169BC1B}");
        public static readonly System.Guid DisplayName = new System.Guid("{1B1838A3-FDFB-4fc3-B692-2D3A6E85C026}");
        public static readonly System.Guid Icon = new System.Guid("{A4E89D0D-C081-4F30-9E53-D72C1CFB938B}");
        public static readonly System.Guid Thumbnail = new System.Guid("{26EB9D09-89D0-4da8-A7BA-8FA3A074F51D}");
        public static readonly System.Guid Hidden = new System.Guid("{8293AE44-ED75-492e-8458-69465454423F}");
        public static readonly System.Guid ReadOnly = new System.Guid("{C9103E24-09DD-470a-BEA4-C3911D7FE5EF}");
        public static readonly System.Guid Lock = new System.Guid("{C7B18CD8-E731-4643-80F7-27A8D05EBB03}");
    }

    /// <summary>
    /// The wrapper lets a patch tell an omitted fact apart from one being set. An omitted fact has
    /// a null property. A fact set to a null value has a wrapper whose Value is null.
    /// </summary>
    public sealed class ContentFactChange<T> {
        public ContentFactChange(T value) { Value = value; }
        public T Value { get; }
    }

    /// <summary>A sparse update. Omitted fields are left as they are.</summary>
    public sealed class ContentFactsPatch {
        /// <summary>
        /// Only these six facts can be patched; the created, updated, revision, lock and workflow
        /// facts have no slot here. Hidden and ReadOnly wrap bool?, so a patch can carry null for
        /// them even though ContentItemFacts holds plain bools.
        /// </summary>
        public ContentFactChange<System.Nullable<int>>? SortOrder { get; set; }
        public ContentFactChange<string>? DisplayName { get; set; }
        public ContentFactChange<string>? Icon { get; set; }
        public ContentFactChange<string>? Thumbnail { get; set; }
        public ContentFactChange<System.Nullable<bool>>? Hidden { get; set; }
        public ContentFactChange<System.Nullable<bool>>? ReadOnly { get; set; }
    }

    public sealed class ContentLanguageInfo {
        public ContentLanguageInfo(string languageCode, string countryCode, string name, string icon, bool canWrite) {
            // Only the language code is required; the other strings default to empty rather than
            // null.
            LanguageCode = languageCode ?? throw new System.ArgumentNullException(nameof(languageCode));
            CountryCode = countryCode ?? string.Empty;
            Name = name ?? string.Empty;
            Icon = icon ?? string.Empty;
            CanWrite = canWrite;
        }

        public string LanguageCode { get; }

        public string CountryCode { get; }

        public string Name { get; }

        public string Icon { get; }

        public bool CanWrite { get; }
    }

    public sealed class ContentLanguageVersionCount {
        public ContentLanguageVersionCount(ContentLanguageInfo language, int versionCount) {
            Language = language ?? throw new System.ArgumentNullException(nameof(language));
            // versionCount is stored without a range check.
            VersionCount = versionCount;
        }

        public ContentLanguageInfo Language { get; }

        public int VersionCount { get; }
    }

    /// <summary>A provider-neutral fact about a content link.</summary>
    public sealed class ContentLink {
        public ContentLink(string sourceDatabaseName, System.Guid sourceItemId, string sourceLanguageName, int sourceVersion, System.Guid sourceFieldId, string targetDatabaseName, System.Guid targetItemId, string targetPath) {
            // Database names default to empty, but the language name and target path may stay
            // null.
            SourceDatabaseName = sourceDatabaseName ?? "";
            SourceItemId = sourceItemId;
            SourceLanguageName = sourceLanguageName;
            SourceVersion = sourceVersion;
            SourceFieldId = sourceFieldId;
            TargetDatabaseName = targetDatabaseName ?? "";
            TargetItemId = targetItemId;
            TargetPath = targetPath;
        }

        public string SourceDatabaseName { get; }

        public System.Guid SourceItemId { get; }

        public string SourceLanguageName { get; }

        public int SourceVersion { get; }

        public System.Guid SourceFieldId { get; }

        public string TargetDatabaseName { get; }

        public System.Guid TargetItemId { get; }

        public string TargetPath { get; }

        public string SourceKey {
            get {
                // Example: database "web", item 11111111-2222-3333-4444-555555555555 and language
                // "en" give "web:11111111-2222-3333-4444-555555555555:en", because format "D"
                // writes the hyphenated id without braces. Version and field are left out, so
                // every version and field of one item in one language share a key. A null language
                // leaves the key ending in a colon.
                return SourceDatabaseName + ":" + SourceItemId.ToString("D") + ":" + SourceLanguageName;
            }
        }
    }

    public sealed class ContentQueryTypesResult {
        public ContentQueryTypesResult(System.Collections.Generic.IReadOnlyList<ContentQueryType> types, bool truncated) {
            Types = types ?? throw new System.ArgumentNullException(nameof(types));
            Truncated = truncated;
        }

        public System.Collections.Generic.IReadOnlyList<ContentQueryType> Types { get; }

        public bool Truncated { get; }
    }

    /// <summary>One content type: a choice the editor works with. <see cref="Id"/> is what a filter names; <see cref="Name"/> is what the row carries instead of its raw type identity.</summary>
    public sealed class ContentQueryType {
        /// <summary>
        /// Id and Name are required; Roles may be null.
        /// </summary>
        public ContentQueryType(string id, string name, System.Collections.Generic.IReadOnlyList<Ixrovik.Content.Contracts.ContentWellKnownType> roles = null) {
            Id = id ?? throw new System.ArgumentNullException(nameof(id));
            Name = name ?? throw new System.ArgumentNullException(nameof(name));
            Roles = roles;
        }

        public string Id { get; }

        public string Name { get; }

        public System.Collections.Generic.IReadOnlyList<Ixrovik.Content.Contracts.ContentWellKnownType> Roles { get; }
    }

    public sealed class ContentQueryRequest {
        public ContentQueryRequest() { }

        public System.Nullable<System.Guid> ScopeId { get; set; }

        public string ContentTypeId { get; set; }

        public string Text { get; set; }

        /// <summary>
        /// SortBy starts as "name" and Take as 0. Nothing here checks Skip, Take or the sort key,
        /// so their limits rest with whoever runs the query.
        /// </summary>
        public string SortBy { get; set; } = "name";

        public bool SortDescending { get; set; }

        public int Skip { get; set; }

        public int Take { get; set; }

        public string Continuation { get; set; }
    }

    public sealed class ContentQueryRow {
        public ContentQueryRow(System.Guid id, string name, string path, string contentTypeId, string contentTypeName, System.Nullable<System.DateTimeOffset> updatedUtc, ContentQueryFile? file = null, string? placeNote = null, ContentPublishState publication = ContentPublishState.Unknown) {
            // Enum.IsDefined rejects integers cast to ContentPublishState that name no member, so
            // Publication always holds a declared value.
            if (!System.Enum.IsDefined(typeof(ContentPublishState), publication)) throw new System.ArgumentOutOfRangeException(nameof(publication));
            Publication = publication;
            // Optional strings must be null or contain non-whitespace: "" or "  " throws instead
            // of standing for absent. The same rule covers placeNote.
            if (path != null && path.Trim().Length == 0) throw new System.ArgumentException("A listed row either has a path or has none; use null for none.", nameof(path));
            if (placeNote != null && placeNote.Trim().Length == 0) throw new System.ArgumentException("A row's place note is words or nothing; use null for none.", nameof(placeNote));
            PlaceNote = placeNote; Id = id; Name = name ?? throw new System.ArgumentNullException(nameof(name));
            Path = path;
            // Both the type id and its display name are required, so a row never lacks either.
            ContentTypeId = contentTypeId ?? throw new System.ArgumentNullException(nameof(contentTypeId)); ContentTypeName = contentTypeName ?? throw new System.ArgumentNullException(nameof(contentTypeName));
            UpdatedUtc = updatedUtc; File = file;
        }

        public System.Guid Id { get; }

        public string Name { get; }

        public string Path { get; }

        public string ContentTypeId { get; }

        public string ContentTypeName { get; }

        public System.Nullable<System.DateTimeOffset> UpdatedUtc { get; }

        public ContentQueryFile File { get; }

        public string PlaceNote { get; }

        public ContentPublishState Publication { get; }
    }

    public sealed class ContentQueryFile {
        public ContentQueryFile(string mimeType, string fileName = null, System.Nullable<long> size = null, System.Nullable<int> width = null, System.Nullable<int> height = null) {
            if (string.IsNullOrWhiteSpace(mimeType)) throw new System.ArgumentException("A listed file is served as some MIME type; use application/octet-stream for none.", nameof(mimeType));
            if (fileName != null && fileName.Trim().Length == 0) throw new System.ArgumentException("A listed file either has a file name or has none; use null for none.", nameof(fileName));
            // A comparison on a nullable number is false when the value is null, so a null size,
            // width or height passes and only a present negative throws. Example: width -1 with
            // height null names width; width 2 with height -3 names height.
            if (size < 0L) throw new System.ArgumentOutOfRangeException(nameof(size));
            if (width < 0 || height < 0) throw new System.ArgumentOutOfRangeException(width < 0 ? nameof(width) : nameof(height));
            MimeType = mimeType;
            FileName = fileName;
            Size = size;
            Width = width;
            Height = height;
        }

        public string MimeType { get; }

        public string FileName { get; }

        public System.Nullable<long> Size { get; }

        public System.Nullable<int> Width { get; }

        public System.Nullable<int> Height { get; }
    }

    public sealed class ContentQueryResult {
        public ContentQueryResult(System.Nullable<int> total, System.Collections.Generic.IReadOnlyList<ContentQueryRow> rows, bool truncated, string continuation) {
            // A null total means unknown and passes the lifted comparison; 0 is a valid known
            // count.
            if (total < 0) throw new System.ArgumentOutOfRangeException(nameof(total));
            if (continuation != null && continuation.Trim().Length == 0) throw new System.ArgumentException("A page either continues or it does not; use null for the last page.", nameof(continuation));
            Total = total;
            Rows = rows ?? throw new System.ArgumentNullException(nameof(rows));
            // Truncated is stored independently of Continuation; nothing here ties a non-null
            // continuation to a true flag.
            Truncated = truncated;
            Continuation = continuation;
        }

        /// <summary>How many items matched, or <c>null</c> when the count is unknown.</summary>
        public System.Nullable<int> Total { get; }

        public System.Collections.Generic.IReadOnlyList<ContentQueryRow> Rows { get; }

        public bool Truncated { get; }

        /// <summary>The page token to pass back for the rest of the rows, or <c>null</c> when this page is the last.</summary>
        public string Continuation { get; }
    }

    public sealed class ContentItemHeader {
        public ContentItemHeader(System.Guid id, string name, System.Guid templateId) {
            Id = id;
            Name = name ?? throw new System.ArgumentNullException(nameof(name));
            TemplateId = templateId;
        }

        public System.Guid Id { get; }
        public string Name { get; }
        public System.Guid TemplateId { get; }
    }

    /// <summary>Version-specific item data exposed independently of Sitecore DataProviders.</summary>
    public sealed class ContentItemData {
        public ContentItemData(ContentItemHeader header, string languageName, int version, System.Collections.Generic.IReadOnlyDictionary<System.Guid, string> fields) {
            Header = header ?? throw new System.ArgumentNullException(nameof(header));
            LanguageName = languageName ?? throw new System.ArgumentNullException(nameof(languageName));
            // Zero is allowed as the Current marker for an unversioned store, so only negatives
            // throw. The version is not checked against any store here.
            if (version < 0) throw new System.ArgumentOutOfRangeException(nameof(version), version, "ContentItemData requires a positive version or Current (0) for an unversioned store.");
            Version = version;
            Fields = fields ?? throw new System.ArgumentNullException(nameof(fields));
        }

        public ContentItemHeader Header { get; }

        public string LanguageName { get; }

        public int Version { get; }

        public System.Collections.Generic.IReadOnlyDictionary<System.Guid, string> Fields { get; }

        /// <summary>
        /// The only settable member: FieldDefinition is assigned after construction and may stay
        /// null.
        /// </summary>
        public ContentTypeField FieldDefinition { get; set; }
    }

    public sealed class ContentPublishStatus {
        /// <summary>
        /// Only State is fixed at construction. The other details are optional setters and stay
        /// null unless a caller fills them.
        /// </summary>
        public ContentPublishStatus(ContentPublishState state) { State = state; }

        public ContentPublishState State { get; }

        public System.Nullable<int> PublishedProjectedVersion { get; set; }

        public System.Nullable<long> RemoteRevision { get; set; }

        public System.Nullable<System.DateTimeOffset> PublishedAtUtc { get; set; }

        public string Detail { get; set; }
    }

    /// <summary>Names the one item a mutation took responsibility for, and what is now certain about its publication.</summary>
    public sealed class PublishReceipt {
        public PublishReceipt(System.Guid itemId, ContentPublishState resultingState) { ItemId = itemId; ResultingState = resultingState; }

        public System.Guid ItemId { get; }

        public ContentPublishState ResultingState { get; }

        public System.Nullable<System.DateTimeOffset> PublishedAtUtc { get; set; }

        /// <summary>
        /// Both lists start as empty arrays, so a receipt with no extras reports none rather than
        /// null. A setter can still assign null.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<System.Guid> AlsoPublishedItemIds { get; set; } = System.Array.Empty<System.Guid>();

        public string? Detail { get; set; }

        public RevisionToken? RevisionBefore { get; set; }

        public RevisionToken? RevisionAfter { get; set; }

        public System.Collections.Generic.IReadOnlyList<PublishReceipt> AlsoPublished { get; set; } = System.Array.Empty<PublishReceipt>();
    }

    public sealed class ContentReference {
        /// <summary>
        /// Either part may be set, or both, or neither; nothing here makes ItemId and Raw agree.
        /// </summary>
        public System.Nullable<System.Guid> ItemId { get; set; }
        public string? Raw { get; set; }
    }

    public sealed class ContentRevisionRequiredException : ContentWriteException {
        /// <summary>
        /// Raised in this file when a parent expected revision is blank, and by the revision guard
        /// for a blank expectation.
        /// </summary>
        public ContentRevisionRequiredException() : base("An expected revision from the editable read is required.") { }
        /// <summary>
        /// Code is declared with new, not override, so the member is chosen by the reference's
        /// static type. Only a reference typed as this exception reaches this value.
        /// </summary>
        public new string Code { get { return "revision-required"; } }
    }

    public sealed class ContentRevisionConflictException : ContentWriteException {
        private const string ChangedMessage = "The content changed after it was read. Reload before editing again.";
        // The token exists but does not belong to the item being edited: someone quoted one item's revision against another. Nothing was written. Its own message is not the generic "the content changed", which would send the caller to reload the wrong item.
        private const string NotIssuedMessage = "The expected revision quoted is not one issued for this item (it names another item or is malformed): it was not copied exactly from the read, and the item may not have changed. Copy it again from the latest read.";
        // The item was deleted and a new one made under the same id, so the token names an item that no longer exists. Reloading the current item would hide that the answer for the old one is gone.
        private const string ReplacedMessage = "The item was deleted and made again under the same id after it was read: the revision quoted belongs to the item that was deleted, so nothing was written. Read the item again before editing it; it is another item now.";
        /// <summary>
        /// An explanation, where given, is the message and marks the conflict explained; otherwise the
        /// kind picks the message.
        /// </summary>
        public ContentRevisionConflictException(string? currentRevision = null, ContentRevisionConflictKind kind = default, string? explanation = null)
            : base(explanation ?? (kind == ContentRevisionConflictKind.NotIssuedForItem ? NotIssuedMessage : kind == ContentRevisionConflictKind.Replaced ? ReplacedMessage : ChangedMessage)) {
            // With no explanation, NotIssuedForItem and Replaced get their own texts and every
            // other kind gets the changed text. Example: kind Replaced with explanation null
            // yields ReplacedMessage.
            CurrentRevision = currentRevision;
            Kind = kind;
            // The test is against null, so even an empty explanation counts as explained and
            // becomes the message.
            IsExplained = explanation != null;
        }
        /// <summary>
        /// Hidden with new like the other Code members, so it is read only through this type.
        /// </summary>
        public new string Code { get { return "revision-conflict"; } }
        public bool IsExplained { get; }
        public string? CurrentRevision { get; }
        public ContentRevisionConflictKind Kind { get; }
    }

    public sealed class ContentWriteUnavailableException : ContentWriteException {
        /// <summary>
        /// The inner exception is optional and defaults to null.
        /// </summary>
        public ContentWriteUnavailableException(string message, System.Exception innerException = null) : base(message, innerException) { }
        public new string Code { get { return "write-unavailable"; } }
    }

    public sealed class ContentDeletePartialFailureException : ContentWriteException {
        /// <summary>
        /// The item must be non-null, and the revision goes through the required-argument helper.
        /// The fixed message tells callers that unpublishing took effect before deletion failed.
        /// </summary>
        public ContentDeletePartialFailureException(ContentItemAddress item, string unpublishedRevision, System.Exception innerException) : base("The entry was unpublished, but deletion failed. Refresh to inspect its current state.", innerException) {
            Item = item ?? throw new System.ArgumentNullException(nameof(item));
            UnpublishedRevision = Ixrovik.Utils.ContentArguments.Required(unpublishedRevision, nameof(unpublishedRevision));
        }
        public new string Code { get { return "delete-partial-failure"; } }
        public ContentItemAddress Item { get; }
        public string UnpublishedRevision { get; }
    }

    /// <summary>Central fail-closed boundary for revision-bearing mutations.</summary>
    public static class ContentRevisionTransition {
        /// <summary>
        /// Three outcomes. Null means no expectation, and the caller's write continues
        /// unconditionally. A blank string counts as a missing revision. Any real token, such as
        /// "r7", is refused as unavailable, so no expected revision is ever accepted here.
        /// </summary>
        public static void RefuseUnsupportedExpectation(string? expectedRevision) {
            if (expectedRevision == null) return;
            if (string.IsNullOrWhiteSpace(expectedRevision)) throw new ContentRevisionRequiredException();
            throw new ContentWriteUnavailableException("Conditional content writes are not enabled for this facade yet.");
        }
    }

    /// <summary>Restore input: the supported source instance and the transferable pre-update snapshot.</summary>
    public sealed class ContentRootRestoreRequest {
        public ContentRootRestoreRequest(ContentEditCoordinate coordinate, ContentRootBackup backup) {
            Coordinate = coordinate ?? throw new System.ArgumentNullException(nameof(coordinate));
            Backup = backup ?? throw new System.ArgumentNullException(nameof(backup));
            // The coordinate's item and the backup's item are compared with Item.Equals, so a
            // snapshot of a different item is refused before any restore begins.
            if (!coordinate.Item.Equals(backup.Item)) throw new System.ArgumentException("The backup must belong to the exact original root and store.", nameof(backup));
        }
        public ContentEditCoordinate Coordinate { get; }
        public ContentRootBackup Backup { get; }
    }

    public sealed class ContentRestoreIncompleteException : ContentWriteException {
        public ContentRestoreIncompleteException(ContentEditCoordinate coordinate, string stage, string? lastAcknowledgedRevision, bool outcomeUnknown, System.Exception innerException) : base("Restoration is incomplete or its outcome is uncertain. Refresh and review the item before any further action.", innerException) {
            Coordinate = coordinate ?? throw new System.ArgumentNullException(nameof(coordinate));
            // The stage goes through the required-argument helper; the acknowledged revision may
            // be null.
            Stage = Ixrovik.Utils.ContentArguments.Required(stage, nameof(stage));
            LastAcknowledgedRevision = lastAcknowledgedRevision;
            // OutcomeUnknown separates the two cases the fixed message names: true when the result
            // is uncertain, false when restoration is known to be incomplete.
            OutcomeUnknown = outcomeUnknown;
        }
        public new string Code { get { return "restore-incomplete"; } }
        public ContentEditCoordinate Coordinate { get; }
        public string Stage { get; }
        public string? LastAcknowledgedRevision { get; }
        public bool OutcomeUnknown { get; }
    }

    public sealed class ContentStore {
        public ContentStore(string id, string name, string providerName, bool canWrite, bool isDefaultEditable = false) {
            // All three strings go through the required-argument helper.
            Id = Ixrovik.Utils.ContentArguments.Required(id, nameof(id));
            Name = Ixrovik.Utils.ContentArguments.Required(name, nameof(name));
            ProviderName = Ixrovik.Utils.ContentArguments.Required(providerName, nameof(providerName));
            // A default-editable store must allow writes. isDefaultEditable true with canWrite
            // false throws, while a writable store need not be the default.
            if (isDefaultEditable && !canWrite) throw new System.ArgumentException("A default editable store must permit writes.", nameof(isDefaultEditable));
            CanWrite = canWrite;
            IsDefaultEditable = isDefaultEditable;
        }
        public string Id { get; }
        public string Name { get; }
        public string ProviderName { get; }
        public bool CanWrite { get; }
        public bool IsDefaultEditable { get; }
    }

    public sealed class ContentTemplateRootCreateMetadataRequest {
        public ContentTemplateRootCreateMetadataRequest(ContentEditCoordinate parent, System.Guid templateId, System.Guid itemId, string name, bool unversionedStore = false) {
            Parent = parent ?? throw new System.ArgumentNullException(nameof(parent));
            // The parent must name an exact version under the rule ContentStoreVersioning applies
            // for this kind of store. The same flag is kept as UnversionedStore.
            if (!ContentStoreVersioning.IsExactVersion(parent, unversionedStore)) throw new System.ArgumentException(ContentStoreVersioning.ExactVersionRule(unversionedStore, nameof(parent)), nameof(parent));
            if (templateId == System.Guid.Empty) throw new System.ArgumentException("A template identity is required.", nameof(templateId));
            if (itemId == System.Guid.Empty) throw new System.ArgumentException("A prospective item identity is required.", nameof(itemId));
            // Only item ids are compared, so a prospective id equal to the parent's is refused
            // whatever the stores.
            if (itemId == parent.Item.ItemId) throw new System.ArgumentException("The prospective item must differ from its parent.", nameof(itemId));
            // The name must be non-blank, already trimmed and free of NUL. "Home" passes; " Home"
            // and "Home " fail. The name is stored without normalisation.
            if (string.IsNullOrWhiteSpace(name) || !string.Equals(name, name.Trim(), System.StringComparison.Ordinal) || name.IndexOf('\0') >= 0) throw new System.ArgumentException("An exact prospective item name is required.", nameof(name));
            TemplateId = templateId;
            ItemId = itemId;
            Name = name;
            UnversionedStore = unversionedStore;
        }
        public ContentEditCoordinate Parent { get; }
        public System.Guid TemplateId { get; }
        public System.Guid ItemId { get; }
        public string Name { get; }
        public bool UnversionedStore { get; }
    }

    public sealed class ContentTemplateRootCreateField {
        public ContentTemplateRootCreateField(System.Guid fieldId, string name, string typeKey) {
            if (fieldId == System.Guid.Empty) throw new System.ArgumentException("A field identity is required.", nameof(fieldId));
            if (string.IsNullOrWhiteSpace(name) || !string.Equals(name, name.Trim(), System.StringComparison.Ordinal) || name.IndexOf('\0') >= 0) throw new System.ArgumentException("An exact field name is required.", nameof(name));
            // Unlike the name, an empty type key is allowed; only null or an embedded NUL is
            // refused.
            if (typeKey == null || typeKey.IndexOf('\0') >= 0) throw new System.ArgumentException("A field type key is required.", nameof(typeKey));
            FieldId = fieldId;
            Name = name;
            TypeKey = typeKey;
        }
        public System.Guid FieldId { get; }
        public string Name { get; }
        public string TypeKey { get; }
    }

    /// <summary>Adapter-independent metadata for a template root creation.</summary>
    public sealed class ContentTemplateRootCreateMetadata {
        public ContentTemplateRootCreateMetadata(ContentTemplateRootCreateMetadataRequest request, string parentExpectedRevision, System.Collections.Generic.IReadOnlyList<ContentTemplateRootCreateField> writableFields) {
            Request = request ?? throw new System.ArgumentNullException(nameof(request));
            // A blank parent revision raises the revision-required write exception, not an
            // argument exception, so callers handle it like other missing-revision writes.
            if (string.IsNullOrWhiteSpace(parentExpectedRevision)) throw new ContentRevisionRequiredException();
            if (writableFields == null) throw new System.ArgumentNullException(nameof(writableFields));
            // ToArray takes a snapshot, so later edits to the caller's list do not reach
            // WritableFields. An empty list is allowed.
            var fields = writableFields.ToArray();
            // Null entries are checked first because the duplicate check reads FieldId and would
            // fail on a null entry.
            if (fields.Any(@field => @field == null)) throw new System.ArgumentException("Writable field metadata cannot contain null entries.", nameof(writableFields));
            // Duplicates are judged by FieldId alone. Two fields with one id but different names
            // throw, while different ids may share a name.
            if (fields.Select(@field => @field.FieldId).Distinct().Count() != fields.Length) throw new System.ArgumentException("Writable field identities must be unique.", nameof(writableFields));
            ParentExpectedRevision = parentExpectedRevision;
            // The read-only wrapper holds the private array, so the list cannot be changed through
            // this property.
            WritableFields = new System.Collections.ObjectModel.ReadOnlyCollection<ContentTemplateRootCreateField>(fields);
        }
        public ContentTemplateRootCreateMetadataRequest Request { get; }
        public string ParentExpectedRevision { get; }
        public System.Collections.Generic.IReadOnlyList<ContentTemplateRootCreateField> WritableFields { get; }
    }
}
