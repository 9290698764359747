#nullable disable
namespace Ixrovik.Models;

/// <summary>
/// The <c>{ "success": false, "error": "…" }</c> envelope the in-editor
/// controllers emit when a request can't be serviced.
/// </summary>
[PreserveNames]
public class ErrorResponse
{
    /// <summary>
    /// The error envelope must have Success left false.
    /// </summary>
    public bool Success { get; set; }
    public string Error { get; set; }
}
