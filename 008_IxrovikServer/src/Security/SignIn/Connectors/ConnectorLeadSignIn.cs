using Microsoft.AspNetCore.Http;

namespace Ixrovik.Server.Security.SignIn.Connectors;

/// <summary>
///  The interactive connector flow (<c>CmsConnector\Connecting\Interactive
///  sign-in.md</c>) as the host-neutral lead-from-CMS port: the governing CMS's UI
///  surfaces a connector (by the Provider/CmsName pair) and this delegates to
///  <see cref="ConnectorPersonSignIn"/>.
/// </summary>
internal sealed class ConnectorLeadSignIn : ILeadSignIn
{
    private readonly ConnectorPersonSignIn signIn;
    private readonly IServiceProvider services;

    public ConnectorLeadSignIn(ConnectorPersonSignIn signIn, IServiceProvider services)
    {
        this.signIn = signIn;
        this.services = services;
    }

    public string Provider => this.signIn.Provider;

    public string CmsName => this.signIn.CmsName;

    /// <summary>
    /// The services captured at construction are passed on, so the check resolves against this
    /// instance's provider and not the current request's services.
    /// </summary>
    public Task<bool> CanLeadAsync(string mountKey, CancellationToken cancellationToken)
        => this.signIn.CanLeadAsync(this.services, mountKey, cancellationToken);

    /// <summary>
    /// The return address is passed through unchanged, and a null one is allowed.
    /// </summary>
    public Task StartAsync(HttpContext context, string mountKey, string? returnUrl)
        => this.signIn.StartLoginAsync(context, mountKey, returnUrl);
}
