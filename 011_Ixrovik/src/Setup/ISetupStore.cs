/*
 * Plain data-transfer shapes for the setup surface. The request objects carry what a caller sends
 * to create, update, delete, test or copy providers, models, agents, JavaScript tools, MCP
 * servers, AI quotas and embeddings or validation settings, and the DTOs carry what comes back.
 * Apart from SetupStoreException, the classes hold no logic beyond property initializers: a few
 * lists start empty, and quota limits start at -1. SetupStoreException fills in fallback values
 * when its arguments are null.
 */
using System;
using System.Collections.Generic;
using Ixrovik.Settings;

namespace Ixrovik.Setup
{
	public class ProviderTypeDto
	{
		public string ProviderId { get; set; }
		public string DisplayName { get; set; }
		public string DefaultBaseUrl { get; set; }
		public bool IsStaticCatalog { get; set; }
	}

	/// <summary>
	/// Type and Name sit beside three ways of reaching the provider (API key, connection string,
	/// base URL). Nothing here requires any of them to be set, so that rule lies with whoever
	/// consumes the request.
	/// </summary>
	public class CreateProviderRequest
	{
		public string Type { get; set; }
		public string Name { get; set; }
		public string ApiKey { get; set; }
		public string ConnectionString { get; set; }
		public string BaseUrl { get; set; }
	}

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

	public class CreateMcpServerRequest
	{
		public string Name { get; set; }
		public string Type { get; set; }
		public string Url { get; set; }
		public string AuthToken { get; set; }
		public string ConnectionStringName { get; set; }
	}

	public class AiQuotaDto
	{
		public string Id { get; set; }
		public string Key { get; set; }
		/// <summary>
		/// Starts as an empty list, so a newly constructed quota never has a null Roles.
		/// </summary>
		public List<string> Roles { get; set; } = new List<string>();
		public int SortOrder { get; set; }
		public bool IsDefault { get; set; }
		/// <summary>
		/// Cost limits default to -1 rather than 0, which keeps an untouched limit distinct from
		/// one deliberately set to zero. The three image counts below use the same -1 default.
		/// </summary>
		public decimal TotalCost { get; set; } = -1m;
		public decimal DailyCost { get; set; } = -1m;
		public decimal MonthlyCost { get; set; } = -1m;
		public long TotalImages { get; set; } = -1;
		public long DailyImages { get; set; } = -1;
		public long MonthlyImages { get; set; } = -1;
	}

	/// <summary>
	/// Unlike AiQuotaDto, every limit and the sort order are nullable here, so a request can leave
	/// a value out instead of sending -1 or 0. Roles has no initializer and can be null.
	/// </summary>
	public class SaveAiQuotaRequest
	{
		public string Id { get; set; }
		public string Key { get; set; }
		public List<string> Roles { get; set; }
		public decimal? TotalCost { get; set; }
		public decimal? DailyCost { get; set; }
		public decimal? MonthlyCost { get; set; }
		public long? TotalImages { get; set; }
		public long? DailyImages { get; set; }
		public long? MonthlyImages { get; set; }
		public int? SortOrder { get; set; }
	}

	public class DeleteAiQuotaRequest
	{
		public string Id { get; set; }
	}

	public class DeleteJavaScriptToolRequest
	{
		/// <summary>
		/// The tool is addressed by Guid here, whereas JavaScriptToolDto exposes its Id as a
		/// string, so that string must be parsed before building this request.
		/// </summary>
		public Guid JavaScriptToolId { get; set; }
	}

	public class ResetJavaScriptToolAgentRequest
	{
		public Guid JavaScriptToolId { get; set; }
	}

	public class SetEmbeddingsConfigRequest
	{
		public string ModelId { get; set; }
		public string ProviderId { get; set; }
		/// <summary>
		/// All tuning values are nullable, so a request can leave any of them unset.
		/// </summary>
		public int? Dimensions { get; set; }
		public int? InputsPerRequest { get; set; }
		public int? ConcurrentRequests { get; set; }
		public int? MaxInputTokens { get; set; }
	}

	public class SetValidationConfigRequest
	{
		public string ModelId { get; set; }
	}

	public class GetEmbeddingsConfigResponse
	{
		public string ModelId { get; set; }
		public int? Dimensions { get; set; }
		/// <summary>
		/// In the response only Dimensions stays nullable. The batching, concurrency and token
		/// limits are plain ints, so the response always carries a number for them even when the
		/// request left them null.
		/// </summary>
		public int InputsPerRequest { get; set; }
		public int ConcurrentRequests { get; set; }
		public int MaxInputTokens { get; set; }
	}

	public class GetValidationConfigResponse
	{
		public string ModelId { get; set; }
	}

	public class SearchSettingsInfoResponse
	{
		public bool Exists { get; set; }
		public string ItemId { get; set; }
	}

	public class CreateModelRequest
	{
		public string TemplateType { get; set; }
		public string ModelName { get; set; }
		public string ItemName { get; set; }
		public string ProviderId { get; set; }
		public ModelPricingDto Pricing { get; set; }
	}

	public class TestProviderConnectionRequest
	{
		public string ProviderId { get; set; }
		public string Type { get; set; }
		public string ApiKey { get; set; }
		public string ConnectionString { get; set; }
		public string BaseUrl { get; set; }
	}

	public class ProviderConnectionTestResult
	{
		/// <summary>
		/// The nullable fields let a result omit a status code, model count or configuration flag
		/// instead of reporting 0 or false as if measured.
		/// </summary>
		public bool Success { get; set; }
		public string Message { get; set; }
		public string SecretSource { get; set; }
		public string ConnectionStringName { get; set; }
		public bool? ConnectionStringConfigured { get; set; }
		public string BaseUrl { get; set; }
		public string ProbeUrl { get; set; }
		public int? HttpStatusCode { get; set; }
		public int? ModelCount { get; set; }
		public long DurationMs { get; set; }
	}

	public class DuplicateModelRequest
	{
		public string ModelId { get; set; }
		public string Key { get; set; }
	}

	public class DeleteModelRequest
	{
		public string ModelId { get; set; }
	}

	public class ProviderDto
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string Type { get; set; }
		public string BaseUrl { get; set; }
		public string ConnectionStringName { get; set; }
		/// <summary>
		/// Exposes only whether an API key is present; the DTO has no property that carries the key
		/// itself.
		/// </summary>
		public bool HasApiKey { get; set; }
		public string SecretSource { get; set; }
		public bool? ConnectionStringConfigured { get; set; }
	}

	public class UpdateProviderRequest
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string BaseUrl { get; set; }
		public string ConnectionString { get; set; }
		/// <summary>
		/// Only the API key uses PatchValue&lt;string&gt;; the other fields are plain strings. Its
		/// change semantics therefore come from that wrapper type rather than from null.
		/// </summary>
		public PatchValue<string> ApiKey { get; set; }
	}

	public class UpdateModelSettingsRequest
	{
		public string Id { get; set; }
		public string Key { get; set; }
		public string ProviderId { get; set; }
		public string ModelName { get; set; }
		public string ReasoningEffort { get; set; }
		public string SupportedReasoningLevels { get; set; }
		public string ServiceTier { get; set; }
		/// <summary>
		/// The flags and limits are nullable to allow a partial update, while ModelDto reports
		/// SupportsImageInput as a plain bool.
		/// </summary>
		public bool? SupportsImageInput { get; set; }
		public int? MaxResponseTokens { get; set; }
		public int? MaxContextWindowTokens { get; set; }
		public Dictionary<string, string> AdditionalParameters { get; set; }
		public List<string> Providers { get; set; }
		public ModelPricingDto Pricing { get; set; }
	}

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
		public string ReasoningEffort { get; set; }
		public List<string> Providers { get; set; }
		public Dictionary<string, string> AdditionalParameters { get; set; }
		public string SupportedReasoningLevels { get; set; }
		public bool SupportsImageInput { get; set; }
		public string ServiceTier { get; set; }
	}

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
		public string SvgIcon { get; set; }
	}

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

	public class JavaScriptToolAgentResponse
	{
		public Guid JavaScriptToolId { get; set; }
		public Guid AgentId { get; set; }
		public Guid? ProfileId { get; set; }
		public string ProfileName { get; set; }
		public bool Created { get; set; }
	}

	public class CopyResultDto
	{
		/// <summary>
		/// AppliedKeys starts empty so keys can be appended without a null check; the created and
		/// updated counts are tracked separately.
		/// </summary>
		public List<string> AppliedKeys { get; set; } = new List<string>();
		public int CreatedCount { get; set; }
		public int UpdatedCount { get; set; }
	}

	public class UpsertProviderModelsRequest
	{
		public string ProviderId { get; set; }
		public string Mode { get; set; }
		/// <summary>
		/// Mode is a free-form string, and SelectedModelIds defaults to an empty list, so a new
		/// request always has a list to iterate.
		/// </summary>
		public List<string> SelectedModelIds { get; set; } = new List<string>();
	}

	public class UpsertProviderModelsResult
	{
		public int CreatedCount { get; set; }
		public int UpdatedCount { get; set; }
		public int SkippedCount { get; set; }
		public List<string> Errors { get; set; } = new List<string>();
		public string ResolvedProviderType { get; set; }
	}

	public class StatusSummaryDto
	{
		public bool HasProviders { get; set; }
		public bool HasModels { get; set; }
		public bool HasEmbeddingsModels { get; set; }
		public bool HasEmbeddingsConfigured { get; set; }
	}

	/// <summary>
	/// Derives from InvalidOperationException, so handlers for that type also catch it. With both
	/// arguments null, Message becomes "The Ixrovik settings store is unavailable.", DiagnosticCode
	/// becomes "settings-store-unavailable" and Remediation becomes an empty string. With a
	/// remediation of "Check the connection string", that text becomes both Message and
	/// Remediation.
	/// </summary>
	public sealed class SetupStoreException : InvalidOperationException
	{
		public SetupStoreException(string diagnosticCode, string remediation)
			: base(remediation ?? "The Ixrovik settings store is unavailable.")
		{
			DiagnosticCode = diagnosticCode ?? "settings-store-unavailable";
			Remediation = remediation ?? string.Empty;
		}

		public string DiagnosticCode { get; }
		public string Remediation { get; }
	}
}
