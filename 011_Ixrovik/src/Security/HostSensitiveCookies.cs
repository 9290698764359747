using System;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Ixrovik.Security;

/// <summary>
/// The cookies the installed host declares for its own sign-in: the cookie of every cookie
/// authentication scheme it registers. Such a cookie is never handed on to another server.
/// </summary>
public static class HostSensitiveCookies
{
    /// <summary>
    /// Whether the name is one of the host's sign-in cookies, or one of the chunks ("C1", "C2", …)
    /// a large ticket is split into; false when no host services are available.
    /// </summary>
    public static bool IsDeclared(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;

        var services = Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider;
        var schemes = services?.GetService<IAuthenticationSchemeProvider>();
        var options = services?.GetService<IOptionsMonitor<CookieAuthenticationOptions>>();
        if (schemes == null || options == null)
            return false;

        foreach (var scheme in schemes.GetAllSchemesAsync().GetAwaiter().GetResult())
        {
            if (!typeof(CookieAuthenticationHandler).IsAssignableFrom(scheme.HandlerType))
                continue;

            var cookieName = options.Get(scheme.Name)?.Cookie?.Name;
            if (!string.IsNullOrEmpty(cookieName) && name.StartsWith(cookieName, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
