/*
 * Declares contract-level enumerations and one class of string constants. Every enum except
 * ContentLinkPart uses implicit numbering from zero, so each first member is the value an unset
 * field holds.
 */
using System;

namespace Ixrovik.Content.Contracts;

/// <summary>
/// Has the same first three members as ContentChangeOrigin in Ixrovik.Content, in the same order,
/// with Automated added at 3.
/// </summary>
public enum ChangeOrigin
{
    External,
    Local,
    Remote,
    Automated
}

public enum ContentBrowseRootKind
{
    Content,
    Media,
    Templates,
    System,
    Site
}

/// <summary>
/// Repeats the two members of ContentBrowseShape in the same order, so their numeric values line
/// up.
/// </summary>
public enum ContentBrowseRootShape
{
    Hierarchy,
    Collections
}

public enum ContentChangeKind
{
    Saved,
    Published,
    Unpublished,
    Invalidated,
    Created,
    Renamed,
    Moved,
    Deleting,
    Deleted,
    VersionAdded,
    VersionRemoved,
    StoreInvalidated,
    Structure,
    Mutated,
    ItemChanged
}

public enum ContentChildOrder
{
    Native,
    ByDisplayName
}

public enum ContentFieldOrder
{
    OwnValuesFirst,
    AsStoreEnumerates
}

public enum ContentFieldRole
{
    Title,
    Caption,
    ParentLink,
    OwnerLink
}

/// <summary>
/// Values run from Unknown at 0 through FatalError at 6 in declaration order; Unknown is both the
/// default and the lowest.
/// </summary>
public enum ContentFindingSeverity
{
    Unknown,
    Valid,
    Suggestion,
    Warning,
    Error,
    CriticalError,
    FatalError
}

/// <summary>
/// None is the zero member, so an unset value claims no children rather than Unknown.
/// </summary>
public enum ContentHasChildren
{
    None,
    Some,
    Unknown
}

public static class ContentInsertCommands
{
    /// <summary>
    /// These const strings are compiled into callers as literals, so renaming one needs every
    /// caller rebuilt.
    /// </summary>
    public const string UploadMedia = "uploadMedia";
    public const string CreateType = "createType";
}

public enum ContentLinkCompleteness
{
    Complete,
    VisibleOnly,
    Stale
}

public enum ContentLinkDirection
{
    Referrers,
    References
}

/// <summary>
/// Parts combine bitwise; for example Text | Anchor is 1 + 64 = 65, and None (0) means no part.
/// </summary>
[Flags]
public enum ContentLinkPart
{
    None = 0,
    Text = 1,
    Title = 2,
    Window = 4,
    Rel = 8,
    Class = 16,
    Query = 32,
    Anchor = 64
}

public enum ContentListingReach
{
    Complete,
    Paged,
    None,
    Local,
    ChildrenOnly,
    MaterializableSubtree
}

public enum ContentLookupScopeKind
{
    All,
    Shared,
    OwnedBy
}

public enum ContentMediaAltTextPlace
{
    None,
    ImageValue,
    Medium
}

/// <summary>
/// Unknown is last, so its numeric value follows from the count above it; inserting a member
/// anywhere renumbers every member after it, Unknown included.
/// </summary>
public enum ContentOperation
{
    Save,
    Create,
    CreateFromBranch,
    Copy,
    Move,
    Rename,
    Delete,
    Restore,
    Publish,
    Unpublish,
    CompositionAdd,
    CompositionRemove,
    CompositionMove,
    CompositionRestore,
    CompositionCompoundCreate,
    Undo,
    DeleteSubtree,
    ReplayLegacy,
    MediaUpload,
    MediaReplace,
    CreateWithIdentity,
    AddVersion,
    MoveToPosition,
    RemoveVersion,
    ChangeType,
    CopyToPosition,
    PrepareCompoundContent,
    UndoCreatedGraph,
    ArchiveRoot,
    Archive,
    Unarchive,
    Lock,
    Unlock,
    CopyWithIdentity,
    CopyExcluding,
    MoveWithNewName,
    Import,
    SetThumbnail,
    LinkTypeDefaults,
    PublishJob,
    MediaDelete,
    SetPublishingRestrictions,
    SchedulePublication,
    CompositionAddMakesContent,
    MediaFolders,
    CompositionPaste,
    PublishFence,
    Read,
    ReadMedia,
    ReadMediaRoots,
    PreviewMedia,
    ReadComposition,
    ReadComponentSource,
    ReadComponentUsages,
    ReadPublishState,
    DeleteVariant,
    RestoreVariant,
    Rollback,
    PublishTargets,
    PublishDescendants,
    CreateFolder,
    UpdateContentMediaFacts,
    AssignContentSecurity,
    /// <summary>
    /// An operation whose recorded name this build does not know.
    /// </summary>
    Unknown
}

public enum ContentPageLayouts
{
    Carried,
    None,
    Composed
}

public enum ContentPrefetchCoverage
{
    Full,
    Item,
    Presence
}

public enum ContentReferenceKind
{
    Entry,
    Asset
}

public enum ContentRichTextSpelling
{
    Markup,
    StructuredDocument
}

public enum ContentValidationAnswerKind
{
    Checked,
    NotServed,
    Refused
}

/// <summary>
/// None at 0 is the default, so an unset failure reads as no failure.
/// </summary>
public enum ContentValidationFailure
{
    None,
    NotBuilt,
    Threw
}

public enum ContentValidationMoment
{
    Workflow,
    Explicit,
    Publish
}

public enum ContentVersioning
{
    Versioned,
    Unversioned
}

public enum ContentWellKnownType
{
    Folder,
    MediaFolder,
    Image,
    File,
    Type,
    TypeFolder,
    Branch,
    Video
}

public enum FieldValueOrigin
{
    None,
    Own,
    TypeDefault,
    CloneSource,
    OtherLocale
}
