/*
 * A store extension that checks a list of shown references for a person; shown items are classed
 * as changed or gone.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Changes;

public enum ShownItemChangeKind
{
    Changed,
    Gone
}

public interface IShownItemsCheckExtension : IContentExtension
{
    Task<ShownItemsCheck> CheckAsync(
        IReadOnlyList<ContentRef> shown,
        ActingSubject person,
        CancellationToken cancellationToken = default);
}
