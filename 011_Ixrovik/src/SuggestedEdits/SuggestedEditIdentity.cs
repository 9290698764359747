/*
 * Decides when a suggestion's coordinates are complete enough to act on, and compares suggestions
 * with each other, with comments and with live rows. IsQualified is the gate: the read-only
 * reason, writability, scope comparison and comment matching all require it, while unqualified
 * records are readable only as legacy audit by administrators or their author. RequireWritable
 * adds exact-version checks through a coordinate guard before storage changes.
 * SuggestedEditLiveField wraps the current field value with its kind and optional native text, so
 * that equality and expected-hash lookup use kind-aware spelling rules instead of plain string
 * comparison.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Reviews;

namespace Ixrovik.SuggestedEdits;

public static class SuggestedEditIdentity
{
    /// <summary>
    /// Both stores and both languages must pass the CommentIdentity checks and both ids must be
    /// non-empty. MainItemVersion must be at least 0, while ItemVersion may be null because a
    /// lifted null &lt; 0 is false.
    /// </summary>
    public static bool IsQualified(SuggestedEdit? edit)
        => edit is not null
            && CommentIdentity.IsStore(edit.MainItemStore)
            && CommentIdentity.IsStore(edit.TargetStore)
            && edit.MainItemId != Guid.Empty
            && edit.ItemId != Guid.Empty
            && CommentIdentity.IsLanguage(edit.MainItemLanguage)
            && CommentIdentity.IsLanguage(edit.ItemLanguage)
            && edit.MainItemVersion >= 0
            && !(edit.ItemVersion < 0);

    /// <summary>
    /// Uses the shared default guard, so version proof runs on this overload.
    /// </summary>
    public static void RequireWritable(SuggestedEdit edit)
        => RequireWritable(edit, ContractCoordinateGuard.Default);

    /// <summary>
    /// Qualification is necessary but not sufficient: an object with exactly
    /// the persisted page and target versions can be a different generation
    /// after template deletion and same-id recreation. When the shared live
    /// guard is supplied, prove the page version, and the target version when
    /// one is recorded, before storage mutation.
    /// </summary>
    public static void RequireWritable(SuggestedEdit edit, ContractCoordinateGuard guard)
    {
        if (!IsQualified(edit))
        {
            throw new ArgumentException(
                "A suggestion requires explicit page and target stores/locales. Unresolved legacy suggestions are read-only audit records.");
        }

        // Passing null is the only way to skip the version checks.
        if (guard is null)
        {
            return;
        }

        // Only the call's side effect matters here; its return value is discarded.
        _ = guard.RequireExactVersion(
            edit!.MainItemStore!, edit.MainItemVersion,
            "suggestion page coordinate", "edit");
        // With no recorded target version, only the page version is proven.
        if (edit.ItemVersion.HasValue)
        {
            _ = guard.RequireExactVersion(
                edit.TargetStore!, edit.ItemVersion.Value,
                "suggestion target coordinate", "edit");
        }
    }

    /// <summary>
    /// True when the edit has no target version yet needs a specific one: the edit is applied, an
    /// expected field hash was sent, or a matching sibling was found.
    /// </summary>
    public static bool RequiresConcreteSelection(
        SuggestedEdit edit,
        string? expectedFieldHash,
        bool matchingSibling)
        => edit is not null
            && !edit.ItemVersion.HasValue
            && (string.Equals(edit.Status, "applied", StringComparison.OrdinalIgnoreCase)
                || !string.IsNullOrWhiteSpace(expectedFieldHash)
                || matchingSibling);

    /// <summary>
    /// Only unqualified records pass. Administrators may always read them; other users may read
    /// them only when neither name is blank and the author matches the user name, ignoring case.
    /// </summary>
    public static bool CanReadLegacyAudit(SuggestedEdit edit, string? userName, bool administrator)
        => edit is not null
            && !IsQualified(edit)
            && (administrator
                || (!string.IsNullOrWhiteSpace(userName)
                    && !string.IsNullOrWhiteSpace(edit.Author)
                    && string.Equals(edit.Author, userName, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Every coordinate, the field and Type must match with ordinal string equality; two null
    /// ItemVersions count as equal, and an unqualified side makes the result false.
    /// </summary>
    public static bool SameScope(SuggestedEdit? a, SuggestedEdit? b)
        => IsQualified(a)
            && IsQualified(b)
            && a!.MainItemStore == b!.MainItemStore
            && a.MainItemId == b.MainItemId
            && a.MainItemLanguage == b.MainItemLanguage
            && a.MainItemVersion == b.MainItemVersion
            && a.TargetStore == b.TargetStore
            && a.ItemId == b.ItemId
            && a.ItemLanguage == b.ItemLanguage
            && a.ItemVersion == b.ItemVersion
            && a.FieldId == b.FieldId
            && a.Type == b.Type;

    /// <summary>
    /// Links a suggestion to a fully qualified content comment. The comment's Language and Version
    /// hold the page coordinate, and its TargetLanguage and TargetVersion hold the target
    /// coordinate.
    /// </summary>
    public static bool MatchesComment(SuggestedEdit? suggestion, Comment? comment)
        => IsQualified(suggestion)
            && CommentIdentity.IsFullyQualified(comment)
            && comment!.TargetKind == "content"
            && comment.MainItemStore == suggestion!.MainItemStore
            && comment.MainItemId == suggestion.MainItemId
            && comment.Language == suggestion.MainItemLanguage
            && comment.Version == suggestion.MainItemVersion
            && comment.TargetStore == suggestion.TargetStore
            && comment.ItemId == suggestion.ItemId
            && comment.TargetLanguage == suggestion.ItemLanguage
            && comment.TargetVersion == suggestion.ItemVersion
            && comment.FieldId == suggestion.FieldId;

    /// <summary>
    /// Returns the described row only if the inputs are well formed and the row confirms it is
    /// exactly that coordinate; otherwise null. A null version passes the guard and is passed on
    /// unchanged.
    /// </summary>
    public static ContractRow? Resolve(
        string? store,
        Guid id,
        string? locale,
        int? version)
        => CommentIdentity.IsStore(store)
            && id != Guid.Empty
            && CommentIdentity.IsLanguage(locale)
            && !(version < 0)
            &&
            ContractRowReads.Describe(store, id, locale, version) is { } row
            && row.Is(store!, id, locale!, version)
        ? row
        : null;
}

/// <summary>
/// A suggestion's recorded value resolved against the live field into the
/// spellings its kind fails to distinguish. Matching goes through the
/// field's value spelling rules and, when known, its native stored text,
/// rather than exact ordinal comparison alone.
/// </summary>
public sealed class SuggestedEditLiveField
{
    /// <summary>
    /// Optional resolver from a parsed reference to its target id, used by both spelling comparison
    /// and hash lookup.
    /// </summary>
    private readonly Func<ContentReferenceValue, Guid?>? _referenceTarget;

    public SuggestedEditLiveField(
        ContentFieldKind kind,
        string canonicalValue,
        string? nativeValue = null,
        Func<ContentReferenceValue, Guid?>? referenceTarget = null)
    {
        Kind = kind;
        // A null canonical value is stored as empty, the same way Matches treats a null input.
        Value = canonicalValue ?? string.Empty;
        // Empty native text is dropped, so it cannot match an empty candidate on its own.
        NativeValue = string.IsNullOrEmpty(nativeValue) ? null : nativeValue;
        _referenceTarget = referenceTarget;
    }

    /// <summary>
    /// Text kind with no native text and no resolver, so comparisons depend only on the Text
    /// spelling rules.
    /// </summary>
    public static SuggestedEditLiveField Ordinal(string? value)
        => new(ContentFieldKind.Text, value!);

    public ContentFieldKind Kind { get; }

    public string Value { get; }

    public string? NativeValue { get; }

    /// <summary>
    /// Native stored text is accepted first by exact ordinal match; otherwise the kind's spelling
    /// rules compare the value with the canonical Value.
    /// </summary>
    public bool Matches(string? value)
    {
        string left = value ?? string.Empty;
        if (NativeValue is not null && string.Equals(left, NativeValue, StringComparison.Ordinal))
        {
            return true;
        }

        return SuggestedEditValueSpelling.Same(Kind, left, Value, _referenceTarget);
    }

    /// <summary>
    /// Two recorded values count as the same when the kind's rules equate them directly, or when
    /// both match the live field, e.g. one equal to NativeValue and the other to Value.
    /// </summary>
    public bool SameValue(string? left, string? right)
        => SuggestedEditValueSpelling.Same(Kind, left, right, _referenceTarget)
            || (Matches(left) && Matches(right));

    /// <summary>
    /// Finds the accepted live spelling named by an expected-field hash. Exact
    /// stored text wins before references are inspected. For reference fields
    /// the resolved target is then tried braced-uppercase, braced, and bare
    /// <c>D</c>.
    /// </summary>
    public string? SpellingForHash(string? expectedFieldHash)
    {
        if (string.IsNullOrWhiteSpace(expectedFieldHash))
        {
            return null;
        }

        // Candidates are tried in Spellings order and the first with a matching hash is returned;
        // hash text compares ignoring case.
        foreach (string candidate in Spellings())
        {
            if (string.Equals(
                    expectedFieldHash,
                    FieldValueHash.Of(candidate),
                    StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        return null;
    }

    private IEnumerable<string> Spellings()
    {
        yield return Value;
        if (NativeValue is not null)
        {
            yield return NativeValue;
        }

        // Reference spellings are added only for reference fields that have a resolver and a
        // parseable canonical value.
        if (Kind != ContentFieldKind.Reference
            || _referenceTarget is null
            || !ContentReferenceValue.TryParse(Value, out ContentReferenceValue? reference)
            || reference is null)
        {
            yield break;
        }

        Guid? target = _referenceTarget(reference);
        // An unresolved or empty target adds no spellings.
        if (target is null || target == Guid.Empty)
        {
            yield break;
        }

        yield return target.Value.ToString("B").ToUpperInvariant();
        yield return target.Value.ToString("B");
        yield return target.Value.ToString("D");
    }
}
