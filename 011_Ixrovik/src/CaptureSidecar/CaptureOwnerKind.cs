/*
 * Capture owner states with fixed numeric values; Unassigned is the zero default.
 */
namespace Ixrovik.CaptureSidecar;

public enum CaptureOwnerKind
{
    Unassigned = 0,
    Browser = 1,
    Worker = 2,
    Completed = 3,
    Cancelled = 4,
    Pending = 5
}
