namespace Ixrovik.Umbraco.Server.SignIn;

/// <summary>
/// The Umbraco back-office user an access token belongs to; <see cref="IsAdministrator"/>
/// is null when the installation did not say.
/// </summary>
internal sealed record UmbracoSignedInUser(
    Guid Key, string? Email, string? UserName, string? Name, bool? IsAdministrator = null);
