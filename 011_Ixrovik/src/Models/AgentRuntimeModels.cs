using Newtonsoft.Json;
using Ixrovik.Ai;
using Ixrovik.Operations;
using Ixrovik.Security;
using Ixrovik.Settings;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Models
{
    /// <summary>
    /// Context for a component created by an agent.
    /// </summary>
    [PreserveNames]
    public class ComponentContext
    {
        /// <summary>
        /// Identifies the component on its page item. CreatedByAgent separates agent-added
        /// components from ones the editor already had.
        /// </summary>
        public string ComponentId { get; set; }
        public ItemDescriptor PageItem { get; set; }
        public bool CreatedByAgent { get; set; }
        /// <summary>
        /// Display name of the component (e.g., "Safe Encode Content").
        /// </summary>
        public string ComponentName { get; set; }

        /// <summary>
        /// Rendering (layout) GUID of the component.
        /// </summary>
        public string ComponentType { get; set; }

        /// <summary>
        /// Rendering item ID of the component.
        /// </summary>
        public string RenderingItemId { get; set; }
    }

    /// <summary>
    /// Context for a field editor interaction.
    /// </summary>
    [PreserveNames]
    public class AgentFieldContext
    {
        public string FieldId { get; set; }
        public string FieldName { get; set; }
        public string FieldType { get; set; }
        public ItemDescriptor Item { get; set; }
    }

    /// <summary>
    /// Context for a comment thread.
    /// </summary>
    [PreserveNames]
    public class CommentContext
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public string FieldName { get; set; }
        public string ItemName { get; set; }
        public string Author { get; set; }

        /// <summary>
        /// The highlighted text selection associated with this comment.
        /// </summary>
        public string SelectedText { get; set; }

        /// <summary>
        /// Start offset of the text selection in the field.
        /// </summary>
        public int? RangeStart { get; set; }

        /// <summary>
        /// End offset of the text selection in the field.
        /// </summary>
        public int? RangeEnd { get; set; }

        /// <summary>
        /// The comment thread entries.
        /// </summary>
        public List<CommentThreadEntryContext> Thread { get; set; }
    }

    /// <summary>
    /// A single entry in a comment thread.
    /// </summary>
    [PreserveNames]
    public class CommentThreadEntryContext
    {
        public string Id { get; set; }
        public string Author { get; set; }
        public string AuthorDisplayName { get; set; }
        /// <summary>
        /// Created is a string, not a DateTime, so its format is whatever the sender supplied.
        /// </summary>
        public string Created { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// ParentCommentId links a reply to the entry it answers inside the same Thread list.
        /// </summary>
        public string ParentCommentId { get; set; }
    }

    /// <summary>
    /// Information about a child agent spawned by a parent.
    /// </summary>
    [PreserveNames]
    public class ChildAgentInfo
    {
        public Guid AgentId { get; set; }
        public string Name { get; set; }
        public string ProfileName { get; set; }
        /// <summary>
        /// Status is free text and is not tied to AgentExecutionStatus.
        /// </summary>
        public string Status { get; set; }
        public DateTime SpawnedAt { get; set; }
        public string Task { get; set; }
    }

    /// <summary>
    /// Agent-aware version of ItemDescriptor that includes agent-specific metadata.
    /// </summary>
    [PreserveNames]
    public class AgentItemDescriptor : ItemDescriptor
    {
        /// <summary>
        /// Lets serializers create the object first and fill its properties afterwards.
        /// CreatedByAgent starts as false.
        /// </summary>
        public AgentItemDescriptor() { }

        public AgentItemDescriptor(ItemDescriptor source)
        {
            // A null source is ignored, so this gives an empty descriptor rather than an
            // exception.
            CopyFrom(source);
        }

        public AgentItemDescriptor(Content.ContentItemDescriptor item)
        {
            // Converts through ItemDescriptor.From so both wrapping constructors share one copy
            // path.
            var descriptor = ItemDescriptors.From(item);
            CopyFrom(descriptor);
        }

        /// <summary>
        /// Copies only these six descriptor fields. CreatedByAgent is not copied and stays false,
        /// so callers must set it after wrapping.
        /// </summary>
        private void CopyFrom(ItemDescriptor source)
        {
            if (source == null)
            {
                return;
            }

            Id = source.Id;
            Name = source.Name;
            Path = source.Path;
            Version = source.Version;
            Language = source.Language;
            Database = source.Database;
        }

        /// <summary>
        /// The base constructor sets id, language and version. Name, path and database stay unset.
        /// </summary>
        public AgentItemDescriptor(Guid id, string language, int versionNumber)
            : base(id, language, versionNumber)
        {
        }

        /// <summary>
        /// Whether this item was created by an agent (vs. user).
        /// </summary>
        public bool CreatedByAgent { get; set; }
    }

    /// <summary>
    /// Statistics about agent chat usage.
    /// </summary>
    [PreserveNames]
    public class AgentChatStatistics
    {
        public int TotalChats { get; set; }
        public int ActiveChats { get; set; }
        public int CompletedChats { get; set; }
        public int TotalMessages { get; set; }
        /// <summary>
        /// TotalTokensUsed is a separate counter and sits beside the input, output and cached
        /// totals.
        /// </summary>
        public int TotalTokensUsed { get; set; }
        public int TotalInputTokens { get; set; }
        public int TotalOutputTokens { get; set; }
        public int TotalCachedInputTokens { get; set; }
        public DateTime? FirstChatDate { get; set; }
        public DateTime? LastChatDate { get; set; }
        /// <summary>
        /// The averages are doubles, so fractional values are kept. For example, 30 messages over 4
        /// chats is 7.5.
        /// </summary>
        public double AverageMessagesPerChat { get; set; }
        public double AverageTokensPerChat { get; set; }
    }

    /// <summary>
    /// Approval state of a tool call held in memory.
    /// </summary>
    public class InMemoryApproval
    {
        /// <summary>
        /// This class has no PreserveNames attribute. IsApproved false alone does not mean
        /// rejected, because rejection is recorded only through the Rejected fields.
        /// </summary>
        public string ToolCallId { get; set; }
        public bool IsApproved { get; set; }
        public string ApprovedBy { get; set; }
        public DateTime? ApprovedAt { get; set; }
        public string RejectedBy { get; set; }
        public string RejectedReason { get; set; }
        public DateTime? RejectedAt { get; set; }
    }

}
