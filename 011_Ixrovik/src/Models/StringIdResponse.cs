#nullable disable

namespace Ixrovik.Models;

/// <summary>
/// Generic single-id response carrying the id as a string.
/// </summary>
[PreserveNames]
public class StringIdResponse
{
    /// <summary>
    /// The id as a string.
    /// </summary>
    public string Id { get; set; }
}
