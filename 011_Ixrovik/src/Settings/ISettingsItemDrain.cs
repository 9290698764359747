namespace Ixrovik.Settings;

/// <summary>
/// Gates a structural schema change on the settings-item queues being empty.
/// </summary>
public interface ISettingsItemDrain
{
    /// <summary>
    /// Waits until the configured queues have reported empty for <paramref name="settleSeconds"/>,
    /// then releases the dispatch. With <paramref name="strict"/> the wait is bounded by
    /// <paramref name="maxAttempts"/>.
    /// </summary>
    SettingsItemDrainResult Drain(int settleSeconds = 30, bool strict = false, int maxAttempts = 10);

    /// <summary>
    /// Hash of everything the gate reads.
    /// </summary>
    string SnapshotHash();
}
