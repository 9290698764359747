namespace Ixrovik.Server.Security.SignIn;

/// <summary>
/// What a CMS login starts with (epic #377). Nothing
/// in this structure is trusted input: <see cref="LeadMount"/> and <see cref="LinkSubject"/> come
/// back on the callback URL, and the profiles resolver (#386) checks them against what the server
/// stored, so a tampered value selects nothing and cannot redirect another mount's
/// credentials.
/// </summary>
public sealed class CmsSignInRequest
{
    /// <summary>
    /// Built only through Link and Login, so a login never carries a subject and a link never
    /// carries a mount.
    /// </summary>
    private CmsSignInRequest(CmsSignInPurpose purpose, Guid? linkSubject, string? leadMount)
    {
        Purpose = purpose;
        LinkSubject = linkSubject;
        LeadMount = leadMount;
    }

    /// <summary>Whether the verified identity becomes a session or a link.</summary>
    public CmsSignInPurpose Purpose { get; }

    /// <summary>For a link, the person whose account gains the identity — the person the link endpoint derived from the principal, never from a request parameter.</summary>
    public Guid? LinkSubject { get; }

    /// <summary>The mount a valid login arms: resolved again from configuration at token time, and the credentials the ceremony requests are exactly that mount's. A tampered value matches nothing then (the LeadSignInReadiness rule, #378 #385).</summary>
    public string? LeadMount { get; }

    /// <summary>A link request for this person. A missing subject is a programming error in whoever derived it from the principal, not an anonymous request — those 403 before this is built (the plugin's LoginSignInStarter contract).</summary>
    public static CmsSignInRequest Link(Guid? subjectId) => new(
        CmsSignInPurpose.Link,
        subjectId is { } id && id != Guid.Empty ? id : null,
        leadMount: null);

    /// <summary>A login request, carrying the mount the login endpoint resolved so the refresh keeps the ceremony's scopes (epic #377 #396); a blank mount is none.</summary>
    public static CmsSignInRequest Login(string? leadMount) => new(
        CmsSignInPurpose.Login,
        linkSubject: null,
        leadMount: string.IsNullOrWhiteSpace(leadMount) ? null : leadMount);
}
