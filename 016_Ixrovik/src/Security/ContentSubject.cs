using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Text.Json;
using System.Text.Json.Serialization;

using Ixrovik.Content;

namespace Ixrovik.Security;

/// <summary>
/// The platform's neutral account shape.
/// </summary>
public sealed class ContentSubject
{
    /// <summary>
    /// Only userName is required; roles default to an empty list, so RoleNames is never null.
    /// </summary>
    public ContentSubject(
        string        userName,
        bool          isAdministrator,
        IReadOnlyCollection<string> roleNames = null,
        string        displayName             = null,
        string        email                   = null,
        bool          isAuthenticated         = true,
        string        subjectId               = null)
    {
        // A null user name throws, which keeps ToString and Acting from ever yielding a null name.
        UserName        = userName ?? throw new ArgumentNullException(nameof(userName));
        IsAdministrator = isAdministrator;
        RoleNames       = roleNames ?? Array.Empty<string>();
        DisplayName     = displayName;
        Email           = email;
        IsAuthenticated = isAuthenticated;
        // An empty id must not collapse the distinct-identity key into a shared name bucket.
        SubjectId       = string.IsNullOrWhiteSpace(subjectId) ? null : subjectId;
    }

    public string UserName { get; }

    /// <summary>
    /// The host's stable identity for the account, or <c>null</c> when the host set none.
    /// </summary>
    public string SubjectId { get; }

    /// <summary>
    /// The platform subject this account acts as, for anything attributed by stable identity
    /// rather than by current username.
    ///
    /// Only an authenticated subject with a host identity can be acted as.  Any other subject
    /// returns <c>null</c> rather than attributing the act to a name, because a person who
    /// renames an account would otherwise stop being the actor the same instant.
    /// </summary>
    public ActingSubject Acting()
    {
        // Both conditions must hold: an anonymous subject with an id, or a signed-in one without
        // an id, both return null.
        if (IsAuthenticated && !string.IsNullOrWhiteSpace(SubjectId))
            return new ActingSubject(ActingSubjectKind.Person, SubjectId, UserName);
        return null;
    }

    /// <summary>
    /// Serialized along with the other public properties; only IsAuthenticated carries the ignore
    /// attributes.
    /// </summary>
    public bool IsAdministrator { get; }

    /// <summary>
    /// Whether the subject is signed in.  Not serialized.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
    public bool IsAuthenticated { get; }

    public IReadOnlyCollection<string> RoleNames { get; }
    public string DisplayName { get; }
    public string Email { get; }

    public override string ToString() => UserName;
}
