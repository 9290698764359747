namespace Ixrovik.Server.Security.SignIn;

/// <summary>
/// The path shapes of the federated login a CMS opens on this host (epic #377): per provider, the
/// pair the security manage surface says is safe to expose to an anonymous browser (#410's
/// <c>ICmsSignIn</c> contract) — plus the integration startup the add-on service profiles act
/// through (epic #377 #379), which an agent, not a person's browser, drives. Read next to the
/// callback paths <c>DefaultAuthorizationPolicyProvider</c> marks anonymous-with-reason in code,
/// and <c>anonymous-paths.json</c>, which names the network side; those knowledge values form
/// sets, these build single experiences, so each route shape is stated once and every other
/// reference points here. The providers themselves bind these paths (<c>ConfigureSignInAsync</c>)
/// in #381.
/// </summary>
public static class CmsSignInPaths
{
    /// <summary>Where the browser starts a login through this CMS: the login endpoint issues the provider challenge.</summary>
    public static string Login(string provider)
    {
        // The provider is inserted as given, without escaping or validation, so callers must pass
        // a route-safe provider name.
        return $"/ixrovik/auth/login/{provider}";
    }

    /// <summary>Where a signed-in person starts linking this CMS to their account: a challenge carrying the link marker and their DB subject (epic #377 #382). The provider accepts only a challenge its own contract names; the OIDC callback guard ignores the marker from a URL.</summary>
    public static string Link(string provider)
    {
        return $"/ixrovik/auth/link/{provider}";
    }

    /// <summary>Where the provider returns after a successful login from this CMS: the conventional callback path ASP.NET middleware completes. Every provider's startup binds this path; the OIDC remote-failure guard exempts only a ceremony carrying the link marker (epic #377 #382).</summary>
    public static string Callback(string provider)
    {
        // The root-level "/signin-{provider}" shape is the default callback path of the ASP.NET
        // remote handlers; moving it means rebinding every provider.
        return $"/signin-{provider}";
    }

    /// <summary>Where the link ends at the origin: the callback location plus the completion segment, which runs the link and signs the login cookies out again.</summary>
    public static string Completion(string provider)
    {
        // Built from Callback, so the completion stays under the callback path whenever that
        // changes; "oidc" gives "/signin-oidc/complete".
        return $"{Callback(provider)}/complete";
    }

    /// <summary>Where a service profile's provider consent returns to: the add-on integration startup (epic #377 #379). A granted consent re-leases the profile's bundle (#388); a refused one is a state on the integration record, which the agent reads through the integration API.</summary>
    public static string IntegrationCompletion(string provider)
    {
        return $"/ixrovik/integrations/{provider}/oauth/complete";
    }

    /// <summary>The provider's anonymous-path set for the connection arm, with patterns written exactly as <c>anonymous-paths.json</c> states them.</summary>
    public static IEnumerable<string> PublicPaths(string provider)
    {
        // Link is left out on purpose: starting a link needs a signed-in person, so it must never
        // be anonymous.
        return [Login(provider), Callback(provider), Completion(provider), IntegrationCompletion(provider)];
    }
}
