using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Ixrovik.Search;

namespace Ixrovik.Ai.Clients
{
    /// <summary>
    /// Client of the System One decision service (TypeSafe, or OpenRouter for its decision model):
    /// posts an evaluation request and hands back the raw answer set.
    /// </summary>
    public class TypeSafeSystemOneClient : OpenAiBaseClient
    {
        private const string EvaluatePath = "/evaluate";

        private readonly string _serviceName;

        public TypeSafeSystemOneClient(string apiKey, string baseUrl, Ixrovik.ITraceLog traceLog, string serviceName)
            : base(apiKey, ResolveEndpointUrl(baseUrl), traceLog)
        {
            _serviceName = serviceName;
        }

        /// <summary>
        /// The evaluation endpoint below a base URL; a blank base URL takes the TypeSafe default.
        /// </summary>
        public static string ResolveEndpointUrl(string baseUrl)
        {
            var baseValue = string.IsNullOrWhiteSpace(baseUrl) ? TypeSafeSearchValidation.DefaultBaseUrl : baseUrl.Trim().TrimEnd('/');
            return CreateBaseUrl(baseValue, EvaluatePath);
        }

        /// <summary>
        /// Posts one evaluation payload. Transport failures and non-success statuses come back as
        /// an unsuccessful response, never as an exception.
        /// </summary>
        public virtual async Task<TypeSafeSystemOneResponse> EvaluateAsync(string payload)
        {
            try
            {
                using var client = ConfigureHttpClient(BaseUrl, null);
                using var content = new StringContent(payload ?? string.Empty, Encoding.UTF8, "application/json");
                var response = await client.PostAsync("", content).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    TraceLog.Warn<TypeSafeSystemOneClient>($"{_serviceName} evaluation failed with {(int)response.StatusCode}: {body}");
                }

                return new TypeSafeSystemOneResponse
                {
                    IsSuccess = response.IsSuccessStatusCode,
                    StatusCode = (int)response.StatusCode,
                    Content = body,
                    Error = response.IsSuccessStatusCode ? null : $"{_serviceName} answered {(int)response.StatusCode} {response.ReasonPhrase}"
                };
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is UriFormatException)
            {
                TraceLog.Warn<TypeSafeSystemOneClient>($"{_serviceName} evaluation call failed: {ex.Message}");
                return new TypeSafeSystemOneResponse { IsSuccess = false, Error = ex.Message };
            }
        }
    }
}
