/*
 * Parses and runs an agent tool that describes one image. The arguments contract accepts only a
 * strict JSON object with a coordinate-version marker and an exact store, item GUID, language and
 * version, plus an optional field. The function resolves that coordinate to an image media row,
 * opens its binary, and scales it to base64. It sends the image with a short prompt to a chat
 * model chosen from the agent profile. The description is returned as the message, and the
 * resolved media identity and dimensions are returned as JSON alongside it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Ai.Clients;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Services;
using Ixrovik.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Parses the arguments of the image description tool.
    /// </summary>
    public static class GetImageDescriptionArgumentsContract
    {
        /// <summary>
        /// Tool name used in the generic parse error text.
        /// </summary>
        public const string ToolName = "get-image-description";
        /// <summary>
        /// The only coordinate marker value TryParse accepts.
        /// </summary>
        public const int CurrentCoordinateVersion = 1;

        public sealed class Arguments
        {
            public int CoordinateVersion { get; set; }
            public string Store { get; set; }
            public Guid ItemId { get; set; }
            public string Field { get; set; }
            public string Language { get; set; }
            public int Version { get; set; }
        }

        public static bool TryParse(string json, out Arguments parsed, out string error)
        {
            parsed = null;
            // The general error is set first so that malformed JSON, unknown properties or a wrong
            // marker return it; later checks overwrite it with a specific reason.
            error = ToolName + " requires coordinateVersion 1 and an exact store/item/language/version coordinate; legacy default-store and path calls are inactive";
            JObject obj;
            try
            {
                // Duplicate property names make the parse fail, so a property cannot be given
                // twice with different values.
                obj = JObject.Parse(json, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            }
            catch
            {
                // Any parse exception ends in the general error set above.
                return false;
            }

            // One property outside the six allowed names rejects the whole call; names are matched
            // case-sensitively.
            if (!Only(obj, "coordinateVersion", "store", "itemId", "field", "language", "version"))
                return false;
            var marker = obj["coordinateVersion"];
            // The marker must be a JSON integer whose text is exactly "1"; the string "1" or the
            // float 1.0 is rejected.
            if (marker == null || marker.Type != JTokenType.Integer || marker.ToString() != CurrentCoordinateVersion.ToString())
                return false;

            var store = ExactString(obj, "store");
            // The store must be a string of at most 450 characters, not blank, with no surrounding
            // whitespace and no NUL character.
            if (!ExactIdentity(store, 450))
            {
                error = "An exact content store identity is required";
                return false;
            }
            Guid itemId;
            // Only an untrimmed string that parses to a non-empty GUID passes; paths fail here.
            if (!TryExactGuid(ExactString(obj, "itemId"), out itemId))
            {
                error = "An exact item GUID is required; paths and names are not accepted";
                return false;
            }
            var language = ExactString(obj, "language");
            // The "*" wildcard is refused, so exactly one language is addressed.
            if (!ExactIdentity(language, 50) || language == "*")
            {
                error = "An exact item language is required";
                return false;
            }
            int version;
            // The version is required and must be a JSON integer from 0 to int.MaxValue; -1,
            // 3000000000 or the string "2" are rejected.
            if (!TryNonnegativeInteger(obj["version"], out version))
            {
                error = "An exact nonnegative item version is required";
                return false;
            }
            // The field may be left out, but when present it must be a string passing the identity
            // check; an explicit null has token type Null and is rejected.
            bool hasField = obj.TryGetValue("field", StringComparison.Ordinal, out JToken fieldToken);
            var field = ExactString(obj, "field");
            if (hasField && (fieldToken.Type != JTokenType.String || !ExactIdentity(field, 450)))
            {
                error = "field must be an exact non-empty field name or ID when supplied";
                return false;
            }

            // parsed is assigned only on success; on every failure path it stays null.
            parsed = new Arguments
            {
                CoordinateVersion = CurrentCoordinateVersion,
                Store = store,
                ItemId = itemId,
                Field = field,
                Language = language,
                Version = version
            };
            error = null;
            return true;
        }

        /// <summary>
        /// Ordinal name matching means "ItemId" counts as an unknown property.
        /// </summary>
        private static bool Only(JObject value, params string[] allowed)
        {
            return value.Properties().All(property => allowed.Contains(property.Name, StringComparer.Ordinal));
        }

        /// <summary>
        /// Returns null for an absent or non-string token; numbers are not converted to text.
        /// </summary>
        private static string ExactString(JObject value, string name)
        {
            var token = value[name];
            if (token == null || token.Type != JTokenType.String)
                return null;
            return (string)token;
        }

        private static bool ExactIdentity(string value, int maximumLength)
        {
            return !string.IsNullOrWhiteSpace(value) && value.Length <= maximumLength && value == value.Trim() && value.IndexOf('\0') < 0;
        }

        /// <summary>
        /// Requiring value == value.Trim() rejects a GUID with surrounding spaces, and Guid.Empty
        /// is refused as an identity.
        /// </summary>
        private static bool TryExactGuid(string value, out Guid id)
        {
            id = Guid.Empty;
            return !string.IsNullOrWhiteSpace(value) && value == value.Trim() && Guid.TryParse(value, out id) && id != Guid.Empty;
        }

        /// <summary>
        /// Parsing through long detects values beyond the int range before the cast, so they are
        /// rejected instead of overflowing.
        /// </summary>
        private static bool TryNonnegativeInteger(JToken value, out int parsed)
        {
            parsed = 0;
            if (value != null && value.Type == JTokenType.Integer && long.TryParse(value.ToString(), out long number) && number >= 0L && number <= int.MaxValue)
            {
                parsed = (int)number;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// AI function to get a description of an image from a Media Item or Media Item field
    /// </summary>
    public class GetImageDescriptionFunction : BaseAgentFunction
    {
        /// <summary>
        /// Fixed template id reported through ToolTemplateId.
        /// </summary>
        public static readonly Guid ImageDescriptionToolTemplateId = Guid.Parse("2e3c9b8f-4d5a-4a8a-9c1f-7b2d6a1c3e4f");

        public override Guid ToolTemplateId => ImageDescriptionToolTemplateId;

        public GetImageDescriptionFunction(ITraceLog traceLog) : base(traceLog)
        {
        }

        public override string FunctionName => "get-image-description";

        public override string Description => "Get a description of an image from one exact content coordinate. Supply coordinateVersion 1, exact store, item GUID, language and version. Omit field only when itemId is itself an image media item; otherwise supply the exact image field name or ID. The description is returned in message, with resolved media identity and dimensions in JSON.";

        public override string DefaultFolderName => "Images";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["coordinateVersion"] = new GptFunctionParameter { type = "integer", description = "Required coordinate contract marker. Must be 1." },
                    ["store"] = new GptFunctionParameter { type = "string", description = "Required exact content store identity." },
                    ["itemId"] = new GptFunctionParameter { type = "string", description = "Required exact item GUID. Paths and names are not accepted." },
                    ["field"] = new GptFunctionParameter { type = "string", description = "Exact image field name or ID. Required when itemId is content containing an image field; omit when itemId is itself an image media item." },
                    ["language"] = new GptFunctionParameter { type = "string", description = "Required. Item language (e.g. 'en')." },
                    ["version"] = new GptFunctionParameter { type = "integer", description = "Required exact item version. Zero is accepted only when the provider returns an actual version-zero item; it never means latest." }
                },
                required = new List<string> { "coordinateVersion", "store", "itemId", "language", "version" }
            });
        }

        /// <summary>
        /// Immutable result of resolving a coordinate: the media row's own identity and path, the
        /// scaled image as base64 and its scaled width and height.
        /// </summary>
        internal sealed class QualifiedImageDescriptionSource
        {
            public QualifiedImageDescriptionSource(
                string store,
                System.Guid mediaItemId,
                string language,
                int version,
                string itemPath,
                string base64,
                int width,
                int height)
            {
                Store = store;
                MediaItemId = mediaItemId;
                Language = language;
                Version = version;
                ItemPath = itemPath;
                Base64 = base64;
                Width = width;
                Height = height;
            }
            public string Store { get; }
            public System.Guid MediaItemId { get; }
            public string Language { get; }
            public int Version { get; }
            public string ItemPath { get; }
            public string Base64 { get; }
            public int Width { get; }
            public int Height { get; }
        }

        internal QualifiedImageDescriptionSource ResolveQualifiedImageDescription(
            string store,
            System.Guid itemId,
            string language,
            int version,
            string field)
        {
            var row = MediaFunctionSupport.ResolveImageRowExact(store, itemId, language, version, field);
            if (row == null) return null;
            var medium = ContractAgentMedia.OpenBinary(row);
            // The reference check makes sure the opened binary belongs to the resolved row.
            if (medium == null || !medium.Reference.Equals(row.Stub.Reference)
                || !medium.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return null;
            // The stream is disposed once the scaled base64 and its dimensions have been produced.
            using (var stream = medium.Open())
            {
                if (stream == null) return null;
                string b64 = Ixrovik.ImageSerializer.GetScaledBase64Image(stream, out int w, out int h, 512);
                return new QualifiedImageDescriptionSource(row.StoreId, row.Id,
                    row.Locale, row.Version, row.Path, b64, w, h);
            }
        }

        /// <summary>
        /// Builds the JSON part of the result with the media id in braced form; the base64 image
        /// data is left out.
        /// </summary>
        internal static string SerializeSource(QualifiedImageDescriptionSource source)
        {
            return ToolCallResultSerializer.SerializeObject(new
            {
                store = source.Store,
                mediaItemId = Utils.ContentIdFormat.Braced(source.MediaItemId),
                language = source.Language,
                version = source.Version,
                path = source.ItemPath,
                width = source.Width,
                height = source.Height
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(
            string args,
            string callId,
            bool isComplete,
            AgentFunctionCallContext context,
            User user = null)
        {
            if (!isComplete)
                return null;

            GetImageDescriptionArgumentsContract.Arguments functionArgs;
            string contractError;
            if (!GetImageDescriptionArgumentsContract.TryParse(args, out functionArgs, out contractError))
                return new ToolCallResult { Error = contractError };

            var source = ResolveQualifiedImageDescription(
                functionArgs.Store,
                functionArgs.ItemId,
                functionArgs.Language,
                functionArgs.Version,
                functionArgs.Field);
            // Every resolution failure in ResolveQualifiedImageDescription is reported with this
            // one message.
            if (source == null)
                return new ToolCallResult { Error = "Media item not found" };
            // Serialized before the model call, so the identity JSON is returned even when the
            // provider reports an error.
            string qualifiedResult = SerializeSource(source);

            // A single user message carrying the prompt text and the scaled image as a base64 data
            // URL.
            var message = new List<object> {
                new TextChatContent { Type="text", Text="Please describe the image" },
                new ImageChatContent { Type="image_url", ImageUrl=new ChatUrl { Url="data:image/png;base64," + source.Base64 } },
            };

            var messages = new List<ChatMessage>
                {
                    new ChatMessage
                    {
                        Role = "user",
                        Content = message
                    }
                };

            // Uses the agent's own profile when it names one, otherwise the default profile.
            var profile = (context.Agent != null && context.Agent.ProfileId.HasValue)
                ? AiHelper.GetAgentProfile(context.Agent.ProfileId.Value)
                : AiHelper.GetDefaultAgentProfile();
            if (profile == null)
                return new ToolCallResult { Error = "AI profile not configured" };

            // Model order: the tool item's non-empty model id, then the execution model id with
            // braces trimmed, then the profile's default. An execution id that is unparsable or
            // unknown returns an error rather than falling back.
            AiModel model = null;
            AgentToolConfig toolItem = context.ToolItem;
            if (toolItem != null && toolItem.ModelId.HasValue && toolItem.ModelId.Value != Guid.Empty)
                model = profile.GetModel(toolItem.ModelId.Value);
            if (model == null && !string.IsNullOrWhiteSpace(context.ExecutionModelId))
            {
                Guid executionModelId;
                model = Guid.TryParse(context.ExecutionModelId.Trim().Trim('{', '}'), out executionModelId)
                    ? profile.GetModel(executionModelId)
                    : null;
                if (model == null)
                    return new ToolCallResult { Error = "Execution model not found" };
            }
            if (model == null)
                model = profile.GetModel();
            if (model == null)
                return new ToolCallResult { Error = "AI model not found" };

            var client = ChatGptApiClient.Create(model, TraceLog);
            if (client == null)
                return new ToolCallResult { Error = "Failed to create AI client" };
            // Determinism and seed are copied from the call context to the client.
            client.Deterministic = context.Deterministic;
            client.Seed = context.Seed;
            var response = await client.GetResponse(model, messages);

            if (response != null)
            {
                // Cost is reconciled from the response even when it carries an error or empty
                // content.
                var cost = ProviderCostReconciler.FromResponse(response, model);
                // The provider's own error comes first; otherwise empty or whitespace content
                // counts as a failure; otherwise there is no error.
                string providerError = !string.IsNullOrEmpty(response.Error)
                    ? response.Error
                    : string.IsNullOrWhiteSpace(response.Content)
                        ? "Failed to generate image description"
                        : null;
                // Message is set only on success. The identity JSON, cost and the sum of the four
                // token counters are returned in both cases.
                return new ToolCallResult
                {
                    Json = qualifiedResult,
                    Message = providerError == null ? response.Content : null,
                    Error = providerError,
                    ImageCost = cost.Breakdown.TotalCost,
                    CostKnown = cost.CostKnown,
                    NestedModelTokens = response.NumInputTokens + response.NumOutputTokens +
                        response.NumCachedTokens + response.NumCacheCreationTokens
                };
            }

            // No response at all means no cost can be known.
            return new ToolCallResult { Error = "Failed to generate image description", CostKnown = false };
        }
    }
}
