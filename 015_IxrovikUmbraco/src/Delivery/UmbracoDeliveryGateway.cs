using System.Text.Json;
using System.Text.Json.Serialization;
using Ixrovik.Integrations.Kit;
using Ixrovik.Umbraco.Http;
using Ixrovik.Umbraco.Management;
using Ixrovik.Umbraco.Protocol;

namespace Ixrovik.Umbraco.Delivery;

/// <summary>
/// The Delivery API read of a draft, through the relay CALL: an endpoint mapped over
/// <see cref="UmbracoHttpChannel"/>. Delivery content payloads are dynamic by construction
/// (each content type's properties are their own shape), so the members the item does not
/// name ride an extension member (<see cref="UmbracoDeliveryItem.Other"/>).
/// </summary>
public sealed class UmbracoDeliveryGateway
{
    internal const string Root = "/umbraco/delivery/api/v2";

    private readonly UmbracoHttpChannel _channel;
    private readonly string _apiKey;

    public UmbracoDeliveryGateway(HttpClient http, Uri baseUri, string apiKey,
        UmbracoCallJournal? journal = null, SlidingWindowPacer? pacer = null)
    {
        // An empty or null key fails at construction rather than on the first preview read.
        ArgumentException.ThrowIfNullOrEmpty(apiKey);
        _apiKey = apiKey;
        // The channel owns the journal and pacer, so every read through this gateway is recorded
        // and paced by them.
        _channel = new UmbracoHttpChannel(http, baseUri, tokens: null, journal: journal, pacer: pacer);
    }

    internal UmbracoCallJournal? Journal => _channel.Journal;

    /// <summary>
    /// The unpublished item by id (<c>/umbraco/delivery/api/v2/content/item/{id}</c>,
    /// Preview mode): the draft version, with <paramref name="expand"/> choosing which
    /// properties ride the answer, and the <paramref name="fields"/> passthrough for
    /// payload work the typed model does not carry.
    /// </summary>
    public Task<UmbracoDeliveryItem> GetPreviewItemAsync(Guid id, string? culture = null,
        string? expand = null, string? fields = null, CancellationToken cancellationToken = default)
    {
        // The id is formatted with "D" (hyphenated, no braces). Only the expand and fields pairs
        // given to UmbracoQuery.Of can reach the query string.
        var path = $"{Root}/content/item/{id:D}" + UmbracoQuery.Of(
            ("expand", expand), ("fields", fields));
        return _channel.GetJsonAsync<UmbracoDeliveryItem>(
            UmbracoApi.Delivery, path, cancellationToken,
            headers: h =>
            {
                // The key and the Preview flag travel as headers on this request only, so other
                // calls through the same HttpClient never carry them.
                h.TryAddWithoutValidation("Api-Key", _apiKey);
                // Without Preview set to true the Delivery API serves the published version, not
                // the draft this method promises.
                h.TryAddWithoutValidation("Preview", "true");
                // Accept-Language is sent only for a non-empty culture; null or empty leaves the
                // server's default culture in force.
                if (!string.IsNullOrEmpty(culture))
                    h.TryAddWithoutValidation("Accept-Language", culture);
            },
            credential: UmbracoCredentialKind.DeliveryKey);
    }
}

/// <summary>
/// The Delivery API item's route: its path, the optional query string and the route's
/// start item as the server emitted it.
/// </summary>
public sealed record UmbracoDeliveryRoute(
    string Path,
    string? QueryString,
    JsonElement? StartItem);

/// <summary>
/// The Delivery item contract. The properties value is dynamic BY CONSTRUCTION by the
/// Delivery API's own design (each content type's properties are their own app-defined
/// shape). <see cref="Other"/> carries the members the contract does not name.
/// </summary>
public sealed record UmbracoDeliveryItem(
    Guid Id,
    string ContentType,
    string? Name,
    DateTimeOffset? CreateDate,
    DateTimeOffset? UpdateDate,
    UmbracoDeliveryRoute Route,
    /// <summary>The expanded properties: each content type's own app-defined shape.</summary>
    JsonElement Properties,
    /// <summary>The version's cultures, when the answer carries them.</summary>
    JsonElement? Cultures)
{
    /// <summary>
    /// The fields past those named members, carried as they arrived.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Other { get; init; }
}
