/*
 * Async thumbnail records per scope key. FindAsync looks up many type ids in one call and returns
 * a dictionary keyed by string, and SetAsync applies one change and returns a write result.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Thumbnails;

public interface IComponentThumbnailStore
{
	Task<IReadOnlyDictionary<string, ComponentThumbnailRecord>> FindAsync(
		string scopeKey,
		IReadOnlyCollection<string> typeIds,
		CancellationToken cancellationToken = default);

	Task<ComponentThumbnailWriteResult> SetAsync(
		ComponentThumbnailChange change,
		CancellationToken cancellationToken = default);
}
