/*
 * Decides whether an update to a stored suggestion may go ahead, and normalizes its patch values.
 * Evaluate checks in order that an Updated token is supplied, that a terminal status is only
 * reopened from rejected to applied, that the token matches the stored Updated time within 5 ms,
 * and that any expected field hash names an accepted live spelling. The string overloads wrap the
 * live value as a plain ordinal text field. Sibling matching and the two baseline helpers compare
 * or rewrite OldValue and NewValue on the requested object in place.
 */
using System.Globalization;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.SuggestedEdits;

/// <summary>
/// Result of Evaluate; instances come only from Allow or Conflict, so Reason is always set.
/// </summary>
public sealed class SuggestedEditConcurrencyDecision
{
    public bool Allowed { get; private set; }

    public string? Reason { get; private set; }

    public static SuggestedEditConcurrencyDecision Allow() => new()
    {
        Allowed = true,
        Reason = "Allowed"
    };

    public static SuggestedEditConcurrencyDecision Conflict(string reason) => new()
    {
        Allowed = false,
        Reason = reason
    };
}

public static class SuggestedEditConcurrencyPolicy
{
    public static bool HasMatchingSiblingAtFieldValue(
        SuggestedEdit suggestion,
        IEnumerable<SuggestedEdit> suggestions,
        string? liveFieldValue)
        => HasMatchingSiblingAtFieldValue(suggestion, suggestions, SuggestedEditLiveField.Ordinal(liveFieldValue));

    /// <summary>
    /// True when another pending or applied suggestion in the same scope started from an equivalent
    /// old value and already proposes the current live value. The suggestion itself is skipped by
    /// Id, and null inputs give false.
    /// </summary>
    public static bool HasMatchingSiblingAtFieldValue(
        SuggestedEdit suggestion,
        IEnumerable<SuggestedEdit> suggestions,
        SuggestedEditLiveField liveField)
        => suggestion is not null
            && suggestions is not null
            && liveField is not null
            && suggestions.Any(candidate => candidate is not null
                && candidate.Id != suggestion.Id
                && (string.Equals(candidate.Status, "pending", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(candidate.Status, "applied", StringComparison.OrdinalIgnoreCase))
                && SuggestedEditIdentity.SameScope(candidate, suggestion)
                && liveField.SameValue(candidate.OldValue, suggestion.OldValue)
                && liveField.Matches(candidate.NewValue));

    /// <summary>
    /// For an applied or rejected request, discards the caller's OldValue and NewValue by copying
    /// the stored ones, then reports true; a non-terminal or null input leaves the request
    /// untouched.
    /// </summary>
    public static bool PreservePatchValuesForTerminalUpdate(
        SuggestedEdit existing,
        SuggestedEdit requested)
    {
        if (existing is null || requested is null || !IsTerminal(requested.Status))
        {
            return false;
        }

        requested.OldValue = existing.OldValue;
        requested.NewValue = existing.NewValue;
        return true;
    }

    /// <summary>
    /// For a non-terminal request, a guarded rebase takes the live value (empty when null) as
    /// OldValue, otherwise the stored OldValue is kept. NewValue stays as the caller sent it.
    /// </summary>
    public static bool ResolvePendingUpdateBaseline(
        SuggestedEdit existing,
        SuggestedEdit requested,
        string? liveFieldValue,
        bool isGuardedRebase)
    {
        if (existing is null || requested is null || IsTerminal(requested.Status))
        {
            return false;
        }

        requested.OldValue = isGuardedRebase
            ? liveFieldValue ?? string.Empty
            : existing.OldValue;
        return true;
    }

    public static SuggestedEditConcurrencyDecision Evaluate(
        string? existingStatus,
        string? requestedStatus,
        DateTime? existingUpdated,
        string? expectedUpdated,
        string? expectedFieldHash,
        string? liveFieldValue)
        => Evaluate(existingStatus, requestedStatus, existingUpdated, expectedUpdated,
            expectedFieldHash, SuggestedEditLiveField.Ordinal(liveFieldValue));

    public static SuggestedEditConcurrencyDecision Evaluate(
        string? existingStatus,
        string? requestedStatus,
        DateTime? existingUpdated,
        string? expectedUpdated,
        string? expectedFieldHash,
        SuggestedEditLiveField liveField)
    {
        ArgumentNullException.ThrowIfNull(liveField);
        // A stored record with an Updated time demands a token; only a record with no time may
        // skip it.
        if (existingUpdated.HasValue && string.IsNullOrWhiteSpace(expectedUpdated))
        {
            return SuggestedEditConcurrencyDecision.Conflict("expectedUpdated is required when updating a suggestion.");
        }

        // Reopening is allowed only from rejected to applied and only with a token, which is then
        // compared with the stored time when one exists.
        bool allowTerminalApplyReopen =
            string.Equals(existingStatus, "rejected", StringComparison.OrdinalIgnoreCase)
            && string.Equals(requestedStatus, "applied", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(expectedUpdated);
        if (IsTerminal(existingStatus) && !allowTerminalApplyReopen)
        {
            return SuggestedEditConcurrencyDecision.Conflict("Suggestion is already terminal.");
        }

        if (existingUpdated.HasValue && !string.IsNullOrWhiteSpace(expectedUpdated))
        {
            bool parsed = DateTimeOffset.TryParse(
                expectedUpdated,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out DateTimeOffset expected);
            // The stored value is treated as UTC whatever its Kind, and the token is converted to
            // UTC, so a token with an offset still compares correctly. An unparsable token becomes
            // long.MaxValue and always conflicts.
            DateTime existing = DateTime.SpecifyKind(existingUpdated.Value, DateTimeKind.Utc);
            long difference = parsed
                ? Math.Abs(existing.Ticks - expected.UtcDateTime.Ticks)
                : long.MaxValue;
            // The tolerance is 5 ms, i.e. 50,000 ticks: a stored .1234567 s against a token of
            // .123 s differs by 4,567 ticks and passes.
            if (difference > TimeSpan.FromMilliseconds(5).Ticks)
            {
                return SuggestedEditConcurrencyDecision.Conflict("Suggestion changed since it was loaded.");
            }
        }

        // The hash must equal the hash of some accepted spelling of the live field; a blank hash
        // skips this check.
        if (!string.IsNullOrWhiteSpace(expectedFieldHash)
            && liveField.SpellingForHash(expectedFieldHash) is null)
        {
            return SuggestedEditConcurrencyDecision.Conflict("Field changed since the rebase was computed.");
        }

        return SuggestedEditConcurrencyDecision.Allow();
    }

    /// <summary>
    /// Gives the same hash that SpellingForHash compares against, so callers can produce
    /// expectedFieldHash.
    /// </summary>
    public static string ComputeFieldHash(string? value) => FieldValueHash.Of(value);

    /// <summary>
    /// Status comparison ignores case; null or any other status is non-terminal.
    /// </summary>
    private static bool IsTerminal(string? status)
        => string.Equals(status, "applied", StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, "rejected", StringComparison.OrdinalIgnoreCase);
}
