namespace Ixrovik.Server.Security.SignIn;

/// <summary>
/// Which identity people log in to Ixrovik with (epic #377 #385): a CMS mount login armed by
/// configuration instead of the ?mount= parameter. Unset, nothing changes — the password form
/// stays the only login. Set to a mount the host has connected and synchronized (its display name
/// as written in that CMS's client code), and the login page offers that CMS and nothing else:
/// the password form steps aside, and the endpoints refuse the leftovers — an explicit ?mount=,
/// a workstation challenge to the CMS, a challenge to any other CMS, the password — so
/// configuration is the single source of the login method (test-cms-sign-in.md, section 3).
/// </summary>
public sealed class LeadSignInOptions
{
    /// <summary>The configuration section these options are bound from.</summary>
    public const string SectionName = "Ixrovik:Security:LeadSignIn";

    /// <summary>The CMS mount, by its display name as written in the CMS client code; unset or blank keeps the password login, and it must map uniquely to one CMS.</summary>
    public string? Mount { get; set; }

    /// <summary>The login button's text; unset or blank uses the CMS's own name, which is the same fact and stays true when the CMS is updated.</summary>
    public string? Label { get; set; }

    /// <summary>The mount trimmed, or null when unset or blank; a mount must name a connected mount so login cannot be armed at one nobody owns.</summary>
    public string? MountKey => string.IsNullOrWhiteSpace(Mount)
        ? null
        : Mount.Trim();

    /// <summary>Whether a linked login may create an account when the CMS account owns a free email address; when false, a person who already has a Ixrovik account still links to it and everyone else waits for one to be created first.</summary>
    public bool CreateAccounts { get; set; } = true;
}
