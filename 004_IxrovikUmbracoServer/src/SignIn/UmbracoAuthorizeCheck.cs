namespace Ixrovik.Umbraco.Server.SignIn;

/// <summary>
/// Whether a browser may be sent to an Umbraco authorize URL; <see cref="Reason"/> says why not
/// when it may not.
/// </summary>
internal sealed record UmbracoAuthorizeCheck(bool Accepted, string? Reason)
{
    /// <summary>Umbraco will drive the browser on to the verified callback.</summary>
    public static UmbracoAuthorizeCheck Go { get; } = new(true, null);

    /// <summary>Umbraco refused, or would send the browser somewhere unexpected.</summary>
    public static UmbracoAuthorizeCheck Refused(string reason) => new(false, reason);
}
