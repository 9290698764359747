namespace Ixrovik.Umbraco.Server.SignIn;

/// <summary>
/// One answer from the Umbraco token endpoint: the tokens it issued, or Umbraco's own refusal code and description. At most
/// one of the two is present; <c>Tokens is not null</c> holds on a success.
/// </summary>
internal sealed record UmbracoTokenAnswer(
    UmbracoTokenSet? Tokens,
    int Status,
    string? Error,
    string? Description)
{
    /// <summary>
    /// A success always carries status 200 and no error text.
    /// </summary>
    internal static UmbracoTokenAnswer Of(UmbracoTokenSet tokens) => new(tokens, 200, null, null);

    /// <summary>
    /// A refusal never carries tokens, so Issued is false for every answer built this way.
    /// </summary>
    internal static UmbracoTokenAnswer Refused(int status, string? error, string? description)
        => new(null, status, error, description);

    /// <summary>True when the answer carries tokens.</summary>
    public bool Issued => Tokens is not null;
}
