using Ixrovik.Content;

namespace Ixrovik.Extensions.Comments;

/// <summary>
/// One part of a comment's body: a run of text, a mention of a person, or a
/// mention of a CMS user.
/// </summary>
/// <remarks>
/// Stored as structured data rather than as markup so that a comment is never HTML,
/// and so that a front end sees parts to render rather than a string to sanitise.
/// </remarks>
public abstract class CommentBodyPart : IEquatable<CommentBodyPart>
{
    /// <summary>
    /// The private constructor keeps the set of parts closed to the nested Text, PersonMention and
    /// CmsUserMention types.
    /// </summary>
    private CommentBodyPart() { }

    public abstract bool Equals(CommentBodyPart? other);

    /// <inheritdoc cref="Equals(CommentBodyPart)"/>
    public override bool Equals(object? obj) => obj is CommentBodyPart other && Equals(other);

    public abstract override int GetHashCode();

    public sealed class Text : CommentBodyPart
    {
        public Text(string value) => Value = value ?? throw new ArgumentNullException(nameof(value));

        public string Value { get; }

        /// <summary>
        /// Text compares ordinally, so a change of case or of accents makes a different part.
        /// </summary>
        public override bool Equals(CommentBodyPart? other) => other is Text text && string.Equals(Value, text.Value, StringComparison.Ordinal);

        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);

        public override string ToString() => Value;
    }

    /// <summary>A mention of a person subject.</summary>
    public sealed class PersonMention : CommentBodyPart
    {
        public PersonMention(ActingSubject person)
        {
            if (person is null) throw new ArgumentNullException(nameof(person));
            if (person.Kind != ActingSubjectKind.Person || string.IsNullOrWhiteSpace(person.SubjectId)) throw new ArgumentException("A mention names a person subject with a subject id.", nameof(person));
            Person = person;
        }

        public ActingSubject Person { get; }

        /// <summary>
        /// Mentions compare by subject id only, so the same person under two user names is one
        /// mention.
        /// </summary>
        public override bool Equals(CommentBodyPart? other) => other is PersonMention mention && string.Equals(Person.SubjectId, mention.Person.SubjectId, StringComparison.Ordinal);

        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Person.SubjectId);

        /// <summary>
        /// Shows the user name where known and falls back to the subject id.
        /// </summary>
        public override string ToString() => "@" + (Person.UserName ?? Person.SubjectId);
    }

    public sealed class CmsUserMention : CommentBodyPart
    {
        public CmsUserMention(string cmsUserId, string? displayName)
        {
            // The id is kept as given, untrimmed, and compared ordinally.
            if (string.IsNullOrWhiteSpace(cmsUserId)) throw new ArgumentException("A CMS user id is required.", nameof(cmsUserId));
            CmsUserId = cmsUserId;
            // A blank display name becomes null, so ToString falls back to the id.
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? null : displayName;
        }

        public string CmsUserId { get; }

        public string? DisplayName { get; }

        public override bool Equals(CommentBodyPart? other) => other is CmsUserMention mention && string.Equals(CmsUserId, mention.CmsUserId, StringComparison.Ordinal);

        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(CmsUserId);

        public override string ToString() => "@" + (DisplayName ?? CmsUserId);
    }
}
