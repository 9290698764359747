/*
 * Serves the setup wizard's JSON endpoints for base settings, AI providers, models, agents,
 * JavaScript tools, MCP servers, AI quotas, embeddings and validation configuration, default
 * models, setup completion and a status summary. Most actions follow one path: an access check, a
 * shape check on the bound request, then a single awaited call on ISetupWizardService whose result
 * goes back through the base class's JsonResult. Exceptions are mapped to status codes per action:
 * ArgumentException to 400, UnauthorizedAccessException to 403, SetupStoreException to 503 with a
 * structured body, and anything else caught to 500 with its message. The controller keeps no
 * per-request state; its two fields are set once in the constructor and only read afterwards.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using System.Data.Common;
using Ixrovik.Models;
using Ixrovik.Ai;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Ixrovik.Setup.ModelCatalog;

namespace Ixrovik.Setup
{
    /// <summary>
    /// With session state disabled, these actions neither read nor write session data, and ASP.NET
    /// does not serialize concurrent requests from the same session against this controller.
    /// </summary>
    [SessionState(SessionStateBehavior.Disabled)]
    public class SetupController : BaseController
    {
        /// <summary>
        /// The wizard service does all persistence and provider work; the controller only checks
        /// access and input and translates outcomes into HTTP results.
        /// </summary>
        private readonly ISetupWizardService _wizardService;
        /// <summary>
        /// May be null when the controller is built with only the wizard service; it is used solely
        /// to look up the JavaScript tool agent manager.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// Returns true for this controller, opting it into whatever the base controller does when
        /// this flag is set.
        /// </summary>
        protected override bool AllowsSetupModeLicenseBypass => true;

        /// <summary>
        /// The service provider parameter defaults to null, so construction succeeds without it;
        /// the JavaScript tool assistant actions then answer 500 "not available" instead of failing
        /// here.
        /// </summary>
        public SetupController(ISetupWizardService wizardService, IServiceProvider serviceProvider = null)
        {
            _wizardService = wizardService;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Resolves the manager on each call rather than caching it. The result is null when there
        /// is no provider, when the service is not registered or is not of this type (the as-cast),
        /// or when GetService throws InvalidOperationException; callers turn null into a 500.
        /// </summary>
        private JavaScriptToolAgentManager GetJavaScriptToolAgentManager()
        {
            try
            {
                return _serviceProvider?.GetService(typeof(JavaScriptToolAgentManager)) as JavaScriptToolAgentManager;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Turns a SetupStoreException into a 503 whose JSON body carries the exception's message,
        /// diagnostic code and remediation. Only CreateSettingsItem and CompleteSetup route store
        /// faults here; other actions report them as plain 500s.
        /// </summary>
        private ActionResult SetupStoreFault(SetupStoreException ex)
        {
            // Without this, IIS may replace the body of a non-success response with its own error
            // page, and the client would lose the diagnostic JSON.
            Response.TrySkipIisCustomErrors = true;
            Response.StatusCode = 503;
            return JsonResult(new SetupStoreFaultResponse
            {
                Summary = ex.Message,
                DiagnosticCode = ex.DiagnosticCode,
                Remediation = ex.Remediation
            });
        }

        /// <summary>
        /// Response shape for store faults; the JsonProperty attributes set the camelCase names
        /// Newtonsoft.Json writes, whatever the C# property names.
        /// </summary>
        private sealed class SetupStoreFaultResponse
        {
            [JsonProperty("summary")]
            public string Summary { get; set; }

            [JsonProperty("diagnosticCode")]
            public string DiagnosticCode { get; set; }

            [JsonProperty("remediation")]
            public string Remediation { get; set; }
        }

        /// <summary>
        /// Returns null when the caller may proceed, otherwise the ready-made result to return. The
        /// administrator check runs first, so a non-administrator gets 401 whatever the state of
        /// the feature, and only an administrator can see the 403 with the feature's reason text.
        /// </summary>
        private ActionResult EnsureAdministratorWithAiFeature()
        {
            if (!EnsureAdministrator())
            {
                return new HttpStatusCodeResult(HttpStatusCode.Unauthorized, "Administrator access required");
            }

            var reason = string.Empty;
            // "ai" is the feature key checked; IsFeatureEnabled fills reason, which becomes the
            // 403 message.
            if (!IsFeatureEnabled("ai", out reason))
            {
                return ErrorResult(System.Net.HttpStatusCode.Forbidden, reason);
            }

            return null;
        }

        /// <summary>
        /// Needs administrator rights only, not the AI feature, so base settings can be applied
        /// while AI is switched off. Exceptions from EnsureSettingsAsync are not caught here.
        /// </summary>
        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> ApplyBaseSettings()
        {
            if (!EnsureAdministrator())
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.Unauthorized, "Administrator access required");
            }

            var result = await _wizardService.EnsureSettingsAsync();
            return JsonResult(result);
        }

        /// <summary>
        /// The only synchronous read; provider types come straight from the service with no try
        /// block, like the other plain list reads below.
        /// </summary>
        public ActionResult GetProviderTypes()
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            var providers = _wizardService.GetProviderTypes();
            return JsonResult(providers);
        }

        public async Task<ActionResult> GetProviders()
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            var providers = await _wizardService.GetProvidersAsync();
            return JsonResult(providers);
        }

        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> CreateProvider([System.Web.Http.FromBody] CreateProviderRequest request)
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            // Name is checked with IsNullOrEmpty, so a name of only spaces passes here, while the
            // credential fields below are checked with IsNullOrWhiteSpace.
            if (request == null || string.IsNullOrEmpty(request.Name))
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "Invalid request");
            }

            // Validate that exactly one of ApiKey or ConnectionString is provided
            bool hasApiKey = !string.IsNullOrWhiteSpace(request?.ApiKey);
            // Whitespace-only counts as absent. For example, ApiKey "  " with ConnectionString
            // "Db" gives hasApiKey false and hasConnectionString true, so the request passes as a
            // connection-string provider.
            bool hasConnectionString = !string.IsNullOrWhiteSpace(request?.ConnectionString);
            
            // Neither credential supplied gives 400; both supplied gives a separate 400 below, so
            // exactly one must be present.
            if (!hasApiKey && !hasConnectionString)
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "Invalid request");
            }

            if (hasApiKey && hasConnectionString)
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "Provide either an API key or a connection string name, not both");
            }

            try
            {
                // The new provider's id comes back as a string, wrapped in StringIdResponse.
                var providerId = await _wizardService.CreateProviderAsync(request);
                return JsonResult(new StringIdResponse { Id = providerId });
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Body shape for DeleteProvider; only the provider id is sent.
        /// </summary>
        public class DeleteProviderRequest
        {
            public string ProviderId { get; set; }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> DeleteProvider([System.Web.Http.FromBody] DeleteProviderRequest request)
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            // A missing body or an empty id gives 400 before any call to the service.
            if (request == null || string.IsNullOrEmpty(request.ProviderId))
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "Provider ID is required");
            }

            try
            {
                await _wizardService.DeleteProviderAsync(request.ProviderId);
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> TestProviderConnection([System.Web.Http.FromBody] TestProviderConnectionRequest request)
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            // At least one of ProviderId or Type must be non-blank; both may be sent, and the
            // service receives the whole request to decide which to use.
            if (request == null || (string.IsNullOrWhiteSpace(request.ProviderId) && string.IsNullOrWhiteSpace(request.Type)))
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "Provider ID or provider type is required");
            }

            try
            {
                var result = await _wizardService.TestProviderConnectionAsync(request);
                return JsonResult(result);
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.BadRequest, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> UpdateProvider([System.Web.Http.FromBody] UpdateProviderRequest request)
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            // Only Id is required here; the rest of the request goes to the service unchanged.
            if (request == null || string.IsNullOrEmpty(request.Id))
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "Provider ID is required");
            }

            try
            {
                await _wizardService.UpdateProviderAsync(request);
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> UpdateModelSettings([System.Web.Http.FromBody] UpdateModelSettingsRequest request)
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            // Same pattern as UpdateProvider: only the model Id is checked, and any service
            // failure becomes a 500 carrying the exception message.
            if (request == null || string.IsNullOrEmpty(request.Id))
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "Model ID is required");
            }

            try
            {
                await _wizardService.UpdateModelSettingsAsync(request);
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        public async Task<ActionResult> GetInstalledModels()
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            var models = await _wizardService.GetInstalledModelsAsync();
            return JsonResult(models);
        }

        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> DuplicateModel([System.Web.Http.FromBody] DuplicateModelRequest request)
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;

            // Duplication needs both the source ModelId and a Key for the copy; the id of the new
            // model is returned.
            if (request == null || string.IsNullOrWhiteSpace(request.ModelId) || string.IsNullOrWhiteSpace(request.Key))
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "Model ID and key are required");
            }

            try
            {
                var modelId = await _wizardService.DuplicateModelAsync(request);
                return JsonResult(new StringIdResponse { Id = modelId });
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> DeleteModel([System.Web.Http.FromBody] DeleteModelRequest request)
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;

            // A missing body or a blank model id gives 400 before any call to the service.
            if (request == null || string.IsNullOrWhiteSpace(request.ModelId))
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "Model ID is required");
            }

            try
            {
                await _wizardService.DeleteModelAsync(request.ModelId);
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> UpdateModel([System.Web.Http.FromBody] UpdateModelRequest request)
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            // Both ModelId and SourceModelKey must be non-empty. This action has no try block, so
            // an exception from UpdateModelAsync leaves the action and goes to MVC's error
            // handling rather than becoming a JSON 500.
            if (request == null || string.IsNullOrEmpty(request.ModelId) || string.IsNullOrEmpty(request.SourceModelKey))
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "Invalid request");
            }
            await _wizardService.UpdateModelAsync(request);
            return JsonResult(new SuccessResponse { Success = true });
        }

        public async Task<ActionResult> GetInstalledAgents()
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            var agents = await _wizardService.GetInstalledAgentsAsync();
            return JsonResult(agents);
        }

        /// <summary>
        /// Lists the tools stored through the wizard service; the per-tool assistant endpoints
        /// further down use the separate agent manager.
        /// </summary>
        public async Task<ActionResult> GetJavaScriptTools()
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            var tools = await _wizardService.GetJavaScriptToolsAsync();
            return JsonResult(tools);
        }

        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> CreateAgent([System.Web.Http.FromBody] CreateAgentRequest request)
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            // Only the agent name is checked here; the rest of the request goes to the service as
            // sent.
            if (request == null || string.IsNullOrWhiteSpace(request.Name))
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "Agent name is required");
            }

            try 
            {
                var agentId = await _wizardService.CreateAgentAsync(request);
                return JsonResult(new StringIdResponse { Id = agentId });
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> CreateJavaScriptTool([System.Web.Http.FromBody] CreateJavaScriptToolRequest request)
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            // Only the tool name is checked; the new tool's id is returned as a string.
            if (request == null || string.IsNullOrWhiteSpace(request.Name))
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "JavaScript tool name is required");
            }

            try
            {
                var javaScriptToolId = await _wizardService.CreateJavaScriptToolAsync(request);
                return JsonResult(new StringIdResponse { Id = javaScriptToolId });
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> CreateMcpServer([System.Web.Http.FromBody] CreateMcpServerRequest request)
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            // The checks run in order, name, type, URL, and the first blank field decides the 400
            // message; later fields are not reported.
            if (request == null || string.IsNullOrWhiteSpace(request.Name))
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "MCP server name is required");
            }

            if (string.IsNullOrWhiteSpace(request.Type))
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "MCP server type is required");
            }

            if (string.IsNullOrWhiteSpace(request.Url))
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "MCP server URL is required");
            }

            try
            {
                var mcpServerId = await _wizardService.CreateMcpServerAsync(request);
                return JsonResult(new StringIdResponse { Id = mcpServerId });
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Quotas share the AI gate with the rest of the wizard; a read failure becomes a 500 with
        /// the message.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> GetAiQuotas()
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;

            try
            {
                var quotas = await _wizardService.GetAiQuotasAsync();
                return JsonResult(quotas);
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [HttpPost]
        public async Task<ActionResult> CreateAiQuota([System.Web.Http.FromBody] SaveAiQuotaRequest request)
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            // Creating a quota needs only Key; the same SaveAiQuotaRequest type is used for
            // updates, where Id is also required.
            if (request == null || string.IsNullOrWhiteSpace(request.Key))
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "AI quota key is required");
            }

            try
            {
                var id = await _wizardService.CreateAiQuotaAsync(request);
                return JsonResult(new StringIdResponse { Id = id });
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [HttpPost]
        public async Task<ActionResult> UpdateAiQuota([System.Web.Http.FromBody] SaveAiQuotaRequest request)
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            // Id is checked before Key, so a request missing both reports the missing id.
            if (request == null || string.IsNullOrWhiteSpace(request.Id))
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "AI quota ID is required");
            }

            if (string.IsNullOrWhiteSpace(request.Key))
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "AI quota key is required");
            }

            try
            {
                await _wizardService.UpdateAiQuotaAsync(request);
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [HttpPost]
        public async Task<ActionResult> DeleteAiQuota([System.Web.Http.FromBody] DeleteAiQuotaRequest request)
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            // Deletion needs only the quota id.
            if (request == null || string.IsNullOrWhiteSpace(request.Id))
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "AI quota ID is required");
            }

            try
            {
                await _wizardService.DeleteAiQuotaAsync(request.Id);
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> DeleteJavaScriptTool([System.Web.Http.FromBody] DeleteJavaScriptToolRequest request)
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            // The tool id is bound as a Guid, so a missing value leaves it at Guid.Empty, which is
            // rejected here as 400.
            if (request == null || request.JavaScriptToolId == Guid.Empty)
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                await _wizardService.DeleteJavaScriptToolAsync(request.JavaScriptToolId);
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [System.Web.Mvc.HttpGet]
        public async Task<ActionResult> JavaScriptToolAgent([System.Web.Http.FromUri] string javaScriptToolId)
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;

            // The id arrives as a query string value; for example "abc" fails Guid.TryParse and
            // gives 400 before the manager is looked up.
            if (string.IsNullOrWhiteSpace(javaScriptToolId) || !Guid.TryParse(javaScriptToolId, out var parsedJavaScriptToolId))
            {
                return ErrorResult(System.Net.HttpStatusCode.BadRequest, "Invalid javaScriptToolId");
            }

            // A null manager means no service provider or no registered manager; this is reported
            // as 500, not 400, since the request itself was valid.
            var manager = GetJavaScriptToolAgentManager();
            if (manager == null)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, "JavaScript tool assistants are not available");
            }

            try
            {
                // The ambient subject may be null; the null-conditional accesses then pass null
                // user and display names to the manager.
                var ambient = Ixrovik.Security.ContentSubjects.DescribeAmbient();
                // Returns the tool's existing assistant or creates one, attributed to the ambient
                // user.
                var result = await manager.GetOrCreateJavaScriptToolAgentAsync(parsedJavaScriptToolId, ambient?.UserName, ambient?.DisplayName);
                return JsonResult(result);
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.BadRequest, ex.Message);
            }
            catch (System.UnauthorizedAccessException ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                // Unexpected errors are prefixed so the client can tell an assistant lookup
                // failure from other 500s.
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, "Error resolving JavaScript tool assistant: " + ex.Message);
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> ResetJavaScriptToolAgent([System.Web.Http.FromBody] ResetJavaScriptToolAgentRequest request)
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;

            // Same Guid.Empty rule as DeleteJavaScriptTool; the order afterwards matches
            // JavaScriptToolAgent: manager lookup, ambient user, then the reset call.
            if (request == null || request.JavaScriptToolId == Guid.Empty)
            {
                return ErrorResult(System.Net.HttpStatusCode.BadRequest, "Invalid request");
            }

            var manager = GetJavaScriptToolAgentManager();
            if (manager == null)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, "JavaScript tool assistants are not available");
            }

            try
            {
                var ambient = Ixrovik.Security.ContentSubjects.DescribeAmbient();
                // Hands the tool id and ambient user to the manager's reset call; its result is
                // returned as JSON.
                var result = await manager.ResetJavaScriptToolAgentAsync(request.JavaScriptToolId, ambient?.UserName, ambient?.DisplayName);
                return JsonResult(result);
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.BadRequest, ex.Message);
            }
            catch (System.UnauthorizedAccessException ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, "Error resetting JavaScript tool assistant: " + ex.Message);
            }
        }

        /// <summary>
        /// The three model list reads below differ only in which service method they call; none has
        /// a try block.
        /// </summary>
        public async Task<ActionResult> GetEmbeddingsModels()
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            var models = await _wizardService.GetEmbeddingsModelsAsync();
            return JsonResult(models);
        }

        public async Task<ActionResult> GetChatModels()
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            var models = await _wizardService.GetChatModelsAsync();
            return JsonResult(models);
        }

        public async Task<ActionResult> GetSearchValidationModels()
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            var models = await _wizardService.GetSearchValidationModelsAsync();
            return JsonResult(models);
        }

        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> SetEmbeddingsConfig([System.Web.Http.FromBody] SetEmbeddingsConfigRequest request)
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            // A missing body or an empty ModelId gives 400.
            if (request == null || string.IsNullOrEmpty(request.ModelId))
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "Invalid request");
            }
            // Only InvalidOperationException is caught and reported as 400; any other exception
            // leaves the action uncaught.
            try
            {
                await _wizardService.SetEmbeddingsConfigAsync(request);
            }
            catch (InvalidOperationException ex)
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, ex.Message);
            }
            return JsonResult(new SuccessResponse { Success = true });
        }

        [HttpGet]
        public async Task<ActionResult> GetEmbeddingsConfig()
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            var result = await _wizardService.GetEmbeddingsConfigAsync();
            return JsonResult(result);
        }

        [HttpPost]
        public async Task<ActionResult> SetValidationConfig([System.Web.Http.FromBody] SetValidationConfigRequest request)
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            // There is no null check on request here; the bound value, null included, is passed
            // straight to the service.
            await _wizardService.SetValidationConfigAsync(request);
            return JsonResult(new SuccessResponse { Success = true });
        }

        [HttpGet]
        public async Task<ActionResult> GetValidationConfig()
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            var result = await _wizardService.GetValidationConfigAsync();
            return JsonResult(result);
        }

        [HttpGet]
        public async Task<ActionResult> GetSearchSettingsInfo()
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            var result = await _wizardService.GetSearchSettingsInfoAsync();
            return JsonResult(result);
        }

        /// <summary>
        /// A SetupStoreException here is not given the 503 treatment; the general catch reports it
        /// as 500.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> CreateSearchSettingsItem()
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            try
            {
                var id = await _wizardService.CreateSearchSettingsItemAsync();
                return JsonResult(new StringIdResponse { Id = id });
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Needs administrator rights only, not the AI feature. SetupStoreException is caught first
        /// so store faults get the 503 diagnostic body; anything else is 500.
        /// </summary>
        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> CreateSettingsItem()
        {
            if (!EnsureAdministrator())
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.Unauthorized, "Administrator access required");
            }

            try
            {
                var id = await _wizardService.CreateSettingsItemAsync();
                return JsonResult(new StringIdResponse { Id = id });
            }
            catch (SetupStoreException ex)
            {
                return SetupStoreFault(ex);
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// The request is bound by the project's JsonModelBinder attribute rather than FromBody;
        /// only a null result is rejected, and field rules are left to the service.
        /// </summary>
        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> SetDefaultModels([Ixrovik.JsonModelBinder] SetDefaultModelsRequest request)
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            if (request == null)
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "Invalid request");
            }
            try
            {
                await _wizardService.SetDefaultModelsAsync(request);
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [HttpGet]
        public async Task<ActionResult> GetDefaultModels()
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            try
            {
                // The variable holds the service's current default models despite its name; it is
                // serialized as is.
                var request = await _wizardService.GetDefaultModelsAsync();
                return JsonResult(request);
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Like ApplyBaseSettings and CreateSettingsItem, completion needs administrator rights but
        /// not the AI feature, so setup can be finished with AI turned off.
        /// </summary>
        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> CompleteSetup()
        {
            if (!EnsureAdministrator())
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.Unauthorized, "Administrator access required");
            }
            try
            {
                await _wizardService.CompleteSetupAsync();
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (SetupStoreException ex)
            {
                return SetupStoreFault(ex);
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [HttpGet]
        public async Task<ActionResult> GetSettingsExists()
        {
            if (!EnsureAdministrator())
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.Unauthorized, "Administrator access required");
            }
            var exists = await _wizardService.GetSettingsExistsAsync();
            // The existence flag is cast to object before being passed to JsonResult and
            // serialized.
            return JsonResult((object)exists);
        }

        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> CreateModel([System.Web.Http.FromBody] CreateModelRequest request)
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            // TemplateType, ModelName and ProviderId are all required; any one null or empty gives
            // 400.
            if (request == null || string.IsNullOrEmpty(request.TemplateType) ||
                string.IsNullOrEmpty(request.ModelName) || string.IsNullOrEmpty(request.ProviderId))
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                var id = await _wizardService.CreateModelAsync(request);
                return JsonResult(new StringIdResponse { Id = id });
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// providerId is bound from the request's query or route values rather than a body.
        /// </summary>
        public async Task<ActionResult> GetProviderModels(string providerId)
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            if (string.IsNullOrEmpty(providerId))
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "Provider ID is required");
            }

            try
            {
                var models = await _wizardService.GetProviderModelsAsync(providerId);
                return JsonResult(models);
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> UpsertProviderModels([System.Web.Http.FromBody] UpsertProviderModelsRequest request)
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;
            if (request == null || string.IsNullOrEmpty(request.ProviderId))
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "Provider ID is required");
            }
            // A null or empty selection gives 400, so the service never receives an empty list.
            if (request.SelectedModelIds == null || request.SelectedModelIds.Count == 0)
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "At least one model must be selected");
            }
            // Mode must match exactly and is compared case-sensitively; for example
            // "CreateMissing" is rejected with 400.
            if (string.IsNullOrEmpty(request.Mode) ||
                (request.Mode != "createMissing" && request.Mode != "updatePricing"))
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "Mode must be 'createMissing' or 'updatePricing'");
            }

            try
            {
                var result = await _wizardService.UpsertProviderModelsAsync(request);
                return JsonResult(result);
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        public async Task<ActionResult> GetMcpToolFunctions()
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;

            try
            {
                var catalog = await _wizardService.GetMcpToolFunctionsAsync();
                return JsonResult(catalog);
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Gated and mapped the same way as the other AI actions; it calls UpdateMcpToolsAsync and
        /// returns that call's result as JSON.
        /// </summary>
        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> InstallMcpTools()
        {
            var access = EnsureAdministratorWithAiFeature();
            if (access != null) return access;

            try
            {
                var result = await _wizardService.UpdateMcpToolsAsync();
                return JsonResult(result);
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [HttpGet]
        public async Task<ActionResult> GetStatusSummary()
        {
            // Needs only an authorized caller, not an administrator or the AI feature, so this is
            // the widest-access action in the controller.
            if (!IsAuthorized())
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.Unauthorized, "Authentication required");
            }

            // These four headers tell browsers and proxies not to store or reuse the response:
            // no-cache, no-store, revalidation by every cache, and an expiry one minute in the
            // past, so each poll reaches the server and sees the current status.
            Response.Cache.SetCacheability(HttpCacheability.NoCache);
            Response.Cache.SetNoStore();
            Response.Cache.SetRevalidation(HttpCacheRevalidation.AllCaches);
            Response.Cache.SetExpires(DateTime.UtcNow.AddMinutes(-1));

            try
            {
                var status = await _wizardService.GetStatusSummaryAsync();
                return JsonResult(status);
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, ex.Message);
            }
        }

    }
}
