using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Ixrovik.Models {
    /// <summary>
    /// Chat message in a conversation with an AI model.
    /// </summary>
    public class ChatMessage {
        /// <summary>
        /// True if sent from AI model to user, false if sent from user to AI model.
        /// </summary>
        public bool IsAnswerFromModel { get; set; }
        /// <summary>
        /// Message text that gets sent to the AI.
        /// </summary>
        public string Text { get; set; }
        
        /// <summary>
        /// Client name of the message (e.g., "user", "assistant", "system").
        /// </summary>
        public string Client { get; set; }

        public List<Operation> CommandsMade { get; set; }

        /// <summary>
        /// Names of fine-tuned skills explicitly requested for this message when using a single-message send flow.
        /// </summary>
        public List<string> RequestedSkillNames { get; set; }

        /// <summary>
        /// Content blocks identifying what was passed to the AI in the API call.
        /// Includes system context, documents, fine-tuned skill metadata, and messages.
        /// </summary>
        public List<ContentBlock> ContentBlocks { get; set; }

        /// <summary>
        /// File attachments sent along with this message.
        /// </summary>
        public List<MessageAttachment> Attachments { get; set; }

        /// <summary>
        /// True when this chat message originates from an allowlisted marketplace platform user.
        /// When set, marketplace-specific instructions will be injected into the AI contextual mediation.
        /// </summary>
        public bool IsMarketplaceUser { get; set; }

        /// <summary>
        /// Tools that were sent to the AI provider in the same turn as this assistant answer.
        /// Used to recreate secondary-call history in a stable environment-native shape.
        /// </summary>
        public List<ToolDefinition> ExecutionTools { get; set; }

        /// <summary>
        /// Image attachments embedded in provider request format.
        /// </summary>
        [JsonIgnore]
        public List<MessageAttachment> ContentAttachments
        {
            get
            {
                return GetAttachments(MessageAttachmentPurpose.Content, MessageAttachmentPurpose.Preview);
            }
        }

        /// <summary>
        /// Image attachments rendered in the Ixrovik UI.
        /// </summary>
        [JsonIgnore]
        public List<MessageAttachment> InterfaceImageAttachments
        {
            get
            {
                return GetAttachments(MessageAttachmentPurpose.Interface, MessageAttachmentPurpose.Content, MessageAttachmentPurpose.Preview);
            }
        }

        /// <summary>
        /// File attachments rendered in the Ixrovik UI.
        /// </summary>
        [JsonIgnore]
        public List<MessageAttachment> InterfaceFileAttachments
        {
            get
            {
                List<MessageAttachment> attachments = GetAttachments();
                return attachments
                    .Where(attachment => !IsImageAttachment(attachment))
                    .ToList();
            }
        }

        private List<MessageAttachment> GetAttachments(params MessageAttachmentPurpose[] requiredPurposes)
        {
            HashSet<MessageAttachmentPurpose> requiredPurposeSet = new HashSet<MessageAttachmentPurpose>(requiredPurposes ?? Array.Empty<MessageAttachmentPurpose>());
            return (Attachments ?? new List<MessageAttachment>())
                .Where(attachment => attachment.HasPurpose(requiredPurposeSet.ToArray()))
                .ToList();
        }

        private bool IsImageAttachment(MessageAttachment attachment)
        {
            if (attachment == null)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(attachment.ContentType) && attachment.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string extension = System.IO.Path.GetExtension(attachment.Name ?? string.Empty);
            return extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".gif", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".webp", StringComparison.OrdinalIgnoreCase);
        }
    }
    
    /// <summary>
    /// Attachment appended to a message when sent to the AI provider.
    /// </summary>
    public class MessageAttachment {
        /// <summary>
        /// Marks preview/UI-only image attachments so they are not passed back into the model context.
        /// </summary>
        public bool HiddenFromModel { get; set; }

        /// <summary>
        /// Explicit purposes for this attachment. Empty means backwards-compatible default handling.
        /// </summary>
        public List<MessageAttachmentPurpose> Purposes { get; set; }

        public MessageAttachment() : this(null) {
        }

        public MessageAttachment(params MessageAttachmentPurpose[] purposes) {
            Purposes = purposes != null ? new List<MessageAttachmentPurpose>(purposes) : new List<MessageAttachmentPurpose>();
        }

        public bool HasPurpose(params MessageAttachmentPurpose[] requiredPurposes) {
            if (requiredPurposes == null || requiredPurposes.Length == 0) {
                return true;
            }

            List<MessageAttachmentPurpose> effectivePurposes = Purposes != null && Purposes.Count > 0
                ? Purposes
                : new List<MessageAttachmentPurpose> { MessageAttachmentPurpose.Content };

            foreach (MessageAttachmentPurpose requiredPurpose in requiredPurposes) {
                if (effectivePurposes.Contains(requiredPurpose)) {
                    return true;
                }
            }

            return false;
        }
    }

    public static class ChatMessageExtensions
    {
        public static List<ToolCall> GetAllCommands(this IEnumerable<ChatMessage> messages)
        {
            return [.. messages.Where(m => m.CommandsMade != null).SelectMany(m => m.CommandsMade).OfType<ToolCall>()];
        }
    }
}
