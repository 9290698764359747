/*
 * Checks, carries out and converts the tool calls a script makes through `tools.call`, in a
 * synchronous and an asynchronous variant that share one base. Each call passes name validation,
 * serializes its arguments to JSON, invokes the host delegate, rebaselines the shared memory
 * constraint, then turns the returned result into a value, an error or an approval exception. The
 * approval exception carries the host's approval request out of the script. A separate parser
 * turns a script-supplied value (bool, string or object) into ApprovalInfo.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jint.Native;
using Newtonsoft.Json;

namespace Ixrovik.Ai.Functions
{
    internal abstract class JavaScriptToolProxyBase
    {
        private readonly HashSet<string> _availableTools;
        private readonly HashSet<string> _blockedToolNames;
        private readonly JavaScriptExecutionOptions _options;
        private readonly ScriptMemoryConstraint _memoryConstraint;

        protected JavaScriptToolProxyBase(
            IEnumerable<string> availableToolNames,
            JavaScriptExecutionOptions options,
            ScriptMemoryConstraint memoryConstraint = null)
        {
            _memoryConstraint = memoryConstraint;
            _options = options ?? new JavaScriptExecutionOptions();
            // Both sets ignore case, so "Search" and "search" name the same tool for availability
            // and blocking alike.
            _availableTools = new HashSet<string>(availableToolNames ?? [], StringComparer.InvariantCultureIgnoreCase);
            _blockedToolNames = new HashSet<string>(_options.BlockedToolNames ?? [], StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins: a blank name, then tool calls
        /// being off, then self-invocation, then the block list, then availability. A blocked tool
        /// that is also unavailable therefore reports the block message.
        /// </summary>
        protected void ValidateToolCall(string toolName)
        {
            if (string.IsNullOrWhiteSpace(toolName))
            {
                throw new InvalidOperationException("Tool name is required.");
            }

            if (!_options.AllowToolCalls)
            {
                throw new InvalidOperationException("Tool calls are not allowed in this JavaScript context.");
            }

            // Self-invocation is refused only when BlockSelfInvocation is set, and the name
            // comparison ignores case.
            if (_options.BlockSelfInvocation &&
                string.Equals(toolName, _options.SelfToolName, StringComparison.InvariantCultureIgnoreCase))
            {
                throw new InvalidOperationException($"Tool '{toolName}' cannot be invoked from JavaScript.");
            }

            if (_blockedToolNames.Contains(toolName))
            {
                throw new InvalidOperationException($"Tool '{toolName}' cannot be invoked from this JavaScript tool.");
            }

            if (!_availableTools.Contains(toolName))
            {
                throw new InvalidOperationException($"Tool '{toolName}' is not available.");
            }
        }

        /// <summary>
        /// Null or undefined arguments become an empty JSON object, so the invoker always receives
        /// an object literal.
        /// </summary>
        protected static string SerializeArgs(JsValue args)
        {
            if (JavaScriptExecutionHost.IsNullOrUndefined(args))
                return "{}";

            // JS numbers arrive as doubles; the converter writes `{count: 5}` as {"count":5}
            // rather than {"count":5.0}.
            return JsonConvert.SerializeObject(
                args.ToObject(),
                new JsonConverter[] { new JavaScriptNumberConverter() });
        }

        /// <summary>
        /// Rebases the memory constraint's baseline after an external call.
        /// This prevents growth from tool invocations from being counted
        /// against the outer script's budget.
        /// </summary>
        protected void EndExternalCall()
        {
            _memoryConstraint?.Rebaseline();
        }

        protected static object ConvertToolResult(JavaScriptToolCallResult result)
        {
            // The checks run in priority order: an approval request first, then an error, then
            // JSON, then a message, else null. A result carrying both an Error and Json therefore
            // throws.
            var normalized = result ?? new JavaScriptToolCallResult();
            if (normalized.ApprovalRequired != null)
            {
                throw new JavaScriptToolApprovalRequiredException(normalized.ApprovalRequired);
            }

            if (!string.IsNullOrWhiteSpace(normalized.Error))
            {
                throw new InvalidOperationException(normalized.Error);
            }

            if (!string.IsNullOrWhiteSpace(normalized.Json))
            {
                // An untyped deserialize yields Json.NET tokens for objects and arrays, and plain
                // values for primitives.
                return JsonConvert.DeserializeObject(normalized.Json);
            }

            if (!string.IsNullOrWhiteSpace(normalized.Message))
            {
                return normalized.Message;
            }

            return null;
        }

        /// <summary>
        /// JSON converter that serializes whole doubles as integers, since JavaScript
        /// makes no distinction between 5 and 5.0.
        /// </summary>
        private sealed class JavaScriptNumberConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => objectType == typeof(double);
            public override bool CanRead => false;

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
                => throw new NotSupportedException();

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // CanConvert admits only double, which makes this cast always match. For example
                // 5.0 is written as 5, 2.5 stays 2.5, and 1e16 stays a double because it lies
                // beyond the safe integer range of 2^53−1.
                var d = (double)value;
                // Serialize as integer when the value is a whole number within the JavaScript safe integer range.
                if (d >= -9007199254740991d && d <= 9007199254740991d && Math.Truncate(d) == d)
                    writer.WriteValue((long)d);
                else
                    writer.WriteValue(d);
            }
        }
    }

    internal sealed class JavaScriptToolProxy : JavaScriptToolProxyBase
    {
        private readonly Func<string, string, JavaScriptToolCallResult> _toolInvoker;

        public JavaScriptToolProxy(
            Func<string, string, JavaScriptToolCallResult> toolInvoker,
            IEnumerable<string> availableToolNames,
            JavaScriptExecutionOptions options,
            ScriptMemoryConstraint memoryConstraint = null)
            : base(availableToolNames, options, memoryConstraint)
        {
            _toolInvoker = toolInvoker;
        }

        /// <summary>
        /// Exposed to scripts as `tools.call`; validation and serialization errors surface as
        /// script exceptions before the invoker is reached.
        /// </summary>
        public object Call(string toolName, JsValue args)
        {
            ValidateToolCall(toolName);

            var argsJson = SerializeArgs(args);

            JavaScriptToolCallResult result;
            try
            {
                result = _toolInvoker(toolName, argsJson);
            }
            finally
            {
                // The finally block means an invoker that throws still resets the memory baseline.
                // Result conversion happens afterwards, so memory used by deserializing the result
                // counts against the script.
                EndExternalCall();
            }

            return ConvertToolResult(result);
        }
    }

    internal sealed class JavaScriptAsyncToolProxy : JavaScriptToolProxyBase
    {
        private readonly Func<string, string, Task<JavaScriptToolCallResult>> _toolInvoker;

        public JavaScriptAsyncToolProxy(
            Func<string, string, Task<JavaScriptToolCallResult>> toolInvoker,
            IEnumerable<string> availableToolNames,
            JavaScriptExecutionOptions options,
            ScriptMemoryConstraint memoryConstraint = null)
            : base(availableToolNames, options, memoryConstraint)
        {
            _toolInvoker = toolInvoker;
        }

        /// <summary>
        /// Same sequence as the synchronous Call, but the invoker's Task is awaited; with
        /// TaskInterop on, the script sees this method's Task as a promise.
        /// </summary>
        public async Task<object> CallAsync(string toolName, JsValue args)
        {
            ValidateToolCall(toolName);

            var argsJson = SerializeArgs(args);

            JavaScriptToolCallResult result;
            try
            {
                result = await _toolInvoker(toolName, argsJson).ConfigureAwait(false);
            }
            finally
            {
                EndExternalCall();
            }

            return ConvertToolResult(result);
        }
    }

    internal sealed class JavaScriptToolApprovalRequiredException : Exception
    {
        /// <summary>
        /// The message uses the approval summary when it is non-blank and a fixed text otherwise;
        /// the full request is kept for the catcher.
        /// </summary>
        public JavaScriptToolApprovalRequiredException(ToolApprovalRequest approvalRequired)
            : base(!string.IsNullOrWhiteSpace(approvalRequired?.Approval?.Summary)
                ? approvalRequired.Approval.Summary
                : "Approval is required for this tool call.")
        {
            ApprovalRequired = approvalRequired;
        }

        public ToolApprovalRequest ApprovalRequired { get; }
    }

    internal static class JavaScriptToolApprovalParser
    {
        /// <summary>
        /// Returns false, with approvalInfo left null, for null, for an unrecognised status string,
        /// or for anything that cannot round-trip into the DTO.
        /// </summary>
        public static bool TryParse(object value, out ApprovalInfo approvalInfo)
        {
            approvalInfo = null;
            if (value == null)
                return false;

            // A bool reads as "is this allowed": true means NotRequired and false means Required.
            if (value is bool flag)
            {
                approvalInfo = new ApprovalInfo
                {
                    Status = flag ? ApprovalStatus.NotRequired : ApprovalStatus.Required
                };
                return true;
            }

            if (value is string statusText)
            {
                if (!TryParseStatus(statusText, out var parsedStatus))
                    return false;

                approvalInfo = new ApprovalInfo
                {
                    Status = parsedStatus
                };
                return true;
            }

            // Other values are serialized and read back as the DTO, so any object shape with
            // matching keys works; any exception along the way is reported as false rather than
            // thrown.
            try
            {
                var serialized = JsonConvert.SerializeObject(value);
                var dto = JsonConvert.DeserializeObject<ApprovalScriptResultDto>(serialized);
                if (dto == null)
                    return false;

                ApprovalStatus status;
                // A missing or blank status defaults to Required, while an unknown non-blank
                // status rejects the whole value.
                if (string.IsNullOrWhiteSpace(dto.status))
                {
                    status = ApprovalStatus.Required;
                }
                else if (!TryParseStatus(dto.status, out status))
                {
                    return false;
                }

                approvalInfo = new ApprovalInfo
                {
                    Status = status,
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
                return false;

            // Dashes and underscores are removed and the text lowercased, so "Not-Required",
            // "not_required" and "NOTREQUIRED" all map to NotRequired.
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
        /// Trims the value, and turns blank or whitespace-only text into null so empty fields are
        /// stored as absent.
        /// </summary>
        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// The lowercase property names mirror the keys a script returns in its approval object.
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
