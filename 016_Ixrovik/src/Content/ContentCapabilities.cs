using Ixrovik.Utils;

namespace Ixrovik.Content;

/// <summary>
/// The outcome of a completed subtree copy: the created root plus a read-only map from each source
/// item id to the id created for it.
/// </summary>
public sealed class ContentTreeCopyResult
{
    private readonly IReadOnlyDictionary<Guid, Guid> _sourceToCreatedItemIds;

    public ContentTreeCopyResult(
        Guid sourceRootId,
        ContentItemDescriptor root,
        IReadOnlyDictionary<Guid, Guid> sourceToCreatedItemIds)
    {
        if (sourceRootId == Guid.Empty)
            throw new ArgumentException("A source root identity is required.", nameof(sourceRootId));
        Root = root ?? throw new ArgumentNullException(nameof(root));
        if (root.Id == Guid.Empty)
            throw new ArgumentException("A created root identity is required.", nameof(root));
        // The map is copied before validation, so later changes to the caller's dictionary cannot
        // alter this result or break the root check below.
        var copy = ContentValueCopies.CopyAndValidateMap(sourceToCreatedItemIds, false);
        // The map must contain the source root, and it must point at the returned root, so a
        // caller can always find the created root through the map.
        if (!copy.TryGetValue(sourceRootId, out var createdRootId) || createdRootId != root.Id)
            throw new ArgumentException("A tree-copy map must contain a root mapping that matches the returned root.", nameof(sourceToCreatedItemIds));
        SourceRootId = sourceRootId;
        // The copy is wrapped read-only, so consumers cannot add or remove mappings after
        // construction.
        _sourceToCreatedItemIds = new System.Collections.ObjectModel.ReadOnlyDictionary<Guid, Guid>(copy);
    }

    public Guid SourceRootId { get; }
    public ContentItemDescriptor Root { get; }
    public IReadOnlyDictionary<Guid, Guid> SourceToCreatedItemIds => _sourceToCreatedItemIds;
}

/// <summary>
/// Raised when a subtree copy created some items and then failed; the map records what already
/// exists so a caller can clean up or resume instead of retrying blindly.
/// </summary>
public sealed class ContentTreeCopyPartialException : ContentWriteException
{
    private readonly IReadOnlyDictionary<Guid, Guid> _sourceToCreatedItemIds;

    public ContentTreeCopyPartialException(
        Guid sourceRootId,
        ContentItemDescriptor? root,
        IReadOnlyDictionary<Guid, Guid> sourceToCreatedItemIds,
        Exception innerException)
        : base("The subtree copy created one or more items but did not complete. Do not retry automatically.", innerException)
    {
        if (sourceRootId == Guid.Empty)
            throw new ArgumentException("A source root identity is required.", nameof(sourceRootId));
        // Validated with the same rules as a successful result, but an empty or rootless map is
        // accepted because the failure may come before the root is mapped.
        var copy = ContentValueCopies.CopyAndValidateMap(sourceToCreatedItemIds, false);
        // Root is optional here; when it is supplied, it must still agree with the map so the two
        // cannot name different created roots.
        if (root is not null && (!copy.TryGetValue(sourceRootId, out var createdRootId) || createdRootId != root.Id))
            throw new ArgumentException("A partial tree-copy root must agree with the captured identity map.", nameof(sourceToCreatedItemIds));
        SourceRootId = sourceRootId;
        Root = root;
        _sourceToCreatedItemIds = new System.Collections.ObjectModel.ReadOnlyDictionary<Guid, Guid>(copy);
    }

    public Guid SourceRootId { get; }
    public ContentItemDescriptor? Root { get; }
    public IReadOnlyDictionary<Guid, Guid> SourceToCreatedItemIds => _sourceToCreatedItemIds;
}

/// <summary>A selectable content language independent of any storage provider.</summary>
public sealed class ContentLocale
{
    public ContentLocale(
        string code, string displayName, bool isDefault = false,
        string? fallbackCode = null, string? icon = null)
    {
        Code = ContentArguments.Required(code, nameof(code));
        DisplayName = ContentArguments.Required(displayName, nameof(displayName));
        // The comparison ignores case, so "en" falling back to "EN" is also refused. A null
        // fallback never matches a non-null code.
        if (string.Equals(code, fallbackCode, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("A locale cannot fall back to itself.", nameof(fallbackCode));
        IsDefault = isDefault;
        FallbackCode = fallbackCode;
        Icon = icon;
    }
    public string Code { get; }
    public string DisplayName { get; }
    public bool IsDefault { get; }
    public string? FallbackCode { get; }
    public string? Icon { get; }
}

/// <summary>A provider root. Path is authoritative for ancestor resolution; Id is optional provider identity.</summary>
public sealed class ContentRoot
{
    public ContentRoot(
        string storeId, Guid id, string name, string path,
        ContentRootKind kind, ContentBrowseShape browseShape, bool canQuery = false)
    {
        StoreId = ContentArguments.Required(storeId, nameof(storeId));
        Id = id;
        Name = ContentArguments.Required(name, nameof(name));
        Path = path ?? throw new ArgumentNullException(nameof(path));
        // Enum.IsDefined rejects integer casts outside the declared members, such as
        // (ContentRootKind)99, which a plain assignment would accept.
        if (!Enum.IsDefined(kind)) throw new ArgumentOutOfRangeException(nameof(kind));
        if (!Enum.IsDefined(browseShape)) throw new ArgumentOutOfRangeException(nameof(browseShape));
        Kind = kind;
        BrowseShape = browseShape;
        CanQuery = canQuery;
    }
    public string StoreId { get; }
    public Guid Id { get; }
    public string Name { get; }
    public string Path { get; }
    public ContentRootKind Kind { get; }
    public ContentBrowseShape BrowseShape { get; }
    public bool CanQuery { get; }
}

/// <summary>An abstract content type.</summary>
public sealed class ContentTypeDescriptor
{
    /// <summary>The template item identity on the live Sitecore adapter.</summary>
    public Guid Id { get; set; }
    public Guid RootId { get; set; }
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? Icon { get; set; }
    /// <summary>The adapter-mapped primary role. Null when mapping is unsafe or unknown.</summary>
    public string? Role { get; set; }
    public IReadOnlyList<ContentTypeSection> Sections { get; set; } = Array.Empty<ContentTypeSection>();
    public IReadOnlyList<ContentTypeField> Fields { get; set; } = Array.Empty<ContentTypeField>();
    /// <summary>Ordinary base-template identities in declaration order. The list is a presence signal: empty is real data.</summary>
    public IReadOnlyList<Guid> BaseTypeIds { get; set; } = Array.Empty<Guid>();
    public bool CanEditDefaults { get; set; }
    /// <summary>False when this release knows only the default authoring behavior for the type.</summary>
    public bool CanAuthor { get; set; }
    public bool CanChangeTo { get; set; }
    /// <summary>True when the type declares the field that stores a component's persisted presentation.</summary>
    public bool HasLayoutField { get; set; }
}

public sealed class ContentTypeSection
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
}

public sealed class ContentTypeField
{
    public Guid Id { get; set; }
    public Guid? SectionId { get; set; }
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public ContentFieldKind Kind { get; set; }
    public string NativeType { get; set; } = "";
    public ContentFieldSource Source { get; set; } = new();
    public int SortOrder { get; set; }
    public bool IsShared { get; set; }
    public bool IsUnversioned { get; set; }
}

/// <summary>
/// Describes where a reference field draws its selectable items from.
/// </summary>
public sealed class ContentFieldSource
{
    /// <summary>Resolve references through this specific root instead of the item's current root. Null selects the item's root.</summary>
    public Guid? RootId { get; set; }
    /// <summary>
    /// Restricts selectable items to these types; an empty list applies no type restriction.
    /// </summary>
    public IReadOnlyList<Guid> TypeIds { get; set; } = Array.Empty<Guid>();
    /// <summary>Unverified provider query. Never evaluate this generically because Sitecore tokens require provider context.</summary>
    public string? Raw { get; set; }
}

/// <summary>A confirmed content write could not be performed.</summary>
public class ContentWriteException : Exception
{
    public ContentWriteException(string message) : base(message) { }
    public ContentWriteException(string message, Exception innerException)
        : base(message, innerException) { }
}

public sealed class ContentReadOnlyException : ContentWriteException
{
    public ContentReadOnlyException(string message) : base(message) { }
    public ContentReadOnlyException(string message, Exception innerException)
        : base(message, innerException) { }
}

public sealed class ContentVersionMissingException : ContentWriteException
{
    public ContentVersionMissingException(string message) : base(message) { }
    public ContentVersionMissingException(string message, Exception innerException)
        : base(message, innerException) { }
}

public sealed class MediaBinaryVerificationException : ContentWriteException
{
    public MediaBinaryVerificationException(string message) : base(message) { }
    public MediaBinaryVerificationException(string message, Exception innerException)
        : base(message, innerException) { }
}

/// <summary>
/// Carries a machine-readable reason so callers can branch on the refusal without parsing the
/// message.
/// </summary>
public sealed class ContentOperationRefusedException : ContentWriteException
{
    public ContentOperationRefusedException(ContentOperationRefusalReason reason, string message) : base(message)
    { Reason = reason; }
    public ContentOperationRefusedException(ContentOperationRefusalReason reason, string message,
        Exception innerException) : base(message, innerException) { Reason = reason; }
    public ContentOperationRefusalReason Reason { get; }
}

/// <summary>
/// A deep publish failed after some child roots had already published.
/// </summary>
public sealed class PublishPartialFailureException : ContentWriteException
{
    public PublishPartialFailureException(
        Guid failingItemId,
        IReadOnlyList<Guid> publishedItemIds,
        string message,
        Exception innerException,
        IReadOnlyList<PublishReceipt>? published = null)
        : base(message, innerException)
    {
        FailingItemId = failingItemId;
        // Null is refused, but an empty list is allowed: the first root may fail before any root
        // has published.
        PublishedItemIds = publishedItemIds ?? throw new ArgumentNullException(nameof(publishedItemIds));
        // Null defaults to an empty list, so readers never need a null check.
        Published = published ?? Array.Empty<PublishReceipt>();
    }

    /// <summary>The first root that could not be published.</summary>
    public Guid FailingItemId { get; }

    /// <summary>Roots known to have completed before the failure.</summary>
    public IReadOnlyList<Guid> PublishedItemIds { get; }

    /// <summary>
    /// Retains receipts that disagree about the requested root instead of silently discarding
    /// them from retry-safe progress.
    /// </summary>
    public IReadOnlyList<PublishReceipt> Published { get; }
}

/// <summary>Options for resolving a content item.</summary>
public sealed class ContentItemResolutionOptions
{
    /// <summary>
    /// Resolve the requested language itself. Fallback may borrow a definition, but the
    /// returned descriptor keeps the requested language name.
    /// </summary>
    public bool PreserveLanguageName { get; set; }

    /// <summary>
    /// Both checks are on by default; a caller must opt out explicitly.
    /// </summary>
    public bool CheckLanguageReadAccess { get; set; } = true;

    public bool CheckNameAvailability { get; set; } = true;
}

/// <summary>One parameter object for a permissioned single-language field write.</summary>
public sealed class ContentFieldWriteRequest
{
    /// <summary>
    /// Only null is checked here. An empty database name, an empty item id or an empty field map is
    /// passed through as given.
    /// </summary>
    public ContentFieldWriteRequest(
        string databaseName,
        Guid itemId,
        IReadOnlyDictionary<string, string> fields)
    {
        DatabaseName = databaseName ?? throw new ArgumentNullException(nameof(databaseName));
        ItemId = itemId;
        Fields = fields ?? throw new ArgumentNullException(nameof(fields));
    }

    public string DatabaseName { get; }
    public Guid ItemId { get; }
    public IReadOnlyDictionary<string, string> Fields { get; }
    public string? LanguageName { get; set; }
    public string? ExpectedRevision { get; set; }
    /// <summary>
    /// Zero is the default when no version is set.
    /// </summary>
    public int Version { get; set; }
    public bool Silent { get; set; }
    public bool KeepRevision { get; set; }

    /// <summary>
    /// Verify and keep that exact language while an indicated fallback definition supplies
    /// missing values for this write.
    /// </summary>
    public bool PreserveLanguageName { get; set; }
    /// <summary>
    /// On by default, so a write to a version that does not exist is not silently turned into a
    /// create unless the caller opts out.
    /// </summary>
    public bool RequireExistingVersion { get; set; } = true;
    public bool UpdateStatistics { get; set; } = true;
    public bool CheckLanguageReadAccess { get; set; } = true;
}

/// <summary>
/// Captured before values keyed by field identity. Values keep their stored representation
/// (relations stay their raw <c>|</c>-joined ids) so undo restores them verbatim.
/// </summary>
public sealed class ContentWriteReceipt
{
    public ContentWriteReceipt(
        Guid itemId,
        string languageName,
        int version,
        string revision,
        IReadOnlyDictionary<Guid, string>? previousValues = null)
    {
        ItemId = itemId;
        LanguageName = languageName;
        Version = version;
        Revision = revision;
        // Null means no before values were captured, which is different from an empty map that
        // captured nothing to restore.
        PreviousValues = previousValues;
    }

    public Guid ItemId { get; }
    public string LanguageName { get; }
    public int Version { get; }
    public string Revision { get; }
    public IReadOnlyDictionary<Guid, string>? PreviousValues { get; }
}

/// <summary>
/// One item create operation.
/// </summary>
public sealed class ContentCreateRequest
{
    public ContentCreateRequest(
        string databaseName,
        Guid parentId,
        string name,
        Guid templateId)
    {
        DatabaseName = databaseName ?? throw new ArgumentNullException(nameof(databaseName));
        ParentId = parentId;
        Name = name ?? throw new ArgumentNullException(nameof(name));
        TemplateId = templateId;
    }

    public string DatabaseName { get; }
    public Guid ParentId { get; }
    public string Name { get; }
    public Guid TemplateId { get; }
    /// <summary>
    /// Guid.Empty here and in ItemId means the value is unset.
    /// </summary>
    public Guid BranchId { get; set; }
    public Guid ItemId { get; set; }
    public string? LanguageName { get; set; }
    public bool PreserveSiteContext { get; set; }
    public bool EnsureFirstVersion { get; set; } = true;

    /// <summary>
    /// Preserve the requested language itself instead of substituting the destination's
    /// active language. The returned descriptor reports the requested language name.
    /// </summary>
    public bool PreserveLanguageName { get; set; }
    public bool CheckLanguageReadAccess { get; set; } = true;
    public bool CheckNameAvailability { get; set; } = true;
    public bool UseNativeTemplateAdd { get; set; }
}

/// <summary>One parameter object for a copy of an item and, optionally, its descendants.</summary>
public sealed class ContentCloneRequest
{
    /// <summary>
    /// Copies descendants by default; set false to copy only the single item.
    /// </summary>
    public bool CloneChildren { get; set; } = true;
    public string? DatabaseName { get; set; }
    public Guid SourceItemId { get; set; }
    public Guid DestinationParentId { get; set; }
    public string? NewName { get; set; }
    public bool CheckNameAvailability { get; set; } = true;
    public bool CheckLanguageReadAccess { get; set; } = true;
}

public sealed class ContentCopyRequest
{
    public ContentCopyRequest(
        string databaseName,
        Guid sourceItemId,
        Guid destinationParentId,
        string newName)
    {
        DatabaseName = databaseName ?? throw new ArgumentNullException(nameof(databaseName));
        SourceItemId = sourceItemId;
        DestinationParentId = destinationParentId;
        NewName = newName ?? throw new ArgumentNullException(nameof(newName));
    }

    public string DatabaseName { get; }
    public Guid SourceItemId { get; }
    public Guid DestinationParentId { get; }
    public string NewName { get; }
    /// <summary>
    /// Deep is the default, so the whole subtree is copied unless it is turned off.
    /// </summary>
    public bool Deep { get; set; } = true;
    public string? LanguageName { get; set; }
    public int Version { get; set; }
    /// <summary>
    /// Guid.Empty means no identity was requested for the new item.
    /// </summary>
    public Guid NewItemId { get; set; }
}

/// <summary>The neutral result of invoking one advertised workflow command.</summary>
public sealed class ContentWorkflowResult
{
    public ContentWorkflowResult(bool succeeded, string message)
    { Succeeded = succeeded; Message = message; }
    public bool Succeeded { get; }
    public string Message { get; }
}
