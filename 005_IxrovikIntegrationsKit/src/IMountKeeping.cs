using Ixrovik.Content;
using Ixrovik.Users;

namespace Ixrovik.Integrations.Kit;

/// <summary>
/// A mount's identity links as one uniform shape: a durable join between an acting subject and a
/// person user, and what reads it is behind the interface.
/// </summary>
public interface IMountPersonLinks
{
    /// <summary>The link summary between <paramref name="person"/>'s acting subject and its person.</summary>
    MountPersonLink LinkOf(string scope, ActingSubject person);

    /// <summary>The people a scope's linked subjects reach, with an explicit unavailable state.</summary>
    Task<LinkedPeopleLookup> PeopleLinkedToAsync(string scope, string user, CancellationToken cancellationToken);
}

/// <summary>
/// The rows a replica keeps under someone else's id as one uniform shape: which row a kept id
/// belongs to, written so a later mirrored write under the id changes that row rather than a
/// second row keyed by the same id.
/// </summary>
public interface IIssuedIdRows
{
    /// <summary>Records a kept id per item id.</summary>
    Task UpsertAsync(IReadOnlyCollection<IssuedId> rows, CancellationToken cancellationToken = default);

    /// <summary>The kept id recorded for each of <paramref name="itemIds"/>, the store's rows only.</summary>
    Task<IReadOnlyDictionary<Guid, IssuedId>> FindAsync(string storeId, IReadOnlyCollection<Guid> itemIds, CancellationToken cancellationToken = default);
}
