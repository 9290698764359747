using Ixrovik.Contentful.ReadAuthority;

namespace Ixrovik.Contentful.Contracts;

// The one object served reads are made through: the asynchronous and
// synchronous admissions, the pilot's listings and the projection's places
// travel together, so no caller has to know which of them a read carries.
public sealed record ContentfulServedReads(
    Func<IReadOnlyCollection<Guid>, CancellationToken, Task> AdmitAsync,
    Action<IReadOnlyCollection<Guid>> AdmitSync,
    Func<IContentfulPilotEntries> Listings,
    ContentfulAuthorizedContentProjectionOptions Places)
{
    // Marks the asynchronous flow in which a boundary is being named; the
    // previous state is restored when the returned scope is disposed.
    private static readonly AsyncLocal<bool> Naming = new();

    /// <summary>
    /// An empty call skips AdmitSync entirely.
    /// </summary>
    public void Admit(params Guid[] itemIds)
    {
        if (itemIds.Length != 0)
            AdmitSync(itemIds);
    }

    public static bool InBoundaryNaming => Naming.Value;

    /// <summary>
    /// Scopes nest: disposing restores the value seen on entry, not false. Being AsyncLocal, the
    /// flag flows into awaited continuations but not back out to the caller.
    /// </summary>
    public static IDisposable BoundaryNaming()
    {
        var previous = Naming.Value;
        Naming.Value = true;
        return new Restore(previous);
    }

    private sealed class Restore : IDisposable
    {
        private readonly bool _previous;
        public Restore(bool previous) => _previous = previous;
        public void Dispose() => Naming.Value = _previous;
    }
}
