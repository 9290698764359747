/*
 * Sets a layout and creates a leaf in one asynchronous call; the outcome kinds separate
 * acknowledged, refused-before-effects, and partial or uncertain results.
 */
namespace Ixrovik.Content.Layout;

public enum ContentLayoutLeafCreateOutcomeKind
{
    Acknowledged,
    RefusedBeforeEffects,
    PartialOrUncertain
}

public interface IConditionalLayoutLeafCreateWriter
{
    Task<Ixrovik.Operations.ContentLayoutLeafCreateOutcome> SetLayoutAndCreateLeafAsync(
        ContentLayoutLeafCreateRequest request,
        CancellationToken cancellationToken = default);
}
