/*
 * Carries one outbound message as prebuilt bytes, with descriptive metadata, a delivery policy, an
 * optional coalesce key and a completion source for awaiting the send.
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

        /// <summary>
        /// A marker carries only the key, with no payload or completion, and its policy is set to
        /// CoalesceLatest.
        /// </summary>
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
