/*
 * Immutable summary of one backfill key's outcome: its state, filled and unresolved totals, batch
 * count and timing, and unresolved names keyed to long values.
 */
namespace Ixrovik.Users;

public sealed class AccountIdBackfillColumnReport
{
    public AccountIdBackfillColumnReport(
        string key,
        string state,
        long filled,
        long unresolved,
        int batches,
        int maxBatchMs,
        IReadOnlyDictionary<string, long> unresolvedNames,
        long totalBatchMs = 0)
    {
        Key = key;
        State = state;
        Filled = filled;
        Unresolved = unresolved;
        // Callers that omit totalBatchMs get 0, so a zero total alone does not show that no batch
        // time was spent.
        TotalBatchMs = totalBatchMs;
        Batches = batches;
        MaxBatchMs = maxBatchMs;
        // The dictionary reference is stored as given, so later changes made through the caller's
        // mutable instance show through this report.
        UnresolvedNames = unresolvedNames;
    }

    public string Key { get; }
    public string State { get; }
    public long Filled { get; }
    public long Unresolved { get; }
    public int Batches { get; }
    public int MaxBatchMs { get; }
    public long TotalBatchMs { get; }
    public IReadOnlyDictionary<string, long> UnresolvedNames { get; }
}
