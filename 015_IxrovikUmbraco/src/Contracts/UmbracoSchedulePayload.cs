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
}
