/*
 * Exposes typed read and write endpoints for agent profiles, tools, skills and folders, handing
 * each operation to the document service together with the live request's authorization context.
 * Every route goes through Execute, which first applies a backend gate and then serializes the
 * result with one fixed camel-case contract. The gate sets a backend header and refuses requests
 * while the backend is ambiguous, while mutations are fenced, or while settings stay item-backed
 * outside the SQL-active and rolled-back phases. Service exceptions become HTTP status codes plus
 * a JSON error body, which can carry the current server copy re-read through the service. Catalog
 * routes add an authorization check ahead of the gate, and several profile and skill writes check
 * the raw JSON body against a write contract.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Ixrovik.Settings;
using Ixrovik.Settings.Cutover;

namespace Ixrovik
{
    /// <summary>
    /// Typed agent-settings API with exact server-side contracts. The routes are unavailable
    /// while classic settings remain item-backed.
    /// </summary>
    public sealed class AgentSettingsController : BaseController
    {
        private readonly IAgentSettingsDocumentService _service;
        private readonly IAiModelStore _models;
        private readonly SettingsDefaultsProvider _defaults;
        private readonly IMcpServerStore _mcpServers;
        /// <summary>
        /// Consulted by BackendGate on every request, reads included, so its Kind, Phase, Ambiguous
        /// and Fenced values decide whether any route reaches the service.
        /// </summary>
        private readonly ISettingsBackendState _backendState;
        /// <summary>
        /// May be null; only RequireCurrentClient reads it, and those routes then fail.
        /// </summary>
        private readonly IRawJsonBody _rawBody;

        /// <summary>
        /// Without a backend state the controller uses Kind Items with phase ItemBacked, which
        /// BackendGate's last check answers with not-found unless its ambiguity or fence checks
        /// answer first. A missing raw body source is accepted here and only fails when
        /// RequireCurrentClient runs, where Execute turns the InvalidOperationException into a 500
        /// internal error.
        /// </summary>
        public AgentSettingsController(IAgentSettingsDocumentService service, IAiModelStore models, SettingsDefaultsProvider defaults, IMcpServerStore mcpServers, ISettingsBackendState backendState = null, IRawJsonBody rawBody = null)
        { _service = service ?? throw new ArgumentNullException(nameof(service)); _models = models ?? throw new ArgumentNullException(nameof(models)); _defaults = defaults ?? throw new ArgumentNullException(nameof(defaults)); _mcpServers = mcpServers ?? throw new ArgumentNullException(nameof(mcpServers)); _rawBody = rawBody; _backendState = backendState ?? new SettingsBackendState { Kind = SettingsBackendKind.Items, Phase = SettingsBackendCutoverPhase.ItemBacked }; }

        /// <summary>
        /// Readers pass Live() so the service judges access against the current request, and
        /// whatever the service returns is serialized unchanged.
        /// </summary>
        [System.Web.Mvc.HttpGet] public ActionResult Profiles() => Execute(() => _service.GetProfiles(Live()));
        [System.Web.Mvc.HttpGet] public ActionResult Tools() => Execute(() => _service.GetTools(Live()));
        [System.Web.Mvc.HttpGet] public ActionResult Skills() => Execute(() => _service.GetSkills(Live()));
        [System.Web.Mvc.HttpGet] public ActionResult Profile(Guid id) => Execute(() => _service.GetProfile(id, Live()));
        [System.Web.Mvc.HttpGet] public ActionResult Tool(Guid id) => Execute(() => _service.GetTool(id, Live()));
        [System.Web.Mvc.HttpGet] public ActionResult Skill(Guid id) => Execute(() => _service.GetSkill(id, Live()));
        /// <summary>
        /// The profile listing is discarded. Any AgentSettingsOperationException it raises becomes
        /// the error response in Execute, so the schema is returned only after that call succeeds.
        /// </summary>
        [System.Web.Mvc.HttpGet] public ActionResult ProfileSchema() => Execute(() => { _service.GetProfiles(Live()); return _defaults.GetAgentProfileSchema(); });
        [System.Web.Mvc.HttpGet] public ActionResult SkillSchema() => Execute(() => { _service.GetSkills(Live()); return _defaults.GetAgentSkillSchema(); });
        [System.Web.Mvc.HttpGet] public ActionResult ToolSchema(Guid templateId) => Execute(() =>
        {
            // Called for the same reason as in ProfileSchema: the schema is served only when the
            // tool listing succeeds for this request.
            _service.GetTools(Live());
            var schema = _defaults.GetAgentToolSchema();
            var variant = schema.Variants.FirstOrDefault(candidate => candidate.TemplateId == templateId);
            if (variant == null) throw new AgentSettingsOperationException("not-found", $"Tool template '{templateId:D}' has no editable schema.");
            // Narrows the response to the one matching variant. With variants for templates A and
            // B and templateId B, the client receives only B, while an unknown id throws
            // not-found, which StatusFor maps to 404.
            schema.Variants = new List<SettingsVariantSchema> { variant };
            return schema;
        });
        /// <summary>
        /// Catalog routes pass no Live() context. Access here rests on the IsAuthorized check in
        /// ExecuteCatalog.
        /// </summary>
        [System.Web.Mvc.HttpGet] public ActionResult ProfileCatalog() => ExecuteCatalog(() => _service.GetProfileCatalog());
        [System.Web.Mvc.HttpGet] public ActionResult ToolCatalog() => ExecuteCatalog(() => _service.GetToolCatalog());
        [System.Web.Mvc.HttpGet] public ActionResult SkillCatalog() => ExecuteCatalog(() => _service.GetSkillCatalog());
        /// <summary>
        /// The display name falls back to the key only when DisplayName is null, and the model kind
        /// is sent as its enum name text.
        /// </summary>
        [System.Web.Mvc.HttpGet] public ActionResult ModelCatalog() => ExecuteCatalog(() => _models.GetAll().Select(model => new { id = model.Id.Value, key = model.Key, displayName = model.DisplayName ?? model.Key, kind = model.Kind.ToString() }).ToList());
        /// <summary>
        /// Unlike the model catalog, a name that is empty or whitespace also falls back to the key.
        /// </summary>
        [System.Web.Mvc.HttpGet] public ActionResult McpServerCatalog() => ExecuteCatalog(() => _mcpServers.GetAll().Select(server => new { id = server.Id.Value, key = server.Key, displayName = string.IsNullOrWhiteSpace(server.Name) ? server.Key : server.Name }).ToList());
        [System.Web.Mvc.HttpGet] public ActionResult Folders(string area) => ExecuteCatalog(() => _service.GetFolders(area));

        /// <summary>
        /// The raw body is checked against the profile write contract before the null check. Null
        /// collections are replaced with empty ones, and the Fields fallback compares keys
        /// case-insensitively.
        /// </summary>
        [System.Web.Mvc.HttpPost] public ActionResult CreateProfile([FromBody] AgentProfileCreateRequest request) => ExecuteMutation(() =>
        { RequireCurrentClient("agent-profiles", typeof(AgentProfileCreateRequest)); request = RequireRequest(request); return _service.CreateProfile(new AgentProfileConfig { Id = new SettingsId(request.Id), Key = request.Key, FolderId = Id(request.FolderId), Fields = request.Fields ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), Prompts = request.Prompts ?? new List<AgentPromptConfig>(), PreconfiguredTodos = request.PreconfiguredTodos ?? new List<AgentProfileTodoConfig>() }, request.ExpectedAbsent, request.MutationId, Live()); });
        [System.Web.Mvc.HttpPost] public ActionResult UpdateProfile([FromBody] AgentProfilePatchRequest request) => ExecuteMutation(() =>
        { RequireCurrentClient("agent-profiles", typeof(AgentProfilePatchRequest)); return _service.PatchProfile(RequireRequest(request), Live()); });
        /// <summary>
        /// NewTool fills defaults for omitted fields, and ExpectedAbsent and MutationId travel
        /// separately to the service.
        /// </summary>
        [System.Web.Mvc.HttpPost] public ActionResult CreateTool([FromBody] AgentToolCreateRequest request) => ExecuteMutation(() =>
        { request = RequireRequest(request); return _service.CreateTool(NewTool(request), request.ExpectedAbsent, request.MutationId, Live()); });
        [System.Web.Mvc.HttpPost] public ActionResult UpdateTool([FromBody] AgentToolPatchRequest request) => ExecuteMutation(() => _service.PatchTool(RequireRequest(request), Live()));
        [System.Web.Mvc.HttpPost] public ActionResult CreateSkill([FromBody] AgentSkillCreateRequest request) => ExecuteMutation(() =>
        { RequireCurrentClient("agent-skills", typeof(AgentSkillCreateRequest)); request = RequireRequest(request); return _service.CreateSkill(NewSkill(request), request.ExpectedAbsent, request.MutationId, Live()); });
        [System.Web.Mvc.HttpPost] public ActionResult UpdateSkill([FromBody] AgentSkillPatchRequest request) => ExecuteMutation(() =>
        { RequireCurrentClient("agent-skills", typeof(AgentSkillPatchRequest)); return _service.PatchSkill(RequireRequest(request), Live()); });

        /// <summary>
        /// Deletes answer only with the echoed mutation id, because ExecuteExpected discards what
        /// the service does and builds its own result.
        /// </summary>
        [System.Web.Mvc.HttpPost] public ActionResult DeleteProfile([FromBody] AgentSettingsExpectedRevisionRequest request) => ExecuteExpected(request, value => _service.DeleteProfile(value.Id, value.ExpectedRevision, value.MutationId, Live()));
        [System.Web.Mvc.HttpPost] public ActionResult DeleteTool([FromBody] AgentSettingsExpectedRevisionRequest request) => ExecuteExpected(request, value => _service.DeleteTool(value.Id, value.ExpectedRevision, value.MutationId, Live()));
        [System.Web.Mvc.HttpPost] public ActionResult DeleteSkill([FromBody] AgentSettingsExpectedRevisionRequest request) => ExecuteExpected(request, value => _service.DeleteSkill(value.Id, value.ExpectedRevision, value.MutationId, Live()));
        /// <summary>
        /// Resets return the service's result directly, unlike deletes.
        /// </summary>
        [System.Web.Mvc.HttpPost] public ActionResult ResetProfile([FromBody] AgentSettingsExpectedRevisionRequest request) => ExecuteMutation(() => { var value = RequireRequest(request); return _service.ResetProfile(value.Id, value.ExpectedRevision, value.MutationId, Live()); });
        [System.Web.Mvc.HttpPost] public ActionResult ResetTool([FromBody] AgentSettingsExpectedRevisionRequest request) => ExecuteMutation(() => { var value = RequireRequest(request); return _service.ResetTool(value.Id, value.ExpectedRevision, value.MutationId, Live()); });
        [System.Web.Mvc.HttpPost] public ActionResult ResetSkill([FromBody] AgentSettingsExpectedRevisionRequest request) => ExecuteMutation(() => { var value = RequireRequest(request); return _service.ResetSkill(value.Id, value.ExpectedRevision, value.MutationId, Live()); });

        /// <summary>
        /// A missing ParentId stays null through Id(), so the folder is created without a parent
        /// id.
        /// </summary>
        [System.Web.Mvc.HttpPost] public ActionResult CreateFolder([FromBody] AgentSettingsFolderCreateRequest request) => ExecuteMutation(() =>
        { request = RequireRequest(request); return _service.CreateFolder(new SettingsFolderConfig { Id = new SettingsId(request.Id), OwnerArea = request.OwnerArea, ParentId = Id(request.ParentId), Name = request.Name, SortOrder = request.SortOrder }, request.ExpectedAbsent, request.MutationId, Live()); });
        [System.Web.Mvc.HttpPost] public ActionResult UpdateFolder([FromBody] AgentSettingsFolderPatchRequest request) => ExecuteMutation(() => _service.PatchFolder(RequireRequest(request), Live()));
        [System.Web.Mvc.HttpPost] public ActionResult DeleteFolder([FromBody] AgentSettingsExpectedRevisionRequest request) => ExecuteExpected(request, value => _service.DeleteFolder(value.Id, value.ExpectedRevision, value.MutationId, Live()));
        [System.Web.Mvc.HttpPost] public ActionResult ResetFolder([FromBody] AgentSettingsExpectedRevisionRequest request) => ExecuteMutation(() => { var value = RequireRequest(request); return _service.ResetFolder(value.Id, value.ExpectedRevision, value.MutationId, Live()); });

        /// <summary>
        /// Authorization runs before Execute, so a 403 here is sent without the backend gate
        /// running and without the backend header.
        /// </summary>
        private ActionResult ExecuteCatalog(Func<object> operation)
        {
            if (!IsAuthorized()) return ContractError(HttpStatusCode.Forbidden, "forbidden", "Authentication is required.");
            return Execute(operation);
        }

        /// <summary>
        /// Runs a void service call as a mutation and gives the client a body holding just
        /// mutationId, letting it match the response to its request.
        /// </summary>
        private ActionResult ExecuteExpected(AgentSettingsExpectedRevisionRequest request, Action<AgentSettingsExpectedRevisionRequest> operation) => ExecuteMutation(() =>
        { var value = RequireRequest(request); operation(value); return new { mutationId = value.MutationId }; });


        /// <summary>
        /// Checks the body text actually sent against the write contract for the area and request
        /// type. Whatever Validate throws goes through Execute's catch blocks.
        /// </summary>
        private void RequireCurrentClient(string area, Type contract)
        {
            if (_rawBody == null) throw new InvalidOperationException("No raw JSON body source (IRawJsonBody) is registered on this host.");
            SettingsWriteContract.Validate(_rawBody.Read(), area, contract);
        }

        /// <summary>
        /// A body that failed to bind or was empty arrives as null and becomes a validation error,
        /// which is a 400.
        /// </summary>
        private static T RequireRequest<T>(T request) where T : class => request ?? throw new AgentSettingsOperationException("validation", "A JSON request body is required.");

        private ActionResult ExecuteMutation(Func<object> operation) => Execute(operation, true);
        /// <summary>
        /// Reads and writes share this path; the mutation flag only decides whether BackendGate
        /// applies the cutover fence.
        /// </summary>
        private ActionResult Execute(Func<object> operation, bool mutation = false)
        {
            // The gate runs before the operation, so a rejected request never reaches the service
            // or the raw body check.
            var backendGate = BackendGate(mutation);
            if (backendGate != null) return backendGate;
            // Catch order: operation exceptions keep their code and go through StatusFor, an
            // unavailable store gives 503, and anything else is logged and hidden behind a generic
            // 500. ThreadAbortException is left to propagate.
            try { return JsonResult(operation()); }
            catch (AgentSettingsOperationException ex) { return ContractError(StatusFor(ex.Code), ex.Code, ex.Message, ex.Detail, ex.FieldErrors, ex.CurrentRevision, ex.Current); }
            catch (SettingsStoreUnavailableException ex) { return ContractError(HttpStatusCode.ServiceUnavailable, "store-unavailable", ex.Message); }
            catch (Exception ex) when (!(ex is System.Threading.ThreadAbortException)) { TraceLogResolver.Resolve().Error<AgentSettingsController>("Agent-settings request failed.", ex); return ContractError(HttpStatusCode.InternalServerError, "internal", "The agent-settings request failed unexpectedly."); }
        }

        private ActionResult BackendGate(bool mutation)
        {
            // The backend header is written before any check, so rejected responses from the gate
            // carry it too.
            var headers = ControllerContext?.HttpContext?.Response;
            if (headers != null)
                headers.Headers["X-Ixrovik-Settings-Backend"] = _backendState.Kind == SettingsBackendKind.Sql ? "sql" : "item";
            // Ambiguity blocks reads and writes alike, and the state's own reason is used when one
            // is given.
            if (_backendState.Ambiguous) return ContractError(HttpStatusCode.ServiceUnavailable, "settings-backend-ambiguous", _backendState.Reason ?? "The settings backend cannot be selected safely.");
            // The fence applies only to mutations, so reads keep working during a fenced phase.
            if (mutation && _backendState.Fenced) return ContractError(HttpStatusCode.ServiceUnavailable, "settings-cutover-in-progress", $"Settings mutations are fenced during {_backendState.Phase}.");
            // Kind Items passes only in phases SqlActive or RolledBack; for example Items with
            // ItemBacked yields 404. Kind Sql passes this check in any phase.
            if (_backendState.Kind == SettingsBackendKind.Items && _backendState.Phase != SettingsBackendCutoverPhase.SqlActive && _backendState.Phase != SettingsBackendCutoverPhase.RolledBack) return ContractError(HttpStatusCode.NotFound, "settings-backend-item", "Typed agent-settings routes are unavailable while classic settings remain item-backed.");
            return null;
        }

        /// <summary>
        /// Serializing by hand with ContractSerializerSettings makes success and error bodies
        /// follow the same naming and enum rules.
        /// </summary>
        private ContentResult JsonResult(object data) => Content(JsonConvert.SerializeObject(data, ContractSerializerSettings), "application/json");

        static AgentSettingsController()
        {
            // Built once per process and shared by every request, since the settings are never
            // changed after creation.
            ContractSerializerSettings = CreateContractSerializerSettings();
        }

        private static readonly JsonSerializerSettings ContractSerializerSettings;

        /// <summary>
        /// Public so the same contract can be reproduced elsewhere. Property names, including
        /// explicitly specified ones, become camel case, so FolderId is written as folderId, but
        /// dictionary keys are left as they are. Null properties are dropped, dates are treated as
        /// UTC, and enums are written as camel-case strings while integer values stay accepted when
        /// reading.
        /// </summary>
        public static JsonSerializerSettings CreateContractSerializerSettings()
        {
            return new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy(processDictionaryKeys: false, overrideSpecifiedNames: true) },
                Converters = { new StringEnumConverter(new CamelCaseNamingStrategy(), allowIntegerValues: true), new StringDictionaryContractConverter() }
            };
        }

        /// <summary>
        /// Writes string dictionaries as flat JSON objects with their keys verbatim. It only
        /// writes, since CanRead is false.
        /// </summary>
        private sealed class StringDictionaryContractConverter : JsonConverter
        {
            public override bool CanRead
            {
                get { return false; }
            }

            public override bool CanConvert(Type objectType)
            {
                // Matches any type that implements the interface, for example Dictionary<string,
                // string>.
                return typeof(System.Collections.Generic.IDictionary<string, string>).IsAssignableFrom(objectType);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteStartObject();
                // A value that does not implement the interface is written as an empty object.
                var dictionary = value as System.Collections.Generic.IDictionary<string, string>;
                if (dictionary != null)
                {
                    foreach (var entry in dictionary)
                    {
                        writer.WritePropertyName(entry.Key);
                        // Each value goes through the serializer, so a null string is written as
                        // JSON null rather than dropped by NullValueHandling.
                        serializer.Serialize(writer, entry.Value);
                    }
                }
                writer.WriteEndObject();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // Not reached through the serializer because CanRead is false.
                throw new NotSupportedException();
            }
        }
        /// <summary>
        /// Every error response goes through here with the same body shape, and the status is set
        /// on the live response when one exists.
        /// </summary>
        private ActionResult ContractError(HttpStatusCode status, string code, string message, object detail = null, IReadOnlyList<AgentSettingsFieldErrorDto> fieldErrors = null, string currentRevision = null, object current = null)
        {
            var headers = ControllerContext?.HttpContext?.Response;
            // TrySkipIisCustomErrors keeps IIS from replacing the JSON error body with its own
            // error page.
            if (headers != null) { headers.TrySkipIisCustomErrors = true; headers.StatusCode = (int)status; }
            return JsonResult(new AgentSettingsErrorDto { Error = code, Message = message, Detail = detail, FieldErrors = fieldErrors?.ToList(), CurrentRevision = currentRevision, Current = ToContractCurrent(current) });
        }
        /// <summary>
        /// Turns a raw repository state from an exception into the same public shape the read
        /// routes return, by re-reading it through the service.
        /// </summary>
        private object ToContractCurrent(object current)
        {
            try
            {
                switch (current)
                {
                    case AgentSettingsRepositoryState<AgentProfileConfig> profile: return _service.GetProfile(profile.Id, Live());
                    case AgentSettingsRepositoryState<AgentToolConfig> tool: return _service.GetTool(tool.Id, Live());
                    case AgentSettingsRepositoryState<AgentSkillConfig> skill: return _service.GetSkill(skill.Id, Live());
                    // Folders have no single-item reader, so the folder is looked up in its owner
                    // area's list by id, giving null if absent.
                    case AgentSettingsRepositoryState<SettingsFolderConfig> folder: return _service.GetFolders(folder.Effective.OwnerArea).FirstOrDefault(candidate => candidate.Id == folder.Id);
                }
            }
            catch (AgentSettingsOperationException) { }
            // A null or unrecognised current value, or one whose re-read failed, yields null, so
            // the property is left out of the error body.
            return null;
        }
        /// <summary>
        /// For example, "validation" and "client-outdated" give 400 and "not-found" gives 404. Any
        /// code not listed, such as a revision mismatch code, falls through to 409 Conflict.
        /// </summary>
        private static HttpStatusCode StatusFor(string code) => code == "validation" || code == "client-outdated" ? HttpStatusCode.BadRequest : code == "not-found" ? HttpStatusCode.NotFound : code == "forbidden" ? HttpStatusCode.Forbidden : code == "store-unavailable" ? HttpStatusCode.ServiceUnavailable : HttpStatusCode.Conflict;
        private static AgentSettingsAuthorizationContext Live() => AgentSettingsAuthorizationContext.LiveRequest();
        /// <summary>
        /// Keeps an absent id as null instead of turning it into an empty-guid id.
        /// </summary>
        private static SettingsId? Id(Guid? value) => value.HasValue ? new SettingsId(value.Value) : (SettingsId?)null;
        /// <summary>
        /// Omitted text keys become an empty string and an omitted template becomes Guid.Empty.
        /// Omitted flags become false and omitted lists and extra fields become empty, while the
        /// remaining fields pass through as sent, nulls included.
        /// </summary>
        private static AgentToolConfig NewTool(AgentToolMutationRequest request) => new AgentToolConfig
        {
            Id = new SettingsId(request.Id), Key = request.Key ?? string.Empty, TemplateId = request.TemplateId ?? Guid.Empty, FolderId = Id(request.FolderId), FunctionName = request.FunctionName, Label = request.Label, Description = request.Description,
            HiddenFromMcp = request.HiddenFromMcp ?? false, Script = request.Script, SchemaJson = request.SchemaJson, ApprovalScript = request.ApprovalScript,
            AllowedAgentProfileIds = request.AllowedAgentProfileIds ?? new List<Guid>(), AutoApproveSpawn = request.AutoApproveSpawn ?? false, ModelId = request.ModelId,
            LinkedServerId = request.LinkedServerId, McpSchemaJson = request.McpSchemaJson, AvailableSizes = request.AvailableSizes, AvailableQualityOptions = request.AvailableQualityOptions,
            AvailableModerationOptions = request.AvailableModerationOptions, CreateUserFolders = request.CreateUserFolders ?? false, DefaultMediaFolderId = request.DefaultMediaFolderId,
            ExtraFields = request.ExtraFields ?? new Dictionary<string, string>()
        };
        /// <summary>
        /// Uses the same defaults as NewTool: an empty key, Disabled false and empty id lists. The
        /// raw allowance and provider texts are passed through unparsed.
        /// </summary>
        private static AgentSkillConfig NewSkill(AgentSkillMutationRequest request) => new AgentSkillConfig
        {
            Id = new SettingsId(request.Id), Key = request.Key ?? string.Empty, FolderId = Id(request.FolderId), Disabled = request.Disabled ?? false, Description = request.Description,
            Instructions = request.Instructions, AllowedAgentProfileIds = request.AllowedAgentProfileIds ?? new List<Guid>(), AdditionalAllowedToolIds = request.AdditionalAllowedToolIds ?? new List<Guid>(),
            ContentAllowancesRaw = request.ContentAllowancesRaw, FilesystemAllowancesRaw = request.FilesystemAllowancesRaw, ProvidersRaw = request.ProvidersRaw, RequiredCapabilitiesRaw = request.RequiredCapabilitiesRaw
        };
    }
}
