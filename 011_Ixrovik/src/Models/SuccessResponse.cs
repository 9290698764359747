#nullable disable
namespace Ixrovik.Models;

/// <summary>
/// Generic <c>{ "success": true }</c> envelope for endpoints that have
/// nothing to hand back on the happy path.
/// </summary>
[PreserveNames]
public class SuccessResponse
{
    /// <summary>
    /// Defaults to false unless it is set.
    /// </summary>
    public bool Success { get; set; }
}
