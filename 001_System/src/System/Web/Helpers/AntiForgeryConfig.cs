namespace System.Web.Helpers;

/// <summary>
/// Anti-forgery settings: the name of the cookie that carries the anti-forgery token.
/// </summary>
public static class AntiForgeryConfig
{
    public static string CookieName => "__RequestVerificationToken";
}
