/*
 * Exposes the setup wizard as HTTP endpoints. Each action first runs an access gate, then checks
 * the request shape, then hands the work to ISetupWizardService, or to JavaScriptToolAgentManager
 * for the two tool-assistant endpoints, and returns the service result through JsonResult. There
 * are three gates: EnsureAdministrator alone for the base settings, settings-item, completion and
 * tool-configuration writes; EnsureAdministratorWithAiFeature for everything tied to the "ai"
 * feature; and the weaker IsAuthorized for the status summary. Where an action has a try block,
 * caught exceptions become an ErrorResult carrying the exception message, with a status code
 * picked by exception type. Session state is disabled, so ASP.NET does not serialize concurrent
 * wizard calls from one browser on a session lock; the controller's only shared state is its two
 * readonly dependencies.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Ixrovik.Models;

namespace Ixrovik.Setup
{
    /// <summary>
    /// Controller for setup operations that delegate to business logic.
    /// </summary>
    [SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public class SetupController : BaseController
    {
        /// <summary>
        /// The backend for every wizard operation except the JavaScript tool assistants. It is set
        /// once by the constructor and never reassigned.
        /// </summary>
        private readonly ISetupWizardService _wizardService;
        /// <summary>
        /// Optional dependency that may be null. JavaScriptToolAgent and ResetJavaScriptToolAgent
        /// test it before use and answer 500 with a "not available" message instead of
        /// dereferencing it.
        /// </summary>
        private readonly JavaScriptToolAgentManager _javaScriptToolAgentManager;

        /// <summary>
        /// The manager parameter defaults to null, so the controller can be built without assistant
        /// support. The wizard service is stored as given, with no null check of its own.
        /// </summary>
        public SetupController(ISetupWizardService wizardService, JavaScriptToolAgentManager javaScriptToolAgentManager = null)
        {
            _wizardService = wizardService;
            _javaScriptToolAgentManager = javaScriptToolAgentManager;
        }

        /// <summary>
        /// Combined gate used by most actions. It returns null when the caller may proceed, or a
        /// ready-made result to return unchanged. The administrator check runs first, so a
        /// non-administrator gets 401 even when the "ai" feature is off. Only an administrator can
        /// learn, through a 403, that the feature is disabled.
        /// </summary>
        private ActionResult EnsureAdministratorWithAiFeature()
        {
            if (!EnsureAdministrator())
            {
                return new HttpStatusCodeResult(HttpStatusCode.Unauthorized, "Administrator access required");
            }

            string reason;
            // IsFeatureEnabled fills reason, and that text becomes the body of the 403 response,
            // so the caller sees why the feature is unavailable.
            if (!IsFeatureEnabled("ai", out reason))
            {
                return ErrorResult(HttpStatusCode.Forbidden, reason);
            }

            // A null return means allowed. Callers follow the pattern "if (denied != null) return
            // denied;" and must keep that check ahead of any service call.
            return null;
        }

        /// <summary>
        /// Applies base settings.
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> ApplyBaseSettings()
        {
            // Only administrator rights are required here, not the "ai" feature, so base settings
            // can be applied before that feature is enabled.
            if (!EnsureAdministrator())
            {
                return new HttpStatusCodeResult(HttpStatusCode.Unauthorized, "Administrator access required");
            }

            // There is no try block, so an exception from EnsureSettingsAsync leaves the action
            // unhandled instead of being turned into an ErrorResult.
            var result = await _wizardService.EnsureSettingsAsync();
            return JsonResult(result);
        }

        /// <summary>
        /// Gets list of provider types.
        /// </summary>
        public ActionResult GetProviderTypes()
        {
            // The service call is synchronous, which is why this action alone is not async.
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            var providerTypes = _wizardService.GetProviderTypes();
            return JsonResult(providerTypes);
        }

        /// <summary>
        /// Gets list of providers.
        /// </summary>
        public async Task<ActionResult> GetProviders()
        {
            // The provider list is serialized exactly as the service returns it; an empty list
            // becomes an empty JSON array and is not treated as an error.
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            var providers = await _wizardService.GetProvidersAsync();

            return JsonResult(providers);
        }

        /// <summary>
        /// Creates a new provider.
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> CreateProvider([System.Web.Http.FromBody] CreateProviderRequest request)
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            // Name is checked with IsNullOrEmpty, so a whitespace-only name such as " " passes
            // here. CreateAgent and CreateJavaScriptTool use IsNullOrWhiteSpace instead.
            if (request == null || string.IsNullOrEmpty(request.Name))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            // At least one credential must be present, and whitespace counts as absent. For
            // example, ApiKey "   " with ConnectionString null gives hasApiKey false and
            // hasConnectionString false, so the request is rejected with 400. ApiKey "k" alone is
            // enough.
            var hasApiKey = !string.IsNullOrWhiteSpace(request.ApiKey);
            var hasConnectionString = !string.IsNullOrWhiteSpace(request.ConnectionString);
            if (!hasApiKey && !hasConnectionString)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                // On success the new provider's id is wrapped in StringIdResponse. Any exception,
                // including validation errors raised inside the service, is reported as 500 with
                // its message.
                var providerId = await _wizardService.CreateProviderAsync(request);
                return JsonResult(new StringIdResponse { Id = providerId });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Request body for DeleteProvider. ProviderId stays a string and is passed to the service
        /// without being parsed here.
        /// </summary>
        public class DeleteProviderRequest
        {
            public string ProviderId { get; set; }
        }

        /// <summary>
        /// Deletes a provider.
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> DeleteProvider([System.Web.Http.FromBody] DeleteProviderRequest request)
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            // Both a null body and an empty id give 400 before the service is reached.
            if (request == null || string.IsNullOrEmpty(request.ProviderId))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Provider ID is required");
            }

            try
            {
                // On success the response is always Success = true. A failure inside the service
                // surfaces only as an exception, mapped to 500 below.
                await _wizardService.DeleteProviderAsync(request.ProviderId);
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Gets list of installed models.
        /// </summary>
        public async Task<ActionResult> GetInstalledModels()
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            // Returned unchanged, as the source list for CopyModels and UpdateModel in the wizard.
            var models = await _wizardService.GetInstalledModelsAsync();

            return JsonResult(models);
        }

        /// <summary>
        /// Copies selected models.
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> CopyModels([System.Web.Http.FromBody] CopyModelsRequest request)
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            // The null-conditional covers both a null body and a null Models list, and Count == 0
            // rejects an empty selection, so the service always receives at least one entry.
            if (request?.Models == null || request.Models.Count == 0)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "No models provided");
            }

            // The service result is returned as-is. There is no try block here, so exceptions from
            // the copy are not mapped to an ErrorResult.
            var result = await _wizardService.CopyModelsAsync(request);
            return JsonResult(result);
        }

        /// <summary>
        /// Updates an existing model from a source model.
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> UpdateModel([System.Web.Http.FromBody] UpdateModelRequest request)
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            // Both the target ModelId and the SourceModelKey must be non-empty; either one missing
            // gives 400.
            if (request == null || string.IsNullOrEmpty(request.ModelId) ||
                string.IsNullOrEmpty(request.SourceModelKey))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            // Success is reported whenever UpdateModelAsync returns without throwing. Nothing is
            // caught here.
            await _wizardService.UpdateModelAsync(request);
            return JsonResult(new SuccessResponse { Success = true });
        }

        /// <summary>
        /// Gets list of installed agents.
        /// </summary>
        public async Task<ActionResult> GetInstalledAgents()
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            var agents = await _wizardService.GetInstalledAgentsAsync();

            return JsonResult(agents);
        }

        /// <summary>
        /// Gets list of JavaScript tools.
        /// </summary>
        public async Task<ActionResult> GetJavaScriptTools()
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            // Lists the JavaScript tools. Their Guid ids are what DeleteJavaScriptTool and the two
            // assistant endpoints expect.
            var tools = await _wizardService.GetJavaScriptToolsAsync();

            return JsonResult(tools);
        }

        /// <summary>
        /// Creates a new agent item.
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> CreateAgent([System.Web.Http.FromBody] CreateAgentRequest request)
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            // IsNullOrWhiteSpace, so a name of only spaces is rejected here, unlike
            // CreateProvider.
            if (request == null || string.IsNullOrWhiteSpace(request.Name))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Agent name is required");
            }

            try
            {
                // The service returns the new agent's id as a string, and it is wrapped in
                // StringIdResponse.
                var agentId = await _wizardService.CreateAgentAsync(request);
                return JsonResult(new StringIdResponse { Id = agentId });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Creates a new JavaScript tool item.
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> CreateJavaScriptTool([System.Web.Http.FromBody] CreateJavaScriptToolRequest request)
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            // Same whitespace-aware name rule as CreateAgent.
            if (request == null || string.IsNullOrWhiteSpace(request.Name))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "JavaScript tool name is required");
            }

            try
            {
                var toolId = await _wizardService.CreateJavaScriptToolAsync(request);
                return JsonResult(new StringIdResponse { Id = toolId });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Deletes a JavaScript tool identified by a Guid in the request body.
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> DeleteJavaScriptTool([System.Web.Http.FromBody] DeleteJavaScriptToolRequest request)
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            // JavaScriptToolId is already a Guid, so a missing or all-zero id shows up as
            // Guid.Empty and is rejected with 400 before the service is called.
            if (request == null || request.JavaScriptToolId == Guid.Empty)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                await _wizardService.DeleteJavaScriptToolAsync(request.JavaScriptToolId);
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Gets or creates the assistant agent for a JavaScript tool and returns the session ID.
        /// This endpoint delegates to JavaScriptToolAgentManager for business logic.
        /// </summary>
        [System.Web.Http.HttpGet]
        public async Task<ActionResult> JavaScriptToolAgent([System.Web.Http.FromUri] string javaScriptToolId)
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            // The id comes from the query string as text. Blank text and text that Guid.TryParse
            // rejects, such as "abc", both give 400; a valid value is parsed into id for the
            // manager call.
            if (string.IsNullOrWhiteSpace(javaScriptToolId) || !Guid.TryParse(javaScriptToolId, out Guid id))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid javaScriptToolId");
            }

            // Input is validated before availability is checked, so a malformed id gets 400 even
            // when no manager was supplied.
            if (_javaScriptToolAgentManager == null)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "JavaScript tool assistants are not available");
            }

            try
            {
                // The current Sitecore user is resolved per request. If it or its profile is null,
                // the account name or full name becomes null and is passed on as such.
                var user = Sitecore.Context.User;
                var userAccountName = user?.Name;
                var userName = user?.Profile?.FullName;

                // The manager decides whether to reuse or create the assistant; its response,
                // which carries the session ID, is serialized unchanged.
                var response = await _javaScriptToolAgentManager.GetOrCreateJavaScriptToolAgentAsync(id, userAccountName, userName);
                return JsonResult(response);
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                // Unlike most actions, the 500 message carries a fixed prefix in front of the
                // exception text.
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error resolving JavaScript tool assistant: {ex.Message}");
            }
        }

        /// <summary>
        /// Resets the assistant agent for a JavaScript tool and returns a fresh session ID.
        /// This endpoint delegates to JavaScriptToolAgentManager for business logic.
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> ResetJavaScriptToolAgent([System.Web.Http.FromBody] ResetJavaScriptToolAgentRequest request)
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            // The body's Guid must be non-empty; the manager null check follows, mirroring
            // JavaScriptToolAgent.
            if (request == null || request.JavaScriptToolId == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            if (_javaScriptToolAgentManager == null)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "JavaScript tool assistants are not available");
            }

            try
            {
                var user = Sitecore.Context.User;
                var userAccountName = user?.Name;
                var userName = user?.Profile?.FullName;

                // Reset goes through the same user identity values as the get-or-create path, so
                // both operate on the same user's assistant.
                var response = await _javaScriptToolAgentManager.ResetJavaScriptToolAgentAsync(request.JavaScriptToolId, userAccountName, userName);
                return JsonResult(response);
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Error resetting JavaScript tool assistant: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets list of embeddings models.
        /// </summary>
        public async Task<ActionResult> GetEmbeddingsModels()
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            // Returned unchanged; the ids in this list are what SetEmbeddingsConfig expects in
            // ModelId.
            var models = await _wizardService.GetEmbeddingsModelsAsync();

            return JsonResult(models);
        }

        /// <summary>
        /// Gets list of chat models.
        /// </summary>
        public async Task<ActionResult> GetChatModels()
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            var models = await _wizardService.GetChatModelsAsync();

            return JsonResult(models);
        }

        /// <summary>
        /// Gets list of image generation models.
        /// </summary>
        public async Task<ActionResult> GetImageModels()
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            var models = await _wizardService.GetImageModelsAsync();

            return JsonResult(models);
        }

        /// <summary>
        /// Sets embeddings configuration.
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> SetEmbeddingsConfig([System.Web.Http.FromBody] SetEmbeddingsConfigRequest request)
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            // Only ModelId is required here; any other fields go through without checks in this
            // action.
            if (request == null || string.IsNullOrEmpty(request.ModelId))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            // No try block: a service failure is not converted to an ErrorResult, and Success is
            // returned only when the call completes.
            await _wizardService.SetEmbeddingsConfigAsync(request);
            return JsonResult(new SuccessResponse { Success = true });
        }

        /// <summary>
        /// Gets current embeddings configuration.
        /// </summary>
        [System.Web.Http.HttpGet]
        public async Task<ActionResult> GetEmbeddingsConfig()
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            // Returns whatever configuration object the service builds, with no error mapping.
            var config = await _wizardService.GetEmbeddingsConfigAsync();
            return JsonResult(config);
        }

        /// <summary>
        /// Sets validation configuration.
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> SetValidationConfig([System.Web.Http.FromBody] SetValidationConfigRequest request)
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            // No request check runs here, not even for a null body; the body goes straight to the
            // service and no exception is caught.
            await _wizardService.SetValidationConfigAsync(request);
            return JsonResult(new SuccessResponse { Success = true });
        }

        /// <summary>
        /// Gets current validation configuration.
        /// </summary>
        [System.Web.Http.HttpGet]
        public async Task<ActionResult> GetValidationConfig()
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            // Read counterpart of SetValidationConfig, returned as the service builds it.
            var config = await _wizardService.GetValidationConfigAsync();
            return JsonResult(config);
        }

        /// <summary>
        /// Gets search settings item information.
        /// </summary>
        [System.Web.Http.HttpGet]
        public async Task<ActionResult> GetSearchSettingsInfo()
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            // Returns the service's description of the search settings item;
            // CreateSearchSettingsItem is the write side.
            var info = await _wizardService.GetSearchSettingsInfoAsync();
            return JsonResult(info);
        }

        /// <summary>
        /// Creates the search settings item.
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> CreateSearchSettingsItem()
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            try
            {
                // On success the new item's id comes back as a string in StringIdResponse.
                var itemId = await _wizardService.CreateSearchSettingsItemAsync();
                return JsonResult(new StringIdResponse { Id = itemId });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Creates the settings item in Sitecore.
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> CreateSettingsItem()
        {
            // Only administrator rights are checked, not the "ai" feature, so the settings item
            // can be created before that feature is turned on.
            if (!EnsureAdministrator())
            {
                return new HttpStatusCodeResult(HttpStatusCode.Unauthorized, "Administrator access required");
            }

            try
            {
                // Any failure, including one from an item that already exists if the service
                // throws for it, is reported as 500 with the exception message.
                var itemId = await _wizardService.CreateSettingsItemAsync();
                return JsonResult(new StringIdResponse { Id = itemId });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Sets default models in settings.
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> SetDefaultModels([System.Web.Http.FromBody] SetDefaultModelsRequest request)
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            // Only the body itself is required. Which default models are set, or left empty, is
            // entirely up to SetDefaultModelsAsync.
            if (request == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                await _wizardService.SetDefaultModelsAsync(request);
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Gets the current default models from settings.
        /// </summary>
        [System.Web.Http.HttpGet]
        public async Task<ActionResult> GetDefaultModels()
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            try
            {
                // Wrapped in try so a read failure returns 500 with a message instead of an
                // unhandled exception.
                var models = await _wizardService.GetDefaultModelsAsync();
                return JsonResult(models);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Completes the setup wizard.
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> CompleteSetup()
        {
            // Completion needs only administrator rights, matching ApplyBaseSettings and
            // CreateSettingsItem rather than the feature-gated actions.
            if (!EnsureAdministrator())
            {
                return new HttpStatusCodeResult(HttpStatusCode.Unauthorized, "Administrator access required");
            }

            try
            {
                // On success the body is always Success = true; the service signals failure only
                // by throwing.
                await _wizardService.CompleteSetupAsync();
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Checks if settings item exists.
        /// </summary>
        [System.Web.Http.HttpGet]
        public async Task<ActionResult> GetSettingsExists()
        {
            if (!EnsureAdministrator())
            {
                return new HttpStatusCodeResult(HttpStatusCode.Unauthorized, "Administrator access required");
            }

            // No try block. The result is a single boolean, returned on its own rather than inside
            // a response object.
            var exists = await _wizardService.GetSettingsExistsAsync();
            // The cast to object boxes the boolean before it is handed to JsonResult.
            return JsonResult((object)exists);
        }

        /// <summary>
        /// Creates a new model item from a template.
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> CreateModel([System.Web.Http.FromBody] CreateModelRequest request)
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            // TemplateType, ModelName and ProviderId are all required; any one null or empty gives
            // 400 before the service is called.
            if (request == null || string.IsNullOrEmpty(request.TemplateType) ||
                string.IsNullOrEmpty(request.ModelName) || string.IsNullOrEmpty(request.ProviderId))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                // The new model's id is returned in StringIdResponse; every exception maps to 500.
                var modelId = await _wizardService.CreateModelAsync(request);
                return JsonResult(new StringIdResponse { Id = modelId });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Gets available models from a provider API.
        /// </summary>
        public async Task<ActionResult> GetProviderModels(string providerId)
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            // providerId arrives as a plain action parameter, bound from the query or route. Empty
            // or missing gives 400.
            if (string.IsNullOrEmpty(providerId))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Provider ID is required");
            }

            try
            {
                // Fetches the provider's model catalogue through the service; a failure, such as
                // an unreachable provider API, surfaces as 500 with the exception message.
                var models = await _wizardService.GetProviderModelsAsync(providerId);
                return JsonResult(models);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Upserts provider models: create missing models or update pricing.
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> UpsertProviderModels([System.Web.Http.FromBody] UpsertProviderModelsRequest request)
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            // Checks run in order: provider id, then selection, then mode. The first failure
            // decides the 400 message.
            if (request == null || string.IsNullOrEmpty(request.ProviderId))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Provider ID is required");
            }

            // A null or empty SelectedModelIds list is rejected, so the service always receives at
            // least one id.
            if (request.SelectedModelIds == null || request.SelectedModelIds.Count == 0)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "At least one model must be selected");
            }

            // Mode must match exactly and case-sensitively. "createMissing" and "updatePricing"
            // pass; "CreateMissing" or "update" get 400.
            if (string.IsNullOrEmpty(request.Mode) ||
                (request.Mode != "createMissing" &&
                 request.Mode != "updatePricing"))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest,
                    "Mode must be 'createMissing' or 'updatePricing'");
            }

            try
            {
                // The service result, whatever it reports per model, is returned as-is.
                var result = await _wizardService.UpsertProviderModelsAsync(request);
                return JsonResult(result);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Gets list of tool functions.
        /// </summary>
        public async Task<ActionResult> GetToolFunctions()
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            try
            {
                // Lists the tool functions; their names are what GetToolConfiguration takes as
                // functionName.
                var functions = await _wizardService.GetToolFunctionsAsync();
                return JsonResult(functions);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Gets list of MCP tool functions.
        /// </summary>
        public async Task<ActionResult> GetMcpToolFunctions()
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            try
            {
                // Separate from GetToolFunctions, so MCP tool functions are listed on their own.
                var functions = await _wizardService.GetMcpToolFunctionsAsync();
                return JsonResult(functions);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Installs MCP tools.
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> InstallMcpTools()
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            try
            {
                // This action runs the service's UpdateMcpToolsAsync and returns its result
                // unchanged.
                var result = await _wizardService.UpdateMcpToolsAsync();
                return JsonResult(result);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Gets tool configuration definition and current values.
        /// </summary>
        public async Task<ActionResult> GetToolConfiguration(string functionName)
        {
            var denied = EnsureAdministratorWithAiFeature();
            if (denied != null) return denied;

            try
            {
                // functionName is not checked here and goes straight to the service. An
                // ArgumentException becomes 400 and an InvalidOperationException becomes 404, so
                // the service's exception type decides the status.
                var config = await _wizardService.GetToolConfigurationAsync(functionName);
                return JsonResult(config);
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                return ErrorResult(HttpStatusCode.NotFound, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Validates and applies tool configuration.
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> ApplyToolConfiguration(ApplyToolConfigRequest request)
        {
            // Only administrator rights are checked here, so this write does not depend on the
            // "ai" feature.
            if (!EnsureAdministrator())
            {
                return new HttpStatusCodeResult(HttpStatusCode.Unauthorized, "Administrator access required");
            }

            try
            {
                // The request is handed on whole. Validation failures reported as
                // ArgumentException give 400, InvalidOperationException gives 404, and anything
                // else gives 500, the same mapping as GetToolConfiguration.
                await _wizardService.ApplyToolConfigurationAsync(request);
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                return ErrorResult(HttpStatusCode.NotFound, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Applies default values to all tool functions that have defaults.
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> ApplyToolDefaults()
        {
            if (!EnsureAdministrator())
            {
                return new HttpStatusCodeResult(HttpStatusCode.Unauthorized, "Administrator access required");
            }

            try
            {
                // Returns the service's result for the defaults pass; any exception maps to 500.
                var result = await _wizardService.ApplyToolDefaultsAsync();
                return JsonResult(result);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Status endpoint gated only by IsAuthorized, a lower bar than the administrator checks
        /// used elsewhere. The 401 message therefore speaks of authentication rather than
        /// administrator access.
        /// </summary>
        [System.Web.Http.HttpGet]
        public async Task<ActionResult> GetStatusSummary()
        {
            if (!IsAuthorized())
            {
                return new HttpStatusCodeResult(HttpStatusCode.Unauthorized, "Authentication required");
            }

            // The four cache calls together stop the browser and any proxy from reusing an old
            // summary: no-cache, no-store, revalidation for all caches, and an Expires one minute
            // in the past, so the response is already stale on arrival. They run before the
            // service call, so both the summary and an error result carry them, but the earlier
            // 401 does not.
            Response.Cache.SetCacheability(HttpCacheability.NoCache);
            Response.Cache.SetNoStore();
            Response.Cache.SetRevalidation(HttpCacheRevalidation.AllCaches);
            Response.Cache.SetExpires(System.DateTime.UtcNow.AddMinutes(-1));

            try
            {
                // Fetched fresh on every request; with caching off, repeated polling always
                // reaches the service.
                var summary = await _wizardService.GetStatusSummaryAsync();
                return JsonResult(summary);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }
    }
}
