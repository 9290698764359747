/*
 * Carries one outbound message: its serialized bytes, type and subtype, an optional agent and
 * sequence number, a delivery policy, a coalesce key and an optional completion source. A coalesce
 * marker has no payload and only names a key under CoalesceLatest.
 */
using System;
using System.Threading.Tasks;

namespace Ixrovik.Operations
{
    public sealed class OutboundEnvelope
    {
        public byte[] PayloadBytes { get; set; }

        public string MessageType { get; set; }

        public string MessageSubtype { get; set; }

        public Guid? AgentId { get; set; }

        public int? Seq { get; set; }

        public string Detail { get; set; }

        public string Source { get; set; }

        public OutboundDeliveryPolicy DeliveryPolicy { get; set; }

        public string CoalesceKey { get; set; }

        public bool IsCoalesceMarker { get; set; }

        public TaskCompletionSource<bool> Completion { get; set; }

        /// <summary>A revocation message only applies to a session that is still revoked.</summary>
        public bool IsStillApplicableTo(EditSession session)
        {
            if (session == null)
            {
                return false;
            }

            // Only the type session:revoked, matched ignoring case, depends on session state;
            // every other type applies to any non-null session. Example: a revocation message for
            // a session whose IsRevoked is false no longer applies.
            return !string.Equals(MessageType, "session:revoked", StringComparison.OrdinalIgnoreCase) || session.IsRevoked;
        }

        public static OutboundEnvelope CreateCoalesceMarker(string coalesceKey)
        {
            return new OutboundEnvelope
            {
                IsCoalesceMarker = true,
                CoalesceKey = coalesceKey,
                DeliveryPolicy = OutboundDeliveryPolicy.CoalesceLatest
            };
        }
    }
}
