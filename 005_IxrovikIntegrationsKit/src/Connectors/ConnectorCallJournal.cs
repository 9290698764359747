using System.Collections.Concurrent;

namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>
/// The order one link's calls left in, for the tests that prove the check stopped before any later call and that the start call left
/// first.
/// </summary>
public sealed class ConnectorCallJournal
{
    /// <summary>
    /// A concurrent queue keeps enqueue order across threads, so calls recorded from parallel
    /// requests still read oldest first.
    /// </summary>
    private readonly ConcurrentQueue<string> _calls = new();

    /// <summary>The order the link's calls left in, oldest first.</summary>
    public IReadOnlyList<string> Calls => _calls.ToArray();

    /// <summary>Append one call taken.</summary>
    public void Record(string call) => _calls.Enqueue(call);

    /// <summary>Empty the journal.</summary>
    public void Clear() => _calls.Clear();
}
