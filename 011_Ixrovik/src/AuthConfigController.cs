using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Mvc;
using Ixrovik.Content;
using Ixrovik.DependencyInjection;
using Ixrovik.Providers;
using Ixrovik.Users;

namespace Ixrovik;

/// <summary>
/// Host seam: the login/logout URLs Ixrovik links to. The Ixrovik host and each inapp host
/// answer their own routes; the site configures whatever route names it registers.
/// </summary>
public sealed class AuthConfigController : Controller
{
    /// <summary>
    /// Anonymous callers get no content model, only the auth links, so the editor can still offer a
    /// sign-in link. The answer is marked no-store so one user's model is never served from a cache
    /// to another.
    /// </summary>
    [HttpGet]
    public async Task<ActionResult> Index()
    {
        Response.Cache.SetCacheability(System.Web.HttpCacheability.NoCache);
        Response.Cache.SetNoStore();

        IServiceProvider? services = ServiceLocator.ServiceProvider;

        IDictionary<string, object> payload = services?.GetService(typeof(IUserContext)) is IUserContext { IsAuthenticated: true }
            ? await ContentModelDocument.BuildAsync(PersonReadRoute.InScope(
                (Ixrovik.Content.Contracts.IContentStores?)services!.GetService(typeof(Ixrovik.Content.Contracts.IContentStores))))
            : new Dictionary<string, object>();

        // Without a host registration, the Ixrovik host's own routes are used.
        IHostAuthLinks links = services?.GetService(typeof(IHostAuthLinks)) as IHostAuthLinks ?? HostAuthLinks.IxrovikRoutes;

        // Set after the model is built, so an "auth" key from the model is overwritten.
        payload["auth"] = new
        {
            login = links.LoginUrl,
            logout = links.LogoutUrl,
            changePassword = links.ChangePasswordUrl
        };

        return Json(payload, JsonRequestBehavior.AllowGet);
    }
}
