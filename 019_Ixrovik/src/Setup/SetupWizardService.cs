/*
 * Runs the Sitecore side of a setup wizard for Ixrovik in the master database. It builds the
 * settings item and its fixed set of child folders, records AI providers, installs chat,
 * embeddings and image models, manages agent profiles, JavaScript tools and tool-function field
 * settings, and stores the default, embeddings and validation model choices. Most methods first
 * resolve the settings root through GetSettingsRootItem, then read or write items below it,
 * wrapping each write in a SecurityDisabler and one BeginEdit/EndEdit pair. Items that must be
 * found again later get IDs hashed with UUIDv5 under one fixed namespace, so they can be looked up
 * by ID without storing a mapping. Sitecore work runs synchronously and is handed back as
 * completed tasks; the provider model catalog and MCP tool discovery are the calls that are really
 * awaited.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Ai;
using Ixrovik.Ai.Mcp;
using Ixrovik.Ai.Functions;
using Ixrovik.Licensing;
using Ixrovik.Search;
using Ixrovik.Setup;
using Ixrovik.Setup.ModelCatalog;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Data.Fields;
using Sitecore.Data.Managers;
using Sitecore.SecurityModel;
using Sitecore.Configuration;

namespace Ixrovik.Setup
{
    /// <summary>
    /// Service for handling setup wizard data operations
    /// </summary>
    public class SetupWizardService : ISetupWizardService
    {
        // Settings root path (container path)
        private const string SetupRootPath = "/sitecore/system/Ixrovik/Setup";
        private const string SystemAgentProfilesPath = "/sitecore/system/Ixrovik/System/System Agent Profiles";
        
        // Folder names
        private const string SettingsItemName = "Settings";
        /// <summary>
        /// These names are looked up as exact direct-child names of the settings item
        /// (Children[name]), so they must equal the names in SettingsChildren.
        /// AgentProfilesFolderName and AiToolsFolderName also serve as keys into that table when a
        /// missing folder has to be created.
        /// </summary>
        private const string AiProvidersFolderName = "Ai Providers";
        private const string AiModelsFolderName = "Ai Models";
        private const string AgentProfilesFolderName = "Agent Profiles";
        private const string AiToolsFolderName = "Ai Tools";
        private const string ProjectTemplatesFolderName = "Project Templates";

        // Namespace GUID for deterministic UUIDv5 generation — must never change
        private static readonly Guid IxrovikSetupNamespace =
            new Guid("6fd9688a-3e0e-4d78-a27b-1f3b21355b3a");

        // Fixed ID of the settings item created by the wizard.
        private static readonly ID IxrovikSettingsItemId =
            ID.Parse("{a2f3c168-bb28-41ff-9673-ee7f3cc624af}");

        // Direct children of the settings item, with their templates and sort order.
        private static readonly (string name, ID templateId, int sortOrder)[] SettingsChildren =
        {
            ("Agent Profiles",    ID.Parse("{4298ab78-2aaa-4d5f-bb3a-0bd321b86063}"),   0),
            ("Agent Skills",      ID.Parse("{8c9f20d5-f0f8-47da-bb8b-2c55dca2c1fe}"), 100),
            ("Ai Models",         ID.Parse("{e5f6a7b8-9c0d-1e2f-3a4b-5c6d7e8f9a0b}"), 200),
            ("Ai Providers",      ID.Parse("{4592f2e0-06e4-470e-9820-7fd4ea148e00}"), 300),
            ("Ai Tools",          ID.Parse("{7e3f9d9d-8e84-4e57-b12e-6e9c99d4fd11}"), 400),
            ("Comment Tags",      ID.Parse("{d4e5f6a7-b8c9-0123-defa-456789012345}"), 500),
            ("Custom Commands",   ID.Parse("{a8f1e2d3-b4c5-6d7e-8f90-1a2b3c4d5e6f}"), 600),
            ("Page Wizards",      ID.Parse("{83f9e902-2c0b-4aec-9a66-aa03dc01ef1f}"), 800),
            ("Project Templates", ID.Parse("{0660a053-14c1-4713-84d3-c060abc628a4}"), 900),
            ("Reviews",           ID.Parse("{129286d3-88dd-4662-800c-36ec552dd69b}"), 1000),
            ("Search",            ID.Parse("{40e5adde-0995-4328-9a61-8b817a875b73}"), 1100),
            ("Text Completion",   ID.Parse("{64e927d5-d4f5-4eec-8416-0cbbfe23320e}"), 1200),
            ("Translation",       ID.Parse("{b1e40cfe-6e36-4a0e-a49e-19c10b2127b7}"), 1300),
            ("User Manual",       ID.Parse("{d064ae4a-1554-42a3-8669-0d2c034ff993}"), 1400),
        };
        
        // Template ID for model category folders
        private static readonly ID ModelFolderTemplateId = ID.Parse("{e5f6a7b8-9c0d-1e2f-3a4b-5c6d7e8f9a0b}"); // Ai Models folder template
        
        // Ai Models folder template ID
        private static readonly ID AiModelsFolderTemplateId = ID.Parse("{e5f6a7b8-9c0d-1e2f-3a4b-5c6d7e8f9a0b}"); // Ai Models folder template
        
        // Ai Providers folder template ID
        private static readonly ID AiProvidersFolderTemplateId = ID.Parse("{4592f2e0-06e4-470e-9820-7fd4ea148e00}"); // Ai Providers folder template

        // Tool folder template ID
        private static readonly ID ToolFolderTemplateId = BaseAgentFunction.ToolFolderTemplateId;

        // Base tool fields inherited from Ixrovik Tool Base Template — excluded from configurable field list
        private static readonly HashSet<string> BaseToolFieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Function Name",
            "Label",
            "Description"
        };

        private readonly ITraceLog _traceLog;
        private readonly IxrovikSettings _ixrovikSettings;
        private readonly IAiProviderSecretResolver _aiProviderSecretResolver;
        private readonly AiProviderTypeResolver _providerTypeResolver;
        /// <summary>
        /// Registered provider type definitions, matched on ProviderId: by exact, case-sensitive
        /// comparison in CreateProviderAsync and ignoring case in the model catalog methods.
        /// </summary>
        private readonly IEnumerable<IAiProviderType> _providerTypes;
        /// <summary>
        /// Drives the tool listing and configuration methods: each function's FunctionName is
        /// hashed into the ID of its tool item, so a function counts as installed exactly when
        /// master holds an item with that ID.
        /// </summary>
        private readonly IEnumerable<IAgentFunction> _agentFunctions;
        private readonly McpService _mcpService;
        private readonly LicenseService _licenseService;

        /// <summary>
        /// Dependencies are stored as given. Only _licenseService is null-checked before use (in
        /// CompleteSetupAsync); every other field is dereferenced directly by the methods that need
        /// it.
        /// </summary>
        public SetupWizardService(
            ITraceLog traceLog,
            IxrovikSettings ixrovikSettings,
            IAiProviderSecretResolver aiProviderSecretResolver,
            McpService mcpService,
            LicenseService licenseService,
            AiProviderTypeResolver providerTypeResolver,
            IEnumerable<IAiProviderType> providerTypes,
            IEnumerable<IAgentFunction> agentFunctions)
        {
            _traceLog = traceLog;
            _ixrovikSettings = ixrovikSettings;
            _aiProviderSecretResolver = aiProviderSecretResolver;
            _providerTypeResolver = providerTypeResolver;
            _providerTypes = providerTypes;
            _agentFunctions = agentFunctions;
            _mcpService = mcpService;
            _licenseService = licenseService;
        }
        
        /// <summary>
        /// Get the global Ixrovik Settings item as the single settings root.
        /// </summary>
        private Item GetSettingsRootItem()
        {
            // Asks the settings helper for every settings item under the master root and takes the
            // first one. Most callers treat null as "setup not done" and either return an empty
            // result or throw; the tool methods instead fall back to the master database directly.
            var database = Factory.GetDatabase("master");

            // Only the global "Ixrovik.Settings" item is supported.
            var rootItem = database?.GetRootItem();
            var settingsItems = _ixrovikSettings.GetIxrovikSettingsItems(rootItem);
            return settingsItems?.FirstOrDefault();
        }
        
        /// <summary>
        /// Determine provider display name from provider type and model name
        /// </summary>
        private string GetProviderFolderName(string providerType, string modelName)
        {
            // Normalize model name to lowercase for comparison
            if (string.IsNullOrEmpty(modelName))
                modelName = "";
            
            // Model-name hints are checked before the provider type, so model "gpt-x" with type
            // "Anthropic" still yields "OpenAI". The type is consulted only when no hint matches,
            // and anything unrecognised, including an empty name and an empty type, falls through
            // to "OpenAI". For example, type "vertex" with model "model-x" gives "Google Vertex
            // AI".
            var normalizedModelName = modelName.ToLowerInvariant();
            
            // Check model name patterns for provider hints (but be careful not to override explicit provider types)
            if (normalizedModelName.StartsWith("claude") || normalizedModelName.Contains("anthropic"))
                return "Anthropic";
            if (normalizedModelName.StartsWith("gpt") || normalizedModelName.Contains("openai"))
                return "OpenAI";

            // Check provider type
            if (!string.IsNullOrEmpty(providerType))
            {
                if (providerType.Equals("OpenRouter", StringComparison.OrdinalIgnoreCase))
                    return "OpenRouter";
                if (providerType.Equals("Google Vertex AI", StringComparison.OrdinalIgnoreCase) || 
                    providerType.Equals("Vertex", StringComparison.OrdinalIgnoreCase) ||
                    providerType.Equals("vertex", StringComparison.OrdinalIgnoreCase))
                    return "Google Vertex AI";
                if (providerType.Equals("OpenAI", StringComparison.OrdinalIgnoreCase) ||
                    providerType.Equals("Azure OpenAI", StringComparison.OrdinalIgnoreCase))
                    return "OpenAI";
                if (providerType.Equals("Anthropic", StringComparison.OrdinalIgnoreCase))
                    return "Anthropic";
            }

            // Default fallback based on model name
            return "OpenAI";
        }
        
        #region Settings

        /// <summary>
        /// Safe to run more than once, because EnsureSettingsChild returns any child already
        /// present by name. Only missing children are created, each with its hashed ID and its sort
        /// order from the table. Without a settings root nothing is created and an empty result
        /// comes back.
        /// </summary>
        public async Task<CopyResultDto> EnsureSettingsAsync()
        {
            var result = new CopyResultDto();

            var settingsRootItem = GetSettingsRootItem();
            if (settingsRootItem == null)
                return result;

            // The disabler turns off Sitecore item security for the whole loop, so creating
            // children does not depend on the caller's rights.
            using (new SecurityDisabler())
            {
                foreach (var (name, templateId, sortOrder) in SettingsChildren)
                {
                    EnsureSettingsChild(
                        settingsRootItem,
                        name,
                        templateId,
                        ComputeSettingsChildId(name),
                        sortOrder);
                }
            }

            return await Task.FromResult(result);
        }

        #endregion Settings

        #region Providers

        /// <summary>
        /// Get all configured AI Providers
        /// </summary>
        public async Task<List<ProviderDto>> GetProvidersAsync()
        {
            // Lists every direct child of the Ai Providers folder whose template name is exactly
            // "Ai Provider" and skips other items in the folder. A missing settings root or folder
            // yields an empty list, not an error.
            var settingsRootItem = GetSettingsRootItem();
            if (settingsRootItem == null)
                return new List<ProviderDto>();
            
            var providersFolder = settingsRootItem.Children[AiProvidersFolderName];
            if (providersFolder == null)
                return new List<ProviderDto>();
            
            var providers = new List<ProviderDto>();

            // Get all provider items (not only what is explicitly configured in settings)
            foreach (Item provider in providersFolder.Children)
            {
                if (provider == null || provider.TemplateName != "Ai Provider")
                    continue;

                var baseUrl = provider["API Base Url"] ?? "";
                var providerType = provider["Provider Type"];

                // Id is bare GUID text with no braces. This is the form DeleteProviderAsync parses
                // back with Guid.TryParse.
                providers.Add(new ProviderDto
                {
                    Id = provider.ID.Guid.ToString(),
                    Name = provider.Name,
                    Type = providerType,
                    BaseUrl = baseUrl
                });
            }
            
            return await Task.FromResult(providers);
        }
        
        /// <summary>
        /// Create a new AI Provider
        /// </summary>
        public async Task<string> CreateProviderAsync(CreateProviderRequest request)
        {
            // Creates one Ai Provider item named request.Name under the Ai Providers folder and
            // returns its GUID text. The folder is ensured before the template and credential
            // checks, so it exists afterwards even when the request is refused.
            var settingsRootItem = GetSettingsRootItem();
            if (settingsRootItem == null)
                throw new InvalidOperationException("Ixrovik settings root not found");
            
            var master = settingsRootItem.Database;
            var providersFolder = EnsureAiProvidersFolder(settingsRootItem);
            
            // Get the Ai Provider template
            var providerTemplateId = ID.Parse("{a6358b92-a9ea-4dd8-b4e1-7d6d3a3b9c40}");
            // The template is looked up by a fixed ID. If it is missing, the method stops before
            // anything is added to the folder.
            var providerTemplate = master.GetTemplate(providerTemplateId);
            if (providerTemplate == null)
                throw new InvalidOperationException("Ai Provider template not found. Template ID: {a6358b92-a9ea-4dd8-b4e1-7d6d3a3b9c40}");
            
            // Matches request.Type to a registered type by exact, case-sensitive ProviderId. No
            // match only means there is no default base URL, and an empty string is used in its
            // place.
            var providerType = _providerTypes.FirstOrDefault(p => p.ProviderId == request.Type);
            var defaultBaseUrl = providerType?.DefaultBaseUrl ?? "";

            // Either an API key or a connection string name is required.
            if (string.IsNullOrWhiteSpace(request?.ApiKey) && string.IsNullOrWhiteSpace(request?.ConnectionString))
                throw new InvalidOperationException("Either API key or connection string key is required");
            
            using (new SecurityDisabler())
            {
                // The item is created and all four fields are set in one edit under the disabler,
                // so the item is saved once with every value.
                var provider = providersFolder.Add(request.Name, providerTemplate);
                provider.Editing.BeginEdit();
                try
                {
                    provider["Provider Type"] = request.Type;
                    // A blank API key or connection string name is stored as empty, not as
                    // whitespace. The earlier check guarantees that at least one of the two is
                    // non-blank.
                    provider["API Key"] = string.IsNullOrWhiteSpace(request.ApiKey) ? string.Empty : request.ApiKey;
                    provider["Connection String Name"] = string.IsNullOrWhiteSpace(request.ConnectionString) ? string.Empty : request.ConnectionString;
                    // Only a null BaseUrl falls back to the type's default; an empty string is
                    // stored as it is. For example, BaseUrl "" is saved as "", while BaseUrl null
                    // with a matching type saves that type's DefaultBaseUrl.
                    provider["API Base Url"] = request.BaseUrl ?? defaultBaseUrl;
                }
                finally
                {
                    provider.Editing.EndEdit();
                }
                
                return await Task.FromResult(provider.ID.Guid.ToString());
            }
        }
        
        /// <summary>
        /// Delete an AI Provider item from Sitecore
        /// </summary>
        public async Task DeleteProviderAsync(string providerId)
        {
            // Checks run in this order: non-empty ID, settings root, providers folder, GUID
            // syntax, existing item, then location. Any failure throws before anything is deleted.
            if (string.IsNullOrEmpty(providerId))
                throw new ArgumentException("Provider ID is required", nameof(providerId));
            
            var settingsRootItem = GetSettingsRootItem();
            if (settingsRootItem == null)
                throw new InvalidOperationException("Ixrovik settings root not found");
            
            var master = settingsRootItem.Database;
            var providersFolder = settingsRootItem.Children[AiProvidersFolderName];
            if (providersFolder == null)
                throw new InvalidOperationException("Providers folder not found");
            
            // Parse the provider ID
            if (!Guid.TryParse(providerId, out var providerGuid))
                throw new ArgumentException("Invalid provider ID format", nameof(providerId));
            
            var providerIdObj = new ID(providerGuid);
            var provider = master.GetItem(providerIdObj);
            if (provider == null)
                throw new InvalidOperationException("Provider not found");
            
            // Ensure the provider is in the providers folder
            if (!provider.Paths.Path.StartsWith(providersFolder.Paths.Path, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Provider is not in the expected folder");
            
            // Reaching this point means the item's path begins with the providers folder path.
            // This keeps the delete inside that folder, so a valid GUID of some other item cannot
            // remove it.
            using (new SecurityDisabler())
            {
                provider.Delete();
            }
            
            await Task.CompletedTask;
        }
        
        #endregion Providers
        
        #region Models
        
        /// <summary>
        /// Lists the chat, embeddings and image model items under the settings Ai Models folder,
        /// chosen by exact template name, in enumeration order. Every entry is reported as
        /// Installed, with its pricing, token limits and the name of the linked provider item.
        /// </summary>
        public async Task<List<ModelDto>> GetInstalledModelsAsync()
        {
            var settingsRootItem = GetSettingsRootItem();
            if (settingsRootItem == null)
                return new List<ModelDto>();

            var installedModelsFolder = settingsRootItem.Children[AiModelsFolderName];
            if (installedModelsFolder == null)
                return new List<ModelDto>();

            var master = settingsRootItem.Database;
            var sourceModelsFolder = master.GetItem(
                $"/sitecore/system/Ixrovik/Setup/{AiModelsFolderName}");

            var models = new List<ModelDto>();

            // Search in direct children of Ai Models and within provider folders,
            // skipping children whose template name starts with "Ai "
            var searchFolders = new List<Item> { installedModelsFolder };
            // The root and each direct child whose template name does not start with "Ai " are
            // searched. The root's descendants already include the contents of those child
            // folders, so a model inside a provider folder is yielded once from the root and once
            // from its folder. The per-type listings collapse such repeats by Key.
            foreach (Item providerFolder in installedModelsFolder.Children)
            {
                if (providerFolder != null 
                    && !providerFolder.TemplateName.StartsWith("Ai "))
                {
                    searchFolders.Add(providerFolder);
                }
            }

            foreach (var searchFolder in searchFolders)
            {
                // Filtering is by template name, so items on templates with other names are not
                // listed, even if they derive from these three.
                foreach (var installedModel in searchFolder.Axes.GetDescendants()
                    .Where(i => i.TemplateName == "Ai Chat Model"
                             || i.TemplateName == "Ai Embeddings Model"
                             || i.TemplateName == "Ai Image Model"))
                {
                    if (installedModel == null)
                        continue;


                    // Build stable key from relative path inside installed folder
                    var relPath = installedModel.Paths.Path
                        .Substring(installedModelsFolder.Paths.Path.Length)
                        .Trim('/');
                    // Key is "Ai Models/" plus the model's path below the installed folder. For
                    // example, an item at .../Settings/Ai Models/VendorA/chat-small gives relPath
                    // "VendorA/chat-small" and Key "Ai Models/VendorA/chat-small", the same shape
                    // FindModelByKey resolves.
                    var key = string.IsNullOrEmpty(relPath)
                        ? $"{AiModelsFolderName}/{installedModel.Name}"
                        : $"{AiModelsFolderName}/{relPath}";

                    // Source presence (optional)
                    Item sourceModel = null;
                    if (sourceModelsFolder != null)
                    {
                        var sourcePath = $"{SetupRootPath}/{AiModelsFolderName}/{relPath}".TrimEnd('/');
                        if (string.IsNullOrEmpty(relPath))
                            sourcePath = $"{SetupRootPath}/{AiModelsFolderName}/{installedModel.Name}";
                        sourceModel = master.GetItem(sourcePath);
                    }

                    var status = sourceModel == null ? "Installed" : "Installed"; // Installed means present under /Ai Models/

        // Get provider info
        string providerId = null;
        string providerName = null;
        var providerField = installedModel.Fields["Provider"];
        // The Provider field holds an item ID. When it parses, the GUID text is kept and the
        // referenced item's name is read, which stays null if that item is gone. A missing or
        // unparsable field leaves both values null.
        if (providerField != null && ID.TryParse(providerField.Value, out var epId))
        {
            providerId = epId.Guid.ToString();
            var epItem = master.GetItem(epId);
            providerName = epItem?.Name;
        }

        // Name is the Model Name field, which CreateModelFromProvider fills with the full catalog
        // model ID. ItemName is the Sitecore item name, which can differ from it after sanitising.
        models.Add(new ModelDto
        {
            Id = installedModel.ID.Guid.ToString(),
            ParentId = installedModel.ParentID.Guid.ToString(),
            Key = key,
            ItemName = installedModel.Name,
            Name = installedModel["Model Name"],
            TemplateType = installedModel.TemplateName,
            ProviderId = providerId,
            ProviderName = providerName,
            Status = status,
            Pricing = GetModelPricing(installedModel),
            MaxContextWindowTokens = ParseInt(installedModel["Max Context Window Tokens"]),
            MaxResponseTokens = ParseInt(installedModel["Max Response Tokens"])
        });
                }
            }

            return await Task.FromResult(models);
        }

        /// <summary>
        /// Lists the models under any folder and matches each one against the settings Ai Models
        /// folder by the same relative path, first directly and then under each provider folder
        /// there. A match marks the entry Installed and supplies its ID, parent, item name and
        /// provider; without a match the entry is Missing and describes the listed item. Pricing,
        /// limits and Model Name always come from the listed item.
        /// </summary>
        private async Task<List<ModelDto>> GetModelsAsync(string folderPath, string settingsRootPath)
        {
            var database = Factory.GetDatabase("master");
            var folder = database.GetItem(folderPath);
            if (folder == null)
                return new List<ModelDto>();

            var models = new List<ModelDto>();

            // Search in the folder itself and within its provider folders
            var searchFolders = new List<Item> { folder };
            foreach (Item providerFolder in folder.Children)
            {
                if (providerFolder != null && !providerFolder.TemplateName.StartsWith("Ai "))
                    searchFolders.Add(providerFolder);
            }

            foreach (var searchFolder in searchFolders)
            {
                foreach (var item in searchFolder.Axes.GetDescendants()
                    .Where(i => i.TemplateName == "Ai Chat Model"
                             || i.TemplateName == "Ai Embeddings Model"
                             || i.TemplateName == "Ai Image Model"))
                {
                    if (item == null)
                        continue;

                    var relativePath = item.Paths.Path.Substring(folder.Paths.Path.Length).Trim('/');
                    var key = string.IsNullOrEmpty(relativePath)
                        ? $"Ai Models/{item.Name}"
                        : $"Ai Models/{relativePath}";

                    Item sourceModel = null;
                    string status = "Missing";
                    string providerId = null;
                    string providerName = null;

                    // A null settingsRootPath skips the match entirely, leaving every entry
                    // Missing with no provider data.
                    if (settingsRootPath != null)
                    {
                        var settingsRoot = GetSettingsRootItem();
                        if (settingsRoot != null)
                        {
                            var sourceFolder = settingsRoot.Children[AiModelsFolderName];
                            if (sourceFolder != null)
                            {
                                var sourcePath = string.IsNullOrEmpty(relativePath)
                                    ? $"{sourceFolder.Paths.Path}/{item.Name}"
                                    : $"{sourceFolder.Paths.Path}/{relativePath}";
                                sourceModel = database.GetItem(sourcePath);

                                // Fall back to the provider folders of the settings models folder
                                if (sourceModel == null)
                                {
                                    // Fallback: the same relative path is tried under each child
                                    // of the settings folder whose template name does not start
                                    // with "Ai ", and the first hit wins. For example,
                                    // "chat-small" not found at Ai Models/chat-small is then tried
                                    // at Ai Models/VendorA/chat-small.
                                    foreach (Item sourceProviderFolder in sourceFolder.Children)
                                    {
                                        if (sourceProviderFolder == null || sourceProviderFolder.TemplateName.StartsWith("Ai "))
                                            continue;

                                        var candidatePath = string.IsNullOrEmpty(relativePath)
                                            ? $"{sourceProviderFolder.Paths.Path}/{item.Name}"
                                            : $"{sourceProviderFolder.Paths.Path}/{relativePath}";
                                        sourceModel = database.GetItem(candidatePath);
                                        if (sourceModel != null)
                                            break;
                                    }
                                }
                            }
                        }

                        if (sourceModel != null)
                        {
                            status = "Installed";

                            var providerField = sourceModel.Fields["Provider"];
                            if (providerField != null && ID.TryParse(providerField.Value, out var providerItemId))
                            {
                                providerId = providerItemId.Guid.ToString();
                                var providerItem = database.GetItem(providerItemId);
                                providerName = providerItem?.Name;
                            }
                        }
                    }

                    // Identity fields prefer the matched settings copy, so callers receive the ID
                    // of the installed item rather than the one that was listed.
                    models.Add(new ModelDto
                    {
                        Id = (sourceModel ?? item).ID.Guid.ToString(),
                        ParentId = (sourceModel?.ParentID ?? item.ParentID).Guid.ToString(),
                        Key = key,
                        ItemName = sourceModel?.Name ?? item.Name,
                        Name = item["Model Name"],
                        TemplateType = item.TemplateName,
                        ProviderId = providerId,
                        ProviderName = providerName,
                        Status = status,
                        Pricing = GetModelPricing(item),
                        MaxContextWindowTokens = ParseInt(item["Max Context Window Tokens"]),
                        MaxResponseTokens = ParseInt(item["Max Response Tokens"])
                    });
                }
            }
            
            return await Task.FromResult(models);
        }
        
        /// <summary>
        /// Image models are read from their three image-specific cost fields, and every other
        /// template from the five shared chat/embeddings fields. The fields of the other shape stay
        /// null in the DTO, which GetProviderModelsAsync relies on when it compares only the fields
        /// for the model's own type.
        /// </summary>
        private ModelPricingDto GetModelPricing(Item model)
        {
            if (model?.TemplateName == "Ai Image Model")
            {
                return new ModelPricingDto
                {
                    InputTextTokenCostPerMillion = ParseDecimal(model["Input Text Token Cost Per Million"]),
                    InputImageTokenCostPerMillion = ParseDecimal(model["Input Image Token Cost Per Million"]),
                    OutputImageTokenCostPerMillion = ParseDecimal(model["Output Image Token Cost Per Million"])
                };
            }

            // Chat and Embeddings models share these pricing fields
            return new ModelPricingDto
            {
                InputCostPerMillionTokens = ParseDecimal(model["Input Cost Per Million Tokens"]),
                OutputCostPerMillionTokens = ParseDecimal(model["Output Cost Per Million Tokens"]),
                CachedInputCostPerMillionTokens = ParseDecimal(model["Cached Input Cost Per Million Tokens"]),
                CacheWriteCostPerMillionTokens = ParseDecimal(model["Cache Write Cost Per Million Tokens"]),
                BatchInputCostPerMillionTokens = ParseDecimal(model["Input Cost Per Million Tokens - Batch"])
            };
        }
        
        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Number, so "1,250.75" gives 1250.75
        /// and "0.15" gives 0.15 whatever the server culture. Blank or unparsable text gives null,
        /// not zero, which keeps an unknown price apart from a zero price.
        /// </summary>
        private decimal? ParseDecimal(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            
            if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var result))
                return result;
            
            return null;
        }
        
        /// <summary>
        /// Uses int.TryParse with the current culture and integer style. For example, "128000"
        /// gives 128000 and " 42 " gives 42, while "128,000" or a value above Int32.MaxValue gives
        /// null.
        /// </summary>
        private int? ParseInt(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            
            if (int.TryParse(value, out var result))
                return result;
            
            return null;
        }
        
        /// <summary>
        /// Copies catalog models chosen by key from the setup folder into the settings Ai Models
        /// folder, mirroring each model's relative path. New items get an ID hashed from the
        /// catalog item's ID; an item already at the target path is overwritten field by field. The
        /// result counts creations and updates and lists each applied key. A missing catalog,
        /// settings root, catalog model or target parent skips work silently instead of throwing.
        /// </summary>
        public async Task<CopyResultDto> CopyModelsAsync(CopyModelsRequest request)
        {
            var result = new CopyResultDto();

            var master = Factory.GetDatabase("master");
            // The catalog lives at the literal path SetupRootPath plus "/Ai Models".
            // CopyModelsAsync and UpdateModelAsync both read models from there and write into the
            // settings copy.
            var sourceModelsFolder = master.GetItem(
                $"/sitecore/system/Ixrovik/Setup/{AiModelsFolderName}");
            if (sourceModelsFolder == null)
                return result;

            var settingsRootItem = GetSettingsRootItem();
            if (settingsRootItem == null)
                return result;
            
            // This call is outside the disabler block, because EnsureAiModelsFolder opens its own
            // disabler when it has to create the folder.
            var targetModelsFolder = EnsureAiModelsFolder(settingsRootItem);
            
            using (new SecurityDisabler())
            {
                foreach (var selection in request.Models)
                {
                    var sourceModel = FindModelByKey(sourceModelsFolder, selection.SourceModelKey);
                    if (sourceModel == null)
                        continue;

                    // Compute target path based on source path relative to Ai Models
                    var relPath = sourceModel.Paths.Path.Substring(sourceModelsFolder.Paths.Path.Length).Trim('/');
                    // For example, a catalog item at .../Setup/Ai Models/VendorA/chat-small gives
                    // relPath "VendorA/chat-small" and target .../Settings/Ai
                    // Models/VendorA/chat-small. The parent path is everything before the last
                    // slash.
                    var targetPath = string.IsNullOrEmpty(relPath)
                        ? targetModelsFolder.Paths.Path + "/" + sourceModel.Name
                        : targetModelsFolder.Paths.Path + "/" + relPath;

                    var targetParentPath = targetPath.Substring(0, targetPath.LastIndexOf('/'));
                    // EnsureParents walks down from /sitecore and creates each missing segment as
                    // a plain Folder. Provider folders made here therefore use the Folder
                    // template, not the Ai Models folder template.
                    var parent = master.GetItem(targetParentPath) ?? EnsureParents(master, targetParentPath);
                    if (parent == null)
                        continue;

                    // Whether the model exists is decided by path, not by ID. An existing item at
                    // the target path is updated even if it was created elsewhere with a different
                    // ID.
                    var installed = master.GetItem(targetPath);
                    if (installed == null)
                    {
                        // Hashing the catalog item's ID gives the copy the same ID on every
                        // installation that copies that catalog model.
                        var desiredId = ComputeDeterministicId(AiModelsFolderName, sourceModel, relPath);
                        installed = ItemManager.AddFromTemplate(
                            sourceModel.Name,
                            sourceModel.TemplateID,
                            parent,
                            desiredId);
                        result.CreatedCount++;
                    }
                    else
                    {
                        // UpdatedCount counts every target that already existed, even when none of
                        // its values change.
                        result.UpdatedCount++;
                    }

                    installed.Editing.BeginEdit();
                    try
                    {
                        // Fields are written by field ID. System fields, whose names start with
                        // "__" (such as sort order or workflow state), are left as the target has
                        // them.
                        foreach (Field f in sourceModel.Fields)
                        {
                            if (f == null || f.Name.StartsWith("__"))
                                continue;
                            
                            // Only preserve existing provider if this is an update (item already exists with a Provider)
                            // For new items, we'll set the provider at the end if provided
                            if (f.Name == "Provider" 
                                && installed.Fields["Provider"] != null
                                && !string.IsNullOrEmpty(installed["Provider"]))
                            {
                                // On an update whose Provider is already set, the catalog's
                                // Provider is skipped so the installed link survives. A new item
                                // has an empty Provider, so the catalog value is copied into it.
                                continue;
                            }
                                
                            installed[f.ID] = f.Value;
                        }

                        // Set Provider from request (always set if provided)
                        // This ensures new items get their Provider field set
                        if (!string.IsNullOrEmpty(selection.ProviderId)
                            && ID.TryParse(selection.ProviderId, out var providerId))
                        {
                            // A parseable request ProviderId replaces whatever Provider now holds,
                            // written as an uppercase GUID in braces, like the other Provider
                            // writers. An empty or invalid ProviderId keeps the preserved or
                            // copied value.
                            installed["Provider"] = $"{{{providerId.Guid.ToString().ToUpper()}}}";
                        }
                    }
                    finally
                    {
                        installed.Editing.EndEdit();
                    }

                    // Keys are recorded only for selections whose catalog model and target parent
                    // both resolved. Skipped selections leave no entry in the result.
                    result.AppliedKeys.Add(selection.SourceModelKey);
                }
            }

            return await Task.FromResult(result);
        }
        
        /// <summary>
        /// Refreshes one installed model, addressed by ModelId, from a catalog model addressed by
        /// key, copying every non-system field except Provider. A missing catalog folder or catalog
        /// model, an unparsable ID or a missing installed item returns with no change and no error.
        /// </summary>
        public async Task UpdateModelAsync(UpdateModelRequest request)
        {
            var master = Factory.GetDatabase("master");
            var sourceModelsFolder = master.GetItem(
                $"/sitecore/system/Ixrovik/Setup/{AiModelsFolderName}");
            if (sourceModelsFolder == null)
                return;

            var sourceModel = FindModelByKey(sourceModelsFolder, request.SourceModelKey);
            if (sourceModel == null)
                return;

            if (!ID.TryParse(request.ModelId, out var modelId))
                return;

            var installedModel = master.GetItem(modelId);
            if (installedModel == null)
                return;

            using (new SecurityDisabler())
            {
                installedModel.Editing.BeginEdit();
                try
                {
                    // Preserve existing provider
                    var existingProvider = installedModel["Provider"];

                    // Copy fields from source
                    foreach (Field f in sourceModel.Fields)
                    {
                        if (f == null || f.Name.StartsWith("__"))
                            continue;
                        
                        // Provider is skipped during the copy and its saved value written back
                        // afterwards. The model keeps its provider link even when the catalog item
                        // holds a different or empty one.
                        if (f.Name == "Provider")
                            continue;
                            
                        installedModel[f.ID] = f.Value;
                    }

                    // Restore provider
                    installedModel["Provider"] = existingProvider;
                }
                finally
                {
                    installedModel.Editing.EndEdit();
                }
            }

            await Task.CompletedTask;
        }
        
        #endregion Models
        
        #region Agents
        
        /// <summary>
        /// Delegates to GetAgentsAsync with the settings Agent Profiles folder as the listing
        /// folder. The same folder, reached again through the settings root, serves as the
        /// installed location.
        /// </summary>
        public async Task<List<AgentDto>> GetInstalledAgentsAsync()
        {
            var settingsRootItem = GetSettingsRootItem();
            if (settingsRootItem == null)
                return new List<AgentDto>();
            
            var agentsFolder = settingsRootItem.Children[AgentProfilesFolderName];
            if (agentsFolder == null)
                return new List<AgentDto>();

            return await GetAgentsAsync(agentsFolder.Paths.Path, settingsRootItem.Paths.Path);
        }

        /// <summary>
        /// Lists JavaScript tool items anywhere under the scripts folder that the helper resolves.
        /// They are sorted by name and then by path, both ignoring case under the invariant
        /// culture.
        /// </summary>
        public async Task<List<JavaScriptToolDto>> GetJavaScriptToolsAsync()
        {
            var database = Factory.GetDatabase("master");
            var scriptsFolder = JavaScriptToolSettingsHelper.GetScriptsFolder(_ixrovikSettings, database);
            if (scriptsFolder == null)
            {
                return new List<JavaScriptToolDto>();
            }

            // NeedsConfiguration is true when Description, Schema or Script is blank. The approval
            // script is optional and only reported through HasApprovalScript.
            var tools = scriptsFolder.Axes.GetDescendants()
                .Where(JavaScriptToolSettingsHelper.IsJavaScriptToolItem)
                .Select(item => new JavaScriptToolDto
                {
                    Id = item.ID.Guid.ToString(),
                    Name = item.Name,
                    Description = item["Description"],
                    Path = item.Paths.FullPath,
                    HasSchema = !string.IsNullOrWhiteSpace(item["Schema"]),
                    HasApprovalScript = !string.IsNullOrWhiteSpace(item["Approval Script"]),
                    NeedsConfiguration = string.IsNullOrWhiteSpace(item["Description"])
                        || string.IsNullOrWhiteSpace(item["Schema"])
                        || string.IsNullOrWhiteSpace(item["Script"])
                })
                .OrderBy(item => item.Name, StringComparer.InvariantCultureIgnoreCase)
                .ThenBy(item => item.Path, StringComparer.InvariantCultureIgnoreCase)
                .ToList();

            return await Task.FromResult(tools);
        }
        
        /// <summary>
        /// Builds one AgentDto for each "Agent Profile" item anywhere below folderPath, keyed by
        /// "Agent Profiles/" plus its path below that folder, for example "Agent
        /// Profiles/Team/Writer". Status and details come from the item at the same relative path
        /// under the settings Agent Profiles folder.
        /// </summary>
        private async Task<List<AgentDto>> GetAgentsAsync(string folderPath, string settingsRootPath)
        {
            var database = Factory.GetDatabase("master");
            var folder = database.GetItem(folderPath);
            if (folder == null)
                return new List<AgentDto>();
            
            var agents = new List<AgentDto>();
            
            foreach (var item in folder.Axes.GetDescendants().Where(i => i.TemplateName == "Agent Profile"))
            {
                if (item == null)
                    continue;
                
                // The +1 drops the slash after the folder path. A descendant's path is always
                // longer than the folder's, so Substring stays in range.
                var relativePath = item.Paths.Path.Substring(folder.Paths.Path.Length + 1);
                var key = $"Agent Profiles/{relativePath}";
                
                // For provisioned agents, find the installed one to get its ID
                Item installedAgent = null;
                string status = "Missing";
                
                if (settingsRootPath != null)
                {
                    var settingsRoot = GetSettingsRootItem();
                    if (settingsRoot != null)
                    {
                        var installedFolder = settingsRoot.Children[AgentProfilesFolderName];
                        if (installedFolder != null)
                        {
                            var installedPath = $"{installedFolder.Paths.Path}/{relativePath}";
                            // When GetInstalledAgentsAsync is the caller, both folders are the
                            // same item. This lookup then finds the agent itself, and every listed
                            // agent is reported as Installed.
                            installedAgent = database.GetItem(installedPath);
                        }
                    }
                    status = installedAgent != null ? "Installed" : "Missing";
                }

                // Get agent details from installed item (if available)
                string defaultModel = null;
                string description = null;

                if (installedAgent != null)
                {
                    // Default Model holds an item ID, and only that item's name is reported. A
                    // blank, unparsable or dangling value leaves DefaultModel null.
                    var defaultModelField = installedAgent.Fields["Default Model"];
                    if (defaultModelField != null && !string.IsNullOrWhiteSpace(defaultModelField.Value))
                    {
                        if (ID.TryParse(defaultModelField.Value, out var modelId))
                        {
                            var modelItem = database.GetItem(modelId);
                            if (modelItem != null)
                            {
                                defaultModel = modelItem.Name;
                            }
                        }
                    }

                    description = installedAgent["Description"];
                }
                
                // Id prefers the installed item. Description comes only from the installed item
                // and stays null for Missing agents. IsMandatory is set only for an item named
                // "Ixrovik", compared ignoring case.
                agents.Add(new AgentDto
                {
                    Id = (installedAgent ?? item).ID.Guid.ToString(),
                    Key = key,
                    Name = item.Name, // Use Sitecore item name, not the Display Title field
                    Status = status,
                    IsMandatory = item.Name.Equals("Ixrovik", StringComparison.OrdinalIgnoreCase), // Ixrovik agent is mandatory
                    DefaultModel = defaultModel,
                    Description = description
                });
            }
            
            return await Task.FromResult(agents);
        }

        /// <summary>
        /// Creates an empty Agent Profile item in the settings Agent Profiles folder, creating the
        /// folder first if it is missing, and returns its GUID text. The trimmed request name is
        /// cleaned into a valid item name, while the original text goes into the display fields.
        /// </summary>
        public async Task<string> CreateAgentAsync(CreateAgentRequest request)
        {
            var settingsRootItem = GetSettingsRootItem();
            if (settingsRootItem == null)
            {
                throw new InvalidOperationException("Ixrovik settings root not found");
            }

            var requestedName = request?.Name?.Trim();
            if (string.IsNullOrWhiteSpace(requestedName))
            {
                throw new InvalidOperationException("Agent name is required");
            }

            // ProposeValidItemName rewrites characters that Sitecore item names cannot contain. If
            // nothing usable remains, the request is refused.
            var safeName = Sitecore.Data.Items.ItemUtil.ProposeValidItemName(requestedName);
            if (string.IsNullOrWhiteSpace(safeName))
            {
                throw new InvalidOperationException("Agent name contains no valid characters");
            }

            var master = settingsRootItem.Database;
            // A missing folder is created from the Agent Profiles row of SettingsChildren, with
            // its template and hashed ID, so it matches one made by EnsureSettingsAsync. First
            // throws if that row is ever removed from the table.
            var agentsFolder = settingsRootItem.Children[AgentProfilesFolderName]
                ?? EnsureSettingsChild(
                    settingsRootItem,
                    AgentProfilesFolderName,
                    SettingsChildren.First(c => c.name == AgentProfilesFolderName).templateId,
                    ComputeSettingsChildId(AgentProfilesFolderName),
                    0);

            // Get the Agent Profile template by path
            var templateItem = master.GetItem("/sitecore/templates/Ixrovik/Agents/Agent Profile");
            if (templateItem == null)
            {
                throw new InvalidOperationException("Agent Profile template not found");
            }

            // Check if agent with same name already exists
            var existing = agentsFolder.Children[safeName];
            // The duplicate check compares the cleaned name with direct children only, so an agent
            // of the same name in a subfolder does not block creation.
            if (existing != null)
            {
                throw new InvalidOperationException($"Agent profile '{safeName}' already exists");
            }

            using (new SecurityDisabler())
            {
                var agentItem = agentsFolder.Add(safeName, new TemplateItem(templateItem));
                agentItem.Editing.BeginEdit();
                try
                {
                    // The display fields are filled only when blank, so values a new item already
                    // holds from its template's standard values are kept.
                    if (string.IsNullOrWhiteSpace(agentItem["Display Title"]))
                    {
                        agentItem["Display Title"] = requestedName;
                    }

                    if (string.IsNullOrWhiteSpace(agentItem["Agent User Display Name"]))
                    {
                        agentItem["Agent User Display Name"] = requestedName;
                    }
                }
                finally
                {
                    agentItem.Editing.EndEdit();
                }

                return await Task.FromResult(agentItem.ID.Guid.ToString());
            }
        }
        
        #endregion Agents

        #region Javascript Tools

        /// <summary>
        /// Creates a JavaScript tool item in Ai Tools/Scripts under the settings item, creating
        /// either folder if it is missing. The item is filled with a placeholder description, a
        /// fixed function name and the helper's default schema and script. The name is cleaned as
        /// in CreateAgentAsync and must be unique among the direct children of the Scripts folder.
        /// </summary>
        public async Task<string> CreateJavaScriptToolAsync(CreateJavaScriptToolRequest request)
        {
            var settingsRootItem = GetSettingsRootItem();
            if (settingsRootItem == null)
            {
                throw new InvalidOperationException("Ixrovik settings root not found");
            }

            var requestedName = request?.Name?.Trim();
            if (string.IsNullOrWhiteSpace(requestedName))
            {
                throw new InvalidOperationException("JavaScript tool name is required");
            }

            var safeName = Sitecore.Data.Items.ItemUtil.ProposeValidItemName(requestedName);
            if (string.IsNullOrWhiteSpace(safeName))
            {
                throw new InvalidOperationException("JavaScript tool name contains no valid characters");
            }

            var master = settingsRootItem.Database;
            // As in CreateAgentAsync, a missing Ai Tools folder is created with the template,
            // hashed ID and sort order of its SettingsChildren row.
            var aiToolsFolder = settingsRootItem.Children[AiToolsFolderName]
                ?? EnsureSettingsChild(
                    settingsRootItem,
                    AiToolsFolderName,
                    SettingsChildren.First(c => c.name == AiToolsFolderName).templateId,
                    ComputeSettingsChildId(AiToolsFolderName),
                    SettingsChildren.First(c => c.name == AiToolsFolderName).sortOrder);

            // Scripts is created with the tool folder template, the same template
            // UpdateMcpToolsAsync uses for the MCP folder.
            var scriptsFolder = aiToolsFolder.Children["Scripts"] ?? EnsureToolFolder(aiToolsFolder, "Scripts");
            var template = master.GetTemplate(JavaScriptToolSettingsHelper.JavaScriptToolTemplateId);
            if (template == null)
            {
                throw new InvalidOperationException("JavaScript Tool template not found");
            }

            if (scriptsFolder.Children[safeName] != null)
            {
                throw new InvalidOperationException($"JavaScript tool '{safeName}' already exists");
            }

            using (new SecurityDisabler())
            {
                var toolItem = scriptsFolder.Add(safeName, new TemplateItem(template));
                toolItem.Editing.BeginEdit();
                try
                {
                    toolItem["Description"] = "Describe when the agent should use this tool, what it returns, and if relevant how the script uses vars or await tools.call(...) internally.";
                    toolItem["Function Name"] = "execute-javascript";
                    toolItem["Schema"] = JavaScriptToolSettingsHelper.GetDefaultSchema();
                    toolItem["Script"] = JavaScriptToolSettingsHelper.GetDefaultScript();
                    // Approval Script starts empty. GetJavaScriptToolsAsync reports that as
                    // HasApprovalScript false, without flagging the tool as needing configuration.
                    toolItem["Approval Script"] = string.Empty;
                }
                finally
                {
                    toolItem.Editing.EndEdit();
                }

                return await Task.FromResult(toolItem.ID.Guid.ToString());
            }
        }

        /// <summary>
        /// Deletes a JavaScript tool by ID. The lookup goes through the same helper that defines
        /// the scripts folder, and a null result is reported as not found, so the delete depends on
        /// the helper resolving the ID.
        /// </summary>
        public async Task DeleteJavaScriptToolAsync(Guid javaScriptToolId)
        {
            if (javaScriptToolId == Guid.Empty)
            {
                throw new ArgumentException("JavaScript tool ID is required", nameof(javaScriptToolId));
            }

            var master = Factory.GetDatabase("master");
            var toolItem = JavaScriptToolSettingsHelper.GetJavaScriptToolItem(_ixrovikSettings, javaScriptToolId, master);
            if (toolItem == null)
            {
                throw new InvalidOperationException("JavaScript tool not found in the settings Scripts folder");
            }

            using (new SecurityDisabler())
            {
                toolItem.Delete();
            }

            await Task.CompletedTask;
        }
        #endregion Javascript Tools
        
        #region Embeddings
        
        /// <summary>
        /// Keeps only "Ai Embeddings Model" entries. The dictionary is keyed by Key ignoring case,
        /// and each assignment overwrites the one before, so an item reached through more than one
        /// search folder appears once.
        /// </summary>
        public async Task<List<ModelDto>> GetEmbeddingsModelsAsync()
        {
            // Get all embeddings models from installed models
            // Embeddings models are typically in the Ai Models folder only
            var installedModels = await GetInstalledModelsAsync();
            var allModels = new Dictionary<string, ModelDto>(StringComparer.OrdinalIgnoreCase);
            
            // Filter to only embeddings models
            foreach (var model in installedModels.Where(m => m.TemplateType == "Ai Embeddings Model"))
            {
                allModels[model.Key] = model;
            }
            
            return allModels.Values.ToList();
        }
        
        /// <summary>
        /// Same filtering and per-Key collapsing as GetEmbeddingsModelsAsync, applied to "Ai Image
        /// Model" entries.
        /// </summary>
        public async Task<List<ModelDto>> GetImageModelsAsync()
        {
            var installedModels = await GetInstalledModelsAsync();
            var allModels = new Dictionary<string, ModelDto>(StringComparer.OrdinalIgnoreCase);
            
            foreach (var model in installedModels.Where(m => m.TemplateType == "Ai Image Model"))
            {
                allModels[model.Key] = model;
            }
            
            return allModels.Values.ToList();
        }
        
        /// <summary>
        /// Writes the chosen embeddings model ID into the Search settings item, creating that item
        /// if the settings helper finds none. A missing settings root returns silently. An empty or
        /// unparsable ModelId leaves the stored model unchanged rather than clearing it.
        /// </summary>
        public async Task SetEmbeddingsConfigAsync(SetEmbeddingsConfigRequest request)
        {
            var rootItem = GetSettingsRootItem();
            if (rootItem == null)
                return;

            // Get or create the Search settings item
            var searchSettings = _ixrovikSettings.GetSearchSettingsItem(rootItem);
            if (searchSettings == null)
            {
                // Create Search settings item if it doesn't exist
                var searchSettingsTemplateId = ID.Parse("{40e5adde-0995-4328-9a61-8b817a875b73}"); // Search Settings template ID
                using (new SecurityDisabler())
                {
                    // This path creates "Search" with an ID chosen by Add.
                    // CreateSearchSettingsItemAsync uses the hashed settings-child ID for it.
                    searchSettings = rootItem.Add("Search", new TemplateID(searchSettingsTemplateId));
                }
            }

            using (new SecurityDisabler())
            {
                searchSettings.Editing.BeginEdit();
                try
                {
                    // Set Embeddings Model
                    if (!string.IsNullOrEmpty(request.ModelId) && ID.TryParse(request.ModelId, out var modelId))
                    {
                        // Stored as an uppercase GUID in braces. GetEmbeddingsConfigAsync parses
                        // it back into bare GUID text.
                        searchSettings["Embeddings Model"] = $"{{{modelId.Guid.ToString().ToUpper()}}}";
                    }
                }
                finally
                {
                    searchSettings.Editing.EndEdit();
                }
            }

            await Task.CompletedTask;
        }
        
        /// <summary>
        /// Reads the Embeddings Model field. ModelId stays null when there is no settings root, no
        /// Search item, or a blank or unparsable value, and GetStatusSummaryAsync treats that as
        /// not configured.
        /// </summary>
        public async Task<GetEmbeddingsConfigResponse> GetEmbeddingsConfigAsync()
        {
            var rootItem = GetSettingsRootItem();
            var response = new GetEmbeddingsConfigResponse();

            if (rootItem != null)
            {
                var searchSettings = _ixrovikSettings.GetSearchSettingsItem(rootItem);
                if (searchSettings != null)
                {
                    // Get Embeddings Model ID
                    var modelField = searchSettings["Embeddings Model"];
                    if (!string.IsNullOrEmpty(modelField) && ID.TryParse(modelField, out var modelId))
                    {
                        response.ModelId = modelId.Guid.ToString();
                    }
                }
            }

            await Task.CompletedTask;
            return response;
        }

        /// <summary>
        /// Same flow as SetEmbeddingsConfigAsync, but for the Validation Model field, and a null
        /// request or an empty or unparsable ModelId clears the field instead of leaving it
        /// unchanged.
        /// </summary>
        public async Task SetValidationConfigAsync(SetValidationConfigRequest request)
        {
            var rootItem = GetSettingsRootItem();
            if (rootItem == null)
                return;

            var searchSettings = _ixrovikSettings.GetSearchSettingsItem(rootItem);
            if (searchSettings == null)
            {
                var searchSettingsTemplateId = ID.Parse("{40e5adde-0995-4328-9a61-8b817a875b73}"); // Search Settings template ID
                using (new SecurityDisabler())
                {
                    searchSettings = rootItem.Add("Search", new TemplateID(searchSettingsTemplateId));
                }
            }

            using (new SecurityDisabler())
            {
                searchSettings.Editing.BeginEdit();
                try
                {
                    if (!string.IsNullOrEmpty(request?.ModelId) && ID.TryParse(request.ModelId, out var modelId))
                    {
                        searchSettings["Validation Model"] = $"{{{modelId.Guid.ToString().ToUpper()}}}";
                    }
                    else
                    {
                        searchSettings["Validation Model"] = string.Empty;
                    }
                }
                finally
                {
                    searchSettings.Editing.EndEdit();
                }
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Counterpart of GetEmbeddingsConfigAsync for the Validation Model field, with the same
        /// null cases.
        /// </summary>
        public async Task<GetValidationConfigResponse> GetValidationConfigAsync()
        {
            var rootItem = GetSettingsRootItem();
            var response = new GetValidationConfigResponse();

            if (rootItem != null)
            {
                var searchSettings = _ixrovikSettings.GetSearchSettingsItem(rootItem);
                if (searchSettings != null)
                {
                    var modelField = searchSettings["Validation Model"];
                    if (!string.IsNullOrEmpty(modelField) && ID.TryParse(modelField, out var modelId))
                    {
                        response.ModelId = modelId.Guid.ToString();
                    }
                }
            }

            await Task.CompletedTask;
            return response;
        }

        /// <summary>
        /// Reports whether the settings helper finds a Search settings item, and its GUID if so. No
        /// settings root counts as not existing.
        /// </summary>
        public async Task<SearchSettingsInfoResponse> GetSearchSettingsInfoAsync()
        {
            var rootItem = GetSettingsRootItem();
            var searchSettings = rootItem != null ? _ixrovikSettings.GetSearchSettingsItem(rootItem) : null;
            return new SearchSettingsInfoResponse
            {
                Exists = searchSettings != null,
                ItemId = searchSettings?.ID.Guid.ToString()
            };
        }

        /// <summary>
        /// Creates the "Search" child of the settings root with the hashed settings-child ID, the
        /// same ID EnsureSettingsAsync would give it. An existing direct child named Search is
        /// returned as it is, so repeated calls return the same ID.
        /// </summary>
        public async Task<string> CreateSearchSettingsItemAsync()
        {
            var rootItem = GetSettingsRootItem();
            if (rootItem == null)
                throw new InvalidOperationException("Ixrovik settings root not found");

            var searchSettingsTemplateId = ID.Parse("{40e5adde-0995-4328-9a61-8b817a875b73}");

            using (new SecurityDisabler())
            {
                // Check again in case it was created between calls
                var existing = rootItem.Children["Search"];
                if (existing != null)
                {
                    return existing.ID.Guid.ToString();
                }

                var searchSettings = ItemManager.AddFromTemplate(
                    "Search",
                    searchSettingsTemplateId,
                    rootItem,
                    ComputeSettingsChildId("Search"));

                return searchSettings.ID.Guid.ToString();
            }
        }

        /// <summary>
        /// Sets up the settings tree. It makes /sitecore/system/Ixrovik as a plain Folder if it is
        /// missing, then creates Settings under it with the fixed ID and every SettingsChildren
        /// entry. If Settings already exists at the fixed path, its ID is returned at once and its
        /// children are not checked.
        /// </summary>
        public async Task<string> CreateSettingsItemAsync()
        {
            var master = Factory.GetDatabase("master");

            // Ensure /sitecore/system/Ixrovik exists
            var ixrovikRoot = master.GetItem("/sitecore/system/Ixrovik");
            if (ixrovikRoot == null)
            {
                // /sitecore/system is assumed to exist; Add is called on it directly.
                var system = master.GetItem("/sitecore/system");
                using (new SecurityDisabler())
                {
                    ixrovikRoot = system.Add("Ixrovik", new TemplateID(TemplateIDs.Folder));
                }
            }

            var existing = master.GetItem("/sitecore/system/Ixrovik/Settings");
            if (existing != null)
                return existing.ID.Guid.ToString();

            var settingsTemplateId = ID.Parse("{fcf3e2cf-b9e1-414b-923b-252866c0a6d7}"); // Ixrovik Settings

            using (new SecurityDisabler())
            {
                // The settings item uses the fixed ID IxrovikSettingsItemId, not a hashed one.
                var settingsItem = ItemManager.AddFromTemplate(
                    SettingsItemName,
                    settingsTemplateId,
                    ixrovikRoot,
                    IxrovikSettingsItemId);

                // Children get the table's templates, hashed IDs and sort orders, the same values
                // EnsureSettingsAsync uses, so both paths produce identical IDs for the same
                // child.
                foreach (var (name, templateId, sortOrder) in SettingsChildren)
                {
                    EnsureSettingsChild(
                        settingsItem,
                        name,
                        templateId,
                        ComputeSettingsChildId(name),
                        sortOrder);
                }

                return settingsItem.ID.Guid.ToString();
            }
        }

        /// <summary>
        /// Writes the default chat and image-generation model links on the settings item in one
        /// edit. For each link, a blank value clears the field, a parsable ID is stored in
        /// Sitecore's ID text form, and any other value leaves the field as it was.
        /// </summary>
        public async Task SetDefaultModelsAsync(SetDefaultModelsRequest request)
        {
            var settingsRootItem = GetSettingsRootItem();
            if (settingsRootItem == null)
            {
                throw new InvalidOperationException("Ixrovik settings root not found");
            }

            using (new SecurityDisabler())
            {
                settingsRootItem.Editing.BeginEdit();
                try
                {
                    // Set Default Chat Model
                    if (string.IsNullOrWhiteSpace(request.ChatModelId))
                    {
                        settingsRootItem["Default Chat Model"] = string.Empty;
                    }
                    else if (ID.TryParse(request.ChatModelId, out var chatModelId))
                    {
                        settingsRootItem["Default Chat Model"] = chatModelId.ToString();
                    }

                    // Set Default Image Generation Model
                    if (string.IsNullOrWhiteSpace(request.ImageModelId))
                    {
                        settingsRootItem["Default Image Generation Model"] = string.Empty;
                    }
                    else if (ID.TryParse(request.ImageModelId, out var imageModelId))
                    {
                        settingsRootItem["Default Image Generation Model"] = imageModelId.ToString();
                    }
                }
                finally
                {
                    settingsRootItem.Editing.EndEdit();
                }
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Returns the raw field values in their stored form, whereas the model listings report Id
        /// as bare GUID text.
        /// </summary>
        public async Task<SetDefaultModelsRequest> GetDefaultModelsAsync()
        {
            var settingsRootItem = GetSettingsRootItem();
            var response = new SetDefaultModelsRequest();

            if (settingsRootItem != null)
            {
                response.ChatModelId = settingsRootItem["Default Chat Model"];
                response.ImageModelId = settingsRootItem["Default Image Generation Model"];
            }

            return await Task.FromResult(response);
        }

        /// <summary>
        /// Marks setup as complete by writing "1" to a checkbox field, addressed by ID, on the
        /// settings item, after a license check. The check throws only when validation ran, failed
        /// and its status is not "disabled"; with no license service the check is skipped.
        /// </summary>
        public async Task CompleteSetupAsync()
        {
            var settingsRootItem = GetSettingsRootItem();
            if (settingsRootItem == null)
            {
                throw new InvalidOperationException("Ixrovik settings root not found");
            }

            // Gate completion on a valid license. A disabled license check does not block completion.
            var licenseValidation = _licenseService?.ValidateLicense(null, true);
            if (licenseValidation != null
                && !licenseValidation.IsValid
                && !string.Equals(licenseValidation.Status, "disabled", StringComparison.OrdinalIgnoreCase))
            {
                // A non-blank license message is put into the exception text; a blank one is
                // replaced by a generic message.
                throw new InvalidOperationException(
                    string.IsNullOrWhiteSpace(licenseValidation.Message)
                        ? "Cannot complete setup: license validation failed."
                        : $"Cannot complete setup: {licenseValidation.Message}");
            }

            _traceLog.Info<SetupWizardService>($"Marking setup as complete on {settingsRootItem.Paths.Path}");

            using (new SecurityDisabler())
            {
                settingsRootItem.Editing.BeginEdit();
                try
                {
                    // Set the Setup Complete field (Checkbox type, use "1" for true)
                    var setupCompleteFieldId = Sitecore.Data.ID.Parse("6d8f2a1c-3e9b-4e5a-8f7d-2c1b0a9e8d7c");
                    settingsRootItem[setupCompleteFieldId] = "1";
                }
                finally
                {
                    settingsRootItem.Editing.EndEdit();
                }
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Checks only the fixed path that CreateSettingsItemAsync creates, not the settings helper
        /// the other methods use. A missing master database reads as false.
        /// </summary>
        public async Task<bool> GetSettingsExistsAsync()
        {
            var master = Factory.GetDatabase("master");
            var settingsItem = master?.GetItem("/sitecore/system/Ixrovik/Settings");
            return await Task.FromResult(settingsItem != null);
        }
        
        #endregion Embeddings
        
        #region Helper Methods
        
        /// <summary>
        /// Returns the named direct child or creates it with the plain Folder template.
        /// CreateModelAsync uses this for provider folders, while CreateModelFromProvider uses
        /// EnsureModelFolder, so the two paths give provider folders different templates.
        /// </summary>
        private Item EnsureFolder(Item parent, string folderName)
        {
            var existing = parent.Children[folderName];
            if (existing != null)
                return existing;
            
            using (new SecurityDisabler())
            {
                return parent.Add(folderName, new TemplateID(TemplateIDs.Folder));
            }
        }

        /// <summary>
        /// An existing child found by name is returned untouched, without checking its template, ID
        /// or sort order. Otherwise the child is created with the given template and deterministic
        /// ID, and the sort order is written into __Sortorder.
        /// </summary>
        private Item EnsureSettingsChild(Item settingsRoot, string childName, ID templateId, ID deterministicId, int sortOrder)
        {
            var existing = settingsRoot.Children[childName];
            if (existing != null)
                return existing;

            using (new SecurityDisabler())
            {
                // AddFromTemplate with an explicit ID gives the child its hashed ID, so the same
                // child has the same ID on every installation.
                var item = ItemManager.AddFromTemplate(childName, templateId, settingsRoot, deterministicId);
                item.Editing.BeginEdit();
                try
                {
                    item["__Sortorder"] = sortOrder.ToString();
                }
                finally
                {
                    item.Editing.EndEdit();
                }

                return item;
            }
        }

        /// <summary>
        /// New folders get ModelFolderTemplateId, which is the same template ID as the Ai Models
        /// folder itself, so category folders made here share that template.
        /// </summary>
        private Item EnsureModelFolder(Item parent, string folderName)
        {
            // Check if folder already exists as a child
            var existing = parent.Children[folderName];
            if (existing != null)
                return existing;
            
            using (new SecurityDisabler())
            {
                return parent.Add(folderName, new TemplateID(ModelFolderTemplateId));
            }
        }

        /// <summary>
        /// Looks the child up by name, and if it is missing creates it with the tool folder
        /// template. Used for the Scripts folder and the MCP folder.
        /// </summary>
        private Item EnsureToolFolder(Item parent, string folderName)
        {
            var existing = parent.Children[folderName];
            if (existing != null)
                return existing;

            using (new SecurityDisabler())
            {
                return parent.Add(folderName, new TemplateID(ToolFolderTemplateId));
            }
        }
        
        /// <summary>
        /// When the folder is missing, it is created with an ID chosen by Add and no sort order,
        /// unlike EnsureSettingsChild. When it already exists, for example after
        /// EnsureSettingsAsync, the existing item is returned.
        /// </summary>
        private Item EnsureAiModelsFolder(Item parent)
        {
            var existing = parent.Children[AiModelsFolderName];
            if (existing != null)
                return existing;
            
            using (new SecurityDisabler())
            {
                return parent.Add(AiModelsFolderName, new TemplateID(AiModelsFolderTemplateId));
            }
        }
        
        /// <summary>
        /// Same behaviour as EnsureAiModelsFolder, for the Ai Providers folder and its template.
        /// </summary>
        private Item EnsureAiProvidersFolder(Item parent)
        {
            var existing = parent.Children[AiProvidersFolderName];
            if (existing != null)
                return existing;
            
            using (new SecurityDisabler())
            {
                return parent.Add(AiProvidersFolderName, new TemplateID(AiProvidersFolderTemplateId));
            }
        }
        
        /// <summary>
        /// Path-based variant: returns the item at folderPath, or builds the whole chain with
        /// EnsureParents, which expects the path to start with /sitecore.
        /// </summary>
        private Item EnsureFolder(Database master, string folderPath)
        {
            var existing = master.GetItem(folderPath);
            if (existing != null)
                return existing;
            
            // Create parent hierarchy using sitecore paths
            return EnsureParents(master, folderPath);
        }
        
        /// <summary>
        /// Walks the path one segment at a time from /sitecore, reusing existing children and
        /// adding missing ones as Folders, then returns the last item. It opens no disabler of its
        /// own; CopyModelsAsync calls it inside one.
        /// </summary>
        private Item EnsureParents(Database master, string targetParentPath)
        {
            var currentItem = master.GetItem("/sitecore");
            if (currentItem == null)
                return null;
            
            var pathParts = targetParentPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            
            // Starting at index 1 skips the first segment, taken to be "sitecore" because the walk
            // already starts at /sitecore. For example, "/sitecore/system/Ixrovik/Settings/Ai
            // Models/VendorA" splits into six parts, and the loop visits system, Ixrovik,
            // Settings, Ai Models and VendorA.
            for (int i = 1; i < pathParts.Length; i++)
            {
                var partName = pathParts[i];
                var child = currentItem.Children[partName];
                if (child == null)
                {
                    child = currentItem.Add(partName, new TemplateID(TemplateIDs.Folder));
                }
                currentItem = child;
            }
            
            return currentItem;
        }

        /// <summary>
        /// Only "src:" plus the catalog item's ID in 32-digit "N" form goes into the hash. The
        /// copy's ID therefore depends on that item alone and stays the same if the catalog item is
        /// moved or renamed.
        /// </summary>
        private ID ComputeDeterministicId(string categoryName, Item source, string relPath)
        {
            // Name for hashing: source ID
            var name = "src:" + source.ID.Guid.ToString("N");
            return new ID(GuidV5(IxrovikSetupNamespace, name));
        }

        /// <summary>
        /// Hashes "settings-child:" plus the child's name, so the ID follows the name: renaming an
        /// entry in SettingsChildren gives that child a new ID.
        /// </summary>
        private ID ComputeSettingsChildId(string childName)
        {
            var name = "settings-child:" + childName;
            // All three hashed-ID helpers use IxrovikSetupNamespace, and their different prefixes
            // keep a tool and a settings child with the same name apart. A different namespace
            // would change every derived ID, and tool items would then no longer be found by
            // GetToolFunctionsAsync or the configuration methods.
            return new ID(GuidV5(IxrovikSetupNamespace, name));
        }
        
        // Simple UUIDv5 generator (no external dependency)
        private static Guid GuidV5(Guid namespaceId, string name)
        {
            // Produces a name-based UUID version 5: SHA-1 over the namespace's 16 bytes in
            // big-endian order, followed by the UTF-8 name. The same namespace and name always
            // give the same GUID, which is what makes the hashed item IDs repeatable.
            var nsBytes = namespaceId.ToByteArray();
            // Guid.ToByteArray stores the first three groups little-endian; swapping them gives
            // the big-endian order the UUID hash is defined over.
            SwapByteOrder(nsBytes); // .NET GUID byte order (little-endian)
            var nameBytes = System.Text.Encoding.UTF8.GetBytes(name);
            byte[] hash;
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
            {
                // TransformBlock and then TransformFinalBlock hash the namespace bytes followed by
                // the name as one stream, which equals hashing their concatenation.
                sha1.TransformBlock(nsBytes, 0, nsBytes.Length, null, 0);
                sha1.TransformFinalBlock(nameBytes, 0, nameBytes.Length);
                hash = sha1.Hash;
            }
            var newGuid = new byte[16];
            // The first 16 of SHA-1's 20 bytes become the GUID. The next two lines keep the low
            // nibble of byte 6 under version 5 and the low six bits of byte 8 under variant bits
            // 10; for example, 0xAB in byte 6 becomes 0x5B, and 0xFF in byte 8 becomes 0xBF.
            Array.Copy(hash, 0, newGuid, 0, 16);
            // Set version 5
            newGuid[6] = (byte)((newGuid[6] & 0x0f) | 0x50);
            // Set variant RFC 4122
            newGuid[8] = (byte)((newGuid[8] & 0x3f) | 0x80);
            // Swapping back puts the big-endian result into the layout the Guid(byte[])
            // constructor expects, so the GUID's text matches the standard UUIDv5 text.
            SwapByteOrder(newGuid);
            return new Guid(newGuid);
        }

        /// <summary>
        /// Reverses bytes 0-3 and swaps 4-5 and 6-7, converting between .NET's mixed-endian GUID
        /// layout and big-endian order; applying it twice restores the input. For example, bytes 00
        /// 01 02 03 04 05 06 07 become 03 02 01 00 05 04 07 06, and bytes 8-15 stay as they are.
        /// </summary>
        private static void SwapByteOrder(byte[] guid)
        {
            Swap(0, 3);
            Swap(1, 2);
            Swap(4, 5);
            Swap(6, 7);
            void Swap(int a, int b)
            {
                var tmp = guid[a];
                guid[a] = guid[b];
                guid[b] = tmp;
            }
        }
        
        /// <summary>
        /// Turns a key into a path under modelsFolder by stripping a leading "Ai Models/" (ignoring
        /// case) and appending the rest. For example, "Ai Models/VendorA/chat-small" resolves
        /// .../Ai Models/VendorA/chat-small, and "chat-small" alone resolves a direct child. A null
        /// or empty key gives null.
        /// </summary>
        private Item FindModelByKey(Item modelsFolder, string key)
        {
            if (string.IsNullOrEmpty(key))
                return null;
            
            // Handle both "Ai Models/ModelName" and just "ModelName" formats
            var modelName = key.StartsWith($"{AiModelsFolderName}/", StringComparison.OrdinalIgnoreCase)
                ? key.Substring(AiModelsFolderName.Length + 1)
                : key;
            
            // Construct full path: modelsFolder.Paths.Path + "/" + modelName
            var fullPath = $"{modelsFolder.Paths.Path}/{modelName}";
            return modelsFolder.Database.GetItem(fullPath);
        }
        
        /// <summary>
        /// Only the last segment of a slash key is kept, so "Team/Writer" and "Writer" both look up
        /// the direct child named Writer. Agents nested in subfolders are not reached this way. A
        /// null or empty key gives null.
        /// </summary>
        private Item FindAgentByKey(Item agentsFolder, string key)
        {
            if (string.IsNullOrEmpty(key))
                return null;
            
            // Handle both "Pages/Name" and just "Name" formats
            var agentName = key.Contains('/')
                ? key.Split('/').Last()
                : key;
            
            // Get direct child by name
            return agentsFolder.Children[agentName];
        }

        /// <summary>
        /// Create a new model item in Sitecore
        /// </summary>
        public async Task<string> CreateModelAsync(CreateModelRequest request)
        {
            // Creates one model item by hand for a provider. The template comes from TemplateType
            // and the folder from the provider's type, and creation is refused if a model with the
            // same Model Name and template already sits under that folder. Returns the new item's
            // GUID text.
            var settingsRootItem = GetSettingsRootItem();
            if (settingsRootItem == null)
                throw new InvalidOperationException("Ixrovik settings root not found");

            // Only null or empty values are refused here, so whitespace-only values pass this
            // check.
            if (string.IsNullOrEmpty(request.TemplateType) || string.IsNullOrEmpty(request.ModelName) || string.IsNullOrEmpty(request.ProviderId))
                throw new InvalidOperationException("TemplateType, ModelName, and ProviderId are required");

            var master = settingsRootItem.Database;
            var modelsFolder = EnsureAiModelsFolder(settingsRootItem);

            // ItemName names the item when it is given; otherwise the trimmed Model Name does. The
            // Model Name field itself keeps the untrimmed request value.
            var internalItemName = string.IsNullOrWhiteSpace(request.ItemName)
                ? request.ModelName.Trim()
                : request.ItemName.Trim();

            // Determine template ID based on template type
            TemplateItem template;
            ID templateId;
            // Only these three exact template names are accepted. Their template IDs are the same
            // ones CreateModelFromProvider picks by model type.
            switch (request.TemplateType)
            {
                case "Ai Chat Model":
                    templateId = ID.Parse("{d2e3f4a5-4b5c-5c6d-bf0b-3e4f5a6b7c8e}");
                    break;
                case "Ai Embeddings Model":
                    templateId = ID.Parse("{e3f4a5b6-5c6d-6e7f-cf1c-4f5a6b7c8d9e}");
                    break;
                case "Ai Image Model":
                    templateId = ID.Parse("{f4a5b6c7-6d7e-7f8a-df2d-5a6b7c8d9e0f}");
                    break;
                default:
                    throw new InvalidOperationException($"Unknown template type: {request.TemplateType}");
            }

            template = master.GetTemplate(templateId);
            if (template == null)
                throw new InvalidOperationException($"Template not found for type: {request.TemplateType}");

            // Get provider for folder organization
            if (!ID.TryParse(request.ProviderId, out var providerId))
                throw new InvalidOperationException("Invalid provider ID format");

            var providerItem = master.GetItem(providerId);
            if (providerItem == null)
                throw new InvalidOperationException("Provider not found");

            var baseUrl = providerItem["API Base Url"] ?? "";
            var providerTypeId = providerItem["Provider Type"];
            if (string.IsNullOrWhiteSpace(providerTypeId))
            {
                throw new InvalidOperationException($"Provider '{providerItem.Name}' is missing Provider Type.");
            }

            // The folder is named after the matching registered type's display name. Only when no
            // type matches is GetProviderFolderName's name-based guess used; for example, an
            // unregistered type "vertex" with model "model-x" gives "Google Vertex AI".
            var providerTypeDisplayName = _providerTypes.FirstOrDefault(p =>
                    p.ProviderId.Equals(providerTypeId, StringComparison.OrdinalIgnoreCase))?.DisplayName;

            // Determine provider folder name: use ProviderType display name as default, fallback to model ID or ProviderType
            var providerFolderName = !string.IsNullOrWhiteSpace(providerTypeDisplayName)
                ? providerTypeDisplayName
                : GetProviderFolderName(providerTypeId, request.ModelName);
            
            // Ensure provider folder exists
            var providerFolder = modelsFolder.Children[providerFolderName] ?? EnsureFolder(modelsFolder, providerFolderName);

            using (new SecurityDisabler())
            {
                // Check if a model with this Model Name and template already exists
                // Use Axes.GetDescendants() to search recursively (more reliable than Children iteration)
                var existingModel = providerFolder.Axes.GetDescendants()
                    .FirstOrDefault(m => 
                        m["Model Name"] == request.ModelName
                        && m.TemplateID == templateId);
                
                // The duplicate check compares Model Name exactly (case-sensitive) and the
                // template ID across all descendants of the provider folder. The same model ID
                // under another provider folder, or with another template, is allowed.
                if (existingModel != null)
                {
                    // Log detailed info about the existing model with comprehensive logging
                    var existingPath = existingModel.Paths.Path;
                    var existingId = existingModel.ID.Guid.ToString();
                    var existingModelNameField = existingModel["Model Name"];
                    var existingItemName = existingModel.Name;
                    var existingTemplateName = existingModel.TemplateName;
                    
                    _traceLog.Warn<SetupWizardService>($"Attempted to create duplicate model '{request.ModelName}'. " +
                        $"Existing model found at '{existingPath}' " +
                        $"(ID: {existingId}, " +
                        $"Template: {existingTemplateName}, " +
                        $"Item Name: '{existingItemName}', " +
                        $"Model Name Field: '{existingModelNameField}')");
                    
                    throw new InvalidOperationException(
                        $"Model with name '{request.ModelName}' already exists at '{existingPath}' (ID: {existingId}). " +
                        $"The model may not be visible in the list if it wasn't loaded properly by GetInstalledModelsAsync. " +
                        $"Please check the model at this path in Sitecore, or try refreshing the models list. " +
                        $"If the model should be visible, there may be an issue with how models are being loaded.");
                }

                var modelItem = providerFolder.Add(internalItemName, template);
                modelItem.Editing.BeginEdit();
                try
                {
                    modelItem["Model Name"] = request.ModelName;
                    // Provider is stored as an uppercase GUID in braces, the same form the other
                    // writers use, so ModelItemMatchesProvider and the listings parse it alike.
                    modelItem["Provider"] = $"{{{providerId.Guid.ToString().ToUpper()}}}";
                    
                    // Set pricing fields
                    if (request.Pricing != null)
                    {
                        // Image models get their three image costs as invariant-culture text, with
                        // null written as empty, plus the raw provider pricing JSON.
                        if (request.TemplateType == "Ai Image Model")
                        {
                            modelItem["Input Text Token Cost Per Million"] = request.Pricing.InputTextTokenCostPerMillion?.ToString(CultureInfo.InvariantCulture) ?? "";
                            modelItem["Input Image Token Cost Per Million"] = request.Pricing.InputImageTokenCostPerMillion?.ToString(CultureInfo.InvariantCulture) ?? "";
                            modelItem["Output Image Token Cost Per Million"] = request.Pricing.OutputImageTokenCostPerMillion?.ToString(CultureInfo.InvariantCulture) ?? "";
                            modelItem["Provider Pricing JSON"] = request.Pricing.ProviderPricingJson ?? "";
                        }
                        else
                        {
                            // Pricing field IDs shared by Chat and Embeddings models
                            var inputCostFieldId = ID.Parse("{a2b3c4d5-6e7f-8a9b-0c1d-2e3f4a5b6c7d}");
                            // Chat and embeddings costs are written by field ID and only when a
                            // value is present, so a missing price keeps the template's value
                            // instead of clearing it. The batch input cost is not set on this
                            // path.
                            var outputCostFieldId = ID.Parse("{c4d5e6f7-8a9b-0c1d-2e3f-4a5b6c7d8e9f}");
                            var cachedInputCostFieldId = ID.Parse("{b3c4d5e6-7f8a-9b0c-1d2e-3f4a5b6c7d8e}");
                            var cacheWriteCostFieldId = ID.Parse("{c5d6e7f8-9a0b-1c2d-3e4f-5a6b7c8d9e0f}");
                            
                            // Both templates have these fields, so this works for both
                            if (request.Pricing.InputCostPerMillionTokens.HasValue)
                                modelItem[inputCostFieldId] = request.Pricing.InputCostPerMillionTokens.Value.ToString(CultureInfo.InvariantCulture);
                            if (request.Pricing.OutputCostPerMillionTokens.HasValue)
                                modelItem[outputCostFieldId] = request.Pricing.OutputCostPerMillionTokens.Value.ToString(CultureInfo.InvariantCulture);
                            if (request.Pricing.CachedInputCostPerMillionTokens.HasValue)
                                modelItem[cachedInputCostFieldId] = request.Pricing.CachedInputCostPerMillionTokens.Value.ToString(CultureInfo.InvariantCulture);
                            if (request.Pricing.CacheWriteCostPerMillionTokens.HasValue)
                                modelItem[cacheWriteCostFieldId] = request.Pricing.CacheWriteCostPerMillionTokens.Value.ToString(CultureInfo.InvariantCulture);
                        }
                    }
                }
                finally
                {
                    modelItem.Editing.EndEdit();
                }

                return await Task.FromResult(modelItem.ID.Guid.ToString());
            }
        }

        /// <summary>
        /// Same per-Key collapsing as GetEmbeddingsModelsAsync, applied to "Ai Chat Model" entries.
        /// </summary>
        public async Task<List<ModelDto>> GetChatModelsAsync()
        {
            // Get all chat models from installed models
            // Chat models are typically in the Ai Models folder only
            var installedModels = await GetInstalledModelsAsync();
            var allModels = new Dictionary<string, ModelDto>(StringComparer.OrdinalIgnoreCase);
            
            // Filter to only chat models
            foreach (var model in installedModels.Where(m => m.TemplateType == "Ai Chat Model"))
            {
                allModels[model.Key] = model;
            }
            
            return allModels.Values.ToList();
        }

        /// <summary>
        /// Fetches a provider's model catalog and marks each entry with its install state. It reads
        /// the provider item, resolves credentials unless the type has a static catalog, builds an
        /// AiProviderConfig and resolves the provider type implementation. It then lists that
        /// type's models and matches each one against GetInstalledModelsAsync by Model Name and
        /// provider.
        /// </summary>
        public async Task<List<ProviderModelDto>> GetProviderModelsAsync(string providerId)
        {
            if (string.IsNullOrEmpty(providerId))
                throw new ArgumentException("Provider ID is required", nameof(providerId));

            var master = Factory.GetDatabase("master");
            if (!ID.TryParse(providerId, out var epId))
                throw new ArgumentException("Invalid provider ID format", nameof(providerId));

            var providerItem = master.GetItem(epId);
            if (providerItem == null)
                throw new InvalidOperationException($"Provider item not found: {providerId}");

            var baseUrl = providerItem["API Base Url"] ?? "";
            var providerTypeId = providerItem["Provider Type"];
            if (string.IsNullOrWhiteSpace(providerTypeId))
            {
                throw new InvalidOperationException($"Provider '{providerItem.Name}' is missing Provider Type.");
            }

            var providerTypeDefinition = _providerTypes.FirstOrDefault(p =>
                p.ProviderId.Equals(providerTypeId, StringComparison.OrdinalIgnoreCase));

            // Resolve API key from provider item
            AiProviderCredentials resolvedCredentials = null;
            
            // Only require API key for dynamic catalog providers
            // Static catalog providers don't need API keys
            if (providerTypeDefinition == null || !providerTypeDefinition.IsStaticCatalog)
            {
                // Credentials come from the secret resolver, and a base URL it returns overrides
                // the one on the item. A provider type that is not registered is treated like a
                // dynamic catalog and resolved too.
                resolvedCredentials = _aiProviderSecretResolver.Resolve(providerItem);
                baseUrl = resolvedCredentials.BaseUrl ?? baseUrl;
            }

            var apiKey = resolvedCredentials?.ApiKey;

            // ProviderId holds the provider item's ID as it was passed in; ProviderType holds the
            // type ID read from that item.
            var providerConfig = new AiProviderConfig
            {
                ProviderId = providerId,
                BaseUrl = baseUrl,
                ApiKey = apiKey,
                ProviderType = providerTypeId
            };

            // Check if a provider type can be resolved
            if (!_providerTypeResolver.HasProviderType(providerConfig))
            {
                throw new InvalidOperationException($"No provider type available for provider type '{providerTypeId}'");
            }

            // Call Model Catalog
            var providerType = _providerTypeResolver.Resolve(providerConfig);
            var providerModels = await providerType.ListModelsAsync(providerConfig);

            // Check which models are already installed and compare pricing
            var installedModels = await GetInstalledModelsAsync();
            foreach (var model in providerModels)
            {
                // FindInstalledModel matches the catalog model ID against installed Model Name
                // values, ignoring case. It prefers entries linked to this provider and otherwise
                // takes one with no provider at all.
                var installed = FindInstalledModel(installedModels, providerId, model.Id);
                if (installed != null)
                {
                    model.IsInstalled = true;
                    model.InstalledItemId = installed.Id;

                    // Compare pricing fields
                    if (model.Pricing != null && installed.Pricing != null)
                    {
                        // Pricing is compared only when both sides carry it; otherwise
                        // PricingDiffers is not touched.
                        bool pricingDiffers;
                        
                        // Only the fields for the model's own type are compared. Decimal equality
                        // ignores trailing zeros, so 3.00 against 3 is not a difference, while
                        // null against 0 is one.
                        if (model.ModelType == "image")
                        {
                            // Compare image-specific pricing fields
                            var inputTextDiffers = model.Pricing.InputTextTokenCostPerMillion != installed.Pricing.InputTextTokenCostPerMillion;
                            var inputImageDiffers = model.Pricing.InputImageTokenCostPerMillion != installed.Pricing.InputImageTokenCostPerMillion;
                            var outputImageDiffers = model.Pricing.OutputImageTokenCostPerMillion != installed.Pricing.OutputImageTokenCostPerMillion;
                            
                            pricingDiffers = inputTextDiffers || inputImageDiffers || outputImageDiffers;
                            
                            if (pricingDiffers)
                            {
                                _traceLog.Info<SetupWizardService>($"PricingDiffers for {model.Id}: " +
                                    $"inputText={model.Pricing.InputTextTokenCostPerMillion} vs {installed.Pricing.InputTextTokenCostPerMillion} (differs={inputTextDiffers}), " +
                                    $"inputImage={model.Pricing.InputImageTokenCostPerMillion} vs {installed.Pricing.InputImageTokenCostPerMillion} (differs={inputImageDiffers}), " +
                                    $"outputImage={model.Pricing.OutputImageTokenCostPerMillion} vs {installed.Pricing.OutputImageTokenCostPerMillion} (differs={outputImageDiffers})");
                            }
                        }
                        else
                        {
                            // Compare chat/embeddings pricing fields
                            var inputDiffers = model.Pricing.InputCostPerMillionTokens != installed.Pricing.InputCostPerMillionTokens;
                            var outputDiffers = model.Pricing.OutputCostPerMillionTokens != installed.Pricing.OutputCostPerMillionTokens;
                            var cachedInputDiffers = model.Pricing.CachedInputCostPerMillionTokens != installed.Pricing.CachedInputCostPerMillionTokens;
                            var cacheWriteDiffers = model.Pricing.CacheWriteCostPerMillionTokens != installed.Pricing.CacheWriteCostPerMillionTokens;
                            var batchInputDiffers = model.Pricing.BatchInputCostPerMillionTokens != installed.Pricing.BatchInputCostPerMillionTokens;
                            
                            pricingDiffers = inputDiffers || outputDiffers || cachedInputDiffers || cacheWriteDiffers || batchInputDiffers;
                            
                            if (pricingDiffers)
                            {
                                _traceLog.Info<SetupWizardService>($"PricingDiffers for {model.Id}: " +
                                    $"input={model.Pricing.InputCostPerMillionTokens} vs {installed.Pricing.InputCostPerMillionTokens} (differs={inputDiffers}), " +
                                    $"output={model.Pricing.OutputCostPerMillionTokens} vs {installed.Pricing.OutputCostPerMillionTokens} (differs={outputDiffers}), " +
                                    $"cachedInput={model.Pricing.CachedInputCostPerMillionTokens} vs {installed.Pricing.CachedInputCostPerMillionTokens} (differs={cachedInputDiffers}), " +
                                    $"cacheWrite={model.Pricing.CacheWriteCostPerMillionTokens} vs {installed.Pricing.CacheWriteCostPerMillionTokens} (differs={cacheWriteDiffers}), " +
                                    $"batchInput={model.Pricing.BatchInputCostPerMillionTokens} vs {installed.Pricing.BatchInputCostPerMillionTokens} (differs={batchInputDiffers})");
                            }
                        }
                        
                        model.PricingDiffers = pricingDiffers;
                    }
                }
            }

            return providerModels.ToList();
        }

        /// <summary>
        /// Applies a provider's catalog to the selected catalog IDs in one of two modes:
        /// "updatePricing" refreshes existing models and "createMissing" creates absent ones. Each
        /// selection is handled on its own. Problems go into Errors, skips and successes are
        /// counted, and one failing model does not stop the rest.
        /// </summary>
        public async Task<UpsertProviderModelsResult> UpsertProviderModelsAsync(UpsertProviderModelsRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            if (string.IsNullOrEmpty(request.ProviderId))
                throw new ArgumentException("Provider ID is required");

            if (request.SelectedModelIds == null || request.SelectedModelIds.Count == 0)
                throw new ArgumentException("At least one model must be selected");

            var result = new UpsertProviderModelsResult();

            var master = Factory.GetDatabase("master");
            if (!ID.TryParse(request.ProviderId, out var epId))
                throw new ArgumentException("Invalid provider ID format");

            var providerItem = master.GetItem(epId);
            if (providerItem == null)
                throw new InvalidOperationException($"Provider item not found: {request.ProviderId}");

            var baseUrl = providerItem["API Base Url"] ?? "";
            var providerTypeId = providerItem["Provider Type"];
            if (string.IsNullOrWhiteSpace(providerTypeId))
            {
                throw new InvalidOperationException($"Provider '{providerItem.Name}' is missing Provider Type.");
            }

            var providerTypeDefinition = _providerTypes.FirstOrDefault(p =>
                p.ProviderId.Equals(providerTypeId, StringComparison.OrdinalIgnoreCase));

            // Resolve API key from provider item
            AiProviderCredentials resolvedCredentials = null;
            
            // Only require API key for dynamic catalog providers
            // Static catalog providers don't need API keys
            if (providerTypeDefinition == null || !providerTypeDefinition.IsStaticCatalog)
            {
                // Credentials are resolved as in GetProviderModelsAsync. In this method the config
                // built from them serves only to resolve the type's display name, because the
                // catalog is fetched again through GetProviderModelsAsync.
                resolvedCredentials = _aiProviderSecretResolver.Resolve(providerItem);
                baseUrl = resolvedCredentials.BaseUrl ?? baseUrl;
            }

            var apiKey = resolvedCredentials?.ApiKey;

            var providerConfig = new AiProviderConfig
            {
                ProviderId = request.ProviderId,
                BaseUrl = baseUrl,
                ApiKey = apiKey,
                ProviderType = providerTypeId
            };

            // Get the resolved provider type to determine the display name for folder structure
            var providerType = _providerTypeResolver.Resolve(providerConfig);
            // The type's display name becomes the top-level folder under Ai Models for every model
            // created in this call.
            var providerTypeDisplayName = providerType.DisplayName;

            // Get models from provider for creation
            var providerModels = await GetProviderModelsAsync(request.ProviderId);
            // Catalog entries are indexed by ID ignoring case, so a selected ID matches regardless
            // of case. ToDictionary throws if the catalog holds two IDs that are equal under that
            // comparison.
            var providerModelsByName = providerModels.ToDictionary(m => m.Id, m => m, StringComparer.OrdinalIgnoreCase);

            // Get installed models folder
            var settingsRootItem = GetSettingsRootItem();
            if (settingsRootItem == null)
                throw new InvalidOperationException("Ixrovik settings root not found");

            var modelsFolder = EnsureAiModelsFolder(settingsRootItem);

            // Get installed models
            var installedModels = await GetInstalledModelsAsync();

            // The installed list is read once, before the loop, so a model created earlier in this
            // call is not seen by later selections.
            using (new SecurityDisabler())
            {
                foreach (var modelId in request.SelectedModelIds)
                {
                    try
                    {
                        if (!providerModelsByName.TryGetValue(modelId, out var providerModel))
                        {
                            result.Errors.Add($"Model '{modelId}' not found in provider catalog");
                            continue;
                        }

                        var installedModel = FindInstalledModel(installedModels, request.ProviderId, modelId);
                        var isInstalled = installedModel != null;

                        if (request.Mode == "updatePricing")
                        {
                            // Update existing models only
                            if (!isInstalled)
                            {
                                result.SkippedCount++;
                                continue;
                            }

                            // UpdateModelPricing returns false only for an unparsable ID or an
                            // item that has disappeared. Such a model is neither counted nor
                            // listed as an error.
                            if (UpdateModelPricing(master, installedModel.Id, providerModel))
                            {
                                result.UpdatedCount++;
                            }
                        }
                        else if (request.Mode == "createMissing")
                        {
                            // Create only missing models
                            if (isInstalled)
                            {
                                result.SkippedCount++;
                                continue;
                            }

                            // A false return means a missing template or an existing model with
                            // the same Model Name for a compatible provider.
                            // CreateModelFromProvider logs it, and the counts stay unchanged.
                            if (CreateModelFromProvider(master, modelsFolder, request.ProviderId, providerModel, providerTypeDisplayName))
                            {
                                result.CreatedCount++;
                            }
                        }
                        else
                        {
                            // The mode check sits inside the loop, so an unknown Mode adds one
                            // error for each selected model.
                            result.Errors.Add($"Unknown mode: {request.Mode}");
                        }
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Error<SetupWizardService>($"Error processing model '{modelId}': {ex.Message}");
                        result.Errors.Add($"Error processing '{modelId}': {ex.Message}");
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Creates one model item from a catalog entry under Ai Models/&lt;type display name&gt;,
        /// optionally inside a subfolder named after the model ID's prefix. It fills Model Name,
        /// Provider, token limits and pricing. It returns false without writing when the template
        /// is missing or the model already exists for this provider.
        /// </summary>
        private bool CreateModelFromProvider(Database master, Item modelsFolder, string providerId, 
            ProviderModelDto providerModel, string providerTypeDisplayName)
        {
            // Determine template ID based on model type
            ID templateId;
            // Any model type other than "embeddings" or "image", including null, becomes a chat
            // model.
            switch (providerModel.ModelType)
            {
                case "embeddings":
                    templateId = ID.Parse("{e3f4a5b6-5c6d-6e7f-cf1c-4f5a6b7c8d9e}"); // Ai Embeddings Model
                    break;
                case "image":
                    templateId = ID.Parse("{f4a5b6c7-6d7e-7f8a-df2d-5a6b7c8d9e0f}"); // Ai Image Model
                    break;
                case "chat":
                default:
                    templateId = ID.Parse("{d2e3f4a5-4b5c-5c6d-bf0b-3e4f5a6b7c8e}"); // Ai Chat Model
                    break;
            }

            var template = master.GetTemplate(templateId);
            if (template == null)
            {
                _traceLog.Error<SetupWizardService>($"Template not found for type: {providerModel.ModelType}");
                return false;
            }

            // Determine folder structure: ProviderType display name -> Model ID prefix -> Model item
            var providerFolder = modelsFolder.Children[providerTypeDisplayName] ?? EnsureModelFolder(modelsFolder, providerTypeDisplayName);
            
            // Extract model ID prefix (e.g., "openai" from "openai/gpt-4.1")
            var modelIdPrefix = GetProviderFolderNameFromModelId(providerModel.Id, providerModel.Provider);
            
            // Ensure model ID prefix folder exists (may be nested under category folders)
            var targetFolder = providerFolder;
            // The prefix folder is skipped when it would repeat the provider folder: both names
            // are reduced to lowercase letters and digits and compared. Display "OpenRouter" with
            // model "openai/x" gives "openrouter" against "openai", so the model goes to
            // OpenRouter/Openai. Display "OpenAI" with prefix "Openai" both reduce to "openai", so
            // the model stays directly in OpenAI.
            if (!string.IsNullOrWhiteSpace(modelIdPrefix))
            {
                var providerFolderSlugWithoutSeparators = new string((providerTypeDisplayName ?? string.Empty)
                    .Where(char.IsLetterOrDigit)
                    .ToArray()).ToLowerInvariant();

                var modelPrefixSlugWithoutSeparators = new string((modelIdPrefix ?? string.Empty)
                    .Where(char.IsLetterOrDigit)
                    .ToArray()).ToLowerInvariant();

                if (!string.Equals(providerFolderSlugWithoutSeparators, modelPrefixSlugWithoutSeparators, StringComparison.Ordinal))
                {
                    targetFolder = providerFolder.Children[modelIdPrefix] ?? EnsureModelFolder(providerFolder, modelIdPrefix);
                }
            }
            
            // Create model item name (sanitize model ID for use as item name)
            var modelItemName = SanitizeItemName(providerModel.Id);
            
            // Check if model already exists - check all models by Model Name field and provider association
            // This handles cases where provider might not be set or differs
            var allModels = modelsFolder.Axes.GetDescendants();
            // The duplicate search covers the whole Ai Models tree, not just the target folder,
            // and compares Model Name ignoring case. A model with no Provider counts as a match
            // for any provider, so an unlinked model with the same ID blocks creation.
            var existingModel = allModels.FirstOrDefault(m => 
                string.Equals(m["Model Name"], providerModel.Id, StringComparison.OrdinalIgnoreCase)
                && ModelItemMatchesProvider(m, providerId));

            if (existingModel != null)
            {
                _traceLog.Warn<SetupWizardService>($"Model '{providerModel.Id}' already exists at '{existingModel.Paths.Path}'");
                return false;
            }

            // Create model item
            var modelItem = targetFolder.Add(modelItemName, template);
            modelItem.Editing.BeginEdit();
            try
            {
                // Model Name keeps the full catalog ID, prefix included, while the item name drops
                // the prefix. FindInstalledModel and the duplicate check both match on this field.
                modelItem["Model Name"] = providerModel.Id; // Use full model ID as Model Name
                
                // Set provider
                if (ID.TryParse(providerId, out var providerIdObj))
                {
                    modelItem["Provider"] = $"{{{providerIdObj.Guid.ToString().ToUpper()}}}";
                }

                // Set token limits
                if (providerModel.ContextLength.HasValue)
                {
                    // Token limits are written only when the catalog supplies them; otherwise the
                    // item keeps the template's values.
                    modelItem["Max Context Window Tokens"] = providerModel.ContextLength.Value.ToString();
                }

                if (providerModel.MaxCompletionTokens.HasValue)
                {
                    modelItem["Max Response Tokens"] = providerModel.MaxCompletionTokens.Value.ToString();
                }

                // Set pricing fields
                SetModelPricingFields(modelItem, providerModel);
            }
            finally
            {
                modelItem.Editing.EndEdit();
            }

            _traceLog.Info<SetupWizardService>($"Created model '{providerModel.Id}' at '{modelItem.Paths.Path}'");
            return true;
        }

        /// <summary>
        /// Rewrites the token limits the catalog supplies and all pricing fields for the catalog
        /// model's type on one existing item. Returns false for an unparsable ID or a missing item,
        /// and true otherwise, even when no value changed.
        /// </summary>
        private bool UpdateModelPricing(Database master, string modelItemId, ProviderModelDto providerModel)
        {
            if (!ID.TryParse(modelItemId, out var itemId))
                return false;

            var item = master.GetItem(itemId);
            if (item == null)
                return false;

            item.Editing.BeginEdit();
            try
            {
                // Update token limits
                if (providerModel.ContextLength.HasValue)
                {
                    item["Max Context Window Tokens"] = providerModel.ContextLength.Value.ToString();
                }

                if (providerModel.MaxCompletionTokens.HasValue)
                {
                    item["Max Response Tokens"] = providerModel.MaxCompletionTokens.Value.ToString();
                }

                // Update pricing fields
                SetModelPricingFields(item, providerModel);
            }
            finally
            {
                item.Editing.EndEdit();
            }

            _traceLog.Info<SetupWizardService>($"Updated pricing for model '{providerModel.Id}'");
            return true;
        }

        /// <summary>
        /// Rounds half away from zero to the given number of decimals before testing. With 2
        /// decimals, 0.004 rounds to 0.00 and gives false, while 0.005 rounds to 0.01 and gives
        /// true. Null and negative values give false.
        /// </summary>
        private bool RoundsToNonZero(decimal? value, int decimals)
        {
            if (!value.HasValue)
            {
                return false;
            }

            return Math.Round(value.Value, decimals, MidpointRounding.AwayFromZero) > 0m;
        }

        /// <summary>
        /// Null becomes an empty string, which clears the field when written. Values use the
        /// invariant culture, so 0.15 is stored as "0.15" and ParseDecimal reads it back the same
        /// way under any server culture.
        /// </summary>
        private static string FormatImportedPricingField(decimal? value)
        {
            if (!value.HasValue)
            {
                return string.Empty;
            }

            return value.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Chooses field names by the catalog model's type, mirroring the split in GetModelPricing.
        /// Unlike CreateModelAsync, it writes every field of the chosen shape, so a price missing
        /// from the catalog clears the stored one. A null Pricing leaves every field as it is.
        /// </summary>
        private void SetModelPricingFields(Item modelItem, ProviderModelDto providerModel)
        {
            if (providerModel.Pricing == null)
                return;

            if (providerModel.ModelType == "image")
            {
                modelItem["Input Text Token Cost Per Million"] = FormatImportedPricingField(providerModel.Pricing.InputTextTokenCostPerMillion);
                modelItem["Input Image Token Cost Per Million"] = FormatImportedPricingField(providerModel.Pricing.InputImageTokenCostPerMillion);
                modelItem["Output Image Token Cost Per Million"] = FormatImportedPricingField(providerModel.Pricing.OutputImageTokenCostPerMillion);
            }
            else
            {
                modelItem["Input Cost Per Million Tokens"] = FormatImportedPricingField(providerModel.Pricing.InputCostPerMillionTokens);
                modelItem["Output Cost Per Million Tokens"] = FormatImportedPricingField(providerModel.Pricing.OutputCostPerMillionTokens);
                modelItem["Cached Input Cost Per Million Tokens"] = FormatImportedPricingField(providerModel.Pricing.CachedInputCostPerMillionTokens);
                modelItem["Cache Write Cost Per Million Tokens"] = FormatImportedPricingField(providerModel.Pricing.CacheWriteCostPerMillionTokens);
                modelItem["Input Cost Per Million Tokens - Batch"] = FormatImportedPricingField(providerModel.Pricing.BatchInputCostPerMillionTokens);
            }
        }

        /// <summary>
        /// Takes the text before the first slash and capitalises it, so "openai/gpt-5" gives
        /// "Openai". With no slash, or a slash at position 0, the fallback provider is capitalised
        /// instead, and "Other" is used when the fallback is null. An empty fallback yields an
        /// empty name, which leaves the model directly in the provider folder.
        /// </summary>
        private string GetProviderFolderNameFromModelId(string modelId, string fallbackProvider)
        {
            if (string.IsNullOrEmpty(modelId))
                return CapitalizeFirst(fallbackProvider ?? "Other");

            // Extract provider from model ID prefix (e.g., "openai" from "openai/gpt-5")
            var slashIndex = modelId.IndexOf('/');
            if (slashIndex > 0)
            {
                var modelIdPrefix = modelId.Substring(0, slashIndex);
                return CapitalizeFirst(modelIdPrefix);
            }

            return CapitalizeFirst(fallbackProvider ?? "Other");
        }

        /// <summary>
        /// Upper-cases the first character and lower-cases the rest, both under the current
        /// culture. For example, "OpenAI" becomes "Openai" and "x-AI" becomes "X-ai".
        /// </summary>
        private string CapitalizeFirst(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;
            return char.ToUpper(input[0]) + input.Substring(1).ToLower();
        }

        /// <summary>
        /// Drops everything up to the first slash, turns backslash, dot and colon into hyphens, and
        /// removes * ? " &lt; &gt; |. It then collapses runs of hyphens and trims them from both
        /// ends. For example, "vendor/model-1.5:beta" becomes "model-1-5-beta", and an ID that ends
        /// up empty becomes "unknown". Slashes after the first one are kept, so "a/b/c" becomes
        /// "b/c".
        /// </summary>
        private string SanitizeItemName(string modelId)
        {
            if (string.IsNullOrEmpty(modelId))
                return "unknown";

            // Replace invalid characters for Sitecore item names
            var sanitized = modelId;
            
            // Remove provider prefix if present (e.g., "openai/" or "anthropic/")
            // This ensures consistent item names regardless of provider - multiple models can share similar names
            var slashIndex = sanitized.IndexOf('/');
            // The prefix is stripped only when the slash has text on both sides, so "vendor/"
            // keeps its slash and "/model" keeps its leading slash.
            if (slashIndex > 0 && slashIndex < sanitized.Length - 1)
            {
                sanitized = sanitized.Substring(slashIndex + 1);
            }
            
            // Replace invalid characters
            sanitized = sanitized
                .Replace("\\", "-")
                .Replace(".", "-")
                .Replace(":", "-")
                .Replace("*", "")
                .Replace("?", "")
                .Replace("\"", "")
                .Replace("<", "")
                .Replace(">", "")
                .Replace("|", "");
            
            // Remove leading/trailing hyphens and multiple consecutive hyphens
            while (sanitized.Contains("--"))
                sanitized = sanitized.Replace("--", "-");
            while (sanitized.StartsWith("-"))
                sanitized = sanitized.Substring(1);
            while (sanitized.EndsWith("-"))
                sanitized = sanitized.Substring(0, sanitized.Length - 1);

            return string.IsNullOrEmpty(sanitized) ? "unknown" : sanitized;
        }

        /// <summary>
        /// Makes two passes. The first looks for an entry whose Name equals the catalog ID and
        /// whose ProviderId equals the given ID, both ignoring case. Failing that, it takes one
        /// with the same Name and no provider. An entry linked to a different provider never
        /// matches.
        /// </summary>
        private ModelDto FindInstalledModel(IEnumerable<ModelDto> installedModels, string providerId, string modelName)
        {
            if (installedModels == null || string.IsNullOrWhiteSpace(modelName))
                return null;

            // Match by Model Name and Provider
            var modelNameLower = modelName;
            
            // Preferred match: same provider and model name
            var match = installedModels
                .FirstOrDefault(m => string.Equals(m.Name, modelNameLower, StringComparison.OrdinalIgnoreCase) 
                    && string.Equals(m.ProviderId, providerId, StringComparison.OrdinalIgnoreCase));

            if (match != null)
                return match;

            // Fallback: match by name when no provider association is set.
            return installedModels.FirstOrDefault(m =>
                string.Equals(m.Name, modelNameLower, StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(m.ProviderId));
        }

        /// <summary>
        /// A blank Provider counts as a match. Otherwise both values must parse as IDs and be
        /// equal, so braced and bare GUID text compare alike. An unparsable value on either side
        /// gives false.
        /// </summary>
        private bool ModelItemMatchesProvider(Item modelItem, string providerId)
        {
            if (modelItem == null)
                return false;

            // Match on the Provider field; a missing provider counts as a match
            var providerField = modelItem["Provider"];
            if (string.IsNullOrWhiteSpace(providerField))
                return true; // Allow missing provider for backward compatibility (may be old models)

            if (ID.TryParse(providerField, out var epId) && ID.TryParse(providerId, out var providerIdObj))
            {
                return epId == providerIdObj;
            }

            return false;
        }
        
        /// <summary>
        /// Get available provider types
        /// </summary>
        public List<ProviderTypeDto> GetProviderTypes()
        {
            // Maps every registered type to a DTO, sorted by display name with the default string
            // comparer.
            return _providerTypes.Select(p => new ProviderTypeDto
            {
                ProviderId = p.ProviderId,
                DisplayName = p.DisplayName,
                DefaultBaseUrl = p.DefaultBaseUrl,
                IsStaticCatalog = p.IsStaticCatalog
            }).OrderBy(p => p.DisplayName).ToList();
        }
        
        /// <summary>
        /// Get all tool functions from IAgentFunction implementations.
        /// </summary>
        public async Task<List<ToolFunctionDto>> GetToolFunctionsAsync()
        {
            // Reports every registered agent function with its install state, taken from whether
            // an item with its hashed ID exists, and whether it needs configuration. The result is
            // sorted by default folder name, then by function name.
            var settingsRootItem = GetSettingsRootItem();
            // Falls back to master directly when no settings root exists, so tool state can be
            // listed before setup has created the settings item.
            var master = settingsRootItem?.Database ?? Factory.GetDatabase("master");

            var result = new List<ToolFunctionDto>();

            foreach (var function in _agentFunctions)
            {
                var deterministicId = ComputeToolDeterministicId(function.FunctionName);
                var toolItem = master.GetItem(deterministicId);
                // ConfigurableFieldCount counts the template's fields other than system and base
                // tool fields, whether or not they are required.
                var configurableFields = GetConfigurableTemplateFields(function.ToolTemplateId, master);
                var requiredFields = function.GetRequiredFieldNames();

                // An installed tool needs configuration when any of its required fields is blank;
                // a tool not yet installed needs it when it has any required field. A function
                // with no required fields never needs it.
                bool needsConfiguration = false;
                if (toolItem != null && requiredFields.Count > 0)
                {
                    foreach (var fieldName in requiredFields)
                    {
                        var value = toolItem[fieldName];
                        if (string.IsNullOrWhiteSpace(value))
                        {
                            needsConfiguration = true;
                            break;
                        }
                    }
                }
                else if (toolItem == null && requiredFields.Count > 0)
                {
                    needsConfiguration = true; // Not installed — needs config after install
                }

                result.Add(new ToolFunctionDto
                {
                    FunctionName = function.FunctionName,
                    Description = function.Description,
                    TemplateId = function.ToolTemplateId.Guid.ToString(),
                    DefaultFolderName = function.DefaultFolderName,
                    IsInstalled = toolItem != null,
                    InstalledItemId = toolItem?.ID.Guid.ToString(),
                    InstalledItemPath = toolItem?.Paths.Path,
                    NeedsConfiguration = needsConfiguration,
                    ConfigurableFieldCount = configurableFields.Count
                });
            }

            // Sort by folder name, then by function name for better organization
            return await Task.FromResult(result
                .OrderBy(f => f.DefaultFolderName)
                .ThenBy(f => f.FunctionName)
                .ToList());
        }

        /// <summary>
        /// Get all installed MCP functions.
        /// </summary>
        public async Task<List<ToolFunctionDto>> GetMcpToolFunctionsAsync()
        {
            // Lists the items in the MCP folder of the tools folder as installed functions.
            // Subfolders and items with a blank Function Name are skipped, and a later item with a
            // function name already listed is dropped, so each name appears once. Entries are
            // sorted by server name, with no server first because null sorts as "", then by
            // function name.
            var toolsFolder = _ixrovikSettings.GetToolsFolder();
            var result = new List<ToolFunctionDto>();

            // MCP functions are created from the tools list, so they're always "installed"
            var mcpFolderName = McpFunction.McpFolderName;
            var mcpFolder = toolsFolder?.Children[mcpFolderName];
            
            if (mcpFolder != null)
            {
                foreach (Item mcpToolItem in mcpFolder.Children)
                {
                    if (mcpToolItem.TemplateID == ToolFolderTemplateId)
                        continue;

                    var functionName = mcpToolItem["Function Name"];
                    if (string.IsNullOrWhiteSpace(functionName))
                        continue;

                    // Skip if already in list (shouldn't happen, but safety check)
                    if (result.Any(r => r.FunctionName == functionName))
                        continue;

                    // Get server name from linked server if available
                    string serverName = null;
                    // Linked Server is read as a reference field. When it points to an item, that
                    // item's Name field (not its item name) becomes ServerName.
                    var linkedServerField = (ReferenceField)mcpToolItem.Fields["Linked Server"];
                    if (linkedServerField?.TargetItem != null)
                    {
                        serverName = linkedServerField.TargetItem["Name"];
                    }

                    // Get description from tool item
                    var description = mcpToolItem["Description"];

                    result.Add(new ToolFunctionDto
                    {
                        FunctionName = functionName,
                        Description = description,
                        TemplateId = mcpToolItem.TemplateID.Guid.ToString(),
                        DefaultFolderName = mcpFolderName,
                        IsInstalled = true, // MCP functions are only created from active servers, so they're always installed
                        InstalledItemId = mcpToolItem.ID.Guid.ToString(),
                        InstalledItemPath = mcpToolItem.Paths.Path,
                        NeedsConfiguration = false, // MCP tools don't have configurable fields
                        ConfigurableFieldCount = 0,
                        ServerName = serverName
                    });
                }
            }

            // Group by server, then sort by function name
            return await Task.FromResult(result
                .OrderBy(f => f.ServerName ?? "")
                .ThenBy(f => f.FunctionName)
                .ToList());
        }

        /// <summary>
        /// Update only MCP tools from all active servers.
        /// </summary>
        public async Task<UpdateToolsResult> UpdateMcpToolsAsync()
        {
            // Rediscovers MCP tools for every server the settings return, creating the MCP folder
            // with the tool folder template when it is missing. Discovered tools, counts and
            // errors from each server are added into one result.
            var toolsFolder = _ixrovikSettings.GetToolsFolder();
            var result = new UpdateToolsResult();

            using (new SecurityDisabler())
            {
                var mcpFolder = toolsFolder.Children[McpFunction.McpFolderName] 
                    ?? EnsureToolFolder(toolsFolder, McpFunction.McpFolderName);

                var mcpServers = _ixrovikSettings.GetMcpServers();
                foreach (var mcpServer in mcpServers)
                {
                    // Servers are awaited one after another, so the total time is the sum over all
                    // servers.
                    var res = await _mcpService.CreateMcpFunctionItemsAsync(mcpServer, mcpFolder);
                    result.ToolsDiscovered.AddRange(res.ToolsDiscovered);
                    result.NewToolsDiscoveredCount += res.NewToolsDiscoveredCount;
                    result.UpdatedCount += res.UpdatedCount;
                    result.Errors.AddRange(res.Errors);
                }
            }

            return await Task.FromResult(result);
        }

        /// <summary>
        /// Hashes "tool:" plus the function name exactly as given, so the ID is case-sensitive:
        /// "Search" and "search" give different IDs. Every tool lookup here passes the function's
        /// own FunctionName.
        /// </summary>
        private ID ComputeToolDeterministicId(string functionName)
        {
            var name = "tool:" + functionName;
            return new ID(GuidV5(IxrovikSetupNamespace, name));
        }

        /// <summary>
        /// Returns configurable template fields (excludes system fields and the base tool template fields).
        /// </summary>
        private List<TemplateFieldItem> GetConfigurableTemplateFields(
            ID templateId,
            Database database)
        {
            // A missing template yields an empty list. Otherwise fields are removed by name: those
            // starting with "__", and the base tool names, compared ignoring case.
            var template = database.GetTemplate(templateId);
            if (template == null)
                return new List<TemplateFieldItem>();

            return template.Fields
                .Where(f => !f.Name.StartsWith("__"))
                .Where(f => !BaseToolFieldNames.Contains(f.Name))
                .ToList();
        }

        /// <summary>
        /// Returns the template fields and current instance field values for a specific installed tool.
        /// </summary>
        public async Task<ToolConfigurationDto> GetToolConfigurationAsync(string functionName)
        {
            // Describes one installed tool's configurable fields: type, help text, source,
            // required flag, current value and suggested default, with reference IDs resolved to
            // display names. Throws if the function is unknown (matched ignoring case) or its item
            // is not installed.
            if (string.IsNullOrWhiteSpace(functionName))
                throw new ArgumentException("Function name is required", nameof(functionName));

            var function = System.Linq.Enumerable.FirstOrDefault(_agentFunctions, f =>
                f.FunctionName.Equals(functionName, StringComparison.OrdinalIgnoreCase));
            if (function == null)
                throw new ArgumentException($"Function '{functionName}' not found");

            var settingsRootItem = GetSettingsRootItem();
            var master = settingsRootItem?.Database ?? Factory.GetDatabase("master");

            var deterministicId = ComputeToolDeterministicId(function.FunctionName);
            var toolItem = master.GetItem(deterministicId);
            if (toolItem == null)
                throw new InvalidOperationException($"Tool item for '{functionName}' is not installed.");

            var requiredFieldNames = new HashSet<string>(function.GetRequiredFieldNames(), StringComparer.OrdinalIgnoreCase);
            // The settings root is passed to the function for its defaults and is null when none
            // exists.
            var defaults = function.GetDefaultConfiguration(settingsRootItem);
            var templateFields = GetConfigurableTemplateFields(function.ToolTemplateId, master);

            var result = new ToolConfigurationDto
            {
                FunctionName = function.FunctionName,
                ToolItemId = toolItem.ID.Guid.ToString(),
                Fields = new List<ToolConfigFieldDto>()
            };

            foreach (var templateField in templateFields)
            {
                var fieldDto = new ToolConfigFieldDto
                {
                    FieldName = templateField.Name,
                    FieldType = templateField.Type,
                    Description = templateField.ToolTip,
                    Source = templateField.Source,
                    IsRequired = requiredFieldNames.Contains(templateField.Name)
                };

                // Current value
                var currentValue = toolItem[templateField.Name];
                // An empty current value leaves CurrentValue null instead of "".
                if (!string.IsNullOrEmpty(currentValue))
                {
                    fieldDto.CurrentValue = currentValue;

                    // For reference fields, resolve the GUID to a display name
                    if (IsReferenceFieldType(templateField.Type) && ID.TryParse(currentValue, out var refId))
                    {
                        // Only a single ID resolves to a name. Multi-value fields such as treelist
                        // hold pipe-separated IDs, which do not parse as one ID and so get no
                        // display name.
                        var refItem = master.GetItem(refId);
                        // DisplayName is preferred, with the item name as fallback; a dangling ID
                        // leaves the display name null.
                        fieldDto.CurrentDisplayName = refItem?.DisplayName ?? refItem?.Name;
                    }
                }

                // Suggested default from IAgentFunction/IToolFunction
                if (defaults.TryGetValue(templateField.Name, out var suggestedValue) && !string.IsNullOrEmpty(suggestedValue))
                {
                    fieldDto.SuggestedValue = suggestedValue;

                    // For reference fields, resolve the suggested GUID to a display name
                    if (IsReferenceFieldType(templateField.Type) && ID.TryParse(suggestedValue, out var sugId))
                    {
                        var sugItem = master.GetItem(sugId);
                        fieldDto.SuggestedDisplayName = sugItem?.DisplayName ?? sugItem?.Name;
                    }
                }

                result.Fields.Add(fieldDto);
            }

            return await Task.FromResult(result);
        }

        /// <summary>
        /// Apply configuration values to a specific installed tool.
        /// </summary>
        public async Task ApplyToolConfigurationAsync(ApplyToolConfigRequest request)
        {
            // Writes caller-supplied values to an installed tool's fields by name, in one edit.
            // Fields the item lacks are logged and skipped, and null values are written as empty.
            // An empty or missing value map returns after the install check without editing.
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            if (string.IsNullOrWhiteSpace(request.FunctionName))
                throw new ArgumentException("Function name is required");

            var function = System.Linq.Enumerable.FirstOrDefault(_agentFunctions, f =>
                f.FunctionName.Equals(request.FunctionName, StringComparison.OrdinalIgnoreCase));
            if (function == null)
                throw new ArgumentException($"Function '{request.FunctionName}' not found");

            var settingsRootItem = GetSettingsRootItem();
            var master = settingsRootItem?.Database ?? Factory.GetDatabase("master");

            var deterministicId = ComputeToolDeterministicId(function.FunctionName);
            var toolItem = master.GetItem(deterministicId);
            if (toolItem == null)
                throw new InvalidOperationException($"Tool item for '{request.FunctionName}' is not installed.");

            if (request.FieldValues == null || request.FieldValues.Count == 0)
                return;

            using (new SecurityDisabler())
            {
                toolItem.Editing.BeginEdit();
                try
                {
                    foreach (var kvp in request.FieldValues)
                    {
                        var field = toolItem.Fields[kvp.Key];
                        if (field != null)
                        {
                            toolItem[kvp.Key] = kvp.Value ?? string.Empty;
                            _traceLog.Info<SetupWizardService>($"Set field '{kvp.Key}' on tool '{request.FunctionName}' to '{kvp.Value}'");
                        }
                        else
                        {
                            _traceLog.Warn<SetupWizardService>($"Field '{kvp.Key}' not found on tool item '{request.FunctionName}'");
                        }
                    }
                }
                finally
                {
                    toolItem.Editing.EndEdit();
                }
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Apply default field configuration to all installed tools.
        /// Fields that already have a value are left untouched.
        /// </summary>
        public async Task<ApplyDefaultsResult> ApplyToolDefaultsAsync()
        {
            // Each installed function is handled in its own try, so a failure is recorded in
            // Errors and the remaining functions still run. Functions that are not installed, or
            // that have no defaults, are passed over without being counted.
            var result = new ApplyDefaultsResult();
            var settingsRootItem = GetSettingsRootItem();
            var master = settingsRootItem?.Database ?? Factory.GetDatabase("master");

            // Get info about each function type
            using (new SecurityDisabler())
            {
                foreach (var function in _agentFunctions)
                {
                    try
                    {
                        var deterministicId = ComputeToolDeterministicId(function.FunctionName);
                        var toolItem = master.GetItem(deterministicId);
                        if (toolItem == null)
                            continue; // Not installed, skip

                        var defaults = function.GetDefaultConfiguration(settingsRootItem);
                        if (defaults == null || defaults.Count == 0)
                            continue; // No defaults to apply

                        bool appliedAny = false;

                        toolItem.Editing.BeginEdit();
                        try
                        {
                            foreach (var kvp in defaults)
                            {
                                var currentValue = toolItem[kvp.Key];
                                
                                // Set field only if it's empty
                                if (string.IsNullOrWhiteSpace(currentValue) && !string.IsNullOrWhiteSpace(kvp.Value))
                                {
                                    toolItem[kvp.Key] = kvp.Value;
                                    appliedAny = true;
                                    _traceLog.Info<SetupWizardService>($"Applied default '{kvp.Key}' = '{kvp.Value}' to tool '{function.FunctionName}'");
                                }
                            }
                        }
                        finally
                        {
                            // The finally decides what happens to the edit. If any default was
                            // applied, the item is saved and counted as configured; otherwise
                            // CancelEdit discards the edit and the item counts as skipped. An
                            // exception after a default was applied still saves what was applied,
                            // before the catch records the error.
                            if (appliedAny)
                            {
                                toolItem.Editing.EndEdit();
                                result.ConfiguredCount++;
                                result.ConfiguredFunctions.Add(function.FunctionName);
                            }
                            else
                            {
                                toolItem.Editing.CancelEdit();
                                result.SkippedCount++;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Error<SetupWizardService>($"Error applying defaults to '{function.FunctionName}': {ex.Message}");
                        result.Errors.Add($"Error configuring '{function.FunctionName}': {ex.Message}");
                    }
                }
            }

            return await Task.FromResult(result);
        }

        /// <summary>
        /// Treats these six Sitecore field types, compared ignoring case, as holding item IDs.
        /// Every other type, including an empty one, gets no display-name lookup.
        /// </summary>
        private static bool IsReferenceFieldType(string fieldType)
        {
            if (string.IsNullOrEmpty(fieldType))
                return false;
            var t = fieldType.ToLowerInvariant();
            return t == "droptree" || t == "droplink" || t == "grouped droplink"
                || t == "treelist" || t == "treelistex" || t == "multilist";
        }

        /// <summary>
        /// Builds four yes/no flags from the listing methods in order: providers, models,
        /// embeddings models, configured embeddings model. An exception is logged and the result is
        /// returned as it stood, so the flags for later steps keep their default values.
        /// </summary>
        public async Task<StatusSummaryDto> GetStatusSummaryAsync()
        {
            var result = new StatusSummaryDto();

            try
            {
                var providers = await GetProvidersAsync();
                result.HasProviders = providers?.Count > 0;

                var models = await GetInstalledModelsAsync();
                // HasModels covers chat, embeddings and image models alike.
                result.HasModels = models?.Count > 0;

                var embeddingsModels = await GetEmbeddingsModelsAsync();
                result.HasEmbeddingsModels = embeddingsModels?.Count > 0;

                var embeddingsConfig = await GetEmbeddingsConfigAsync();
                // Configured means a parsable ID is stored. It does not check that the referenced
                // model still exists.
                result.HasEmbeddingsConfigured = !string.IsNullOrEmpty(embeddingsConfig?.ModelId);
            }
            catch (Exception ex)
            {
                _traceLog.Error<SetupWizardService>($"Error getting status summary: {ex.Message}");
            }

            return result;
        }
        #endregion Helper Methods
    }
}
