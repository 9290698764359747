using System.Numerics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Umbraco.Codecs;

/// <summary>
/// The canonical form of a stored Umbraco value, or the reason Ixrovik refuses to read it.
/// </summary>
public sealed record UmbracoCanonicalRead(string? Canonical, string? Refusal)
{
    /// <summary>
    /// Covered exactly when no refusal is set; a covered read may still carry a null canonical
    /// value.
    /// </summary>
    public bool IsCovered => Refusal is null;

    internal static UmbracoCanonicalRead
        Of(string canonical) => new(canonical, null);

    internal static UmbracoCanonicalRead
        Refused(string reason) => new(null, reason);
}

/// <summary>The outcome of encoding a value for one property's declared shape.</summary>
public sealed record UmbracoEncodedValue(JsonNode? Value, string? Refusal)
{
    /// <summary>
    /// Writable exactly when no refusal is set; a null Value with no refusal is a writable empty
    /// value.
    /// </summary>
    public bool IsWritable => Refusal is null;

    internal static UmbracoEncodedValue
        Of(JsonNode? value) => new(value, null);

    internal static UmbracoEncodedValue
        Refused(string reason) => new(null, reason);
}
