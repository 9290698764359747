/*
 * Carries a JSON-RPC error code, optional error data and the HTTP status to use for
 * modern-protocol requests. Factory methods pair each common error with its code and status. Scope
 * builds an invalid-params error with status 403 and records which scope was missing.
 */
using Newtonsoft.Json.Linq;
using System;

namespace Ixrovik.Mcp
{
    public class McpException : Exception
    {
        /// <summary>
        /// modernHttpStatus defaults to 400, which InvalidParams and HeaderMismatch keep, while
        /// MethodNotFound uses 404 and Internal uses 500.
        /// </summary>
        public McpException(int code, string message, JToken data = null, int modernHttpStatus = 400)
            : base(message)
        {
            Code = code;
            Data = data;
            ModernHttpStatus = modernHttpStatus;
        }

        public int Code { get; }
        public JToken Data { get; }

        /// <summary>HTTP status used when this error terminates a 2026-07-28 request.</summary>
        public int ModernHttpStatus { get; }

        /// <summary>Set when a scope pre-check rejected the request.</summary>
        public string InsufficientScope { get; set; }

        public static McpException InvalidParams(string message, JToken data = null)
        {
            return new McpException(McpConstants.InvalidParams, message, data);
        }

        public static McpException MethodNotFound(string method)
        {
            return new McpException(McpConstants.MethodNotFound, "Method not found: " + method, null, 404);
        }

        public static McpException HeaderMismatch(string message)
        {
            return new McpException(McpConstants.HeaderMismatch, message);
        }

        public static McpException Internal(string message)
        {
            return new McpException(McpConstants.InternalError, message, null, 500);
        }

        /// <summary>
        /// The code stays InvalidParams, so a scope rejection differs from other invalid-params
        /// errors only by InsufficientScope and the 403 status.
        /// </summary>
        public static McpException Scope(string requiredScope)
        {
            return new McpException(McpConstants.InvalidParams, "This request needs the '" + requiredScope + "' scope.", null, 403)
            {
                InsufficientScope = requiredScope
            };
        }
    }
}
