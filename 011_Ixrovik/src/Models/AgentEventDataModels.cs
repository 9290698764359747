/*
 * Plain data carriers for agent events, UI commands, tool results and streaming status, exchanged
 * as JSON through Newtonsoft.Json; they hold no logic. Classes without JsonProperty attributes
 * (the payloads, MessageResult, ErrorResult and the three stream or status classes at the end)
 * take their wire names from whatever serializer settings are in use, and Newtonsoft matches names
 * case-insensitively on read by default. The result classes pin every camelCase name with
 * JsonProperty, so their JSON shape stays the same whatever those settings are. Guidance data
 * nests: a sequence holds steps and each step holds actions. Non-nullable Guid, int and bool
 * properties fall back to Guid.Empty, 0 and false when a key is missing, so only the nullable ones
 * can show that a value was absent.
 */
using Newtonsoft.Json;

namespace Ixrovik.Models;

/// <summary>
/// AgentId is a Guid here, so a JSON value that is not a valid GUID makes deserialization fail, and
/// a missing key leaves Guid.Empty.
/// </summary>
[PreserveNames]
public class AgentStartedPayload
{
    public Guid AgentId { get; set; }

    public string? AgentName { get; set; }

    /// <summary>
    /// Nullable so that a missing flag (null) stays distinct from an explicit false.
    /// </summary>
    public bool? AutoSelect { get; set; }
}

[PreserveNames]
public class AgentInfoUpdatedPayload
{
    public Guid AgentId { get; set; }

    public string? AgentName { get; set; }

    public string? AgentDescription { get; set; }
}

[PreserveNames]
public class SwitchWorkspacePayload
{
    public string? WorkspaceId { get; set; }
}

[PreserveNames]
public class OpenSidebarPayload
{
    public string? SidebarId { get; set; }
}

/// <summary>
/// Unlike AgentStartedPayload, AgentId is a plain string here, so any text is accepted and none of
/// it is checked as a GUID.
/// </summary>
[PreserveNames]
public class AgentSuggestionPayload
{
    public string? AgentId { get; set; }

    public string? Kind { get; set; }

    public string? Reason { get; set; }

    public string? TargetProfileId { get; set; }

    public string? TargetProfileName { get; set; }

    public string? InitialPrompt { get; set; }
}

/// <summary>
/// Type and Element are free strings; nothing in this class restricts them to a fixed set of
/// values.
/// </summary>
[PreserveNames]
public class GuidanceActionPayload
{
    public string? Type { get; set; }

    public string? Element { get; set; }
}

[PreserveNames]
public class GuidanceStepPayload
{
    public string? AgentId { get; set; }

    public string? Title { get; set; }

    public string? Description { get; set; }

    public string? FocusElement { get; set; }

    /// <summary>
    /// May be null or empty, so readers have to handle both cases before iterating.
    /// </summary>
    public List<GuidanceActionPayload>? Actions { get; set; }

    public string? BubblePosition { get; set; }
}

[PreserveNames]
public class GuidanceSequencePayload
{
    public string? AgentId { get; set; }

    public List<GuidanceStepPayload>? Steps { get; set; }

    /// <summary>
    /// Non-nullable, so a sequence whose JSON omits this key reads as not final.
    /// </summary>
    public bool IsFinalSequence { get; set; }
}

[PreserveNames]
public class GraphqlSuggestionPayload
{
    public Guid ItemId { get; set; }

    public string? Store { get; set; }

    public string? Query { get; set; }

    public string? Note { get; set; }
}

/// <summary>
/// Has no JsonProperty, so the written name follows serializer settings; with Newtonsoft defaults
/// it is written as "Message".
/// </summary>
[PreserveNames]
public class MessageResult
{
    public string? Message { get; set; }
}

[PreserveNames]
public class ErrorResult
{
    public string? Error { get; set; }
}

[PreserveNames]
public class LoadItemResult
{
    /// <summary>
    /// An int, so a response without this key deserializes to 0 rather than null.
    /// </summary>
    [JsonProperty("coordinateVersion")]
    public int CoordinateVersion { get; set; }

    [JsonProperty("command")]
    public string? Command { get; set; }

    /// <summary>
    /// ItemId is a string in this result, while the other result classes carry their item ids as
    /// Guid.
    /// </summary>
    [JsonProperty("itemId")]
    public string? ItemId { get; set; }

    [JsonProperty("itemName")]
    public string? ItemName { get; set; }

    [JsonProperty("itemPath")]
    public string? ItemPath { get; set; }

    [JsonProperty("store")]
    public string? Store { get; set; }

    [JsonProperty("itemLanguage")]
    public string? ItemLanguage { get; set; }

    [JsonProperty("itemVersion")]
    public int ItemVersion { get; set; }
}

[PreserveNames]
public class CreateItemResult
{
    [JsonProperty("coordinateVersion")]
    public int CoordinateVersion { get; set; }

    [JsonProperty("language")]
    public string? Language { get; set; }

    [JsonProperty("version")]
    public int Version { get; set; }

    [JsonProperty("store")]
    public string? Store { get; set; }

    /// <summary>
    /// Null when no values were supplied; both keys and values are strings.
    /// </summary>
    [JsonProperty("appliedValues")]
    public Dictionary<string, string>? AppliedValues { get; set; }

    /// <summary>
    /// NullValueHandling.Ignore drops the "descendants" key from the output when this is null
    /// instead of writing null. The elements are typed as object, so JSON objects read back by
    /// Newtonsoft arrive as JObject instances.
    /// </summary>
    [JsonProperty("descendants", NullValueHandling = NullValueHandling.Ignore)]
    public List<object>? Descendants { get; set; }

    /// <summary>
    /// Always written, even when Descendants is left out, and false unless set.
    /// </summary>
    [JsonProperty("descendantsTruncated")]
    public bool DescendantsTruncated { get; set; }

    [JsonProperty("id")]
    public Guid Id { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("path")]
    public string? Path { get; set; }

    [JsonProperty("typeKey")]
    public string? TypeKey { get; set; }

    [JsonProperty("templateName")]
    public string? TemplateName { get; set; }
}

[PreserveNames]
public class AddVersionResult
{
    [JsonProperty("coordinateVersion")]
    public int CoordinateVersion { get; set; }

    [JsonProperty("store")]
    public string? Store { get; set; }

    [JsonProperty("id")]
    public Guid Id { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("path")]
    public string? Path { get; set; }

    [JsonProperty("language")]
    public string? Language { get; set; }

    [JsonProperty("version")]
    public int Version { get; set; }

    [JsonProperty("previousVersion")]
    public int PreviousVersion { get; set; }

    /// <summary>
    /// Left out of the output when null, like Descendants in CreateItemResult; the other nullable
    /// strings in this class are written as null.
    /// </summary>
    [JsonProperty("historyUnavailableReason", NullValueHandling = NullValueHandling.Ignore)]
    public string? HistoryUnavailableReason { get; set; }
}

/// <summary>
/// Id and name pair used by both WorkflowStateResult.Commands and
/// ExecuteWorkflowCommandResult.AvailableCommands.
/// </summary>
[PreserveNames]
public class WorkflowCommandInfo
{
    [JsonProperty("id")]
    public Guid Id { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }
}

[PreserveNames]
public class WorkflowStateResult
{
    [JsonProperty("coordinateVersion")]
    public int CoordinateVersion { get; set; }

    [JsonProperty("store")]
    public string? Store { get; set; }

    [JsonProperty("itemId")]
    public Guid ItemId { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("path")]
    public string? Path { get; set; }

    [JsonProperty("language")]
    public string? Language { get; set; }

    [JsonProperty("version")]
    public int Version { get; set; }

    [JsonProperty("hasWorkflow")]
    public bool HasWorkflow { get; set; }

    /// <summary>
    /// WorkflowId and StateId are nullable and serialize as null when unset. ItemId is not nullable
    /// and writes Guid.Empty instead.
    /// </summary>
    [JsonProperty("workflowId")]
    public Guid? WorkflowId { get; set; }

    [JsonProperty("workflowName")]
    public string? WorkflowName { get; set; }

    [JsonProperty("stateId")]
    public Guid? StateId { get; set; }

    [JsonProperty("stateName")]
    public string? StateName { get; set; }

    [JsonProperty("isFinalState")]
    public bool IsFinalState { get; set; }

    /// <summary>
    /// Has no NullValueHandling override, so an unset list is written as null rather than omitted.
    /// </summary>
    [JsonProperty("commands")]
    public List<WorkflowCommandInfo>? Commands { get; set; }
}

[PreserveNames]
public class ExecuteWorkflowCommandResult
{
    [JsonProperty("coordinateVersion")]
    public int CoordinateVersion { get; set; }

    [JsonProperty("store")]
    public string? Store { get; set; }

    [JsonProperty("itemId")]
    public Guid ItemId { get; set; }

    [JsonProperty("path")]
    public string? Path { get; set; }

    [JsonProperty("language")]
    public string? Language { get; set; }

    [JsonProperty("version")]
    public int Version { get; set; }

    /// <summary>
    /// CommandId is non-nullable, while NewStateId below is nullable, so only the resulting state
    /// can be reported as absent.
    /// </summary>
    [JsonProperty("commandId")]
    public Guid CommandId { get; set; }

    [JsonProperty("commandName")]
    public string? CommandName { get; set; }

    [JsonProperty("message")]
    public string? Message { get; set; }

    [JsonProperty("previousStateName")]
    public string? PreviousStateName { get; set; }

    [JsonProperty("newStateId")]
    public Guid? NewStateId { get; set; }

    [JsonProperty("newStateName")]
    public string? NewStateName { get; set; }

    [JsonProperty("isFinalState")]
    public bool IsFinalState { get; set; }

    [JsonProperty("availableCommands")]
    public List<WorkflowCommandInfo>? AvailableCommands { get; set; }
}

[PreserveNames]
public class RenameItemResult
{
    [JsonProperty("coordinateVersion")]
    public int CoordinateVersion { get; set; }

    [JsonProperty("store")]
    public string? Store { get; set; }

    [JsonProperty("id")]
    public Guid Id { get; set; }

    [JsonProperty("language")]
    public string? Language { get; set; }

    [JsonProperty("version")]
    public int Version { get; set; }

    /// <summary>
    /// Old and new name and path values travel side by side. Nothing in this class keeps them
    /// consistent with each other or with Id.
    /// </summary>
    [JsonProperty("oldName")]
    public string? OldName { get; set; }

    [JsonProperty("newName")]
    public string? NewName { get; set; }

    [JsonProperty("oldPath")]
    public string? OldPath { get; set; }

    [JsonProperty("newPath")]
    public string? NewPath { get; set; }
}

[PreserveNames]
public class CopyItemResult
{
    [JsonProperty("coordinateVersion")]
    public int CoordinateVersion { get; set; }

    [JsonProperty("store")]
    public string? Store { get; set; }

    [JsonProperty("id")]
    public Guid Id { get; set; }

    [JsonProperty("language")]
    public string? Language { get; set; }

    [JsonProperty("version")]
    public int Version { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("path")]
    public string? Path { get; set; }

    /// <summary>
    /// Non-nullable, so a copy reported without a parent carries Guid.Empty rather than null.
    /// </summary>
    [JsonProperty("parentId")]
    public Guid ParentId { get; set; }

    [JsonProperty("parentStore")]
    public string? ParentStore { get; set; }

    [JsonProperty("parentName")]
    public string? ParentName { get; set; }

    [JsonProperty("typeKey")]
    public string? TypeKey { get; set; }

    [JsonProperty("templateName")]
    public string? TemplateName { get; set; }

    /// <summary>
    /// ChildrenCopied, Committed, HistoryConfirmed and UndoAvailable all default to false when
    /// their keys are missing.
    /// </summary>
    [JsonProperty("childrenCopied")]
    public bool ChildrenCopied { get; set; }

    [JsonProperty("sourceItemId")]
    public Guid SourceItemId { get; set; }

    [JsonProperty("sourceStore")]
    public string? SourceStore { get; set; }

    [JsonProperty("sourceLanguage")]
    public string? SourceLanguage { get; set; }

    [JsonProperty("sourceVersion")]
    public int SourceVersion { get; set; }

    [JsonProperty("sourceItemName")]
    public string? SourceItemName { get; set; }

    [JsonProperty("committed")]
    public bool Committed { get; set; }

    [JsonProperty("historyConfirmed")]
    public bool HistoryConfirmed { get; set; }

    [JsonProperty("undoAvailable")]
    public bool UndoAvailable { get; set; }

    /// <summary>
    /// Null when there is nothing to report; it is written as null because no Ignore handling is
    /// set.
    /// </summary>
    [JsonProperty("warning")]
    public string? Warning { get; set; }
}

[PreserveNames]
public class SwitchWorkspaceCommandResult
{
    /// <summary>
    /// Together with OpenSidebarCommandResult, this pairs a command string with a single target id
    /// under fixed names.
    /// </summary>
    [JsonProperty("command")]
    public string? Command { get; set; }

    [JsonProperty("workspaceId")]
    public string? WorkspaceId { get; set; }
}

[PreserveNames]
public class OpenSidebarCommandResult
{
    [JsonProperty("command")]
    public string? Command { get; set; }

    [JsonProperty("sidebarId")]
    public string? SidebarId { get; set; }
}

/// <summary>
/// Result and Error are separate nullable strings; nothing in this type stops both from being set,
/// or neither.
/// </summary>
[PreserveNames]
public class ToolResultStreamData
{
    public string? ToolCallId { get; set; }

    public string? Result { get; set; }

    public string? Error { get; set; }

    public string? DisplayName { get; set; }

    public string? FunctionName { get; set; }
}

[PreserveNames]
public class CompletionStatusData
{
    public string? Status { get; set; }
}

[PreserveNames]
public class ToolApprovalStatusData
{
    public string? State { get; set; }

    /// <summary>
    /// MessageId is a Guid, whereas ToolCallId is a string, matching how the other classes here
    /// type tool call ids.
    /// </summary>
    public Guid MessageId { get; set; }

    public string? ToolCallId { get; set; }

    public string? ApprovedBy { get; set; }

    public string? RejectedBy { get; set; }

    /// <summary>
    /// Nullable so that a timestamp that was never set stays null instead of becoming
    /// DateTime.MinValue.
    /// </summary>
    public DateTime? ApprovedAt { get; set; }

    public DateTime? RejectedAt { get; set; }
}
