using System.Security.Cryptography;
using System.Text;

namespace System.Web.Helpers;

/// <summary>
/// Anti-forgery validation of a request that carries its token twice: in the anti-forgery cookie
/// and in a request field or header the page's script copied it into. A cross-site request can
/// send the cookie but cannot read it, so it cannot send the matching copy.
/// </summary>
public static class AntiForgery
{
    /// <summary>
    /// Throws <see cref="HttpAntiForgeryException"/> unless both tokens are present and equal.
    /// </summary>
    public static void Validate(string cookieToken, string formToken)
    {
        if (string.IsNullOrEmpty(cookieToken))
        {
            throw new HttpAntiForgeryException($"The required anti-forgery cookie \"{AntiForgeryConfig.CookieName}\" is not present.");
        }

        if (string.IsNullOrEmpty(formToken))
        {
            throw new HttpAntiForgeryException("The required anti-forgery token is not present.");
        }

        // A fixed-time comparison gives away nothing about how much of the token matched.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(cookieToken), Encoding.UTF8.GetBytes(formToken)))
        {
            throw new HttpAntiForgeryException("The anti-forgery cookie token and form field token do not match.");
        }
    }
}
