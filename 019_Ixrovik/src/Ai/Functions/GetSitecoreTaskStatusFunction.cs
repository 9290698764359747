/*
 * Exposes a "get-sitecore-task-status" agent tool that the model calls repeatedly with the
 * executionId from run-sitecore-task until the job reports completion. ExecuteAsync checks the
 * argument and asks the injected execution service for a status snapshot. It returns a one-line
 * message plus the whole snapshot as JSON. A missing snapshot, or any exception from the service,
 * becomes an error result instead of propagating. Nothing is awaited, so every result is wrapped
 * in an already completed task.
 */
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.SitecoreTasks;
using System;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// AI function to poll the status of a Sitecore task started with run-sitecore-task.
    /// </summary>
    public class GetSitecoreTaskStatusFunction : BaseAgentFunction
    {
        private readonly ISitecoreTaskExecutionService _sitecoreTaskExecutionService;

        public GetSitecoreTaskStatusFunction(
            ISitecoreTaskExecutionService sitecoreTaskExecutionService,
            ITraceLog traceLog) : base(traceLog)
        {
            // A missing service fails at construction, not on the first poll.
            _sitecoreTaskExecutionService = sitecoreTaskExecutionService ??
                throw new ArgumentNullException(nameof(sitecoreTaskExecutionService));
        }

        public override string FunctionName => "get-sitecore-task-status";
        public override string Description => "Gets the status of a Sitecore task started with run-sitecore-task. Use this to poll until the Sitecore job completes.";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var parameters = new GptFunctionParameters
            {
                type = "object",
                properties = new System.Collections.Generic.Dictionary<string, GptFunctionParameter>
                {
                    ["executionId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "The executionId (Sitecore job handle) returned from run-sitecore-task."
                    }
                },
                required = new System.Collections.Generic.List<string> { "executionId" }
            };

            return Task.FromResult(parameters);
        }

        public override Task<ToolCallResult> ExecuteAsync(
            string args,
            string callId,
            bool isComplete,
            AgentFunctionCallContext context,
            User user = null)
        {
            // While arguments are still streaming, it returns a completed task holding null, so
            // nothing runs until the call is whole.
            if (!isComplete)
                return Task.FromResult<ToolCallResult>(null);

            // A failed parse is reported apart from a blank ID, so the model can tell malformed
            // JSON from a missing value.
            var taskArgs = ParseFunctionArgs<Args>(args);
            if (taskArgs == null)
                return Task.FromResult(new ToolCallResult { Error = "Invalid arguments" });

            if (string.IsNullOrWhiteSpace(taskArgs.ExecutionId))
                return Task.FromResult(new ToolCallResult { Error = "executionId is required" });

            try
            {
                // Looks the execution up by its ID; a null snapshot means the service holds no
                // record of it.
                var snapshot = _sitecoreTaskExecutionService.GetStatus(taskArgs.ExecutionId);

                if (snapshot == null)
                {
                    // Execution not found - could be a very old execution or app restart.
                    // Return a clear message so the model can decide whether to retry or give up.
                    return Task.FromResult(new ToolCallResult
                    {
                        Error = "Execution not found. The app may have restarted, or the execution may have expired from memory."
                    });
                }

                // The wording depends on IsComplete: a finished task reads "...completed with
                // status <Status>.", one still going reads "... is <Status>.", which tells the
                // model whether to keep polling.
                var message = snapshot.IsComplete
                    ? $"Sitecore task '{snapshot.TaskName}' completed with status {snapshot.Status}."
                    : $"Sitecore task '{snapshot.TaskName}' is {snapshot.Status}.";

                // The full snapshot is serialized with Newtonsoft, so the model also sees every
                // public property beyond name and status.
                return Task.FromResult(new ToolCallResult
                {
                    Message = message,
                    Json = JsonConvert.SerializeObject(snapshot)
                });
            }
            catch (Exception ex)
            {
                // The full exception goes to the trace log, while the model receives only its
                // message text.
                TraceLog.Error<GetSitecoreTaskStatusFunction>("Error getting Sitecore task status", ex);
                return Task.FromResult(new ToolCallResult
                {
                    Error = $"Failed to get Sitecore task status: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Binds the "executionId" key of the model's JSON to ExecutionId.
        /// </summary>
        private sealed class Args
        {
            [JsonProperty("executionId")]
            public string ExecutionId { get; set; }
        }
    }
}
