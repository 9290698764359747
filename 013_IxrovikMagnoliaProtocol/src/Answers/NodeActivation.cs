using System.Text.Json;

namespace Ixrovik.Magnolia.Protocol.Answers;

/// <summary>
/// Activation metadata of a node.
/// Numeric 0/1/2 and known status spellings decode to a code; unknown or malformed values
/// yield no code.
/// </summary>
public sealed record NodeActivation(JsonElement? Status, DateTimeOffset? LastActivated, string? LastActivatedVersion)
{
  /// <summary>
  /// Numbers outside 0 to 2 or beyond Int32 yield null; strings are trimmed and lowercased first,
  /// so " Published " maps to 2, while "1.0" or booleans give null.
  /// </summary>
  public int? Code => Status is not { } status ? null : status.ValueKind switch
  {
    JsonValueKind.Number when status.TryGetInt32(out var numeric) && numeric is >= 0 and <= 2 => numeric,
    JsonValueKind.String => status.GetString()?.Trim().ToLowerInvariant() switch
    {
      "not-activated" or "notactivated" or "unpublished" or "0" => 0,
      "modified" or "changed" or "1" => 1,
      "activated" or "published" or "2" => 2,
      _ => null
    },
    _ => null
  };
}
