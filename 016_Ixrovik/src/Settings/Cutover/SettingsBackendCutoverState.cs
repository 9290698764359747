/*
 * Data shapes for the cutover record: the state the state store serializes as camel-case JSON, the
 * expected-node entries it lists, and the exception raised when that record cannot be deserialized
 * or fails validation.
 */
namespace Ixrovik.Settings.Cutover;

public sealed class SettingsBackendExpectedNode
{
    public string InstanceId { get; set; } = string.Empty;
    public string? OperatorNote { get; set; }
    public bool Decommissioned { get; set; }
}

public sealed class SettingsBackendCutoverState
{
    public SettingsBackendCutoverPhase Phase { get; set; }
    /// <summary>
    /// The state store rejects negative values on read and requires each transition to raise the
    /// epoch above the current one.
    /// </summary>
    public long Epoch { get; set; }
    public Guid? ActiveBatchId { get; set; }
    public List<SettingsBackendExpectedNode> ExpectedNodes { get; set; } = new();
    public string? BaselineManifest { get; set; }
    public string? PromotedManifest { get; set; }
    public string? InventoryChecksum { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
    public string? UpdatedByInstanceId { get; set; }

    /// <summary>
    /// Builds a new object for each expected node, so changes to the clone's node list or nodes do
    /// not reach the original; the other members are value types or strings.
    /// </summary>
    public SettingsBackendCutoverState Clone() => new()
    {
        Phase = Phase,
        Epoch = Epoch,
        ExpectedNodes = ExpectedNodes.Select(value => new SettingsBackendExpectedNode { InstanceId = value.InstanceId, OperatorNote = value.OperatorNote, Decommissioned = value.Decommissioned }).ToList(),
        ActiveBatchId = ActiveBatchId,
        BaselineManifest = BaselineManifest,
        PromotedManifest = PromotedManifest,
        InventoryChecksum = InventoryChecksum,
        UpdatedAtUtc = UpdatedAtUtc,
        UpdatedByInstanceId = UpdatedByInstanceId
    };
}

/// <summary>
/// Derives from SettingsStoreUnavailableException, so handlers for an unavailable store also catch
/// a malformed cutover record.
/// </summary>
public sealed class SettingsBackendCutoverRecordMalformedException : SettingsStoreUnavailableException
{
    public SettingsBackendCutoverRecordMalformedException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
