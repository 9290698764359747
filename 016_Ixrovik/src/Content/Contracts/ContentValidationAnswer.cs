namespace Ixrovik.Content.Contracts;

/// <summary>The result of one validation request.</summary>
/// <remarks>A validation that ran carries its findings, an empty collection where there were none; one the
/// platform refused says why.</remarks>
public sealed class ContentValidationAnswer
{
    /// <summary>
    /// One shared empty array, so answers with no findings allocate nothing; an array is read-only
    /// when seen through IReadOnlyList.
    /// </summary>
    private static readonly ContentValidationFinding[] NoFindings = new ContentValidationFinding[0];

    private ContentValidationAnswer(
        ContentValidationAnswerKind kind, ContentRef reference, ContentValidationMoment moment,
        string? itemName, IReadOnlyList<ContentValidationFinding> findings, string? refusalReason)
    {
        Kind = kind;
        // The reference is checked first, so a null reference throws before an undefined moment
        // does.
        Reference = reference ?? throw new ArgumentNullException(nameof(reference));
        if (!Enum.IsDefined(moment))
        {
            throw new ArgumentOutOfRangeException(nameof(moment), moment,
                "Not a validation moment this contract declares.");
        }
        Moment = moment;
        // A blank item name becomes null, so a consumer only has to test for null.
        ItemName = string.IsNullOrWhiteSpace(itemName) ? null : itemName;
        Findings = findings;
        RefusalReason = refusalReason;
    }

    /// <summary>A validation that ran, with the findings the platform's rules returned — an empty collection where there were none.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="findings"/> is null.</exception>
    /// <exception cref="ArgumentException">Any finding is null.</exception>
    public static ContentValidationAnswer Checked(
        ContentRef validated, ContentValidationMoment moment, string? itemName,
        IEnumerable<ContentValidationFinding> findings)
    {
        if (findings == null)
        {
            throw new ArgumentNullException(nameof(findings));
        }
        // Copied once so that null checks and the stored findings see the same elements.
        var list = findings.ToList();
        if (list.Any(finding => finding == null))
        {
            throw new ArgumentException("A finding cannot be null.", nameof(findings));
        }
        return new ContentValidationAnswer(ContentValidationAnswerKind.Checked, validated, moment, itemName,
            list.Count == 0 ? NoFindings : list.AsReadOnly(), null);
    }

    /// <summary>A validation this source does not serve.</summary>
    public static ContentValidationAnswer NotServed(ContentRef reference, ContentValidationMoment moment)
    {
        // NotServed has no findings and no reason, so IsChecked and IsRefused are both false.
        return new ContentValidationAnswer(
            ContentValidationAnswerKind.NotServed, reference, moment, null, NoFindings, null);
    }

    /// <summary>A validation the platform refused.</summary>
    public static ContentValidationAnswer Refused(
        ContentRef reference, ContentValidationMoment moment, string reason)
    {
        // The reason is checked by Required before construction, so a refused answer always
        // carries one.
        return new ContentValidationAnswer(
            ContentValidationAnswerKind.Refused, reference, moment, null, NoFindings,
            Utils.ContentArguments.Required(reason, nameof(reason)));
    }

    /// <summary>Which of the three answers this is.</summary>
    public ContentValidationAnswerKind Kind { get; }

    /// <summary>The reference the validation answered for.</summary>
    public ContentRef Reference { get; }

    /// <summary>Which moment the validation checked.</summary>
    public ContentValidationMoment Moment { get; }

    /// <summary>The store's name for the item, where one was named — otherwise null.</summary>
    public string? ItemName { get; }

    /// <summary>The validation's findings on a checked answer, in the store's own order; empty elsewhere.</summary>
    public IReadOnlyList<ContentValidationFinding> Findings { get; }

    /// <summary>Why the validation was refused, on a refused answer; null elsewhere.</summary>
    public string? RefusalReason { get; }

    /// <summary>True on a validation that ran (<see cref="ContentValidationAnswerKind.Checked"/>).</summary>
    public bool IsChecked => Kind == ContentValidationAnswerKind.Checked;

    /// <summary>True on a validation the platform refused.</summary>
    public bool IsRefused => Kind == ContentValidationAnswerKind.Refused;

    /// <summary>The findings that are issues.</summary>
    public IEnumerable<ContentValidationFinding> Issues =>
        Findings.Where(finding => finding.IsIssue);
}
