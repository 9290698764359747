/*
 * Runs a script string in a fresh Jint engine, either synchronously or wrapped as an async
 * function, and returns its value together with the lines it logged. Each run builds its own
 * options, tool list, memory constraint, engine and tool proxy, so no engine state carries over
 * between calls. The engine and the proxy share one memory constraint, which lets each tool call
 * reset the memory baseline. Scripts see three globals: `tools` (the available names plus a call
 * function), `console.log`, and `vars`.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jint;
using Jint.Native;
using Newtonsoft.Json;

namespace Ixrovik.Ai.Functions
{
    public static class JavaScriptExecutionHost
    {
        public static JavaScriptExecutionResult Execute(
            string script,
            IDictionary<string, object> variables,
            Func<string, string, JavaScriptToolCallResult> toolInvoker,
            IEnumerable<string> availableToolNames,
            JavaScriptExecutionOptions options = null)
        {
            if (string.IsNullOrWhiteSpace(script))
                throw new ArgumentException("Script is required.", nameof(script));

            // A null invoker is accepted only when options are given with AllowToolCalls off; the
            // proxy then keeps the null, and ValidateToolCall rejects every call before the
            // invoker would be used.
            if (toolInvoker == null && (options == null || options.AllowToolCalls))
                throw new ArgumentNullException(nameof(toolInvoker));

            // The length check inside NormalizeOptions runs before any engine is built, so an
            // oversized script fails without allocating one.
            var normalizedOptions = NormalizeOptions(script, options);
            var tools = NormalizeAvailableTools(availableToolNames);
            var executionResult = new JavaScriptExecutionResult();
            var memoryConstraint = new ScriptMemoryConstraint(normalizedOptions.MemoryLimitBytes);
            // The same constraint instance goes to both the engine and the proxy, so the proxy's
            // rebaseline after a tool call moves the limit the engine enforces.
            var engine = CreateEngine(normalizedOptions, memoryConstraint);
            var toolProxy = new JavaScriptToolProxy(toolInvoker, tools, normalizedOptions, memoryConstraint);

            ConfigureEngineGlobals(engine, executionResult, variables, tools, toolProxy.Call);

            // Evaluate yields the script's completion value, for example 3 for `1 + 2`; undefined
            // becomes a C# null instead of a converted object.
            var result = engine.Evaluate(script);
            executionResult.Result = IsUndefined(result) ? null : result.ToObject();
            return executionResult;
        }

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
            var tools = NormalizeAvailableTools(availableToolNames);
            var executionResult = new JavaScriptExecutionResult();
            var memoryConstraint = new ScriptMemoryConstraint(normalizedOptions.MemoryLimitBytes);
            var engine = CreateEngine(normalizedOptions, memoryConstraint);
            var toolProxy = new JavaScriptAsyncToolProxy(toolInvoker, tools, normalizedOptions, memoryConstraint);

            ConfigureEngineGlobals(engine, executionResult, variables, tools, toolProxy.CallAsync);

            // The wrapped script is a function body, so its value must come from an explicit
            // `return`; a trailing expression alone leaves the result undefined, and so null.
            var result = await engine.EvaluateAsync(WrapAsyncScript(script), cancellationToken: cancellationToken).ConfigureAwait(false);
            executionResult.Result = IsUndefined(result) ? null : result.ToObject();
            return executionResult;
        }

        private static string WrapAsyncScript(string script)
        {
            // The async arrow function lets the script use top-level `await` on tool calls; the
            // newlines keep a trailing line comment in the script from swallowing the closing
            // braces.
            return $"(async () => {{\n{script}\n}})()";
        }

        private static JavaScriptExecutionOptions NormalizeOptions(string script, JavaScriptExecutionOptions options)
        {
            var normalizedOptions = options ?? new JavaScriptExecutionOptions();
            // A limit of zero or less turns the length check off.
            if (normalizedOptions.MaxScriptLengthChars > 0 && script.Length > normalizedOptions.MaxScriptLengthChars)
            {
                throw new InvalidOperationException(
                    $"Script exceeds the maximum length of {normalizedOptions.MaxScriptLengthChars} characters.");
            }

            return normalizedOptions;
        }

        private static string[] NormalizeAvailableTools(IEnumerable<string> availableToolNames)
        {
            // Blank names are dropped, duplicates removed ignoring case, and the rest sorted; for
            // example ["b", "A", "a", " "] becomes ["A", "b"], because Distinct keeps the first
            // spelling it meets.
            return (availableToolNames ?? Enumerable.Empty<string>())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.InvariantCultureIgnoreCase)
                .OrderBy(name => name, StringComparer.InvariantCultureIgnoreCase)
                .ToArray();
        }

        private static Engine CreateEngine(JavaScriptExecutionOptions options, ScriptMemoryConstraint memoryConstraint)
        {
            return new Engine(cfg =>
            {
                cfg.TimeoutInterval(options.TimeoutInterval);
                cfg.MaxStatements(options.MaxStatements);
                cfg.Constraint(memoryConstraint);
                // The promise timeout is set to the statement timeout so an awaited tool call that
                // never settles is bounded like ordinary code.
                cfg.Constraints.PromiseTimeout = options.TimeoutInterval;
                // TaskInterop lets the Task returned by the async proxy appear to scripts as an
                // awaitable promise.
                cfg.ExperimentalFeatures |= Jint.ExperimentalFeature.TaskInterop;
            });
        }

        private static void ConfigureEngineGlobals(
            Engine engine,
            JavaScriptExecutionResult executionResult,
            IDictionary<string, object> variables,
            IEnumerable<string> availableTools,
            Delegate callDelegate)
        {
            // ExpandoObject gives the script plain properties: `tools.availableTools` and
            // `tools.call(name, args)`.
            var toolsObject = new ExpandoObject();
            var toolsDictionary = (IDictionary<string, object>)toolsObject;
            toolsDictionary["availableTools"] = availableTools?.ToArray() ?? Array.Empty<string>();
            toolsDictionary["call"] = callDelegate;

            var consoleObject = new ExpandoObject();
            var consoleDictionary = (IDictionary<string, object>)consoleObject;
            // The closure appends to the result object built by the caller, so the logs gathered
            // during evaluation are already present when the result is returned.
            consoleDictionary["log"] = new Action<JsValue>(value =>
            {
                executionResult.Logs.Add(NormalizeConsoleValue(value));
            });

            engine.SetValue("tools", toolsObject);
            engine.SetValue("console", consoleObject);
            // The caller's dictionary itself is exposed, not a copy; a null dictionary becomes an
            // empty one so `vars` is always defined.
            engine.SetValue("vars", variables ?? new Dictionary<string, object>());
        }

        private static string NormalizeConsoleValue(JsValue value)
        {
            if (IsUndefined(value))
                return "undefined";

            var obj = value.ToObject();
            if (obj == null)
                return "null";

            if (obj is string text)
                return text;

            // Values that are neither undefined, null nor strings are written as JSON; if
            // serialization throws, the value's ToString output is logged instead.
            try
            {
                return JsonConvert.SerializeObject(obj);
            }
            catch
            {
                return obj.ToString();
            }
        }

        /// <summary>
        /// A C# null counts as undefined here, so a missing value and a script undefined are
        /// treated the same.
        /// </summary>
        internal static bool IsUndefined(JsValue value)
        {
            return value == null || value.Type == Jint.Runtime.Types.Undefined;
        }

        /// <summary>
        /// Used where JS null and undefined must both mean "no value", such as tool arguments.
        /// </summary>
        internal static bool IsNullOrUndefined(JsValue value)
        {
            return value == null || value.Type == Jint.Runtime.Types.Undefined || value.Type == Jint.Runtime.Types.Null;
        }
    }
}
