using System;
using System.Globalization;
using System.Text.Json.Nodes;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// The wire form of an Umbraco timed-publication schedule: a versioned JSON body that
/// <see cref="IsSchedule"/> recognises.
/// </summary>
internal sealed record UmbracoSchedulePayload(
    bool IsBooking,
    Guid Document,
    string Culture,
    PublicationScheduleAction Action,
    DateTime At)
{
    private const string Marker = "umbp";

    /// <summary>The wire form of a booking.</summary>
    public static string ForBooking(
        Guid document,
        string culture,
        PublicationScheduleAction action,
        DateTime at)
        => new UmbracoSchedulePayload(IsBooking: true, document, culture, action, at).Format();

    /// <summary>The wire form of a cancellation.</summary>
    public static string ForCancellation(
        Guid document,
        string culture,
        PublicationScheduleAction action,
        DateTime at)
        => new UmbracoSchedulePayload(IsBooking: false, document, culture, action, at).Format();

    public string Format()
    {
        // The marker must stay the first property: IsSchedule tests only that the text starts with
        // {"umbp":.
        JsonObject body = new()
        {
            [Marker] = 1,
            ["kind"] = IsBooking ? "booking" : "cancellation",
            ["doc"] = Document.ToString("D"),
            ["culture"] = Culture,
            ["action"] = Action == PublicationScheduleAction.Unpublish ? "unpublish" : "publish",
            ["at"] = At.ToString("o", CultureInfo.InvariantCulture),
        };
        return body.ToJsonString();
    }

    /// <summary>True when the text is a timed-publication schedule's wire form.</summary>
    public static bool IsSchedule(string? payload)
        => payload is not null && payload.StartsWith("{\"" + Marker + "\":", StringComparison.Ordinal);

    /// <summary>The schedule a wire form names, or null when the text is not one.</summary>
    public static UmbracoSchedulePayload? TryRead(string? payload)
    {
        if (!IsSchedule(payload))
            return null;

        try
        {
            // Each part Format writes must read back; a missing or malformed one declines the whole.
            if (JsonNode.Parse(payload!) is not JsonObject body || body[Marker]?.GetValue<int>() != 1)
                return null;
            bool? isBooking = body["kind"]?.GetValue<string>() switch
            {
                "booking" => true,
                "cancellation" => false,
                _ => null,
            };
            PublicationScheduleAction? action = body["action"]?.GetValue<string>() switch
            {
                "publish" => PublicationScheduleAction.Publish,
                "unpublish" => PublicationScheduleAction.Unpublish,
                _ => null,
            };
            string? culture = body["culture"]?.GetValue<string>();
            if (isBooking is null || action is null || culture is null
                || !Guid.TryParse(body["doc"]?.GetValue<string>(), out Guid document)
                || !DateTime.TryParse(body["at"]?.GetValue<string>(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime at))
                return null;
            return new UmbracoSchedulePayload(isBooking.Value, document, culture, action.Value, at);
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }
}
