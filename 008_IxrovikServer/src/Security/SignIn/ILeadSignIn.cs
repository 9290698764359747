using Microsoft.AspNetCore.Http;

namespace Ixrovik.Server.Security.SignIn;

/// <summary>
/// A provider's sign-in that can report whether it can lead for a mount key and can start on an
/// HttpContext with a return URL.
/// </summary>
public interface ILeadSignIn
{
    string Provider { get; }

    string CmsName { get; }

    Task<bool> CanLeadAsync(
        string mountKey,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes no cancellation token, unlike the other calls in this interface.
    /// </summary>
    Task StartAsync(
        HttpContext context,
        string mountKey,
        string returnUrl);
}
