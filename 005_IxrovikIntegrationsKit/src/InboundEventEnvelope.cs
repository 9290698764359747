/*
 * Validates one inbound JSON delivery and turns its events into changes through callbacks the
 * caller supplies, refusing with a reason at the first problem. Parse checks the root, then each
 * non-events property against the envelope callback, then the length of the events array, then
 * each event's member names and values before handing the event to read. Only when every event
 * reads cleanly does changes see the whole list, in array order. IsScalar and Text are helpers for
 * callers writing those callbacks.
 */
using System.Text.Json;
using Ixrovik.Extensions.Changes;

namespace Ixrovik.Integrations.Kit;

// One inbound JSON envelope: an object holding an `events` array of flat objects, with optional scalar siblings checked by the caller. The depth and the event cap bite before the identity fields are read; each event may carry only the allowed members, each a plain value.
public static class InboundEventEnvelope
{
    public const int MaxEvents = 500;

    public static InboundParse Parse<T>(InboundDelivery delivery,
        IReadOnlySet<string> members,
        Func<string, JsonElement, bool> plain,
        Func<JsonElement, (T? Event, InboundRefusal? Refusal, string? Reason)> read,
        Func<IReadOnlyList<T>, IReadOnlyList<InboundChange>> changes,
        Func<string, JsonElement, (InboundRefusal Refusal, string Reason)?>? envelope = null)
    {
        ArgumentNullException.ThrowIfNull(delivery);
        ArgumentNullException.ThrowIfNull(members);
        ArgumentNullException.ThrowIfNull(plain);
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(changes);

        JsonDocument document;
        // Nesting deeper than 8 levels makes Parse throw JsonException, so it ends in the same
        // "not JSON" refusal as bad syntax.
        try { document = JsonDocument.Parse(delivery.Body, new JsonDocumentOptions { MaxDepth = 8 }); }
        catch (JsonException) { return InboundParse.Refused(InboundRefusal.Malformed, "not JSON"); }
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return InboundParse.Refused(InboundRefusal.Malformed, "not a JSON object");

            foreach (var property in root.EnumerateObject())
            {
                if (property.Name == "events")
                    continue;
                // Without an envelope callback, any sibling of events is refused. With one, arrays
                // and objects are still refused, and only scalars reach the callback, where a
                // non-null answer refuses with its own refusal and reason.
                if (envelope is null || !IsScalar(property.Value))
                    return InboundParse.Refused(InboundRefusal.Malformed, "a property beyond the events: " + Short(property.Name));
                if (envelope(property.Name, property.Value) is var (sealed_, sealedReason))
                    return InboundParse.Refused(sealed_, sealedReason);
            }

            if (!root.TryGetProperty("events", out var array) || array.ValueKind != JsonValueKind.Array)
                return InboundParse.Refused(InboundRefusal.Malformed, "no events");

            // The count is checked before enumerating, so 501 events are refused without reading
            // any of them.
            if (array.GetArrayLength() > MaxEvents)
                return InboundParse.Refused(InboundRefusal.Malformed, "too many events");

            var events = new List<T>();
            foreach (var element in array.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object)
                    return InboundParse.Refused(InboundRefusal.Malformed, "an event is not an object");
                foreach (var property in element.EnumerateObject())
                {
                    if (!members.Contains(property.Name))
                        return InboundParse.Refused(InboundRefusal.Malformed, "a property beyond the identity: " + Short(property.Name));
                    if (!plain(property.Name, property.Value))
                        return InboundParse.Refused(InboundRefusal.Malformed, property.Name + " is not a plain value");
                }
                // read runs only after the member checks pass, and a refusal without a reason
                // falls back to the refusal's enum name.
                var (value, refusal, reason) = read(element);
                if (refusal is { } carried)
                    return InboundParse.Refused(carried, reason ?? carried.ToString());
                events.Add(value!);
            }
            return InboundParse.Accepted(changes(events));
        }
    }

    public static bool IsScalar(JsonElement value) =>
        value.ValueKind is JsonValueKind.String or JsonValueKind.Number
            or JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null;

    /// <summary>
    /// Returns a string member trimmed, or null when it is absent, not a string, or blank; a value
    /// of "  ab " gives "ab", and a number gives null.
    /// </summary>
    public static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(value.GetString()) ? value.GetString()!.Trim() : null;

    /// <summary>
    /// Caps echoed property names at 40 characters in refusal reasons.
    /// </summary>
    private static string Short(string name) => name.Length > 40 ? name[..40] : name;
}
