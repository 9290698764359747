using System;

namespace Ixrovik.AiSearch.Providers
{
    /// <summary>
    /// Builds embedding API URLs by joining a provider's configured base URL with an
    /// endpoint suffix, regardless of whether the endpoint has a trailing slash.
    /// </summary>
    public static class EmbeddingApiUrl
    {
        public static string Build(string baseUrl, string endpoint, string? model = null)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                throw new ArgumentException("Base URL cannot be empty", nameof(baseUrl));
            }

            if (string.IsNullOrWhiteSpace(endpoint))
            {
                throw new ArgumentException("Endpoint cannot be empty", nameof(endpoint));
            }

            // Every "[MODEL]" placeholder is replaced before splitting; a null model removes the
            // placeholder entirely.
            var urlTemplate = baseUrl.Replace("[MODEL]", model ?? string.Empty).Trim();
            string urlBase = urlTemplate;
            string urlQuery = string.Empty;

            // Split base and existing query string
            var qIdx = urlTemplate.IndexOf('?');
            if (qIdx >= 0)
            {
                urlBase = urlTemplate.Substring(0, qIdx);
                urlQuery = urlTemplate.Substring(qIdx + 1);
            }

            // Endpoint may include its own query (unlikely, but handle gracefully)
            string endpointQuery = string.Empty;
            string endpointPath = endpoint;
            qIdx = endpoint.IndexOf('?');
            if (qIdx >= 0)
            {
                endpointPath = endpoint.Substring(0, qIdx);
                endpointQuery = endpoint.Substring(qIdx + 1);
            }

            // Ensure exactly one slash between base and endpoint
            var baseUrlTrimmed = urlBase.TrimEnd('/');
            var endpointTrimmed = endpointPath.TrimStart('/');
            var full = baseUrlTrimmed + "/" + endpointTrimmed;

            // Merge queries: base query first, then endpoint query
            var finalQuery = urlQuery;
            if (endpointQuery.Length > 0)
            {
                finalQuery = finalQuery.Length > 0 ? finalQuery + "&" + endpointQuery : endpointQuery;
            }

            return finalQuery.Length > 0 ? full + "?" + finalQuery : full;
        }
    }
}
