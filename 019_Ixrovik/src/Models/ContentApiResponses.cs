/*
 * Payload shapes for content API responses and change notifications: a media URL, an item-change
 * event with its details, agent prompt-queue, start, info and processed notices, and workspace or
 * sidebar commands. No property carries a naming attribute, so the JSON keys follow whatever
 * serializer settings are in use.
 */
namespace Ixrovik.Models
{
    using System;
    using Ixrovik.Operations;
    using Newtonsoft.Json;
    using System.Text.Json.Serialization;

    [PreserveNames]
    public class MediaUrlResponse
    {
        public string Url { get; set; }
        public Guid ItemId { get; set; }
        public string Alt { get; set; }
        public string Caption { get; set; }
    }

    /// <summary>
    /// ParentId appears both here and on Changes; both are nullable, so either can be absent on its
    /// own.
    /// </summary>
    [PreserveNames]
    public class ItemChangedPayload
    {
        public ItemDescriptor Item { get; set; }
        public string Action { get; set; }
        public ItemChangedDetails Changes { get; set; }
        public Guid? ParentId { get; set; }
    }

    [PreserveNames]
    public class ItemChangedDetails
    {
        /// <summary>
        /// The nullable bools let a change report leave a flag unstated rather than false, and
        /// Properties is typed object so it can hold any JSON shape.
        /// </summary>
        public string[] Fields { get; set; }
        public bool? Children { get; set; }
        public object Properties { get; set; }
        public bool? Versions { get; set; }
        public Guid? ParentId { get; set; }
    }

    [PreserveNames]
    public class AgentPromptQueuedPayload
    {
        public string AgentId { get; set; }
        public AgentPromptQueueEntry QueueEntry { get; set; }
    }

    /// <summary>
    /// Dates are carried as strings with no parsing here, and Priority and Status are plain ints
    /// that read 0 when unset.
    /// </summary>
    [PreserveNames]
    public class AgentPromptQueueEntry
    {
        public string Id { get; set; }
        public string TargetAgentId { get; set; }
        public string SourceAgentId { get; set; }
        public string UserId { get; set; }
        public string Prompt { get; set; }
        public string Data { get; set; }
        public int Priority { get; set; }
        public int Status { get; set; }
        public string CreatedDate { get; set; }
        public string ScheduledFor { get; set; }
        public string ProcessedDate { get; set; }
    }

    [PreserveNames]
    public class AgentStartedPayload
    {
        /// <summary>
        /// AgentId is a Guid here but a string on the queued and processed payloads, so code moving
        /// ids between them must convert.
        /// </summary>
        public Guid AgentId { get; set; }
        public string AgentName { get; set; }
        public bool? AutoSelect { get; set; }
    }

    [PreserveNames]
    public class AgentInfoUpdatedPayload
    {
        public Guid AgentId { get; set; }
        public string AgentName { get; set; }
        public string AgentDescription { get; set; }
    }

    [PreserveNames]
    public class AgentPromptProcessedPayload
    {
        public string AgentId { get; set; }
        public string PromptId { get; set; }
    }

    [PreserveNames]
    public class SwitchWorkspacePayload
    {
        public string WorkspaceId { get; set; }
    }

    [PreserveNames]
    public class OpenSidebarPayload
    {
        public string SidebarId { get; set; }
    }
}
