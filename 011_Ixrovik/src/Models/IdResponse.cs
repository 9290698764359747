#nullable disable
using System;

namespace Ixrovik.Models;

/// <summary>
/// Generic single-id response.
/// </summary>
[PreserveNames]
public class IdResponse
{
    /// <summary>
    /// Guid id; StringIdResponse carries it as text.
    /// </summary>
    public Guid Id { get; set; }
}
