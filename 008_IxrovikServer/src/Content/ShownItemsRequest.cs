using System.Text.Json.Serialization;

namespace Ixrovik.Server.Content;

/// <summary>What one row of the page shows: where it lives and the term its version is named by.</summary>
internal sealed record ShownItemsRequestItem(
    [property: JsonPropertyName("store")] string? Store,
    [property: JsonPropertyName("itemId")] string? ItemId,
    [property: JsonPropertyName("locale")] string? Locale);

/// <summary>The page's rows; each names an item and one version of it.</summary>
internal sealed record ShownItemsRequest(
    [property: JsonPropertyName("items")] IReadOnlyList<ShownItemsRequestItem>? Items);
