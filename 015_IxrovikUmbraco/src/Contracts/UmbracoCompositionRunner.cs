/*
 * Defines one replayable edit to a page's blocks and applies it, with each successful run
 * producing the step that undoes it. A step round-trips through JSON: ToJson writes it and From
 * reads it back, returning null for anything malformed or incomplete. Run looks up the named
 * property, edits its JSON value in place through UmbracoBlockEdits, and sets Changed on it. A
 * Take yields a Put that carries the removed block's capture, a Put yields a Take, and a Move
 * yields a Move back to where the block was.
 */
using System.Text.Json.Nodes;
using Ixrovik.Umbraco.Codecs;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>One step of a block composition: a block taken out of a property, put into a place,
/// or moved to one. Stored as JSON so that it can be replayed later.</summary>
internal sealed record UmbracoCompositionStep(
    UmbracoCompositionStepKind Kind,
    string Property,
    string? Culture,
    Guid Key,
    UmbracoBlockSlotAddress? Slot = null,
    int Index = 0,
    UmbracoBlockCapture? Capture = null,
    long? CapturedAt = null)
{
    /// <summary>
    /// The kind is written in lower case; From parses it ignoring case, so the two round-trip.
    /// Culture is written even when null, as a JSON null.
    /// </summary>
    public JsonObject ToJson()
    {
        var json = new JsonObject
        {
            ["op"] = Kind.ToString().ToLowerInvariant(),
            ["property"] = Property,
            ["culture"] = Culture,
            ["key"] = Key.ToString("D"),
        };
        // Index is written only with a slot, so a Take has neither, and From reads a missing index
        // as 0.
        if (Slot is not null)
        {
            json["slot"] = Slot.ToJson();
            json["index"] = Index;
        }
        if (Capture is not null)
        {
            json["capture"] = Capture.ToJson();
        }
        // For example, a Take run with fencedRevision 42 yields a Put whose "at" is 42.
        if (CapturedAt is { } at)
        {
            json["at"] = at;
        }
        return json;
    }

    /// <summary>A step of this format; <c>null</c> for one that is not.</summary>
    public static UmbracoCompositionStep? From(JsonNode? node)
    {
        // A non-object node, a missing or non-string op or property, an unknown kind, a blank
        // property, or a key KeyOf cannot read all make the node no step.
        if (node is not JsonObject value
            || value["op"] is not JsonValue op
            || !op.TryGetValue<string>(out var name)
            || !Enum.TryParse<UmbracoCompositionStepKind>(name, ignoreCase: true, out var kind)
            || value["property"] is not JsonValue prop
            || !prop.TryGetValue<string>(out var property)
            || string.IsNullOrWhiteSpace(property)
            || UmbracoBlockEdits.KeyOf(value, "key") is not { } key)
        {
            return null;
        }

        var culture = value["culture"] is JsonValue c && c.TryGetValue<string>(out var text) ? text : null;
        // A slot is parsed only when present; if its From gives null, the switch below rejects a
        // Put or Move.
        var slot = value.ContainsKey("slot") ? UmbracoBlockSlotAddress.From(value["slot"]) : null;
        var index = value["index"] is JsonValue i && i.TryGetValue<int>(out var position) ? position : 0;
        var capture = value.ContainsKey("capture") ? UmbracoBlockCapture.From(value["capture"]) : null;
        long? at = value["at"] is JsonValue a && a.TryGetValue<long>(out var instant) ? instant : null;

        // Take keeps no slot, index or capture even if the JSON has them, and Move drops capture
        // and at. A null capture makes capture?.Key == key false.
        return kind switch
        {
            // A put needs a place, and a capture of the very block the step names.
            UmbracoCompositionStepKind.Take => new UmbracoCompositionStep(kind, property, culture, key),
            UmbracoCompositionStepKind.Put when slot is not null && capture?.Key == key =>
                new UmbracoCompositionStep(kind, property, culture, key, slot, index, capture, at),
            UmbracoCompositionStepKind.Move when slot is not null =>
                new UmbracoCompositionStep(kind, property, culture, key, slot, index),
            _ => null,
        };
    }
}

/// <summary>Applies composition steps to a page.</summary>
internal static class UmbracoCompositionRunner
{
    /// <summary>Applies <paramref name="step"/> to the page and returns the step that reverses it;
    /// <c>null</c>, with <paramref name="refusal"/> set, when the step cannot be applied.</summary>
    public static UmbracoCompositionStep? Run(
        UmbracoPageComposition page, UmbracoCompositionStep step, long fencedRevision, out string? refusal)
    {
        refusal = null;
        // A rich-text property is refused just as a missing one is.
        if (page.Property(step.Property, step.Culture) is not { IsRichText: false } property)
        {
            refusal = $"This page has no block property '{step.Property}'{(step.Culture is null ? "" : " in " + step.Culture)} any more.";
            return null;
        }

        // The edits below change this object in place, so the page holds the result without
        // reassignment.
        var value = property.Value;
        switch (step.Kind)
        {
            case UmbracoCompositionStepKind.Take:
                // Where must run before Take, because once the block is gone its slot and index
                // can no longer be found for the reversing Put.
                if (UmbracoBlockEdits.Where(value, step.Key) is not { } at
                    || UmbracoBlockEdits.Take(value, step.Key) is not { } capture)
                {
                    refusal = $"The block {step.Key:D} is not on this page.";
                    return null;
                }

                property.Changed = true;
                var (slot, index) = at;
                return new UmbracoCompositionStep(
                    UmbracoCompositionStepKind.Put, property.Alias, property.Culture, step.Key,
                    slot, index, capture, fencedRevision);

            case UmbracoCompositionStepKind.Put:
                var placed = step.Capture!;
                // If even one captured key is already in contentData, the whole Put is refused, so
                // replaying it cannot duplicate blocks.
                var held = DataKeys(value);
                if (placed.Keys.Any(held.Contains))
                {
                    refusal = $"The block {step.Key:D} is on this page already.";
                    return null;
                }

                // Put returns false when the target slot no longer exists on the page.
                if (!UmbracoBlockEdits.Put(value, step.Slot!, step.Index, placed))
                {
                    refusal = "The place the block goes into is no longer on this page.";
                    return null;
                }

                property.Changed = true;
                return new UmbracoCompositionStep(
                    UmbracoCompositionStepKind.Take, property.Alias, property.Culture, step.Key);

            default:
                // The origin is read before the move so that the reversing step can return the
                // block to its old slot and index.
                if (UmbracoBlockEdits.Where(value, step.Key) is not { } origin)
                {
                    refusal = $"The block {step.Key:D} is not on this page.";
                    return null;
                }

                if (!UmbracoBlockEdits.Move(value, step.Key, step.Slot!, step.Index))
                {
                    refusal = "The block cannot go there (that place is gone, or it is inside the block itself).";
                    return null;
                }

                property.Changed = true;
                var (originSlot, originIndex) = origin;
                return new UmbracoCompositionStep(
                    UmbracoCompositionStepKind.Move, property.Alias, property.Culture, step.Key,
                    originSlot, originIndex);
        }
    }

    /// <summary>The keys of the blocks in the property's content data.</summary>
    private static HashSet<Guid> DataKeys(JsonObject value)
    {
        // A missing or non-array contentData gives an empty set, so this check never blocks a Put.
        if (value["contentData"] is not JsonArray data)
        {
            return [];
        }

        // Elements that are not objects, or whose key cannot be read, are skipped.
        return data.OfType<JsonObject>()
            .Select(element => UmbracoBlockEdits.KeyOf(element, "key"))
            .OfType<Guid>()
            .ToHashSet();
    }
}
