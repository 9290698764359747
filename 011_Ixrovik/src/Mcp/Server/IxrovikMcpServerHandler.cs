// MCP handler surface. Tools come from the tool bridge and the agent tools,
// resources from the resource provider; every call is served as the granting
// person.
namespace Ixrovik.Mcp.Server
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Newtonsoft.Json.Linq;
    using Ixrovik.Content;
    using Ixrovik.Content.Contracts;
    using Ixrovik.Ai;

    /// <summary>
    /// The <see cref="IMcpServerHandler"/> surface for the MCP server.
    /// </summary>
    public sealed class IxrovikMcpServerHandler : IMcpServerHandler
    {
        /// <summary>
        /// The instructions used when the connection sets none of its own.
        /// </summary>
        public const string DefaultInstructions = "Ixrovik exposes the content of its connected content stores as tools and resources. Every item is addressed by an exact coordinate: its store id, item id, language and version (0 is the latest). Read items with get-items or the ixrovik://item/{store}/{id}?lang={language} resources, search with search-content, and change content with the item and page tools when this connection allows changes. Reads and changes run with the signed-in user's own permissions in each content store and may ask for approval first.";

        private readonly McpPrincipal _principal;
        private readonly ActingSubject _grantPerson;
        private readonly McpAccessSettings _settings;
        private readonly McpToolBridge _bridge;
        private readonly McpAgentTools _agentTools;
        private readonly McpResourceProvider _resources;
        private static readonly string AssemblyVersion = typeof(IxrovikMcpServerHandler).Assembly.GetName().Version?.ToString() ?? "1.0.0";

        public IxrovikMcpServerHandler(McpPrincipal principal, ActingSubject grantPerson, McpAccessSettings settings,
            McpToolBridge bridge, McpAgentTools agentTools, McpResourceProvider resources)
        {
            this._principal = principal;
            this._grantPerson = grantPerson;
            this._settings = settings;
            this._bridge = bridge;
            this._agentTools = agentTools;
            this._resources = resources;
        }

        /// <inheritdoc />
        public string ServerName
        {
            get { return "Ixrovik"; }
        }

        /// <inheritdoc />
        public string ServerVersion
        {
            get { return IxrovikMcpServerHandler.AssemblyVersion; }
        }

        /// <inheritdoc />
        public string Instructions
        {
            get { return string.IsNullOrWhiteSpace(this._settings.Instructions) ? IxrovikMcpServerHandler.DefaultInstructions : this._settings.Instructions; }
        }

        /// <inheritdoc />
        public Task<JObject> ListToolsAsync(McpCallContext context, JObject parameters)
        {
            return this.AsGrant(() => this._bridge.ListToolsAsync(context, this._principal, this._settings,
                this._agentTools.Definitions(this._principal)));
        }

        /// <inheritdoc />
        public Task<JObject> CallToolAsync(McpCallContext context, JObject parameters)
        {
            // The name must be a JSON string token. A number, an object or a null `parameters` all
            // count as missing and fail here, before `parameters` is indexed below. Because the
            // method is not async, this exception reaches the caller directly instead of through
            // the returned task.
            string name = parameters?["name"]?.Type == JTokenType.String ? (string)parameters["name"] : null;
            if (string.IsNullOrWhiteSpace(name))
            {
                throw McpException.InvalidParams("params.name is required");
            }

            // `parameters` cannot be null here, because a null value would already have failed the
            // name check.
            JToken argumentsToken = parameters["arguments"];
            // An absent `arguments` value or a JSON null is accepted. Arrays, strings and numbers
            // are rejected.
            if (argumentsToken != null && argumentsToken.Type != JTokenType.Object && argumentsToken.Type != JTokenType.Null)
            {
                throw McpException.InvalidParams("params.arguments must be an object");
            }

            // A missing or null `arguments` value becomes an empty object, so both dispatch paths
            // and the prefetch scan always receive an object.
            JObject arguments = argumentsToken is JObject argumentsObject ? argumentsObject : new JObject();

            // Agent tool names are checked first, so a name that `IsAgentTool` accepts is never
            // passed to the bridge, even if the bridge also knows it.
            if (McpAgentTools.IsAgentTool(name))
            {
                // The call runs under the grant, labelled "mcp tool {name}". The prefetch names
                // are taken from the serialized arguments JSON with the same 256 and suffix
                // arguments as the bridge path.
                return this.AsGrant(() => this._agentTools.CallAsync(context, this._principal, this._settings, name, arguments, parameters),
                    $"mcp tool {name}", ContentPrefetchNames.FromJson(arguments.ToString(), 256, PersonReadPrefetch.EditorWireNotItemSuffixes));
            }

            return this.AsGrant(() => this._bridge.CallToolAsync(context, this._principal, this._settings, name, arguments, parameters),
                $"mcp tool {name}", ContentPrefetchNames.FromJson(arguments.ToString(), 256, PersonReadPrefetch.EditorWireNotItemSuffixes));
        }

        /// <inheritdoc />
        public Task<JObject> ListResourcesAsync(McpCallContext context, JObject parameters)
        {
            // The scope check runs before anything is wrapped in the grant, so a caller without
            // `ixrovik:read` fails without any store access.
            this.RequireRead();
            return this.AsGrant(() => this._resources.ListResourcesAsync(this._principal));
        }

        /// <inheritdoc />
        public Task<JObject> ListResourceTemplatesAsync(McpCallContext context, JObject parameters)
        {
            this.RequireRead();
            // Templates are returned without `AsGrant`, so this listing does not run as the grant
            // person.
            return Task.FromResult(this._resources.ListTemplates());
        }

        /// <inheritdoc />
        public Task<JObject> ReadResourceAsync(McpCallContext context, JObject parameters)
        {
            this.RequireRead();

            string uri = parameters?["uri"]?.Type == JTokenType.String ? (string)parameters["uri"] : null;
            if (string.IsNullOrWhiteSpace(uri))
            {
                throw McpException.InvalidParams("params.uri is required");
            }

            return this.AsGrant(() => this._resources.ReadAsync(this._principal, uri), "mcp resource",
                ContentPrefetchNames.FromValues(uri.Split('/', '?', '&', '=').Select(part => new KeyValuePair<string, string>("uri", Uri.UnescapeDataString(part))), 256, null));
        }

        /// <summary>
        /// This overload has no prefetch step. The tool listing and resource listing use it.
        /// </summary>
        private Task<JObject> AsGrant(Func<Task<JObject>> call)
        {
            return McpGrantAccount.ServeAsync(this._grantPerson, call);
        }

        private Task<JObject> AsGrant(Func<Task<JObject>> call, string boundary, IReadOnlyList<Ixrovik.Content.Contracts.ContentPrefetchName> names)
        {
            // The grant identity wraps the prefetch, so both the prefetch reads and the call
            // itself run as the grant person.
            return McpGrantAccount.ServeAsync(this._grantPerson, () => Ixrovik.Content.PersonReadPrefetch.RunAsync(boundary, names, ContractAgentReads.Stores, call));
        }

        private void RequireRead()
        {
            if (!this._principal.HasScope("ixrovik:read"))
            {
                // The exception carries the name of the missing scope.
                throw McpException.Scope("ixrovik:read");
            }
        }
    }
}
