using ModelContextProtocol.Client;
using Newtonsoft.Json;
using Ixrovik.FieldSerializers;
using Ixrovik.Setup;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Mcp
{
    public partial class McpService
    {
        private readonly ITraceLog _traceLog;
        private readonly IFilesystemAllowanceService _filesystemAllowanceService;

        // A fixed UUIDv4 namespace... used to deterministically derive item GUIDs for each discovered tool name
        private static readonly Guid IxrovikMcpNamespace = new Guid("1fd1118a-111e-4d78-a27b-1f3b21355b11");

        public McpService(ITraceLog traceLog, IFilesystemAllowanceService filesystemAllowanceService = null)
        {
            _traceLog = traceLog;
            _filesystemAllowanceService = filesystemAllowanceService;
        }

        public async Task<McpClient> CreateMcpClientAsync(McpServer server)
        {
            if (server == null)
            {
                _traceLog.Error<McpService>(
                    $"Cannot create MCP client because the server configuration is missing.");
                return null;
            }

            var normalizedType = server.Type?.Trim();
            if (string.IsNullOrWhiteSpace(normalizedType))
            {
                _traceLog.Error<McpService>(
                    $"Cannot create MCP client for server '{server.Name}': server type is missing.");
                return null;
            }

            // Matching uses the trimmed type in upper case, so " sse " and "Sse" both select SSE.
            switch (normalizedType.ToUpperInvariant())
            {
                case "SSE":
                {
                    return await CreateSseClientAsync(server);
                }
                case "STDIO":
                {
                    return await CreateStdioClientAsync(server);
                }
                default:
                    _traceLog.Error<McpService>($"Unknown server type: {server.Type}");
                    return null;
            }
        }

        /// <summary>
        /// Converts all the Tools available in a MCP Server in McpFunctions and creates an Item from for each one under the specified folder
        /// </summary>
        /// <param name="server">The MCP server whose tools are listed</param>
        /// <param name="mcpToolsFolder">The folder under which the server's tool items are to be created</param>
        /// <returns>A summary of what was done and any errors that occured</returns>
        public async Task<UpdateToolsResult> CreateMcpFunctionItemsAsync(McpServer server,
            Ixrovik.Content.ContentItemDescriptor mcpToolsFolder)
        {
            var result = new UpdateToolsResult();

            // Attempt to get an mcp client from the specified McpServer item
            if (server == null)
            {
                var msg = $"Could not generate tool items. MCP server configuration is missing.";
                _traceLog.Error<McpService>(msg);
                result.Errors.Add(msg);
                return result;
            }

            var client = await CreateMcpClientAsync(server);

            if (client == null)
            {
                var msg = $"Could not generate tool items. Failed to create MCP client for server: {server.Name}";
                _traceLog.Error<McpService>(msg);
                result.Errors.Add(msg);
                return result;
            }

            // Unlike the document path, listing here is not wrapped, so a listing failure
            // propagates to the caller instead of landing in result.Errors.
            var tools = ToolsOf(await client.ListToolsAsync());
            await WriteToolItemsAsync(server, tools, mcpToolsFolder, result);

            return result;
        }

        /// <summary>
        /// Converts all the Tools available in a MCP Server into typed Agent Settings tool documents.
        /// </summary>
        public async Task<UpdateToolsResult> CreateMcpToolDocumentsAsync(
            McpServer server,
            Ixrovik.Settings.IAgentSettingsDocumentService documents,
            Ixrovik.Settings.IAgentToolStore store)
        {
            if (documents == null) throw new ArgumentNullException(nameof(documents));
            if (store == null) throw new ArgumentNullException(nameof(store));

            var result = new UpdateToolsResult();
            if (server == null)
            {
                result.Errors.Add("Could not generate tools. MCP server configuration is missing.");
                return result;
            }

            IEnumerable<McpTool> tools;
            try
            {
                var client = await CreateMcpClientAsync(server);
                if (client == null)
                {
                    var msg = $"Could not generate tools. Failed to create MCP client for server: {server.Name}";
                    _traceLog.Error<McpService>(msg);
                    result.Errors.Add(msg);
                    return result;
                }
                tools = ToolsOf(await client.ListToolsAsync());
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                var msg = $"Could not list the tools of MCP server '{server.Name}': {ex.Message}";
                _traceLog.Warn<McpService>(msg);
                result.Errors.Add(msg);
                return result;
            }

            WriteToolDocuments(server, tools, documents, store, result);
            return result;
        }

        internal void WriteToolDocuments(
            McpServer server,
            IEnumerable<McpTool> tools,
            Ixrovik.Settings.IAgentSettingsDocumentService documents,
            Ixrovik.Settings.IAgentToolStore store,
            UpdateToolsResult result)
        {
            if (tools == null) return;

            var authorization = Ixrovik.Settings.AgentSettingsAuthorizationContext.LiveRequest();
            // The typed catalog owns "is there a folder to write into": the MCP-Tools folder
            // under agent-tools. A folder can be absent (a hand-pruned catalog), and the
            // creation then refuses anyway; say *why* instead.
            var folder = documents.GetFolders("agent-tools")
                .FirstOrDefault(candidate => string.Equals(candidate.Name,
                    McpFunction.McpFolderName, StringComparison.InvariantCultureIgnoreCase));
            // Without the folder no document is written at all, and the caller gets this single
            // error instead of one creation failure per tool.
            if (folder == null)
            {
                result.Errors.Add("The " + McpFunction.McpFolderName +
                    " tool folder is missing from the typed settings catalog; no MCP tool was written.");
                return;
            }

            foreach (var tool in tools)
            {
                if (tool is null) continue;

                // Server "alpha" and tool "search" give "alpha-search". Because the join is a
                // plain dash, server "a-b" with tool "c" and server "a" with tool "b-c" both give
                // "a-b-c" and therefore the same id.
                var itemName = server.Name + "-" + tool.Name;
                var deterministicId = ComputeToolDeterministicId(itemName);

                try
                {
                    // An existing document is patched rather than recreated, so a repeated listing
                    // updates one document per tool instead of adding another.
                    var existing = store.Get(new Ixrovik.Settings.SettingsId(deterministicId));
                    if (existing == null)
                    {
                        documents.CreateTool(new Ixrovik.Settings.AgentToolConfig
                        {
                            Id = new Ixrovik.Settings.SettingsId(deterministicId),
                            Key = itemName,
                            TemplateId = McpFunction.TemplateId,
                            FolderId = new Ixrovik.Settings.SettingsId(folder.Id),
                            FunctionName = tool.Name,
                            Label = itemName,
                            Description = tool.Description,
                            LinkedServerId = server.ItemId == Guid.Empty ? (Guid?)null : server.ItemId,
                            McpSchemaJson = SchemaJson(tool)
                        }, expectedAbsent: true, mutationId: Guid.NewGuid(), authorization: authorization);
                        result.NewToolsDiscoveredCount++;
                        result.ToolsDiscovered.Add(tool.Name);
                    }
                    else
                    {
                        var current = documents.GetTool(deterministicId, authorization);
                        // ExpectedRevision comes from the read just above. An edit landing between
                        // that read and this patch makes the patch fail, and that failure is
                        // recorded only for this tool.
                        documents.PatchTool(new Ixrovik.Settings.AgentToolPatchRequest
                        {
                            Id = deterministicId,
                            MutationId = Guid.NewGuid(),
                            ExpectedRevision = current.Revision,
                            FunctionName = tool.Name,
                            Label = itemName,
                            Description = tool.Description,
                            LinkedServerId = server.ItemId == Guid.Empty ? (Guid?)null : server.ItemId,
                            McpSchemaJson = SchemaJson(tool)
                        }, authorization);
                        result.UpdatedCount++;
                    }
                }
                catch (Exception ex) when (!(ex is OutOfMemoryException))
                {
                    var msg = $"Could not write the MCP tool '{itemName}': {ex.Message}";
                    _traceLog.Warn<McpService>(msg);
                    result.Errors.Add(msg);
                }
            }
        }

        /// <summary>
        /// Creates an item in the content tree for each MCP tool
        /// </summary>
        internal async Task WriteToolItemsAsync(
            McpServer server,
            IEnumerable<McpTool> tools,
            Ixrovik.Content.ContentItemDescriptor mcpToolsFolder,
            UpdateToolsResult result)
        {
            if (tools == null) return;

            foreach (var tool in tools)
            {
                if (tool is null) continue;

                var write = await WriteToolItemAsync(server, tool, mcpToolsFolder);

                if (write.Error != null)
                {
                    _traceLog.Warn<McpService>(write.Error);
                    result.Errors.Add(write.Error);
                }
                else if (!write.Created)
                {
                    result.UpdatedCount++;
                }
                else
                {
                    result.NewToolsDiscoveredCount++;
                    result.ToolsDiscovered.Add(tool.Name);

                    _traceLog.Info<McpService>(
                        $"Created tool item  for \"{tool.Name}\" tool from \"{server.Name}\" MCP server");
                }
            }
        }

        /// <summary>
        /// Creates or updates one tool's content item in the content store.
        /// <para>
        /// The item's id is a deterministic version-5 UID derived from the server and
        /// the tool, so a discovered tool reuses its item rather than accumulating one
        /// per list.
        /// </para>
        /// <para>
        /// The work is dispatched to the thread pool, where a system content scope is
        /// entered for the write.
        /// </para>
        /// </summary>
        internal Task<ToolItemWrite> WriteToolItemAsync(
            McpServer server,
            McpTool tool,
            Ixrovik.Content.ContentItemDescriptor folder)
        {
            return Task.Run(() =>
            {
                // The system content scope is entered and disposed on the pool thread that does
                // the write, so it covers only this tool's write.
                using (Ixrovik.Security.SystemContentScope.Enter())
                {
                    return WriteToolItem(server, tool, folder);
                }
            });
        }

        private static ToolItemWrite WriteToolItem(
            McpServer server,
            McpTool tool,
            Ixrovik.Content.ContentItemDescriptor folder)
        {
            var itemName = server.Name + "-" + tool.Name;
            var itemId = ComputeToolDeterministicId(itemName);

            if (folder == null || string.IsNullOrWhiteSpace(folder.StoreId))
            {
                return ToolItemWrite.Failed(itemName,
                    "the MCP tools folder names no store");
            }

            var storeId = folder.StoreId;
            Ixrovik.Content.Contracts.ContentBackend backend;
            // Resolve failing or returning null is treated as no backend, and the write fails with
            // a message instead of throwing.
            try { backend = ContractAgentReads.Stores?.Resolve(storeId); }
            catch (Exception) { backend = null; }
            if (backend == null)
            {
                return ToolItemWrite.Failed(itemName, "no contract backend serves the store " + storeId);
            }

            // The deterministic id is v5 of the server and the tool, so a discovered tool
            // finds its own item when one was already written, and an item that already
            // exists is updated rather than doubled.
            var existing = ContractAgentReads.ItemById(storeId, itemId);
            var created = false;
            Ixrovik.Content.Contracts.ContentRef target;
            if (existing != null)
            {
                target = existing.Stub.Reference;
            }
            else
            {
                // Only a genuinely absent item may be created — through the store's mutation
                // face, under the store's own tool type, under this very folder version, with
                // the deterministic id for its new id.
                var createFailure = CreateToolItem(backend, folder, itemName, itemId, out target);
                if (createFailure != null)
                {
                    return ToolItemWrite.Failed(itemName, createFailure);
                }
                created = true;
            }

            var saveFailure = SaveToolFields(backend, target, tool, server, itemName);
            if (saveFailure != null)
            {
                // Once creation has succeeded, a field-save failure still reports Created as
                // false, so the caller counts it as an error and not as a new tool.
                return ToolItemWrite.Failed(
                    itemName, (created ? "created, but " : string.Empty) + saveFailure);
            }

            return new ToolItemWrite(created, error: null);
        }

        /// <summary>
        /// Creates an absent MCP tool item through the store's mutation face: under this
        /// very folder version, of the store's own MCP-tool type, with the item's own
        /// deterministic id for its new id.
        /// </summary>
        /// <param name="created">The reference of the item the store confirmed, when one was.</param>
        private static string CreateToolItem(
            Ixrovik.Content.Contracts.ContentBackend backend,
            Ixrovik.Content.ContentItemDescriptor folder,
            string itemName,
            Guid itemId,
            out Ixrovik.Content.Contracts.ContentRef created)
        {
            created = null;
            var storeId = folder.StoreId;

            var mutations = backend.Mutations;
            if (mutations == null)
            {
                return "the store " + storeId + " publishes no mutation face; it cannot create the tool item";
            }

            // The item's type is the store's own MCP-tool type, looked up by its template id.
            var templateKey = ContractAgentReads.KeyOf(storeId, McpFunction.TemplateId);
            if (string.IsNullOrWhiteSpace(templateKey))
            {
                return "the store " + storeId
                    + " issues no MCP tool type; it cannot create the tool item";
            }

            if (string.IsNullOrWhiteSpace(folder.LanguageName))
            {
                return "the MCP tools folder names no locale to create the tool item in";
            }

            // Under this exact folder version, in this folder's own locale, carrying the
            // folder's own native version number.
            var exactFolder = ContractAgentReads.ExactParent(
                storeId, folder.Id, folder.LanguageName, folder.Version);
            var parent = exactFolder?.Stub?.Reference;
            // A reference that is moving is refused like a missing one; the item is created only
            // under a settled folder version.
            if (parent == null || parent.IsMoving)
            {
                return "the MCP tools folder has no version in " + folder.LanguageName
                    + " that the store " + storeId + " can create under";
            }

            var creation = new Ixrovik.Content.Contracts.ContentCreation(
                parent: parent,
                typeKey: templateKey,
                name: itemName,
                initialContent: null,
                requestedItemId: itemId);
            // The mutation call is blocked on synchronously, which holds the pool thread until it
            // completes.
            var outcome = mutations.CreateAsync(creation).GetAwaiter().GetResult();

            switch (outcome)
            {
                case Ixrovik.Content.Contracts.MutationOutcome.Succeeded done:
                {
                    var receipt = done.Receipt;
                    // Success counts only when the first touched item has the requested id in the
                    // same store; otherwise the item may still exist, so the message asks the
                    // caller to inspect before retrying.
                    var confirmed = receipt.Touched.Count > 0 ? receipt.Touched[0] : null;
                    if (confirmed == null || confirmed.ItemId != itemId
                        || !string.Equals(confirmed.StoreId, storeId, StringComparison.Ordinal))
                    {
                        return "the store could not confirm the tool item under its id " + itemId.ToString("D")
                            + ". Inspect the result before retrying";
                    }

                    created = confirmed;
                    return null;
                }

                case Ixrovik.Content.Contracts.MutationOutcome.Rejected rejected:
                    return "the store refused to create the tool item (" + rejected.Kind + "): " + rejected.Message;

                default:
                    return "the store could not confirm the tool item ("
                        + (outcome?.GetType().Name ?? "no answer") + "). Inspect the result before retrying";
            }
        }

        /// <summary>
        /// Saves the tool item's MCP fields under the item's own revision, through the
        /// store's editing face.
        /// </summary>
        private static string SaveToolFields(
            Ixrovik.Content.Contracts.ContentBackend backend,
            Ixrovik.Content.Contracts.ContentRef target,
            McpTool tool,
            McpServer server,
            string itemName)
        {
            var editable = backend.Editable;
            var loadTask = editable.LoadForEditingAsync(target);
            var view = loadTask.GetAwaiter().GetResult();
            if (view == null)
            {
                return "the store does not serve the tool item for editing";
            }
            // Saving needs the revision taken from this load; without it there is nothing to check
            // concurrent edits against.
            if (!view.CanEdit || view.Revision == null)
            {
                return "the tool item is read-only: " + (view.ReadOnlyReason ?? "the view carries no revision");
            }

            var fields = new Ixrovik.Content.Contracts.FieldPatch(new[]
            {
                new KeyValuePair<string, string>("Function Name", tool.Name),
                new KeyValuePair<string, string>("Label", itemName),
                new KeyValuePair<string, string>("Description", tool.Description),
                new KeyValuePair<string, string>(
                    "Linked Server",
                    LinkedServerReference(backend, view.Reference, server)),
                new KeyValuePair<string, string>("Shema", SchemaJson(tool))
            });

            var saveTask = editable.SaveAsync(view.Reference, fields, view.Revision);
            var outcome = saveTask.GetAwaiter().GetResult();

            switch (outcome)
            {
                case Ixrovik.Content.Contracts.MutationOutcome.Succeeded:
                    return null;

                case Ixrovik.Content.Contracts.MutationOutcome.Conflict _:
                    // Discovery lost the race against a concurrent edit: the item's own
                    // version changed while the tools were refreshed. Nothing was written;
                    // the next refresh reconciles against the edit that won.
                    return "the tool item changed while the tools were refreshed (revision conflict); nothing was written";

                case Ixrovik.Content.Contracts.MutationOutcome.Rejected rejected:
                    return "the store refused the tool item's fields (" + rejected.Kind + "): " + rejected.Message;

                // The store answered with something this caller does not parse. Not a proven
                // failure: the fields may already be written.
                default:
                    return "the store could not confirm the tool item's fields ("
                        + (outcome?.GetType().Name ?? "no answer") + ")";
            }
        }

        /// <summary>
        /// Formats the discovering server as an ordinary internal-link reference for the
        /// Linked Server field. The server is browsed in the tool's own store and locale;
        /// when the store cannot browse it or formats no reference, the result is null.
        /// </summary>
        internal static string LinkedServerReference(
            Ixrovik.Content.Contracts.ContentBackend backend,
            Ixrovik.Content.Contracts.ContentRef tool,
            McpServer server)
        {
            // An empty server id or a missing browse face leaves the Linked Server field null
            // instead of failing the save.
            if (backend?.Browse == null || tool == null || server == null
                || server.ItemId == Guid.Empty) return null;

            var serverRef = new Ixrovik.Content.Contracts.ContentRef(
                tool.StoreId, server.ItemId, tool.Locale, Ixrovik.Content.Contracts.VersionSelector.Current);
            try
            {
                var reference = backend.Browse.ReferenceOf(
                    serverRef, Ixrovik.Content.Contracts.ContentReferenceKind.Entry);
                return reference?.Format();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The MCP schema field value, or null when the tool has none or the schema is not
        /// valid JSON.
        /// </summary>
        /// <remarks>
        /// An unconfigured tool (the parsed element is undefined) and a schema that somehow
        /// is not JSON leave the field empty.
        /// </remarks>
        internal static string SchemaJson(McpTool tool)
        {
            // A default JsonElement has kind Undefined, and calling GetRawText on it would throw,
            // so that case returns null first.
            if (tool is null || tool.JsonSchema.ValueKind == System.Text.Json.JsonValueKind.Undefined) return null;

            var schemaJson = tool.JsonSchema.GetRawText();

            return CanonicalFieldValues.IsJson(schemaJson) ? schemaJson : null;
        }

        // The derived id of a tool: v5 over the namespace and "tool:" followed by the item's
        // name, which is the server and the tool ("server-tool") verbatim, so a discovered
        // tool finds its own item. The same name always derives the same id.
        private static Guid ComputeToolDeterministicId(string itemName)
        {
            // The "tool:" prefix and the "server-tool" name together form the hashed string, so
            // renaming the server or the tool yields a new id and leaves the old item or document
            // behind. Changing this prefix or the namespace re-keys every existing tool.
            var nameToHash = $"tool:{itemName}";
            return GuidV5(IxrovikMcpNamespace, nameToHash);
        }

        // Two-phase operations of a McpTool write: phase one creates the absent item with its
        // type and its identity; phase two stamps the MCP fields onto it. Either phase can be
        // the one that fails, and the caller decides what the other may still say.
        internal sealed class ToolItemWrite
        {
            public ToolItemWrite(bool created, string error)
            {
                Created = created;
                Error = error;
            }

            public bool Created { get; }
            public string Error { get; }

            /// <summary>
            /// Failed always reports Created as false, and the message is prefixed with the item
            /// name.
            /// </summary>
            public static ToolItemWrite Failed(string itemName, string reason) =>
                new ToolItemWrite(false, "Could not write the MCP tool item '" + itemName + "': " + reason + ".");
        }

        public McpFunction GenerateMcpFunction(Ixrovik.Settings.AgentToolConfig mcpTool)
        {
            var tool = McpTool.FromConfig(mcpTool);
            var server = GetMcpServerFromTool(mcpTool);
            // If the tool has no linked server or its schema failed to parse, this still runs,
            // with an undefined JsonSchema.
            var paramaters = Ai.Functions.JsonSchemaFunctionParametersParser.ConvertInputSchemaToGptFunctionParameters(tool.JsonSchema);

            var mcpFunction = new McpFunction(
                _traceLog,
                tool.Name, 
                mcpTool.Key,
                tool.Description,
                paramaters,
                server,
                this,
                _filesystemAllowanceService);
            return mcpFunction;
        }

        public McpServer GetMcpServerFromTool(Ixrovik.Settings.AgentToolConfig tool)
        {
            if (tool is null) return null;

            // A missing or empty link logs an error and returns null; GenerateMcpFunction then
            // passes that null server into McpFunction.
            if (!tool.LinkedServerId.HasValue || tool.LinkedServerId.Value == Guid.Empty)
            {
                _traceLog.Error<McpService>($"No linked server found for tool: {tool.Key}");
                return null;
            }

            var serverItem = (Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider?
                    .GetService(typeof(Ixrovik.Settings.IMcpServerStore)) as Ixrovik.Settings.IMcpServerStore)?
                .Get(new Ixrovik.Settings.SettingsId(tool.LinkedServerId.Value));

            if (serverItem == null)
            {
                _traceLog.Error<McpService>($"Linked server '{tool.LinkedServerId}' not found for tool: {tool.Key}");
                return null;
            }
            
            var server = McpServer.FromConfig(serverItem);

            return server;
        }

        private async Task<McpClient> CreateSseClientAsync(McpServer server)
        {
            // The HttpClient is created per call and handed to the transport. A null or empty
            // AuthToken still sets a Bearer header.
            var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", server.AuthToken);

            var sseClientTransport = new HttpClientTransport(
                new ModelContextProtocol.Client.HttpClientTransportOptions { Endpoint = new Uri(server.Url) },
                httpClient);

            try
            {
                return await McpClient.CreateAsync(clientTransport: sseClientTransport);
            }
            catch (Exception ex)
            {
                // Handle connection errors
                _traceLog.Error<McpService>($"Failed to create SSE MCP client for server '{server.Name}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// A stdio server is a local process: its Url holds the command line, the program first and
        /// its arguments after it, separated by spaces.
        /// </summary>
        private async Task<McpClient> CreateStdioClientAsync(McpServer server)
        {
            var parts = (server.Url ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                _traceLog.Error<McpService>($"Cannot create stdio MCP client for server '{server.Name}': no command is configured.");
                return null;
            }

            var stdioClientTransport = new StdioClientTransport(new StdioClientTransportOptions
            {
                Name = server.Name,
                Command = parts[0],
                Arguments = parts.Skip(1).ToList()
            });

            try
            {
                return await McpClient.CreateAsync(clientTransport: stdioClientTransport);
            }
            catch (Exception ex)
            {
                _traceLog.Error<McpService>($"Failed to create stdio MCP client for server '{server.Name}': {ex.Message}");
                return null;
            }
        }

        /// <summary>The listed tools in the service's own shape: name, description and argument schema.</summary>
        private static List<McpTool> ToolsOf(IEnumerable<McpClientTool> tools)
        {
            return (tools ?? Enumerable.Empty<McpClientTool>())
                .Select(tool => new McpTool { Name = tool.Name, Description = tool.Description, JsonSchema = tool.JsonSchema })
                .ToList();
        }

        /// <summary>
        /// Pure C# implementation of UUID v5 (SHA-1).
        /// </summary>
        /// <param name="namespaceId">The namespace to use</param>
        /// <param name="name">The input string to hash</param>
        /// <returns>The Guid</returns>
        private static Guid GuidV5(Guid namespaceId, string name)
        {
            // 1. Convert the Namespace ID to Network Byte Order
            byte[] namespaceBytes = namespaceId.ToByteArray();
            // Guid.ToByteArray stores the first three fields little-endian, while the name-based
            // form hashes the namespace in big-endian order, so the bytes are reordered before
            // hashing and again before building the Guid.
            SwapByteOrder(namespaceBytes);

            // 2. Concatenate Namespace + Name (UTF-8)
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);

            // 3. Compute SHA-1
            byte[] hash;
            using (var sha1 = SHA1.Create())
            {
                sha1.TransformBlock(namespaceBytes, 0, namespaceBytes.Length, null, 0);
                sha1.TransformFinalBlock(nameBytes, 0, nameBytes.Length);
                hash = sha1.Hash;
            }

            // 4. Modify the hash for the V5 format
            byte[] guidBytes = new byte[16];
            Array.Copy(hash, 0, guidBytes, 0, 16);

            // Set version to 5 (0101 in the 4 most significant bits of byte 6)
            guidBytes[6] = (byte)((guidBytes[6] & 0x0F) | 0x50);

            // Set variant to RFC 4122 (10xx in the 2 most significant bits of byte 8)
            guidBytes[8] = (byte)((guidBytes[8] & 0x3F) | 0x80);

            // 5. Convert back to .NET GUID byte order
            SwapByteOrder(guidBytes);

            return new Guid(guidBytes);
        }

        /// <summary>
        /// Swaps the initial 4 bytes, next 2 bytes, and next 2 bytes to match RFC 4122 network byte order.
        /// </summary>
        /// <param name="guid">The GUID bytes to reorder in place</param>
        private static void SwapByteOrder(byte[] guid)
        {
            // The reorder is its own inverse: applying it twice restores the input, which is why
            // one routine serves both directions.
            void Swap(int a, int b) { byte temp = guid[a]; guid[a] = guid[b]; guid[b] = temp; }
            Swap(0, 3); Swap(1, 2);
            Swap(4, 5);
            Swap(6, 7);
        }
    }
}
