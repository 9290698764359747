using System.Net.Http;

namespace Ixrovik.Integrations.Kit;

/// <summary>the one place the HTTP mount sources build their handler, so its settings hold across every HTTP mount backend,
/// never one by one.</summary>
public static class MountHttpHandlers
{
    /// <summary>the handler the HTTP mount sources build by default: no automatic redirects, no cookies, pooled connections
    /// recycled every five minutes, and a ten-second connect timeout.</summary>
    public static SocketsHttpHandler Default() => new()
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        ConnectTimeout = TimeSpan.FromSeconds(10),
    };
}
