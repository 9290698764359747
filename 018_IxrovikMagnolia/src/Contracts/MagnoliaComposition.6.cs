/*
 * Helpers for the Magnolia composition contract: the composition operations it declares with their
 * guarantees, reporting a saved page to the change feed, dropping the identities the reads hold
 * for a page and its components, and turning Magnolia's answers into outcomes and messages. Both
 * refusal helpers use the structural rejection kind and state that nothing was changed. Describe
 * reduces an outcome to a short reason text. PartRead bundles what reading one part of a page
 * yields for later steps.
 */
using Ixrovik.Content.Contracts;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Writes;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// The composition of Magnolia pages: their areas, the components placed in them, and putting a
/// page's past parts back.
/// </summary>
internal sealed partial class MagnoliaComposition : IContentComposition
{
    /// <summary>
    /// Compound create is the only operation marked best effort; the other four are atomic.
    /// </summary>
    internal static IReadOnlyList<StoreOperationCapability> Declared { get; } =
    [
        new(ContentOperation.ReadComposition, OperationGuarantee.Atomic),
        new(ContentOperation.ReadComponentSource, OperationGuarantee.Atomic),
        new(ContentOperation.ReadComponentUsages, OperationGuarantee.Atomic),
        new(ContentOperation.CompositionCompoundCreate, OperationGuarantee.BestEffort),
        new(ContentOperation.CompositionPaste, OperationGuarantee.Atomic),
    ];

    /// <summary>
    /// Reports the page as saved from an external origin. The after image carries the page's name,
    /// path and type key with an empty Guid. The backend id is null when there is no change feed.
    /// </summary>
    private void Report(MagnoliaNode page, ContentRef exact) => ContentChangeFeed.Report(_changes, new ChangeNotice(exact.ToAddress(), exact.Locale, null, ContentChangeKind.Saved,
        observation: new ChangeObservation(ChangeOrigin.External, null,
            after: new ChangeImage(page.Name, page.Path, Guid.Empty, _reads.Types.TypeOf(page).Key, isPage: true)),
        backendId: _changes?.BackendId));

    /// <summary>Forget what the store remembers about a page and its components.</summary>
    private void Forget(MagnoliaNode page, IReadOnlyCollection<NodeAddress> components)
    {
        // The page's own id is always forgotten.
        List<Guid> identities = [page.Id];
        foreach (NodeAddress component in components)
        {
            // A component is added only when its address maps to a known identity, so unknown
            // components are skipped rather than failing the call.
            if (_reads.Identities.Known(component) is { } uuid)
            {
                identities.Add(uuid);
            }
        }

        _reads.ForgetNodes(identities);
    }

    /// <summary>
    /// A recovered answer yields one note saying the change was confirmed after its answer was
    /// lost; otherwise there are no notes.
    /// </summary>
    private static IReadOnlyList<string> Recovered(MutationSendResult<MutationAnswer>.Answered answered) => answered.Recovered
        ? ["Magnolia's answer to this change was lost on the way; Ixrovik asked Magnolia and it confirmed the change."]
        : [];

    /// <summary>A change Magnolia confirmed without naming everything it changed or the page's new revision.</summary>
    private static MutationOutcome Unaccounted(ContentRef exact, ContentOperation operation, MutationSendResult<MutationAnswer>.Answered answered) =>
        new MutationOutcome.Succeeded(new MutationReceipt(operation, exact,
            new UndoAvailability.Unavailable("Magnolia confirmed the change without naming everything it changed, so it cannot be undone."),
            null, null, true,
            [.. Recovered(answered), "Magnolia confirmed the change without naming the page's new revision: reload the page."],
            null, null, null, null, null, null));

    /// <summary>
    /// The slot key is quoted in the message so the user sees which area was missing.
    /// </summary>
    private static MutationOutcome NoSlot(string slotKey) => MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural,
        "This page has no area '" + slotKey + "' in Magnolia. Nothing was changed.");

    private static MutationOutcome NotPlaced(string instanceKey) => MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural,
        "'" + instanceKey + "' is no component of this page in Magnolia (removed or moved meanwhile). Nothing was changed.");

    /// <summary>
    /// A rejection gives its own message, and a conflict becomes "the page changed meanwhile". Any
    /// other outcome kind reads as not confirmed.
    /// </summary>
    private static string Describe(MutationOutcome outcome) => (outcome as MutationOutcome.Rejected)?.Message
        ?? (outcome is MutationOutcome.Conflict ? "the page changed meanwhile." : "Magnolia did not confirm it.");

    /// <summary>
    /// Holds the item tree, the slot, the fence node with its token, and the revision current at
    /// read time.
    /// </summary>
    private sealed record PartRead(MagnoliaItemTree Tree, MagnoliaPartSlots.Slot Slot, MagnoliaNode Fence, ItemToken FenceToken, MagnoliaItemRevision Now);
}
