using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Ixrovik.Server.Security;

/// <summary>
/// Names the sign-in page on every 401 answer in <see cref="IxrovikAuthPaths.LoginUrlHeader"/>, so
/// a script call refused for want of a session knows where the user signs in: the host's
/// <see cref="IHostAuthLinks"/> login URL, the runtime's own login page without one.
/// </summary>
internal static class IxrovikAuthConfigPipeline
{
    public static IApplicationBuilder UseIxrovikAuthConfig(this IApplicationBuilder app)
    {
        var loginUrl = (app.ApplicationServices.GetService<IHostAuthLinks>() ?? HostAuthLinks.IxrovikRoutes).LoginUrl;
        return app.Use(async (context, next) =>
        {
            context.Response.OnStarting(() =>
            {
                if (context.Response.StatusCode == StatusCodes.Status401Unauthorized)
                {
                    context.Response.Headers[IxrovikAuthPaths.LoginUrlHeader] = loginUrl;
                }

                return Task.CompletedTask;
            });
            await next().ConfigureAwait(false);
        });
    }
}
