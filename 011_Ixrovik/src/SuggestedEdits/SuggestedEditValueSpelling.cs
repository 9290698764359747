/*
 * Decides whether two stored spellings of a field value stand for the same value of a given field
 * kind. It accepts ordinal-equal text at once, then parses both sides for the kind through
 * CanonicalFieldValues and compares what they parse to. Single references can also be matched
 * against a bare item ID through a caller-supplied function that returns a reference's current
 * target. Kinds without a case here match only when their text is ordinal-equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.FieldSerializers;

namespace Ixrovik.SuggestedEdits;

public static class SuggestedEditValueSpelling
{
    /// <summary>
    /// Null is read as empty, so null and "" match; a parse failure on either side gives false.
    /// </summary>
    public static bool Same(
        ContentFieldKind kind,
        string? left,
        string? right,
        Func<ContentReferenceValue, Guid?> referenceTarget = null)
    {
        string canonical = left ?? string.Empty;
        string other = right ?? string.Empty;
        if (string.Equals(canonical, other, StringComparison.Ordinal))
            return true;
        // Once the ordinal check has failed, an empty side can never match, so "" against "false"
        // is false without parsing.
        if (canonical.Length == 0 || other.Length == 0)
            return false;
        switch (kind)
        {
            case ContentFieldKind.Boolean:
                return CanonicalFieldValues.TryParseBoolean(canonical, out bool canonicalBoolean) &&
                    CanonicalFieldValues.TryParseBoolean(other, out bool otherBoolean) &&
                    canonicalBoolean == otherBoolean;
            case ContentFieldKind.DateTime:
            case ContentFieldKind.ContentDateTime:
                // The moments and the extra flag from TryParseDateTime must both agree.
                return CanonicalFieldValues.TryParseDateTime(canonical, out DateTime canonicalMoment, out bool canonicalMidnight) &&
                    CanonicalFieldValues.TryParseDateTime(other, out DateTime otherMoment, out bool otherMidnight) &&
                    canonicalMoment == otherMoment && canonicalMidnight == otherMidnight;
            case ContentFieldKind.MultilistExtension:
                if (!CanonicalFieldValues.TryParseTextList(canonical, out IReadOnlyList<string> canonicalValues) ||
                    !CanonicalFieldValues.TryParseTextList(other, out IReadOnlyList<string> otherValues))
                    return false;
                // Order counts: ["a","b"] and ["b","a"] parse fine but compare unequal.
                return canonicalValues.SequenceEqual(otherValues, StringComparer.Ordinal);
            case ContentFieldKind.Frequency:
                // The count check matters because Zip stops at the shorter list; without it [k=1]
                // would match [k=1, j=2].
                if (!CanonicalFieldValues.TryParseKeyValueList(canonical, out IReadOnlyList<KeyValuePair<string, string>> canonicalPairs) ||
                    !CanonicalFieldValues.TryParseKeyValueList(other, out IReadOnlyList<KeyValuePair<string, string>> otherPairs) ||
                    canonicalPairs.Count != otherPairs.Count)
                    return false;
                return canonicalPairs
                    .Zip(otherPairs, (firstPair, secondPair) => string.Equals(firstPair.Key, secondPair.Key, StringComparison.Ordinal) &&
                        string.Equals(firstPair.Value, secondPair.Value, StringComparison.Ordinal))
                    .All(same => same);
            case ContentFieldKind.SingleReference:
                // Tried both ways round so that a full reference on either side can match a bare
                // item ID on the other.
                return SameReference(canonical, other, referenceTarget) ||
                    SameReference(other, canonical, referenceTarget);
            case ContentFieldKind.ReferenceList:
                if (!CanonicalFieldValues.TryParseReferenceList(canonical, out IReadOnlyList<ContentReferenceValue>? canonicalReferences) ||
                    !CanonicalFieldValues.TryParseReferenceList(other, out IReadOnlyList<ContentReferenceValue>? otherReferences))
                    return false;
                // References compare by their Format() output in order, so two spellings that
                // format to the same text match.
                return canonicalReferences.Select(reference => reference.Format())
                    .SequenceEqual(otherReferences.Select(reference => reference.Format()), StringComparer.Ordinal);
            case ContentFieldKind.Link:
                return CanonicalFieldValues.TryParseLink(canonical, out CanonicalLink? canonicalLink) && canonicalLink is not null &&
                    CanonicalFieldValues.TryParseLink(other, out CanonicalLink? otherLink) && otherLink is not null &&
                    string.Equals(CanonicalFieldValues.FormatLink(canonicalLink), CanonicalFieldValues.FormatLink(otherLink), StringComparison.Ordinal);
            case ContentFieldKind.Metadata:
                string? canonicalJson = CompactJson(canonical);
                // The right side is parsed only when the left side is JSON, since the result is
                // false otherwise.
                string? otherJson = canonicalJson is null ? null : CompactJson(other);
                return canonicalJson is not null && otherJson is not null &&
                    string.Equals(canonicalJson, otherJson, StringComparison.Ordinal);
            default:
                return false;
        }
    }

    /// <summary>
    /// If both sides parse as references, their Format() output decides. Otherwise the other side
    /// must be a non-empty GUID equal to the target that referenceTarget reports now, and with no
    /// resolver the answer is false.
    /// </summary>
    private static bool SameReference(
        string canonical,
        string? other,
        Func<ContentReferenceValue, Guid?>? referenceTarget)
    {
        if (!ContentReferenceValue.TryParse(canonical, out ContentReferenceValue? canonicalReference) || canonicalReference is null)
            return false;
        if (ContentReferenceValue.TryParse(other, out ContentReferenceValue? otherReference) && otherReference is not null)
            return string.Equals(canonicalReference.Format(), otherReference.Format(), StringComparison.Ordinal);
        // A bare item ID matches only when the reference's current target
        // is known and is that item.
        if (referenceTarget is null || !Guid.TryParse(other.Trim(), out Guid targetId) || targetId == Guid.Empty)
            return false;
        Guid? targetNow = referenceTarget(canonicalReference);
        return targetNow.HasValue && targetNow.Value == targetId;
    }

    private static string? CompactJson(string value)
    {
        if (!CanonicalFieldValues.IsJson(value))
            return null;
        using System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(value);
        // FormatJson reads RootElement before the using declaration disposes the document, and
        // only the returned string outlives it.
        return CanonicalFieldValues.FormatJson(document.RootElement);
    }
}
