namespace Ixrovik.Extensions.Changes;

/// <summary>
/// Records verified outside edits.
/// </summary>
public interface IOutsideEditRecorder
{
    /// <summary>Writes one verified edit and advances the head (§6.5).</summary>
    Task<OutsideEditRecordResult> RecordAsync(
        OutsideEdit edit,
        CancellationToken cancellationToken = default);
}
