using System;
using System.Collections.Generic;
using System.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ixrovik.Settings;
using HttpRequest = Microsoft.AspNetCore.Http.HttpRequest;

namespace Ixrovik.Server.Web.Mvc.Hosting;

public static class IxrovikMvcExtensions
{
    /// <summary>
    /// Adds the Ixrovik MVC dispatcher to the request pipeline. Must be called after
    /// <c>UseRouting()</c> and (for controllers that read the session) <c>UseSession()</c>.
    /// </summary>
    public static IApplicationBuilder UseIxrovikMvc(this IApplicationBuilder app, params System.Reflection.Assembly[] controllerAssemblies)
    {
        return app.UseIxrovikMvc(Array.Empty<PathString>(), controllerAssemblies);
    }

    /// <summary>
    /// Adds the Ixrovik MVC dispatcher with old-verb-mismatch synthetic cleanup enabled
    /// for the supplied absolute paths.
    /// </summary>
    public static IApplicationBuilder UseIxrovikMvc(
        this IApplicationBuilder app,
        IReadOnlyCollection<PathString> legacyVerbMismatchPaths,
        params System.Reflection.Assembly[] controllerAssemblies)
    {
        // The static accessor is set once per call; a second call replaces it for all MVC code.
        IxrovikHttpContext.Accessor = app.ApplicationServices.GetRequiredService<IHttpContextAccessor>();

        var dispatcher = new IxrovikMvcDispatcher(
            controllerAssemblies,
            app.ApplicationServices.GetService<ILogger<IxrovikMvcDispatcher>>());

        // A null path list behaves like an empty one, so no synthetic endpoint is ever cleared.
        var legacyPaths = legacyVerbMismatchPaths ?? Array.Empty<PathString>();

        app.Use(async (context, next) =>
        {
            var endpoint = context.GetEndpoint();
            if (endpoint != null)
            {
                // The MVC dispatcher does its own method/route matching and returns a
                // 404/405 itself. A synthetic "method mismatch" endpoint planted by native
                // endpoint routing would make ASP.NET Core signal the 405 instead. When
                // routing itself matched nothing, discard that synthetic endpoint for
                // configured legacy paths and let the dispatcher handle the request.
                // Real route matches still take precedence.
                if (!ShouldClearSyntheticMethodMismatch(context.Request, endpoint, legacyPaths))
                {
                    await next();
                    return;
                }

                // Clearing the endpoint makes later endpoint middleware see no match, so only the
                // dispatcher or the rest of the pipeline answers.
                context.SetEndpoint(null);
            }

            // When the dispatcher declines, the request continues down the pipeline with the
            // endpoint still cleared.
            if (!await dispatcher.TryDispatchAsync(context))
            {
                await next();
            }
        });

        return app;
    }

    /// <summary>
    /// Registers the <see cref="IHttpContextAccessor"/> the MVC code reads the current
    /// <see cref="HttpContext"/> through (see <see cref="IxrovikHttpContext.Accessor"/>).
    /// </summary>
    public static IServiceCollection AddIxrovikMvc(this IServiceCollection services)
    {
        services.AddHttpContextAccessor();
        services.AddSingleton<IRawJsonBody, DispatcherRawJsonBody>();
        return services;
    }

    /// <summary>
    /// Returns true only for a non-route endpoint whose path matches a configured legacy path,
    /// ignoring case and trailing slashes.
    /// </summary>
    internal static bool ShouldClearSyntheticMethodMismatch(
        HttpRequest request,
        Endpoint endpoint,
        IReadOnlyCollection<PathString> legacyVerbMismatchPaths)
    {
        // Real route endpoints keep their normal native method-mismatch behavior.
        if (endpoint is Microsoft.AspNetCore.Routing.RouteEndpoint)
        {
            return false;
        }

        // "/orders/" and "/orders" compare equal, as do "/Orders" and "/orders".
        var requestPath = NormalizeTrailingSlash(request.Path);
        foreach (var legacyPath in legacyVerbMismatchPaths)
        {
            if (requestPath.Equals(NormalizeTrailingSlash(legacyPath), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static PathString NormalizeTrailingSlash(PathString path)
    {
        var value = path.Value;
        // A lone "/" is kept, so the root path never normalizes to an empty string; "/a//" trims
        // to "/a".
        return value != null && value.Length > 1 && value.EndsWith('/')
            ? new PathString(value.TrimEnd('/'))
            : path;
    }
}
