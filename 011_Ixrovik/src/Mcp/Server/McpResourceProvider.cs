using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;
using Ixrovik.Ai.Mcp;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Models;
using Ixrovik.Providers;
using Ixrovik.Security;
using Ixrovik.Settings;

namespace Ixrovik.Mcp.Server
{
    /// <summary>
    /// The MCP `resources/*` surface (spec 2025-11-25): the readable roots as direct resources and
    /// the two retrieval coordinates — an item at one exact coordinate
    /// (<c>ixrovik://item/{store}/{id}</c>, optionally pinned by version) and its children
    /// (<c>…/{id}/children</c>) — as resource templates. Reads dispatch the SAME
    /// <c>get-items</c> / <c>get-children</c> code the tools do, contracts only, with the consenter's
    /// clamp AND the tool's unattended read set intersected in (<see cref="McpGrantAgentService.CreateDirectPolicy"/>),
    /// under the consenter's content route (<see cref="PersonReadRoute"/>). There is no execute verb.
    /// </summary>
    public class McpResourceProvider
    {
        /// <summary>
        /// The URI scheme every resource and template coordinate uses; the template strings below
        /// spell it out literally, so changing it means changing them too.
        /// </summary>
        public const string Scheme = "ixrovik";

        // Deliberately the two retrieval functions and nothing wider: the coordinates above are
        // retrieval coordinates, and what a model could reach through a resource it could reach
        // through the tool — no more, and no other function. Mutation, media acquisition, Content
        // Editor navigation and the contextual-scope surface are not this surface's to serve.
        private static readonly string[] ReadFunctions = { "get-items", "get-children" };

        private readonly McpToolCatalog _catalog;
        private readonly McpService _mcpService;
        private readonly IAgentToolStore _toolStore;
        private readonly ITraceLog _traceLog;

        public McpResourceProvider(McpToolCatalog catalog, McpService mcpService, IAgentToolStore toolStore, ITraceLog traceLog)
        {
            _catalog = catalog;
            _mcpService = mcpService;
            _toolStore = toolStore;
            _traceLog = traceLog;
        }

        /// <summary>resources/templates/list — the two coordinates, with the arguments a client may supply.</summary>
        public JObject ListTemplates() => new JObject
        {
            ["resourceTemplates"] = new JArray
            {
                Template("ixrovik://item/{store}/{id}{?lang,version}", "item", "Content item",
                    "An item with its fields at one exact coordinate: store is the content store id, id the item GUID, "
                    + "lang the language (required), version the version (latest when omitted)."),
                Template("ixrovik://item/{store}/{id}/children{?lang,version}", "item-children", "Children of a content item",
                    "The child items of an item version, without field values."),
                Template("ixrovik://path/{store}/{path}{?lang,version}", "item-by-path", "Content item by path",
                    "An item addressed by its store-native path, percent-encoded as one segment.")
            },
            ["ttlMs"] = 3600000,
            ["cacheScope"] = "public" // Resource templates are shape discovery, identical for everyone.
        };

        /// <summary>
        /// resources/list — the roots the signed-in user may read, discovered the way every Content
        /// Editor surface discovers them: each store's own browse roots, kept on the items the
        /// account's own read right reaches. A root a reader only opens into reads as empty, exactly
        /// as in the Content Editor tree. Resources list read none of either (resources/read does).
        /// </summary>
        public async Task<JObject> ListResourcesAsync(McpPrincipal principal)
        {
            var resources = new JArray();
            foreach (McpRootResource root in await ReadableRootsAsync(principal.UserName, ContractAgentReads.Stores, _traceLog).ConfigureAwait(true))
            {
                resources.Add(new JObject
                {
                    ["uri"] = McpResourceUri.ItemUri(root.Store, root.ItemId, root.Locale, version: 0),
                    ["name"] = root.Name,
                    ["title"] = string.IsNullOrWhiteSpace(root.DisplayName) ? root.Name : root.DisplayName,
                    ["description"] = root.StoreName + " (" + root.Store + ")",
                    ["mimeType"] = "application/json"
                });
            }

            return new JObject
            {
                ["resources"] = resources,
                ["ttlMs"] = 60000,
                ["cacheScope"] = "private" // The list is this account's readable view.
            };
        }

        /// <summary>resources/read — dispatches the relational retrieval function under the account.</summary>
        public async Task<JObject> ReadAsync(McpPrincipal principal, string uri)
        {
            // A URI that does not parse is reported as not-found, the same answer as an item the
            // account cannot see.
            McpResourceUri.ParsedResource parsed = McpResourceUri.ParseUri(uri);
            if (parsed == null)
            {
                throw NotFound(uri);
            }

            // A path coordinate is resolved to an item id first, so the read below always
            // dispatches by id whatever form the client used.
            if (parsed.Path != null)
            {
                PathResolution resolved = await ResolvePathAsync(principal.UserName, ContractAgentReads.Stores,
                        parsed.Store, parsed.Path, parsed.Language).ConfigureAwait(true);
                // A refusal here means the lookup itself could not run under the account's route,
                // which is reported as not-available with its cause rather than as not-found.
                if (resolved.Refusal != null)
                {
                    throw NotAvailable(uri, resolved.Refusal);
                }

                // Out of grant, another store's path, or no such item: every one of them said not-found.
                if (resolved.Row == null)
                {
                    throw NotFound(uri, resolved.PathRefusal);
                }

                // The id-workable coordinates the guidance hands a model are what a client actually reads.
                parsed = McpResourceUri.ForItemVersion(parsed.Store, resolved.Row.Id, parsed.Language, parsed.RequestedVersion);
            }

            // The configured tool set is filtered to ReadFunctions; a read tool missing from the
            // tool store makes the read fail with an internal error rather than fall back to
            // another function.
            Agent agent = McpGrantAgentService.TransientAgent(principal);
            Dictionary<string, (string, AgentToolConfig)> configured = McpGrantAccount.Read(principal, ReadTools);
            if (!configured.ContainsKey(parsed.FunctionName))
            {
                throw McpException.Internal("The " + parsed.FunctionName + " tool is not configured.");
            }

            var dispatcher = new AgentFunctions(_traceLog, _catalog.AllFunctions, configured, _mcpService);
            AgentFunctionCallContext context = AgentFunctionCallContext.Create(agent, "read-only", session: null, streamMessageCallback: null);
            // The direct policy intersects the consenter's clamp with exactly the two read
            // functions, and writes are switched off on top of it, so no write path is reachable
            // from a resource read even if the policy would allow one.
            context.McpPolicy = McpGrantAgentService.CreateDirectPolicy(principal, new HashSet<string>(ReadFunctions, StringComparer.Ordinal));
            context.McpPolicy.WriteAllowed = false;
            context.McpPolicy.RequireApprovalForWrites = false;
            context.UserId = principal.UserName;
            context.ImpersonatedUserName = principal.UserName;

            // The dispatcher keys its tools by registered name, which can differ from the function
            // name, so the key is looked up by matching FunctionName ordinally.
            string registeredKey = dispatcher.RegisteredTools.Keys
                .FirstOrDefault(k => string.Equals(dispatcher.RegisteredTools[k].Function.FunctionName, parsed.FunctionName, StringComparison.Ordinal));
            if (registeredKey == null)
            {
                throw McpException.Internal("The " + parsed.FunctionName + " tool is not available.");
            }

            // Filled by the route's refusal callback; when the route refuses, the refusals take
            // precedence over whatever result came back.
            IReadOnlyList<string> refusals = Array.Empty<string>();
            var call = new FunctionCall { Name = registeredKey, Arguments = parsed.Arguments.ToString(Newtonsoft.Json.Formatting.None) };
            // The function runs inside the consenter's content route, so every read inside it sees
            // only what that person may read.
            ToolCallResult result = await PersonReadRoute.RunAsync(
                    PersonOf(principal.UserName),
                    ContractAgentReads.Stores,
                    () => dispatcher.ExecuteFunction(call, "mcp_res_" + Guid.NewGuid().ToString("N"), isComplete: true, context),
                    refused => refusals = refused)
                .ConfigureAwait(true);

            if (refusals.Count > 0)
            {
                throw NotAvailable(uri, string.Join(" ", refusals));
            }

            // get-items reports an item it cannot serve at the coordinate as a result row rather
            // than an error (its contract: a per-item refusal never fails the whole call). At the
            // resource surface there is no per-item report to be had, so that shape reads as a
            // not-found, like any other unserveable coordinate.
            if (result == null || !string.IsNullOrEmpty(result.Error)
                || parsed.FunctionName == "get-items"
                && !McpResourceUri.ResultHoldsCoordinate(result.Json, parsed.Store, parsed.ItemId, parsed.RequestedVersion))
            {
                // An error, a null result, or a get-items result without the requested row all
                // surface as one indistinguishable not-found.
                throw NotFound(uri);
            }

            // The content entry echoes the URI as the client sent it, even when a path URI was
            // rewritten to an id coordinate above.
            var content = new JArray(new JObject
            {
                ["uri"] = uri,
                ["mimeType"] = "application/json",
                ["text"] = result.Json
            });

            return new JObject
            {
                ["contents"] = content,
                ["ttlMs"] = 60000,
                ["cacheScope"] = "private"
            };
        }

        /// <summary>The system on behalf of <paramref name="userName"/>'s content scope.</summary>
        internal static ActingSubject PersonOf(string userName)
        {
            // Null when no named subject exists for the user name.
            return AgentAccess.NamedSubject(userName)?.Acting();
        }

        /// <summary>The account exists: a named subject exists for it. No new account resolution.</summary>
        internal static bool AccountExists(string userName)
        {
            return AgentAccess.NamedSubject(userName) != null;
        }

        /// <summary>
        /// The signed-in user's readable root items across every configured store: each store's
        /// browse roots, kept only on the items the account's own read right at the root's locale
        /// reaches. Stores without a browse surface, or whose roots cannot be listed, contribute nothing.
        /// </summary>
        internal static async Task<IReadOnlyList<McpRootResource>> ReadableRootsAsync(string userName, IContentStores registry, ITraceLog traceLog)
        {
            ContentSubject subject = AgentAccess.NamedSubject(userName);
            // No registry or an unknown account lists nothing rather than failing.
            if (registry == null || subject == null)
            {
                return Array.Empty<McpRootResource>();
            }

            return await PersonReadRoute.RunAsync(subject.Acting(), registry, async () =>
            {
                var roots = new List<McpRootResource>();
                // Stores are visited in ordinal id order so the root list comes out in a stable
                // order between calls.
                foreach (ContentStore store in (registry.Stores ?? Array.Empty<ContentStore>()).OrderBy(s => s.Id, StringComparer.Ordinal))
                {
                    // A store whose backend cannot be resolved or has no browse surface is skipped
                    // silently.
                    ContentBackend backend = McpGrantAccount.Read(userName, () => PersonReadRoute.Resolve(registry, store.Id));
                    if (backend?.Browse == null)
                    {
                        continue;
                    }

                    IReadOnlyList<ContentBrowseRoot> storeRoots;
                    try
                    {
                        storeRoots = await McpGrantAccount.Read(
                                userName,
                                () => ContentModelDocument.RootsOfAsync(backend.Browse, store.Id, CancellationToken.None))
                            .ConfigureAwait(true) ?? Array.Empty<ContentBrowseRoot>();
                    }
                    catch (Exception exception)
                    {
                        // One store failing to list its roots is logged and skipped, so the other
                        // stores still contribute.
                        traceLog?.Warn<McpResourceProvider>("[MCP] Listing the roots of store " + store.Id + " failed: " + exception.Message);
                        continue;
                    }

                    roots.AddRange(McpGrantAccount.Read(userName, () => ReadableOf(store, backend, storeRoots, subject)));
                }

                return roots;
            }).ConfigureAwait(true);
        }

        /// <summary>
        /// A store's item browse roots (containers left out), each at its OWN locale or, where it
        /// names none, the backend's default locale, kept on those the account's read right reaches.
        /// </summary>
        private static List<McpRootResource> ReadableOf(
            ContentStore store, ContentBackend backend, IReadOnlyList<ContentBrowseRoot> storeRoots, ContentSubject subject)
        {
            var readable = new List<McpRootResource>();
            IEnumerable<ContentBrowseRoot> items = (storeRoots ?? Array.Empty<ContentBrowseRoot>())
                .Where(r => r != null && r.Kind == ContentBrowseRootKind.Content && !r.IsContainer);

            foreach (ContentBrowseRoot root in items)
            {
                ContentRef reference = root.Stub.Reference;
                // A root without its own locale falls back to the backend default; with neither,
                // the root is left out, since an item coordinate needs a language.
                string locale = !string.IsNullOrWhiteSpace(reference.Locale) ? reference.Locale : backend.DefaultLocale;
                if (string.IsNullOrWhiteSpace(locale))
                {
                    continue;
                }

                bool mayRead;
                try
                {
                    // The read check is made at the current version; a check that throws counts as
                    // no right to read, so the root is left out.
                    mayRead = backend.Access.MayRead(
                        new ContentRef(store.Id, reference.ItemId, locale, VersionSelector.Current), subject);
                }
                catch (Exception)
                {
                    mayRead = false;
                }

                if (mayRead)
                {
                    readable.Add(new McpRootResource
                    {
                        Store = store.Id,
                        StoreName = store.Name,
                        ItemId = reference.ItemId,
                        Locale = locale,
                        Name = root.Stub.Name,
                        DisplayName = root.Stub.DisplayName
                    });
                }
            }

            return readable;
        }

        /// <summary>The row at the path under the account's content route, or the reason the lookup could not run.</summary>
        internal static async Task<PathResolution> ResolvePathAsync(string userName, IContentStores registry, string store, string path, string locale)
        {
            // A missing registry or unknown account yields an empty resolution, which the caller
            // reports as not-found.
            if (registry == null || !AccountExists(userName))
            {
                return new PathResolution();
            }

            IReadOnlyList<string> refusals = Array.Empty<string>();
            ContentPathRefusal pathRefusal = null;
            AgentItemRow row = await PersonReadRoute.RunAsync(PersonOf(userName), registry,
                    () => Task.FromResult(McpGrantAccount.Read(userName, () => ContractAgentReads.ResolvePath(store, path, locale, out pathRefusal))),
                    refused => refusals = refused)
                .ConfigureAwait(true);

            if (refusals.Count > 0)
            {
                return new PathResolution { Refusal = string.Join(" ", refusals) };
            }

            // A row from another store is treated like no row, and then no path refusal is passed
            // on, so the message does not reveal where the path resolved.
            return row == null || !string.Equals(row.StoreId, store, StringComparison.Ordinal)
                ? new PathResolution { PathRefusal = row == null ? pathRefusal : null }
                : new PathResolution { Row = row };
        }

        internal sealed class PathResolution
        {
            public AgentItemRow Row { get; set; }
            public string Refusal { get; set; }

            // Only when neither Row nor Refusal is set: the name that did not resolve, for the
            // "Resource not found: …" message (see ContractAgentReads.ResolvePath's out parameter).
            public ContentPathRefusal PathRefusal { get; set; }
        }

        /// <summary>The configured read tool configurations, keyed by function name.</summary>
        private Dictionary<string, (string, AgentToolConfig)> ReadTools()
        {
            // Matching is case-insensitive, but a tool name is only admitted on an exact ordinal
            // match with ReadFunctions; the first configured tool per name wins and later
            // duplicates are ignored.
            var configured = new Dictionary<string, (string, AgentToolConfig)>(StringComparer.InvariantCultureIgnoreCase);
            foreach (AgentToolConfig tool in _toolStore?.GetAll() ?? Array.Empty<AgentToolConfig>())
            {
                string name = tool?.FunctionName?.Trim();
                // Names are trimmed first, so surrounding whitespace in a configured name still
                // matches.
                if (string.IsNullOrEmpty(name) || !ReadFunctions.Contains(name, StringComparer.Ordinal) || configured.ContainsKey(name))
                {
                    continue;
                }

                configured[name] = (name, tool);
            }

            return configured;
        }

        // No distinction between out of grant, another store, and genuinely absent: every one of
        // them is the same "not found" a request for a store the launcher cannot see would get.
        private static McpException NotFound(string uri, ContentPathRefusal pathRefusal = null)
        {
            if (pathRefusal == null)
            {
                return McpException.InvalidParams("Resource not found", new JObject { ["uri"] = uri });
            }

            string message = "Resource not found: " + pathRefusal.Message;
            // The reason field carries only the refusal's kind name; the message carries its text.
            return McpException.InvalidParams(message, new JObject { ["uri"] = uri, ["reason"] = pathRefusal.KindName });
        }

        // A refused read — too large to fit an answer, out of the consenter's clamp, out of the
        // tool's unattended set — names the cause, so a model sees what one reads that way instead.
        private static McpException NotAvailable(string uri, string refusal)
        {
            return McpException.InvalidParams("Resource not available: " + refusal, new JObject { ["uri"] = uri });
        }

        private static JObject Template(string uriTemplate, string name, string title, string description)
        {
            return new JObject
            {
                ["uriTemplate"] = uriTemplate,
                ["name"] = name,
                ["title"] = title,
                ["description"] = description,
                ["mimeType"] = "application/json"
            };
        }
    }
}
