using Ixrovik.Content.Layout;

namespace Ixrovik.Operations;

/// <summary>
/// How far a combined layout write and leaf creation got: acknowledged with its result, refused before any
/// effect, or partial or uncertain with the evidence to recover from.
/// </summary>
public sealed class ContentLayoutLeafCreateOutcome
{
    private ContentLayoutLeafCreateOutcome(ContentLayoutLeafCreateOutcomeKind kind, ContentLayoutLeafCreateResult? result, ContentLayoutLeafCreateRefusal? refusal, ContentLayoutLeafCreatePartialEvidence? evidence)
    {
        Kind = kind; Result = result; Refusal = refusal; Evidence = evidence;
    }

    public static ContentLayoutLeafCreateOutcome Acknowledged(ContentLayoutLeafCreateResult result)
        => new(ContentLayoutLeafCreateOutcomeKind.Acknowledged, result ?? throw new ArgumentNullException(nameof(result)), null, null);

    public static ContentLayoutLeafCreateOutcome RefusedBeforeEffects(ContentLayoutLeafCreateRefusal refusal)
        => new(ContentLayoutLeafCreateOutcomeKind.RefusedBeforeEffects, null, refusal ?? throw new ArgumentNullException(nameof(refusal)), null);

    public static ContentLayoutLeafCreateOutcome PartialOrUncertain(ContentLayoutLeafCreatePartialEvidence evidence)
        => new(ContentLayoutLeafCreateOutcomeKind.PartialOrUncertain, null, null, evidence ?? throw new ArgumentNullException(nameof(evidence)));

    public ContentLayoutLeafCreateOutcomeKind Kind { get; }
    public ContentLayoutLeafCreateResult? Result { get; }
    public ContentLayoutLeafCreateRefusal? Refusal { get; }
    public ContentLayoutLeafCreatePartialEvidence? Evidence { get; }
}
