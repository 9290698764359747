#pragma warning disable MA0048 // The contracts of the Provider plugin live in one file each.

using System;
using System.Text.Json.Nodes;

namespace Ixrovik.Contentful.Reader;

// One item the cache holds: the document as CMA sent it, whether it was found, its version and
// when it was read.
public sealed record ContentfulCachedItem(
    ContentfulResourceKind Kind,
    string Id,
    bool Found,
    JsonObject? Document,
    int? Version,
    DateTimeOffset ReadUtc);
