/*
 * Wraps the OpenAI embeddings HTTP API in two modes: direct calls that embed one or more strings
 * and return vectors in input order, and a batch flow that uploads a JSONL file of requests,
 * creates a batch job, polls its status and downloads the output. Each batch request carries a
 * custom id that packs the rebuild id, item id, language and content hash, and ParseCustomId
 * recovers those fields from output lines so vectors can be matched back to items. The API key and
 * base URL are fixed in the constructor. Every call builds and disposes its own HttpClient. The
 * batch methods fit together as submit, then poll status for an output file id, then download that
 * file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sitecore.Data.Items;
using Ixrovik.Search;

namespace Ixrovik.AiSearch.Providers
{
    /// <summary>
    /// Holds no connection state between calls; only the key, base URL and trace log are shared by
    /// all operations.
    /// </summary>
    public class OpenAiEmbeddingClient : IBatchEmbeddingClient, IEmbeddingClient, IDisposable
    {
        /// <summary>
        /// Sent as a bearer token on every request by CreateHttpClient; the constructor guarantees
        /// it is non-empty.
        /// </summary>
        private readonly string _apiKey;
        /// <summary>
        /// Stored without a trailing slash so the "/embeddings", "/files" and "/batches" paths
        /// appended later never produce a double slash.
        /// </summary>
        private readonly string _baseUrl;
        private readonly ITraceLog _traceLog;
        private bool _disposed;

        /// <summary>
        /// Throws ArgumentNullException for a null item and InvalidOperationException when no API
        /// key can be found from either source.
        /// </summary>
        public OpenAiEmbeddingClient(Item endpointItem, ITraceLog traceLog)
        {
            if (endpointItem == null)
                throw new ArgumentNullException(nameof(endpointItem));

            // The secret resolver is optional: if the service provider or the service is absent,
            // the chain yields null and the item's own fields are used instead.
            var resolver = Sitecore.DependencyInjection.ServiceLocator.ServiceProvider?
                .GetService<Ai.IAiProviderSecretResolver>();
            var credentials = resolver?.Resolve(endpointItem);
            // Each value falls back on its own, so a resolver that supplies a base URL but no key
            // still takes the key from the item's "API Key" field.
            _apiKey = credentials?.ApiKey ?? endpointItem["API Key"];
            // The public OpenAI v1 endpoint is the last resort when neither the resolver nor the
            // item gives a base URL.
            _baseUrl = (credentials?.BaseUrl ?? endpointItem["API Base Url"]) ?? "https://api.openai.com/v1";
            _traceLog = traceLog ?? new DefaultTraceLog();

            if (string.IsNullOrEmpty(_apiKey))
                throw new InvalidOperationException("API Key is required for OpenAI embedding provider");

            _baseUrl = _baseUrl.TrimEnd('/');
        }

        /// <summary>
        /// Create an embedding for a single input using OpenAI API
        /// </summary>
        public async Task<float[]> CreateEmbeddingAsync(string input, string model, int? dimensions = null)
        {
            // Only this single-input path rejects whitespace; the batch method below does not
            // check individual strings.
            if (string.IsNullOrWhiteSpace(input))
                throw new ArgumentException("Input cannot be empty", nameof(input));

            var results = await CreateEmbeddingsBatchAsync(new[] { input }, model, dimensions);
            // The batch call always returns an array sized to its input, so with one input this
            // normally yields results[0], which may be an empty array if the response had no
            // vector for it.
            return results.Length > 0 ? results[0] : Array.Empty<float>();
        }

        /// <summary>
        /// Create embeddings for multiple inputs in a single API call (batch)
        /// </summary>
        public async Task<float[][]> CreateEmbeddingsBatchAsync(IList<string> inputs, string model, int? dimensions = null)
        {
            // A null or empty list is rejected before any HTTP request is made.
            if (inputs == null || inputs.Count == 0)
                throw new ArgumentException("Inputs cannot be empty", nameof(inputs));

            using (var client = CreateHttpClient())
            {
                // The whole list is sent in one request as the "input" array; "float" asks for
                // plain numeric vectors rather than base64.
                var body = new Dictionary<string, object>
                {
                    ["model"] = model,
                    ["input"] = inputs,
                    ["encoding_format"] = "float"
                };

                // "dimensions" is added only when given, so the model's default vector size
                // applies otherwise.
                if (dimensions.HasValue)
                {
                    body["dimensions"] = dimensions.Value;
                }

                var json = JsonConvert.SerializeObject(body);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // A 30-second timeout from CreateHttpClient covers the whole call, so large inputs
                // can fail with a timeout rather than an HTTP error.
                var response = await client.PostAsync($"{_baseUrl}/embeddings", content);
                var responseContent = await response.Content.ReadAsStringAsync();

                // Any non-success status throws with the status code and raw response body
                // included in the message.
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Failed to create embeddings batch: {response.StatusCode} - {responseContent}");
                }

                dynamic result = JsonConvert.DeserializeObject(responseContent);
                // Sized to the input count so each vector lands at the position of the string it
                // came from.
                var results = new float[inputs.Count][];

                // Results may be in different order, need to sort by index
                var dataArray = result?.data;
                if (dataArray == null)
                {
                    // When the response has no "data" array, the returned array has the right
                    // length but its elements are null, not empty arrays as in the normal path
                    // below.
                    return new float[inputs.Count][];
                }

                foreach (var item in dataArray) // dynamic
                {
                    // The response's own "index" field, not the order of items, decides where a
                    // vector goes; for inputs ["a","b"], an item with index 1 fills results[1]
                    // even if it arrives first.
                    int index = (int)item.index;
                    var embeddingArr = item.embedding;
                    // Indices outside 0..inputs.Count-1 and items without an embedding are
                    // ignored; a repeated index overwrites the earlier vector.
                    if (embeddingArr != null && index >= 0 && index < inputs.Count)
                    {
                        var list = new List<float>();
                        foreach (var v in embeddingArr) list.Add((float)v);
                        results[index] = list.ToArray();
                    }
                }

                // Ensure no nulls in results
                for (int i = 0; i < results.Length; i++)
                {
                    // Inputs the response did not cover get an empty array, so callers can test
                    // Length instead of null.
                    if (results[i] == null)
                        results[i] = Array.Empty<float>();
                }

                return results;
            }
        }

        /// <summary>
        /// Upload a JSONL file and submit a batch for processing
        /// </summary>
        public async Task<(string fileId, string batchId)> UploadAndSubmitBatchAsync(
            IEnumerable<StagedEmbeddingRequest> requests,
            string rebuildId,
            string model,
            int? dimensions = null)
        {
            // The enumerable is materialised once so it is counted and iterated without being
            // enumerated twice; a null sequence throws from ToList.
            var requestList = requests.ToList();
            if (requestList.Count == 0)
                throw new ArgumentException("No requests to process", nameof(requests));

            // Build JSONL content
            var jsonlBuilder = new StringBuilder();

            foreach (var request in requestList)
            {
                // A null hash gives an empty hex segment, so the id ends in "_h_" and
                // ParseCustomId later yields a null ContentHash for it.
                var hashHex = request.ContentHash != null ? ToHex(request.ContentHash) : "";
                // The layout must stay in step with ParseCustomId; for rebuild "42", an item id,
                // language "en" and hash bytes {0xAB,0x01} this gives "rb_42_item_<id>_en_h_ab01".
                var customIdStr = $"rb_{rebuildId}_item_{request.ItemId}_{request.Language ?? ""}_h_{hashHex}";

                // Each request embeds a single string, so the output file holds one vector per
                // line in data[0].
                var bodyDict = new Dictionary<string, object>
                {
                    ["model"] = model,
                    ["input"] = request.TextContent,
                    ["encoding_format"] = "float"
                };

                if (dimensions.HasValue)
                {
                    bodyDict["dimensions"] = dimensions.Value;
                }

                // One JSONL line per request; the batch service replays the body against the
                // embeddings endpoint named in "url".
                var batchRequest = new Dictionary<string, object>
                {
                    ["custom_id"] = customIdStr,
                    ["method"] = "POST",
                    ["url"] = "/v1/embeddings",
                    ["body"] = bodyDict
                };

                jsonlBuilder.AppendLine(JsonConvert.SerializeObject(batchRequest));
            }

            var jsonlContent = jsonlBuilder.ToString();

            using (var client = CreateHttpClient())
            {
                // Upload file
                string fileId;
                // The file is sent as multipart form data with purpose "batch", which is what
                // makes it usable as batch input.
                using (var formContent = new MultipartFormDataContent())
                {
                    var fileContent = new ByteArrayContent(Encoding.UTF8.GetBytes(jsonlContent));
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    formContent.Add(fileContent, "file", $"embedding_batch_{rebuildId}.jsonl");
                    formContent.Add(new StringContent("batch"), "purpose");

                    var response = await client.PostAsync($"{_baseUrl}/files", formContent);
                    var responseContent = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception($"Failed to upload file to OpenAI: {response.StatusCode} - {responseContent}");
                    }

                    dynamic fileResponse = JsonConvert.DeserializeObject(responseContent);
                    // This id links the upload to the batch created next and is also returned so
                    // the caller can delete the file later.
                    fileId = (string)fileResponse.id;
                }

                // Create batch
                var batchRequest = new
                {
                    input_file_id = fileId,
                    endpoint = "/v1/embeddings",
                    completion_window = "24h"
                };

                var batchJson = JsonConvert.SerializeObject(batchRequest);
                var batchContent = new StringContent(batchJson, Encoding.UTF8, "application/json");

                var batchResponse = await client.PostAsync($"{_baseUrl}/batches", batchContent);
                var batchResponseContent = await batchResponse.Content.ReadAsStringAsync();

                if (!batchResponse.IsSuccessStatusCode)
                {
                    throw new Exception($"Failed to create batch in OpenAI: {batchResponse.StatusCode} - {batchResponseContent}");
                }

                dynamic batchResult = JsonConvert.DeserializeObject(batchResponseContent);
                var batchId = (string)batchResult.id;

                // Both ids are returned because the output file is separate from the uploaded
                // input file and cleanup needs each one.
                return (fileId, batchId);
            }
        }

        /// <summary>
        /// Check the status of a batch
        /// </summary>
        public async Task<BatchStatus> GetBatchStatusAsync(string batchId)
        {
            using (var client = CreateHttpClient())
            {
                var response = await client.GetAsync($"{_baseUrl}/batches/{batchId}");
                var responseContent = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Failed to get batch status from OpenAI: {response.StatusCode} - {responseContent}");
                }

                // Parsed as JObject so missing fields cast to null instead of throwing.
                var batchResponse = JObject.Parse(responseContent);
                // A limit of 1 keeps only the first error message for the status summary.
                var errors = ExtractErrorMessages(batchResponse["errors"], 1);
                // Counts stay nullable here, unlike ListBatchesAsync, so callers can tell a
                // missing "request_counts" from a real zero.
                return new BatchStatus
                {
                    Status = (string)batchResponse["status"],
                    OutputFileId = (string)batchResponse["output_file_id"],
                    ErrorFileId = (string)batchResponse["error_file_id"],
                    ErrorMessage = errors.FirstOrDefault(),
                    CompletedCount = (int?)batchResponse["request_counts"]?["completed"],
                    FailedCount = (int?)batchResponse["request_counts"]?["failed"],
                    TotalCount = (int?)batchResponse["request_counts"]?["total"]
                };
            }
        }

        /// <summary>
        /// Download and parse batch output file
        /// </summary>
        public async Task<IList<EmbeddingResult>> DownloadBatchResultsAsync(string outputFileId)
        {
            using (var client = CreateHttpClient())
            {
                // Downloads the raw JSONL body of the output file named by a completed batch's
                // OutputFileId.
                var response = await client.GetAsync($"{_baseUrl}/files/{outputFileId}/content");
                if (!response.IsSuccessStatusCode)
                {
                    // Unlike the other calls, the response body is not read or included in this
                    // error message.
                    throw new Exception($"Failed to download file from OpenAI: {response.StatusCode}");
                }

                var content = await response.Content.ReadAsStringAsync();
                return ParseEmbeddingsFromJsonl(content);
            }
        }

        /// <summary>
        /// List recent batches for diagnostics
        /// </summary>
        public async Task<IList<ProviderBatchInfo>> ListBatchesAsync(int limit = 100)
        {
            using (var client = CreateHttpClient())
            {
                // The limit is passed through unchecked, so its accepted range is whatever the
                // service enforces.
                var response = await client.GetAsync($"{_baseUrl}/batches?limit={limit}");
                var responseContent = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Failed to list batches from OpenAI: {response.StatusCode} - {responseContent}");
                }

                var listResponse = JObject.Parse(responseContent);
                var results = new List<ProviderBatchInfo>();
                // Batch timestamps are Unix seconds, converted to UTC by adding them to this
                // epoch.
                var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

                if (listResponse["data"] is JArray data)
                {
                    foreach (var batch in data)
                    {
                        // Up to five error messages are kept per batch for diagnostics; the first
                        // also fills ErrorMessage.
                        var errors = ExtractErrorMessages(batch["errors"], 5);
                        results.Add(new ProviderBatchInfo
                        {
                            BatchId = (string)batch["id"],
                            InputFileId = (string)batch["input_file_id"],
                            OutputFileId = (string)batch["output_file_id"],
                            ErrorFileId = (string)batch["error_file_id"],
                            Status = (string)batch["status"],
                            RequestCount = (int?)batch["request_counts"]?["total"] ?? 0,
                            CompletedCount = (int?)batch["request_counts"]?["completed"] ?? 0,
                            FailedCount = (int?)batch["request_counts"]?["failed"] ?? 0,
                            CreatedAt = epoch.AddSeconds((long?)batch["created_at"] ?? 0),
                            CompletedAt = (long?)batch["completed_at"] != null
                                ? epoch.AddSeconds((long)batch["completed_at"])
                                : (DateTime?)null,
                            ErrorMessage = errors.FirstOrDefault(),
                            FirstErrors = errors
                        });
                    }
                }

                return results;
            }
        }

        /// <summary>
        /// Delete a file by ID
        /// </summary>
        public async Task<bool> DeleteFileAsync(string fileId)
        {
            // An empty id returns false without a request, so callers can pass an unset id from
            // BatchStatus directly.
            if (string.IsNullOrEmpty(fileId))
                return false;

            using (var client = CreateHttpClient())
            {
                var response = await client.DeleteAsync($"{_baseUrl}/files/{fileId}");
                // Failures are reported as false rather than thrown, unlike the list and status
                // methods.
                return response.IsSuccessStatusCode;
            }
        }

        /// <summary>
        /// Cancel a batch by ID
        /// </summary>
        public async Task<bool> DeleteBatchAsync(string batchId)
        {
            if (string.IsNullOrEmpty(batchId))
                return false;

            using (var client = CreateHttpClient())
            {
                // Sends an HTTP DELETE for the batch and, as with files, turns any non-success
                // status into false.
                var response = await client.DeleteAsync($"{_baseUrl}/batches/{batchId}");
                return response.IsSuccessStatusCode;
            }
        }

        /// <summary>
        /// List recent files for diagnostics
        /// </summary>
        public async Task<IList<ProviderFileInfo>> ListFilesAsync(int limit = 100)
        {
            using (var client = CreateHttpClient())
            {
                var response = await client.GetAsync($"{_baseUrl}/files?limit={limit}");
                var responseContent = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Failed to list files from OpenAI: {response.StatusCode} - {responseContent}");
                }

                var listResponse = JObject.Parse(responseContent);
                var results = new List<ProviderFileInfo>();
                // File timestamps use the same Unix-seconds conversion as ListBatchesAsync; a
                // missing value becomes the epoch.
                var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

                if (listResponse["data"] is JArray data)
                {
                    foreach (var file in data)
                    {
                        results.Add(new ProviderFileInfo
                        {
                            Id = (string)file["id"],
                            Filename = (string)file["filename"],
                            CreatedAt = epoch.AddSeconds((long?)file["created_at"] ?? 0)
                        });
                    }
                }

                return results;
            }
        }

        /// <summary>
        /// A fresh client per operation means each public method disposes its own instance in a
        /// using block and no headers carry over between calls.
        /// </summary>
        private HttpClient CreateHttpClient()
        {
            var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
            client.DefaultRequestHeaders.Add("Authorization", $"Bearer {_apiKey}");
            return client;
        }

        /// <summary>
        /// Reads an "errors" value that is either an object with a "data" array of {message}
        /// entries or something else, which is kept as raw text.
        /// </summary>
        private static List<string> ExtractErrorMessages(JToken errorsToken, int max)
        {
            var messages = new List<string>();
            // A missing or JSON null "errors" yields an empty list, so FirstOrDefault gives null.
            if (errorsToken == null || errorsToken.Type == JTokenType.Null)
                return messages;

            // Only objects are indexed for "data"; an array or string goes straight to the
            // fallback below.
            var dataToken = errorsToken.Type == JTokenType.Object ? errorsToken["data"] : null;
            if (dataToken is JArray dataArray)
            {
                foreach (var error in dataArray)
                {
                    var message = (string)error?["message"];
                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        messages.Add(message);
                        // The limit is checked after adding, so even a max of 0 or less keeps one
                        // message.
                        if (messages.Count >= max)
                            break;
                    }
                }
                // An empty or all-blank "data" array returns an empty list and skips the fallback.
                return messages;
            }

            // For any other shape the whole token's JSON text becomes a single message.
            var fallback = errorsToken.ToString();
            if (!string.IsNullOrWhiteSpace(fallback))
                messages.Add(fallback);

            return messages;
        }

        /// <summary>
        /// Lowercase, two characters per byte, so {0xAB,0x01} becomes "ab01"; this is the form
        /// written into custom ids.
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            if (bytes == null) return null;
            var sb = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
                sb.Append(bytes[i].ToString("x2"));
            return sb.ToString();
        }

        private static byte[] HexToBytes(string hex)
        {
            // Empty or odd-length strings give null; characters that are not hex make
            // Convert.ToByte throw, which the JSONL parser's catch turns into a skipped line.
            if (string.IsNullOrEmpty(hex)) return null;
            if (hex.Length % 2 != 0) return null;
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        private static IList<EmbeddingResult> ParseEmbeddingsFromJsonl(string jsonl)
        {
            var results = new List<EmbeddingResult>();
            if (string.IsNullOrWhiteSpace(jsonl))
                return results;

            // Split on '\n' with empty entries removed, so blank lines and a trailing newline
            // produce no records.
            var lines = jsonl.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                try
                {
                    // Each line is parsed on its own, so one bad line does not stop the rest.
                    dynamic record = JsonConvert.DeserializeObject(line);
                    string customId = (string)record?.custom_id;

                    float[] embedding = null;
                    dynamic responseBody = record?.response?.body;
                    if (responseBody != null)
                    {
                        dynamic data = responseBody.data;
                        if (data != null)
                        {
                            // Only the first data entry is read, matching the one input per
                            // request built in UploadAndSubmitBatchAsync; an empty "data" array
                            // throws here and the line is skipped.
                            dynamic first = data[0];
                            dynamic embeddingArr = first?.embedding;
                            if (embeddingArr != null)
                            {
                                var list = new List<float>();
                                foreach (var v in embeddingArr) list.Add((float)v);
                                embedding = list.ToArray();
                            }
                        }
                    }

                    // Lines without a custom id are dropped because nothing could match them to an
                    // item.
                    if (!string.IsNullOrEmpty(customId))
                    {
                        var parsed = ParseCustomId(customId);
                        parsed.Embedding = embedding;
                        // An error record is still returned with its parsed ids, a null Embedding
                        // and the error message, so callers can see which items failed.
                        dynamic errorNode = record?.error;
                        if (errorNode != null)
                        {
                            parsed.Error = (string)errorNode.message;
                        }
                        results.Add(parsed);
                    }
                }
                catch
                {
                    // Skip malformed records
                }
            }

            return results;
        }

        /// <summary>
        /// Parsing never throws for unknown formats; the result then carries only CustomId with the
        /// other fields left unset.
        /// </summary>
        private static EmbeddingResult ParseCustomId(string customId)
        {
            // Formats:
            //  - rb_{rebuildId}_item_{itemId}_{language}_h_{contentHashHex}
            //  - item_{itemId}_{language}_h_{contentHashHex}
            var result = new EmbeddingResult { CustomId = customId };

            // Splitting on '_' breaks apart any language that itself contains underscores, so the
            // language and hash are rebuilt from the joined remainder below.
            var parts = customId.Split('_');
            if (parts.Length >= 5 && parts[0] == "rb")
            {
                // rb, rebuild, item, itemGuid, language..., h, hash
                int itemIdx = Array.IndexOf(parts, "item");
                if (itemIdx > 1 && itemIdx + 1 < parts.Length)
                {
                    // If the token after "item" is not a GUID, ItemId, Language and ContentHash
                    // stay unset.
                    if (Guid.TryParse(parts[itemIdx + 1], out var itemGuid))
                    {
                        result.ItemId = itemGuid;
                        var rest = string.Join("_", parts.Skip(itemIdx + 2));
                        // The last "_h_" is used because hex digits contain no underscore; for
                        // "rb_42_item_<guid>_en_h_ab01", rest is "en_h_ab01", hashIdx is 2,
                        // Language is "en" and ContentHash is {0xAB,0x01}.
                        var hashIdx = rest.LastIndexOf("_h_");
                        if (hashIdx >= 0)
                        {
                            // An empty language gives rest "_h_ab01", so hashIdx is 0 and Language
                            // becomes an empty string.
                            result.Language = rest.Substring(0, hashIdx);
                            var hashHex = rest.Substring(hashIdx + 3);
                            // An id ending in "_h_" leaves an empty hex string, so ContentHash
                            // becomes null.
                            result.ContentHash = HexToBytes(hashHex);
                        }
                        else
                        {
                            // Without an "_h_" marker the entire remainder is taken as the
                            // language and no hash is set.
                            result.Language = rest;
                        }
                    }
                }
            }
            else if (parts.Length >= 3 && parts[0] == "item")
            {
                // The short form has the item GUID in the second token and follows the same
                // language and hash handling as the rebuild form.
                if (Guid.TryParse(parts[1], out var itemGuid))
                {
                    result.ItemId = itemGuid;
                    var rest = string.Join("_", parts.Skip(2));
                    var hashIdx = rest.LastIndexOf("_h_");
                    if (hashIdx >= 0)
                    {
                        result.Language = rest.Substring(0, hashIdx);
                        var hashHex = rest.Substring(hashIdx + 3);
                        result.ContentHash = HexToBytes(hashHex);
                    }
                    else
                    {
                        result.Language = rest;
                    }
                }
            }

            return result;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// No HttpClient is held between calls, so disposal only records that it ran; the flag
        /// makes repeated calls harmless.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (disposing)
            {
                // HttpClient instances are created per operation and disposed in using blocks
            }
            _disposed = true;
        }
    }
}
