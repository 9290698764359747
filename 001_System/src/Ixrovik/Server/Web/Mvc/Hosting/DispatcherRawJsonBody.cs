/*
 * Keeps a parsed JSON request body in HttpContext.Items for IRawJsonBody consumers; Remember must
 * run earlier in the same request for Read to find it.
 */
using System;

using Microsoft.AspNetCore.Http;

using Newtonsoft.Json.Linq;

using Ixrovik.Settings;

namespace Ixrovik.Server.Web.Mvc.Hosting;

/// <summary>
/// Serves the request's JSON body, remembered on the current HttpContext,
/// to IRawJsonBody consumers.
/// </summary>
public sealed class DispatcherRawJsonBody : IRawJsonBody
{
    /// <summary>
    /// A private object key, so no other entry in Items can match it.
    /// </summary>
    private static readonly object Key = new object();

    private readonly IHttpContextAccessor _accessor;

    public DispatcherRawJsonBody(IHttpContextAccessor accessor)
    {
        _accessor = accessor ?? throw new ArgumentNullException(nameof(accessor));
    }

    internal static void Remember(HttpContext httpContext, JToken body)
    {
        httpContext.Items[Key] = body;
    }

    public JToken Read()
    {
        var httpContext = _accessor.HttpContext;

        // Returns null when there is no current request, no stored body, or a stored value that is
        // not a JToken.
        return httpContext != null && httpContext.Items.TryGetValue(Key, out var value)
            ? value as JToken
            : null;
    }
}
