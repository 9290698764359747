using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Operations;

// The page composition editor sends each change with a base. The base lists the
// components it states, each with the slot it was read in, and names the component
// a placed one goes after. The judgements here are pure (no database). They compare
// the base and the recorded history against the page as read and return a verdict,
// with a refusal reason the reader can act on. The caller carries the verdict out.
public static class ConcurrentCompositionEdit
{
    public const int MaxWrites = 3;

    // Why a judged change is refused, each as prose that states what happened and
    // its own consequence for the page.
    private const string MalformedPrefix = "The change does not state what was read of the page correctly: ";
    public const string MovedGoneRefusal = "The component you moved was removed by someone else after you read the page, so it was not moved. Read the page again.";
    public const string MovedElsewhereRefusal = "The component you moved was moved elsewhere by someone else after you read the page, so it was not moved. Read the page again to see where it is now.";
    public const string RemovedElsewhereRefusal = "A component you removed was moved elsewhere by someone else after you read the page, so nothing was removed. Read the page again to see where it is now.";
    public const string DuplicateGoneRefusal = "The component you duplicated was removed by someone else after you read the page, so nothing was copied. Read the page again.";
    public const string ContentChangedRefusal = "A component you removed was changed by someone else after you read it, and removing it would delete that change, so nothing was removed. Read the page again to see the change before you remove it.";
    public const string KeptChangingRefusal = "The page kept changing while your change was being saved, so it was not saved. Try again in a moment.";

    // The nouns an edit's prose names.
    private const string AddNoun = "add", MoveNoun = "move", RemovalNoun = "removal";

    // Why a requested place does not hold on the page as read.
    internal enum PlaceProblem
    {
        None,
        SlotGone,
        AnchorGone,
        AnchorElsewhere,
        SlotFull
    }

    /// <summary>
    /// Proves an added component against the base. Returns a verdict plus, for a
    /// refusal, the reason the caller records. The base as a whole has already been
    /// checked by Malformed.
    /// </summary>
    public static CompositionVerdict JudgeAdd(CompositionRead read, string slot, CompositionBase writerBase, string nothing = "nothing was added")
    {
        if (read == null) throw new ArgumentNullException(nameof(read));
        if (writerBase == null) throw new ArgumentNullException(nameof(writerBase));
        // An add has no moved component, so every current placement counts toward the capacity.
        return Place(read, slot, writerBase.After, null, nothing);
    }

    /// <summary>
    /// Proves a moved component against the base. The component must still be on the
    /// page, in the slot the base states it was read in. Then the requested place is
    /// judged, with the moved component not counted as an occupant of its own slot.
    /// </summary>
    public static CompositionVerdict JudgeMove(CompositionRead read, string id, string slot, CompositionBase writerBase)
    {
        if (read == null) throw new ArgumentNullException(nameof(read));
        if (writerBase == null) throw new ArgumentNullException(nameof(writerBase));
        var stated = Stated(writerBase, id);
        var placed = read.SlotOf(id);
        // A component that is gone is checked before its slot, so that case is reported as removed
        // rather than as moved.
        if (placed == null) return CompositionVerdict.No(MovedGoneRefusal);
        if (!CompositionRead.SameSlot(placed, stated.Slot)) return CompositionVerdict.No(MovedElsewhereRefusal);
        // The moved id is passed so that its own place in the slot is not counted as an occupant.
        return Place(read, slot, writerBase.After, id, "it was not moved");
    }

    /// <summary>
    /// Proves a removed set against the base. A component that was moved to another
    /// slot since it was read refuses the whole removal. A component already gone is
    /// reported as gone, and the rest are removed.
    /// </summary>
    public static RemovalVerdict JudgeRemove(CompositionRead read, IEnumerable<string> ids, CompositionBase writerBase)
    {
        if (read == null) throw new ArgumentNullException(nameof(read));
        if (writerBase == null) throw new ArgumentNullException(nameof(writerBase));
        var ordered = new List<string>();
        var gone = new List<string>();
        foreach (var id in ids)
        {
            var stated = Stated(writerBase, id);
            var placed = read.SlotOf(id);
            // A component that is now in another slot refuses the whole set at once, so none of
            // the earlier ids are removed either.
            if (placed != null && !CompositionRead.SameSlot(placed, stated.Slot)) return RemovalVerdict.No(RemovedElsewhereRefusal);
            (placed == null ? gone : ordered).Add(id);
        }
        return RemovalVerdict.Of(ordered, gone);
    }

    /// <summary>
    /// Proves a copy against the base. The source must be stated by the base and must
    /// still be on the page, since it supplies the new component's content.
    /// </summary>
    public static string JudgeDuplicate(CompositionRead read, string source, CompositionBase writerBase)
    {
        if (read == null) throw new ArgumentNullException(nameof(read));
        if (writerBase == null) throw new ArgumentNullException(nameof(writerBase));
        Stated(writerBase, source);
        // Null means the copy may go ahead. The call to Stated is there only for its throw on a
        // source the base does not state.
        return read.SlotOf(source) == null ? DuplicateGoneRefusal : null;
    }

    /// <summary>
    /// Checks the base's own consistency. A blank anchor, an anchor naming the moved
    /// component itself, a component without its id or slot, or a blank content
    /// revision is refused. Every component the change names must also be stated
    /// exactly once. Returns the refusal, or null when the base is consistent.
    /// </summary>
    public static string Malformed(CompositionBase writerBase, IReadOnlyCollection<string> named, string movedId = null)
    {
        if (writerBase == null) throw new ArgumentNullException(nameof(writerBase));
        // Null anchors at the slot's start. A blank one names no component, so it is refused
        // rather than taken as the start.
        if (writerBase.After != null && string.IsNullOrWhiteSpace(writerBase.After))
            return MalformedPrefix + "an anchor cannot be blank (null is the slot's start). Nothing was changed.";
        // The self-anchor check first: for the component being moved it names
        // the cause more precisely than the checks after it would.
        if (movedId != null && writerBase.After != null && CompositionRead.SameComponent(writerBase.After, movedId))
            return MalformedPrefix + "a component cannot be placed after itself. Nothing was changed.";
        var components = writerBase.Components ?? [];
        if (components.Any(component => component == null || string.IsNullOrWhiteSpace(component.Id) || string.IsNullOrWhiteSpace(component.Slot)))
            return MalformedPrefix + "every component it names needs its id and the slot it was read in. Nothing was changed.";
        // A null content revision means the base states none; a blank one names nothing
        // the check could compare, so it is refused rather than silently tested as unchanged.
        if (components.Any(component => component.ContentRevision != null && string.IsNullOrWhiteSpace(component.ContentRevision)))
            return MalformedPrefix + "a content revision cannot be blank; omit it instead. Nothing was changed.";
        foreach (var id in named ?? [])
            if (components.Count(component => CompositionRead.SameComponent(component.Id, id)) != 1)
                return MalformedPrefix + "it must state each component the change names exactly once, with the slot it was read in. Nothing was changed.";
        return null;
    }

    /// <summary>
    /// The content revision the base states for a component, or null when the base
    /// names no revision for it or does not state the component at all.
    /// </summary>
    public static string ContentRevisionOf(CompositionBase writerBase, string id)
    {
        return writerBase?.Components?.FirstOrDefault(component => component != null && CompositionRead.SameComponent(component.Id, id))?.ContentRevision;
    }

    private static CompositionBaseComponent Stated(CompositionBase writerBase, string id)
    {
        return (writerBase.Components?.FirstOrDefault(component => component != null && CompositionRead.SameComponent(component.Id, id)))
               ?? throw new ArgumentException("The base does not state " + id + "; check it with Malformed first.", nameof(id));
    }

    // The shared placement judgement: the requested place must hold on the page as
    // read, else the change is refused with the reason it does not.
    private static CompositionVerdict Place(CompositionRead read, string slot, string after, string moved, string nothing)
    {
        var locate = Locate(read, slot, after, moved);
        return locate.Problem switch
        {
            PlaceProblem.SlotGone => CompositionVerdict.No(SlotGoneRefusal(nothing)),
            PlaceProblem.AnchorGone => CompositionVerdict.No(AnchorGoneRefusal(nothing)),
            PlaceProblem.AnchorElsewhere => CompositionVerdict.No(AnchorElsewhereRefusal(nothing)),
            PlaceProblem.SlotFull => CompositionVerdict.No(SlotFullRefusal(nothing, read.Capacity(slot) ?? 1)),
            _ => CompositionVerdict.At(locate.Position)
        };
    }

    // The position a component takes in a slot, placed after the given anchor or at
    // the slot's start, or the reason it cannot be placed there.
    internal static (int Position, PlaceProblem Problem) Locate(CompositionRead read, string slot, string after, string moved)
    {
        var current = read.Placements(slot);
        if (current == null) return (0, PlaceProblem.SlotGone);
        // The moved component is being rearranged in its own slot, not added, so it
        // is not what occupies it - a pure rearrangement within a full slot must not
        // read full for its own component.
        var kept = moved == null ? current.ToList() : current.Where(placement => !CompositionRead.SameComponent(placement, moved)).ToList();
        int position;
        if (after == null)
        {
            // A null capacity means the slot has no limit, so only a stated capacity can make it
            // full. Because the moved component was dropped from kept, moving a component to the
            // start of its own full slot still fits.
            if (kept.Count < (read.Capacity(slot) ?? int.MaxValue)) return (0, PlaceProblem.None);
            return (0, PlaceProblem.SlotFull);
        }
        position = kept.FindIndex(placement => CompositionRead.SameComponent(placement, after));
        // The position indexes kept, which leaves out the moved component, so it is where the
        // component lands once it is lifted out. For example, kept [A, B, C] with the anchor B
        // gives 2, between B and C.
        if (position >= 0) return (position + 1, PlaceProblem.None);
        // The anchor is not in this slot, so the whole page decides the reason: if it is on no
        // slot it was removed, and if it is on another one it was moved.
        return (0, read.SlotOf(after) == null ? PlaceProblem.AnchorGone : PlaceProblem.AnchorElsewhere);
    }

    public static string SlotGoneRefusal(string nothing) => "The place on the page you chose is no longer there (someone else changed the page after you read it), so " + nothing + ". Read the page again to choose where it goes.";
    public static string SlotFullRefusal(string nothing, int capacity)
    {
        var detail = capacity == 1 ? "only one component" : "at most " + capacity + " components";
        return "The place on the page you chose holds " + detail + ", and someone else filled it after you read the page, so " + nothing + ". Read the page again to choose where it goes.";
    }
    public static string AnchorGoneRefusal(string nothing) => "The component you placed it after was removed by someone else after you read the page, so " + nothing + ". Read the page again to choose where it goes.";
    public static string AnchorElsewhereRefusal(string nothing) => "The component you placed it after was moved elsewhere by someone else after you read the page, so " + nothing + ". Read the page again to choose where it goes.";
    public const string NoHistoryRefusal = "This change did not keep where its components were, so it cannot be undone or redone while somebody else changes the page. Reload the page.";

    /// <summary>
    /// Judges undoing or redoing a recorded history entry against the page as read.
    /// Undoing an add or redoing a removal takes the components away again; redoing
    /// an add or undoing a removal puts them back where the entry recorded them. A
    /// move is judged as a placement back (or forward) beside what the entry recorded.
    /// Changes someone else made since that would be discarded need the given consent.
    /// </summary>
    public static CompositionHistoryVerdict JudgeHistory(CompositionRead read, CompositionHistory note, bool undo, Ixrovik.Content.DiscardConsent consent = null)
    {
        if (read == null) throw new ArgumentNullException(nameof(read));
        if (note == null) throw new ArgumentNullException(nameof(note));
        // Steps without an id cannot be matched to a component, so they are dropped. An entry left
        // with none cannot be judged at all.
        var steps = (note.Steps ?? []).Where(step => step != null && !string.IsNullOrWhiteSpace(step.Id)).ToList();
        if (steps.Count == 0) return CompositionHistoryVerdict.No(NoHistoryRefusal);
        if (note.Kind == AddNoun) return undo ? TakeAway(read, steps, step => step.ToSlot, AddNoun, undo, false, consent) : PutBack(read, steps, step => step.ToSlot, step => step.ToAfter, AddNoun, undo);
        if (note.Kind == "remove") return undo ? PutBack(read, steps, step => step.FromSlot, step => step.FromAfter, RemovalNoun, undo) : TakeAway(read, steps, step => step.FromSlot, RemovalNoun, undo, true, consent);
        if (note.Kind != MoveNoun) return CompositionHistoryVerdict.No(NoHistoryRefusal);
        // A move entry is judged by its first step only. NoteMove records exactly one.
        var step = steps[0];
        // Where the entry left the component: its destination before an undo, its
        // origin before a redo.
        var expected = undo ? step.ToSlot : step.FromSlot;
        var current = read.SlotOf(step.Id);
        if (current == null) return CompositionHistoryVerdict.No(HistoryRefusal(MoveNoun, undo, "was removed"));
        // Someone else moved it to another slot, or rearranged its slot around it,
        // since: going back would discard that, so it is a consequence to consent to.
        var consequences = new List<Ixrovik.Content.DiscardedChange>();
        if (!CompositionRead.SameSlot(current, expected))
        {
            consequences.Add(new Ixrovik.Content.DiscardedChange(Ixrovik.Content.DiscardedChangeKind.MovedElsewhere, step.Id,
                read.SlotKey(current)));
        }
        else
        {
            // The component is still in the expected slot, so what remains to discard is a
            // rearrangement of the slot around it. That is measured against the order the entry
            // recorded for this direction.
            var reorderedAgainst = PlaceAmongChanged(read.Placements(current), undo ? step.ToOrder : step.FromOrder, step.Id);
            if (reorderedAgainst != null)
            {
                consequences.Add(new Ixrovik.Content.DiscardedChange(Ixrovik.Content.DiscardedChangeKind.Reordered, step.Id, reorderedAgainst));
            }
        }
        var wanted = undo ? step.FromSlot : step.ToSlot;
        if (string.IsNullOrWhiteSpace(wanted)) return CompositionHistoryVerdict.No(NoHistoryRefusal);
        // The moved component is passed as moved, so it does not count against its own slot's
        // capacity when it goes back into it.
        var placed = Locate(read, wanted, undo ? step.FromAfter : step.ToAfter, step.Id);
        // A place that does not hold refuses outright, before any consent is asked for, since
        // consenting could not make the placement possible.
        if (placed.Problem != PlaceProblem.None) return CompositionHistoryVerdict.No(HistoryPlaceRefusal(placed.Problem, MoveNoun, undo));
        // Consent is asked for only when something would be discarded and the given consent does
        // not cover all of it. Otherwise the verdict carries the consequences along.
        if (consequences.Count > 0 && (consent == null || !DiscardConsents.Covers(consent, consequences)))
            return CompositionHistoryVerdict.Confirm(consequences);
        var restored = new CompositionPlacementVerdict(step.Id, read.SlotKey(wanted), placed.Position);
        return CompositionHistoryVerdict.Moving(restored, consequences);
    }

    public static CompositionHistory NoteAdd(string id, string slot, string after, string contentRevision, string settingsRevision = null)
    {
        return new CompositionHistory
        {
            Kind = "add",
            Steps = new List<CompositionHistoryStep>
            {
                new CompositionHistoryStep { Id = id, ToSlot = slot, ToAfter = after, ContentRevision = contentRevision, SettingsRevision = settingsRevision }
            }
        };
    }

    public static CompositionHistory NoteMove(CompositionRead read, string id, string slot, string after)
    {
        if (read == null) throw new ArgumentNullException(nameof(read));
        // The move must be noted on the read it was judged on, before it is carried out, so that
        // the origin slot and its order are still the ones the read holds.
        var from = read.SlotOf(id) ?? throw new ArgumentException("The moved component is not on the read it was judged on.", nameof(id));
        var fromOrder = read.Placements(from).ToList();
        var toOrder = (read.Placements(slot) ?? []).Where(placement => !CompositionRead.SameComponent(placement, id)).ToList();
        // The moved component is left out of the target order first, so a move within its own slot
        // is not counted twice.
        var position = after == null ? -1 : toOrder.FindIndex(placement => CompositionRead.SameComponent(placement, after));
        // When there is no anchor, or the anchor is not in the slot, FindIndex gives -1, so the
        // component is inserted at index 0, the slot's start.
        toOrder.Insert(position + 1, id);
        return new CompositionHistory
        {
            Kind = "move",
            Steps = new List<CompositionHistoryStep>
            {
                new CompositionHistoryStep { Id = id, FromSlot = from, FromAfter = Before(read, from, id), ToSlot = slot, ToAfter = after, FromOrder = fromOrder, ToOrder = toOrder }
            }
        };
    }

    /// <summary>
    /// Steps follow the read's slot and placement order, not the order of removed. This means a
    /// put-back can anchor each component after one that an earlier step restored.
    /// </summary>
    public static CompositionHistory NoteRemove(CompositionRead read, IReadOnlyCollection<string> removed, Func<string, string> contentRevisionOf = null)
    {
        if (read == null) throw new ArgumentNullException(nameof(read));
        var steps = new List<CompositionHistoryStep>();
        foreach (var slot in read.Slots)
            foreach (var id in read.Placements(slot))
                if (removed.Any(candidate => CompositionRead.SameComponent(candidate, id)))
                    steps.Add(new CompositionHistoryStep
                    {
                        Id = id, FromSlot = slot, FromAfter = Before(read, slot, id),
                        ContentRevision = contentRevisionOf?.Invoke(id),
                        SettingsRevision = read.SettingsOf(id),
                    });
        return new CompositionHistory { Kind = "remove", Steps = steps };
    }

    /// <summary>A removal that removed nothing of the page's own: there is no page
    /// component for its undo to put back, so the entry records why.</summary>
    public static CompositionHistory NoteNothingRemoved()
    {
        return new CompositionHistory
        {
            Kind = "remove",
            NothingWritten = "Nothing to undo: everything you removed had already been removed by someone else, so this change wrote nothing.",
            Steps = []
        };
    }

    // The identifier the read lists immediately before the component within the slot, or
    // null when it opened the slot.
    private static string Before(CompositionRead read, string slot, string id)
    {
        var order = read.Placements(slot);
        var position = order.ToList().FindIndex(placement => CompositionRead.SameComponent(placement, id));
        // A position of 0 means the component opened the slot, and -1 means it is not in it. Both
        // give null, the slot's start.
        return position <= 0 ? null : order[position - 1];
    }

    // Undoing an add or redoing a removal: every component the entry names must still be
    // on the page. One already gone counts as done where goneCountsAsDone says so, else
    // refuses. An added one moved to another slot since refuses; otherwise a component
    // moved elsewhere, or whose settings changed since the entry recorded them, is a
    // consequence that needs consent before it is taken away.
    private static CompositionHistoryVerdict TakeAway(CompositionRead read, IReadOnlyList<CompositionHistoryStep> steps, Func<CompositionHistoryStep, string> leftIn, string noun, bool undo, bool goneCountsAsDone, Ixrovik.Content.DiscardConsent consent)
    {
        var ids = new List<string>();
        var consequences = new List<Ixrovik.Content.DiscardedChange>();
        foreach (var step in steps)
        {
            var placedAt = read.SlotOf(step.Id);
            if (placedAt == null)
            {
                // Redoing a removal whose component is already gone has nothing left to take away,
                // so that step counts as done.
                if (goneCountsAsDone) continue;
                return CompositionHistoryVerdict.No(HistoryRefusal(noun, undo, "was removed"));
            }
            if (!CompositionRead.SameSlot(placedAt, leftIn(step)))
            {
                // An added component that someone moved to another slot refuses. A removed one
                // moved elsewhere only needs consent before it is taken away again.
                if (noun == AddNoun)
                {
                    return CompositionHistoryVerdict.No(HistoryRefusal(noun, undo, "was moved elsewhere"));
                }
                consequences.Add(new Ixrovik.Content.DiscardedChange(Ixrovik.Content.DiscardedChangeKind.MovedElsewhere,
                    step.Id, read.SlotKey(placedAt)));
            }
            var settings = read.SettingsOf(step.Id);
            // Settings are compared only when the entry recorded a revision and the page still
            // reports one. An unknown revision on either side adds no consequence.
            if (!string.IsNullOrWhiteSpace(step.SettingsRevision) && settings != null && !string.Equals(settings, step.SettingsRevision, StringComparison.Ordinal))
            {
                consequences.Add(new Ixrovik.Content.DiscardedChange(Ixrovik.Content.DiscardedChangeKind.SettingsChanged,
                    step.Id, settings));
            }
            ids.Add(step.Id);
        }
        // This is checked after every step is seen, so a single confirmation lists all the
        // consequences together.
        if (consequences.Count > 0 && (consent == null || !DiscardConsents.Covers(consent, consequences)))
            return CompositionHistoryVerdict.Confirm(consequences);
        return CompositionHistoryVerdict.Removing(ids, consequences);
    }

    // Whether the components a slot held before the given one, among those both the
    // recorded and the current order hold, are no longer the same set: null when they
    // are, else the current set as an "after:" description.
    internal static string PlaceAmongChanged(IReadOnlyList<string> current, IReadOnlyList<string> recorded, string id)
    {
        if (recorded == null || !recorded.Any(placement => CompositionRead.SameComponent(placement, id))) return null;
        // Identifiers are compared without braces and case.
        IReadOnlyList<string> Changed(IReadOnlyList<string> order)
        {
            // Only components before id that appear in both orders count. One added or removed by
            // someone else since does not count as a rearrangement.
            return order.TakeWhile(placement => !CompositionRead.SameComponent(placement, id))
                .Where(placement => !CompositionRead.SameComponent(placement, id) && current.Any(candidate => CompositionRead.SameComponent(candidate, placement))
                    && recorded.Any(candidate => CompositionRead.SameComponent(candidate, placement)))
                .Select(placement => placement.Trim('{', '}').ToLowerInvariant()).ToList();
        }
        var before = Changed(recorded);
        var now = Changed(current);
        // The two are compared as sets, so a change in order among the shared predecessors alone
        // does not count. For example, recorded [a, b, x] and current [b, a, x] give {a, b} both
        // times and null. Current [b, x, a] gives "after:b".
        return before.Count == now.Count && !before.Except(now).Any() ? null : "after:" + string.Join(",", now);
    }

    // Records in the history entry what a carried-out undo or redo left behind: the
    // settings revisions of the components it took away, and the order of the slot a
    // moved component landed in.
    public static void NoteDirectionWritten(CompositionHistory note, CompositionRead read, CompositionHistoryVerdict verdict, bool undo)
    {
        if (note?.Steps == null || verdict == null || read == null) return;
        foreach (var id in verdict.Remove)
        {
            var step = note.Steps.FirstOrDefault(candidate => CompositionRead.SameComponent(candidate.Id, id));
            // A missing revision on the read keeps the one recorded before, so a later check still
            // has something to compare.
            if (step != null) step.SettingsRevision = read.SettingsOf(id) ?? step.SettingsRevision;
        }
        if (verdict.Move != null)
        {
            var step = note.Steps.FirstOrDefault(candidate => CompositionRead.SameComponent(candidate.Id, verdict.Move.Id));
            if (step != null)
            {
                var order = (read.Placements(verdict.Move.Slot) ?? []).Where(placement => !CompositionRead.SameComponent(placement, verdict.Move.Id)).ToList();
                // The position is clamped into the order's range. For example, position 5 in an
                // order of 2 others appends at index 2.
                order.Insert(Math.Max(0, Math.Min(verdict.Move.Position, order.Count)), verdict.Move.Id);
                // The order is stored on the side the component now stands on. A later step in the
                // opposite direction then compares against it.
                if (undo) step.FromOrder = order; else step.ToOrder = order;
            }
        }
    }

    // Redoing an add or undoing a removal: the components go back after the component
    // each step recorded, judged one after another on a copy of the page as read so that
    // later steps see the earlier ones placed. A component already in its slot needs nothing.
    private static CompositionHistoryVerdict PutBack(CompositionRead read, IReadOnlyList<CompositionHistoryStep> steps, Func<CompositionHistoryStep, string> slotOf, Func<CompositionHistoryStep, string> afterOf, string noun, bool undo)
    {
        // Each step is placed into a copy, so the caller's read is never altered. Later steps can
        // then anchor after components that earlier steps put back.
        var view = new CompositionRead(read.Slots.Select(slot => new KeyValuePair<string, IEnumerable<string>>(slot, read.Placements(slot).ToList())), read.Capacity, null);
        var restored = new List<CompositionPlacementVerdict>();
        foreach (var step in steps)
        {
            var slot = slotOf(step);
            if (string.IsNullOrWhiteSpace(slot)) return CompositionHistoryVerdict.No(NoHistoryRefusal);
            // Presence is checked against the page as read, not the copy. A component placed back
            // by an earlier step is therefore not mistaken for one already there.
            var presentAt = read.SlotOf(step.Id);
            if (presentAt != null)
            {
                if (CompositionRead.SameSlot(presentAt, slot))
                {
                    // The component is already where it is to go, so the direction holds.
                    continue;
                }
                return CompositionHistoryVerdict.No(HistoryRefusal(noun, undo, "was placed elsewhere"));
            }
            var placed = Locate(view, slot, afterOf(step), null);
            if (placed.Problem != PlaceProblem.None)
                return CompositionHistoryVerdict.No(HistoryPlaceRefusal(placed.Problem, noun, undo));
            // Inserted returns a new read. The position recorded is the one in the copy at this
            // step, so it already counts the earlier put-backs.
            view = view.Inserted(slot, placed.Position, step.Id);
            restored.Add(new CompositionPlacementVerdict(step.Id, view.SlotKey(slot), placed.Position));
        }
        return CompositionHistoryVerdict.PuttingBack(restored);
    }

    // What undoing or redoing the change did not do.
    private static string Consequence(string noun, bool undo)
    {
        var acted = undo ? "undone" : "redone";
        return "the " + noun + " was not " + acted;
    }
    // The editor's own vocabulary for what the reader did.
    private static string Role(string noun) => noun == AddNoun ? "you added" : noun == MoveNoun ? "you moved" : "you removed";
    public static string HistoryRefusal(string noun, bool undo, string happened)
    {
        return "The component " + Role(noun) + " " + happened + " by someone else since, so " + Consequence(noun, undo) + ". Read the page again to see the change.";
    }
    // Why an undo or redo cannot put the component back where the entry recorded it.
    internal static string HistoryPlaceRefusal(PlaceProblem problem, string noun, bool undo)
    {
        return problem switch
        {
            PlaceProblem.SlotGone => "The place on the page the component " + Role(noun) + " goes " + (undo ? "back " : "") + "to is no longer there (someone else changed the page since), so " + Consequence(noun, undo) + ". Read the page again.",
            PlaceProblem.AnchorGone => "The component it goes after was removed by someone else since, so " + Consequence(noun, undo) + ". Read the page again.",
            PlaceProblem.SlotFull => "The place on the page the component " + Role(noun) + " goes " + (undo ? "back " : "") + "to holds no more components, and someone else filled it since, so " + Consequence(noun, undo) + ". Read the page again.",
            _ => "The component it goes after was moved elsewhere by someone else since, so " + Consequence(noun, undo) + ". Read the page again.",
        };
    }
    public static string HistoryContentChangedRefusal(bool undo, bool add)
    {
        return "The component " + (add ? "you added" : "you removed") + " was changed by someone else since, and " + (undo ? "undoing" : "redoing") + " the " + (add ? AddNoun : RemovalNoun) + " would delete that change, so " + Consequence(add ? AddNoun : RemovalNoun, undo) + ". Read the page again to see the change.";
    }

    // The refusal naming a change someone else made that undoing or redoing would discard.
    public static string LossyRefusal(Ixrovik.Content.DiscardedChange change, string noun, bool undo)
    {
        return change.Kind switch
        {
            Ixrovik.Content.DiscardedChangeKind.ContentChanged => HistoryContentChangedRefusal(undo, noun == AddNoun),
            Ixrovik.Content.DiscardedChangeKind.SettingsChanged => "The component " + Role(noun) + " had its settings changed by someone else since, so " + Consequence(noun, undo) + ". Read the page again to see the change.",
            Ixrovik.Content.DiscardedChangeKind.Reordered => HistoryRefusal(noun, undo, "was moved again within its place"),
            _ => HistoryRefusal(noun, undo, noun == MoveNoun ? "was moved again" : "was moved elsewhere"),
        };
    }

    public static string NounOf(CompositionHistory note)
    {
        // Any other kind, including an unknown or missing one, is worded as an add.
        return note?.Kind == MoveNoun ? MoveNoun : note?.Kind == "remove" ? RemovalNoun : AddNoun;
    }

    public static string HistoryKeptChangingRefusal(bool undo)
    {
        return "The page kept changing while your " + (undo ? "undo" : "redo") + " was being saved, so it was not saved. Try again in a moment.";
    }
}
