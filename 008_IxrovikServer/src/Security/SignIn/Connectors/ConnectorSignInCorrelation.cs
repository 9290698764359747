using Microsoft.AspNetCore.WebUtilities;

using System.Security.Cryptography;

using System.Text;

namespace Ixrovik.Server.Security.SignIn.Connectors;

/// <summary>
/// The browser-side correlation of one connector sign-in (<see cref="ConnectorPersonSignIn"/>): a random value the browser
/// of the attempt holds in a cookie, whose hash the attempt row stores, so that only the browser that started an
/// attempt can finish it.
/// </summary>
internal static class ConnectorSignInCorrelation
{
    /// <summary>The browser cookie of one attempt: one per attempt, so the attempts running at once coexist.</summary>
    internal static string CookieName(Guid attemptId)
        => ".Ixrovik.SignIn." + attemptId.ToString("N");

    /// <summary>
    /// A new correlation value and its stored hash: the value is 32 random bytes in base64url, and the hash is the
    /// SHA-256 of that text.
    /// </summary>
    internal static (string Value, byte[] Hash) NewValue()
    {
        // With 32 bytes (256 bits) the value cannot be guessed; base64url gives 43 characters that
        // are safe in a cookie.
        var bytes = RandomNumberGenerator.GetBytes(32);
        var value = WebEncoders.Base64UrlEncode(bytes);

        return (value, Hash(value));
    }

    /// <summary>Puts the correlation value the browser gets back, for one attempt and its expiry.</summary>
    internal static void Set(HttpContext context, string provider, Guid attemptId, string value, DateTimeOffset expires)
    {
        ArgumentNullException.ThrowIfNull(context);

        context.Response.Cookies.Append(CookieName(attemptId), value, Options(context, provider, expires));
    }

    /// <summary>The hash of what this browser presents for the attempt, or null when it presents none.</summary>
    internal static byte[]? Read(HttpContext context, Guid attemptId)
    {
        ArgumentNullException.ThrowIfNull(context);

        // A missing or empty cookie yields null, and the caller then refuses before touching the
        // store.
        return context.Request.Cookies.TryGetValue(CookieName(attemptId), out var value) && !string.IsNullOrEmpty(value)
            ? Hash(value)
            : null;
    }

    /// <summary>Ends the attempt's browser correlation.</summary>
    internal static void Clear(HttpContext context, string provider, Guid attemptId)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Delete has to match the Path and other options used in Set, or the browser keeps the
        // cookie.
        context.Response.Cookies.Delete(CookieName(attemptId), Options(context, provider, DateTimeOffset.UnixEpoch));
    }

    /// <summary>The SHA-256 of a browser's correlation.</summary>
    internal static byte[] Hash(string value)
        => SHA256.HashData(Encoding.UTF8.GetBytes(value));

    private static CookieOptions Options(HttpContext context, string provider, DateTimeOffset expires)
        => new()
        {
            HttpOnly = true,
            SameSite = SameSiteMode.Lax,  // the browser returns on the provider's top-level navigation
            Secure   = context.Request.IsHttps,
            Path     = ConnectorSignInPaths.Callback(provider),  // only the provider's callback reads it
            Expires  = expires,                        // the attempt's own lifetime
            IsEssential = true
        };
}
