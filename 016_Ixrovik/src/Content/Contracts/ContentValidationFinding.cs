using Ixrovik.Utils;

namespace Ixrovik.Content.Contracts;

/// <summary>
/// One finding of a validation scan (ADR-0022 §4a). The finding carries the store's
/// rule and severity as the scan classified them. A native store maps its own result
/// model at the seam in ONE direction only — its model never leaks into this contract.
/// </summary>
public sealed class ContentValidationFinding
{
    /// <summary>
    /// The public constructor always builds a finding that decided, so Failure is None; a failed
    /// finding goes through Failed instead.
    /// </summary>
    public ContentValidationFinding(string rule, ContentFindingSeverity severity,
        string? message = null, string? fieldName = null, Guid? fieldId = null,
        string? ruleToken = null)
        : this(rule, severity, message, fieldName, fieldId, ruleToken, ContentValidationFailure.None)
    {
    }

    private ContentValidationFinding(
        string rule,
        ContentFindingSeverity severity, string? message,
        string? fieldName, Guid? fieldId, string? ruleToken, ContentValidationFailure failure)
    {
        // Rule must be non-blank per ContentArguments.Required; it is the key a finding correlates
        // by when RuleToken is null.
        Rule = ContentArguments.Required(rule, nameof(rule));
        // A contract does not let an undeclared severity through.
        if (!Enum.IsDefined(severity))
            throw new ArgumentOutOfRangeException(nameof(severity), severity,
                "Not a finding severity this contract declares.");
        Severity = severity;
        // an empty message is no message
        Message = string.IsNullOrEmpty(message) ? null : message;
        // Null means item-level; a blank name is refused rather than turned into null, unlike
        // message and rule token.
        if (fieldName is not null && string.IsNullOrWhiteSpace(fieldName))
            throw new ArgumentException(
                "A finding names its field or names none; use null for none.", nameof(fieldName));
        FieldName = fieldName;
        // Guid.Empty is folded to null, so FieldId is either a real id or absent and never Empty.
        FieldId = fieldId == Guid.Empty ? null : fieldId;
        // A blank rule token normalizes to null, which switches correlation to Rule.
        RuleToken = string.IsNullOrWhiteSpace(ruleToken) ? null : ruleToken;
        Failure = failure;
    }

    /// <summary>
    /// A rule that did not finish (<see cref="ContentValidationFailure"/>): timed out,
    /// was cancelled, or threw. The scan records it next to the findings instead of
    /// letting the exception end the scan. A rule that was not built decided nothing,
    /// so its severity is Unknown.
    /// </summary>
    public static ContentValidationFinding Failed(
        string rule, ContentValidationFailure failure,
        ContentFindingSeverity severity,
        string? message = null, string? fieldName = null, Guid? fieldId = null,
        string? ruleToken = null)
    {
        // None would make a failed finding indistinguishable from one that decided, and an
        // undeclared value names no failure mode.
        if (failure == ContentValidationFailure.None || !Enum.IsDefined(failure))
            throw new ArgumentOutOfRangeException(nameof(failure), failure,
                "A failed finding names how the rule failed.");
        // Only NotBuilt pins the severity; a rule that timed out, was cancelled or threw may still
        // carry the severity it was given.
        if (failure == ContentValidationFailure.NotBuilt
            && severity != ContentFindingSeverity.Unknown)
            throw new ArgumentException(
                "A rule that was not built decided nothing; its severity is Unknown.",
                nameof(severity));
        return new ContentValidationFinding(
            rule, severity, message, fieldName, fieldId, ruleToken, failure);
    }

    /// <summary>The rule-set key (<c>rule.&lt;Category&gt;.&lt;Name&gt;</c>).</summary>
    public string Rule { get; }

    /// <summary>
    /// The rule's declared runtime token; null when none was given, in which case the
    /// finding is correlated by <see cref="Rule"/>.
    /// </summary>
    public string? RuleToken { get; }

    /// <summary>The store's severity for <see cref="Rule"/>, unchanged.</summary>
    public ContentFindingSeverity Severity { get; }

    /// <summary>The prose account of the finding; null when the rule has none to give.</summary>
    public string? Message { get; }

    /// <summary>The field the finding names by its Sitecore name; null for an item-level one.</summary>
    public string? FieldName { get; }

    /// <summary>The field the finding names by id; null when position is unknown, never Empty.</summary>
    public Guid? FieldId { get; }

    /// <summary>How the rule failed, when it did; <see cref="ContentValidationFailure.None"/> for one that decided.</summary>
    public ContentValidationFailure Failure { get; }

    /// <summary>
    /// True when this finding is a defect. A finding that is NOT an issue is still a
    /// finding; it stops nothing and blocks nothing.
    /// </summary>
    public bool IsIssue => Severity > ContentFindingSeverity.Valid;
}
