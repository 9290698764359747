using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;

namespace Ixrovik.Contentful.Cma;

/// <summary>
/// Sends every CMA call with the mount's own management token, whoever the call acts for.
/// </summary>
public sealed class ServiceTokenSelector : ICmaTokenSelector
{
    private readonly CmaCredential _credential;

    public ServiceTokenSelector(ContentfulOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The service credential belongs to no stored link and no person.
        _credential = new CmaCredential(options.ManagementToken, new CredentialRef(null, null, null));
    }

    public ValueTask<CmaCredential> SelectAsync(ActingSubject subject, CmaOperation operation, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_credential.Token))
        {
            throw new InvalidOperationException(
                "This Contentful mount has no management token to send its management calls with.");
        }
        return ValueTask.FromResult(_credential);
    }
}
