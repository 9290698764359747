using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Users;

namespace Ixrovik.Content;

/// <summary>
/// Assembles a consistent, disposable editor read operation over EditSession state
/// plus fresh durable contract, validation, composition and authorization facts.
/// Callers dispose the returned operation, which is not a transaction nor a write
/// capability and owns no LiveView object. This only exposes the composer's
/// immutable observation-start revisions; it does not replace or prove the
/// application's later stale-payload/view save conflict checks.
/// </summary>
public interface IEditorContentReadOperationFactory
{
    /// <summary>
    /// Caller disposes the returned operation; it is neither a transaction nor a write capability.
    /// </summary>
    Task<EditorContentReadOperation> OpenAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Opens the read for an explicit acting subject.
    /// </summary>
    Task<EditorContentReadOperation> OpenAsync(ActingSubject subject, CancellationToken cancellationToken = default);
}
