/*
 * Connects to configured MCP servers and keeps content items in step with their tool lists.
 * CreateMcpClientAsync chooses the client kind from the server type. CreateMcpFunctionItemsAsync
 * lists the server's tools and creates or updates one item per tool. Each item gets a name-based
 * version-5 UUID, so repeated runs find and update the same items. GenerateMcpFunction works in
 * the other direction, reading a tool item and its linked server item to build an McpFunction.
 */
namespace Ixrovik.Ai.Mcp
{
    using Ixrovik.Agents;
    using Ixrovik.Ai.Clients;
    using Ixrovik.Ai.Functions;
    using Ixrovik.Config;
    using Ixrovik.Setup;
    using Sitecore;
    using Sitecore.Caching;
    using Sitecore.Data;
    using Sitecore.Data.Fields;
    using Sitecore.Data.Items;
    using Sitecore.Data.Managers;
    using Sitecore.IO;
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Text.Json;
    using System.Threading.Tasks;

    public partial class McpService
    {
        /// <summary>
        /// Namespace for the derived tool item IDs. Changing it changes every computed ID, so
        /// existing tool items would no longer be found.
        /// </summary>
        private static readonly Guid IxrovikMcpNamespace = new Guid("1fd1118a-111e-4d78-a27b-1f3b21355b11");

        private readonly ITraceLog _traceLog;
        private readonly IFilesystemAllowanceService _filesystemAllowanceService;

        /// <summary>
        /// The allowance service is optional and is only passed on to the functions built here.
        /// </summary>
        public McpService(ITraceLog traceLog, IFilesystemAllowanceService filesystemAllowanceService = null)
        {
            _traceLog = traceLog;
            _filesystemAllowanceService = filesystemAllowanceService;
        }

        public async Task<McpClient> CreateMcpClientAsync(McpServer server)
        {
            // The match is exact and case-sensitive. Any other value is logged and gives null.
            switch (server.Type)
            {
                case "SSE":
                    return await CreateSseClientAsync(server);

                case "STDIO":
                    return await CreateStdioClientAsync(server);

                default:
                    _traceLog.Error<McpService>($"Unknown server type: {server.Type}");
                    return null;
            }
        }

        public async Task<UpdateToolsResult> CreateMcpFunctionItemsAsync(McpServer server, Item McpToolsFolder)
        {
            // When no client can be created, the result carries an error and no items are touched.
            var client = await CreateMcpClientAsync(server);
            var result = new UpdateToolsResult();

            if (client == null)
            {
                var error = $"Could not generate tool items. Failed to create MCP client for server: {server.Name}";
                _traceLog.Error<McpService>(error);
                result.Errors.Add(error);
                return result;
            }
                        
            // Exceptions from listing the tools propagate to the caller.
            var tools = await client.ListToolsAsync();  

            foreach(var tool in tools)
            {
                // For example, server "Files" with tool "read" gives item "Files-read" and the key
                // "tool:Files-read". Renaming the server therefore produces new IDs and new items.
                var newItemName = $"{server.Name}-{tool.Name}";

                // Compute deterministic ID from server name and tool name
                var deterministicId = ComputeToolDeterministicId(newItemName);
                // The lookup is by ID across the whole master database, not just the given folder.
                var database = Database.GetDatabase("master");
                var existingItem = database.GetItem(deterministicId);

                // Only creates or updates. Items for tools the server no longer lists are left as
                // they are.
                if (existingItem != null)
                {
                    // Update existing item
                    UpdateToolItem(existingItem, tool, server);
                    result.UpdatedCount++;
                }
                else
                {
                    // Create new item with deterministic ID
                    var templateId = McpFunction.TemplateId;
                    // Creating the item with the computed ID is what lets the next run find it in
                    // the lookup above.
                    var newToolItem = ItemManager.AddFromTemplate(newItemName, templateId, McpToolsFolder, deterministicId);
                    UpdateToolItem(newToolItem, tool, server);
                    result.NewToolsDiscoveredCount++;
                    result.ToolsDiscovered.Add(tool.Name);
                    _traceLog.Info<McpService>($"Created tool item  for \"{tool.Name}\" tool from \"{server.Name}\" MCP server");
                }
            }

            
            return result;
        }

        private void UpdateToolItem(Item toolItem, McpTool tool, McpServer server)
        {
            // EndEdit in the finally block closes the edit even when a field assignment throws.
            toolItem.Editing.BeginEdit();
            try
            {
                toolItem["Function Name"] = tool.Name;
                toolItem["Label"] = toolItem.Name;
                toolItem["Description"] = tool.Description;
                toolItem["Linked Server"] = server.ItemId.ToString();
                // "Shema" is the same field name that McpTool.FromItem reads. A missing schema is
                // a default JsonElement, which writes an empty string that FromItem skips.
                toolItem["Shema"] = tool.JsonSchema.ToString();
            }
            finally
            {
                toolItem.Editing.EndEdit();
            }
        }

        private ID ComputeToolDeterministicId(string itemName)
        {
            // Composite unique key per server + tool input
            var name = $"tool:{itemName}";
            // The same item name always yields the same ID.
            var id = new ID(GuidV5(IxrovikMcpNamespace, name));
            return id;
        }

        public McpServer GetMcpServerFromToolItem(Item item)
        {
            if(item == null)
                return null;

            var linkedServer = (ReferenceField)item.Fields["Linked Server"];

            // A missing field and a reference without a target item are handled alike: logged,
            // then null is returned.
            if (linkedServer == null || linkedServer.TargetItem == null)
            {
                _traceLog.Error<McpService>($"No linked server found for tool item: {item.Name}");
                return null;
            }
            return McpServer.FromItem(linkedServer.TargetItem);
        }

        public McpFunction GenerateMcpFunction(Item mcpToolItem)
        {
            var tool = McpTool.FromItem(mcpToolItem);
            var server = GetMcpServerFromToolItem(mcpToolItem);
            // The tool's stored schema is converted into the parameters the agent is offered.
            var functionParameters = JsonSchemaFunctionParametersParser.ConvertInputSchemaToGptFunctionParameters(tool.JsonSchema);

            // Passes this service so the function can open clients at call time. The server may be
            // null if the link is missing.
            var result = new McpFunction(_traceLog, tool.Name, mcpToolItem.Name, tool.Description, functionParameters, server, this, _filesystemAllowanceService);
            return result;
        }

        private async Task<McpClient> CreateSseClientAsync(McpServer server)
        {
            // Each client gets its own HttpClient, with the server's token sent as a Bearer header
            // on every request.
            var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", server.AuthToken);

            // Building the Uri is outside the try block, so an invalid Url throws to the caller
            // instead of returning null.
            var transportOptions = new HttpClientTransportOptions
            {
                Endpoint = new Uri(server.Url)
            };

            var transport = new HttpClientTransport(transportOptions, httpClient);

            try
            {
                // Connecting and the handshake both happen inside CreateAsync. Any failure there
                // is logged and turned into null.
                var client = await McpClient.CreateAsync(transport);
                return client;
            }
            catch (Exception ex)
            {
                _traceLog.Error<McpService>($"Failed to create SSE MCP client for server '{server.Name}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Hashes the namespace bytes in network order followed by the UTF-8 name with SHA-1. It
        /// keeps 16 of the 20 hash bytes, stamps the version and variant bits, and converts back to
        /// Guid's byte layout.
        /// </summary>
        private static Guid GuidV5(Guid namespaceId, string name)
        {
            // RFC4122 namespace byte order handling:
            var nsBytes = namespaceId.ToByteArray();
            // Guid.ToByteArray stores its first three fields little-endian, so they are reversed
            // into the big-endian order the hash input uses.
            SwapByteOrder(nsBytes);

            var nameBytes = Encoding.UTF8.GetBytes(name);

            byte[] hash;
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
            {
                sha1.TransformBlock(nsBytes, 0, nsBytes.Length, null, 0);
                sha1.TransformFinalBlock(nameBytes, 0, nameBytes.Length);
                hash = sha1.Hash; // 20 bytes
            }

            var guidBytes = new byte[16];
            // Only the first 16 of the 20 hash bytes are kept.
            Array.Copy(hash, 0, guidBytes, 0, 16);

            // Set version to 5 (0101) at byte[6]
            guidBytes[6] = (byte)((guidBytes[6] & 0x0F) | 0x50);

            // Set variant to RFC 4122 (10xxxxxx) at byte[8]
            guidBytes[8] = (byte)((guidBytes[8] & 0x3F) | 0x80);

            // Reverses the same fields back, so the Guid's string form matches the big-endian byte
            // order.
            SwapByteOrder(guidBytes);
            return new Guid(guidBytes);
        }

        /// <summary>
        /// Reverses the leading 4-byte, 2-byte and 2-byte fields in place. Applying it twice
        /// restores the original array.
        /// </summary>
        private static void SwapByteOrder(byte[] guid)
        {
            void Swap(int a, int b)
            {
                var t = guid[a]; guid[a] = guid[b]; guid[b] = t;
            }

            Swap(0, 3);
            Swap(1, 2);
            Swap(4, 5);
            Swap(6, 7);
        }
    }
}
