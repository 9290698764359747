/*
 * These are plain request and response shapes for the setup features. They cover providers, models
 * and pricing, agents, JavaScript tools, embeddings and validation settings, and a status summary.
 * Every class holds only auto-properties and has no behaviour. They default to null, false, zero
 * or Guid.Empty unless set. The exceptions are the three collection properties, which start out as
 * empty lists.
 */
namespace Ixrovik.Setup
{
    /// <summary>
    /// IsStaticCatalog is a plain flag, and nothing in this class derives it. DefaultBaseUrl is a
    /// string with no default value here.
    /// </summary>
    public class ProviderTypeDto
    {
        public string ProviderId { get; set; }
        public string DisplayName { get; set; }
        public string DefaultBaseUrl { get; set; }
        public bool IsStaticCatalog { get; set; }
    }

    /// <summary>
    /// ApiKey, ConnectionString and BaseUrl are separate optional strings. Nothing here says which
    /// of them a given Type needs.
    /// </summary>
    public class CreateProviderRequest
    {
        public string Type { get; set; }
        public string Name { get; set; }
        public string ApiKey { get; set; }
        public string ConnectionString { get; set; }
        public string BaseUrl { get; set; }
    }

    /// <summary>
    /// Models starts as an empty list, so an instance built in code can be added to without a null
    /// check.
    /// </summary>
    public class CopyModelsRequest
    {
        public System.Collections.Generic.List<ModelSelection> Models { get; set; } = new System.Collections.Generic.List<ModelSelection>();
    }

    /// <summary>
    /// Each selection pairs a source model key with the provider it applies to. A list can repeat
    /// the same key for different providers.
    /// </summary>
    public class ModelSelection
    {
        public string SourceModelKey { get; set; }
        public string ProviderId { get; set; }
    }

    public class UpdateModelRequest
    {
        public string ModelId { get; set; }
        public string SourceModelKey { get; set; }
    }

    public class CreateAgentRequest
    {
        public string Name { get; set; }
    }

    public class CreateJavaScriptToolRequest
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// An unset JavaScriptToolId is Guid.Empty, because Guid is a value type.
    /// </summary>
    public class DeleteJavaScriptToolRequest
    {
        public System.Guid JavaScriptToolId { get; set; }
    }

    /// <summary>
    /// The same default holds here: a request built without an id carries Guid.Empty.
    /// </summary>
    public class ResetJavaScriptToolAgentRequest
    {
        public System.Guid JavaScriptToolId { get; set; }
    }

    public class SetEmbeddingsConfigRequest
    {
        public string ModelId { get; set; }
        public string ProviderId { get; set; }
    }

    public class SetValidationConfigRequest
    {
        public string ModelId { get; set; }
    }

    public class GetEmbeddingsConfigResponse
    {
        public string ModelId { get; set; }
    }

    public class GetValidationConfigResponse
    {
        public string ModelId { get; set; }
    }

    /// <summary>
    /// ItemId is a string and may be null when Exists is false. Nothing here enforces that the two
    /// fields agree.
    /// </summary>
    public class SearchSettingsInfoResponse
    {
        public bool Exists { get; set; }
        public string ItemId { get; set; }
    }

    /// <summary>
    /// Pricing is optional, and a null value carries no prices at all.
    /// </summary>
    public class CreateModelRequest
    {
        public string TemplateType { get; set; }
        public string ModelName { get; set; }
        public string ItemName { get; set; }
        public string ProviderId { get; set; }
        public ModelPricingDto Pricing { get; set; }
    }

    public class ProviderDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string BaseUrl { get; set; }
    }

    /// <summary>
    /// MaxContextWindowTokens and MaxResponseTokens are nullable, so an unknown limit is null
    /// rather than zero. ParentId and ProviderId are kept as strings, not GUIDs.
    /// </summary>
    public class ModelDto
    {
        public string Id { get; set; }
        public string ParentId { get; set; }
        public string Key { get; set; }
        public string ItemName { get; set; }
        public string Name { get; set; }
        public string TemplateType { get; set; }
        public string ProviderId { get; set; }
        public string ProviderName { get; set; }
        public string Status { get; set; }
        public ModelPricingDto Pricing { get; set; }
        public int? MaxContextWindowTokens { get; set; }
        public int? MaxResponseTokens { get; set; }
    }

    /// <summary>
    /// Every price is a nullable decimal per million tokens, so null means "not given" and is kept
    /// apart from a real price of 0. ProviderPricingJson holds any extra pricing as a raw JSON
    /// string, and nothing here parses it.
    /// </summary>
    public class ModelPricingDto
    {
        public decimal? InputCostPerMillionTokens { get; set; }
        public decimal? OutputCostPerMillionTokens { get; set; }
        public decimal? CachedInputCostPerMillionTokens { get; set; }
        public decimal? CacheWriteCostPerMillionTokens { get; set; }
        public decimal? BatchInputCostPerMillionTokens { get; set; }
        public decimal? InputTextTokenCostPerMillion { get; set; }
        public decimal? InputImageTokenCostPerMillion { get; set; }
        public decimal? OutputImageTokenCostPerMillion { get; set; }
        public string ProviderPricingJson { get; set; }
    }

    /// <summary>
    /// IsMandatory and NeedsConfiguration are independent flags. DefaultModel is free text with no
    /// link to ModelDto enforced here.
    /// </summary>
    public class AgentDto
    {
        public string Id { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public bool IsMandatory { get; set; }
        public bool NeedsConfiguration { get; set; }
        public string DefaultModel { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// HasSchema and HasApprovalScript are booleans only. The schema and script text are not part
    /// of this shape.
    /// </summary>
    public class JavaScriptToolDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Path { get; set; }
        public bool HasSchema { get; set; }
        public bool HasApprovalScript { get; set; }
        public bool NeedsConfiguration { get; set; }
    }

    /// <summary>
    /// ProfileId is nullable, so a response can have no profile, while both GUID ids are always
    /// present as values. Created tells a new agent apart from one that already existed.
    /// </summary>
    public class JavaScriptToolAgentResponse
    {
        public System.Guid JavaScriptToolId { get; set; }
        public System.Guid AgentId { get; set; }
        public System.Guid? ProfileId { get; set; }
        public string ProfileName { get; set; }
        public bool Created { get; set; }
    }

    /// <summary>
    /// AppliedKeys starts empty, and its length is not tied to CreatedCount plus UpdatedCount by
    /// anything here.
    /// </summary>
    public class CopyResultDto
    {
        public int CreatedCount { get; set; }
        public int UpdatedCount { get; set; }
        public System.Collections.Generic.List<string> AppliedKeys { get; set; } = new System.Collections.Generic.List<string>();
    }

    /// <summary>
    /// Mode is a free string with no values defined here. SelectedModelIds starts as an empty list.
    /// </summary>
    public class UpsertProviderModelsRequest
    {
        public string ProviderId { get; set; }
        public string Mode { get; set; }
        public System.Collections.Generic.List<string> SelectedModelIds { get; set; } = new System.Collections.Generic.List<string>();
    }

    /// <summary>
    /// Errors starts empty, so callers can append messages while the counts are tallied.
    /// </summary>
    public class UpsertProviderModelsResult
    {
        public int CreatedCount { get; set; }
        public int UpdatedCount { get; set; }
        public int SkippedCount { get; set; }
        public System.Collections.Generic.List<string> Errors { get; set; } = new System.Collections.Generic.List<string>();
    }

    /// <summary>
    /// All four flags are separate booleans. HasEmbeddingsConfigured is not derived from
    /// HasEmbeddingsModels here.
    /// </summary>
    public class StatusSummaryDto
    {
        public bool HasProviders { get; set; }
        public bool HasModels { get; set; }
        public bool HasEmbeddingsModels { get; set; }
        public bool HasEmbeddingsConfigured { get; set; }
    }
}
