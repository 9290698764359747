/*
 * Declares the asynchronous contract behind a setup wizard: settings creation and existence
 * checks, AI providers and their models, agents, JavaScript tools, MCP servers and their tool
 * functions, AI quotas, embeddings and validation model configuration, default models, a status
 * summary and setup completion. Every Create method, and DuplicateModelAsync, returns
 * Task<string>, while most deletes take a string id.
 */
using Ixrovik.Setup.ModelCatalog;

namespace Ixrovik.Setup;

public interface ISetupWizardService
{
    Task<CopyResultDto> EnsureSettingsAsync();
    Task<List<ProviderDto>> GetProvidersAsync();
    Task<string> CreateProviderAsync(CreateProviderRequest request);
    Task DeleteProviderAsync(string providerId);
    Task<ProviderConnectionTestResult> TestProviderConnectionAsync(TestProviderConnectionRequest request);
    Task<List<ModelDto>> GetInstalledModelsAsync();
    Task UpdateModelAsync(UpdateModelRequest request);
    Task UpdateProviderAsync(UpdateProviderRequest request);
    Task UpdateModelSettingsAsync(UpdateModelSettingsRequest request);
    Task<string> CreateModelAsync(CreateModelRequest request);
    Task<string> DuplicateModelAsync(DuplicateModelRequest request);
    Task DeleteModelAsync(string modelId);
    Task<string> CreateAgentAsync(CreateAgentRequest request);
    Task<List<AgentDto>> GetInstalledAgentsAsync();
    Task<List<JavaScriptToolDto>> GetJavaScriptToolsAsync();
    Task<string> CreateJavaScriptToolAsync(CreateJavaScriptToolRequest request);
    Task<string> CreateMcpServerAsync(CreateMcpServerRequest request);
    Task<List<AiQuotaDto>> GetAiQuotasAsync();
    /// <summary>
    /// CreateAiQuotaAsync and UpdateAiQuotaAsync share the SaveAiQuotaRequest type, so one request
    /// shape serves both insert and update.
    /// </summary>
    Task<string> CreateAiQuotaAsync(SaveAiQuotaRequest request);
    Task UpdateAiQuotaAsync(SaveAiQuotaRequest request);
    Task DeleteAiQuotaAsync(string quotaId);
    /// <summary>
    /// This delete keys by Guid, unlike the provider, model and quota deletes, which take string
    /// ids.
    /// </summary>
    Task DeleteJavaScriptToolAsync(Guid javaScriptToolId);
    Task<List<ModelDto>> GetChatModelsAsync();
    Task<List<ModelDto>> GetSearchValidationModelsAsync();
    Task<List<ModelDto>> GetEmbeddingsModelsAsync();
    Task SetEmbeddingsConfigAsync(SetEmbeddingsConfigRequest request);
    Task<GetEmbeddingsConfigResponse> GetEmbeddingsConfigAsync();
    Task SetValidationConfigAsync(SetValidationConfigRequest request);
    Task<GetValidationConfigResponse> GetValidationConfigAsync();
    Task<SearchSettingsInfoResponse> GetSearchSettingsInfoAsync();
    Task<string> CreateSearchSettingsItemAsync();
    Task<string> CreateSettingsItemAsync();
    Task SetDefaultModelsAsync(SetDefaultModelsRequest request);
    /// <summary>
    /// Returns the same SetDefaultModelsRequest type that SetDefaultModelsAsync accepts, so a value
    /// read here can be passed back unchanged.
    /// </summary>
    Task<SetDefaultModelsRequest> GetDefaultModelsAsync();
    Task CompleteSetupAsync();
    Task<bool> GetSettingsExistsAsync();
    Task<List<ProviderModelDto>> GetProviderModelsAsync(string providerId);
    Task<UpsertProviderModelsResult> UpsertProviderModelsAsync(UpsertProviderModelsRequest request);
    /// <summary>
    /// GetProviderTypes is the only synchronous member; it returns the list directly rather than a
    /// Task.
    /// </summary>
    List<ProviderTypeDto> GetProviderTypes();
    Task<List<ToolFunctionDto>> GetMcpToolFunctionsAsync();
    Task<UpdateToolsResult> UpdateMcpToolsAsync();
    Task<StatusSummaryDto> GetStatusSummaryAsync();
}
