using System;
using System.Collections.Generic;

namespace Ixrovik.Umbraco.Management;

/// <summary>
/// A document item used by the management tree API.
/// </summary>
public sealed record UmbracoDocumentItem(
  Guid Id,
  UmbracoReference Parent,
  bool HasChildren,
  bool IsTrashed,
  UmbracoTypeReference DocumentType,
  IReadOnlyList<UmbracoTreeVariant> Variants
);
