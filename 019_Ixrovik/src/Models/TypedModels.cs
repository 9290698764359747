/*
 * Plain data shapes for results, payloads and DTOs: document content blocks, page and component
 * lookups, review and assignment records, workbox and workflow listings, item import and export
 * results, validation output, and a chat request body. None of the classes holds logic, so counts,
 * flags and lists sit side by side without code that keeps them consistent, and whoever fills an
 * object must set related fields together. Only OperationImpactResponse and WorkspaceSettingsDto
 * start their lists empty instead of null. StatusMessageSeverity holds three lowercase strings for
 * the string-typed StatusMessage.Severity.
 */
using System.Collections.Generic;
using Ixrovik.ComponentProviders;
using Ixrovik.Operations;
using Sitecore.Data.Validators;

namespace Ixrovik.Models
{
    [PreserveNames]
    public class DocxContentBlock
    {
        public string Type { get; set; }
        public string Html { get; set; }
        /// <summary>
        /// Jagged array, so inner arrays may differ in length, and either level may be null.
        /// </summary>
        public string[][] Rows { get; set; }
        /// <summary>
        /// Non-nullable int, so it reads 0 when never set rather than being absent.
        /// </summary>
        public int Lines { get; set; }
    }

    [PreserveNames]
    public class DocxContentResult
    {
        /// <summary>
        /// Blocks keep list order; the list itself is null until assigned.
        /// </summary>
        public List<DocxContentBlock> Content { get; set; }
    }

    [PreserveNames]
    public class ScrapeWebpageResult
    {
        public string Url { get; set; }
        public string Selector { get; set; }
        public string Output { get; set; }
        public string Content { get; set; }
    }

    [PreserveNames]
    public class ComponentPropsResult
    {
        /// <summary>
        /// Typed as object, so a serializer writes whatever runtime shape is assigned, with no
        /// compile-time check on what goes here.
        /// </summary>
        public object Components { get; set; }
        public object PagePlaceholders { get; set; }
    }

    // --- OpenRouter ---

    [PreserveNames]
    public class OpenRouterMessage
    {
        /// <summary>
        /// Newtonsoft maps these properties to lowercase role and content keys.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("role")]
        public string Role { get; set; }
        [Newtonsoft.Json.JsonProperty("content")]
        public string Content { get; set; }
    }

    [PreserveNames]
    public class OpenRouterImageConfig
    {
        /// <summary>
        /// Written as aspect_ratio; the value is free text, so its format is not checked here.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("aspect_ratio")]
        public string AspectRatio { get; set; }
    }

    /// <summary>
    /// Property names map to snake_case or lowercase keys only through Newtonsoft attributes;
    /// System.Text.Json ignores those attributes and would use the C# names.
    /// </summary>
    [PreserveNames]
    public class OpenRouterChatPayload
    {
        [Newtonsoft.Json.JsonProperty("model")]
        public string Model { get; set; }
        [Newtonsoft.Json.JsonProperty("messages")]
        public OpenRouterMessage[] Messages { get; set; }
        /// <summary>
        /// Output kinds as strings; null unless set.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("modalities")]
        public string[] Modalities { get; set; }
        /// <summary>
        /// Nested object, so its aspect_ratio key sits under image_config in the JSON.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("image_config")]
        public OpenRouterImageConfig ImageConfig { get; set; }
        /// <summary>
        /// Plain bool, so it is false unless set, and default Newtonsoft settings still write the
        /// key.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("stream")]
        public bool Stream { get; set; }
    }

    [PreserveNames]
    public class FieldActionStatusPayload
    {
        /// <summary>
        /// Guid struct, so an unset value is Guid.Empty rather than null.
        /// </summary>
        public System.Guid FieldId { get; set; }
        public ItemDescriptor Item { get; set; }
        public string Label { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
    }

    [PreserveNames]
    public class WizardActionData
    {
        public string WizardId { get; set; }
    }

    [PreserveNames]
    public class InsertOptionAction
    {
        public string Type { get; set; }
        /// <summary>
        /// Object-typed: the JSON for Data follows the runtime type's shape, and nothing here ties
        /// that shape to Type.
        /// </summary>
        public object Data { get; set; }
    }

    [PreserveNames]
    public class ToggleFavoriteResponse
    {
        public bool Success { get; set; }
        /// <summary>
        /// Separate from Success; when the call fails, IsFavorite holds whatever the filler set,
        /// false by default.
        /// </summary>
        public bool IsFavorite { get; set; }
        public string Message { get; set; }
    }

    [PreserveNames]
    public class BulkAssignmentResponse
    {
        public bool Success { get; set; }
        /// <summary>
        /// SuccessfulCount is not derived from Errors; the two are set independently.
        /// </summary>
        public int SuccessfulCount { get; set; }
        public List<string> Errors { get; set; }
    }

    [PreserveNames]
    public class InvitationLinkResponse
    {
        public string InvitationLink { get; set; }
        public string AssignmentId { get; set; }
        public string ReviewId { get; set; }
    }

    [PreserveNames]
    public class ErrorSummaryResponse
    {
        public string Summary { get; set; }
    }

    [PreserveNames]
    public class ReviewDetailDto
    {
        public string ReviewId { get; set; }
        public string CollectionId { get; set; }
        public string Title { get; set; }
        public string Language { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// Non-nullable DateTime, unlike the decision and expiry dates below, so an unset value is
        /// DateTime.MinValue.
        /// </summary>
        public System.DateTime CreatedAt { get; set; }
        public string FinalDecision { get; set; }
        /// <summary>
        /// Nullable: null when no final decision date is set.
        /// </summary>
        public System.DateTime? FinalDecisionDate { get; set; }
        public System.DateTime? ExpiresAtUtc { get; set; }
        /// <summary>
        /// IsExpired is stored, not computed from ExpiresAtUtc, so both must be set together for
        /// them to agree.
        /// </summary>
        public bool IsExpired { get; set; }
        public bool RequiresSecret { get; set; }
        /// <summary>
        /// Plain int, zero when unset; nothing here bounds it by the number of assignments.
        /// </summary>
        public int RequiredApprovals { get; set; }
        public bool UpdateWorkflowOnCompletion { get; set; }
        public bool ShareCommentsAndSuggestions { get; set; }
    }

    [PreserveNames]
    public class ReviewStatusResponse
    {
        public ReviewDetailDto Review { get; set; }
        /// <summary>
        /// Lists of object, so each entry serializes in whatever shape its runtime type has.
        /// </summary>
        public List<object> Assignments { get; set; }
        public List<object> Items { get; set; }
        /// <summary>
        /// These flags repeat RequiresSecret and IsExpired from Review at this level; the class
        /// does not keep the two copies in step.
        /// </summary>
        public bool RequiresSecret { get; set; }
        public bool SecretValidated { get; set; }
        public bool Expired { get; set; }
    }

    [PreserveNames]
    public class ReviewerDto
    {
        public string Name { get; set; }
        public string Email { get; set; }
    }

    [PreserveNames]
    public class AssignmentDecisionDto
    {
        public string ItemId { get; set; }
        public string ItemLanguage { get; set; }
        /// <summary>
        /// Together with ItemId and ItemLanguage, picks the item version this decision row refers
        /// to.
        /// </summary>
        public int ItemVersion { get; set; }
        public string Decision { get; set; }
        public System.DateTime? DecisionDate { get; set; }
    }

    [PreserveNames]
    public class AssignmentDataDto
    {
        public string AssignmentId { get; set; }
        public string ReviewerName { get; set; }
        public string ReviewerEmail { get; set; }
        public string ReviewerUserName { get; set; }
        /// <summary>
        /// Nullable, unlike AssignedAt, so an assignment can exist without an invitation sent date.
        /// </summary>
        public System.DateTime? InvitationSentDate { get; set; }
        public string AssignedBy { get; set; }
        public System.DateTime AssignedAt { get; set; }
        public List<AssignmentDecisionDto> Decisions { get; set; }
        public bool SecretValidated { get; set; }
    }

    [PreserveNames]
    public class ReviewItemDataDto
    {
        public string ItemId { get; set; }
        public string Language { get; set; }
        public bool IncludeSubitems { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// The three counts are set independently; nothing here totals them or checks them against
        /// other lists.
        /// </summary>
        public int DecisionsCount { get; set; }
        public int CommentsCount { get; set; }
        public int SuggestionsCount { get; set; }
    }

    [PreserveNames]
    public class ReviewListItemDto
    {
        public string ReviewId { get; set; }
        public string Title { get; set; }
        public string Language { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime CreatedAt { get; set; }
        /// <summary>
        /// These counts are plain ints copied in by whoever builds the row, not computed here.
        /// </summary>
        public int ReviewersCount { get; set; }
        public int PagesCount { get; set; }
        public int CommentsCount { get; set; }
        public int SuggestionsCount { get; set; }
        public string FinalDecision { get; set; }
        public System.DateTime? FinalDecisionDate { get; set; }
        /// <summary>
        /// Status is free text beside FinalDecision and IsExpired; this class derives none of them
        /// from the others.
        /// </summary>
        public string Status { get; set; }
        public System.DateTime? ExpiresAtUtc { get; set; }
        public bool IsExpired { get; set; }
        public bool RequiresSecret { get; set; }
        public bool SecretValidated { get; set; }
        public int RequiredApprovals { get; set; }
        public bool UpdateWorkflowOnCompletion { get; set; }
    }

    [PreserveNames]
    public class EnrichedPromptDto
    {
        public System.Guid Id { get; set; }
        public System.Guid TargetAgentId { get; set; }
        /// <summary>
        /// Nullable, so a prompt can lack a source agent; SourceAgentName is a separate string and
        /// is not cleared with it.
        /// </summary>
        public System.Guid? SourceAgentId { get; set; }
        public string SourceAgentName { get; set; }
        public string UserId { get; set; }
        public string Prompt { get; set; }
        public string Data { get; set; }
        /// <summary>
        /// Priority and Status are raw ints; this class gives them no named values or ranges.
        /// </summary>
        public int Priority { get; set; }
        public int Status { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public System.DateTime? ProcessedDate { get; set; }
        /// <summary>
        /// Nullable: null means no scheduled time is set.
        /// </summary>
        public System.DateTime? ScheduledFor { get; set; }
    }

    /// <summary>
    /// Response for operation impact check. Shows how many operations would be affected by a rollback.
    /// </summary>
    [PreserveNames]
    public class OperationImpactResponse
    {
        /// <summary>
        /// HasExternalChanges and ExternalChangesCount are set separately, so nothing here rules
        /// out a true flag with a zero count.
        /// </summary>
        public bool HasExternalChanges { get; set; }
        public int ExternalChangesCount { get; set; }
        public string AffectedSummary { get; set; }
        /// <summary>
        /// Starts as an empty list, so an unfilled response serializes as [] rather than null and
        /// callers can Add without a null check.
        /// </summary>
        public System.Collections.Generic.List<string> ExternalUsers { get; set; } =
            new System.Collections.Generic.List<string>();
        /// <summary>
        /// Starts empty, like ExternalUsers; its length is independent of ExternalChangesCount.
        /// </summary>
        public System.Collections.Generic.List<OperationSummary> SampleOperations { get; set; } =
            new System.Collections.Generic.List<OperationSummary>();
    }

    /// <summary>
    /// Summary of a user operation for display in the impact confirmation dialog.
    /// </summary>
    [PreserveNames]
    public class OperationSummary
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string Title { get; set; }
        public string Username { get; set; }
        /// <summary>
        /// Non-nullable DateTime: DateTime.MinValue when unset.
        /// </summary>
        public System.DateTime Date { get; set; }
    }

    [PreserveNames]
    public class PlaceholderInsertOptionsDto
    {
        public string Key { get; set; }
        public List<InsertOptionDto> InsertOptions { get; set; }
        public bool Editable { get; set; }
    }

    [PreserveNames]
    public class InsertOptionDto
    {
        public string Name { get; set; }
        public string Icon { get; set; }
        public string Svg { get; set; }
        public string Thumbnail { get; set; }
        /// <summary>
        /// No initializer, so this stays null until assigned, which is distinct from an empty list.
        /// </summary>
        public List<System.Guid> CompatibleTypeIds { get; set; }
        public string Group { get; set; }
        public bool IsInvalid { get; set; }
        public bool Message { get; set; }
        /// <summary>
        /// Guid struct, so Guid.Empty when unset.
        /// </summary>
        public System.Guid TypeId { get; set; }
    }

    [PreserveNames]
    public class BatchCreateVersionResponse
    {
        /// <summary>
        /// Created and Skipped split the batch outcome; each skipped entry carries its item,
        /// language and error text instead of a version number.
        /// </summary>
        public List<BatchVersionResult> Created { get; set; }
        public List<BatchVersionError> Skipped { get; set; }
    }

    [PreserveNames]
    public class BatchVersionResult
    {
        public string ItemId { get; set; }
        public string Language { get; set; }
        public int Version { get; set; }
    }

    [PreserveNames]
    public class BatchVersionError
    {
        public string ItemId { get; set; }
        public string Language { get; set; }
        public string Error { get; set; }
    }

    [PreserveNames]
    public class WorkboxDescendantsResponse
    {
        /// <summary>
        /// Items and TotalCount are set separately, so TotalCount can differ from Items.Count, such
        /// as when IsTruncated is true.
        /// </summary>
        public List<WorkboxItem> Items { get; set; }
        public int TotalCount { get; set; }
        public bool IsTruncated { get; set; }
    }

    [PreserveNames]
    public class WorkboxItem
    {
        public ItemDescriptor Item { get; set; }
        public bool IsPublished { get; set; }
        public bool IsPublishable { get; set; }
        public List<WorkflowCommandDto> WorkflowCommands { get; set; }
        public bool IsFinalState { get; set; }
        public string Path { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// String keys and string values; which keys appear is decided by the code that fills it.
        /// </summary>
        public Dictionary<string, string> PublishStatus { get; set; }
        public string WorkflowState { get; set; }
    }

    [PreserveNames]
    public class WorkflowCommandDto
    {
        public string Name { get; set; }
        public string Id { get; set; }
    }

    [PreserveNames]
    public class ExportItemsResult
    {
        /// <summary>
        /// Keys come from the Newtonsoft attributes; ItemCount is set separately and is not counted
        /// from the YAML text.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("yaml")]
        public string Yaml { get; set; }

        [Newtonsoft.Json.JsonProperty("itemCount")]
        public int ItemCount { get; set; }
    }

    [PreserveNames]
    public class ImportItemResult
    {
        /// <summary>
        /// Success does not require or clear CreatedItem or ErrorMessage; all three are set
        /// separately.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("itemId")] public string ItemId { get; set; }

        [Newtonsoft.Json.JsonProperty("itemName")]
        public string ItemName { get; set; }

        [Newtonsoft.Json.JsonProperty("itemPath")]
        public string ItemPath { get; set; }

        [Newtonsoft.Json.JsonProperty("success")]
        public bool Success { get; set; }

        [Newtonsoft.Json.JsonProperty("createdItem")]
        public ItemDescriptor CreatedItem { get; set; }

        [Newtonsoft.Json.JsonProperty("errorMessage")]
        public string ErrorMessage { get; set; }
    }

    [PreserveNames]
    public class ImportItemsResult
    {
        /// <summary>
        /// The item array, the three counts and Results are separate values, so SuccessCount plus
        /// FailureCount equals ItemCount only when the builder sets them that way.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("createdItems")]
        public ItemDescriptor[] CreatedItems { get; set; }

        [Newtonsoft.Json.JsonProperty("itemCount")]
        public int ItemCount { get; set; }

        [Newtonsoft.Json.JsonProperty("successCount")]
        public int SuccessCount { get; set; }

        [Newtonsoft.Json.JsonProperty("failureCount")]
        public int FailureCount { get; set; }

        [Newtonsoft.Json.JsonProperty("results")]
        public List<ImportItemResult> Results { get; set; }

        [Newtonsoft.Json.JsonProperty("summary")]
        public string Summary { get; set; }
    }

    [PreserveNames]
    public class ValidationResult
    {
        public ItemDescriptor Item { get; set; }
        /// <summary>
        /// One entry per finding; the list is null until assigned.
        /// </summary>
        public List<SingleValidationResult> Results { get; set; }
    }

    [PreserveNames]
    public class SingleValidationResult
    {
        public string FieldName { get; set; }
        /// <summary>
        /// ValidatorResult is an enum from Sitecore.Data.Validators; Newtonsoft writes enums as
        /// numbers unless a string enum converter is configured.
        /// </summary>
        public ValidatorResult Result { get; set; }
        public string Message { get; set; }
        public string Validator { get; set; }
        public string ItemName { get; set; }
        /// <summary>
        /// Item and field ids are plain strings, so their format is not checked here.
        /// </summary>
        public string ItemId { get; set; }
        public string FieldId { get; set; }
    }

    [PreserveNames]
    public class SiteDto
    {
        public string Name { get; set; }
    }

    [PreserveNames]
    public class ResolvePageResult
    {
        public ItemDescriptor PageItem { get; set; }
        public SiteDto Site { get; set; }
        public ComponentsProviderSettings ComponentsProviderSettings { get; set; }
        public string EditUrl { get; set; }
        public string PreviewUrl { get; set; }
    }

    [PreserveNames]
    public class StatusMessage
    {
        public string Message { get; set; }
        public string Code { get; set; }
        /// <summary>
        /// Plain string; StatusMessageSeverity below holds the three lowercase values.
        /// </summary>
        public string Severity { get; set; }
    }

    [PreserveNames]
    public class SystemStatus
    {
        public List<StatusMessage> Messages { get; set; }
        /// <summary>
        /// Independent of Messages; an empty or null list says nothing about this flag.
        /// </summary>
        public bool SettingsExist { get; set; }
    }

    /// <summary>
    /// Static string fields rather than an enum, so severities travel as plain lowercase text in
    /// the string-typed Severity property.
    /// </summary>
    public static class StatusMessageSeverity
    {
        public static string Info = "info";
        public static string Warning = "warning";
        public static string Error = "error";
    }

    [PreserveNames]
    public class ContentEditorWarning
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public bool IsExclusive { get; set; }
        public string Icon { get; set; }
    }

    [PreserveNames]
    public class WorkspaceSettingsDto
    {
        public string Id { get; set; }
        /// <summary>
        /// Starts as an empty list, so an unfilled instance serializes Sidebars as [] rather than
        /// null.
        /// </summary>
        public List<string> Sidebars { get; set; } = new List<string>();
    }
}
