namespace Ixrovik.Content;

/// <summary>
/// How far a creation got: acknowledged with its receipt, or partial or uncertain with the
/// evidence to recover from.
/// </summary>
public sealed class ContentCreationOutcome
{
    private ContentCreationOutcome(ContentCreationOutcomeKind kind, ContentCreationReceipt? receipt, ContentCreationPartialEvidence? partialEvidence)
    {
        Kind = kind; Receipt = receipt; PartialEvidence = partialEvidence;
    }

    public static ContentCreationOutcome Acknowledged(ContentCreationReceipt receipt)
        => new(ContentCreationOutcomeKind.Acknowledged, receipt ?? throw new ArgumentNullException(nameof(receipt)), null);

    public static ContentCreationOutcome PartialOrUncertain(ContentCreationPartialEvidence evidence)
        => new(ContentCreationOutcomeKind.PartialOrUncertain, null, evidence ?? throw new ArgumentNullException(nameof(evidence)));

    public ContentCreationOutcomeKind Kind { get; }
    public ContentCreationReceipt? Receipt { get; }
    public ContentCreationPartialEvidence? PartialEvidence { get; }
    public bool IsAcknowledged => Kind == ContentCreationOutcomeKind.Acknowledged;
}
