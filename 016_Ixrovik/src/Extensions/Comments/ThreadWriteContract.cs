using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Comments;

/// <summary>
/// What the writer must know about a thread's engine before it plans application: text and
/// node limits, how many comments an entry may hold, and the field-comment safety of the
/// locale pair. Collapsed plain text, counted nodes and any source beneath the markup are
/// not the same measure, so the limits come from the engine, never from this side.
/// </summary>
public sealed class CommentThreadFacts
{
    public CommentThreadFacts(
        int textLimit,
        int nodeLimit,
        int maxCommentsPerEntry,
        FieldCommentSupport fieldComments)
    {
        // Every limit must be positive; zero would leave no comment able to fit.
        if (textLimit <= 0) throw new ArgumentOutOfRangeException(nameof(textLimit));
        if (nodeLimit <= 0) throw new ArgumentOutOfRangeException(nameof(nodeLimit));
        if (maxCommentsPerEntry <= 0) throw new ArgumentOutOfRangeException(nameof(maxCommentsPerEntry));
        // The verdict must be a named value, since the writer plans on it.
        if (!Enum.IsDefined(typeof(FieldCommentSupport), fieldComments))
            throw new ArgumentOutOfRangeException(nameof(fieldComments));

        TextLimit = textLimit;
        NodeLimit = nodeLimit;
        MaxCommentsPerEntry = maxCommentsPerEntry;
        FieldComments = fieldComments;
    }

    /// <summary>Characters, measured on the text the body carries.</summary>
    public int TextLimit { get; }

    /// <summary>Counted nodes: one for a block element and one for its paragraph.</summary>
    public int NodeLimit { get; }

    public int MaxCommentsPerEntry { get; }

    /// <summary>
    /// What the engine is doing with the locale pair named: honouring it, holding a body that
    /// exercises it, or unable to name it at all. Two sides enforce field comments
    /// independently, so the verdict is theirs and not the locale shape's.
    /// </summary>
    public FieldCommentSupport FieldComments { get; }

    /// <summary>
    /// The same engine at what its fields now accept, for the pair under write. Fields come
    /// and go, so the verdict is re-read once it is near the using point rather than carried
    /// to it; here only it can change, and nothing else is read twice.
    /// </summary>
    public CommentThreadFacts WithFieldComments(FieldCommentSupport fieldComments)
    {
        // Only the field verdict changes; the limits are carried over unchanged and pass the same
        // checks again.
        return new CommentThreadFacts(TextLimit, NodeLimit, MaxCommentsPerEntry, fieldComments);
    }
}

/// <summary>
/// A refusal always holds a named reason and a message that is not blank, so it can be reported and
/// grouped.
/// </summary>
public sealed class CommentWriteRefusal
{
    public CommentWriteRefusal(CommentWriteRefusalReason reason, string message)
    {
        if (!Enum.IsDefined(typeof(CommentWriteRefusalReason), reason))
            throw new ArgumentOutOfRangeException(nameof(reason));
        if (string.IsNullOrWhiteSpace(message))
            throw new ArgumentException("A refusal says why.", nameof(message));

        Reason = reason;
        Message = message;
    }

    public CommentWriteRefusalReason Reason { get; }

    public string Message { get; }

    /// <summary>
    /// Reads as "Reason: message", using the enum member name.
    /// </summary>
    public override string ToString() => Reason + ": " + Message;
}

public sealed class CommentCreateRequest
{
    public CommentCreateRequest(
        ContentRef entry,
        string? parentNativeId,
        CommentFieldReference? field,
        IEnumerable<CommentBodyPart> body,
        ActingSubject author)
    {
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));

        // Null means top-level; a blank id is refused rather than treated as null, so a reply
        // never quietly becomes a new thread.
        if (parentNativeId != null && parentNativeId.Trim().Length == 0)
            throw new ArgumentException("A reply names its parent's native id.", nameof(parentNativeId));

        ParentNativeId = parentNativeId;
        Field = field;
        // Stored normalised, so requests with the same meaning are equal in body and measure alike
        // against engine limits.
        Body = CommentBody.Normalize(body ?? throw new ArgumentNullException(nameof(body)));
        Author = author ?? throw new ArgumentNullException(nameof(author));
    }

    public ContentRef Entry { get; }

    /// <summary>Set for a reply.</summary>
    public string? ParentNativeId { get; }

    /// <summary>Set for a comment on a field; null for a comment on the entry as a whole.</summary>
    public CommentFieldReference? Field { get; }

    public IReadOnlyList<CommentBodyPart> Body { get; }

    /// <summary>The attributed person, held as Ixrovik subject identity rather than a CMS user id.</summary>
    public ActingSubject Author { get; }

    public CommentCreateRequest WithoutField()
    {
        // The same comment on the entry as a whole, for when the engine cannot hold this one on
        // its field. The body is normalised again, which leaves it the same.
        return new CommentCreateRequest(Entry, ParentNativeId, null, Body, Author);
    }
}

public sealed class CommentUpdateRequest
{
    public CommentUpdateRequest(
        ContentRef entry,
        string nativeId,
        long expectedVersion,
        IEnumerable<CommentBodyPart> body,
        CommentStatus status,
        ActingSubject subject)
    {
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));
        if (string.IsNullOrWhiteSpace(nativeId))
            throw new ArgumentException("A native comment id is required.", nameof(nativeId));
        // Versions start at 1, as in NativeComment, so zero or less cannot name a version the
        // engine wrote.
        if (expectedVersion < 1) throw new ArgumentOutOfRangeException(nameof(expectedVersion));
        if (!Enum.IsDefined(typeof(CommentStatus), status))
            throw new ArgumentOutOfRangeException(nameof(status));

        NativeId = nativeId;
        ExpectedVersion = expectedVersion;
        Body = CommentBody.Normalize(body ?? throw new ArgumentNullException(nameof(body)));
        Status = status;
        Subject = subject ?? throw new ArgumentNullException(nameof(subject));
    }

    public ContentRef Entry { get; }

    public string NativeId { get; }

    /// <summary>The native version this edit was made against. The engine honours it or refuses.</summary>
    public long ExpectedVersion { get; }

    public IReadOnlyList<CommentBodyPart> Body { get; }

    public CommentStatus Status { get; }

    public ActingSubject Subject { get; }
}

/// <summary>
/// Deletion carries nothing to change, so it says exactly what it acts on: the entry, the
/// comment and the native version the deletion was decided against. A second act against a
/// comment that is already gone or already removed is Done, never Refused, so a retry after
/// an uncertain answer is safe.
/// </summary>
public sealed class CommentDeleteRequest
{
    public CommentDeleteRequest(
        ContentRef entry,
        string nativeId,
        long expectedVersion,
        ActingSubject subject)
    {
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));
        if (string.IsNullOrWhiteSpace(nativeId))
            throw new ArgumentException("A native comment id is required.", nameof(nativeId));
        // Checked the same way as updates, so a deletion is never decided against a version that
        // cannot exist.
        if (expectedVersion < 1) throw new ArgumentOutOfRangeException(nameof(expectedVersion));

        NativeId = nativeId;
        ExpectedVersion = expectedVersion;
        Subject = subject ?? throw new ArgumentNullException(nameof(subject));
    }

    public ContentRef Entry { get; }

    public string NativeId { get; }

    /// <summary>The native version this deletion was decided against. The engine honours it or refuses.</summary>
    public long ExpectedVersion { get; }

    public ActingSubject Subject { get; }
}

/// <summary>
/// A comment creation has three engine answers, and collapsing them loses the one that
/// matters: an engine that ran and refused is not an engine that may have written.
/// </summary>
public abstract class CommentCreateOutcome
{
    private CommentCreateOutcome()
    {
    }

    public sealed class Created : CommentCreateOutcome
    {
        public Created(NativeComment comment)
        {
            Comment = comment ?? throw new ArgumentNullException(nameof(comment));
        }

        public NativeComment Comment { get; }
    }

    public sealed class NotCreated : CommentCreateOutcome
    {
        public NotCreated(CommentWriteRefusal refusal)
        {
            Refusal = refusal ?? throw new ArgumentNullException(nameof(refusal));
        }

        public CommentWriteRefusal Refusal { get; }
    }

    /// <summary>
    /// The engine could not be reached, so nothing is known about the outcome. The write may
    /// well have happened, which is why retry safety is a refusal concern and never per-row:
    /// when several rows share one doomed write, stamping each with the same uncertainty is
    /// what lets them all be retried once.
    /// </summary>
    public sealed class Uncertain : CommentCreateOutcome
    {
        public Uncertain(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                throw new ArgumentException("An uncertain answer says why.", nameof(message));
            Message = message;
        }

        public string Message { get; }
    }
}

public abstract class CommentChangeOutcome
{
    private CommentChangeOutcome()
    {
    }

    public sealed class Done : CommentChangeOutcome
    {
        public Done(long? version, NativeComment? comment)
        {
            // Null means the engine gave no version; a given one must be at least 1.
            if (version.HasValue && version.Value < 1)
                throw new ArgumentOutOfRangeException(nameof(version));
            // The comment already carries its version, so a caller that reads the comment
            // must never be given a number that disagrees with it.
            if (comment != null && version != comment.Version)
                throw new ArgumentException(
                    "The version answered is the comment's own.", nameof(version));

            Version = version;
            Comment = comment;
        }

        /// <summary>The native version now written, where the engine answers one.</summary>
        public long? Version { get; }

        public NativeComment? Comment { get; }
    }

    public sealed class Refused : CommentChangeOutcome
    {
        public Refused(CommentWriteRefusal refusal)
        {
            Refusal = refusal ?? throw new ArgumentNullException(nameof(refusal));
        }

        public CommentWriteRefusal Refusal { get; }
    }

    /// <summary>
    /// The comment changed after the version the caller produced, so this change was
    /// dropped rather than written over it. Nothing is known about the comment and nothing
    /// was written: the caller must reload the native comment before producing another.
    /// </summary>
    public sealed class Conflict : CommentChangeOutcome
    {
        public Conflict(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                throw new ArgumentException("A conflict says why.", nameof(message));
            Message = message;
        }

        public string Message { get; }
    }

    public sealed class Uncertain : CommentChangeOutcome
    {
        public Uncertain(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                throw new ArgumentException("An uncertain answer says why.", nameof(message));
            Message = message;
        }

        public string Message { get; }
    }
}

/// <summary>The field and locale a comment is about.</summary>
public sealed class CommentFieldReference : IEquatable<CommentFieldReference>
{
    public CommentFieldReference(string fieldKey, string locale)
    {
        if (string.IsNullOrWhiteSpace(fieldKey))
            throw new ArgumentException("A field key is required.", nameof(fieldKey));
        if (string.IsNullOrWhiteSpace(locale))
            throw new ArgumentException("A field comment names one locale.", nameof(locale));

        FieldKey = fieldKey;
        Locale = locale;
    }

    public string FieldKey { get; }

    /// <summary>The editor-facing locale name held in CMS existence facts, e.g. "nb-NO".</summary>
    public string Locale { get; }

    public bool Equals(CommentFieldReference? other)
    {
        // Field keys compare exactly while locales ignore case, so "nb-NO" and "nb-no" name the
        // same place.
        return other != null &&
               string.Equals(FieldKey, other.FieldKey, StringComparison.Ordinal) &&
               string.Equals(Locale, other.Locale, StringComparison.OrdinalIgnoreCase);
    }

    public override bool Equals(object? obj) => Equals(obj as CommentFieldReference);

    public override int GetHashCode()
    {
        // Hashes use the same comparers as Equals, so equal references always hash alike in sets
        // and dictionaries.
        return unchecked(StringComparer.Ordinal.GetHashCode(FieldKey) * 397) ^
               StringComparer.OrdinalIgnoreCase.GetHashCode(Locale);
    }

    public override string ToString() => FieldKey + "." + Locale;
}

/// <summary>
/// Who wrote or resolved a comment. Ixrovik holds person identity as subject identity, so a
/// linked author is read there; naming a CMS user id as well is how a write reaches the
/// engine's own attribution.
///
/// Read back, the engine's native user id alone is a fact about the other store and never
/// certifies that Ixrovik owns it. Anything naming no person is displayed and never proof
/// of who wrote it.
/// </summary>
public sealed class CommentAuthor : IEquatable<CommentAuthor>
{
    private CommentAuthor(ActingSubject? person, string? cmsUserId, string? displayName)
    {
        Person = person;
        // Blank ids and names become null, so whitespace never counts as an identity in Equals.
        CmsUserId = string.IsNullOrWhiteSpace(cmsUserId) ? null : cmsUserId;
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? null : displayName;
    }

    public static CommentAuthor LinkedPerson(ActingSubject person, string? cmsUserId = null)
    {
        if (person == null) throw new ArgumentNullException(nameof(person));
        if (person.Kind != ActingSubjectKind.Person || string.IsNullOrWhiteSpace(person.SubjectId))
            throw new ArgumentException(
                "A linked author is a person subject with a subject id.", nameof(person));

        // The display name comes from the subject, so a linked author shows what the subject calls
        // itself.
        return new CommentAuthor(person, cmsUserId, person.UserName);
    }

    public static CommentAuthor CmsUser(string cmsUserId, string displayName)
    {
        if (string.IsNullOrWhiteSpace(cmsUserId))
            throw new ArgumentException("A CMS user id is required.", nameof(cmsUserId));

        return new CommentAuthor(null, cmsUserId, displayName);
    }

    /// <summary>Set when the author is a Ixrovik person. May be absent for display names.</summary>
    public ActingSubject? Person { get; }

    /// <summary>The CMS user id the comment was stored under, where the engine answered one.</summary>
    public string? CmsUserId { get; }

    /// <summary>What a reader should see, which for an unlinked author is the only thing there is.</summary>
    public string? DisplayName { get; }

    public bool IsPerson => Person != null;

    public bool Equals(CommentAuthor? other)
    {
        if (other == null) return false;

        // Two people are the same author when they are the same subject, whatever name
        // they carry; a CMS user id is the only token there is for the rest.
        return Person != null
            ? other.Person != null && string.Equals(Person.SubjectId, other.Person.SubjectId, StringComparison.Ordinal)
            : other.Person == null && string.Equals(CmsUserId, other.CmsUserId, StringComparison.Ordinal);
    }

    public override bool Equals(object? obj) => Equals(obj as CommentAuthor);

    public override int GetHashCode()
    {
        // The hash keys on the same token Equals uses, so a person hashes by subject id whatever
        // CMS id or name it carries.
        return Person != null
            ? StringComparer.Ordinal.GetHashCode(Person.SubjectId)
            : StringComparer.Ordinal.GetHashCode(CmsUserId);
    }

    public override string ToString() => Person != null
        ? "person " + Person.SubjectId
        : "cms user " + CmsUserId;
}

/// <summary>
/// A comment as the engine stores it, in its own vocabulary, so the read side never leaks the CMS into
/// the domain and the write side never has to guess what the native thread held.
/// </summary>
public sealed class NativeComment
{
    public NativeComment(
        string nativeId,
        string? parentNativeId,
        CommentFieldReference? field,
        IEnumerable<CommentBodyPart> body,
        CommentStatus status,
        CommentAuthor? resolvedBy,
        CommentAuthor createdBy,
        DateTimeOffset createdAt,
        DateTimeOffset updatedAt,
        long version)
    {
        if (string.IsNullOrWhiteSpace(nativeId))
            throw new ArgumentException("A native comment id is required.", nameof(nativeId));

        // A reply may not name itself as its parent; a blank parent is refused rather than read as
        // top-level.
        if (parentNativeId != null &&
            (parentNativeId.Trim().Length == 0 || string.Equals(parentNativeId, nativeId, StringComparison.Ordinal)))
            throw new ArgumentException("A reply names another comment as its parent.", nameof(parentNativeId));

        if (!Enum.IsDefined(typeof(CommentStatus), status))
            throw new ArgumentOutOfRangeException(nameof(status));
        // Only an active comment must have no resolver; other statuses may hold one or not.
        if (status == CommentStatus.Active && resolvedBy != null)
            throw new ArgumentException("An active comment has no resolver.", nameof(resolvedBy));
        if (version < 1) throw new ArgumentOutOfRangeException(nameof(version), "A native version starts at 1.");
        // Equal times are allowed, so a comment never edited may carry one timestamp twice.
        if (updatedAt < createdAt)
            throw new ArgumentException("A comment cannot be updated before it was created.", nameof(updatedAt));

        NativeId = nativeId;
        ParentNativeId = parentNativeId;
        Field = field;
        Body = CommentBody.Normalize(body ?? throw new ArgumentNullException(nameof(body)));
        Status = status;
        ResolvedBy = resolvedBy;
        CreatedBy = createdBy ?? throw new ArgumentNullException(nameof(createdBy));
        CreatedAt = createdAt;
        UpdatedAt = updatedAt;
        Version = version;
    }

    public string NativeId { get; }

    /// <summary>Null for a top-level comment. Threads are one level deep, like every mainstream system.</summary>
    public string? ParentNativeId { get; }

    /// <summary>Null for a comment on the entry as a whole rather than on one of its fields.</summary>
    public CommentFieldReference? Field { get; }

    public IReadOnlyList<CommentBodyPart> Body { get; }

    public CommentStatus Status { get; }

    public CommentAuthor? ResolvedBy { get; }

    public CommentAuthor CreatedBy { get; }

    public DateTimeOffset CreatedAt { get; }

    public DateTimeOffset UpdatedAt { get; }

    /// <summary>The native version, which the engine bumps on an edit.</summary>
    public long Version { get; }

    public bool IsReply => ParentNativeId != null;

    /// <summary>The body as one string, each part as it renders itself; nothing is interpreted.</summary>
    public string BodyText => string.Concat(Body.Select(part => part.ToString()));
}
