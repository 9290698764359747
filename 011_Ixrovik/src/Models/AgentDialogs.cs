using Newtonsoft.Json;
using System.Collections.Generic;

namespace Ixrovik.Models
{
    /// <summary>
    /// Request from backend to show a dialog in the component editor.
    /// Sent via SignalR to the TerminalHub.
    /// </summary>
    [PreserveNames]
    public class AgentDialogRequest
    {
        /// <summary>
        /// Type of dialog to show (e.g., "questionnaire", "componentTypeSelector").
        /// </summary>
        [JsonProperty("dialogType")]
        public string DialogType { get; set; }

        /// <summary>
        /// Unique callback ID for matching the response.
        /// </summary>
        [JsonProperty("callbackId")]
        public string CallbackId { get; set; }

        /// <summary>
        /// Agent ID that initiated the dialog.
        /// </summary>
        [JsonProperty("agentId")]
        public string AgentId { get; set; }

        /// <summary>
        /// Tool call ID for tracking.
        /// </summary>
        [JsonProperty("toolCallId")]
        public string ToolCallId { get; set; }

        /// <summary>
        /// Agent-chat session that owns this dialog.
        /// </summary>
        [JsonProperty("targetSessionId")]
        public string TargetSessionId { get; set; }
        /// <summary>
        /// Attempt id of the live ask_user that owns this dialog. Null for type
        /// dialogs launched outside that path.
        /// </summary>
        [JsonProperty("attemptId", NullValueHandling = NullValueHandling.Ignore)]
        public string AttemptId { get; set; }
        /// <summary>
        /// Whether the editor should capture and submit a browser-rendered screenshot.
        /// </summary>
        [JsonProperty("backgroundCapture")]
        public bool BackgroundCapture { get; set; }

        /// <summary>
        /// How the editor should render the dialog: "dialog" for modal, "panel" for the
        /// side panel. Omitted/unknown defaults to the modal dialog for back-compat.
        /// </summary>
        [JsonProperty("renderMode")]
        public string RenderMode { get; set; }

        /// <summary>
        /// Dialog-specific parameters (defined by the skill).
        /// </summary>
        [JsonProperty("parameters")]
        public object Parameters { get; set; }

        /// <summary>
        /// Optional title/header for the dialog.
        /// </summary>
        [JsonProperty("title")]
        public string Title { get; set; }

        /// <summary>
        /// Optional description/instructions.
        /// </summary>
        [JsonProperty("description")]
        public string Description { get; set; }
    }

    /// <summary>
    /// Response from editor to backend after user interacts with dialog.
    /// Sent via SignalR from the editor to the TerminalHub.
    /// </summary>
    [PreserveNames]
    public class AgentDialogResponse
    {
        /// <summary>
        /// Callback ID matching the original request.
        /// </summary>
        [JsonProperty("callbackId")]
        public string CallbackId { get; set; }

        /// <summary>
        /// Whether the dialog was cancelled (e.g., user closed without answering).
        /// </summary>
        [JsonProperty("cancelled")]
        public bool Cancelled { get; set; }

        /// <summary>
        /// JSON-serialized response from the dialog (skill-specific).
        /// </summary>
        [JsonProperty("resultJson")]
        public string ResultJson { get; set; }

        /// <summary>
        /// Optional error message if something went wrong.
        /// </summary>
        [JsonProperty("error")]
        public string Error { get; set; }
        /// <summary>
        /// Attempt id echoed back so the runtime can reject submissions against a
        /// superseded prompt.
        /// </summary>
        [JsonProperty("attemptId")]
        public string AttemptId { get; set; }
        /// <summary>
        /// Owning chat session. Do not serialize over clients; the hub passes it to
        /// service-to-service replay and the server still verifies callback ownership.
        /// </summary>
        [JsonIgnore]
        public System.Guid SessionId { get; set; }
    }

    /// <summary>
    /// Request from the editor to accept ownership of a structured dialog prompt.
    /// Sent via SignalR to the TerminalHub.
    /// </summary>
    [PreserveNames]
    public class AgentDialogAcceptedRequest
    {
        /// <summary>
        /// Callback ID of the structured dialog prompt.
        /// </summary>
        [JsonProperty("callbackId")]
        public string CallbackId { get; set; }

        /// <summary>
        /// Agent ID that owns the prompt.
        /// </summary>
        [JsonProperty("agentId")]
        public string AgentId { get; set; }

        /// <summary>
        /// Dialog type being accepted.
        /// </summary>
        [JsonProperty("dialogType")]
        public string DialogType { get; set; }

        /// <summary>
        /// Editor terminal instance that accepted the prompt.
        /// </summary>
        [JsonProperty("terminalInstanceId")]
        public string TerminalInstanceId { get; set; }
    }

    /// <summary>
    /// Request from a reconnecting editor terminal to replay pending structured dialogs.
    /// Sent via SignalR to the TerminalHub.
    /// </summary>
    [PreserveNames]
    public class AgentDialogReplayRequest
    {
        /// <summary>
        /// Optional callback ID to replay when the client already knows the prompt identity.
        /// </summary>
        [JsonProperty("callbackId")]
        public string CallbackId { get; set; }

        /// <summary>
        /// Optional agent ID to replay when the client already knows the prompt identity.
        /// </summary>
        [JsonProperty("agentId")]
        public string AgentId { get; set; }

        /// <summary>
        /// Optional replay reason, such as initial, reconnected, or refresh.
        /// </summary>
        [JsonProperty("reason")]
        public string Reason { get; set; }

        /// <summary>
        /// Editor terminal instance requesting replay.
        /// </summary>
        [JsonProperty("terminalInstanceId")]
        public string TerminalInstanceId { get; set; }
    }

    /// <summary>
    /// Response from a structured dialog replay request.
    /// </summary>
    [PreserveNames]
    public class AgentDialogReplayResponse
    {
        /// <summary>
        /// Whether the replay request completed. If no prompt was pending, this remains true with Replayed=0.
        /// </summary>
        [JsonProperty("success")]
        public bool Success { get; set; }

        /// <summary>
        /// Number of pending structured dialogs replayed to the editor terminal.
        /// </summary>
        [JsonProperty("replayed")]
        public int Replayed { get; set; }
    }

    /// <summary>
    /// Parameters for the ComponentTypeSelector dialog.
    /// </summary>
    [PreserveNames]
    public class ComponentTypeSelectorParameters
    {
        /// <summary>
        /// Placeholder key (e.g., "rendering", "layout", "sublayout").
        /// </summary>
        [JsonProperty("placeholderKey")]
        public string PlaceholderKey { get; set; }

        /// <summary>
        /// Mode: "placeholder" for inside placeholder, "dynamic-placeholder" for dynamic chooser.
        /// </summary>
        [JsonProperty("mode")]
        public string Mode { get; set; } = "placeholder";

        /// <summary>
        /// Whether multiple selections are allowed.
        /// </summary>
        [JsonProperty("allowMultiple")]
        public bool AllowMultiple { get; set; } = true;

        /// <summary>
        /// Minimum number of selections required (if multiple).
        /// </summary>
        [JsonProperty("minSelections")]
        public int? MinSelections { get; set; }

        /// <summary>
        /// Maximum number of selections allowed.
        /// </summary>
        [JsonProperty("maxSelections")]
        public int? MaxSelections { get; set; }

        /// <summary>
        /// Pre-filtered component types to choose from.
        /// If empty, all component types are shown.
        /// </summary>
        [JsonProperty("availableTypes")]
        public List<ComponentTypeSelection> AvailableTypes { get; set; }
    }

    /// <summary>
    /// A selectable component type.
    /// </summary>
    [PreserveNames]
    public class ComponentTypeSelection
    {
        /// <summary>
        /// JSON names are fixed by the attributes, so renaming a C# property here does not change
        /// the editor contract.
        /// </summary>
        [JsonProperty("typeId")]
        public string TypeId { get; set; }

        /// <summary>
        /// Name, icon and group are what the selector shows for an entry. TypeId is the identifier
        /// carried with it.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("icon")]
        public string Icon { get; set; }

        /// <summary>
        /// Group is a plain string, so entries with the same text fall together.
        /// </summary>
        [JsonProperty("group")]
        public string Group { get; set; }
    }

    /// <summary>
    /// Parameters for the Questionnaire dialog.
    /// </summary>
    [PreserveNames]
    public class QuestionnaireParameters
    {
        /// <summary>
        /// List of questions to show.
        /// </summary>
        [JsonProperty("questions")]
        public List<QuestionnaireQuestion> Questions { get; set; }

        /// <summary>
        /// Task ID for associating questionnaire documents (optional).
        /// </summary>
        [JsonProperty("taskId")]
        public string TaskId { get; set; }
    }

    /// <summary>
    /// A single question in a questionnaire.
    /// A question is answered by selecting zero or more options, zero or more tree items, optional free text,
    /// or a combination when options/items allow multiple selection and freetext is enabled.
    /// </summary>
    [PreserveNames]
    public class QuestionnaireQuestion
    {
        /// <summary>
        /// QuestionnaireAnswer.QuestionId refers back to this value, so ids must differ within one
        /// questionnaire for answers to map.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// The text shown to the editor for this question.
        /// </summary>
        [JsonProperty("prompt")]
        public string Prompt { get; set; }

        /// <summary>
        /// Options can be null, for example for attachDocuments questions. SelectedOptions in the
        /// answer holds plain strings for what was picked.
        /// </summary>
        [JsonProperty("options")]
        public List<QuestionnaireOption> Options { get; set; }

        /// <summary>
        /// Optional default answer.
        /// </summary>
        [JsonProperty("default")]
        public string Default { get; set; }

        /// <summary>
        /// Whether uploaded documents should be attached to the task when one is available.
        /// </summary>
        [JsonProperty("attachToTaskIfAvailable")]
        public bool AttachToTaskIfAvailable { get; set; }

        /// <summary>
        /// Whether multiple tree items can be selected.
        /// </summary>
        [JsonProperty("allowMultiple")]
        public bool AllowMultiple { get; set; }

        /// <summary>
        /// Whether the user can type free text as an answer.
        /// Renders as an autocomplete combobox.
        /// </summary>
        [JsonProperty("allowFreetext")]
        public bool AllowFreetext { get; set; }

        /// <summary>
        /// Whether the question can be skipped (no answer required).
        /// </summary>
        [JsonProperty("optional")]
        public bool Optional { get; set; }

        /// <summary>
        /// Question type: "options" (default) or "attachDocuments".
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; set; } = "options";

        /// <summary>
        /// Whether to store uploaded documents in the agent's document store (default: true).
        /// </summary>
        [JsonProperty("storeInAgentDocumentStore")]
        public bool StoreInAgentDocumentStore { get; set; } = true;

        /// <summary>
        /// Optional: Item ID of the root article from which to retrieve descendants.
        /// Used with field-editing context to browse a subtree.
        /// </summary>
        [JsonProperty("rootItemId")]
        public string RootItemId { get; set; }

        /// <summary>
        /// Optional: The store this question should read from.
        /// Use "web", "master", or a custom database name. Defaults to "web".
        /// Pair with rootItemId.
        /// </summary>
        [JsonProperty("rootStore")]
        public string RootStore { get; set; }

        /// <summary>
        /// Optional: root selector. Use "templateField" when the root is an ancestor
        /// item linked by a template field named by rootItemId.
        /// </summary>
        [JsonProperty("root")]
        public string Root { get; set; }

        /// <summary>
        /// Optional: Template ID used to filter the tree items.
        /// </summary>
        [JsonProperty("templateFilter")]
        public string TemplateFilter { get; set; }

        /// <summary>
        /// Optional: Tree items to render checked when the dialog opens.
        /// These are presets, not answers; the user may uncheck them and the generated
        /// IDs will follow the visible tree state.
        /// </summary>
        [JsonProperty("preselectedItemIds")]
        public List<string> PreselectedItemIds { get; set; }
    }

    /// <summary>
    /// Metadata for a document uploaded through a questionnaire's attachDocuments question.
    /// </summary>
    [PreserveNames]
    public class QuestionnaireUploadedDocument
    {
        /// <summary>
        /// Every identifier here is a string on the wire, even where the stored document uses a
        /// Guid.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("agentId")]
        public string AgentId { get; set; }

        [JsonProperty("fileName")]
        public string FileName { get; set; }

        /// <summary>
        /// The file size is in bytes, as a long so that files over 2 GB still fit.
        /// </summary>
        [JsonProperty("fileSize")]
        public long FileSize { get; set; }

        [JsonProperty("contentType")]
        public string ContentType { get; set; }

        [JsonProperty("uploadedBy")]
        public string UploadedBy { get; set; }

        /// <summary>
        /// Nullable, so a missing upload date deserializes as null rather than DateTime.MinValue.
        /// </summary>
        [JsonProperty("uploadedDate")]
        public System.DateTime? UploadedDate { get; set; }
    }

    /// <summary>
    /// An option in a multiple-choice question.
    /// </summary>
    [PreserveNames]
    public class QuestionnaireOption
    {
        /// <summary>
        /// The id is the key and the label is display text. Renaming a label leaves the id
        /// unchanged.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }
    }

    /// <summary>
    /// Result from the Questionnaire dialog.
    /// </summary>
    [PreserveNames]
    public class QuestionnaireResult
    {
        /// <summary>
        /// Answers are matched to questions by QuestionId rather than by their position in this
        /// list.
        /// </summary>
        [JsonProperty("answers")]
        public List<QuestionnaireAnswer> Answers { get; set; }
    }

    /// <summary>
    /// An answer to a questionnaire question.
    /// A question may contain at most one free-text answer regardless of how many answer types are enabled.
    /// </summary>
    [PreserveNames]
    public class QuestionnaireAnswer
    {
        /// <summary>
        /// Must equal the Id of a QuestionnaireQuestion from the same request.
        /// </summary>
        [JsonProperty("questionId")]
        public string QuestionId { get; set; }

        /// <summary>
        /// Any of these lists may be absent from the JSON. They then deserialize as null, not as an
        /// empty list.
        /// </summary>
        [JsonProperty("selectedOptions")]
        public List<string> SelectedOptions { get; set; }

        /// <summary>
        /// Tree selections come from questions that set rootItemId and rootStore.
        /// </summary>
        [JsonProperty("selectedItems")]
        public List<SelectedItem> SelectedItems { get; set; }

        /// <summary>
        /// Documents uploaded in a previous attachDocuments question for this interaction.
        /// </summary>
        [JsonProperty("uploadedDocuments")]
        public List<QuestionnaireUploadedDocument> UploadedDocuments { get; set; }

        /// <summary>
        /// Only one free-text value can be carried per answer, even when several answer types are
        /// enabled.
        /// </summary>
        [JsonProperty("freetext")]
        public string Freetext { get; set; }
    }

    /// <summary>
    /// A selected item from the questionnaire tree.
    /// </summary>
    [PreserveNames]
    public class SelectedItem
    {
        /// <summary>
        /// Store names the database the item was read from, so the same id in another store is a
        /// different selection.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("store")]
        public string Store { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        /// <summary>
        /// Nullable, so "not stated" (null) is kept apart from an explicit false.
        /// </summary>
        [JsonProperty("includeSubitems")]
        public bool? IncludeSubitems { get; set; }
    }
}
