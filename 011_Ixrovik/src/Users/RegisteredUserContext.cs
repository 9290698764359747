using System;
using Ixrovik.DependencyInjection;

#nullable disable
namespace Ixrovik.Users;

/// <summary>The registered user context, falling back to the ambient adapter.</summary>
internal static class RegisteredUserContext
{
    /// <summary>
    /// Looked up on every call. A context registered later takes effect without a restart.
    /// </summary>
    internal static IUserContext Require()
    {
        // Hosts may register a user context; otherwise the ambient account is used.
        return (ServiceLocator.ServiceProvider?
            .GetService(typeof(IUserContext)) as IUserContext)
            ?? AmbientUserContextAdapter.Instance;
    }
}

/// <summary>
/// Exposes the existing ambient account and role facade as a registered identity
/// context. Hosts can replace <see cref="IUserContext"/> without changing consumers.
/// </summary>
internal sealed class AmbientUserContextAdapter : IUserContext
{
    internal static readonly AmbientUserContextAdapter Instance =
        new AmbientUserContextAdapter();

    /// <summary>
    /// The adapter keeps no user state. Each member reads Current afresh, so the shared instance
    /// follows whichever account is ambient.
    /// </summary>
    private static AmbientUser User => AmbientAccounts.Current;

    /// <summary>
    /// SubjectId is exposed only for authenticated users.
    /// </summary>
    public string SubjectId => User?.IsAuthenticated == true ? User.SubjectId : null;

    public string UserName => User?.UserName;

    /// <summary>
    /// Falls back to the login name when there is no display name.
    /// </summary>
    public string DisplayName => User?.DisplayName ?? User?.UserName;

    public string Email => User?.Email;

    public bool IsAuthenticated => User?.IsAuthenticated == true;

    /// <summary>
    /// Administrator only when also authenticated.
    /// </summary>
    public bool IsAdministrator =>
        User?.IsAuthenticated == true && User.IsAdministrator;

    /// <summary>
    /// Returns an empty collection rather than null when there is no user or no roles.
    /// </summary>
    public System.Collections.Generic.IReadOnlyCollection<string> RoleNames =>
        User?.RoleNames ?? System.Array.Empty<string>();

    public System.Collections.Generic.IReadOnlyCollection<string> RoleIds =>
        User?.RoleIds ?? System.Array.Empty<string>();

    public bool IsLimitedPreviewUser => User?.IsLimitedPreviewUser == true;
}
