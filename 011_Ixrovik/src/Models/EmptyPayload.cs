#nullable disable
namespace Ixrovik.Models;

/// <summary>
/// Broadcast payload for events that carry no data of their own.
/// </summary>
[PreserveNames]
public class EmptyPayload
{
}
