/*
 * Compares acting subjects by value: kind plus two optional strings, checked ordinally, so
 * separately built equal subjects hash alike.
 */
using System;

namespace Ixrovik.Content;

/// <summary>
/// Value identity for a workflow gate.
/// </summary>
public sealed class ActingSubject : IEquatable<ActingSubject>
{
    /// <summary>
    /// Shared sentinel with both strings null; a subject built with the same kind and null strings
    /// equals it.
    /// </summary>
    public static ActingSubject Unknown { get; } = new(ActingSubjectKind.Unknown, null, null);

    public ActingSubject(ActingSubjectKind kind, string subjectId, string userName)
    {
        Kind = kind;
        SubjectId = subjectId;
        UserName = userName;
    }

    public ActingSubjectKind Kind { get; }
    public string SubjectId { get; }
    public string UserName { get; }

    public bool Equals(ActingSubject other)
        => other is not null
           && Kind == other.Kind
           && string.Equals(SubjectId, other.SubjectId, StringComparison.Ordinal)
           && string.Equals(UserName, other.UserName, StringComparison.Ordinal);

    public override bool Equals(object obj) => Equals(obj as ActingSubject);
    /// <summary>
    /// Null strings add 0, so with both null the hash is (int)Kind * 397 * 397.
    /// </summary>
    public override int GetHashCode()
        => (((int)Kind * 397 ^ (SubjectId is null ? 0 : StringComparer.Ordinal.GetHashCode(SubjectId)))
            * 397) ^ (UserName is null ? 0 : StringComparer.Ordinal.GetHashCode(UserName));
}
