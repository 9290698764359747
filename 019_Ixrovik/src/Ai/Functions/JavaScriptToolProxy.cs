/*
 * Connects JavaScript tool scripts to host tool calls and interprets approval results. The two
 * proxies share a base class and differ only in whether the invoker delegate is synchronous or
 * returns a Task. Each call runs ValidateToolCall, then SerializeArgs, then the invoker with the
 * tool name and argument JSON, and passes the invoker's result to ConvertToolResult.
 * JavaScriptToolApprovalParser turns whatever an approval script returned into an ApprovalInfo.
 * JavaScriptToolApprovalRequiredException carries such a request along with a readable message.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Jint.Native;

using Newtonsoft.Json;

namespace Ixrovik.Ai.Functions
{
    internal sealed class JavaScriptToolProxy : JavaScriptToolProxyBase
    {
        private readonly Func<string, string, JavaScriptToolCallResult> _toolInvoker;

        public JavaScriptToolProxy(Func<string, string, JavaScriptToolCallResult> toolInvoker, IEnumerable<string> availableToolNames, JavaScriptExecutionOptions options)
            : base(availableToolNames, options)
        {
            _toolInvoker = toolInvoker;
        }

        public object Call(string toolName, JsValue args)
        {
            // ValidateToolCall runs first, so if it throws, the arguments are never serialized and
            // the invoker is never called.
            ValidateToolCall(toolName);
            var argsJson = SerializeArgs(args);
            return ConvertToolResult(_toolInvoker(toolName, argsJson));
        }
    }

    internal sealed class JavaScriptAsyncToolProxy : JavaScriptToolProxyBase
    {
        private readonly Func<string, string, Task<JavaScriptToolCallResult>> _toolInvoker;

        public JavaScriptAsyncToolProxy(Func<string, string, Task<JavaScriptToolCallResult>> toolInvoker, IEnumerable<string> availableToolNames, JavaScriptExecutionOptions options)
            : base(availableToolNames, options)
        {
            _toolInvoker = toolInvoker;
        }

        public async Task<object> CallAsync(string toolName, JsValue args)
        {
            ValidateToolCall(toolName);
            var argsJson = SerializeArgs(args);
            // ConfigureAwait(false) lets the result conversion continue without returning to the
            // caller's captured context.
            var result = await _toolInvoker(toolName, argsJson).ConfigureAwait(false);
            return ConvertToolResult(result);
        }
    }

    internal sealed class JavaScriptToolApprovalRequiredException : Exception
    {
        /// <summary>
        /// The message is the approval summary when one is present, or a fixed default otherwise. A
        /// null request is accepted and leaves ApprovalRequired null.
        /// </summary>
        public JavaScriptToolApprovalRequiredException(ToolApprovalRequest approvalRequired)
            : base(string.IsNullOrWhiteSpace(approvalRequired?.Approval?.Summary)
                ? "Approval is required for this tool call."
                : approvalRequired.Approval.Summary)
        {
            ApprovalRequired = approvalRequired;
        }

        public ToolApprovalRequest ApprovalRequired { get; }
    }

    internal static class JavaScriptToolApprovalParser
    {
        /// <summary>
        /// Returns false, with approvalInfo left null, when the value cannot be read. Null means no
        /// approval is needed, true maps to NotRequired and false to Required. A string must be a
        /// recognised status keyword.
        /// </summary>
        public static bool TryParse(object value, out ApprovalInfo approvalInfo)
        {
            approvalInfo = null;

            if (value == null)
            {
                approvalInfo = new ApprovalInfo
                {
                    Status = ApprovalStatus.NotRequired
                };
                return true;
            }

            if (value is bool approved)
            {
                approvalInfo = new ApprovalInfo
                {
                    Status = approved ? ApprovalStatus.NotRequired : ApprovalStatus.Required
                };
                return true;
            }

            if (value is string status)
            {
                if (TryParseStatus(status, out var parsedStatus))
                {
                    approvalInfo = new ApprovalInfo
                    {
                        Status = parsedStatus
                    };
                    return true;
                }

                return false;
            }

            // Any other value, such as an object from the script, is round-tripped through JSON
            // into the DTO. A failure anywhere in that round trip returns false.
            try
            {
                var json = JsonConvert.SerializeObject(value);
                var dto = JsonConvert.DeserializeObject<ApprovalScriptResultDto>(json);
                if (dto == null)
                {
                    return false;
                }

                // A missing or blank status defaults to Required, but a status that is present and
                // unrecognised rejects the whole result. For example,
                // {"status":"not_required","summary":" ok "} gives NotRequired with Summary "ok".
                var parsedStatus = ApprovalStatus.Required;
                if (!string.IsNullOrWhiteSpace(dto.status) && !TryParseStatus(dto.status, out parsedStatus))
                {
                    return false;
                }

                approvalInfo = new ApprovalInfo
                {
                    Status = parsedStatus,
                    Summary = Normalize(dto.summary),
                    RiskLevel = Normalize(dto.riskLevel),
                    AllowableScope = dto.allowableScope == null
                        ? null
                        : new AllowableScope
                        {
                            ParentItemId = Normalize(dto.allowableScope.ParentItemId),
                            ParentItemPath = Normalize(dto.allowableScope.ParentItemPath),
                            OperationType = Normalize(dto.allowableScope.OperationType)
                        }
                };
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryParseStatus(string rawStatus, out ApprovalStatus status)
        {
            status = ApprovalStatus.Required;
            var normalized = Normalize(rawStatus);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            // Hyphens and underscores are removed and case is ignored, so "Not-Required",
            // "not_required" and "NOTREQUIRED" all match "notrequired". Inner spaces are kept, so
            // "not required" fails.
            switch (normalized.Replace("-", string.Empty).Replace("_", string.Empty).ToLowerInvariant())
            {
                case "notrequired":
                case "approved":
                case "allow":
                    status = ApprovalStatus.NotRequired;
                    return true;
                case "required":
                    status = ApprovalStatus.Required;
                    return true;
                case "pending":
                    status = ApprovalStatus.Pending;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Blank strings become null and all others are trimmed, so empty fields end up absent
        /// rather than empty.
        /// </summary>
        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Property names are lower-case to match the keys approval scripts return. allowableScope
        /// reuses AllowableScope, and its three strings are normalized after deserialization.
        /// </summary>
        private sealed class ApprovalScriptResultDto
        {
            public string status { get; set; }
            public string summary { get; set; }
            public string riskLevel { get; set; }
            public AllowableScope allowableScope { get; set; }
        }
    }
}
