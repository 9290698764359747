/*
 * Models an HTTP exchange and the per-call protocol context. The request carries a body, origin
 * data and case-insensitive headers, and the response is built either as compact JSON or left
 * empty. The context is derived from the client's declared version, info and capabilities.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Ixrovik.Mcp
{
    public sealed class McpHttpRequest
    {
        public string HttpMethod { get; set; } = "POST";
        public string Body { get; set; }
        public string ContentType { get; set; }
        public string PublicOrigin { get; set; }
        public IReadOnlyCollection<string> AllowedOrigins { get; set; } = Array.Empty<string>();

        private readonly Dictionary<string, string> _headers =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public IDictionary<string, string> Headers => _headers;

        public string GetHeader(string name)
        {
            // Header names match case-insensitively, and a missing header yields null rather than
            // an exception.
            return _headers.TryGetValue(name, out var value) ? value : null;
        }
    }

    public sealed class McpHttpResponse
    {
        public int StatusCode { get; set; } = 200;
        public string ContentType { get; set; }
        public string Body { get; set; }
        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static McpHttpResponse Json(int status, JToken body)
        {
            // A null body still sets the JSON content type but leaves Body null.
            return new McpHttpResponse
            {
                StatusCode = status,
                ContentType = "application/json",
                Body = body == null ? null : body.ToString(Formatting.None)
            };
        }

        public static McpHttpResponse Empty(int status)
        {
            return new McpHttpResponse { StatusCode = status };
        }
    }

    public sealed class McpCallContext
    {
        public McpEra Era { get; set; }
        public string ProtocolVersion { get; set; }
        public JObject ClientInfo { get; set; }
        public JObject ClientCapabilities { get; set; } = new JObject();
        public JToken RequestId { get; set; }
        public string Method { get; set; }

        public bool IsModern => Era == McpEra.Modern;

        public bool SupportsFormElicitation
        {
            get
            {
                // Legacy-era calls never report form elicitation, whatever capabilities they list.
                if (!IsModern || ClientCapabilities == null) return false;
                if (!(ClientCapabilities["elicitation"] is JObject elicitation)) return false;
                // An empty elicitation object counts as form support, while a non-empty one needs
                // a form key. Example: {} and {"form":{}} give true, but {"url":{}} or
                // elicitation: true give false.
                return !elicitation.HasValues || elicitation["form"] != null;
            }
        }

        public string ClientName
        {
            get
            {
                // Only a string-typed name counts; a number or object under name, as well as blank
                // text, gives null.
                var value = ClientInfo?["name"]?.Type == JTokenType.String ? (string)ClientInfo["name"] : null;
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
        }
    }
}
