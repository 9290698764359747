using Ixrovik.Setup.ModelCatalog;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Setup
{
    /// <summary>
    /// Service for Ixrovik setup wizard operations
    /// </summary>
    public interface ISetupWizardService
    {
        /// <summary>
        /// Ensures the settings items exist
        /// </summary>
        Task<CopyResultDto> EnsureSettingsAsync();

        /// <summary>
        /// Gets list of installed providers
        /// </summary>
        /// <returns>List of installed providers with their configuration</returns>
        Task<List<ProviderDto>> GetProvidersAsync();

        /// <summary>
        /// Creates a new provider item
        /// </summary>
        /// <param name="request">Request containing provider configuration</param>
        /// <returns>Sitecore item path of created provider</returns>
        Task<string> CreateProviderAsync(CreateProviderRequest request);

        /// <summary>
        /// Deletes a provider and all its associated models from Sitecore.
        /// </summary>
        /// <param name="providerId">GUID of the provider item to delete</param>
        /// <returns>Task completing when deletion is complete</returns>
        Task DeleteProviderAsync(string providerId);

        /// <summary>
        /// Fetches all installed model items from Sitecore
        /// </summary>
        /// <returns>List of all installed model items</returns>
        Task<List<ModelDto>> GetInstalledModelsAsync();

        /// <summary>
        /// Copies selected models from catalog to Sitecore
        /// </summary>
        /// <param name="request">Request containing list of models to install</param>
        /// <returns>Result with counts and reasons for failed copies</returns>
        Task<CopyResultDto> CopyModelsAsync(CopyModelsRequest request);

        /// <summary>
        /// Updates a model's settings.
        /// </summary>
        /// <param name="request">Request containing model ID and settings to update</param>
        /// <returns>Task completing when update is complete</returns>
        Task UpdateModelAsync(UpdateModelRequest request);

        /// <summary>
        /// Creates a new model in Sitecore under the specified provider
        /// </summary>
        /// <param name="request">Request containing model information to create</param>
        /// <returns>Task completing when creation is complete</returns>
        Task<string> CreateModelAsync(CreateModelRequest request);

        /// <summary>
        /// Creates a new agent in Sitecore
        /// </summary>
        /// <param name="request">Request containing agent information to create</param>
        /// <returns>Task completing when creation is complete</returns>
        Task<string> CreateAgentAsync(CreateAgentRequest request);

        /// <summary>
        /// Gets list of agents already installed in Sitecore
        /// </summary>
        Task<List<AgentDto>> GetInstalledAgentsAsync();

        /// <summary>
        /// Gets list of JavaScript tools.
        /// </summary>
        Task<List<JavaScriptToolDto>> GetJavaScriptToolsAsync();

        /// <summary>
        /// Creates a JavaScript tool.
        /// </summary>
        Task<string> CreateJavaScriptToolAsync(CreateJavaScriptToolRequest request);

        /// <summary>
        /// Deletes a JavaScript tool item.
        /// </summary>
        Task DeleteJavaScriptToolAsync(System.Guid javaScriptToolId);

        /// <summary>
        /// Gets list of chat models.
        /// </summary>
        Task<List<ModelDto>> GetChatModelsAsync();

        /// <summary>
        /// Gets list of embeddings models.
        /// </summary>
        Task<List<ModelDto>> GetEmbeddingsModelsAsync();

        /// <summary>
        /// Gets list of image generation models.
        /// </summary>
        Task<List<ModelDto>> GetImageModelsAsync();

        /// <summary>
        /// Configures the embeddings system.
        /// </summary>
        /// <param name="request">Request containing the embeddings configuration</param>
        /// <returns>Task completing when configuration is complete</returns>
        Task SetEmbeddingsConfigAsync(SetEmbeddingsConfigRequest request);

        /// <summary>
        /// Gets the current embeddings configuration.
        /// </summary>
        Task<GetEmbeddingsConfigResponse> GetEmbeddingsConfigAsync();

        /// <summary>
        /// Configures the global validation settings item.
        /// </summary>
        Task SetValidationConfigAsync(SetValidationConfigRequest request);

        /// <summary>
        /// Gets the current global validation configuration.
        /// </summary>
        Task<GetValidationConfigResponse> GetValidationConfigAsync();

        /// <summary>
        /// Gets search settings information.
        /// </summary>
        Task<SearchSettingsInfoResponse> GetSearchSettingsInfoAsync();

        /// <summary>
        /// Creates the search settings item.
        /// </summary>
        Task<string> CreateSearchSettingsItemAsync();

        /// <summary>
        /// Creates the settings item.
        /// </summary>
        Task<string> CreateSettingsItemAsync();

        /// <summary>
        /// Sets the default models for AI features
        /// </summary>
        /// <param name="request">Request containing model IDs for each feature</param>
        /// <returns>Task completing when settings are saved</returns>
        Task SetDefaultModelsAsync(SetDefaultModelsRequest request);

        /// <summary>
        /// Gets the current default models for AI features
        /// </summary>
        /// <returns>Object containing default model IDs for each feature</returns>
        Task<SetDefaultModelsRequest> GetDefaultModelsAsync();

        /// <summary>
        /// Marks the setup wizard as completed in settings
        /// </summary>
        /// <returns>Task completing when settings are saved</returns>
        Task CompleteSetupAsync();

        /// <summary>
        /// Checks if settings have been initialized
        /// </summary>
        Task<bool> GetSettingsExistsAsync();

        /// <summary>
        /// Gets the models of a provider together with their local installation state.
        /// </summary>
        /// <param name="providerId">GUID of the provider Sitecore item</param>
        /// <returns>List of ProviderModelDto</returns>
        Task<List<Ixrovik.Setup.ModelCatalog.ProviderModelDto>> GetProviderModelsAsync(string providerId);

        /// <summary>
        /// Replaces the models for a provider with the supplied list.
        /// </summary>
        Task<UpsertProviderModelsResult> UpsertProviderModelsAsync(UpsertProviderModelsRequest request);

        /// <summary>
        /// Returns the list of supported provider types.
        /// </summary>
        List<ProviderTypeDto> GetProviderTypes();

        /// <summary>
        /// Gets list of ToolFunction items.
        /// </summary>
        Task<List<ToolFunctionDto>> GetToolFunctionsAsync();

        /// <summary>
        /// Gets list of ToolFunction items that originate from MCP providers.
        /// </summary>
        Task<List<ToolFunctionDto>> GetMcpToolFunctionsAsync();

        /// <summary>
        /// Synchronizes tool items from MCP providers.
        /// </summary>
        Task<UpdateToolsResult> UpdateMcpToolsAsync();

        /// <summary>
        /// Gets the configuration for a specific tool function.
        /// </summary>
        Task<ToolConfigurationDto> GetToolConfigurationAsync(string functionName);

        /// <summary>
        /// Applies setting values to a tool function.
        /// </summary>
        Task ApplyToolConfigurationAsync(ApplyToolConfigRequest request);

        /// <summary>
        /// Applies default setting values to installed tools.
        /// </summary>
        Task<ApplyDefaultsResult> ApplyToolDefaultsAsync();

        // --- Status Summary ---

        /// <summary>
        /// Returns a consolidated status summary covering all wizard steps in a single call.
        /// </summary>
        Task<StatusSummaryDto> GetStatusSummaryAsync();
    }
}
