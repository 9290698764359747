/*
 * Checks whether a Contentful read credential can read a mount by sending one probe through a
 * management API read gateway and turning the outcome into a verification result. The public
 * constructor validates the endpoint, builds a gateway and owns it, so Dispose releases it. The
 * internal constructor takes an injected gateway, which Dispose leaves alone. After disposal,
 * VerifyAsync throws.
 */
namespace Ixrovik.Contentful.Cma;

using Ixrovik.Content;
using Ixrovik.Contentful.ReadAuthority;
using Ixrovik.Integrations.Kit;

public sealed class ContentfulCmaReadAuthorityProbe : IContentfulReadAuthorityProbe, IDisposable
{
    private readonly IContentfulCmaReadGateway _gateway;
    /// <summary>
    /// Set only by the public constructor. It stays null for an injected gateway, which remains the
    /// caller's to dispose.
    /// </summary>
    private readonly IDisposable? _ownedGateway;
    private bool _disposed;

    public ContentfulCmaReadAuthorityProbe(string managementApiBaseUrl, HttpClient? http = null)
    {
        ContentfulAuthorizedReadGateway gateway = new(NormalizeManagementApiBaseUrl(managementApiBaseUrl), http);
        _gateway = gateway;
        _ownedGateway = gateway;
    }

    internal ContentfulCmaReadAuthorityProbe(IContentfulCmaReadGateway gateway)
    {
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
    }

    public static string NormalizeManagementApiBaseUrl(string managementApiBaseUrl)
    {
        // Rejects blank or relative input and any scheme other than HTTPS. Plain HTTP is the one
        // exception, allowed only when LoopbackAddresses.IsLoopback accepts the address.
        if (string.IsNullOrWhiteSpace(managementApiBaseUrl)
            || !Uri.TryCreate(managementApiBaseUrl, UriKind.Absolute, out Uri? address)
            || (address.Scheme != Uri.UriSchemeHttps
                && (address.Scheme != Uri.UriSchemeHttp || !LoopbackAddresses.IsLoopback(address))))
        {
            throw new ArgumentException(
                "The Contentful management API endpoint must use HTTPS or explicit loopback HTTP.",
                nameof(managementApiBaseUrl));
        }

        return address.AbsoluteUri;
    }

    public async ValueTask<ContentfulReadVerification> VerifyAsync(
        ContentfulMountIdentity mount,
        ContentfulReadCredential credential,
        ActingSubject subject,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        CmaReadProbeContext context = CmaReadProbeContext.Capture(mount, subject, credential);
        try
        {
            // A probe that completes without throwing counts as verified. Exceptions other than
            // the two refusal types reach the caller unchanged.
            await _gateway.ProbeAsync(context, cancellationToken).ConfigureAwait(false);
            return ContentfulReadVerification.Verified;
        }
        catch (CmaUnauthorizedException)
        {
            return ContentfulReadVerification.Unauthorized401;
        }
        catch (CmaForbiddenException)
        {
            return ContentfulReadVerification.Forbidden403;
        }
    }

    public void Dispose()
    {
        // Repeat calls do nothing, so an owned gateway is disposed at most once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _ownedGateway?.Dispose();
    }
}
