using System;
using System.Text.Json.Serialization;

namespace Ixrovik.Umbraco.Management;

/// <summary>
/// A reference item returned by the Umbraco item enumeration API.
/// </summary>
public sealed record UmbracoReferenceItem(Guid Id, string Name)
{
  /// <summary>
  /// Bound to the "$type" discriminator in the JSON. IsDocument and IsMedia match it exactly and
  /// case-sensitively, so a missing or differently cased value makes both false.
  /// </summary>
  [JsonPropertyName("$type")]
  public string? Type { get; init; }

  /// <summary>
  /// True when this item is a document reference.
  /// </summary>
  public bool IsDocument => string.Equals(Type, "DocumentReferenceResponseModel", StringComparison.Ordinal);

  /// <summary>
  /// True when this item is a media reference.
  /// </summary>
  public bool IsMedia => string.Equals(Type, "MediaReferenceResponseModel", StringComparison.Ordinal);
}
