using System;

namespace Ixrovik.Content.Contracts
{
    /// <summary>
    /// What undoing a created graph came to: acknowledged with the receipt of the graph it deleted, refused before
    /// anything changed, or partial or uncertain. A refusal and an uncertain outcome say why.
    /// </summary>
    public sealed class ContentCreatedGraphUndoOutcome
    {
        private ContentCreatedGraphUndoOutcome(ContentCreatedGraphOutcomeKind kind, ContentCreatedGraphReceipt? deletedReceipt, string? reason)
        {
            Kind = kind; DeletedReceipt = deletedReceipt; Reason = reason;
        }

        public static ContentCreatedGraphUndoOutcome Acknowledged(ContentCreatedGraphReceipt deletedReceipt)
            => new(ContentCreatedGraphOutcomeKind.Acknowledged, deletedReceipt ?? throw new ArgumentNullException(nameof(deletedReceipt)), null);

        public static ContentCreatedGraphUndoOutcome RefusedBeforeMutation(string reason)
            => new(ContentCreatedGraphOutcomeKind.RefusedBeforeMutation, null, Required(reason));

        public static ContentCreatedGraphUndoOutcome PartialOrUncertain(string reason)
            => new(ContentCreatedGraphOutcomeKind.PartialOrUncertain, null, Required(reason));

        public ContentCreatedGraphOutcomeKind Kind { get; }

        /// <summary>The deleted graph; set only when acknowledged.</summary>
        public ContentCreatedGraphReceipt? DeletedReceipt { get; }
        public string? Reason { get; }

        private static string Required(string reason)
            => string.IsNullOrWhiteSpace(reason) ? throw new ArgumentException("The outcome says why.", nameof(reason)) : reason;
    }
}
