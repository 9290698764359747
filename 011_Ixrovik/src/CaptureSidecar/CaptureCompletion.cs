/*
 * Capture completion outcomes with fixed values; Accepted is the zero default.
 */
namespace Ixrovik.CaptureSidecar;

public enum CaptureCompletion
{
    Accepted = 0,
    Stale = 1,
    IdentityChanged = 2
}
