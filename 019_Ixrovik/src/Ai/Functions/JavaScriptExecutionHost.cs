/*
 * Runs a JavaScript snippet in a Jint engine with time, statement, memory and length limits. Tool
 * calls go through a proxy that checks each tool name before the supplied invoker runs it. Execute
 * and ExecuteAsync follow the same order: validate the input, normalize the options and tool
 * names, build an engine, install the globals 'tools', 'console' and 'vars', then evaluate. The
 * script's completion value and any console.log lines come back in a JavaScriptExecutionResult.
 * JavaScriptToolProxyBase holds the checks and conversions shared by the sync and async proxies.
 * It turns a tool result into a script value or into an exception that aborts the script.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jint;
using Jint.Native;
using Jint.Native.Object;
using Jint.Runtime;
using Newtonsoft.Json;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Limits and tool-call rules shared by the engine and the tool proxy. A null options argument
    /// means a fresh instance with these defaults.
    /// </summary>
    public sealed class JavaScriptExecutionOptions
    {
        /// <summary>
        /// Applies both to script execution and to how long the engine waits on a promise.
        /// </summary>
        public TimeSpan TimeoutInterval { get; set; } = TimeSpan.FromSeconds(30);

        public int MaxStatements { get; set; } = 10000;

        /// <summary>
        /// Passed to Jint's memory limit: about 4 MB by default.
        /// </summary>
        public long MemoryLimitBytes { get; set; } = 4000000;

        /// <summary>
        /// A value of zero or less disables the length check in NormalizeOptions.
        /// </summary>
        public int MaxScriptLengthChars { get; set; } = 50000;

        /// <summary>
        /// When false, every tools.call fails validation. A null invoker is accepted only if an
        /// options object with this set to false is passed explicitly.
        /// </summary>
        public bool AllowToolCalls { get; set; } = true;

        public bool BlockSelfInvocation { get; set; } = true;

        /// <summary>
        /// Compared case-insensitively when BlockSelfInvocation is true, so a script cannot call
        /// the tool that runs it.
        /// </summary>
        public string SelfToolName { get; set; } = "execute-javascript";

        /// <summary>
        /// Names here are rejected case-insensitively even if they also appear in the available
        /// tool list. A null value is treated as empty.
        /// </summary>
        public IReadOnlyCollection<string> BlockedToolNames { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// Result is null when the script completes with undefined. Logs holds one entry per
    /// console.log call, in call order.
    /// </summary>
    public sealed class JavaScriptExecutionResult
    {
        public object Result { get; set; }

        public List<string> Logs { get; } = new List<string>();
    }

    /// <summary>
    /// What an invoked tool returns. ConvertToolResult reads the fields in a fixed order:
    /// ApprovalRequired, then Error, then Json, then Message.
    /// </summary>
    public sealed class JavaScriptToolCallResult
    {
        public string Json { get; set; }

        public string Message { get; set; }

        public string Error { get; set; }

        public ToolApprovalRequest ApprovalRequired { get; set; }
    }

    public static class JavaScriptExecutionHost
    {
        /// <summary>
        /// Exceptions from Jint (syntax errors, timeouts, statement or memory limits) and from the
        /// tool proxy propagate to the caller uncaught. The completion value is that of the last
        /// evaluated statement.
        /// </summary>
        public static JavaScriptExecutionResult Execute(
            string script,
            IDictionary<string, object> variables,
            Func<string, string, JavaScriptToolCallResult> toolInvoker,
            IEnumerable<string> availableToolNames,
            JavaScriptExecutionOptions options = null)
        {
            if (string.IsNullOrWhiteSpace(script))
                throw new ArgumentException("Script is required.", nameof(script));

            // The invoker may be null only when tool calls are explicitly disabled, because a null
            // options argument means the default AllowToolCalls = true.
            if (toolInvoker == null && (options == null || options.AllowToolCalls))
                throw new ArgumentNullException(nameof(toolInvoker));

            // The length check runs before an engine is created, so oversized scripts fail without
            // allocating one.
            var normalizedOptions = NormalizeOptions(script, options);
            var sanitizedTools = NormalizeAvailableTools(availableToolNames);
            var executionResult = new JavaScriptExecutionResult();
            var engine = CreateEngine(normalizedOptions);
            var toolProxy = new JavaScriptToolProxy(toolInvoker, sanitizedTools, normalizedOptions);

            ConfigureEngineGlobals(
                engine,
                executionResult,
                variables,
                sanitizedTools,
                new Func<string, JsValue, object>(toolProxy.Call));

            var completionValue = engine.Evaluate(script);
            executionResult.Result = IsUndefined(completionValue) ? null : completionValue.ToObject();
            return executionResult;
        }

        /// <summary>
        /// Same pipeline as Execute, except that tools.call returns a Task the script can await,
        /// and the script runs inside an async wrapper.
        /// </summary>
        public static async Task<JavaScriptExecutionResult> ExecuteAsync(
            string script,
            IDictionary<string, object> variables,
            Func<string, string, Task<JavaScriptToolCallResult>> toolInvoker,
            IEnumerable<string> availableToolNames,
            JavaScriptExecutionOptions options = null,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(script))
                throw new ArgumentException("Script is required.", nameof(script));

            if (toolInvoker == null && (options == null || options.AllowToolCalls))
                throw new ArgumentNullException(nameof(toolInvoker));

            var normalizedOptions = NormalizeOptions(script, options);
            var sanitizedTools = NormalizeAvailableTools(availableToolNames);
            var executionResult = new JavaScriptExecutionResult();
            var engine = CreateEngine(normalizedOptions);
            var toolProxy = new JavaScriptAsyncToolProxy(toolInvoker, sanitizedTools, normalizedOptions);

            ConfigureEngineGlobals(
                engine,
                executionResult,
                variables,
                sanitizedTools,
                new Func<string, JsValue, Task<object>>(toolProxy.CallAsync));

            // The wrapped script evaluates to the promise from the async function; its returned
            // value becomes Result.
            var completionValue = await engine
                .EvaluateAsync(WrapAsyncScript(script), cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            executionResult.Result = IsUndefined(completionValue) ? null : completionValue.ToObject();
            return executionResult;
        }

        /// <summary>
        /// Wraps the script so it can use await and return at top level. Example: "return 1;"
        /// becomes "(async () =&gt; {\nreturn 1;\n})()".
        /// </summary>
        private static string WrapAsyncScript(string script)
        {
            return "(async () => {\n" + script + "\n})()";
        }

        private static JavaScriptExecutionOptions NormalizeOptions(string script, JavaScriptExecutionOptions options)
        {
            var resolvedOptions = options ?? new JavaScriptExecutionOptions();
            if (resolvedOptions.MaxScriptLengthChars > 0 && script.Length > resolvedOptions.MaxScriptLengthChars)
            {
                throw new InvalidOperationException(
                    $"Script exceeds the maximum length of {resolvedOptions.MaxScriptLengthChars} characters.");
            }

            return resolvedOptions;
        }

        /// <summary>
        /// Drops blank names, removes case-insensitive duplicates (keeping the first spelling) and
        /// sorts. Example: ["b", "A", "a", " "] gives ["A", "b"].
        /// </summary>
        private static string[] NormalizeAvailableTools(IEnumerable<string> availableToolNames)
        {
            return (availableToolNames ?? Enumerable.Empty<string>())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.InvariantCultureIgnoreCase)
                .OrderBy(name => name, StringComparer.InvariantCultureIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// A fresh engine per run, so no script state carries over between executions.
        /// </summary>
        private static Engine CreateEngine(JavaScriptExecutionOptions options)
        {
            return new Engine(cfg =>
            {
                cfg.TimeoutInterval(options.TimeoutInterval);
                cfg.MaxStatements(options.MaxStatements);
                cfg.LimitMemory(options.MemoryLimitBytes);
                cfg.Constraints.PromiseTimeout = options.TimeoutInterval;
                // Needed so the Task returned by the async tools.call delegate reaches the script
                // as a promise it can await.
                cfg.ExperimentalFeatures |= ExperimentalFeature.TaskInterop;
            });
        }

        /// <summary>
        /// Scripts see exactly three globals: tools.availableTools and tools.call, console.log
        /// only, and vars as the given dictionary, or an empty one when null.
        /// </summary>
        private static void ConfigureEngineGlobals(
            Engine engine,
            JavaScriptExecutionResult executionResult,
            IDictionary<string, object> variables,
            IEnumerable<string> availableTools,
            Delegate callDelegate)
        {
            var toolsObject = new ExpandoObject() as IDictionary<string, object>;
            toolsObject["availableTools"] = availableTools?.ToArray() ?? Array.Empty<string>();
            toolsObject["call"] = callDelegate;

            var consoleObject = new ExpandoObject() as IDictionary<string, object>;
            // Bound to a single-parameter delegate, so each call records one entry built from its
            // first argument.
            consoleObject["log"] = new Action<JsValue>(value =>
            {
                executionResult.Logs.Add(NormalizeConsoleValue(value));
            });

            engine.SetValue("tools", toolsObject);
            engine.SetValue("console", consoleObject);
            engine.SetValue("vars", variables ?? new Dictionary<string, object>());
        }

        /// <summary>
        /// undefined becomes "undefined" and null becomes "null", and strings are kept as-is. Other
        /// values are JSON-serialized, e.g. {a:1} becomes {"a":1}; if serialization throws,
        /// ToString() is used.
        /// </summary>
        private static string NormalizeConsoleValue(JsValue value)
        {
            if (IsUndefined(value))
                return "undefined";

            var normalized = value.ToObject();
            if (normalized == null)
                return "null";

            if (normalized is string stringValue)
                return stringValue;

            try
            {
                return JsonConvert.SerializeObject(normalized);
            }
            catch
            {
                return normalized.ToString();
            }
        }

        internal static bool IsUndefined(JsValue value)
        {
            return value == null || value.Type == Jint.Runtime.Types.Undefined;
        }

        internal static bool IsNullOrUndefined(JsValue value)
        {
            return value == null || value.Type == Jint.Runtime.Types.Undefined || value.Type == Jint.Runtime.Types.Null;
        }
    }

    /// <summary>
    /// Shared base of the sync and async tool proxies. Tool name lookups are case-insensitive
    /// throughout.
    /// </summary>
    internal abstract class JavaScriptToolProxyBase
    {
        private readonly HashSet<string> _availableTools;
        private readonly HashSet<string> _blockedToolNames;
        private readonly JavaScriptExecutionOptions _options;

        protected JavaScriptToolProxyBase(IEnumerable<string> availableToolNames, JavaScriptExecutionOptions options)
        {
            _options = options ?? new JavaScriptExecutionOptions();
            _availableTools = new HashSet<string>(availableToolNames ?? Enumerable.Empty<string>(), StringComparer.InvariantCultureIgnoreCase);
            _blockedToolNames = new HashSet<string>(_options.BlockedToolNames ?? Array.Empty<string>(), StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Checks run in order: blank name, calls disabled, self-invocation, blocked list,
        /// availability. A blocked name therefore gets the "cannot be invoked" message even when it
        /// is listed as available.
        /// </summary>
        protected void ValidateToolCall(string toolName)
        {
            if (string.IsNullOrWhiteSpace(toolName))
                throw new InvalidOperationException("Tool name is required.");

            if (!_options.AllowToolCalls)
                throw new InvalidOperationException("Tool calls are not allowed in this JavaScript context.");

            if (_options.BlockSelfInvocation &&
                toolName.Equals(_options.SelfToolName, StringComparison.InvariantCultureIgnoreCase))
            {
                throw new InvalidOperationException($"Tool '{toolName}' cannot be invoked from JavaScript.");
            }

            if (_blockedToolNames.Contains(toolName))
                throw new InvalidOperationException($"Tool '{toolName}' cannot be invoked from this JavaScript tool.");

            if (!_availableTools.Contains(toolName))
                throw new InvalidOperationException($"Tool '{toolName}' is not available.");
        }

        /// <summary>
        /// null or undefined arguments become "{}", so the invoker always receives a JSON object
        /// string.
        /// </summary>
        protected static string SerializeArgs(JsValue args)
        {
            if (JavaScriptExecutionHost.IsNullOrUndefined(args))
                return "{}";

            var arguments = args.ToObject();
            return JsonConvert.SerializeObject(arguments);
        }

        /// <summary>
        /// A null result counts as empty and yields null. An approval request or an error throws,
        /// which aborts the script's call. Non-blank Json is deserialized into an untyped Json.NET
        /// value, and otherwise the plain Message string is returned.
        /// </summary>
        protected static object ConvertToolResult(JavaScriptToolCallResult result)
        {
            var resolvedResult = result ?? new JavaScriptToolCallResult();
            if (resolvedResult.ApprovalRequired != null)
                throw new JavaScriptToolApprovalRequiredException(resolvedResult.ApprovalRequired);

            if (!string.IsNullOrWhiteSpace(resolvedResult.Error))
                throw new InvalidOperationException(resolvedResult.Error);

            if (!string.IsNullOrWhiteSpace(resolvedResult.Json))
                return JsonConvert.DeserializeObject(resolvedResult.Json);

            if (!string.IsNullOrWhiteSpace(resolvedResult.Message))
                return resolvedResult.Message;

            return null;
        }
    }
}
