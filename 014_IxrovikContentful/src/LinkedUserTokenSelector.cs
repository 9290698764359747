using Ixrovik.Content;
using Ixrovik.Contentful.Cma;
using Ixrovik.Users;
using Microsoft.Extensions.Logging;

namespace Ixrovik.Contentful;

/// <summary>
/// Sends each CMA call with the acting person's linked Contentful account, on a mount whose writes
/// are attributed to the people who make them.
/// </summary>
internal sealed class LinkedUserTokenSelector(ContentfulOptions options, ILinkedCmsTokenSource? linkedTokenSource, ILogger logger)
    : ICmaTokenSelector
{
    public ValueTask<CmaCredential> SelectAsync(ActingSubject subject, CmaOperation operation, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return ValueTask.FromResult(LinkedUserCredentialResolver.Resolve(options, linkedTokenSource, subject, logger));
    }
}
