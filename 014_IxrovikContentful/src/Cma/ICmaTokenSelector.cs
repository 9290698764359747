using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;

namespace Ixrovik.Contentful.Cma;

/// <summary>
/// Picks a runtime token, given the acting subject and the operation for one CMA call.
/// </summary>
public interface ICmaTokenSelector
{
    /// <summary>
    /// The choice depends on both the subject and the operation, so callers select once per call.
    /// </summary>
    ValueTask<CmaCredential> SelectAsync(ActingSubject subject, CmaOperation operation, CancellationToken ct);
}
