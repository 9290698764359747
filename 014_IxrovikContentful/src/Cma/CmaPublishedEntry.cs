using System.Text.Json.Nodes;

namespace Ixrovik.Contentful.Cma;

/// <summary>
/// The response of a successful management <em>publish</em>: its <c>sys</c> and
/// <c>fields</c> objects, each possibly absent.
/// </summary>
public sealed record CmaPublishedEntry(JsonObject? Sys, JsonObject? Fields);
