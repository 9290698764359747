/*
 * Holds the latest change-log position for each store and source pair in memory, and counts every
 * accepted write. ReadAsync answers null for a pair that was never written. WriteAsync overwrites
 * whatever was stored, so a smaller position replaces a larger one.
 */
using System.Collections.Concurrent;

namespace Ixrovik.Integrations.Kit;

public sealed class InMemoryChangeLogPositions : IChangeLogPositions
{
    private readonly ConcurrentDictionary<(string StoreId, string Source), long> _positions = new();
    private int _writes;

    public int Writes => Volatile.Read(ref _writes);

    public Task<long?> ReadAsync(string storeId, string source, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(_positions.TryGetValue((storeId, source), out var position) ? (long?)position : null);
    }

    public Task WriteAsync(string storeId, string source, long position, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        ArgumentOutOfRangeException.ThrowIfNegative(position);
        cancellationToken.ThrowIfCancellationRequested();
        _positions[(storeId, source)] = position;
        // Overwrites count too, so writing the same position twice adds two.
        Interlocked.Increment(ref _writes);
        return Task.CompletedTask;
    }
}
