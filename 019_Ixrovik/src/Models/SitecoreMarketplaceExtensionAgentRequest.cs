/*
 * Carries a marketplace extension user's identity, locale, execution context, capabilities, model
 * and timezone for an agent request, plus optional flags, counters and an initial message.
 */
using System;

namespace Ixrovik.Models
{
    public class SitecoreMarketplaceExtensionAgentRequest
    {
        public string UserName { get; set; }
        public string UserEmail { get; set; }
        public string UserPhone { get; set; }
        public string Lang { get; set; }
        public string CustomerName { get; set; }
        public string PartnerName { get; set; }
        public string ExecutionContext { get; set; }
        public string[] Capabilities { get; set; }
        public string ModelName { get; set; }
        public string Timezone { get; set; }
        public string[] Flags { get; set; }
        public string[] Counters { get; set; }
        public string InitialMessage { get; set; }

        /// <summary>
        /// These delegates let the caller be notified of new-message, status and error events. Each
        /// one is null unless it is assigned.
        /// </summary>
        public Action OnCreatingNewMessage { get; set; }
        public Action OnFinishingNewMessage { get; set; }
        public Action<StatusUpdateData> OnStatusUpdate { get; set; }
        public Action<string> OnError { get; set; }
    }
}
