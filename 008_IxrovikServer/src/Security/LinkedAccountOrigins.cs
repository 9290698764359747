namespace Ixrovik.Server.Security;

/// <summary>
/// The vault's spellings of how a linked account was completed (<see cref="LinkedAccountOrigin"/>):
/// the values of the <c>origin</c> column.
/// </summary>
internal static class LinkedAccountOrigins
{
    /// <summary>The vault's spelling of <see cref="LinkedAccountOrigin.SignIn"/>.</summary>
    internal const string SignIn = "sign-in";

    /// <summary>The vault's spelling of <see cref="LinkedAccountOrigin.AccountLink"/>.</summary>
    internal const string AccountLink = "account-link";

    /// <summary>The vault's spelling of <see cref="LinkedAccountOrigin.MountConnect"/>.</summary>
    internal const string MountConnect = "mount-connect";

    /// <summary>The vault's spelling of <see cref="LinkedAccountOrigin.AdminLink"/>.</summary>
    internal const string AdminLink = "admin-link";

    /// <summary>Spells an origin as the vault stores it.</summary>
    /// <param name="origin">The completion.</param>
    internal static string Spelling(LinkedAccountOrigin origin) => origin switch
    {
        LinkedAccountOrigin.SignIn => SignIn,
        LinkedAccountOrigin.AccountLink => AccountLink,
        LinkedAccountOrigin.MountConnect => MountConnect,
        LinkedAccountOrigin.AdminLink => AdminLink,
        _ => throw new ArgumentOutOfRangeException(nameof(origin), origin, "Not a linked account origin."),
    };

    /// <summary>
    /// Parses a stored spelling. A spelling outside the vocabulary is refused rather than
    /// mapped to an origin the deployment does not know.
    /// </summary>
    /// <param name="spelling">The vault's <c>origin</c> column value.</param>
    internal static LinkedAccountOrigin Parse(string spelling) => spelling switch
    {
        SignIn => LinkedAccountOrigin.SignIn,
        AccountLink => LinkedAccountOrigin.AccountLink,
        MountConnect => LinkedAccountOrigin.MountConnect,
        AdminLink => LinkedAccountOrigin.AdminLink,
        _ => throw new InvalidOperationException($"The vault holds a link of unknown origin '{spelling}'."),
    };
}
