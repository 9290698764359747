using System.Text.Json;

namespace Ixrovik.Magnolia.Protocol.Answers;

/// <summary>
/// One property a restore wrote. Field is the stored property name, prefixed with the owning
/// component's uuid and a slash for a component's property; Before and After are the property
/// as encoded on each side, absent or null where the side held none.
/// </summary>
public sealed record RestoreChange(string Field, JsonElement? Before, JsonElement? After);
