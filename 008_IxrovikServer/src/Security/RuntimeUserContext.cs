using Ixrovik.Content;
using Ixrovik.Users;

namespace Ixrovik.Server.Security;

/// <summary>
/// The signed-in runtime account as Ixrovik sees it: the ambient user the authentication pipeline
/// enters for each request, read afresh on every call.
/// </summary>
internal sealed class RuntimeUserContext : IUserContext, IActingSubjectAccessor
{
    private static readonly ScopedSystemActingSubjectAccessor Scoped = new();

    private static AmbientUser? User => AmbientUserContext.Current;

    public string? SubjectId => User?.IsAuthenticated == true ? User.SubjectId : null;

    public string? UserName => User?.UserName;

    public string? DisplayName => User?.DisplayName ?? User?.UserName;

    public string? Email => User?.Email;

    public bool IsAuthenticated => User?.IsAuthenticated == true;

    public bool IsAdministrator => IsAuthenticated && User!.IsAdministrator;

    public IReadOnlyCollection<string> RoleNames => User?.RoleNames ?? Array.Empty<string>();

    public IReadOnlyCollection<string> RoleIds => User?.RoleIds ?? Array.Empty<string>();

    public bool IsLimitedPreviewUser => User?.IsLimitedPreviewUser == true;

    /// <summary>
    /// An explicit override or system scope wins; otherwise an authenticated account acts as a
    /// person and anyone else is unknown.
    /// </summary>
    public ActingSubject Current
    {
        get
        {
            var scoped = Scoped.Current;
            if (scoped.Kind != ActingSubjectKind.Unknown)
            {
                return scoped;
            }

            return IsAuthenticated
                ? new ActingSubject(ActingSubjectKind.Person, SubjectId, UserName)
                : ActingSubject.Unknown;
        }
    }
}
