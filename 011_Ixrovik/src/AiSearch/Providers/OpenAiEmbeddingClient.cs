/*
 * Talks to an OpenAI-style embeddings API over HTTP, both synchronously and through its batch
 * workflow of file upload, batch creation, status polling and result download. The constructor
 * resolves credentials and the base URL once, and all the rest runs through CreateHttpClientAsync,
 * which gives each call its own bearer-authenticated HttpClient. Synchronous calls send one
 * request and map the returned vectors back to input positions by their index field. Batch calls
 * write one JSON line per staged request, tagged with a custom id, and ParseCustomId later reads
 * the item, language and content hash back out of that id in each result line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Search;
using Ixrovik.Settings;

using Newtonsoft.Json.Linq;
using Ixrovik.Content;
using Ixrovik.DependencyInjection;

namespace Ixrovik.AiSearch.Providers
{
        /// <summary>
        /// Implements both the single-call and the batch embedding contracts. It keeps no HTTP
        /// connection between calls, so its only state is the token provider, the base URL and the
        /// trace log set in the constructor.
        /// </summary>
        public class OpenAiEmbeddingClient : IBatchEmbeddingClient, IEmbeddingClient, IDisposable
        {
                /// <summary>
                /// Built once in the constructor from the resolved credentials and asked for a
                /// token each time a request client is created.
                /// </summary>
                private readonly AiProviderAccessTokenProvider _accessTokenProvider;
                /// <summary>
                /// Root URL with no trailing slash, passed to ProviderEndpointUrl.Build together
                /// with a relative path for every request.
                /// </summary>
                private readonly string _baseUrl;
                private readonly ITraceLog _traceLog;
                /// <summary>
                /// Set by Dispose(bool) so that a second Dispose call returns at once.
                /// </summary>
                private bool _disposed;

                /// <summary>
                /// Throws ArgumentNullException on a null endpoint. The other settings may be null,
                /// since each one falls back field by field as described below.
                /// </summary>
                public OpenAiEmbeddingClient(AiProviderConfig endpoint, ITraceLog traceLog)
                {
                        if (endpoint == null)
                                throw new ArgumentNullException(nameof(endpoint));

                        // The service locator may be unset or may not register a resolver. Either
                        // way credentials ends up null, and every value then comes straight from
                        // the endpoint config.
                        var resolver = ServiceLocator.ServiceProvider?.GetService<IAiProviderSecretResolver>();
                        var credentials = resolver?.Resolve(endpoint);
                        // Each field falls back on its own: a resolver result with an ApiKey but
                        // no ClientId still takes ClientId from the endpoint config.
                        string apiKey = credentials?.ApiKey ?? endpoint.ApiKey;
                        string clientId = credentials?.ClientId ?? endpoint.ClientId;
                        string clientSecret = credentials?.ClientSecret ?? endpoint.ClientSecret;
                        string authUrl = credentials?.AuthUrl ?? endpoint.AuthUrl;
                        string scope = credentials?.Scope ?? endpoint.Scope;
                        // The public API root is used only when neither the resolver nor the
                        // config gives a base URL. TrimEnd removes every trailing slash, so
                        // ".../v1//" becomes ".../v1".
                        _baseUrl = (credentials?.BaseUrl ?? endpoint.ApiBaseUrl ?? "https://api.openai.com/v1").TrimEnd('/');

                        // Goes through TraceLogAccess so the token provider below receives the
                        // resolved log rather than the raw argument.
                        _traceLog = TraceLogAccess.Resolve(traceLog);

                        _accessTokenProvider = new AiProviderAccessTokenProvider(
                                apiKey,
                                clientId,
                                clientSecret,
                                authUrl,
                                scope,
                                _traceLog);
                }

                        /// <summary>
                        /// Single-input wrapper over the batch call. It shares that call's HTTP
                        /// path and its error handling.
                        /// </summary>
                        public async Task<float[]> CreateEmbeddingAsync(string input, string model, int? dimensions = null)
                        {
                                // Blank or whitespace-only text is rejected here. The batch method
                                // does not check individual entries.
                                if (string.IsNullOrWhiteSpace(input))
                                        throw new ArgumentException("Input cannot be empty", nameof(input));

                                var result = await CreateEmbeddingsBatchAsync(new[] { input }, model, dimensions);
                                // When the response has no data array, the batch call returns null
                                // slots, so this can return null rather than an empty array.
                                return result.Length > 0 ? result[0] : Array.Empty<float>();
                        }

                        /// <summary>
                        /// Sends all inputs in one POST and returns one vector per input, in input
                        /// order. A null or empty list throws before any request is made.
                        /// </summary>
                        public async Task<float[][]> CreateEmbeddingsBatchAsync(IList<string> inputs, string model, int? dimensions = null)
                        {
                                if (inputs == null || inputs.Count == 0)
                                        throw new ArgumentException("Inputs cannot be empty", nameof(inputs));

                                // The using block disposes the per-call client, and its timeout of
                                // 30 seconds covers the whole request.
                                using (var client = await CreateHttpClientAsync())
                                {
                                        var requestBody = EmbeddingRequestPayload.CreateBody(model, inputs, dimensions);
                                        // The cast requires CreateBody to return a
                                        // Dictionary<string, object>. Any other type throws
                                        // InvalidCastException here.
                                        var sendObj = (Dictionary<string, object>)requestBody;

                                        var content = new StringContent(
                                                JsonConvert.SerializeObject(sendObj),
                                                Encoding.UTF8,
                                                "application/json");

                                        var requestUrl = ProviderEndpointUrl.Build(_baseUrl, "embeddings", model);
                                        // HTTP-level failures such as a timeout or a refused
                                        // connection are thrown by PostAsync. Only non-success
                                        // status codes reach the check below.
                                        var response = await client.PostAsync(requestUrl, content);
                                        // The body is read before the status check so the failure
                                        // message can include the provider's error text.
                                        var responseContent = await response.Content.ReadAsStringAsync();

                                        // The exception message carries the status, the body and
                                        // the request URL.
                                        if (!response.IsSuccessStatusCode)
                                                throw new Exception($"Failed to create embeddings: {response.StatusCode} - {responseContent} (URL: {requestUrl})");

                                        dynamic result = JsonConvert.DeserializeObject(responseContent);
                                        // result?.data is null both for a JSON null body and for a
                                        // body without a data property.
                                        var data = result?.data;

                                        // Early exit: this array is never filled, so every slot is
                                        // null rather than empty.
                                        if (data == null)
                                                return new float[inputs.Count][];

                                        // Slots are keyed by each item's index and not by its
                                        // position in the response, so out-of-order items still
                                        // land on their own input.
                                        var embeddings = new float[inputs.Count][];
                                        foreach (var item in data)
                                        {
                                                int index = (int)item.index;
                                                var embeddingObj = item.embedding;
                                                // An index outside 0..Count-1 is skipped. A
                                                // duplicate index overwrites the earlier vector.
                                                if (embeddingObj != null && index >= 0 && index < inputs.Count)
                                                {
                                                        var embeddingList = new List<float>();
                                                        // Each JSON number is cast to float, so double
                                                        // precision values are narrowed.
                                                        foreach (var val in embeddingObj)
                                                        {
                                                                embeddingList.Add((float)val);
                                                        }
                                                        embeddings[index] = embeddingList.ToArray();
                                                }
                                        }

                                        // Fill nulls with empty arrays
                                        for (int i = 0; i < embeddings.Length; i++)
                                        {
                                                // Inputs that got no item, or an item without an
                                                // embedding, end up as empty arrays. For 3 inputs
                                                // with items for indexes 0 and 2, slot 1 becomes
                                                // Array.Empty<float>().
                                                if (embeddings[i] == null)
                                                        embeddings[i] = Array.Empty<float>();
                                        }

                                        return embeddings;
                                }
                        }

                        #region Batch API

                        /// <summary>
                        /// Runs two dependent POSTs: the JSONL upload returns a file id, and the
                        /// batch creation uses that id. Returns both ids so the caller can poll the
                        /// batch and later delete the file.
                        /// </summary>
                        public async Task<(string inputFileId, string batchId)> UploadAndSubmitBatchAsync(
                                IEnumerable<StagedEmbeddingRequest> requests,
                                string rebuildId,
                                string model,
                                int? dimensions = null)
                        {
                                // The sequence is enumerated once. A null sequence throws from
                                // ToList, and an empty one throws ArgumentException before any
                                // request.
                                var requestList = requests.ToList();
                                if (requestList.Count == 0)
                                        throw new ArgumentException("No requests to process", nameof(requests));

                                var sb = new StringBuilder();
                                // Writes one JSON object per line. AppendLine ends each line with
                                // Environment.NewLine, and the download parser below splits on
                                // '\n'.
                                foreach (var req in requestList)
                                {
                                        // The custom id is the only link between a result line and
                                        // its staged request, since ParseCustomId reads it back
                                        // out of the output.
                                        var customId = EmbeddingBatchCorrelation.CreateCustomId(req);

                                        var jsonObj = EmbeddingRequestPayload.CreateBatchRequest(
                                                customId,
                                                model,
                                                req.TextContent,
                                                dimensions);

                                        sb.AppendLine(JsonConvert.SerializeObject(jsonObj));
                                }

                                // The whole JSONL document is held in memory as one string and
                                // then encoded to UTF-8 bytes for the upload.
                                var jsonlContent = sb.ToString();

                                // One client and one access token serve both the upload and the
                                // batch creation.
                                using (var client = await CreateHttpClientAsync())
                                {
                                        // Step 1: Upload the file
                                        string fileId;
                                        using (var formContent = new MultipartFormDataContent())
                                        {
                                                var fileContent = new ByteArrayContent(Encoding.UTF8.GetBytes(jsonlContent));
                                                // The uploaded part is labelled application/json
                                                // even though its content is JSON lines.
                                                fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                                                // The file name embeds rebuildId, which makes the
                                                // file recognisable in ListFilesAsync results.
                                                formContent.Add(fileContent, "file", $"embedding_batch_{rebuildId}.jsonl");
                                                // The purpose field marks the file as batch input,
                                                // as the batch creation below requires.
                                                formContent.Add(new StringContent("batch"), "purpose");

                                                var response = await client.PostAsync(
                                                        ProviderEndpointUrl.Build(_baseUrl, "files", model),
                                                        formContent);
                                                var responseContent = await response.Content.ReadAsStringAsync();

                                                // A failed upload throws before any batch exists, so
                                                // nothing else has been created yet.
                                                if (!response.IsSuccessStatusCode)
                                                        throw new Exception($"Failed to upload file to OpenAI: {response.StatusCode} - {responseContent}");

                                                dynamic result = JsonConvert.DeserializeObject(responseContent);
                                                // The id is read through dynamic, so a success body
                                                // without an id gives a null fileId.
                                                fileId = (string)result.id;
                                        }

                                        // Step 2: Create the batch
                                        var batchBody = new { input_file_id = fileId, endpoint = "/v1/embeddings", completion_window = "24h" };
                                        // The batch targets the embeddings endpoint with a 24h
                                        // completion window and the uploaded file as its input. A
                                        // batch failure below throws after the file is already
                                        // uploaded, and the exception does not carry fileId.
                                        var batchContent = new StringContent(
                                                JsonConvert.SerializeObject(batchBody),
                                                Encoding.UTF8,
                                                "application/json");

                                        var batchResponse = await client.PostAsync(
                                                ProviderEndpointUrl.Build(_baseUrl, "batches", model),
                                                batchContent);
                                        var batchResponseContent = await batchResponse.Content.ReadAsStringAsync();

                                        if (!batchResponse.IsSuccessStatusCode)
                                                throw new Exception($"Failed to create batch in OpenAI: {batchResponse.StatusCode} - {batchResponseContent}");

                                        dynamic batchResult = JsonConvert.DeserializeObject(batchResponseContent);
                                        // Returned next to fileId. The batch id is what
                                        // GetBatchStatusAsync and DeleteBatchAsync take.
                                        string batchId = (string)batchResult.id;

                                        return (fileId, batchId);
                                }
                        }

                        /// <summary>
                        /// One GET of the batch object, mapped to BatchStatus. Non-success status
                        /// codes throw with the response body.
                        /// </summary>
                        public async Task<BatchStatus> GetBatchStatusAsync(string batchId)
                        {
                                using (var client = await CreateHttpClientAsync())
                                {
                                        var response = await client.GetAsync(
                                                ProviderEndpointUrl.Build(_baseUrl, $"batches/{batchId}", null));
                                        var responseContent = await response.Content.ReadAsStringAsync();

                                        if (!response.IsSuccessStatusCode)
                                                throw new Exception($"Failed to get batch status from OpenAI: {response.StatusCode} - {responseContent}");

                                        var json = JObject.Parse(responseContent);
                                        // The limit of 1 keeps only the first usable error
                                        // message, which is all BatchStatus holds.
                                        var errorMessages = ExtractErrorMessages(json["errors"], 1);

                                        // Missing fields stay null. The counts are nullable, so a
                                        // response without request_counts leaves all three null
                                        // rather than 0.
                                        return new BatchStatus
                                        {
                                                Status = (string)json["status"],
                                                OutputFileId = (string)json["output_file_id"],
                                                ErrorFileId = (string)json["error_file_id"],
                                                ErrorMessage = errorMessages.FirstOrDefault(),
                                                CompletedCount = (int?)json["request_counts"]?["completed"],
                                                FailedCount = (int?)json["request_counts"]?["failed"],
                                                TotalCount = (int?)json["request_counts"]?["total"]
                                        };
                                }
                        }

                        /// <summary>
                        /// Fetches the raw content of an output file and parses it line by line.
                        /// Lines that fail to parse are dropped rather than thrown.
                        /// </summary>
                        public async Task<IList<EmbeddingResult>> DownloadBatchResultsAsync(string outputFileId)
                        {
                                using (var client = await CreateHttpClientAsync())
                                {
                                        var response = await client.GetAsync(
                                                ProviderEndpointUrl.Build(_baseUrl, $"files/{outputFileId}/content", null));

                                        // The body is not read before this check, so the exception
                                        // gives only the status code.
                                        if (!response.IsSuccessStatusCode)
                                                throw new Exception($"Failed to download file from OpenAI: {response.StatusCode}");

                                        var jsonl = await response.Content.ReadAsStringAsync();
                                        return ParseEmbeddingsFromJsonl(jsonl);
                                }
                        }

                        /// <summary>
                        /// Returns up to limit batches from one page of the listing. Missing counts
                        /// become 0, and timestamps are read as Unix seconds.
                        /// </summary>
                        public async Task<IList<ProviderBatchInfo>> ListBatchesAsync(int limit = 100)
                        {
                                using (var client = await CreateHttpClientAsync())
                                {
                                        var response = await client.GetAsync(
                                                ProviderEndpointUrl.Build(_baseUrl, $"batches?limit={limit}", null));
                                        var responseContent = await response.Content.ReadAsStringAsync();

                                        if (!response.IsSuccessStatusCode)
                                                throw new Exception($"Failed to list batches from OpenAI: {response.StatusCode} - {responseContent}");

                                        var json = JObject.Parse(responseContent);
                                        var batches = new List<ProviderBatchInfo>();
                                        // Unix epoch in UTC. Provider timestamps are seconds added
                                        // to it, so 86400 gives one day after the epoch.
                                        var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

                                        // A response without a data array yields an empty list
                                        // rather than an exception.
                                        if (json["data"] is JArray dataArray)
                                        {
                                                foreach (var item in dataArray)
                                                {
                                                        // Up to five error messages are kept per batch. The
                                                        // first also fills ErrorMessage.
                                                        var errorMessages = ExtractErrorMessages(item["errors"], 5);
                                                        // A missing created_at maps to the epoch itself, and
                                                        // a missing or null completed_at maps to a null
                                                        // CompletedAt.
                                                        batches.Add(new ProviderBatchInfo
                                                        {
                                                                BatchId = (string)item["id"],
                                                                InputFileId = (string)item["input_file_id"],
                                                                OutputFileId = (string)item["output_file_id"],
                                                                ErrorFileId = (string)item["error_file_id"],
                                                                Status = (string)item["status"],
                                                                RequestCount = (int?)item["request_counts"]?["total"] ?? 0,
                                                                CompletedCount = (int?)item["request_counts"]?["completed"] ?? 0,
                                                                FailedCount = (int?)item["request_counts"]?["failed"] ?? 0,
                                                                CreatedAt = epoch.AddSeconds((long?)item["created_at"] ?? 0),
                                                                CompletedAt = (long?)item["completed_at"] != null
                                                                        ? epoch.AddSeconds((long)item["completed_at"])
                                                                        : (DateTime?)null,
                                                                ErrorMessage = errorMessages.FirstOrDefault(),
                                                                FirstErrors = errorMessages
                                                        });
                                                }
                                        }

                                        return batches;
                                }
                        }

                        /// <summary>
                        /// Returns false without a request for a null or empty id. Otherwise it
                        /// reports the status code as a bool, so a provider-side refusal does not
                        /// throw, but transport errors still do.
                        /// </summary>
                        public async Task<bool> DeleteFileAsync(string fileId)
                        {
                                if (string.IsNullOrEmpty(fileId))
                                        return false;

                                using (var client = await CreateHttpClientAsync())
                                {
                                        var response = await client.DeleteAsync(
                                                ProviderEndpointUrl.Build(_baseUrl, "files/" + fileId, null));
                                        return response.IsSuccessStatusCode;
                                }
                        }

                        /// <summary>
                        /// Same contract as DeleteFileAsync, applied to the batches path.
                        /// </summary>
                        public async Task<bool> DeleteBatchAsync(string batchId)
                        {
                                if (string.IsNullOrEmpty(batchId))
                                        return false;

                                using (var client = await CreateHttpClientAsync())
                                {
                                        var response = await client.DeleteAsync(
                                                ProviderEndpointUrl.Build(_baseUrl, "batches/" + batchId, null));
                                        return response.IsSuccessStatusCode;
                                }
                        }

                        /// <summary>
                        /// Lists up to limit files with their id, name and creation time. A missing
                        /// created_at becomes the epoch.
                        /// </summary>
                        public async Task<IList<ProviderFileInfo>> ListFilesAsync(int limit = 100)
                        {
                                using (var client = await CreateHttpClientAsync())
                                {
                                        var response = await client.GetAsync(
                                                ProviderEndpointUrl.Build(_baseUrl, $"files?limit={limit}", null));
                                        var responseContent = await response.Content.ReadAsStringAsync();

                                        if (!response.IsSuccessStatusCode)
                                                throw new Exception($"Failed to list files from OpenAI: {response.StatusCode} - {responseContent}");

                                        var json = JObject.Parse(responseContent);
                                        var files = new List<ProviderFileInfo>();
                                        var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

                                        // As in ListBatchesAsync, a body without a data array
                                        // gives an empty list.
                                        if (json["data"] is JArray dataArray)
                                        {
                                                foreach (var item in dataArray)
                                                {
                                                        files.Add(new ProviderFileInfo
                                                        {
                                                                Id = (string)item["id"],
                                                                Filename = (string)item["filename"],
                                                                CreatedAt = epoch.AddSeconds((long?)item["created_at"] ?? 0)
                                                        });
                                                }
                                        }

                                        return files;
                                }
                        }

                        #endregion

                        #region Helper Methods

                        /// <summary>
                        /// Every caller disposes the client it gets back. A token is requested on
                        /// each call, and a failing token request throws before any HTTP request is
                        /// sent.
                        /// </summary>
                        private async Task<HttpClient> CreateHttpClientAsync()
                        {
                                // The 30-second timeout applies to every request, including file
                                // uploads and downloads.
                                var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                                var accessToken = await _accessTokenProvider.GetAccessTokenAsync();
                                // The header is set on the client, so every request sent through
                                // it carries the same bearer token.
                                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
                                return client;
                        }

                        /// <summary>
                        /// Turns an errors token into at most max messages. An object with a data
                        /// array gives that array's non-blank message strings, and any other
                        /// non-null token is kept whole as one raw string.
                        /// </summary>
                        private static List<string> ExtractErrorMessages(JToken errorsToken, int max)
                        {
                                var messages = new List<string>();
                                // A missing or JSON-null errors value gives an empty list.
                                if (errorsToken == null || errorsToken.Type == JTokenType.Null)
                                        return messages;

                                // Only an object's data property is inspected. An array or a
                                // primitive at the top level falls through to the raw-string
                                // branch.
                                var dataArray = (errorsToken.Type == JTokenType.Object
                                        ? errorsToken["data"]
                                        : null) as JArray;

                                // A data array with no usable messages returns an empty list and
                                // does not fall back to the raw text.
                                if (dataArray != null)
                                {
                                        foreach (var error in dataArray)
                                        {
                                                string message = (string)error?["message"];
                                                // Blank messages are skipped and do not count toward
                                                // max.
                                                if (!string.IsNullOrWhiteSpace(message))
                                                {
                                                        messages.Add(message);
                                                        // Checked after the add, so with max 1 the loop
                                                        // stops at the first non-blank message.
                                                        if (messages.Count >= max)
                                                                break;
                                                }
                                        }

                                        return messages;
                                }

                                // Fallback for any other shape: the token's JSON text becomes the
                                // only message, for example an object with no data array.
                                string raw = errorsToken.ToString();
                                if (!string.IsNullOrWhiteSpace(raw))
                                        messages.Add(raw);

                                return messages;
                        }

                        private static string ToHex(byte[] bytes)
                        {
                                if (bytes == null) return null;
                                var sb = new StringBuilder(bytes.Length * 2);
                                for (int i = 0; i < bytes.Length; i++)
                                        sb.Append(bytes[i].ToString("x2"));
                                return sb.ToString();
                        }

                        /// <summary>
                        /// Decodes lowercase or uppercase hex pairs into bytes, so "0aff" gives
                        /// {0x0a, 0xff}. Null, empty or odd-length input gives null, and a non-hex
                        /// pair makes Convert.ToByte throw FormatException.
                        /// </summary>
                        private static byte[] HexToBytes(string hex)
                        {
                                if (string.IsNullOrEmpty(hex)) return null;
                                if (hex.Length % 2 != 0) return null;

                                // Each output byte takes two characters, so the length is half the
                                // string's length.
                                var bytes = new byte[hex.Length / 2];
                                for (int i = 0; i < bytes.Length; i++)
                                        bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                                return bytes;
                        }

                        /// <summary>
                        /// Parses batch output, one JSON object per line, into results keyed by
                        /// custom id. Each line is handled on its own, so one bad line does not
                        /// stop the others.
                        /// </summary>
                        private static IList<EmbeddingResult> ParseEmbeddingsFromJsonl(string jsonl)
                        {
                                var results = new List<EmbeddingResult>();
                                // Null or blank content gives an empty list.
                                if (string.IsNullOrWhiteSpace(jsonl))
                                        return results;

                                // Empty entries are removed, so a trailing newline adds no result.
                                // A trailing '\r' from CRLF text is left on the line for the JSON
                                // parser to skip as whitespace.
                                var lines = jsonl.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (var line in lines)
                                {
                                        // Any exception on a line, including malformed JSON or a
                                        // FormatException from HexToBytes, drops only that line.
                                        try
                                        {
                                                dynamic json = JsonConvert.DeserializeObject(line);
                                                string customId = (string)json?.custom_id;
                                                float[] embedding = null;
                                                // Only the first entry of the response's data array
                                                // is read, matching one input per batch request
                                                // line.
                                                var embeddingObj = json?.response?.body?.data?[0]?.embedding;

                                                // Embedding stays null when the line has no response
                                                // body, for example a failed request.
                                                if (embeddingObj != null)
                                                {
                                                        var embeddingList = new List<float>();
                                                        foreach (var val in embeddingObj)
                                                        {
                                                                embeddingList.Add((float)val);
                                                        }
                                                        embedding = embeddingList.ToArray();
                                                }

                                                // Lines without a custom_id are dropped, since they
                                                // cannot be matched to a staged request.
                                                if (!string.IsNullOrEmpty(customId))
                                                {
                                                        var parsed = ParseCustomId(customId);
                                                        // Set even when null, so a result can carry an error
                                                        // and no vector.
                                                        parsed.Embedding = embedding;

                                                        // Check for error
                                                        if (json?.error != null)
                                                        {
                                                                // Only the message text of the line's error object
                                                                // is kept.
                                                                parsed.Error = (string)json.error.message;
                                                        }

                                                        results.Add(parsed);
                                                }
                                        }
                                        catch
                                        {
                                                // Continue parsing remaining lines
                                        }
                                }

                                return results;
                        }

                        /// <summary>
                        /// Reads two underscore-separated layouts:
                        /// "rb_..._item_&lt;guid&gt;_&lt;language&gt;" and
                        /// "item_&lt;guid&gt;_&lt;language&gt;", each optionally ending in
                        /// "_h_&lt;hex hash&gt;". Ids that match neither layout come back with only
                        /// CustomId set.
                        /// </summary>
                        private static EmbeddingResult ParseCustomId(string customId)
                        {
                                var result = new EmbeddingResult { CustomId = customId };

                                // Splitting on '_' works for the GUID because a parsed GUID's text
                                // contains hyphens, not underscores.
                                var parts = customId.Split('_');

                                // The rb layout needs at least five parts, so "rb_x_item_<guid>"
                                // alone with no language part does not qualify.
                                if (parts.Length >= 5 && parts[0] == "rb")
                                {
                                        // Only the first "item" part counts. If it is missing,
                                        // IndexOf returns -1, which fails the check below.
                                        int itemIdx = Array.IndexOf(parts, "item");
                                        // The check itemIdx > 1 needs at least one part between
                                        // "rb" and "item". For "rb_R1_item_<guid>_en-US", itemIdx
                                        // is 2 and parts[3] must parse as a GUID.
                                        if (itemIdx > 1 && itemIdx + 1 < parts.Length && Guid.TryParse(parts[itemIdx + 1], out Guid itemId))
                                        {
                                                result.ItemId = itemId;
                                                // The parts after the GUID are joined back together,
                                                // so a language written with underscores survives
                                                // the split.
                                                string remainder = string.Join("_", parts.Skip(itemIdx + 2));
                                                // LastIndexOf finds the final hash marker. In
                                                // "zh_h_h_ab12" it is at 4, so Language is "zh_h"
                                                // and the hash hex is "ab12".
                                                int hashIdx = remainder.LastIndexOf("_h_");
                                                if (hashIdx >= 0)
                                                {
                                                        result.Language = remainder.Substring(0, hashIdx);
                                                        // The text after the three-character marker. For
                                                        // "en_h_" this is empty, and HexToBytes then returns
                                                        // null.
                                                        string hashHex = remainder.Substring(hashIdx + 3);
                                                        // Odd-length hex gives a null hash, while a non-hex
                                                        // character throws and causes the whole line to be
                                                        // dropped by the caller.
                                                        result.ContentHash = HexToBytes(hashHex);
                                                }
                                                else
                                                {
                                                        // Without a hash marker the whole remainder is the
                                                        // language and ContentHash stays null.
                                                        result.Language = remainder;
                                                }
                                        }
                                }
                                else if (parts.Length >= 3 && parts[0] == "item")
                                {
                                        // Same parsing as the rb branch with the GUID fixed at
                                        // part 1. For "item_<guid>_en_h_ab12", remainder is
                                        // "en_h_ab12", giving Language "en" and ContentHash {0xab,
                                        // 0x12}.
                                        if (Guid.TryParse(parts[1], out Guid itemId))
                                        {
                                                result.ItemId = itemId;
                                                // Parts after the GUID are rejoined so an underscore
                                                // inside the language or before the hash is kept.
                                                string remainder = string.Join("_", parts.Skip(2));
                                                int hashIdx = remainder.LastIndexOf("_h_");
                                                if (hashIdx >= 0)
                                                {
                                                        result.Language = remainder.Substring(0, hashIdx);
                                                        string hashHex = remainder.Substring(hashIdx + 3);
                                                        result.ContentHash = HexToBytes(hashHex);
                                                }
                                                else
                                                {
                                                        result.Language = remainder;
                                                }
                                        }
                                }

                                return result;
                        }

                        #endregion

                        /// <summary>
                        /// Standard dispose pattern. Each request already disposes its own
                        /// HttpClient, so disposal here only sets the flag.
                        /// </summary>
                        public void Dispose()
                        {
                                Dispose(true);
                                GC.SuppressFinalize(this);
                        }

                        protected virtual void Dispose(bool disposing)
                        {
                                // Makes repeated Dispose calls harmless. Only the first call sets
                                // the flag.
                                if (_disposed) return;
                                _disposed = true;
                        }
                }
}
