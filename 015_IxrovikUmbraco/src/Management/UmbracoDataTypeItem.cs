using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Ixrovik.Umbraco.Management;

/// <summary>
/// A single data type configuration value.
/// </summary>
public sealed record UmbracoDataTypeValue(string Alias, JsonElement Value);

/// <summary>
/// A data type used by the management data type API.
/// </summary>
public sealed record UmbracoDataType(
  Guid Id,
  string Name,
  string EditorAlias,
  string EditorUiAlias,
  IReadOnlyList<UmbracoDataTypeValue> Values
)
{
  /// <summary>
  /// Gets the configuration element with the given alias.
  /// </summary>
  /// <param name="alias">The configuration alias.</param>
  /// <returns>The JSON element when present; otherwise, <c>null</c>.</returns>
  public JsonElement? Config(string alias)
  {
    // Linear scan in list order with an ordinal, case-sensitive match. If an alias appears twice,
    // the first entry wins.
    foreach (var value in Values)
      if (string.Equals(value.Alias, alias, StringComparison.Ordinal))
        return value.Value;
    // An empty list or no matching alias gives null. This differs from a present value whose JSON
    // is null, which comes back as a JsonElement.
    return null;
  }
}

/// <summary>
/// A data type item used by the management data type tree API.
/// </summary>
public sealed record UmbracoDataTypeItem(
  Guid Id,
  string Name,
  string EditorAlias,
  string EditorUiAlias
);
