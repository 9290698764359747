using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.WebUtilities;

namespace Ixrovik.Server.Security.SignIn;

/// <summary>
/// A person, signed in to the host, adds a CMS login to their own account (epic #377, the add-on
/// service profiles). The sign-in ceremony is the one real login uses (the #410 contract); the two
/// properties set here are what make it a link: the callback edits the person's account instead
/// of signing one in, and the handler signs out again afterwards, because the person keeps their
/// own Ixrovik login and the cookies of both at once are how an identity gets crossed.
/// </summary>
public static class CmsSignInLink
{
    /// <summary>The <see cref="AuthenticationProperties.Items"/> key that arms the link mode.</summary>
    public const string ModeItemKey = "ixrovik:mode";

    /// <summary>The <see cref="AuthenticationProperties.Items"/> key holding the subject id (a string, so it round-trips through the signed OAuth properties).</summary>
    public const string LinkSubjectItemKey = "ixrovik:link_subject";

    /// <summary>The value the link challenge carries.</summary>
    public const string LinkMode = "link";

    /// <summary>
    /// The challenge that links a CMS login to the person the principal holds: back to the place
    /// of the link, with the subject the callback must edit. A limited-preview principal is refused,
    /// as is one without a subject.
    /// </summary>
    /// <returns>The properties, or null when the principal is not a person.</returns>
    public static AuthenticationProperties? ChallengeFor(ClaimsPrincipal user, string returnUrl)
    {
        // The null check throws on a missing principal, while every other refusal returns null so
        // the endpoint can answer 403.
        ArgumentNullException.ThrowIfNull(user);
        // Each clause refuses on its own: an unparsable or empty subject claim counts as no
        // subject, and the limited-preview flag matches "true" in any letter case.
        if (user.Identity?.IsAuthenticated != true
            || !Guid.TryParse(user.FindFirstValue("ixrovik:subject_id"), out Guid subject)
            || subject == Guid.Empty
            || string.Equals(user.FindFirstValue("ixrovik:is_limited_preview"), "true", StringComparison.OrdinalIgnoreCase))
        {
            // Anonymous, no subject to link to, or caller-issued limited-preview: the 403, and the
            // browser off to the password login. A limited-preview principal is not a person and
            // owns no CMS logins (API_surface_contract.md B.14) — a manage permission can ride
            // along on it, so without this clause one could link someone else's account, or the
            // audit would chase an identity no one will ever sign in with. A caller-issued
            // subject-only principal is already shut out above, the same way: no subject claim.
            return null;
        }
        // A return URL that is not local falls back to "/ixrovik", so the link can never send the
        // browser off this host.
        return new AuthenticationProperties
        {
            RedirectUri = LoginEndpoints.IsLocalReturnUrl(returnUrl) ? returnUrl : "/ixrovik",
            Items = { [ModeItemKey] = LinkMode, [LinkSubjectItemKey] = subject.ToString("D") },
        };
    }

    /// <summary>Whether a callback's properties arm the link mode (an unsigned query parameter must never be able to do it).</summary>
    public static bool IsLinkMode(AuthenticationProperties properties)
    {
        // The mode is read only from the properties, and it must equal "link" exactly, case
        // included.
        return properties.Items.TryGetValue(ModeItemKey, out string? mode)
            && string.Equals(mode, LinkMode, StringComparison.Ordinal);
    }

    /// <summary>The subject a finished link will be written to, or null when the properties carry none.</summary>
    internal static Guid? LinkSubjectOf(AuthenticationProperties properties)
    {
        // A missing, unparsable or empty subject all give null, so the caller has exactly one "no
        // subject" case to refuse.
        return properties.Items.TryGetValue(LinkSubjectItemKey, out string? raw)
            && Guid.TryParse(raw, out Guid subject)
            && subject != Guid.Empty
            ? subject
            : null;
    }

    /// <summary>Where the link lands once the ceremony is over and the login cookies are gone: the completion path with the caller's return URL on the query.</summary>
    public static string CompletionRedirect(string provider, string returnUrl)
    {
        // The return URL is appended as a query parameter and escaped by QueryHelpers; it is not
        // checked here, so the caller must pass one already vetted.
        return QueryHelpers.AddQueryString(CmsSignInPaths.Completion(provider), "returnUrl", returnUrl);
    }
}
