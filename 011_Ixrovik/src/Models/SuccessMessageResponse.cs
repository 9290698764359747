#nullable disable
namespace Ixrovik.Models;

/// <summary>
/// Generic <c>{ "success": true, "message": "…" }</c> envelope for
/// endpoints that want to pass human-readable status back to the
/// dialog.
/// </summary>
[PreserveNames]
public class SuccessMessageResponse
{
    /// <summary>
    /// Success defaults to false, so it must be set.
    /// </summary>
    public bool Success { get; set; }
    public string Message { get; set; }
}
