using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Operations
{
    /// <summary>
    /// The ONE submission of a composition direction, shared by Rearrange Components
    /// and by undo/redo's component reversal. A direction carries its content-target
    /// fences in its history note, and every submission - a forward rearrangement and
    /// a reversal step alike - answers to that note and nothing else: one verdict, one
    /// call, one outcome. Which fence covers a component this step's ADD minted is
    /// chosen by the shared DiscardConsent logic (the made revision, else the matching
    /// note step's), never by the caller, so agent reads and interactive reads refuse
    /// identically.
    /// </summary>
    internal static class CompositionDirectionWrite
    {
        /// <summary>
        /// Submits a direction's placement note to its placement primitive; returns the
        /// outcome and the ids that were added content-fenced.
        /// </summary>
        internal static async Task<(MutationOutcome Outcome, IReadOnlyList<string> AddedContentFenced)> WriteAsync(
            IContentComposition composition,
            ContentRef page,
            CompositionView view,
            MutationReceipt fenced,
            CompositionHistory note,
            CompositionHistoryVerdict verdict,
            DiscardConsent consent)
        {
            if (composition == null)
                throw new System.ArgumentNullException(nameof(composition));

            // Every primitive below writes against view.Revision, so a read with no revision
            // cannot be fenced.
            if (view?.Revision == null)
                throw new System.ArgumentException("A judged direction is written on a read that states its revision.", nameof(view));

            // The branches are exclusive: a remove wins over a move, and only when neither is
            // present is the put-back restore used.
            if (verdict.Remove.Count > 0)
            {
                // Removal content-fenced BY THE VERDICT. The fence is decided
                // by the step list only: every removed end gets its maker's fence (the
                // minted content fences its own remove) except ends a consent clears.
                // Consent overrides recorded data - nothing recorded adds or clears;
                // the consent acts or the maker's absolute refusal applies.
                var fences = new Dictionary<string, RevisionToken>(System.StringComparer.OrdinalIgnoreCase);

                foreach (var id in verdict.Remove)
                {
                    // A consented component is written with no fence, so its discarded content is
                    // overwritten on purpose.
                    if (consent.CoversContentOf(id))
                        continue;

                    // The fence made by this submission comes before the note's recorded revision.
                    // A component with neither is removed with no fence and is not counted in the
                    // returned list.
                    var made = ContractEditDispatcher.MadeRevisionOf(fenced, id)
                        ?? note.Steps?.FirstOrDefault(step => CompositionRead.SameComponent(step.Id, id))?.ContentRevision;

                    if (!string.IsNullOrWhiteSpace(made))
                        fences[id] = RevisionToken.From(made);
                }

                var outcome = await composition.RemoveComponentsAsync(new CompositionRemove(
                    page,
                    view.Revision,
                    verdict.Remove,
                    false,
                    view.Layer,
                    fences.Count == 0 ? null : fences)).ConfigureAwait(false);

                return (outcome, fences.Keys.ToList());
            }

            if (verdict.Move != null)
            {
                var outcome = await composition.MoveComponentAsync(new CompositionMove(
                    page,
                    view.Revision,
                    verdict.Move.Id,
                    verdict.Move.Slot,
                    verdict.Move.Position,
                    view.Layer)).ConfigureAwait(false);

                return (outcome, System.Array.Empty<string>());
            }

            // verdict.PutBack is used without a null check, so a verdict with no remove and no
            // move must carry it.
            var restored = await composition.RestoreCompositionAsync(new CompositionRestore(
                page,
                view.Revision,
                fenced,
                view.Layer,
                verdict.PutBack.Select(placement => new CompositionPutBack(
                    placement.Id, placement.Slot, placement.Position)))).ConfigureAwait(false);

            return (restored, System.Array.Empty<string>());
        }
    }
}
