/*
 * Checks that an Azure OpenAI resource is reachable and accepts its API key, while catalog
 * requests get an empty model list. TestConnectionAsync takes the resource host and api-version
 * from the configured URL and issues one GET through ConnectionProbeHttp with the api-key header.
 * It then turns the status and body into a ProviderConnectionProbeResult. ConnectionProbeHttp
 * sends the request and reads the whole body, then counts a JSON array in that body or pulls an
 * error message out of it. Its parse helpers return null instead of throwing on bad JSON.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Ixrovik;

namespace Ixrovik.Setup.ModelCatalog
{
    public class AzureOpenAiProviderType : IAiProviderType, IAiProviderConnectionTester
    {
        private const string DefaultApiVersion = "2024-10-21";

        /// <summary>
        /// One shared empty list is handed out for every listing call.
        /// </summary>
        private static readonly IReadOnlyList<ProviderModelDto> EmptyModels = new List<ProviderModelDto>();

        public string ProviderId => "azure-openai";
        public string DisplayName => "Azure OpenAI";
        public string DefaultBaseUrl => "https://YOUR_RESOURCE.openai.azure.com/openai/deployments/[MODEL]?api-version=2024-10-21";
        public bool IsStaticCatalog => true;

        public bool CanHandle(AiProviderConfig provider) =>
            provider != null && string.Equals(provider.ProviderType, ProviderId, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Ignores the config entirely, so even a null provider gets the empty list.
        /// </summary>
        public Task<IReadOnlyList<ProviderModelDto>> ListModelsAsync(AiProviderConfig provider) =>
            Task.FromResult(EmptyModels);

        // Probes the resource's /openai/models endpoint, authenticated with the
        // Azure `api-key` header.
        public async Task<ProviderConnectionProbeResult> TestConnectionAsync(AiProviderConfig provider)
        {
            if (provider == null) throw new ArgumentNullException(nameof(provider));
            // A missing key is reported as a failed result, not an exception; only a null config
            // throws.
            if (string.IsNullOrWhiteSpace(provider.ApiKey))
                return new ProviderConnectionProbeResult { Success = false, Message = "Azure OpenAI requires an API key." };

            var baseUrl = provider.BaseUrl ?? DefaultBaseUrl;
            // The [MODEL] placeholder is swapped for a plain segment so the default template can
            // be parsed. Only the scheme, authority and query are used afterwards, so the
            // segment's value never matters.
            if (!Uri.TryCreate(baseUrl.Replace("[MODEL]", "probe"), UriKind.Absolute, out var baseUri))
                return new ProviderConnectionProbeResult { Success = false, Message = $"API base URL '{provider.BaseUrl}' is not a valid absolute URL." };

            // The api-version from the configured URL's query wins; without one, the built-in
            // default is used. Either value is escaped again when placed in the probe URL.
            var apiVersion = GetQueryValue(baseUri.Query, "api-version") ?? DefaultApiVersion;
            // Any deployment path in the configured URL is dropped; the probe always targets
            // /openai/models on the same host and port.
            var probeUrl = $"{baseUri.Scheme}://{baseUri.Authority}/openai/models?api-version={Uri.EscapeDataString(apiVersion)}";
            var response = await ConnectionProbeHttp.GetAsync(probeUrl, request =>
            {
                request.Headers.TryAddWithoutValidation("api-key", provider.ApiKey);
            });

            var result = new ProviderConnectionProbeResult
            {
                ProbeUrl = probeUrl,
                HttpStatusCode = response.StatusCode,
                Success = response.IsSuccess,
            };

            if (response.IsSuccess)
            {
                result.ModelCount = ConnectionProbeHttp.CountArray(response.Body, "data");
                // ModelCount is null when the body has no data array or is not JSON, and that
                // selects the shorter message.
                result.Message = result.ModelCount.HasValue
                    ? $"Connected to Azure OpenAI resource {baseUri.Host}. {result.ModelCount} models available."
                    : $"Connected to Azure OpenAI resource {baseUri.Host}.";
            }
            else
            {
                var detail = ConnectionProbeHttp.ExtractErrorMessage(response.Body);
                // 401 and 403 are worded as a rejected key; any other status names the probe URL.
                // A provider error message, if one is found, is appended after a space.
                result.Message = response.StatusCode == 401 || response.StatusCode == 403
                    ? $"Azure OpenAI rejected the API key (HTTP {response.StatusCode})."
                    : $"Azure OpenAI returned HTTP {response.StatusCode} for {probeUrl}.";
                if (!string.IsNullOrWhiteSpace(detail)) result.Message += " " + detail;
            }

            return result;
        }

        private static string GetQueryValue(string query, string key)
        {
            if (string.IsNullOrEmpty(query)) return null;
            // Example: "?foo=1&api-version=v2" splits into "foo=1" and "api-version=v2", and the
            // second returns "v2". The first matching key wins, compared without case, and eq > 0
            // skips pairs with no '=' or with an empty name.
            foreach (var pair in query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                if (eq > 0 && string.Equals(pair.Substring(0, eq), key, StringComparison.OrdinalIgnoreCase))
                    return Uri.UnescapeDataString(pair.Substring(eq + 1));
            }
            return null;
        }
    }

    // HTTP GET + parse/extract helpers for the connection-probe path. Exceptions
    // propagate to the caller.
    internal static class ConnectionProbeHttp
    {
        internal static async Task<ProbeResponse> GetAsync(string url, Action<HttpRequestMessage> configureRequest, int timeoutSeconds = 30)
        {
            using (var httpClient = new HttpClient())
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                httpClient.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
                configureRequest?.Invoke(request);
                using (var response = await httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    // The body is read while the response is still undisposed; null becomes an
                    // empty string so callers can test it directly.
                    var body = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // StatusCode is stored as an int so callers can compare it with plain numbers
                    // such as 401.
                    return new ProbeResponse { StatusCode = (int)response.StatusCode, IsSuccess = response.IsSuccessStatusCode, Body = body ?? string.Empty };
                }
            }
        }

        internal static int? CountArray(string json, params string[] propertyNames)
        {
            // Returns the count of the first listed property that holds an array; blank input, a
            // non-object body or no matching property gives null.
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                var obj = Newtonsoft.Json.Linq.JObject.Parse(json);
                foreach (var name in propertyNames)
                    if (obj[name] is Newtonsoft.Json.Linq.JArray arr) return arr.Count;
            }
            catch { /* non-JSON body */ }
            return null;
        }

        internal static string ExtractErrorMessage(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                var obj = Newtonsoft.Json.Linq.JObject.Parse(body);
                // Tries error.message, then error.status, then a top-level message, and takes the
                // first one present.
                var message = obj["error"]?["message"]?.ToString()
                    ?? obj["error"]?["status"]?.ToString()
                    ?? obj["message"]?.ToString();
                if (string.IsNullOrWhiteSpace(message)) return null;
                // Longer messages are cut to 200 characters plus an ellipsis, so a 250-character
                // message keeps its first 200.
                return message.Length > 200 ? message.Substring(0, 200) + "…" : message;
            }
            catch { return null; }
        }

        internal sealed class ProbeResponse
        {
            public int StatusCode { get; set; }
            public bool IsSuccess { get; set; }
            public string Body { get; set; }
        }
    }
}
