using System;
using System.Collections.Generic;
using Ixrovik.Content;

namespace Ixrovik.Operations;

/// <summary>The judgement of an undo or redo of a composition change against the page as read:
/// refused, waiting on the person's consent to discard others' changes, or the one direction to
/// write — components to remove, one component to move, or components to put back — with the
/// discards the person consented to carried along.</summary>
public sealed class CompositionHistoryVerdict
{
    private static readonly IReadOnlyList<string> NoIds = Array.Empty<string>();
    private static readonly IReadOnlyList<CompositionPlacementVerdict> NoPlacements = Array.Empty<CompositionPlacementVerdict>();
    private static readonly IReadOnlyList<DiscardedChange> NoDiscards = Array.Empty<DiscardedChange>();

    private CompositionHistoryVerdict(string refusal, bool needsConfirmation, IReadOnlyList<DiscardedChange> discards,
        IReadOnlyList<string> remove, CompositionPlacementVerdict move, IReadOnlyList<CompositionPlacementVerdict> putBack)
    {
        Refusal = refusal;
        NeedsConfirmation = needsConfirmation;
        Discards = discards ?? NoDiscards;
        Remove = remove ?? NoIds;
        Move = move;
        PutBack = putBack ?? NoPlacements;
    }

    public string Refusal { get; }
    public bool Refused => Refusal != null;

    /// <summary>The step would discard changes the person has not consented to discard.</summary>
    public bool NeedsConfirmation { get; }

    /// <summary>The changes the step discards.</summary>
    public IReadOnlyList<DiscardedChange> Discards { get; }

    /// <summary>The components to take away from the page.</summary>
    public IReadOnlyList<string> Remove { get; }

    /// <summary>The one component to move back, or null.</summary>
    public CompositionPlacementVerdict Move { get; }

    /// <summary>The components to put back, each at its place.</summary>
    public IReadOnlyList<CompositionPlacementVerdict> PutBack { get; }

    /// <summary>The page already stands as the step would leave it: nothing to write.</summary>
    public bool Nothing => !Refused && !NeedsConfirmation && Remove.Count == 0 && Move == null && PutBack.Count == 0;

    public static CompositionHistoryVerdict No(string refusal)
        => new CompositionHistoryVerdict(refusal, false, null, null, null, null);

    public static CompositionHistoryVerdict Confirm(IReadOnlyList<DiscardedChange> discards)
        => new CompositionHistoryVerdict(null, true, discards, null, null, null);

    public static CompositionHistoryVerdict Moving(CompositionPlacementVerdict move, IReadOnlyList<DiscardedChange> discards)
        => new CompositionHistoryVerdict(null, false, discards, null, move, null);

    public static CompositionHistoryVerdict Removing(IReadOnlyList<string> ids, IReadOnlyList<DiscardedChange> discards)
        => new CompositionHistoryVerdict(null, false, discards, ids, null, null);

    public static CompositionHistoryVerdict PuttingBack(IReadOnlyList<CompositionPlacementVerdict> placements)
        => new CompositionHistoryVerdict(null, false, null, null, null, placements);
}
