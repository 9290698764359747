/*
 * Turns a publication schedule into a prefixed JSON string and back: ForBooking and
 * ForCancellation write it, and TryRead recovers a Payload. IsSchedule is a quick prefix test, and
 * the prefix alone tells a booking from a cancellation.
 */
using Ixrovik.Content.Contracts;
using System.Globalization;
using System.Text.Json.Nodes;

namespace Ixrovik.Contentful.Contracts;

// Contentful has no date-based publishing, so a schedule rides the outbox as
// a payload string and is read back later. The prefix makes the marker
// unambiguous, and the moment travels sortable as UTC.
internal static class ContentfulSchedulePayload
{
    private const string BookingPrefix = "schedule-booking:";
    private const string CancellationPrefix = "schedule-cancellation:";

    /// <summary>
    /// Checks only the prefix, so true here does not promise that TryRead will succeed.
    /// </summary>
    public static bool IsSchedule(string? payload) =>
        payload is not null && (payload.StartsWith(BookingPrefix, StringComparison.Ordinal)
            || payload.StartsWith(CancellationPrefix, StringComparison.Ordinal));

    public static string ForBooking(string actionId, string entrySysId, PublicationScheduleAction action, DateTime at) =>
        BookingPrefix + Json(actionId, entrySysId, action, at);

    // A cancellation names no booking: it carries no action id.
    public static string ForCancellation(string entrySysId, PublicationScheduleAction action, DateTime at) =>
        CancellationPrefix + Json(null, entrySysId, action, at);

    /// <summary>
    /// Any action other than Unpublish is written as publish. A null action id becomes JSON null,
    /// and the round-trip "o" format keeps whatever offset or Z the DateTime's kind implies.
    /// </summary>
    private static string Json(string? actionId, string entrySysId, PublicationScheduleAction action, DateTime at) =>
        new JsonObject
        {
            ["id"] = actionId,
            ["entry"] = entrySysId,
            ["action"] = action == PublicationScheduleAction.Unpublish ? "unpublish" : "publish",
            ["at"] = at.ToString("o", CultureInfo.InvariantCulture)
        }.ToJsonString();

    public static bool TryRead(string? text, out Payload? payload)
    {
        payload = null;
        if (text is null)
            return false;
        var booking = text.StartsWith(BookingPrefix, StringComparison.Ordinal);
        if (!booking && !text.StartsWith(CancellationPrefix, StringComparison.Ordinal))
            return false;
        try
        {
            // The matched prefix is cut off before parsing; a JSON array or scalar is refused.
            if (JsonNode.Parse(text[(booking ? BookingPrefix : CancellationPrefix).Length..]) is not JsonObject json)
                return false;
            // GetValue<string> throws when a field holds a non-string, and the catch below turns
            // that into false.
            var actionId = json["id"]?.GetValue<string>();
            var entry = json["entry"]?.GetValue<string>();
            var action = json["action"]?.GetValue<string>();
            // Every payload needs an entry, but only a booking must carry an action id.
            if (string.IsNullOrWhiteSpace(entry) || booking && string.IsNullOrWhiteSpace(actionId))
                return false;
            // A missing "at" fails here. A moment without an offset is taken as UTC, and one with
            // an offset is converted to UTC.
            if (!DateTime.TryParse(json["at"]?.GetValue<string>(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at))
                return false;
            // An unknown or missing action reads as Publish, matching how Json writes it.
            payload = new(booking, actionId, entry,
                action == "unpublish" ? PublicationScheduleAction.Unpublish : PublicationScheduleAction.Publish,
                DateTime.SpecifyKind(at, DateTimeKind.Utc));
            return true;
        }
        catch (Exception)
        {
            // A payload that cannot be parsed is not read as a schedule.
            return false;
        }
    }

    internal sealed record Payload(bool IsBooking, string? ActionId, string EntrySysId,
        PublicationScheduleAction Action, DateTime At);
}
