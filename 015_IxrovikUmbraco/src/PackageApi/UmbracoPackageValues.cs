using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Umbraco.Http;
using Ixrovik.Umbraco.Management;
using Ixrovik.Umbraco.Protocol;

namespace Ixrovik.Umbraco.PackageApi;

/// <summary>Turns the package's document answers into the values a read interprets.</summary>
internal static class UmbracoPackageValues
{
    /// <summary>
    /// A missing value is a real JSON null element rather than a default JsonElement, whose
    /// Undefined kind cannot be read or written back.
    /// </summary>
    private static readonly JsonElement JsonNull = JsonSerializer.SerializeToElement<JsonNode?>(null);

    /// <summary>Converts a package document's fields into management values in their given order.</summary>
    /// <remarks>
    /// A value that is already JSON is taken as it is, a missing one becomes a JSON null, and any other is serialized.
    /// </remarks>
    public static IReadOnlyList<UmbracoValue> Of(IxrovikDocument document) => document.Values.Select(v => new UmbracoValue(
                v.Alias,
                v.Culture,
                v.Segment,
                v.EditorAlias,
                v.Value is JsonElement element ? element : v.Value is null ? JsonNull : JsonSerializer.SerializeToElement(v.Value, v.Value.GetType(), UmbracoHttpChannel.Json))).ToArray();
}
