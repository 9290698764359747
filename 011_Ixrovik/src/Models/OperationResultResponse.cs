#nullable disable
namespace Ixrovik.Models;

/// <summary>
/// Thin success-plus-message envelope.
/// </summary>
[PreserveNames]
public class OperationResultResponse
{
    /// <summary>
    /// Succeeded is false by default.
    /// </summary>
    public bool Succeeded { get; set; }
    public string Message { get; set; }
}
