/*
 * Two JSON data shapes for the agent terminal. The first records which browser and terminal
 * instance claimed a session, and when. The second carries the content item, language, version,
 * site, device and workspace that a page capture targets. JsonProperty maps each property to a
 * camelCase key.
 */
using System;
using Newtonsoft.Json;

namespace Ixrovik.Ai
{
    [PreserveNames]
    public class AgentBrowserClaimInfo
    {
        [JsonProperty("sessionId")]
        public string SessionId { get; set; }

        [JsonProperty("browserId")]
        public string BrowserId { get; set; }

        [JsonProperty("terminalInstanceId")]
        public string TerminalInstanceId { get; set; }

        /// <summary>
        /// Nullable, so a claim without a time carries null rather than a default DateTime.
        /// </summary>
        [JsonProperty("claimedAt")]
        public DateTime? ClaimedAt { get; set; }
    }

    [PreserveNames]
    public class CapturePageTargetContext
    {
        [JsonProperty("itemId")]
        public string ItemId { get; set; }

        [JsonProperty("itemName")]
        public string ItemName { get; set; }

        [JsonProperty("itemPath")]
        public string ItemPath { get; set; }

        [JsonProperty("language")]
        public string Language { get; set; }

        /// <summary>
        /// Nullable: null means no item version was supplied.
        /// </summary>
        [JsonProperty("version")]
        public int? Version { get; set; }

        [JsonProperty("site")]
        public string Site { get; set; }

        [JsonProperty("device")]
        public string Device { get; set; }

        [JsonProperty("activeWorkspace")]
        public string ActiveWorkspace { get; set; }
    }
}
