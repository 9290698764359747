using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;

namespace Ixrovik.Operations
{
    /// <summary>
    /// The author-facing witness of what a placement verb did to the composition, carried
    /// by the operation so undo/redo can reverse the change instead of guessing from the
    /// operation's geometry, which is filed under one placeholder and describes nothing.
    /// </summary>
    public sealed class CompositionHistory
    {
        public const string AddKind = "add";
        public const string MoveKind = "move";
        public const string RemoveKind = "remove";

        /// <summary>
        /// The reason a summary records when every change in a remove request refused at
        /// write time, so the Saved strip names what happened instead of reporting a change
        /// that never existed.
        /// </summary>
        public const string NothingRemovedReason =
            "Nothing to undo: everything you removed had already been removed by someone else, so this change wrote nothing.";

        /// <summary>
        /// The reason a summary records when undo's guard fired: the action was already as
        /// it would have left the page, so undoing would have snapped back something
        /// someone else changed afterwards.
        /// </summary>
        public const string NothingUndoneReason =
            "Nothing to redo: when this change was undone, the page was already as the undo would have left it, so nothing was written.";

        /// <summary>
        /// The reason a redo records when everything it removes had already been removed
        /// by someone else, so nothing was written.
        /// </summary>
        public const string NothingRedoneReason =
            "Nothing to undo: when this change was redone, everything it removes had already been removed by someone else, so nothing was written.";

        public string Kind { get; set; }

        /// <summary>
        /// Why the history recorded no change: one of the refused-mutation reasons the
        /// write path returns, filled in at execute time for actions whose outcome is
        /// decided by content that may have moved since the page was read.
        /// </summary>
        public string NothingWritten { get; set; }

        /// <summary>
        /// True when the history records no change: undo/redo wrote nothing - the change
        /// was refused at write time or refused by undo's guard - so a summary must name
        /// that instead of asserting an add or move that never happened.
        /// </summary>
        public static bool WroteNothing(CompositionHistory note)
        {
            // Blank or whitespace counts as wrote-something; only a non-blank reason marks an
            // empty change.
            return !string.IsNullOrWhiteSpace(note?.NothingWritten);
        }
        /// <summary>
        /// Each step records a component's slot, its neighbour before and after, and its revisions,
        /// which is what a reversal rebuilds from.
        /// </summary>
        public List<CompositionHistoryStep> Steps { get; set; }
    }

    public sealed class CompositionHistoryStep
    {
        public string Id { get; set; }
        public string FromSlot { get; set; }
        public string FromAfter { get; set; }
        public string ToSlot { get; set; }
        public string ToAfter { get; set; }
        public string ContentRevision { get; set; }
        public string SettingsRevision { get; set; }
        public List<string> FromOrder { get; set; }
        public List<string> ToOrder { get; set; }
    }

    /// <summary>
    /// The acting author's write context for undo/redo component reversal, which has no
    /// current read in hand (docs/content-run-protocol.md): the Redo button passes the
    /// REDOER's discard consent, and the redoer is presumed to be who they reverted.
    /// Every other call resolves AMBIENT-ONLY - a third party's content the acting
    /// author never chose to discard refuses, whose reads never supply consent, and
    /// whose reads resolve no ambient context at all (an ambient-borrowing fallback
    /// would have laundered an agent's unobserved edit away). The previous context is
    /// saved and restored, so the redoer's NoChanges run ends unchanged.
    /// </summary>
    public static class CompositionUndoConfirmation
    {
        /// <summary>
        /// The consent ambient for the submitting call, or null for a write that carries
        /// none. An agent's replay NEVER hands its consent along: the agent profile's
        /// undo/redo content pipeline holds inside the agent's OWN run ambient, so every
        /// fence is the agent's own recorded observation and every refusal the plain
        /// payload - and a third party's change an agent's requested redo discards comes
        /// back as a discard CONFIRMATION request for the human, exchangeable only
        /// through the intercepted revert action atop the interactive chrome, never
        /// through any agent replay.
        /// </summary>
        public static DiscardConsent Current => IsAgentCall ? null : ConsentSlot.Value;

        /// <summary>
        /// True on a call whose mutation is made by an agent - inside an agent's OWN
        /// improvement run OR under the Write Content endpoint's scope: either way the
        /// mutation is recorded attributed to the agent (chrome-scripts.md, Agent
        /// Provenance), never leniently under the browsing human's identity.
        /// </summary>
        public static bool IsAgentCall =>
            Ixrovik.Agents.Execution.AgentRevisionLedger.Current != null
            || Ixrovik.Agents.Execution.AgentRevisionLedger.CurrentCall != null;

        /// <summary>
        /// The request answer of a direction the standing rule must not discard: an
        /// agent call answers the precondition refusal (an unconsented discard of human
        /// work - the true exception, uncatchable), an interactive call the
        /// confirmation request so the person decides. Every gate throws through this.
        /// </summary>
        public static System.Exception Answer(
            System.Collections.Generic.IReadOnlyList<DiscardedChange> changes, CompositionHistory note, bool undo)
        {
            if (changes == null || changes.Count == 0)
                throw new System.ArgumentException("A lossy answer names its changes.", nameof(changes));

            var noun = ConcurrentCompositionEdit.NounOf(note);

            // Agent and human get different answers to the same changes: the agent gets a conflict
            // it can retry on, the human a question to confirm.
            if (IsAgentCall)
            {
                // A content change is named first and refuses as a stale content
                // revision - the code an agent re-reads and retries on; any other
                // change refuses as a disallowed component mutation.
                var moved = changes.FirstOrDefault(change => change.Kind == DiscardedChangeKind.ContentChanged) ?? changes[0];
                return new ContentRevisionConflictException(
                    null,
                    moved.Kind == DiscardedChangeKind.ContentChanged
                        ? ContentRevisionConflictKind.ContentChanged
                        : ContentRevisionConflictKind.Structural,
                    ConcurrentCompositionEdit.LossyRefusal(moved, noun, undo));
            }

            // The question is built with no names, so it always says "Someone else" and "their".
            return new UndoConfirmationRequiredException(undo, noun, changes,
                UndoConfirmationWords.Question(changes, noun, undo, System.Array.Empty<string>()));
        }

        /// <summary>
        /// Sets the consent for ONE direction's replay (the redo action's body), restored
        /// afterwards so a later NoChanges run - an agent's read - never sees it.
        /// </summary>
        public static System.IDisposable Consent(DiscardConsent consent)
        {
            // The earlier value is captured so that nested Consent scopes unwind in order when
            // disposed in reverse.
            var previous = ConsentSlot.Value;
            ConsentSlot.Value = consent;
            return new Restore(previous);
        }

        /// <summary>
        /// AsyncLocal carries the consent across awaits within the one logical call, and keeps
        /// concurrent requests apart.
        /// </summary>
        private static readonly System.Threading.AsyncLocal<DiscardConsent> ConsentSlot =
            new System.Threading.AsyncLocal<DiscardConsent>();

        private sealed class Restore : System.IDisposable
        {
            private readonly DiscardConsent _previous;
            private bool _disposed;

            public Restore(DiscardConsent previous)
            {
                _previous = previous;
            }

            public void Dispose()
            {
                // Disposing twice must not restore again, which could overwrite a consent set
                // after the first dispose.
                if (_disposed)
                    return;

                _disposed = true;
                ConsentSlot.Value = _previous;
            }
        }
    }
}
