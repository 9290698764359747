/*
 * Declares content enumerations, a version constant and a blob reference evaluator contract. Most
 * enums use implicit numbering from zero, so their first member is what an unset field holds.
 * ContentWriteGuarantee is the exception with explicit values.
 */
namespace Ixrovik.Content;

public enum ActingSubjectKind
{
    Person,
    System,
    Unknown,
    /// <summary>
    /// User is an alias with the same value as Person, 0, so the two compare equal and cannot be
    /// told apart once stored.
    /// </summary>
    User = Person
}

public enum BlobReferenceClassification
{
    Referenced,
    Collectable,
    ScanIncomplete
}

public enum CapabilitySupport
{
    None,
    Read,
    ReadWrite
}

public enum ContentBrowseShape
{
    Hierarchy,
    Collections
}

public enum ContentCapability
{
    Hierarchy,
    Versions,
    Locales,
    TypeInheritance,
    StandardValues,
    TypeAuthoring,
    TypeChange,
    Creation,
    Layout,
    Lock,
    Security,
    Workflow,
    MediaUpload,
    Publishing,
    Comments,
    GraphQL,
    Clone
}

public enum ContentChangeOrigin
{
    External,
    Local,
    Remote
}

public enum ContentCreatedGraphOperationKind
{
    Copy,
    Branch
}

public enum ContentCreatedGraphOutcomeKind
{
    Acknowledged,
    RefusedBeforeMutation,
    PartialOrUncertain
}

public enum ContentCreationOutcomeKind
{
    Acknowledged,
    PartialOrUncertain
}

public enum ContentDeleteMode
{
    Recycle,
    Hard
}

public enum ContentFieldKind
{
    Unknown,
    Text,
    MultilineText,
    RichText,
    Boolean,
    Integer,
    Number,
    Date,
    DateTime,
    Image,
    Link,
    Reference,
    ReferenceList,
    Attachment,
    Json,
    Layout,
    TextList,
    KeyValueList,
    NativeText,
    ContentDateTime,
    MultilistExtension,
    Frequency,
    SingleReference,
    Metadata,
    CarrierSectionBreak
}

/// <summary>
/// DuplicateName is the zero value, so an unset refusal reason reads as a duplicate name rather
/// than Unknown, which sits at 9.
/// </summary>
public enum ContentOperationRefusalReason
{
    DuplicateName,
    MoveUnderDescendant,
    InvalidTemplate,
    WorkflowCommandUnavailable,
    ProviderUnsupported,
    IdentityNotLinked,
    LinkingUnavailable,
    IdentityUnknown,
    PublishingUnavailable,
    Unknown,
    LockedByAnotherUser,
    NotPermitted,
    Conflict,
    InvalidRequest,
    StaleRevision
}

public enum ContentPublishState
{
    Unknown,
    Draft,
    Published,
    Changed,
    Archived,
    NotPublished
}

public enum ContentRevisionConflictKind
{
    Changed,
    NotIssuedForItem,
    ContentChanged,
    Replaced,
    Unreadable,
    Structural,
    SupersededStructural,
    RevisionMismatch,
    ExpiredAfterRestore,
    WouldDiscard
}

public enum ContentRootKind
{
    Content,
    Media,
    Types
}

public static class ContentVersionRef
{
    /// <summary>
    /// Current is the int constant 0, so it can be passed wherever an int version number is
    /// expected.
    /// </summary>
    public const int Current = 0;
}

public enum ContentWriteGuarantee
{
    /// <summary>
    /// Explicit values start at 1, so default(ContentWriteGuarantee) is 0, which is not a named
    /// member.
    /// </summary>
    Atomic = 1,
    ClassicBestEffort = 2,
    ConditionalSteps = 3
}

public enum DiscardedChangeKind
{
    ContentChanged,
    SettingsChanged,
    MovedElsewhere,
    Reordered
}

public enum ExternalContentChangeKind
{
    Upserted,
    Created,
    Deleted,
    Moved,
    Refreshed,
    Renamed,
    Deleting,
    VersionAdded,
    VersionRemoved
}

public interface IBlobReferenceEvaluator
{
    /// <summary>
    /// Takes a candidate type from the media namespace and returns an evaluation object rather than
    /// a classification value directly.
    /// </summary>
    BlobReferenceEvaluation Evaluate(Ixrovik.Media.BlobCleanupCandidate candidate);
}
