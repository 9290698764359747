namespace Ixrovik.Server.Security
{
    /// <summary>Thrown when a password change is asked for an account that has no local password.</summary>
    internal sealed class AccountHasNoPasswordException(string userName)
        : System.InvalidOperationException($"The local user '{userName}' has no password to change.")
    {
        /// <summary>
        /// Kept so callers can report which account was refused without parsing the message.
        /// </summary>
        public string UserName { get; } = userName;
    }

    /// <summary>One way of signing in to an account.</summary>
    internal sealed record RuntimeAccountSignIn(string Kind, string Issuer, string Account);

    /// <summary>What an administrator sees of an account.</summary>
    internal sealed record RuntimeAccountSummary(
        System.Guid SubjectId,
        string UserName,
        string DisplayName,
        string Email,
        bool IsAdministrator,
        bool IsDisabled,
        bool MustChangePassword,
        System.DateTime? LockoutEndUtc,
        System.DateTime? LastSignInUtc,
        bool HasPassword,
        System.Collections.Generic.IReadOnlyList<string> RoleNames,
        System.Collections.Generic.IReadOnlyList<RuntimeAccountSignIn> SignIns,
        System.Collections.Generic.IReadOnlyList<string> AdministratorGrantedBy,
        bool AdministratorRemovedByHand);

    /// <summary>What the role screen sees for each group.</summary>
    internal sealed record RuntimeRoleSummary(string Name, int MemberCount, bool IsAdministrators);
}
