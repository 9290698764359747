/*
 * Backs the setup wizard's editor endpoints for AI settings. These cover providers, models, agent
 * profiles, JavaScript and MCP tools, AI quotas, embeddings and validation settings, default model
 * pins and the setup-completed marker. Most writes parse a string id with SettingsId.TryParse,
 * load the typed document from its store, apply the supplied fields and write it back; reads map
 * store documents to editor DTOs. Catalog work runs from GetProviderModelsAsync, which resolves
 * credentials, lists the provider's models and marks installed ones and pricing drift, into
 * UpsertProviderModelsAsync, which creates or reprices models in bulk. The setup settings
 * container decides container existence and whether MCP tools live as content items or as typed
 * tool documents.
 */
using System.Globalization;
namespace Ixrovik.Setup
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
    using System.Text;
	using System.Threading.Tasks;
	using System.Security.Cryptography;
	using Microsoft.Extensions.DependencyInjection;
	using Ixrovik.Content;
	using Ixrovik.Content.Contracts;
	using Ixrovik.Operations;
	using Ixrovik.Settings;
	using Ixrovik.Ai;
	using Ixrovik.Ai.Functions;
	using Ixrovik.Ai.Mcp;
	using Ixrovik.Licensing;
	using Ixrovik.Security;
	using Ixrovik.Setup.ModelCatalog;
	using Ixrovik.Settings.Cutover;
	using Ixrovik.Utils;
	using AiProviderConfig = Ixrovik.Settings.AiProviderConfig;
	
	/// <summary>
	/// Holds no settings of its own between calls: every field is a readonly collaborator, and each
	/// method reads and writes through the stores.
	/// </summary>
	public class SetupWizardService : ISetupWizardService
	{
		/// <summary>
		/// Namespace for GuidV5 in ComputeSettingsChildId; changing it changes every derived child
		/// id, so ids computed with the old value would no longer match.
		/// </summary>
		private static readonly Guid IxrovikSetupNamespace = new Guid("6fd9688a-3e0e-4d78-a27b-1f3b21355b3a");
		/// <summary>
		/// Root segment of each ModelDto.Key path built in ToModelDto.
		/// </summary>
		private const string AiModelsFolderName = "Ai Models";
		/// <summary>
		/// Root segment of each AgentDto.Key built in GetInstalledAgentsAsync.
		/// </summary>
		private const string AgentProfilesFolderName = "Agent Profiles";
		private readonly ITraceLog _traceLog;
		private readonly IxrovikSettings _ixrovikSettings;

		private readonly IAiProviderSecretResolver _aiProviderSecretResolver;
		/// <summary>
		/// Resolves the final provider type from a catalog config in the model listing and upsert
		/// paths.
		/// </summary>
		private readonly AiProviderTypeResolver _providerTypeResolver;
		/// <summary>
		/// Every registered provider type; lookups by type id search it with a case-insensitive
		/// comparison, except in CreateProviderAsync.
		/// </summary>
		private readonly IEnumerable<IAiProviderType> _providerTypes;
		private readonly IServiceProvider _serviceProvider;
		private readonly McpService _mcpService;
		private readonly LicenseService _licenseService;
		private readonly IRootSettingsStore _rootSettingsStore;
		private readonly IAiProviderStore _aiProviderStore;
		private readonly IAiModelStore _aiModelStore;
		private readonly IMcpServerStore _mcpServerStore;
		private readonly ISearchSettingsStore _searchSettingsStore;
		private readonly IAgentToolStore _agentToolStore;
		private readonly IAgentProfileStore _agentProfileStore;
		private readonly IAgentSettingsDocumentService _agentSettingsDocumentService;
		private readonly IAiQuotaStore _aiQuotaStore;
		/// <summary>
		/// Answers container-level questions: existence, model parent ids, search item, MCP tool
		/// folders and whether MCP tools are kept as content items.
		/// </summary>
		private readonly ISetupSettingsContainer _container;
		private readonly ISetupStateProvider _setupState;

		private static readonly HashSet<string> BaseToolFieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"Function Name",
			"Label",
			"Description"
		};

		/// <summary>
		/// Checks and proposes keys for JavaScript tools, MCP servers, agent profiles and quota
		/// keys.
		/// </summary>
		private readonly SettingsKeyRule _keyRule;

		/// <summary>
		/// Optional collaborators that are not passed fall back to the service provider. Without a
		/// service provider they stay null, with two exceptions. The key rule falls back to host
		/// settings. The container is then built over the setup state, and the constructor throws
		/// ArgumentNullException naming setupState if there is none.
		/// </summary>
		public SetupWizardService(
			ITraceLog traceLog,
			IxrovikSettings ixrovikSettings,
			IAiProviderSecretResolver aiProviderSecretResolver,
			McpService mcpService,
			LicenseService licenseService,
			AiProviderTypeResolver providerTypeResolver,
			IEnumerable<IAiProviderType> providerTypes,
			IRootSettingsStore rootSettingsStore,
			IAiProviderStore aiProviderStore,
			IAiModelStore aiModelStore,
			IMcpServerStore mcpServerStore,
			ISearchSettingsStore searchSettingsStore,
			IAgentToolStore agentToolStore,
			IAgentProfileStore agentProfileStore,
			IServiceProvider serviceProvider = null,
			ISetupSettingsContainer container = null,
			ISetupStateProvider setupState = null,
			IAgentSettingsDocumentService agentSettingsDocumentService = null,
			IAiQuotaStore aiQuotaStore = null,
			SettingsKeyRule keyRule = null)
		{
			// Resolution order is explicit argument, then DI registration, then host settings, so
			// _keyRule is never left null by this chain.
			_keyRule = keyRule
				?? serviceProvider?.GetService<SettingsKeyRule>()
				?? SettingsKeyRule.FromHostSettings();
			_traceLog = traceLog;
			_ixrovikSettings = ixrovikSettings;

			_aiProviderSecretResolver = aiProviderSecretResolver;
			_providerTypeResolver = providerTypeResolver;
			_providerTypes = providerTypes;
			_serviceProvider = serviceProvider;
			_mcpService = mcpService;
			_licenseService = licenseService;
			_rootSettingsStore = rootSettingsStore;
			_aiProviderStore = aiProviderStore;
			_aiModelStore = aiModelStore;
			_mcpServerStore = mcpServerStore;
			_searchSettingsStore = searchSettingsStore;
			_agentToolStore = agentToolStore;
			_agentProfileStore = agentProfileStore;
			// These two may remain null: quota methods go through RequireAiQuotaStore, and the
			// tool paths check the document service before using it.
			_agentSettingsDocumentService = agentSettingsDocumentService
				?? serviceProvider?.GetService<IAgentSettingsDocumentService>();
			_aiQuotaStore = aiQuotaStore
				?? serviceProvider?.GetService<IAiQuotaStore>();
			// Resolved before the container because the container fallback below is built over it.
			_setupState = setupState ?? serviceProvider?.GetService<ISetupStateProvider>();
			_container = container
				?? serviceProvider?.GetService<ISetupSettingsContainer>()
				?? new TypedSetupSettingsContainer(_setupState ?? throw new ArgumentNullException(nameof(setupState)));
		}

		/// <summary>
		/// Evaluated on every access; with no service provider it yields an empty sequence rather
		/// than null.
		/// </summary>
		private IEnumerable<IAgentFunction> AgentFunctions => _serviceProvider?.GetServices<IAgentFunction>() ?? Enumerable.Empty<IAgentFunction>();

		/// <summary>
		/// Picks a model group name when the provider type has no registered display name. Hints in
		/// the model name win over the provider type, so a model named claude-x under an OpenRouter
		/// provider still lands in Anthropic. Example: type Vertex with model gemini-pro matches
		/// neither name check, so the type check returns Google Vertex AI.
		/// </summary>
		private string GetProviderFolderName(
			string providerType,
			string modelName)
		{
		    // Null becomes empty so the lowercasing and prefix checks below cannot throw.
		    if (string.IsNullOrEmpty(modelName))
		        modelName = "";

			string modelLower = modelName.ToLowerInvariant();

			// Matching runs on the invariant-lowercased name, so Claude-3 and CLAUDE-3 both match.
			if (modelLower.StartsWith("claude") || modelLower.Contains("anthropic"))
				return "Anthropic";

			if (modelLower.StartsWith("gpt") || modelLower.Contains("openai"))
				return "OpenAI";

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

			// Reached when neither the model name nor the type matched, including a null or empty
			// type.
			return "OpenAI";
		}

		/// <summary>
		/// The returned CopyResultDto is newly constructed and carries nothing from the
		/// EnsureChildren call.
		/// </summary>
		public async Task<CopyResultDto> EnsureSettingsAsync()
		{
			// Create any missing Settings-owned children.
			_container.EnsureChildren();
			return await Task.FromResult(new CopyResultDto());
		}

		// Resolves the typed document's secret fields into the editor props contract:
		// a plain API key, an OAuth client (id + secret, both required) or a connection
		// string name. HasApiKey keeps the legacy flag for API-key-bearing documents;
		// SecretSource and ConnectionStringConfigured let the editor show what the
		// provider actually resolves.
		public async Task<List<ProviderDto>> GetProvidersAsync()
		{
			// ToList runs the projection eagerly, so DescribeSecretSource, which may query the
			// secret resolver, runs once per provider on each call.
			return await Task.FromResult(_aiProviderStore.GetAll().Select(provider =>
			{
				string connectionStringName = provider.ConnectionStringName;
				string secretSource = DescribeSecretSource(provider.ApiKey, provider.ClientId,
					provider.ClientSecret, provider.AuthUrl, provider.Scope, connectionStringName,
					out bool? connectionStringConfigured);
				// BaseUrl is never null in the DTO; a blank connection string name becomes null
				// and a set one is trimmed.
				return new ProviderDto
				{
					Id = provider.Id.ToString(),
					Name = provider.Name,
					Type = provider.ProviderType,
					BaseUrl = provider.ApiBaseUrl ?? "",
					ConnectionStringName = string.IsNullOrWhiteSpace(connectionStringName)
						? null
						: connectionStringName.Trim(),
					HasApiKey = !string.IsNullOrWhiteSpace(provider.ApiKey),
					SecretSource = secretSource,
					ConnectionStringConfigured = connectionStringConfigured
				};
			}).ToList());
		}

		/// <summary>
		/// Loads, patches and writes back one provider. Throws ArgumentNullException for a null
		/// request and ArgumentException for an unparsable id. Throws InvalidOperationException for
		/// a missing provider, or when the patched provider would hold both an API key and a
		/// connection string name.
		/// </summary>
		public async Task UpdateProviderAsync(UpdateProviderRequest request)
		{
			if (request == null)
				throw new ArgumentNullException(nameof(request));
			if (!SettingsId.TryParse(request.Id, out SettingsId providerId))
				throw new ArgumentException("Invalid provider ID format", nameof(request));
			AiProviderConfig provider = _aiProviderStore.Get(providerId);
			if (provider == null)
				throw new InvalidOperationException("Provider not found");

			// A blank name is ignored rather than clearing the stored one.
			if (!string.IsNullOrWhiteSpace(request.Name))
				provider.Name = request.Name.Trim();

			// Null BaseUrl/ConnectionString means "leave unchanged".
			if (request.BaseUrl != null)
				provider.ApiBaseUrl = request.BaseUrl.Trim();
			if (request.ConnectionString != null)
				provider.ConnectionStringName = request.ConnectionString.Trim();

			// Tri-state API key: absent leaves the stored key unchanged, an empty value
			// clears a plain API key, a value replaces it. OAuth fields are never written
			// through the props editor.
			if (request.ApiKey.IsSpecified)
				provider.ApiKey = request.ApiKey.Value ?? string.Empty;
			// Checked after all patches apply, so it covers the combined state. Example: setting a
			// connection string on a provider that still holds a key fails, unless the same
			// request clears the key with an empty value.
			if (!string.IsNullOrWhiteSpace(provider.ApiKey) && !string.IsNullOrWhiteSpace(provider.ConnectionStringName))
				throw new InvalidOperationException("Provide either an API key or a connection string name, not both");

			// Nothing is persisted when any check above throws.
			_aiProviderStore.Update(provider);
			await Task.CompletedTask;
		}

		/// <summary>
		/// Most fields change only when supplied, but ReasoningEffort, MaxResponseTokens and
		/// MaxContextWindowTokens are always overwritten. A request that omits them therefore
		/// clears them.
		/// </summary>
		public async Task UpdateModelSettingsAsync(UpdateModelSettingsRequest request)
		{
			if (request == null)
				throw new ArgumentNullException(nameof(request));

			// Model settings live as typed child documents: the editor's UpdateModelSettings call
			// persists through the AiModel store.
			if (!SettingsId.TryParse(request.Id, out SettingsId modelId))
				throw new ArgumentException("Invalid model ID format", nameof(request));

		    AiModelConfig model = _aiModelStore.Get(modelId);
			if (model == null)
				throw new InvalidOperationException("Model not found");

			if (!string.IsNullOrWhiteSpace(request.Key))
				model.Key = request.Key.Trim();
			if (!string.IsNullOrWhiteSpace(request.ModelName))
				model.ModelName = request.ModelName;
			// A non-null but unparsable provider id clears the model's provider link instead of
			// throwing.
			if (request.ProviderId != null)
				model.ProviderId = SettingsId.TryParse(request.ProviderId, out SettingsId providerId) ? providerId : (SettingsId?)null;
			// Stored trimmed and lowercased, so " High " becomes "high"; a blank value clears the
			// effort.
			model.ReasoningEffort = string.IsNullOrWhiteSpace(request.ReasoningEffort) ? null : request.ReasoningEffort.Trim().ToLowerInvariant();
			model.MaxResponseTokens = request.MaxResponseTokens;
			model.MaxContextWindowTokens = request.MaxContextWindowTokens;
			// The model's reasoning level vocabulary, learned from the provider catalog.
			if (request.SupportedReasoningLevels != null)
				model.SupportedReasoningLevels = ReasoningEffortLevels.Parse(request.SupportedReasoningLevels);
			if (request.SupportsImageInput != null)
				model.SupportsImageInput = request.SupportsImageInput.Value;
			// Normalized before storing so only values the engine can actually send persist.
			if (request.ServiceTier != null)
			{
				// If normalization yields a blank value, the stored tier is cleared.
				string tier = ServiceTiers.Normalize(request.ServiceTier);
				model.ServiceTier = string.IsNullOrWhiteSpace(tier) ? null : tier;
			}
			if (request.AdditionalParameters != null)
				model.AdditionalParameters = request.AdditionalParameters;
			if (request.Providers != null)
				model.Providers = request.Providers;

			// The pricing fields written depend on the model's stored Kind, not on the request:
			// image models take the text, image and provider pricing JSON fields, and every other
			// kind takes the token cost fields.
			if (request.Pricing != null)
			{
				if (model.Kind == AiModelKind.Image)
				{
					model.InputTextTokenCostPerMillion = request.Pricing.InputTextTokenCostPerMillion;
					model.InputImageTokenCostPerMillion = request.Pricing.InputImageTokenCostPerMillion;
					model.OutputImageTokenCostPerMillion = request.Pricing.OutputImageTokenCostPerMillion;
			    	model.ProviderPricingJson = request.Pricing.ProviderPricingJson;
				}
				else
				{
					model.InputCostPerMillionTokens = request.Pricing.InputCostPerMillionTokens;
					model.OutputCostPerMillionTokens = request.Pricing.OutputCostPerMillionTokens;
					model.CachedInputCostPerMillionTokens = request.Pricing.CachedInputCostPerMillionTokens;
					model.CacheWriteCostPerMillionTokens = request.Pricing.CacheWriteCostPerMillionTokens;
					model.BatchInputCostPerMillionTokens = request.Pricing.BatchInputCostPerMillionTokens;
				}
			}

			_aiModelStore.Update(model);
			await Task.CompletedTask;
		}

		/// <summary>
		/// Returns apiKey, oauth, applicationDefaultCredentials, connectionString or none, checked
		/// in that priority, so a stored API key wins even when OAuth fields or a connection string
		/// are also set. OAuth needs all four of client id, secret, auth URL and scope. The out
		/// flag is null when no name is set, otherwise the resolver's answer. It is computed before
		/// any early return, so callers always receive it.
		/// </summary>
		private string DescribeSecretSource(
			string apiKey,
			string clientId,
			string clientSecret,
			string authUrl,
			string scope,
			string connectionStringName,
			out bool? connectionStringConfigured)
		{
			connectionStringConfigured = string.IsNullOrWhiteSpace(connectionStringName)
					? null
					: _aiProviderSecretResolver.IsConnectionStringConfigured(connectionStringName.Trim());

			if (!string.IsNullOrWhiteSpace(apiKey))
				return "apiKey";

		    if (!string.IsNullOrWhiteSpace(clientId)
				&& !string.IsNullOrWhiteSpace(clientSecret)
				&& !string.IsNullOrWhiteSpace(authUrl)
				&& !string.IsNullOrWhiteSpace(scope))
				return "oauth";

			// The connection string is configured, so the ADC signal comes from
			// actually resolving what it says rather than from its name.
			if (connectionStringConfigured == true)
			{
				// A configured string that parses to null falls through to none.
				AiProviderCredentials parsed = _aiProviderSecretResolver.ParseConnectionString(connectionStringName.Trim());
				if (parsed != null)
					return parsed.UseApplicationDefaultCredentials
						? "applicationDefaultCredentials"
						: "connectionString";
			}

			return "none";
		}


		/// <summary>
		/// Tests either a saved provider by id or the unsaved values in the request. Validation
		/// failures come back as a result with Success false and a message; only a null request, a
		/// malformed id or an unknown provider id throw. The stopwatch spans credential resolution,
		/// validation and the probe, and DurationMs is set on every return path.
		/// </summary>
		public async Task<ProviderConnectionTestResult> TestProviderConnectionAsync(TestProviderConnectionRequest request)
		{
			if (request == null)
				throw new ArgumentNullException(nameof(request));

			Stopwatch stopwatch = Stopwatch.StartNew();
			ProviderConnectionTestResult result = new ProviderConnectionTestResult();

			string providerTypeId;
			string baseUrl;
			string connectionStringName;
			AiProviderCredentials credentials = null;
			string credentialError = null;

			// A non-blank ProviderId takes precedence, and the request's Type, BaseUrl, ApiKey and
			// ConnectionString are then ignored.
			if (!string.IsNullOrWhiteSpace(request.ProviderId))
			{
				if (!SettingsId.TryParse(request.ProviderId, out SettingsId providerId))
					throw new ArgumentException("Invalid provider ID format", nameof(request));
				AiProviderConfig provider = _aiProviderStore.Get(providerId);
				if (provider == null)
					throw new ArgumentException($"Provider not found: {request.ProviderId}", nameof(request));
				providerTypeId = provider.ProviderType;
				baseUrl = provider.ApiBaseUrl;
				connectionStringName = provider.ConnectionStringName;
				result.SecretSource = DescribeSecretSource(provider.ApiKey, provider.ClientId,
					provider.ClientSecret, provider.AuthUrl, provider.Scope, connectionStringName,
					out bool? configured);
				result.ConnectionStringConfigured = configured;
				try
				{
					credentials = _aiProviderSecretResolver.Resolve(provider);
				}
				catch (Exception ex)
				{
					// Surface an unparsable or unreadable connection string as a line in the test report
					// rather than aborting the whole result.
					credentialError = DescribeException(ex);
				}
			}
			else
			{
				providerTypeId = request.Type;
				baseUrl = request.BaseUrl;
				connectionStringName = request.ConnectionString;
				// OAuth arguments are null because the unsaved form carries only an API key or a
				// connection string name.
				result.SecretSource = DescribeSecretSource(request.ApiKey, null, null, null, null,
					connectionStringName, out bool? configured);
				result.ConnectionStringConfigured = configured;
				// A typed API key wins, and the connection string is not read at all when a key is
				// present.
				if (!string.IsNullOrWhiteSpace(request.ApiKey))
				{
					credentials = new AiProviderCredentials
					{
						ApiKey = request.ApiKey.Trim(),
						BaseUrl = baseUrl,
						Source = "Settings.ApiKey"
					};
				}
				else
				{
					try
					{
						credentials = string.IsNullOrWhiteSpace(connectionStringName)
							? null
							: _aiProviderSecretResolver.ResolveFromConnectionStringName(connectionStringName.Trim(), baseUrl);
					}
					catch (Exception ex)
					{
						credentialError = DescribeException(ex);
					}
				}
			}
			// Recorded before validation, so failed results still report which name was tried.
			result.ConnectionStringName = string.IsNullOrWhiteSpace(connectionStringName) ? null : connectionStringName.Trim();

		    // Checks run in a fixed order: type set, type registered, credentials resolved,
		    // credentials usable, base URL present, free of placeholders and a valid http(s) URL.
		    // The first failing check decides the message.
		    if (string.IsNullOrWhiteSpace(providerTypeId))
		        return Fail(result, stopwatch, "Provider Type is not set.");

			// Matched case-insensitively, so a stored type of openai finds a type registered as
			// OpenAI.
			IAiProviderType providerType = _providerTypes.FirstOrDefault(
				p => p.ProviderId.Equals(providerTypeId, StringComparison.OrdinalIgnoreCase));

			if (providerType == null)
				return Fail(result, stopwatch, $"No provider type is registered for '{providerTypeId}'.");

			if (credentialError != null)
				return Fail(result, stopwatch, $"Credentials could not be resolved: {credentialError}");

			// Credentials count as usable only with an API key or all four OAuth fields; a Source
			// of None counts as absent even if fields were filled.
			if (credentials == null
				|| credentials.Source == "None"
				|| (string.IsNullOrWhiteSpace(credentials.ApiKey)
					&& !(!string.IsNullOrWhiteSpace(credentials.ClientId)
						&& !string.IsNullOrWhiteSpace(credentials.ClientSecret)
						&& !string.IsNullOrWhiteSpace(credentials.AuthUrl)
						&& !string.IsNullOrWhiteSpace(credentials.Scope))))
			{
				// The three messages tell apart a name missing from the config, a defined string
				// without usable secrets, and no secret source at all.
				if (result.ConnectionStringName != null && result.ConnectionStringConfigured == false)
					return Fail(result, stopwatch, $"Connection string \"{result.ConnectionStringName}\" is not defined in ConnectionStrings.config.");
				if (result.ConnectionStringName != null)
					return Fail(result, stopwatch, $"Connection string \"{result.ConnectionStringName}\" contains no ApiKey or OAuth credentials.");
				return Fail(result, stopwatch, "No credentials configured. Set an API Key, complete OAuth credentials, or a Connection String Name.");
			}

			// Precedence is the base URL from resolved credentials, then the provider's or
			// request's own, then the type's default, skipping whitespace-only values. Example:
			// credentials without a BaseUrl and a blank provider URL give the type default.
			string effectiveBaseUrl = FirstNonEmpty(
				credentials.BaseUrl,
				baseUrl,
				providerType.DefaultBaseUrl)?.Trim();

			result.BaseUrl = effectiveBaseUrl;
			if (string.IsNullOrWhiteSpace(effectiveBaseUrl))
				return Fail(result, stopwatch, "No API base URL configured.");

			// A leftover template placeholder would otherwise die behind a bare HttpRequestException.
			if (effectiveBaseUrl.IndexOf("YOUR_", StringComparison.OrdinalIgnoreCase) >= 0)
				return Fail(result, stopwatch, $"API base URL '{effectiveBaseUrl}' still contains a placeholder. Replace it with your real endpoint.");

			// The test must say "bad base URL" instead of a misleading Bad-Key rejection.
			if (!Uri.TryCreate(effectiveBaseUrl.Replace("[MODEL]", "model"), UriKind.Absolute, out Uri parsedBaseUrl)
				|| (parsedBaseUrl.Scheme != Uri.UriSchemeHttp && parsedBaseUrl.Scheme != Uri.UriSchemeHttps))
				return Fail(result, stopwatch, $"API base URL '{effectiveBaseUrl}' is not a valid absolute http(s) URL.");

			// The [MODEL] token was replaced only for the URL check above; the config carries the
			// base URL with any token left intact.
			ModelCatalog.AiProviderConfig requestConfig = new ModelCatalog.AiProviderConfig
			{
				ProviderId = request.ProviderId,
				BaseUrl = effectiveBaseUrl,
				ApiKey = credentials.ApiKey,
				ClientId = credentials.ClientId,
				ClientSecret = credentials.ClientSecret,
				AuthUrl = credentials.AuthUrl,
				Scope = credentials.Scope,
				WorkspaceId = credentials.WorkspaceId,
				ProviderType = providerTypeId
			};

			try
			{
				// Types that implement IAiProviderConnectionTester report their own probe details;
				// other types are tested by listing models, with a null list counted as zero.
				if (providerType is IAiProviderConnectionTester tester)
				{
					ProviderConnectionProbeResult probe = await tester.TestConnectionAsync(requestConfig);
					result.Success = probe.Success;
					result.Message = probe.Message;
					result.ProbeUrl = probe.ProbeUrl;
					result.HttpStatusCode = probe.HttpStatusCode;
					result.ModelCount = probe.ModelCount;
				}
				else
				{
					IReadOnlyList<ProviderModelDto> models = await providerType.ListModelsAsync(requestConfig);
					result.Success = true;
					result.ModelCount = models?.Count ?? 0;
					result.ProbeUrl = effectiveBaseUrl;
					result.Message = $"Connected to {providerType.DisplayName}. {result.ModelCount} models available.";
				}
			}
			catch (Exception ex)
			{
				// Only the trace log gets the raw exception message together with the type and
				// URL; the result gets the DescribeException text.
				_traceLog?.Warn<SetupWizardService>($"Provider connection test failed for type '{providerTypeId}' at '{effectiveBaseUrl}': {ex.Message}");
				return Fail(result, stopwatch, DescribeException(ex));
			}

			result.DurationMs = stopwatch.ElapsedMilliseconds;
			return result;
		}

		/// <summary>
		/// Mutates and returns the same result, keeping fields set earlier such as SecretSource,
		/// ConnectionStringName and BaseUrl.
		/// </summary>
		private static ProviderConnectionTestResult Fail(
			ProviderConnectionTestResult result,
			Stopwatch stopwatch,
			string message)
		{
			result.Success = false;
			result.Message = message;
			result.DurationMs = stopwatch.ElapsedMilliseconds;
			return result;
		}

		/// <summary>
		/// Returns null when every value is null or whitespace, which is why callers use ?. before
		/// trimming.
		/// </summary>
		private static string FirstNonEmpty(params string[] values)
		{
			return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
		}

		// Stack traces never reach the editor: only the distinct messages of the
		// exception chain are reported.
		private static string DescribeException(Exception ex)
		{
			if (ex == null)
				return "Unknown error.";

			// Cancellation and timeouts get one fixed message; HttpClient reports its own timeout
			// as TaskCanceledException, so both land here.
			if (ex is TaskCanceledException || ex is TimeoutException)
				return "The request timed out before the provider answered.";

			List<string> parts = new List<string>();
			Exception current = ex;
			// Walks at most four levels of the inner-exception chain, skipping blank messages,
			// repeats and two generic wrapper messages. Example: an HttpRequestException with the
			// generic send message that wraps a socket error yields only the socket error's
			// message.
			for (int depth = 0; current != null && depth < 4; current = current.InnerException, depth++)
			{
				string message = current.Message?.Trim();
				if (!string.IsNullOrWhiteSpace(message)
					&& !parts.Any(p => string.Equals(p, message, StringComparison.Ordinal))
					&& !string.Equals(message, "One or more errors occurred.", StringComparison.Ordinal)
					&& !string.Equals(message, "An error occurred while sending the request.", StringComparison.Ordinal))
					parts.Add(message);
			}

			// If every level was skipped, the outermost exception's type name is reported instead.
			return parts.Count > 0
				? string.Join(" ", parts)
				: ex.GetType().Name;
		}



		/// <summary>
		/// Requires exactly one of API key or connection string name. Without a base URL, the
		/// default of the type whose id equals request.Type exactly is used; an unmatched type
		/// leaves the base URL empty. Returns the new provider id as a string.
		/// </summary>
		public async Task<string> CreateProviderAsync(CreateProviderRequest request)
		{
			if (request == null)
				throw new ArgumentNullException(nameof(request));

			// Setup creates providers as typed documents before any model or agent settings exist.
			string defaultBase = _providerTypes.FirstOrDefault(p => p.ProviderId == request.Type)?.DefaultBaseUrl ?? "";

			if (string.IsNullOrWhiteSpace(request?.ApiKey) && string.IsNullOrWhiteSpace(request?.ConnectionString))
				throw new InvalidOperationException("Either API key or connection string key is required");

			if (!string.IsNullOrWhiteSpace(request?.ApiKey) && !string.IsNullOrWhiteSpace(request?.ConnectionString))
				throw new InvalidOperationException("Provide either an API key or a connection string name, not both");

			// Blank key and connection string fields are stored as empty strings, never null.
			return await Task.FromResult(_aiProviderStore.Create(new AiProviderConfig
			{
				Name = request.Name,
				ProviderType = request.Type,
				ApiKey = string.IsNullOrWhiteSpace(request.ApiKey) ? string.Empty : request.ApiKey,
				ConnectionStringName = string.IsNullOrWhiteSpace(request.ConnectionString) ? string.Empty : request.ConnectionString,
				ApiBaseUrl = string.IsNullOrWhiteSpace(request.BaseUrl) ? defaultBase : request.BaseUrl.Trim()
			}).ToString());
		}

        /// <summary>
        /// Checks existence first, so a stale id raises InvalidOperationException instead of
        /// reaching the store's Delete.
        /// </summary>
        public async Task DeleteProviderAsync(string providerId)
		{
		    // Deletes the typed provider document through the AiProvider store.
		    if (string.IsNullOrEmpty(providerId))
				throw new ArgumentException("Provider ID is required", nameof(providerId));

		    if (!SettingsId.TryParse(providerId, out SettingsId providerSettingsId))
		        throw new ArgumentException("Invalid provider ID format", nameof(providerId));
		    if (_aiProviderStore.Get(providerSettingsId) == null)
		        throw new InvalidOperationException("Provider not found");

		    _aiProviderStore.Delete(providerSettingsId);
			await Task.CompletedTask;
		}


		public async Task<List<ModelDto>> GetInstalledModelsAsync()
		{
			// Builds the provider name map once, so each model's provider name is a dictionary
			// lookup; ToDictionary throws if two providers share an id.
			Dictionary<SettingsId, string> providersById = _aiProviderStore.GetAll()
				.ToDictionary(provider => provider.Id, provider => provider.Name);
			return await Task.FromResult(_aiModelStore.GetAll()
				.Select(model => ToModelDto(model, providersById)).ToList());
		}

		// The camelCase wire shape the editor property sets consume.
		private ModelDto ToModelDto(AiModelConfig model, Dictionary<SettingsId, string> providersById)
		{
			string providerName = null;
			// A model with no provider id, or one pointing at a deleted provider, gets a null
			// provider name while keeping its ProviderId.
			if (model.ProviderId.HasValue && providersById.TryGetValue(model.ProviderId.Value, out string resolved))
				providerName = resolved;

			// Key is a folder path: Ai Models/OpenAI/gpt-4o for a grouped model, Ai Models/gpt-4o
			// without a group. The container is asked for a parent id only when the model id is
			// not empty.
			ModelDto dto = new ModelDto
			{
				Id = model.Id.ToString(),
				ParentId = model.Id.IsEmpty ? null : _container.GetModelParentId(model.Id),
				Key = string.IsNullOrEmpty(model.Group) ? $"{AiModelsFolderName}/{model.Key}" : $"{AiModelsFolderName}/{model.Group}/{model.Key}",
				ItemName = model.Key,
				Name = model.ModelName,
				TemplateType = GetTemplateTypeName(model.Kind),
				ProviderId = model.ProviderId?.ToString(),
				ProviderName = providerName,
				Status = "Installed",

				Pricing = ToPricingDto(model),
				MaxContextWindowTokens = model.MaxContextWindowTokens,
				MaxResponseTokens = model.MaxResponseTokens,
				ReasoningEffort = model.ReasoningEffort,
				SupportedReasoningLevels = ReasoningEffortLevels.Serialize(model.SupportedReasoningLevels),
				Providers = model.Providers,
			};
			// Only an explicit flag travels; the inferred answer stays with the engine.
			dto.AdditionalParameters = model.AdditionalParameters;
			dto.SupportsImageInput = model.SupportsImageInput;
			dto.ServiceTier = model.ServiceTier;
			return dto;
		}

		/// <summary>
		/// Returns the template names that CreateModelAsync parses back; Chat and any unlisted kind
		/// map to Ai Chat Model. The chat, embeddings and validation model lists filter on these
		/// strings.
		/// </summary>
		private static string GetTemplateTypeName(AiModelKind kind)
		{
			switch (kind)
			{
				case AiModelKind.Image:
					return "Ai Image Model";
				case AiModelKind.Embeddings:
					return "Ai Embeddings Model";
				case AiModelKind.Decision:
					return "Ai Decision Model";
				default:
					return "Ai Chat Model";
			}
		}

		/// <summary>
		/// Fills only the pricing group for the model's kind and leaves the other group unset;
		/// GetProviderModelsAsync compares these values against live catalog pricing.
		/// </summary>
		private static ModelPricingDto ToPricingDto(AiModelConfig model)
		{
			if (model.Kind == AiModelKind.Image)
				return new ModelPricingDto
				{
					InputTextTokenCostPerMillion = model.InputTextTokenCostPerMillion,
					InputImageTokenCostPerMillion = model.InputImageTokenCostPerMillion,
					OutputImageTokenCostPerMillion = model.OutputImageTokenCostPerMillion,
			    	ProviderPricingJson = model.ProviderPricingJson
				};
			return new ModelPricingDto
			{
				InputCostPerMillionTokens = model.InputCostPerMillionTokens,
				OutputCostPerMillionTokens = model.OutputCostPerMillionTokens,
				CachedInputCostPerMillionTokens = model.CachedInputCostPerMillionTokens,
				CacheWriteCostPerMillionTokens = model.CacheWriteCostPerMillionTokens,
				BatchInputCostPerMillionTokens = model.BatchInputCostPerMillionTokens
			};
		}

		/// <summary>
		/// Parses with the invariant culture, so 1.5 reads as one and a half on any server locale;
		/// blank or unparsable input gives null.
		/// </summary>
		private decimal? ParseDecimal(string value)
		{
			if (string.IsNullOrWhiteSpace(value))
				return null;

			if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal result))
				return result;
			return null;
		}

		/// <summary>
		/// Parses with the current culture, unlike ParseDecimal; blank or unparsable input gives
		/// null.
		/// </summary>
		private int? ParseInt(string value)
		{
			if (string.IsNullOrWhiteSpace(value))
				return null;

			if (int.TryParse(value, out int result))
				return result;
			return null;
		}

		/// <summary>
		/// Returns quietly for an unparsable id or a missing model instead of throwing. The
		/// container decides whether the shipped model named by SourceModelKey applies, and the
		/// store is written only when it reports a change.
		/// </summary>
		public Task UpdateModelAsync(UpdateModelRequest request)
		{
			if (!SettingsId.TryParse(request.ModelId, out SettingsId modelId))
				return Task.CompletedTask;

			AiModelConfig model = _aiModelStore.Get(modelId);
			if (model == null)
				return Task.CompletedTask;

		    if (_container.ApplyShippedModel(request.SourceModelKey, model))
		        _aiModelStore.Update(model);
		    return Task.CompletedTask;
		}

		/// <summary>
		/// Reads each profile's Default Model field as a settings id and maps it to that model's
		/// key; an unparsable field or an unknown model leaves DefaultModel null. The profile keyed
		/// Ixrovik, in any letter case, is flagged mandatory, and results are sorted by name
		/// ignoring case.
		/// </summary>
		public async Task<List<AgentDto>> GetInstalledAgentsAsync()
		{
			Dictionary<SettingsId, string> modelsById = _aiModelStore.GetAll()
				.ToDictionary(model => model.Id, model => model.Key);
			return await Task.FromResult(_agentProfileStore.GetAll().Select(profile =>
			{
				string model = null;
				if (SettingsId.TryParse(profile.GetField("Default Model"), out SettingsId modelId)
					&& modelsById.TryGetValue(modelId, out string resolvedModel))
					model = resolvedModel;
				return new AgentDto
				{
					Id = profile.Id.ToString(),
					Key = $"{AgentProfilesFolderName}/{profile.Key}",
					Name = profile.Key,
					Status = profile.IsSystem ? "Built-in" : "Installed",
					IsMandatory = profile.Key.Equals("Ixrovik", StringComparison.OrdinalIgnoreCase),
					DefaultModel = model,
					Description = profile.GetField("Description"),
					SvgIcon = profile.GetField("SVG Icon")
				};
			}).OrderBy(profile => profile.Name, StringComparer.InvariantCultureIgnoreCase).ToList());
		}

		/// <summary>
		/// Lists user JavaScript tools: tools on the JavaScript template whose ids are not among
		/// the shipped defaults, so with no defaults provider nothing is excluded.
		/// NeedsConfiguration is true when description, schema or script is blank. Results are
		/// sorted by name, then by folder path.
		/// </summary>
		public async Task<List<JavaScriptToolDto>> GetJavaScriptToolsAsync()
		{
			SettingsDefaultsProvider defaults = _serviceProvider?.GetService(typeof(SettingsDefaultsProvider)) as SettingsDefaultsProvider;
			HashSet<Guid> shippedIds = new HashSet<Guid>((defaults?.GetAgentToolDefaults()
				?? new List<AgentToolConfig>()).Select(tool => tool.Id.Value));
			// These folder records let FolderRecordPath build each tool's display path.
			IReadOnlyDictionary<Guid, SettingsFolderConfig> folders = LoadFolderRecords(defaults);
			return await Task.FromResult(_agentToolStore.GetAll()
				.Where(tool => tool.TemplateId == JavaScriptToolSettingsHelper.JavaScriptToolTemplateId)
				.Where(tool => !shippedIds.Contains(tool.Id.Value))
				.Select(tool => new JavaScriptToolDto
				{
					Id = tool.Id.ToString(),
					Name = tool.Key,
					Description = tool.Description,
					Path = FolderRecordPath(tool.FolderId, folders, tool.Key),
					HasSchema = !string.IsNullOrWhiteSpace(tool.SchemaJson),
					HasApprovalScript = !string.IsNullOrWhiteSpace(tool.ApprovalScript),
					NeedsConfiguration = string.IsNullOrWhiteSpace(tool.Description)
						|| string.IsNullOrWhiteSpace(tool.SchemaJson)
						|| string.IsNullOrWhiteSpace(tool.Script)
				})
				.OrderBy(item => item.Name, StringComparer.InvariantCultureIgnoreCase)
				.ThenBy(item => item.Path, StringComparer.InvariantCultureIgnoreCase)
				.ToList());
		}

		// Tool item paths walk the typed folder ancestry.
		private IReadOnlyDictionary<Guid, SettingsFolderConfig> LoadFolderRecords(SettingsDefaultsProvider defaults)
		{
			try
			{
				// Uses the settings repository's effective folder records when one is registered,
				// otherwise the shipped folder defaults, otherwise an empty list.
				IAgentSettingsRepository repository = _serviceProvider?.GetService(typeof(IAgentSettingsRepository)) as IAgentSettingsRepository;
				List<SettingsFolderConfig> folders = repository == null
					? defaults?.GetAgentSettingsFolderDefaults() ?? new List<SettingsFolderConfig>()
					: repository.GetArea<SettingsFolderConfig>(
						"agent-settings-folders").Select(state => state.Effective).ToList();
				// Duplicate folder ids keep the first record instead of making ToDictionary throw.
				return folders.GroupBy(folder => folder.Id.Value).ToDictionary(group => group.Key, group => group.First());
			}
			catch (Exception ex)
			{
				// Any failure degrades to an empty map, so tool paths shrink to the bare key
				// instead of failing the whole list.
				_traceLog.Warn<SetupWizardService>("Folder records unavailable for the JavaScript tool list: " + ex.Message);
				return new Dictionary<Guid, SettingsFolderConfig>();
			}
		}

		/// <summary>
		/// Walks from the tool's folder up through ParentId links and then reverses, so the root
		/// comes first. It stops at a missing folder, a null parent or a repeated id, which keeps a
		/// cycle from looping forever. Example: folder Scripts with parent Tools and leaf MyTool
		/// gives Tools/Scripts/MyTool; a null folderId gives MyTool.
		/// </summary>
		private static string FolderRecordPath(
			SettingsId? folderId,
			IReadOnlyDictionary<Guid, SettingsFolderConfig> folders,
			string leaf)
		{
			List<string> segments = new List<string>();
			HashSet<Guid> visited = new HashSet<Guid>();
			Guid? current = folderId?.Value;
			while (current.HasValue && visited.Add(current.Value) && folders.TryGetValue(current.Value, out SettingsFolderConfig folder))
			{
				segments.Add(folder.Name);
				current = folder.ParentId?.Value;
			}
			segments.Reverse();
			segments.Add(leaf);
			return string.Join("/", segments);
		}

		/// <summary>
		/// Passes the requested name, the key rule and every existing profile key to
		/// NewAgentProfile.Named, which builds the profile; the new id's Value is formatted as the
		/// result.
		/// </summary>
		public async Task<string> CreateAgentAsync(CreateAgentRequest request)
		{
			AgentProfileConfig profile = NewAgentProfile.Named(
				request?.Name,
				_keyRule,
				_agentProfileStore.GetAll().Select(existing => existing.Key));
			return await Task.FromResult(_agentProfileStore.Create(profile).Value.ToString());
		}

		public async Task<string> CreateJavaScriptToolAsync(CreateJavaScriptToolRequest request)
		{
		    // Creates a typed JavaScript tool document with the default description, input schema,
		    // script and an empty approval script.
		    string name = request?.Name?.Trim();
		    if (string.IsNullOrWhiteSpace(name))
		        throw new InvalidOperationException("JavaScript tool name is required");
		    // The key rule proposes the key from the trimmed name; a name made only of disallowed
		    // characters proposes a blank key and is rejected.
		    string safeName = _keyRule.ProposeKey(name);
		    if (string.IsNullOrWhiteSpace(safeName))
		        throw new InvalidOperationException("JavaScript tool name contains no valid characters");
		    // Uniqueness is checked against the key of every tool, across all templates and
		    // folders, ignoring case.
		    if (_agentToolStore.GetAll().Any(tool => string.Equals(tool.Key, safeName, StringComparison.InvariantCultureIgnoreCase)))
		        throw new InvalidOperationException($"JavaScript tool '{safeName}' already exists");

		    AgentToolConfig config = new AgentToolConfig
		    {
		        Key = safeName,
		        TemplateId = JavaScriptToolSettingsHelper.JavaScriptToolTemplateId,
		        FunctionName = "execute-javascript",
		        Description = "Describe when the agent should use this tool, what it returns, and if relevant how the script uses vars or await tools.call(...) internally.",
		        SchemaJson = JavaScriptToolSettingsHelper.GetDefaultSchema(),
		        Script = JavaScriptToolSettingsHelper.GetDefaultScript(),
		        ApprovalScript = string.Empty,
		    };

		    // Unless the legacy backend is active, the tool is saved as a document under the Scripts folder.
			ISettingsBackendState backendState = _serviceProvider?.GetService(typeof(ISettingsBackendState))
				as ISettingsBackendState;
			// The document route is taken when a document service exists and the backend is not
			// Items, including when no backend state is registered. It needs a Scripts folder in
			// the agent-tools area, matched ignoring case; SingleOrDefault throws if more than one
			// matches.
			if (_agentSettingsDocumentService != null
				&& backendState?.Kind != SettingsBackendKind.Items)
			{
				AgentSettingsFolderDocumentDto scriptsFolder = _agentSettingsDocumentService
					.GetFolders("agent-tools")
					.SingleOrDefault(folder => string.Equals(folder.Name, "Scripts", StringComparison.InvariantCultureIgnoreCase));
				if (scriptsFolder == null)
					throw new InvalidOperationException("The Scripts tool folder is missing from the typed settings catalog");
				// Id and folder are set before CreateTool, whose result supplies the returned id.
				config.Id = SettingsId.NewId();
				config.FolderId = new SettingsId(scriptsFolder.Id);
				return await Task.FromResult(_agentSettingsDocumentService.CreateTool(
					config, true, Guid.NewGuid(), AgentSettingsAuthorizationContext.LiveRequest()).Id.ToString());
			}

			// Store route: the tool is saved with no folder id set.
			return await Task.FromResult(_agentToolStore.Create(config).Value.ToString());
		}

		/// <summary>
		/// The key comes from the name through the key rule, while Name keeps the trimmed original.
		/// Type defaults to SSE when blank and the URL is required; the auth token and connection
		/// string name are trimmed, or stored as empty when blank.
		/// </summary>
		public async Task<string> CreateMcpServerAsync(CreateMcpServerRequest request)
		{
		    // Creates a typed MCP server document; the key is proposed from the server name.
		    string name = request?.Name?.Trim();
		    if (string.IsNullOrWhiteSpace(name))
		        throw new InvalidOperationException("MCP server name is required");
		    string safeKey = _keyRule.ProposeKey(name);
		    if (string.IsNullOrWhiteSpace(safeKey))
		        throw new InvalidOperationException("MCP server name contains no valid characters");

		    // request cannot be null here, because a null request already failed the name check
		    // above.
		    string type = string.IsNullOrWhiteSpace(request.Type) ? "SSE" : request.Type.Trim();
		    if (string.IsNullOrWhiteSpace(request.Url))
		        throw new InvalidOperationException("MCP server URL is required");

			return await Task.FromResult(_mcpServerStore.Create(new McpServerConfig
			{
				Key = safeKey,
				Name = name,
				Type = type,
				Url = request.Url.Trim(),
				AuthToken = string.IsNullOrWhiteSpace(request.AuthToken) ? string.Empty : request.AuthToken.Trim(),
				ConnectionStringName = string.IsNullOrWhiteSpace(request.ConnectionStringName)
					? string.Empty
					: request.ConnectionStringName.Trim()
			}).ToString());
		}


		/// <summary>
		/// The check runs on each quota call rather than in the constructor, so the rest of the
		/// service still works on hosts that register no quota store.
		/// </summary>
		private IAiQuotaStore RequireAiQuotaStore()
		{
			return _aiQuotaStore ?? throw new InvalidOperationException("AI quotas are not available on this host");
		}

		public Task<List<AiQuotaDto>> GetAiQuotasAsync()
		{
			return Task.FromResult(RequireAiQuotaStore().GetAll().Select(ToAiQuotaDto).ToList());
		}

		/// <summary>
		/// Passes SettingsId.Empty as the id, leaving id assignment to the store's Create.
		/// </summary>
		public Task<string> CreateAiQuotaAsync(SaveAiQuotaRequest request)
		{
			AiQuotaConfig quota = NormalizeAiQuota(request, SettingsId.Empty);
			return Task.FromResult(RequireAiQuotaStore().Create(quota).ToString());
		}

		/// <summary>
		/// An empty or unparsable id and an unknown quota both throw before anything is written;
		/// the quota is then replaced whole by the normalized request, not patched.
		/// </summary>
		public Task UpdateAiQuotaAsync(SaveAiQuotaRequest request)
		{
			if (!SettingsId.TryParse(request?.Id, out SettingsId quotaId) || quotaId.IsEmpty)
				throw new ArgumentException("Invalid AI quota ID format", nameof(request));
			IAiQuotaStore store = RequireAiQuotaStore();
			if (store.Get(quotaId) == null)
				throw new InvalidOperationException("AI quota not found");
			store.Update(NormalizeAiQuota(request, quotaId));
			return Task.CompletedTask;
		}

		public Task DeleteAiQuotaAsync(string quotaId)
		{
			if (!SettingsId.TryParse(quotaId, out SettingsId typedId) || typedId.IsEmpty)
				throw new ArgumentException("Invalid AI quota ID format", nameof(quotaId));
			IAiQuotaStore store = RequireAiQuotaStore();
			if (store.Get(typedId) == null)
				throw new InvalidOperationException("AI quota not found");
			store.Delete(typedId);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Checks the key with the key rule and cleans the roles: each is trimmed, null or empty
		/// ones are dropped, and case-insensitive duplicates keep their first spelling. Example: "
		/// Admin", "admin", "", null and "Editor" give Admin and Editor. A missing sort order
		/// becomes 0.
		/// </summary>
		private AiQuotaConfig NormalizeAiQuota(SaveAiQuotaRequest request, SettingsId id)
		{
			string key = request?.Key?.Trim();
			if (string.IsNullOrWhiteSpace(key))
				throw new InvalidOperationException("AI quota key is required");
			if (!_keyRule.IsValidKey(key))
				throw new InvalidOperationException("AI quota key contains characters that are not allowed in an item name");
			List<string> roles = (request.Roles ?? new List<string>())
				.Select(role => role?.Trim())
				.Where(role => !string.IsNullOrEmpty(role))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToList();
			return new AiQuotaConfig
			{
				Id = id,
				Key = key,
				Roles = roles,
				TotalCost = NormalizeCostLimit(request.TotalCost, "Total cost"),
				DailyCost = NormalizeCostLimit(request.DailyCost, "Cost per day"),
				MonthlyCost = NormalizeCostLimit(request.MonthlyCost, "Cost per month"),
				TotalImages = NormalizeImageLimit(request.TotalImages, "Total images"),
				DailyImages = NormalizeImageLimit(request.DailyImages, "Images per day"),
				MonthlyImages = NormalizeImageLimit(request.MonthlyImages, "Images per month"),
				SortOrder = request.SortOrder ?? 0
			};
		}

		/// <summary>
		/// Both -1 and a missing value mean unlimited and return -1, while zero is kept as a real
		/// limit. Any other negative value, such as -0.5, throws with the given label.
		/// </summary>
		private static decimal NormalizeCostLimit(decimal? value, string label)
		{
			if (!value.HasValue || value == -1m)
				return -1m;
			if (value < 0)
				throw new InvalidOperationException($"{label} must be -1 (unlimited) or zero or more");
			return value.Value;
		}

		/// <summary>
		/// Same rule for image counts: null or -1 gives -1, zero and above pass through, and -2
		/// throws.
		/// </summary>
		private static long NormalizeImageLimit(long? value, string label)
		{
			if (!value.HasValue || value == -1L)
				return -1L;
			if (value < 0)
				throw new InvalidOperationException($"{label} must be -1 (unlimited) or zero or more");
			return value.Value;
		}

		/// <summary>
		/// ToList gives the DTO its own roles list rather than the stored one.
		/// </summary>
		private static AiQuotaDto ToAiQuotaDto(AiQuotaConfig quota)
		{
			return new AiQuotaDto
			{
				Id = quota.Id.ToString(),
				Key = quota.Key,
				Roles = quota.Roles.ToList(),
				TotalCost = quota.TotalCost,
				DailyCost = quota.DailyCost,
				MonthlyCost = quota.MonthlyCost,
				TotalImages = quota.TotalImages,
				DailyImages = quota.DailyImages,
				MonthlyImages = quota.MonthlyImages,
				SortOrder = quota.SortOrder,
				IsDefault = quota.IsDefault
			};
		}


		// Deletes the typed JavaScript tool document.
		public async Task DeleteJavaScriptToolAsync(Guid javaScriptToolId)
		{
			// Only tools on the JavaScript template can be deleted here; an id belonging to
			// another template is reported as not found.
			if (javaScriptToolId == Guid.Empty)
				throw new ArgumentException("JavaScript tool ID is required", nameof(javaScriptToolId));
			SettingsId toolId = new SettingsId(javaScriptToolId);
			AgentToolConfig tool = _agentToolStore.Get(toolId);
			if (tool == null || tool.TemplateId != JavaScriptToolSettingsHelper.JavaScriptToolTemplateId)
				throw new InvalidOperationException("JavaScript tool not found in installed settings");
			_agentToolStore.Delete(toolId);
			await Task.CompletedTask;
		}


		public async Task<List<ModelDto>> GetEmbeddingsModelsAsync()
		{
			// Filter the installed models down to those whose template is Ai Embeddings Model
			// and add to the dictionary for lookup. This allows us to treat it as a list (which we do),
			// while still having the benefits of a dictionary for duplicates.
			Dictionary<string, ModelDto> embeddingsModels = new Dictionary<string, ModelDto>(StringComparer.OrdinalIgnoreCase);
			// A later model with the same Ai Models path, ignoring case, replaces an earlier one.
			foreach (ModelDto model in (await GetInstalledModelsAsync()).Where(m => m.TemplateType == "Ai Embeddings Model"))
                embeddingsModels[model.Key] = model;
			return embeddingsModels.Values.ToList();
		}

		/// <summary>
		/// The store is written only when at least one value was supplied, and an unparsable model
		/// id is ignored rather than clearing the stored one. Each number must be at least 1 when
		/// given, and the first invalid one throws before any write.
		/// </summary>
		public async Task SetEmbeddingsConfigAsync(SetEmbeddingsConfigRequest request)
		{
			// Embeddings settings are typed search document fields now; only the supplied values are patched.
			SearchSettingsPatch patch = new SearchSettingsPatch();
			bool anyValue = false;
			if (!string.IsNullOrEmpty(request.ModelId)
				&& SettingsId.TryParse(request.ModelId, out SettingsId embeddingsModelId))
			{
				patch.EmbeddingsModelId = PatchValue<SettingsId?>.Of(embeddingsModelId);
				anyValue = true;
			}
			patch.EmbeddingsDimensions = Positive(request.Dimensions, "Dimensions", ref anyValue);
			patch.InputsPerEmbeddingsRequest = Positive(request.InputsPerRequest, "Inputs per embeddings request", ref anyValue);
			patch.ConcurrentEmbeddingsRequests = Positive(request.ConcurrentRequests, "Concurrent embeddings requests", ref anyValue);
			patch.EmbeddingsMaxInputTokens = Positive(request.MaxInputTokens, "Max input tokens", ref anyValue);
			if (anyValue)
				_searchSettingsStore.Update(patch);
			await Task.CompletedTask;
		}

		/// <summary>
		/// A null input returns the default patch value, leaving that field unchanged, and does not
		/// touch the flag. The ref flag lets the caller skip an empty patch. Example: 0 throws
		/// "Dimensions must be at least 1.", while 1536 sets the field and the flag.
		/// </summary>
		private static PatchValue<int?> Positive(int? value, string name, ref bool changes)
		{
			if (!value.HasValue)
				return default;
			if (value.Value < 1)
				throw new InvalidOperationException(name + " must be at least 1.");
			changes = true;
			return PatchValue<int?>.Of(value.Value);
		}

		/// <summary>
		/// An empty stored model id is reported as null, the same as an unset one.
		/// </summary>
		public async Task<GetEmbeddingsConfigResponse> GetEmbeddingsConfigAsync()
		{
			SearchSettings settings = _searchSettingsStore.Get();
			GetEmbeddingsConfigResponse response = new GetEmbeddingsConfigResponse
			{
				ModelId = settings.EmbeddingsModelId.HasValue && !settings.EmbeddingsModelId.Value.IsEmpty
					? settings.EmbeddingsModelId.Value.ToString()
					: null,
				Dimensions = settings.EmbeddingsDimensions,
				InputsPerRequest = settings.InputsPerEmbeddingsRequest,
				ConcurrentRequests = settings.ConcurrentEmbeddingsRequests,
				MaxInputTokens = settings.EmbeddingsMaxInputTokens
			};
			await Task.CompletedTask;
			return response;
		}

		/// <summary>
		/// Unlike SetEmbeddingsConfigAsync this always writes: a null request, or a blank or
		/// unparsable id, clears the validation model.
		/// </summary>
		public async Task SetValidationConfigAsync(SetValidationConfigRequest request)
		{
			// Validation settings are typed search document fields now; the patch writes only the model.
			SearchSettingsPatch patch = new SearchSettingsPatch();
			if (!string.IsNullOrEmpty(request?.ModelId)
				&& SettingsId.TryParse(request.ModelId, out SettingsId validationModelId))
				patch.ValidationModelId = PatchValue<SettingsId?>.Of(validationModelId);
		    else
		        // "None" in the setup selector lands as an empty string, which must clear the field.
		        patch.ValidationModelId = PatchValue<SettingsId?>.Of(null);
			_searchSettingsStore.Update(patch);
			await Task.CompletedTask;
		}

		public async Task<GetValidationConfigResponse> GetValidationConfigAsync()
		{
			SearchSettings settings = _searchSettingsStore.Get();
			GetValidationConfigResponse response = new GetValidationConfigResponse
			{
				ModelId = settings.ValidationModelId.HasValue && !settings.ValidationModelId.Value.IsEmpty
					? settings.ValidationModelId.Value.ToString()
					: null
			};
			await Task.CompletedTask;
			return response;
		}

		/// <summary>
		/// The container reports both whether the search settings exist and their item id.
		/// </summary>
		public async Task<SearchSettingsInfoResponse> GetSearchSettingsInfoAsync()
		{
			(bool exists, string itemId) = _container.GetSearchInfo();
			return await Task.FromResult(new SearchSettingsInfoResponse
			{
				Exists = exists,
				ItemId = itemId
			});
		}

		public async Task<string> CreateSearchSettingsItemAsync()
		{
			return await Task.FromResult(_container.EnsureSearch());
		}

		public async Task<string> CreateSettingsItemAsync()
		{
			return await Task.FromResult(_container.EnsureContainer());
		}

		/// <summary>
		/// Chat and image pins are handled the same way: blank clears the pin and a valid GUID sets
		/// it, but a non-blank unparsable value leaves it unchanged. Guid.TryParse accepts both
		/// braced and bare forms, so the braced ids from GetDefaultModelsAsync parse back.
		/// </summary>
		public async Task SetDefaultModelsAsync(SetDefaultModelsRequest request)
		{
			// Default model pins are typed root settings now; only the supplied values are patched.
			RootSettingsPatch patch = new RootSettingsPatch();
            if (string.IsNullOrWhiteSpace(request.ChatModelId))
            {
                patch.DefaultChatModelId = PatchValue<SettingsId?>.Of(null);
            }
		    else if (Guid.TryParse(request.ChatModelId, out Guid chatModelId))
		    {
		        patch.DefaultChatModelId = PatchValue<SettingsId?>.Of(new SettingsId(chatModelId));
		    }

		    if (string.IsNullOrWhiteSpace(request.ImageModelId))
		    {
		        patch.DefaultImageModelId = PatchValue<SettingsId?>.Of(null);
		    }
		    else if (Guid.TryParse(request.ImageModelId, out Guid imageModelId))
		    {
		        patch.DefaultImageModelId = PatchValue<SettingsId?>.Of(new SettingsId(imageModelId));
		    }

		    // Reviewer pin rides the same request but only when explicitly supplied
            // (null = leave unchanged, matching the editor's patch semantics).
		    if (request.ReviewerModelId != null)
		    {
		        if (string.IsNullOrWhiteSpace(request.ReviewerModelId))
		        {
		            patch.ReviewerModelId = PatchValue<SettingsId?>.Of(null);
		        }
		        else if (Guid.TryParse(request.ReviewerModelId, out Guid reviewerModelId))
		        {
		            patch.ReviewerModelId = PatchValue<SettingsId?>.Of(new SettingsId(reviewerModelId));
		        }
		    }

			// The status cache is invalidated after the write so the next status build sees the
			// new pins.
			_rootSettingsStore.Update(patch);
			SystemStatusBuilder.InvalidateCache();

			await Task.CompletedTask;
		}

		/// <summary>
		/// Reuses the request type as the response so the editor can round-trip it. Unset or empty
		/// pins come back as empty strings, which SetDefaultModelsAsync treats as clear.
		/// </summary>
		public async Task<SetDefaultModelsRequest> GetDefaultModelsAsync()
		{
			RootSettings root = _rootSettingsStore.Get();
			SetDefaultModelsRequest response = new SetDefaultModelsRequest
			{
				ChatModelId = root.DefaultChatModelId.HasValue && !root.DefaultChatModelId.Value.IsEmpty ? ContentIdFormat.Braced(root.DefaultChatModelId.Value.Value) : string.Empty,
				ImageModelId = root.DefaultImageModelId.HasValue && !root.DefaultImageModelId.Value.IsEmpty ? ContentIdFormat.Braced(root.DefaultImageModelId.Value.Value) : string.Empty,
				ReviewerModelId = root.ReviewerModelId.HasValue && !root.ReviewerModelId.Value.IsEmpty ? ContentIdFormat.Braced(root.ReviewerModelId.Value.Value) : string.Empty
			};
			return await Task.FromResult(response);
		}

		/// <summary>
		/// Order matters: the settings container must exist and the license is validated without
		/// the cache before the completion flag is written and the status cache invalidated. With
		/// no license service the license step is skipped.
		/// </summary>
		public async Task CompleteSetupAsync()
		{
			if (!_container.ContainerExists)
				throw new InvalidOperationException("Ixrovik settings root not found");

			// Setup cannot complete on a failing license; a "disabled" status is accepted.
			LicenseValidationResult license = _licenseService?.ValidateLicense(useCache: false);
			// Example: an invalid result with status Disabled passes, since the comparison ignores
			// case, while an invalid result with any other status throws with its message when it
			// has one.
			if (license != null && !license.IsValid && !string.Equals(license.Status, "disabled", StringComparison.OrdinalIgnoreCase))
				throw new InvalidOperationException(string.IsNullOrWhiteSpace(license.Message)
					? "Cannot complete setup: license validation failed."
					: $"Cannot complete setup: {license.Message}");

			// The typed root settings document carries the completion marker.
			_traceLog.Info<SetupWizardService>("Marking setup as complete in the typed root settings.");
			_rootSettingsStore.Update(new RootSettingsPatch { SetupCompleted = PatchValue<bool?>.Of(true) });
			SystemStatusBuilder.InvalidateCache();
			await Task.CompletedTask;
		}

		public async Task<bool> GetSettingsExistsAsync()
		{
			// Read from setup state so we get the same snapshot as the engine / status
			// endpoints.  Falls back to live store probe when setup state is not registered.
			SetupState state = _setupState?.Get();
			return await Task.FromResult(state != null ? state.SettingsExist : _container.ContainerExists);
		}

		/// <summary>
		/// Deterministic, so the same child name always yields the same GUID and the id can be
		/// recomputed without a lookup. The name is prefixed before hashing and is compared byte
		/// for byte, so Search and search give different ids.
		/// </summary>
		public static Guid ComputeSettingsChildId(string childName)
		{
			string canonicalName = $"settings-child:{childName}";
			return GuidV5(IxrovikSetupNamespace, canonicalName);
		}

		/// <summary>
		/// Builds a name-based version 5 UUID as RFC 4122 describes: SHA-1 over the namespace bytes
		/// followed by the UTF-8 name, keeping the first 16 hash bytes and then setting the version
		/// and variant bits.
		/// </summary>
		private static Guid GuidV5(Guid namespaceId, string name)
		{
			byte[] nsBytes = namespaceId.ToByteArray();
			// Guid.ToByteArray stores the first three fields little-endian; swapping puts the
			// namespace into the big-endian order the hash must see.
			SwapByteOrder(nsBytes);

			byte[] nameBytes = Encoding.UTF8.GetBytes(name);
			byte[] hash;
			using (SHA1 sha1 = SHA1.Create())
			{
				sha1.TransformBlock(nsBytes, 0, nsBytes.Length, null, 0);
				sha1.TransformFinalBlock(nameBytes, 0, nameBytes.Length);
				hash = sha1.Hash;
			}

			byte[] guidBytes = new byte[16];
			Array.Copy(hash, 0, guidBytes, 0, 16);

			// The high nibble of byte 6 becomes 5, the version, and the top two bits of byte 8
			// become binary 10, the RFC variant.
			guidBytes[6] = (byte)((guidBytes[6] & 0x0F) | (5 << 4));
			guidBytes[8] = (byte)((guidBytes[8] & 0x3F) | 0x80);

			// Swapped back because the Guid constructor reads the first three fields
			// little-endian; this way the GUID's string form matches the big-endian hash bytes.
			SwapByteOrder(guidBytes);
			return new Guid(guidBytes);
		}

		/// <summary>
		/// Reverses the 4-byte first field and the two 2-byte fields in place; the same call
		/// converts in either direction.
		/// </summary>
		private static void SwapByteOrder(byte[] guid)
		{
			void Swap(int a, int b)
			{
				byte temp = guid[a];
				guid[a] = guid[b];
				guid[b] = temp;
			}

			Swap(0, 3);
			Swap(1, 2);
			Swap(4, 5);
			Swap(6, 7);
		}


        /// <summary>
        /// Requires template type, model name and provider id; the key is the trimmed item name, or
        /// the trimmed model name when none is given. The group is the provider type's display
        /// name, falling back to GetProviderFolderName. An existing model with the same kind, model
        /// name and group, ignoring case, blocks creation even under another key or provider.
        /// </summary>
        public async Task<string> CreateModelAsync(CreateModelRequest request)
		{
			if (string.IsNullOrEmpty(request.TemplateType) || string.IsNullOrEmpty(request.ModelName) || string.IsNullOrEmpty(request.ProviderId))
				throw new InvalidOperationException("TemplateType, ModelName, and ProviderId are required");

			// Creation inserts an AiModel document keyed by the model key (or the model name when none is given).
			string modelKey = string.IsNullOrWhiteSpace(request.ItemName) ? request.ModelName.Trim() : request.ItemName.Trim();

			AiModelKind kind;
			// Only these four exact names are accepted, with case significant; they mirror
			// GetTemplateTypeName.
			switch (request.TemplateType)
			{
				case "Ai Chat Model":
					kind = AiModelKind.Chat;
					break;
				case "Ai Embeddings Model":
					kind = AiModelKind.Embeddings;
					break;
				case "Ai Image Model":
					kind = AiModelKind.Image;
					break;
				case "Ai Decision Model":
					kind = AiModelKind.Decision;
					break;
				default:
					throw new InvalidOperationException($"Unknown template type: {request.TemplateType}");
			}

			if (!SettingsId.TryParse(request.ProviderId, out SettingsId providerId))
				throw new InvalidOperationException("Invalid provider ID format");

			AiProviderConfig provider = _aiProviderStore.Get(providerId);
			if (provider == null)
				throw new InvalidOperationException("Provider not found");

			string providerTypeId = provider.ProviderType;
			if (string.IsNullOrWhiteSpace(providerTypeId))
				throw new InvalidOperationException(
					$"Provider '{provider.Name}' is missing Provider Type.");

			string providerTypeDisplayName = _providerTypes.FirstOrDefault(p =>
				p.ProviderId.Equals(providerTypeId, StringComparison.OrdinalIgnoreCase))?.DisplayName;

			string providerFolder = !string.IsNullOrWhiteSpace(providerTypeDisplayName)
				? providerTypeDisplayName
				: GetProviderFolderName(providerTypeId, request.ModelName);

			AiModelConfig config = new AiModelConfig
			{
				Key = modelKey,
				Kind = kind,
				Group = providerFolder,
				ModelName = request.ModelName,
				ProviderId = providerId
			};

			AiModelConfig existing = _aiModelStore.GetAll().FirstOrDefault(configuredModel =>
				configuredModel.Kind == config.Kind
				&& string.Equals(configuredModel.ModelName, config.ModelName, StringComparison.OrdinalIgnoreCase)
				&& string.Equals(configuredModel.Group, config.Group, StringComparison.OrdinalIgnoreCase));
			if (existing != null)
				throw new InvalidOperationException($"A {config.Kind} model with name '{config.ModelName}' already exists (id {existing.Id}).");

			// Importing a model prefills provider-reported pricing when the request carries it.
			if (request.Pricing != null)
			{
				if (kind == AiModelKind.Image)
				{
					config.InputTextTokenCostPerMillion = request.Pricing.InputTextTokenCostPerMillion;
					config.InputImageTokenCostPerMillion = request.Pricing.InputImageTokenCostPerMillion;
					config.OutputImageTokenCostPerMillion = request.Pricing.OutputImageTokenCostPerMillion;
					config.ProviderPricingJson = request.Pricing.ProviderPricingJson;
				}
				else
				{
					config.InputCostPerMillionTokens = request.Pricing.InputCostPerMillionTokens;
					config.OutputCostPerMillionTokens = request.Pricing.OutputCostPerMillionTokens;
					config.CachedInputCostPerMillionTokens = request.Pricing.CachedInputCostPerMillionTokens;
					config.CacheWriteCostPerMillionTokens = request.Pricing.CacheWriteCostPerMillionTokens;
				}
			}

			SettingsId createdId = _aiModelStore.Create(config);
			return await Task.FromResult(createdId.ToString());
		}

        /// <summary>
        /// Clones the source, clears its id so the store assigns a new one and changes only the
        /// key, so the copy keeps the group, kind, provider and pricing. The new key must be unique
        /// within the source's group, ignoring case.
        /// </summary>
        public async Task<string> DuplicateModelAsync(DuplicateModelRequest request)
		{
			if (request == null || string.IsNullOrWhiteSpace(request.ModelId) || string.IsNullOrWhiteSpace(request.Key))
				throw new InvalidOperationException("ModelId and Key are required");

			if (!SettingsId.TryParse(request.ModelId, out SettingsId sourceId))
				throw new InvalidOperationException("Invalid model ID format");

			AiModelConfig source = _aiModelStore.Get(sourceId);
			if (source == null)
				throw new InvalidOperationException("Model not found");

			string key = request.Key.Trim();
			if (_aiModelStore.GetAll().Any(existing =>
				string.Equals(existing.Group, source.Group, StringComparison.OrdinalIgnoreCase)
				&& string.Equals(existing.Key, key, StringComparison.OrdinalIgnoreCase)))
				throw new InvalidOperationException($"A model with key '{key}' already exists in this group.");

			AiModelConfig clone = source.Clone();
			clone.Id = default; // mint a new identity on create
			clone.Key = key;
			SettingsId createdId = _aiModelStore.Create(clone);
			return await Task.FromResult(createdId.ToString());
		}

		public async Task DeleteModelAsync(string modelId)
		{
			if (!SettingsId.TryParse(modelId, out SettingsId typedId))
				throw new InvalidOperationException("Invalid model ID format");

			if (_aiModelStore.Get(typedId) == null)
				throw new InvalidOperationException("Model not found");

			_aiModelStore.Delete(typedId);
			await Task.CompletedTask;
		}

		public async Task<List<ModelDto>> GetChatModelsAsync()
		{
			// Keyed by the Ai Models path ignoring case, so two chat models with the same group
			// and key appear once, and the later one wins.
			Dictionary<string, ModelDto> chatModels = new Dictionary<string, ModelDto>(StringComparer.OrdinalIgnoreCase);
			foreach (ModelDto model in (await GetInstalledModelsAsync()).Where(m => m.TemplateType == "Ai Chat Model"))
                chatModels[model.Key] = model;
			return chatModels.Values.ToList();
		}

		public async Task<List<ModelDto>> GetSearchValidationModelsAsync()
		{
			Dictionary<string, ModelDto> models = new Dictionary<string, ModelDto>(StringComparer.OrdinalIgnoreCase);
			// Decision models are offered as validation models alongside chat models.
			foreach (ModelDto model in (await GetInstalledModelsAsync()).Where(m => m.TemplateType == "Ai Chat Model" || m.TemplateType == "Ai Decision Model"))
                models[model.Key] = model;
			return models.Values.ToList();
		}


		/// <summary>
		/// Lists the provider's catalog and marks each entry's install state and pricing drift.
		/// Static-catalog types are queried without resolving credentials; other or unregistered
		/// types resolve them first, and that call may throw. Returns the catalog entries, changed
		/// in place.
		/// </summary>
		public async Task<List<ProviderModelDto>> GetProviderModelsAsync(string providerId)
		{
			if (string.IsNullOrEmpty(providerId))
				throw new ArgumentException("Provider ID is required", nameof(providerId));

			if (!SettingsId.TryParse(providerId, out SettingsId providerSettingsId))
				throw new ArgumentException("Invalid provider ID format", nameof(providerId));

			AiProviderConfig provider = _aiProviderStore.Get(providerSettingsId);
			if (provider == null)
				throw new InvalidOperationException($"Provider not found: {providerId}");

			string baseUrl = provider.ApiBaseUrl ?? "";

			string providerTypeId = provider.ProviderType;
			if (string.IsNullOrWhiteSpace(providerTypeId))
				throw new InvalidOperationException(
					$"Provider '{provider.Name}' is missing Provider Type.");

			IAiProviderType selectedProviderType = _providerTypes.FirstOrDefault(p =>
				p.ProviderId.Equals(providerTypeId, StringComparison.OrdinalIgnoreCase));

			AiProviderCredentials credentials = null;
			if (selectedProviderType == null || !selectedProviderType.IsStaticCatalog)
			{
				credentials = _aiProviderSecretResolver.Resolve(provider);

				// A base URL from the resolved credentials overrides the provider's stored one.
				baseUrl = credentials.BaseUrl ?? baseUrl;
			}

			string apiKey = credentials?.ApiKey;

			ModelCatalog.AiProviderConfig config = new ModelCatalog.AiProviderConfig
			{
				ProviderId = providerId,
				BaseUrl = baseUrl,
				ApiKey = apiKey,
				ClientId = credentials?.ClientId,
				ClientSecret = credentials?.ClientSecret,
				AuthUrl = credentials?.AuthUrl,
				Scope = credentials?.Scope,
				WorkspaceId = credentials?.WorkspaceId,
				ProviderType = providerTypeId
			};

			// The type used for listing comes from the type resolver; the registered-list lookup
			// above only decides whether credentials are resolved.
			if (!_providerTypeResolver.HasProviderType(config))
				throw new InvalidOperationException($"No provider type available for provider type '{providerTypeId}'");

			IAiProviderType providerType = _providerTypeResolver.Resolve(config);

			IReadOnlyList<ProviderModelDto> models = await providerType.ListModelsAsync(config);
			List<ModelDto> installedModels = await GetInstalledModelsAsync();

			foreach (ProviderModelDto model in models)
			{
				// Matches the catalog id against installed model names for this provider, falling
				// back to an installed model with no provider link.
				ModelDto installedModel = FindInstalledModel(installedModels, providerId, model.Id);
				if (installedModel != null)
				{
					model.IsInstalled = true;
					model.InstalledItemId = installedModel.Id;

					// Check if we have both LIVE and STORED pricing to compare; a difference is logged
					// field by field so a spurious diff can be traced to its source.
					if (model.Pricing != null && installedModel.Pricing != null)
					{
						// Image entries compare the three image price fields and all others the
						// five token cost fields. Lifted decimal comparison treats a null on one
						// side and a value on the other as different, while 1.50 equals 1.5.
						if (model.ModelType == "image")
						{
							bool inputTextDiffers = model.Pricing.InputTextTokenCostPerMillion != installedModel.Pricing.InputTextTokenCostPerMillion;
							bool inputImageDiffers = model.Pricing.InputImageTokenCostPerMillion != installedModel.Pricing.InputImageTokenCostPerMillion;
							bool outputImageDiffers = model.Pricing.OutputImageTokenCostPerMillion != installedModel.Pricing.OutputImageTokenCostPerMillion;
							model.PricingDiffers = inputTextDiffers || inputImageDiffers || outputImageDiffers;
							if (model.PricingDiffers)
							{
								_traceLog.Info<SetupWizardService>($"PricingDiffers for {model.Id}: " +
									$"inputText={model.Pricing.InputTextTokenCostPerMillion} vs {installedModel.Pricing.InputTextTokenCostPerMillion} (differs={inputTextDiffers}), " +
									$"inputImage={model.Pricing.InputImageTokenCostPerMillion} vs {installedModel.Pricing.InputImageTokenCostPerMillion} (differs={inputImageDiffers}), " +
									$"outputImage={model.Pricing.OutputImageTokenCostPerMillion} vs {installedModel.Pricing.OutputImageTokenCostPerMillion} (differs={outputImageDiffers})");
							}
						}
						else
						{
							bool inputDiffers = model.Pricing.InputCostPerMillionTokens != installedModel.Pricing.InputCostPerMillionTokens;
							bool outputDiffers = model.Pricing.OutputCostPerMillionTokens != installedModel.Pricing.OutputCostPerMillionTokens;
							bool cachedInputDiffers = model.Pricing.CachedInputCostPerMillionTokens != installedModel.Pricing.CachedInputCostPerMillionTokens;
							bool cacheWriteDiffers = model.Pricing.CacheWriteCostPerMillionTokens != installedModel.Pricing.CacheWriteCostPerMillionTokens;
							bool batchInputDiffers = model.Pricing.BatchInputCostPerMillionTokens != installedModel.Pricing.BatchInputCostPerMillionTokens;
							model.PricingDiffers = inputDiffers || outputDiffers || cachedInputDiffers || cacheWriteDiffers || batchInputDiffers;
							if (model.PricingDiffers)
							{
								_traceLog.Info<SetupWizardService>($"PricingDiffers for {model.Id}: " +
									$"input={model.Pricing.InputCostPerMillionTokens} vs {installedModel.Pricing.InputCostPerMillionTokens} (differs={inputDiffers}), " +
									$"output={model.Pricing.OutputCostPerMillionTokens} vs {installedModel.Pricing.OutputCostPerMillionTokens} (differs={outputDiffers}), " +
									$"cachedInput={model.Pricing.CachedInputCostPerMillionTokens} vs {installedModel.Pricing.CachedInputCostPerMillionTokens} (differs={cachedInputDiffers}), " +
									$"cacheWrite={model.Pricing.CacheWriteCostPerMillionTokens} vs {installedModel.Pricing.CacheWriteCostPerMillionTokens} (differs={cacheWriteDiffers}), " +
									$"batchInput={model.Pricing.BatchInputCostPerMillionTokens} vs {installedModel.Pricing.BatchInputCostPerMillionTokens} (differs={batchInputDiffers})");
							}
						}
					}
				}
			}

			return models.ToList();
		}

		/// <summary>
		/// Applies one mode to each selected catalog id. createMissing adds models that are not
		/// installed, and updatePricing refreshes the pricing, limits and capabilities of installed
		/// ones; the opposite case in each mode is counted as skipped. Mode names compare with case
		/// significant, and an unknown mode adds one error per selected id.
		/// </summary>
		public async Task<UpsertProviderModelsResult> UpsertProviderModelsAsync(UpsertProviderModelsRequest request)
		{
			if (request == null)
				throw new ArgumentNullException(nameof(request));

			if (string.IsNullOrEmpty(request.ProviderId))
				throw new ArgumentException("Provider ID is required");

			if (request.SelectedModelIds == null || request.SelectedModelIds.Count == 0)
				throw new ArgumentException("At least one model must be selected");

			UpsertProviderModelsResult result = new UpsertProviderModelsResult();

			if (!SettingsId.TryParse(request.ProviderId, out SettingsId providerSettingsId))
				throw new ArgumentException("Invalid provider ID format");

			AiProviderConfig provider = _aiProviderStore.Get(providerSettingsId);
			if (provider == null)
				throw new InvalidOperationException($"Provider not found: {request.ProviderId}");

			string baseUrl = provider.ApiBaseUrl ?? "";

			string providerTypeId = provider.ProviderType;
			if (string.IsNullOrWhiteSpace(providerTypeId))
				throw new InvalidOperationException(
					$"Provider '{provider.Name}' is missing Provider Type.");

			IAiProviderType selectedProviderType = _providerTypes.FirstOrDefault(p =>
				p.ProviderId.Equals(providerTypeId, StringComparison.OrdinalIgnoreCase));

			AiProviderCredentials credentials = null;
			// Same credential rule as GetProviderModelsAsync: static-catalog types skip
			// resolution.
			if (selectedProviderType == null || !selectedProviderType.IsStaticCatalog)
			{
				credentials = _aiProviderSecretResolver.Resolve(provider);

				baseUrl = credentials.BaseUrl ?? baseUrl;
			}

			string apiKey = credentials?.ApiKey;

			ModelCatalog.AiProviderConfig config = new ModelCatalog.AiProviderConfig
			{
				ProviderId = request.ProviderId,
				BaseUrl = baseUrl,
				ApiKey = apiKey,
				ClientId = credentials?.ClientId,
				ClientSecret = credentials?.ClientSecret,
				AuthUrl = credentials?.AuthUrl,
				Scope = credentials?.Scope,
				WorkspaceId = credentials?.WorkspaceId,
				ProviderType = providerTypeId
			};

			// The config here serves only to resolve the type's display name, which becomes the
			// group of created models; the catalog itself is fetched again through
			// GetProviderModelsAsync.
			IAiProviderType providerType = _providerTypeResolver.Resolve(config);
			result.ResolvedProviderType = providerType.DisplayName;
			List<ProviderModelDto> availableModels = await GetProviderModelsAsync(request.ProviderId);
			// Keyed by catalog id ignoring case; ToDictionary throws if the catalog repeats an id
			// in another letter case.
			Dictionary<string, ProviderModelDto> modelCatalog = availableModels.ToDictionary(
				m => m.Id,
				m => m,
				StringComparer.OrdinalIgnoreCase);

			// Installed models are read once before the loop, so models created in this call are
			// not seen by later FindInstalledModel checks; CreateModelFromProvider runs its own
			// store check.
			List<ModelDto> installedModels = await GetInstalledModelsAsync();

			foreach (string modelId in request.SelectedModelIds)
			{
				// A failure for one id is logged and recorded, and the loop moves on, so the
				// remaining models are still processed.
				try
				{
					if (!modelCatalog.TryGetValue(modelId, out ProviderModelDto model))
					{
						result.Errors.Add($"Model '{modelId}' not found in provider catalog");
						continue;
					}

					ModelDto existingInstalled = FindInstalledModel(installedModels, request.ProviderId, modelId);
					bool isInstalled = existingInstalled != null;

					if (request.Mode == "updatePricing")
					{
						if (!isInstalled)
						{
							result.SkippedCount++;
							continue;
						}
						if (UpdateModelPricing(existingInstalled.Id, model))
							result.UpdatedCount++;
					}
					else if (request.Mode == "createMissing")
					{
						if (isInstalled)
						{
							result.SkippedCount++;
							continue;
						}
						if (CreateModelFromProvider(request.ProviderId, model, result.ResolvedProviderType))
							result.CreatedCount++;
					}
					else
					{
						result.Errors.Add($"Unknown mode: {request.Mode}");
					}
				}
				catch (Exception ex)
				{
					_traceLog.Error<SetupWizardService>($"Error processing model '{modelId}': {ex.Message}");
					result.Errors.Add($"Error processing '{modelId}': {ex.Message}");
				}
			}

			return result;
		}

		/// <summary>
		/// Kind comes from the catalog model type, defaulting to Chat. The group is the type's
		/// display name, with the id's vendor prefix appended as a subfolder when it names
		/// something else. Example: a type displayed as OpenRouter with id anthropic/claude-3 gives
		/// group OpenRouter/Anthropic and key claude-3. Id gpt-4o from provider openai under a type
		/// displayed as OpenAI gives group OpenAI.
		/// </summary>
		private bool CreateModelFromProvider(string providerId, ProviderModelDto providerModel, string providerTypeDisplayName)
		{
			AiModelKind kind = providerModel.ModelType == "embeddings" ? AiModelKind.Embeddings :
								  providerModel.ModelType == "image" ? AiModelKind.Image :
								  providerModel.ModelType == "decision" ? AiModelKind.Decision :
								  AiModelKind.Chat;

			string providerFolder = GetProviderFolderNameFromModelId(providerModel.Id, providerModel.Provider);

			string folderForCheck = providerTypeDisplayName;
            if (!string.IsNullOrWhiteSpace(providerFolder))
			{
				// Only disambiguate with the provider prefix when it differs from the provider type.
				string typeKey = new string((providerTypeDisplayName ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
				string prefixKey = new string((providerFolder ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
				if (!string.Equals(typeKey, prefixKey, StringComparison.Ordinal))
					folderForCheck = string.IsNullOrWhiteSpace(folderForCheck) ? providerFolder : $"{folderForCheck}/{providerFolder}";
			}

			string sanitizedId = SanitizeItemName(providerModel.Id);

			// An unparsable provider id leaves providerSettingsId empty, and the model is then
			// stored without a provider link.
			SettingsId.TryParse(providerId, out SettingsId providerSettingsId);

			// The duplicate check uses only the model name and provider, so an existing model
			// blocks import under any key or group; the duplicate is logged and reported as not
			// created.
			AiModelConfig existing = _aiModelStore.GetAll().FirstOrDefault(m =>
				string.Equals(m.ModelName, providerModel.Id, StringComparison.OrdinalIgnoreCase)
				&& m.ProviderId.HasValue && m.ProviderId.Value == providerSettingsId);
			if (existing != null)
			{
				_traceLog.Warn<SetupWizardService>($"Model '{providerModel.Id}' already exists (id {existing.Id})");
				return false;
			}

			AiModelConfig config = new AiModelConfig
			{
				Key = sanitizedId,
				Kind = kind,
				Group = folderForCheck,
				ModelName = providerModel.Id,
				ProviderId = providerSettingsId.IsEmpty ? (SettingsId?)null : providerSettingsId
			};

			// Catalog limits are copied only when reported; otherwise they stay unset.
			if (providerModel.ContextLength.HasValue)
				config.MaxContextWindowTokens = providerModel.ContextLength;
			if (providerModel.MaxCompletionTokens.HasValue)
				config.MaxResponseTokens = providerModel.MaxCompletionTokens;

			ApplyImportedPricing(config, providerModel);
			ApplyImportedCapabilities(config, providerModel);

			_aiModelStore.Create(config);
			_traceLog.Info<SetupWizardService>($"Created model '{providerModel.Id}' (group '{folderForCheck}')");
			return true;
		}

		/// <summary>
		/// Returns false for an unparsable id or a model that no longer exists. Otherwise it
		/// overwrites limits only where the catalog reports them, and pricing only when the catalog
		/// carries any.
		/// </summary>
		private bool UpdateModelPricing(string modelId, ProviderModelDto providerModel)
		{
			if (!SettingsId.TryParse(modelId, out SettingsId settingsId))
				return false;

			AiModelConfig config = _aiModelStore.Get(settingsId);
			if (config == null)
				return false;

			if (providerModel.ContextLength.HasValue)
				config.MaxContextWindowTokens = providerModel.ContextLength;

			if (providerModel.MaxCompletionTokens.HasValue)
				config.MaxResponseTokens = providerModel.MaxCompletionTokens;

			ApplyImportedPricing(config, providerModel);
			ApplyImportedCapabilities(config, providerModel);

			_aiModelStore.Update(config);
			_traceLog.Info<SetupWizardService>($"Updated pricing for model '{providerModel.Id}'");
			return true;
		}

		/// <summary>
		/// The pricing group is chosen by the catalog's model type, not the stored kind. Null
		/// catalog pricing leaves every stored price untouched, while present pricing overwrites
		/// every field of its group, nulls included.
		/// </summary>
		private static void ApplyImportedPricing(AiModelConfig model, ProviderModelDto providerModel)
		{
			if (providerModel.Pricing == null)
				return;

			if (providerModel.ModelType == "image")
			{
				model.InputTextTokenCostPerMillion = providerModel.Pricing.InputTextTokenCostPerMillion;
				model.InputImageTokenCostPerMillion = providerModel.Pricing.InputImageTokenCostPerMillion;
				model.OutputImageTokenCostPerMillion = providerModel.Pricing.OutputImageTokenCostPerMillion;
				return;
			}

			model.InputCostPerMillionTokens = providerModel.Pricing.InputCostPerMillionTokens;
			model.OutputCostPerMillionTokens = providerModel.Pricing.OutputCostPerMillionTokens;
			model.CachedInputCostPerMillionTokens = providerModel.Pricing.CachedInputCostPerMillionTokens;
			model.CacheWriteCostPerMillionTokens = providerModel.Pricing.CacheWriteCostPerMillionTokens;
			model.BatchInputCostPerMillionTokens = providerModel.Pricing.BatchInputCostPerMillionTokens;
		}

		/// <summary>
		/// Rounds half away from zero before comparing, so 0.005 at two decimals becomes 0.01 and
		/// counts, while 0.004 becomes 0.00 and does not; null and negative values give false.
		/// </summary>
		private bool RoundsToNonZero(decimal? value, int decimals)
		{
			if (!value.HasValue)
				return false;
			return Math.Round(value.Value, decimals, MidpointRounding.AwayFromZero) > 0m;
		}

		/// <summary>
		/// Formats with the invariant culture, so the decimal separator is always a dot; null gives
		/// an empty string.
		/// </summary>
		private static string FormatImportedPricingField(decimal? value)
		{
			if (!value.HasValue)
				return string.Empty;
			return value.Value.ToString(CultureInfo.InvariantCulture);
		}

		// Imported provider capabilities reach the typed model document here.
		// The reported reasoning vocabulary replaces the stored one wholesale, so changed
		// facts reach an installed model on the next import.
		private static void ApplyImportedCapabilities(AiModelConfig model, ProviderModelDto providerModel)
		{
			// A null answer means the catalog did not say, and the stored flag is kept; "1" sets
			// true and any other answer sets false.
			string visionAnswer = ModelImageInputCapability.ImportedValue(providerModel?.InputModalities, true);
			if (visionAnswer != null)
				model.SupportsImageInput = visionAnswer == "1";

			// Serialize then Parse stores the levels in the same parsed form as editor-supplied
			// ones; a null serialization keeps the stored levels.
			string reported = ReasoningEffortLevels.Serialize(providerModel?.SupportedReasoningLevels);
			if (reported != null)
				model.SupportedReasoningLevels = ReasoningEffortLevels.Parse(reported);
		}

		/// <summary>
		/// Returns the capitalized vendor prefix before the first slash, else the capitalized
		/// fallback provider, else Other. Example: meta-llama/llama-3 gives Meta-llama; a leading
		/// slash does not count as a prefix.
		/// </summary>
		private string GetProviderFolderNameFromModelId(string modelId, string fallbackProvider)
		{
			if (string.IsNullOrEmpty(modelId))
				return CapitalizeFirst(fallbackProvider ?? "Other");

			int slashIndex = modelId.IndexOf('/');
			if (slashIndex > 0)
			{
				string provider = modelId.Substring(0, slashIndex);
				string sanitized = SanitizeItemName(provider);
				return CapitalizeFirst(sanitized);
			}

			return CapitalizeFirst(fallbackProvider ?? "Other");
		}

		/// <summary>
		/// Uppercases the first character and lowercases the rest with the current culture, so
		/// OpenAI becomes Openai; null and empty pass through unchanged.
		/// </summary>
		private string CapitalizeFirst(string input)
		{
			if (string.IsNullOrEmpty(input))
				return input;
			return char.ToUpper(input[0]) + input.Substring(1).ToLower();
		}


		/// <summary>
		/// Drops everything up to the first slash when text follows it, turns separators into
		/// hyphens, removes quote and wildcard characters, then collapses and trims hyphens.
		/// Example: openai/gpt-4.1:free gives gpt-4-1-free. Only the first slash is handled, so
		/// later slashes remain, and a result that ends up empty becomes unknown.
		/// </summary>
		private string SanitizeItemName(string modelId)
		{
			if (string.IsNullOrEmpty(modelId))
				return "unknown";

			string sanitized = modelId;

			// Strip provider prefix
			int slashIndex = sanitized.IndexOf('/');
			// A trailing slash, as in vendor/, leaves the text whole rather than producing an
			// empty name.
			if (slashIndex > 0 && slashIndex < sanitized.Length - 1)
			{
				sanitized = sanitized.Substring(slashIndex + 1);
			}

			// Replace forbidden characters: \, ., :, ~, *, ?, ", <, >, |
			sanitized = sanitized
				.Replace("\\", "-")
				.Replace(".", "-")
				.Replace(":", "-")
				.Replace("~", "-")
				.Replace("*", "")
				.Replace("?", "")
				.Replace("\"", "")
				.Replace("<", "")
				.Replace(">", "")
				.Replace("|", "");

			// Collapse consecutive hyphens
			while (sanitized.Contains("--"))
			{
				sanitized = sanitized.Replace("--", "-");
			}

			// Trim leading and trailing hyphens
			while (sanitized.StartsWith("-"))
			{
				sanitized = sanitized.Substring(1);
			}
			while (sanitized.EndsWith("-"))
			{
				sanitized = sanitized.Substring(0, sanitized.Length - 1);
			}

			return string.IsNullOrEmpty(sanitized) ? "unknown" : sanitized;
		}

		/// <summary>
		/// Prefers an installed model with this name linked to this provider, otherwise one with
		/// the same name and no provider link. Provider ids compare as strings ignoring case, so
		/// both sides must use the same id format to match.
		/// </summary>
		private ModelDto FindInstalledModel(
			IEnumerable<ModelDto> installedModels,
			string providerId,
			string modelName)
		{
			if (installedModels == null || string.IsNullOrWhiteSpace(modelName))
				return null;

			return installedModels.FirstOrDefault(m =>
				string.Equals(m.Name, modelName, StringComparison.OrdinalIgnoreCase)
				&& string.Equals(m.ProviderId, providerId, StringComparison.OrdinalIgnoreCase))

				?? installedModels.FirstOrDefault(m =>
					   string.Equals(m.Name, modelName, StringComparison.OrdinalIgnoreCase)
					   && string.IsNullOrWhiteSpace(m.ProviderId));
		}


		// --- Provider Types ---

		public List<ProviderTypeDto> GetProviderTypes()
		{
			// Sorted by display name with the default comparer; IsStaticCatalog tells the editor
			// whether GetProviderModelsAsync skips credential resolution for the type.
			return _providerTypes
				.Select(p => new ProviderTypeDto
				{
					ProviderId = p.ProviderId,
					DisplayName = p.DisplayName,
					DefaultBaseUrl = p.DefaultBaseUrl,
					IsStaticCatalog = p.IsStaticCatalog
				})
				.OrderBy(p => p.DisplayName)
				.ToList();
		}

		// --- Tool Discovery ---

		public async Task<List<ToolFunctionDto>> GetMcpToolFunctionsAsync()
		{
			// Reads one of two sources. When the container keeps no MCP tool items, the typed tool
			// documents are listed; otherwise each MCP folder's children are read through contract
			// publish reads. Both paths drop entries without a function name, remove duplicates by
			// server name plus function name ignoring case, and sort by server and then function.
			if (!_container.KeepsMcpToolItems)
				return await Task.FromResult(McpToolDocuments());

			List<ToolFunctionDto> result = new List<ToolFunctionDto>();
			HashSet<string> seenFunctionKeys = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

			// Contract reads only: the MCP function children carry the function name, description and
			// the linked server reference; folders without readable children are skipped.
			IReadOnlyList<Ixrovik.Content.ContentItemDescriptor> mcpFolders = GetMcpToolFolders().ToList();
			foreach (Ixrovik.Content.ContentItemDescriptor mcpFolder in mcpFolders)
			{
				// A folder whose children cannot be read is skipped without an error.
				var children = await ContractPublishReads.ChildrenAsync(mcpFolder.StoreId, mcpFolder.Id,
					mcpFolder.LanguageName);
				if (children == null)
					continue;

				// The function template key is looked up per folder store; children of any other
				// type are ignored.
				string functionTemplateKey = ContractTypes.KeyOf(mcpFolder.StoreId, McpFunction.TemplateId);
				if (functionTemplateKey == null)
					continue;

				foreach (var child in children)
				{
					if (!string.Equals(child.Type, functionTemplateKey, StringComparison.Ordinal))
						continue;
					var reference = child.Reference;
					string functionName = ContractPublishReads.FieldStringOf(reference.StoreId, reference.ItemId,
						reference.Locale, "Function Name") ?? string.Empty;
					if (string.IsNullOrWhiteSpace(functionName))
						continue;

					// Server name resolves from the Linked Server reference (contract reference values carry ids only).
					string serverName = null;
					// The server name stays null when the link is missing or unresolvable, and
					// becomes empty when the server has no Name value.
					var linkedServer = LinkedServerOf(reference,
						ContractPublishReads.FieldValueOf(reference.StoreId, reference.ItemId, reference.Locale,
							"Linked Server"));
					var serverDescriptor = linkedServer == null ? null
						: ContractPublishReads.Describe(linkedServer.StoreId, linkedServer.ItemId, reference.Locale);
					if (serverDescriptor != null)
						serverName = ContractPublishReads.FieldStringOf(serverDescriptor.Reference.StoreId,
							serverDescriptor.Reference.ItemId, serverDescriptor.Reference.Locale, "Name") ?? string.Empty;

					// Example: server Docs with function search gives Docs:search, and an unlinked
					// function gives :search, so two unlinked children with the same function name
					// appear once.
					string functionKey = (serverName ?? string.Empty) + ":" + functionName;
					if (!seenFunctionKeys.Add(functionKey))
						continue;

					string description = ContractPublishReads.FieldStringOf(reference.StoreId, reference.ItemId,
						reference.Locale, "Description") ?? string.Empty;
					result.Add(new ToolFunctionDto
					{
						FunctionName = functionName,
						Description = description,
						TemplateId = McpFunction.TemplateId.ToString(),
						DefaultFolderName = McpFunction.McpFolderName,
						IsInstalled = true,
						InstalledItemId = reference.ItemId.ToString(),
						InstalledItemPath = child.Place,
						NeedsConfiguration = false,
						ConfigurableFieldCount = 0,
						ServerName = serverName
					});
				}
			}

			return await Task.FromResult(result
				.OrderBy(f => f.ServerName ?? "")
				.ThenBy(f => f.FunctionName)
				.ToList());
		}

		private IEnumerable<ContentItemDescriptor> GetMcpToolFolders()
		{
			return _container.GetMcpToolFolders();
		}

		// Resolves the Linked Server reference of an MCP function contract child (reference values, or
		// text values holding a content guid) to the server reference.
		internal static ContentRef LinkedServerOf(ContentRef tool, FieldValue setting)
		{
			if (tool == null || setting == null)
				return null;
			// A reference that resolves into another store is rejected, and any resolution error
			// returns null instead of propagating.
			if (setting.Reference != null)
			{
				try
				{
					ContentRef resolved = ContractPublishReads.Stores?.Resolve(tool.StoreId)?.Browse
						?.ResolveReference(setting.Reference, tool.Locale);
					return resolved != null && string.Equals(resolved.StoreId, tool.StoreId, StringComparison.Ordinal)
						? resolved : null;
				}
				catch (Exception)
				{
					return null;
				}
			}
			// Text fallback: a trimmed, non-empty GUID is taken as an item in the tool's own store
			// and locale at the current version. It is never reached when a reference value is
			// present, even if resolving that reference failed.
			if (setting.Kind == ContentFieldKind.Text
				&& Guid.TryParse((setting.CanonicalValue ?? string.Empty).Trim(), out Guid itemId)
				&& itemId != Guid.Empty)
				return new ContentRef(tool.StoreId, itemId, tool.Locale, VersionSelector.Current);
			return null;
		}

		public async Task<UpdateToolsResult> UpdateMcpToolsAsync()
		{
		    // Reconciles MCP tools against the configured MCP servers, either as typed tool documents
		    // or as function items under the MCP tools folder.
		    UpdateToolsResult result = new UpdateToolsResult();

			// The typed-document route needs the document service; without it, one error is
			// returned and no server is contacted.
			if (!_container.KeepsMcpToolItems)
			{
				if (_agentSettingsDocumentService == null)
				{
					result.Errors.Add("The typed settings store publishes no agent settings document service, so MCP tools cannot be written here.");
					return result;
				}
				// Servers are processed one at a time, and each server's counts and errors are
				// added into one result.
				foreach (McpServer server in _ixrovikSettings.GetMcpServers())
					Merge(result, await _mcpService.CreateMcpToolDocumentsAsync(
						server, _agentSettingsDocumentService, _agentToolStore));
				return result;
			}

			// Ensure the MCP tools folder exists.
			ContentItemDescriptor mcpFolder = _container.GetOrCreateMcpToolsFolder();
			// A missing folder ends the run with one error before any server is read.
			if (mcpFolder == null)
			{
				result.Errors.Add("The MCP tools folder could not be found or created.");
				return await Task.FromResult(result);
			}

			// Item creation runs inside a system content scope, which the using block disposes
			// after the last server even if one throws.
			using (SystemContentScope.Enter())
			{
				List<McpServer> servers = _ixrovikSettings.GetMcpServers();

				foreach (McpServer server in servers)
					Merge(result, await _mcpService.CreateMcpFunctionItemsAsync(server, mcpFolder));
			}

			return await Task.FromResult(result);
		}

		/// <summary>
		/// Adds one server's discovered tools, counts and errors into the running total.
		/// </summary>
		private static void Merge(UpdateToolsResult result, UpdateToolsResult server)
		{
			result.ToolsDiscovered.AddRange(server.ToolsDiscovered);
			result.NewToolsDiscoveredCount += server.NewToolsDiscoveredCount;
			result.UpdatedCount += server.UpdatedCount;
			result.Errors.AddRange(server.Errors);
		}

		// Setup read of the MCP function typed documents: the wizard's MCP Tools step lists the
		// MCP function tools from the typed tool store.
		private List<ToolFunctionDto> McpToolDocuments()
		{
			// Server names are keyed by item id; servers without an id are left out, and duplicate
			// ids keep the first name.
			Dictionary<Guid, string> serverNamesById = _ixrovikSettings.GetMcpServers()
				.Where(server => server.ItemId != Guid.Empty)
				.GroupBy(server => server.ItemId)
				.ToDictionary(group => group.Key, group => group.First().Name);

			IReadOnlyDictionary<Guid, SettingsFolderConfig> folders = LoadFolderRecords(
				_serviceProvider?.GetService(typeof(SettingsDefaultsProvider)) as SettingsDefaultsProvider);

			HashSet<string> seenFunctionKeys = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			List<ToolFunctionDto> result = new List<ToolFunctionDto>();
			foreach (AgentToolConfig tool in _agentToolStore.GetAll().Where(tool => tool.TemplateId == McpFunction.TemplateId))
			{
				if (string.IsNullOrWhiteSpace(tool.FunctionName))
					continue;
				// A tool whose linked server id is unset, or not among the configured servers,
				// gets a null server name.
				string serverName = tool.LinkedServerId is Guid serverId && serverNamesById.TryGetValue(serverId, out string found)
					? found : null;
				string functionKey = (serverName ?? string.Empty) + ":" + tool.FunctionName;
				if (!seenFunctionKeys.Add(functionKey))
					continue;
				result.Add(new ToolFunctionDto
				{
					FunctionName = tool.FunctionName,
					Description = tool.Description ?? string.Empty,
					TemplateId = McpFunction.TemplateId.ToString(),
					DefaultFolderName = McpFunction.McpFolderName,
					IsInstalled = true,
					InstalledItemId = tool.Id.Value.ToString(),
					InstalledItemPath = FolderRecordPath(tool.FolderId, folders, tool.Key),
					NeedsConfiguration = false,
					ConfigurableFieldCount = 0,
					ServerName = serverName
				});
			}

			return result
				.OrderBy(f => f.ServerName ?? "")
				.ThenBy(f => f.FunctionName)
				.ToList();
		}

		// --- Status ---

		public async Task<StatusSummaryDto> GetStatusSummaryAsync()
		{
			// Flags are filled in order, and an exception stops the rest: flags set before it
			// stay, later ones keep their defaults, and the error is only logged, so callers
			// always receive a summary.
			StatusSummaryDto status = new StatusSummaryDto();

			try
			{
				List<ProviderDto> providers = await GetProvidersAsync();
				status.HasProviders = providers?.Count > 0;

				List<ModelDto> models = await GetInstalledModelsAsync();
				status.HasModels = models?.Count > 0;

				List<ModelDto> embeddingsModels = await GetEmbeddingsModelsAsync();
				status.HasEmbeddingsModels = embeddingsModels?.Count > 0;

				GetEmbeddingsConfigResponse embeddingsConfig = await GetEmbeddingsConfigAsync();
				// Checks only that a model id is stored, not that the model still exists.
				status.HasEmbeddingsConfigured = !string.IsNullOrEmpty(embeddingsConfig?.ModelId);
			}
			catch (Exception ex)
			{
				_traceLog.Error<SetupWizardService>("Error getting status summary: " + ex.Message);
			}

			return status;
		}
	}
}
