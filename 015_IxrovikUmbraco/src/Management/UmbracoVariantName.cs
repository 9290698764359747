namespace Ixrovik.Umbraco.Management;

/// <summary>
/// A document variant name.
/// </summary>
public sealed record UmbracoVariantName(
  string? Culture,
  string? Segment,
  string Name
);
