/*
 * Maps three GET routes that serve icons resolved by ContentIconResolver. They answer 404 for
 * paths it rejects and otherwise stream the bytes with a public Cache-Control lifetime.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Ixrovik.Server;

internal static class ContentIconEndpoints
{
    public static WebApplication MapContentIcons(this WebApplication app)
    {
        // The catch-all parameter passes the full remaining path, slashes included, to the
        // resolver.
        app.MapGet("/temp/iconcache/{**iconPath}",
            static (HttpContext context, string iconPath, ContentIconResolver resolver) =>
            {
                if (!resolver.TryResolve(iconPath, out var icon) || icon is null)
                {
                    return Results.NotFound();
                }

                // Without a duration the icon is cached for 300 seconds; the long cast truncates
                // fractions (90.7 s becomes 90) and negatives clamp to 0.
                var maxAge = icon.CacheDuration ?? TimeSpan.FromMinutes(5);
                context.Response.Headers.CacheControl =
                    $"public,max-age={Math.Max(0, (long)maxAge.TotalSeconds)}";

                return Results.File(icon.Content, icon.ContentType);
            });

        // Both prefixes share ServeIcon, which repeats the inline handler's logic.
        app.MapGet("/~/icon/{**iconPath}",
            static (HttpContext context, string iconPath, ContentIconResolver resolver)
                => ServeIcon(context, iconPath, resolver));
        app.MapGet("/-/icon/{**iconPath}",
            static (HttpContext context, string iconPath, ContentIconResolver resolver)
                => ServeIcon(context, iconPath, resolver));
        return app;
    }

    internal static IResult ServeIcon(HttpContext context, string iconPath,
        ContentIconResolver resolver)
    {
        if (!resolver.TryResolve(iconPath, out var icon) || icon is null)
        {
            return Results.NotFound();
        }

        var maxAge = icon.CacheDuration ?? TimeSpan.FromMinutes(5);
        context.Response.Headers.CacheControl =
            $"public,max-age={Math.Max(0, (long)maxAge.TotalSeconds)}";
        return Results.File(icon.Content, icon.ContentType);
    }
}
