using System;
using System.Collections.Generic;

namespace Ixrovik.Models
{
    /// <summary>
    /// Request sent to the AI to ask a question.
    /// </summary>
    public class ChatRequest {
        public Guid ChatId { get; set; }
        public string NewMessage { get; set; }
        public List<MessageAttachment> NewMessageAttachments { get; set; }
        public ItemDescriptor[] DraggedItems { get; set; }
        public bool IsMarketplaceUser { get; set; }
        public bool IsInternalUser { get; set; }
    }

    /// <summary>
    /// Request to create an avatar candidate from uploaded or generated media.
    /// </summary>
    public class AgentAvatarCandidateRequest
    {
        public Guid AgentId { get; set; }
        public Guid? MediaItemId { get; set; }
    }

    /// <summary>
    /// Request to update an agent's name.
    /// </summary>
    public class UpdateAgentNameRequest
    {
        public Guid AgentId { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Request to regenerate the current agent avatar using the same prompt and a new variable seed.
    /// </summary>
    public class RegenerateAgentAvatarRequest
    {
        public Guid AgentId { get; set; }
        public Guid? SourceMediaItemId { get; set; }
    }

    /// <summary>
    /// Request to remove the current agent avatar.
    /// </summary>
    public class RemoveAgentAvatarRequest
    {
        public Guid AgentId { get; set; }
    }

    /// <summary>
    /// Request to delete an avatar candidate after discard.
    /// </summary>
    public class DeleteAvatarCandidateRequest
    {
        public Guid AgentId { get; set; }
        public Guid MediaItemId { get; set; }
    }

    /// <summary>
    /// Request to apply an avatar preset.
    /// </summary>
    public class ApplyAvatarPresetRequest
    {
        public Guid AgentId { get; set; }
        public Guid PresetId { get; set; }
    }

    /// <summary>
    /// Request to update agent avatar image.
    /// </summary>
    public class UpdateAgentAvatarImageRequest
    {
        public Guid AgentId { get; set; }
        public Guid? MediaItemId { get; set; }
    }

    /// <summary>
    /// Request to update agent avatar icon.
    /// </summary>
    public class UpdateAgentAvatarIconRequest
    {
        public Guid AgentId { get; set; }
        public string Icon { get; set; }
    }

    /// <summary>
    /// Request to update agent avatar background color.
    /// </summary>
    public class UpdateAgentAvatarColorRequest
    {
        public Guid AgentId { get; set; }
        public string Color { get; set; }
    }

    /// <summary>
    /// Request to create a new avatar preset.
    /// </summary>
    public class CreateAvatarPresetRequest
    {
        public AvatarPresetType Type { get; set; }
        public string Value { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Request to add a member to an agent's access list.
    /// </summary>
    public class AddAgentMemberRequest
    {
        public Guid AgentId { get; set; }
        public string MemberType { get; set; }           // Role, User, Project
        public string MemberIdentifier { get; set; }     // principalIdentifier
        public string AccessLevel { get; set; }          // FullAccess, AskReapprove, RunOnly
    }

    /// <summary>
    /// Request to update an agent's access mode.
    /// </summary>
    public class UpdateAgentVisibilityRequest
    {
        public Guid AgentId { get; set; }
        public string VisibilityMode { get; set; }       // Private, SanitizedResolved, FullResolved, Custom
    }

    /// <summary>
    /// Request to remove a member from an agent's access list.
    /// </summary>
    public class RemoveAgentMemberRequest
    {
        public Guid MemberId { get; set; }
    }
}
