/*
 * Decides whether the insecure development cookie profile may be used, and tests hosts for
 * loopback.
 */
using System;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace Ixrovik.Server.Security;

public static class RuntimeCookieProfile
{
    public static bool UseDevelopmentProfile(WebApplicationBuilder builder)
    {
        if (!builder.Environment.IsDevelopment())
            return false;
        // Bindings come from the urls setting, then from ASPNETCORE_URLS; with neither set, the
        // profile is allowed.
        var urls = builder.Configuration["urls"] ?? Environment.GetEnvironmentVariable("ASPNETCORE_URLS");
        if (string.IsNullOrWhiteSpace(urls))
            return true;
        foreach (var endpoint in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri))
                continue;
            if (uri.Scheme != Uri.UriSchemeHttp)
                continue;
            if (!IsLoopbackHost(uri.Host))
                throw new InvalidOperationException("The insecure development authentication cookie is allowed only on loopback HTTP bindings.");
        }
        return true;
    }

    /// <summary>
    /// Checks the host part of the Host header, that is, what the client addressed, not the
    /// connection's remote address.
    /// </summary>
    internal static bool IsLoopbackRequest(HttpRequest request) =>
        IsLoopbackHost(request.Host.Host);

    private static bool IsLoopbackHost(string host) =>
        string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) ||
        (IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address));
}
