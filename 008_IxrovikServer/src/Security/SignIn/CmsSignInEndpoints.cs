using System.Net;
using System.Text.Json;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Ixrovik.Server.Security.SignIn.Connectors;

namespace Ixrovik.Server.Security.SignIn;

/// <summary>
/// The synchronous tail of a CMS sign-in, shared by the remaining CMS endpoints (WordPress, Drupal, Backdrop) and
/// the lead's OAuth callback: mounting, the interactive link, and rendering the CMS's completion page.
/// </summary>
internal static class CmsSignInEndpoints
{
    /// <summary>
    /// Every CMS adapter declares its scheme as a service (see <see cref="ICmsSignInScheme"/>); the host endpoints,
    /// the console's sign-in view and the negotiation resolve them from here.
    /// </summary>
    internal static IReadOnlyList<ICmsSignInScheme> Schemes(IServiceProvider services) =>
        services.GetServices<ICmsSignInScheme>().ToList();

    /// <summary>
    /// The lead providers presented at sign-in and through link/unlink — one mount per service, in the order the
    /// lead presents them. A CMS adapter never appears here; its sessionless login routes remain distinct because
    /// they bypass <see cref="ILeadSignInActivation"/> and its workspace session bootstrap.
    /// </summary>
    internal static IReadOnlyList<string> LeadProviders(IServiceProvider services) =>
        services.GetServices<ILeadSignIn>().Select(lead => lead.Provider).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>Registers every provider-specific login and link route and each CMS's completion page (U66/S71). The mount routes each resolve the lead's current
    /// per-request declaration; which lead is declared is the answer to "which identity is your Ixrovik account", so a mount for any other service
    /// is a 404 rather than a second way in — and with no lead declared every mount is, making sign-in impossible until one is declared.</summary>
    public static void MapCmsSignIn(this WebApplication app)
    {
        // The service names the lead declares — resolved from DI, never transcribed here. No registered lead → no lead mounts:
        // a WordPress-only deployment is one whose Google route answers 404.
        foreach (var provider in LeadProviders(app.Services))
        {
            // The lead registration's login route, mounted only when this service is the one the current
            // per-request activation declares. The service decides what the route establishes:
            //   Console   — an operator console identity, through the embedded Ixrovik sign-in page at
            //               /ixrovik/auth/login (the per-service routes are the browser-only windows underneath
            //               the local /ixrovik workspace and must not bypass
            //               ILeadSignInActivation.TryBootstrapAsync);
            //   Federated — a runtime account joined to the declared CMS's authoritative stable person,
            //               through the host's correct sessionless route.
            app.MapGet(CmsSignInPaths.Login(provider), async context =>
            {
                // The lead declaration is resolved on each request, so changing the declared lead
                // takes effect without remapping routes.
                var setup = await context.RequestServices.GetRequiredService<LeadSignIn>().ResolveAsync(context.RequestAborted);
                var lead = setup.Ready;
                // A mount for any service other than the currently declared lead answers 404. With
                // no lead declared, every mount answers 404.
                if (lead == null || !string.Equals(lead.Provider, provider, StringComparison.Ordinal))
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }
                var returnUrl = context.Request.Query["returnUrl"].ToString();
                // The return target must be a local path. Anything else is replaced by the
                // workspace root, so the redirect after sign-in cannot leave the site.
                await lead.StartAsync(context, setup.Mount, LoginEndpoints.IsLocalReturnUrl(returnUrl) ? returnUrl : "/ixrovik");
            });
        }

        // Every CMS's Continue button and failure redirect use exactly this shape.
        foreach (var scheme in Schemes(app.Services))
        {
            // Link mode (U67): the signed-in account is challenged again — already-signed-in providers skip the
            // consent screen — so the CMS connects the CURRENT Ixrovik account rather than signing in a new one.
            // The state ({ subject, mode }, the subject from the presenting identity rather than a parameter) is what
            // the callback validates: the account linked is the signed-in one always, and signing in as someone else
            // proves no link intent.
            app.MapGet(CmsSignInPaths.Link(scheme.Provider), async context =>
            {
                // A null challenge means there is no signed-in subject to bind, so the link is
                // forbidden instead of being started as a fresh sign-in.
                var properties = CmsSignInLink.ChallengeFor(context.User, context.Request.Query["returnUrl"].ToString());
                if (properties == null)
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return;
                }
                await context.ChallengeAsync(scheme.AuthenticationScheme, properties);
            });

            // The fixed, script-free completion page. It carries no tokens and no link, and its content type and cache headers are written
            // exactly once, through the same path a plain result takes.
            app.MapGet(CmsSignInPaths.Completion(scheme.Provider), CmsSignInEndpoints.WriteCompletionAsync);
        }

        // Connector person sign-in routes are mapped after the CMS routes, as part of the same
        // call.
        Connectors.ConnectorPersonSignInRegistration.MapConnectorPersonSignIn(app);
    }

    /// <summary>The provider's fixed local completion page, written with the no-store cache headers of every auth response.</summary>
    internal static async Task WriteCompletionAsync(HttpContext context)
    {
        var returnUrl = context.Request.Query["returnUrl"].ToString();
        // The target is checked to be local before it is encoded twice: HTML-encoded for the link
        // and meta refresh, and JSON-encoded for the script string. Each form stays safe in its
        // own context.
        var target = LoginEndpoints.IsLocalReturnUrl(returnUrl) ? returnUrl : "/ixrovik";
        var href = WebUtility.HtmlEncode(target);
        var script = JsonSerializer.Serialize(target);
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.Headers.CacheControl = "no-store";
        context.Response.Headers.Pragma = "no-cache";
        context.Response.Headers["Referrer-Policy"] = "no-referrer";
        await context.Response.WriteAsync(
            AuthPageLayout.Render("Completing sign-in · Ixrovik",
                $"<h1>Completing sign-in</h1>\n<p class=\"lead\">You are being taken back to the editor. <a href=\"{href}\">Continue</a></p>\n<script>location.replace({script});</script>",
                headExtra: $"<meta http-equiv=\"refresh\" content=\"0;url={href}\" />"),
            context.RequestAborted);
    }
}

/// <summary>
/// The closed failure codes a CMS sign-in or link round trip returns on its local redirect. A provider-specific
/// code names only a neutral local fact. The adapters add upstream-specific codes (<c>wordpress-forbidden</c> and
/// their peers), whose neutral presentation belongs in <see cref="ICmsSignInScheme.FailureMessage"/>; the host's
/// closed vocabulary matches none of those, so it yields <see langword="null"/> and the caller supplies that
/// adapter's.
/// </summary>
/// <remarks>
/// The message is chosen by the failure, not by whichever button the person came through (U68).
/// </remarks>
public static class CmsSignInFailures
{
    /// <summary>The CMS account is linked to more than one Ixrovik person, so the login is refused.</summary>
    internal static string AmbiguousLinkCode(string provider)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(provider);
        return provider + "-ambiguous-link";
    }

    /// <summary>The CMS account is linked to no Ixrovik account and accounts are not created at sign-in, so nobody was signed in.</summary>
    public static string NotLinkedCode(string provider)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(provider);
        return provider + "-not-linked";
    }

    /// <summary>The vault refused — this CMS user is already linked to a different Ixrovik person.</summary>
    public static string UserLinkedCode(string provider)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(provider);
        return provider + "-user-linked";
    }

    /// <summary>
    /// The message a neutral code is presented with, for any CMS; <see langword="null"/> for codes local to another provider.
    /// </summary>
    public static string NeutralMessage(string provider, string cmsName, string errorCode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(provider);
        // The codes are rebuilt from the provider and compared ordinally. For example, for
        // provider "wordpress" the exact string "wordpress-not-linked" matches, and anything else
        // falls through to null.
        if (string.Equals(errorCode, AmbiguousLinkCode(provider), StringComparison.Ordinal))
            return $"This {cmsName} account is linked to more than one Ixrovik person; sign in with your Ixrovik account.";
        if (string.Equals(errorCode, NotLinkedCode(provider), StringComparison.Ordinal))
            return $"This {cmsName} account is not linked to a Ixrovik account. Sign in with your Ixrovik account, then link it under Settings → Personal → Connected Accounts.";
        if (string.Equals(errorCode, UserLinkedCode(provider), StringComparison.Ordinal))
            return $"This {cmsName} user is already linked to another Ixrovik person. Ask an administrator.";
        return null;
    }

    /// <summary>
    /// The one message a failure code is presented with, whether it arrives directly or through a redirect's
    /// query (<see cref="Route"/>). The neutral provider codes are consulted first and mean the same thing at every
    /// CMS; any other code keeps the wording the CMS declares for it.
    /// </summary>
    internal static string FailureMessage(ICmsSignInScheme scheme, string errorCode)
    {
        ArgumentNullException.ThrowIfNull(scheme);
        // Neutral codes are checked first, so an adapter cannot reword them. The adapter's own
        // message is used only for codes it owns.
        return NeutralMessage(scheme.Provider, scheme.CmsName, errorCode) ?? scheme.FailureMessage(errorCode);
    }

    /// <summary>
    /// The local route a failure redirects to. A link carries its outcome back to the page that started it —
    /// grouped into <see cref="LinkOrLoginRoute"/> so the decision is one and cannot be reimplemented per adapter.
    /// </summary>
    internal static string Route(string provider, AuthenticationProperties properties, string errorCode)
        => properties != null
            ? LinkOrLoginRoute(provider, properties, errorCode)
            : QueryHelpers.AddQueryString("/ixrovik/auth/login", "error", errorCode);

    /// <summary>
    /// The local route a neutral failure redirects to, built without a <see cref="ICmsSignInScheme"/> or a URL
    /// generator. Those owners consult this same rule, so the decision has exactly one implementation.
    /// </summary>
    /// <remarks>
    /// Link state is a relative local target plus its fixed mode marker. Completion ends the browsing context and
    /// returns to that marked target; stale protected state or ordinary sign-in state stays on the sign-in page.
    /// </remarks>
    public static string LinkOrLoginRoute(string provider, AuthenticationProperties properties, string errorCode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(provider);
        ArgumentNullException.ThrowIfNull(properties);
        if (CmsSignInLink.IsLinkMode(properties))
        {
            // A link returns to its own start page only if RedirectUri is a local path, and
            // otherwise to the workspace root.
            var route = LoginEndpoints.IsLocalReturnUrl(properties.RedirectUri) ? properties.RedirectUri : "/ixrovik";
            // Inside the manage page a wrong-account attempt is explained inline; outside it the sign-in route
            // above already carries the same account-specific presentation. One message either way.
            var linkError = string.Equals(errorCode, UserLinkedCode(provider), StringComparison.Ordinal)
                ? errorCode
                : provider;
            return CmsSignInLink.CompletionRedirect(provider, QueryHelpers.AddQueryString(route, "linkError", linkError));
        }

        var parameters = new Dictionary<string, string> { ["error"] = errorCode };
        // A login failure carries the return URL on to the sign-in page only when it is local, so
        // a retry lands in the same place.
        if (LoginEndpoints.IsLocalReturnUrl(properties.RedirectUri))
            parameters["returnUrl"] = properties.RedirectUri;
        return QueryHelpers.AddQueryString("/ixrovik/auth/login", parameters);
    }
}
