/*
 * Holds an integer version and an incarnation string; two instances are equal only when both
 * values match.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace Ixrovik.Contentful.Contracts;

public sealed record ContentfulPublishFence(int Version, string Incarnation);
