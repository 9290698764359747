/*
 * Status values for an outside trigger target, ranging from queued to coalesced or failed.
 */
namespace Ixrovik.Extensions.Changes;

public enum OutsideTriggerTargetStatus
{
    Queued,
    AlreadyQueued,
    Filtered,
    Skipped,
    Failed,
    Coalesced
}
