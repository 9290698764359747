using System.Collections.Generic;

namespace Ixrovik.Umbraco.Codecs.RichText;

/// <summary>An element kind the dialect recognizes by name.</summary>
/// <param name="Name">The tag name.</param>
/// <param name="Category">What the element is, for a parent's model.</param>
/// <param name="Model">What the element holds.</param>
/// <param name="OwnAttributes">
/// The element's own attributes — the ones its kind defines, beyond the universal globals and
/// <c>data-*</c>, which the dialect carries on every element.
/// </param>
internal sealed record RtElementKind(
  string Name,
  RtCategory Category,
  RtModel Model,
  IReadOnlySet<string> OwnAttributes);
