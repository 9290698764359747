namespace Ixrovik.Security;

/// <summary>
/// The SameSite attribute of the host's sign-in cookie.
/// </summary>
public enum IxrovikSameSite
{
    /// <summary>No SameSite cookie attribute.</summary>
    Unspecified,
    /// <summary>
    /// Lax still sends the cookie on top-level cross-site navigation; Strict does not.
    /// </summary>
    Lax,
    Strict
}

/// <summary>
/// A host's own record of the live browser sign-in.
/// </summary>
public interface IHostSignInTicket
{
    /// <summary>
    /// Where to send an interactive sign-in.
    /// </summary>
    string LoginPath { get; }

    /// <summary>
    /// Renews the host's sign-in record. Returns false when no record is readable.
    /// </summary>
    bool TryRenew();

    /// <summary>
    /// Extends the host's sign-in record.
    /// </summary>
    void Extend();
}

/// <summary>
/// How the core names and interrogates the platform account on which Ixrovik identities are grafted.
/// </summary>
public interface INativeAccountFaces
{
    /// <summary>The content-side description of the account with <paramref name="userName"/>.</summary>
    ContentSubject Describe(string userName);

    /// <summary>Whether an account with <paramref name="userName"/> exists.</summary>
    bool Exists(string userName);

    /// <summary>Whether the account with <paramref name="userName"/> belongs to the role named
    /// <paramref name="roleName"/>.</summary>
    bool IsInRole(string userName, string roleName);

    /// <summary>Runs the enclosed reads as the account with <paramref name="userName"/>.</summary>
    IDisposable Impersonate(string userName);
}
