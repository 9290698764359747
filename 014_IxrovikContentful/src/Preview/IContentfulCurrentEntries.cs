using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Contentful.Preview;

/// <summary>
/// Resolves item ids to current entries and reads current entries for preview generation.
/// </summary>
internal interface IContentfulCurrentEntries
{
    /// <summary>
    /// Returns a list of resolved ids, so callers cannot assume it matches the input one for one.
    /// </summary>
    Task<IReadOnlyList<ContentfulCurrentEntryId>> ResolveAsync(IReadOnlyList<Guid> itemIds, CancellationToken cancellationToken);
    /// <summary>
    /// Reads as the given acting subject, so what comes back depends on that subject's access.
    /// </summary>
    Task<Cma.CmaEntry> ReadAsync(Content.ActingSubject person, string entryId, CancellationToken cancellationToken);
}
