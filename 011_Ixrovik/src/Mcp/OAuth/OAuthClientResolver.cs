/*
 * Turns a client_id into either a ResolvedClient or an error message, and every return sets
 * exactly one of the two. ResolveAsync checks three sources in a fixed order. Configured static
 * clients come first, but are refused if a database row has the same id hash. Next are stored
 * Dynamic rows, allowed only while registration is enabled. Last are URL-shaped ids, allowed only
 * while metadata documents are enabled; these are served from a fresh stored copy, or fetched,
 * validated and upserted with a freshness deadline. RegisterAsync creates Dynamic rows under
 * random "mcp-" ids, keyed by the same Hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Mcp.Server;
using Ixrovik.Security;

namespace Ixrovik.Mcp.OAuth
{
    /// <summary>
    /// Decides which client a client_id refers to.
    ///
    /// Static clients come from the configuration; one that collides with a client in the database
    /// is refused. Everything else is looked up in the database and, for client ids that are URLs,
    /// fetched as a Client ID Metadata Document once the copy has gone stale.
    /// </summary>
    public class OAuthClientResolver
    {
        private readonly OAuthStore _store;
        private readonly ClientIdMetadataDocumentFetcher _fetcher;
        private readonly ITraceLog _traceLog;

        public OAuthClientResolver(OAuthStore store, ClientIdMetadataDocumentFetcher fetcher, ITraceLog traceLog)
        {
            _store = store;
            _fetcher = fetcher;
            _traceLog = traceLog;
        }

        /// <summary>
        /// Every store lookup and record is keyed by this hash, and a null id hashes the same as an
        /// empty string.
        /// </summary>
        public static byte[] Hash(string clientId)
        {
            return SignedTokenHelper.Sha256(clientId ?? string.Empty);
        }

        /// <summary>
        /// Looks up a client. The metadata document is only fetched from the network when allowFetch is true.
        /// </summary>
        public async Task<(ResolvedClient, string)> ResolveAsync(string clientId, McpAccessSettings settings, bool allowFetch)
        {
            // Blank ids and ids longer than 2048 characters are refused before any hashing or
            // database access.
            if (string.IsNullOrWhiteSpace(clientId) || clientId.Length > 2048)
            {
                return ((ResolvedClient)null, "Unknown client.");
            }

            byte[] hash = Hash(clientId);
            // The stored row is read before the static check so that a collision between the two
            // can be detected.
            OAuthClientRecord stored = await _store.GetClientAsync(hash);

            McpStaticClient configured = settings.FindStaticClient(clientId);
            if (configured != null)
            {
                // A static id that matches any stored row, Dynamic or CIMD, is refused rather than
                // letting either one win, and the conflict is logged for an administrator.
                if (stored != null)
                {
                    _traceLog.Warn<OAuthClientResolver>(
                        "[MCP OAuth] Static client '" + clientId + "' collides with a " + stored.Kind +
                        " client in the database and is ignored.");
                    return ((ResolvedClient)null, "The client is misconfigured. Ask an administrator.");
                }

                // Only static clients carry Confidential and Secret. Name falls back to the client
                // id when no name is configured.
                return (new ResolvedClient
                {
                    ClientId = configured.ClientId,
                    ClientIdHash = hash,
                    Kind = "Static",
                    Name = configured.ClientName ?? configured.ClientId,
                    RedirectUris = configured.RedirectUris.ToList(),
                    Confidential = configured.Confidential,
                    Secret = configured.ClientSecret
                }, (string)null);
            }

            // Turning registration off blocks existing Dynamic clients here without deleting their
            // rows.
            if (stored != null && stored.Kind == "Dynamic")
            {
                if (!settings.DcrEnabled)
                {
                    return ((ResolvedClient)null, "Dynamic client registration is switched off.");
                }
                return (FromRecord(stored, hash), (string)null);
            }

            // Any id that reaches this point must have the shape of a metadata document URL, or it
            // is treated as unknown.
            if (!ClientMetadata.IsMetadataDocumentClientId(clientId))
            {
                return ((ResolvedClient)null, "Unknown client.");
            }

            if (!settings.CimdEnabled)
            {
                return ((ResolvedClient)null, "Client ID Metadata Documents are switched off on this server.");
            }

            // A row counts as fresh only if it exists and IsStale says its deadline has not
            // passed.
            bool fresh = stored != null && !IsStale(stored);
            if (fresh && stored.Kind == "CIMD")
            {
                return (FromRecord(stored, hash), (string)null);
            }

            // When fetching is not allowed, a stale stored copy is still returned, so only an id
            // with no row at all fails here.
            if (!allowFetch)
            {
                return stored != null
                    ? (FromRecord(stored, hash), (string)null)
                    : ((ResolvedClient)null, "Unknown client.");
            }

            // Fetch and validation errors are passed through unchanged as the caller's message.
            CimdFetchResult fetched = await _fetcher.FetchAsync(clientId);
            if (fetched.Error != null)
            {
                return ((ResolvedClient)null, fetched.Error);
            }

            ClientMetadataValidationResult validation = ClientMetadata.ValidateDocument(clientId, fetched.Document);
            if (!validation.IsValid)
            {
                return ((ResolvedClient)null, validation.Error);
            }

            // Cache the freshness deadline inside the stored copy.
            var wrapper = new JObject
            {
                ["cacheUntil"] = (DateTime.UtcNow + fetched.CacheFor).ToString("o"),
                ["document"] = fetched.Document
            };

            var record = new OAuthClientRecord
            {
                ClientIdHash = hash,
                ClientId = clientId,
                Kind = "CIMD",
                ClientName = validation.ClientName,
                RedirectUrisJson = JsonConvert.SerializeObject(validation.RedirectUris),
                MetadataJson = wrapper.ToString(Formatting.None)
            };
            // An upsert is used so that a stale copy, or an id seen for the first time, is
            // overwritten or inserted in one step.
            await _store.UpsertCimdClientAsync(record);

            return (new ResolvedClient
            {
                ClientId = clientId,
                ClientIdHash = hash,
                Kind = "CIMD",
                Name = validation.ClientName,
                RedirectUris = validation.RedirectUris
            }, (string)null);
        }

        /// <summary>Creates a dynamic client.</summary>
        public async Task<(ResolvedClient, string)> RegisterAsync(JObject request, McpAccessSettings settings)
        {
            // The request is validated before an id is created, so invalid requests consume
            // nothing.
            ClientMetadataValidationResult validation = ClientMetadata.ValidateRegistration(request);
            if (!validation.IsValid)
            {
                return ((ResolvedClient)null, validation.Error);
            }

            // A random id that happens to match a configured static id is refused, because
            // ResolveAsync would reject that pair as a collision anyway.
            string clientId = "mcp-" + SignedTokenHelper.CreateRandomToken(18);
            if (settings.FindStaticClient(clientId) != null)
            {
                return ((ResolvedClient)null, "The client id is not available.");
            }

            byte[] hash = Hash(clientId);
            // MetadataJson keeps the raw request only when it serializes to at most 16384
            // characters; larger requests store null.
            var record = new OAuthClientRecord
            {
                ClientIdHash = hash,
                ClientId = clientId,
                Kind = "Dynamic",
                ClientName = validation.ClientName,
                RedirectUrisJson = JsonConvert.SerializeObject(validation.RedirectUris),
                MetadataJson = request.ToString(Formatting.None).Length > 16384 ? null : request.ToString(Formatting.None)
            };

            // The store enforces the MaxDynamicClients cap, and a false return means the insert
            // was refused.
            if (!await _store.TryInsertDynamicClientAsync(record, settings.MaxDynamicClients))
            {
                return ((ResolvedClient)null, "The server does not accept more client registrations right now.");
            }

            return (new ResolvedClient
            {
                ClientId = clientId,
                ClientIdHash = hash,
                Kind = "Dynamic",
                Name = validation.ClientName,
                RedirectUris = validation.RedirectUris
            }, (string)null);
        }

        /// <summary>
        /// The cacheUntil value inside the wrapper takes precedence. If the value is missing or
        /// unparsable, staleness falls back to MetadataFetchedAt plus MinCache, and a row with
        /// neither is always stale.
        /// </summary>
        private static bool IsStale(OAuthClientRecord record)
        {
            try
            {
                JObject wrapper = string.IsNullOrEmpty(record.MetadataJson) ? null : JObject.Parse(record.MetadataJson);
                if (wrapper?["cacheUntil"] != null &&
                    DateTime.TryParse((string)wrapper["cacheUntil"], null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime until))
                {
                    // The parsed value is converted to UTC so that it compares correctly against
                    // UtcNow.
                    return until.ToUniversalTime() <= DateTime.UtcNow;
                }
            }
            catch (JsonException)
            {
                // Fall back to the fetch time.
            }

            return !record.MetadataFetchedAt.HasValue ||
                   record.MetadataFetchedAt.Value + ClientIdMetadataDocumentFetcher.MinCache <= DateTime.UtcNow;
        }

        /// <summary>
        /// Redirect JSON that is unparsable or holds a literal null becomes an empty list, so the
        /// client resolves with no registered redirect URIs instead of throwing.
        /// </summary>
        private static ResolvedClient FromRecord(OAuthClientRecord record, byte[] hash)
        {
            List<string> redirectUris;
            try
            {
                redirectUris = JsonConvert.DeserializeObject<List<string>>(record.RedirectUrisJson) ?? new List<string>();
            }
            catch (JsonException)
            {
                redirectUris = new List<string>();
            }

            return new ResolvedClient
            {
                ClientId = record.ClientId,
                ClientIdHash = hash,
                Kind = record.Kind,
                Name = record.ClientName,
                RedirectUris = redirectUris
            };
        }
    }
}
