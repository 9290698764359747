using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;
using Ixrovik.Models;
using Ixrovik.Services;
using Ixrovik.Settings;
using Ixrovik.Tasks;

namespace Ixrovik.Agents.Execution {
    /// <summary>
    /// Prepares the immutable request for one agent run: selects tools per mode, builds messages,
    /// resolves implicit tools, and builds function definitions — without mutating the passed
    /// messages list.
    /// </summary>
    public sealed class AgentRequestPreparer {
        private readonly IAgentRepository _agentRepository;
        private readonly IMessageBuilder _messageBuilder;
        private readonly IAgentDocumentRepository _documentRepository;
        private readonly ITaskService _taskService;
        private readonly ITraceLog _traceLog;
        private readonly bool _previewOnly;

        /// <summary>
        /// <paramref name="previewOnly"/> is Preview's mode: the loaded-tools fetch is skipped,
        /// the configured tools are built in preview mode, and a concrete
        /// <see cref="MessageBuilder"/> is switched to preview as well.
        /// </summary>
        public AgentRequestPreparer(IAgentRepository agentRepository, IMessageBuilder messageBuilder,
                IAgentDocumentRepository documentRepository, ITaskService taskService, ITraceLog traceLog,
                bool previewOnly = false) {
            _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
            _messageBuilder = messageBuilder ?? throw new ArgumentNullException(nameof(messageBuilder));
            _documentRepository = documentRepository;
            _taskService = taskService;
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
            _previewOnly = previewOnly;
            // The preview switch reaches only the concrete builder; any other IMessageBuilder
            // keeps building as in a live run.
            if (previewOnly && messageBuilder is MessageBuilder concreteBuilder) {
                concreteBuilder.PreviewOnly = true;
            }
        }

        /// <summary>
        /// Resolve the agent's tool set for <paramref name="mode"/>. Refreshes
        /// LoadedToolNames when missing, builds the configured tools, adds the
        /// decision, document and task-attachment tools the agent qualifies for,
        /// and finally drops whatever the run is not eligible for.
        /// </summary>
        /// <param name="execution">The run's execution context, or <c>null</c> when there
        /// is none.</param>
        public async Task<Dictionary<string, (string Code, AgentToolConfig Config)>> GetToolsForModeAsync(
                AgentProfile profile, string mode, Agent agent, AgentExecutionContext execution = null) {
            // Coerce first, so the read-only check below and the tool build both see the mode the
            // run will actually use.
            mode = McpExecutionPolicy.CoerceRunMode(agent, mode);
            // Not every caller brings LoadedToolNames with the agent, so fetch it here.
            // Preview has no run to fetch for and gets an empty list instead.
            if (agent != null && agent.LoadedToolNames == null && !AgentModes.IsReadOnly(mode)) {
                try {
                    agent.LoadedToolNames = _previewOnly
                        ? new List<string>()
                        : await _agentRepository.GetLoadedToolNamesAsync(agent.Id);
                } catch (Exception ex) {
                    // A failed fetch is not fatal; the run goes on with an empty list, which also
                    // stops a refetch on the next call for this agent.
                    _traceLog.Warn<AgentRequestPreparer>($"Failed to fetch loaded tools for agent {agent.Id}; continuing " +
                        $"without them. {ex.Message}");
                    agent.LoadedToolNames = new List<string>();
                }
            }
            // Eligibility is taken once, before any tool is added, so the tools added below are
            // filtered by the same rules as the configured ones.
            var eligibility = AgentToolEligibility.For(agent, execution);
            var tools = await AgentToolSetHelper.BuildConfiguredToolsAsync(profile, mode, agent, _traceLog, eligibility, !_previewOnly);
            // The decision-point task agent always gets apply-decision.
            if (await TaskFunctionUserContextHelper.IsDecisionPointTaskAgentAsync(agent, _taskService, _traceLog)) {
                // Entries already present are kept, so a configured apply-decision keeps its own
                // code and config.
                foreach (var deferred in AgentSkillHelper.GetToolsByName(new[] { "apply-decision" })) {
                    if (!tools.ContainsKey(deferred.Key)) {
                        tools.Add(deferred.Key, deferred.Value);
                    }
                }
            }
            bool taskAgentSkillCoverage = await TaskFunctionUserContextHelper
                .HasAccessibleTaskAttachmentsAsync(agent, _taskService, _traceLog);
            // Implicit tools carry no config; the tool name doubles as its code.
            foreach (var implicitTool in await ImplicitDocumentTools.ResolveAsync(
                    profile, tools,
                    ImplicitDocumentTools.HasDocuments(_documentRepository, agent),
                    taskAgentSkillCoverage,
                    ex => _traceLog.Warn<AgentRequestPreparer>($"Failed to check documents for agent {agent?.Id}; leaving document tools enabled. {ex.Message}"),
                    ImplicitDocumentTools.HasWrittenDocuments(_documentRepository, agent))) {
                if (!tools.ContainsKey(implicitTool)) {
                    tools.Add(implicitTool, (implicitTool, null));
                }
            }
            // An agent with an associated task gets the task-attachment tools.
            if (TaskFunctionUserContextHelper.HasAssociatedTask(agent)) {
                if (!tools.ContainsKey("read-task-attachment")) {
                    tools.Add("read-task-attachment", ("read-task-attachment", null));
                }
                if (!tools.ContainsKey("write-task-attachment")) {
                    tools.Add("write-task-attachment", ("write-task-attachment", null));
                }
            }
            // This runs last on purpose: decision, document and attachment tools added above can
            // still be dropped for an ineligible run.
            eligibility.RemoveIneligible(tools);
            return tools;
        }

        public Task<List<ChatMessage>> BuildMessagesAsync(Agent agent, AgentExecutionContext context, AgentProfile profile,
                bool useManagedTodoMode = false, bool skipInteractiveInstructions = false, string systemPromptOverride = null,
                bool hasCurrentUserMessage = false, int? contextWindowTokens = null, AiModel aiModel = null) =>
            _messageBuilder.BuildMessagesAsync(agent, context, profile, useManagedTodoMode, skipInteractiveInstructions,
                systemPromptOverride, hasCurrentUserMessage, contextWindowTokens, aiModel);

        /// <summary>
        /// The prompt wire shape, in one place: the user role, the "user" name, the prompt,
        /// and the id that lets the event be reported.
        /// </summary>
        public static ChatMessage UserPromptMessage(string prompt, Guid? requestId = null) => new() {
            Role = "user",
            Name = "user",
            Content = prompt ?? string.Empty,
            RequestId = requestId
        };

        /// <summary>
        /// Builds function definitions for the run. Returns null when there are no functions.
        /// </summary>
        public static async Task<List<GptFunction>> FunctionDefinitionsAsync(EditFunctions functions,
                FunctionCallContext context) =>
            functions == null ? null : await functions.GetFunctions(context);

        /// <summary>
        /// Assemble everything a run needs from one <paramref name="execution"/>: the store scope,
        /// the messages, the function definitions and the sorted tool names. A refused scope
        /// yields a request with nothing else in it.
        /// </summary>
        public async Task<AgentPreparedRequest> PrepareAsync(Agent agent, AgentProfile profile, AgentExecutionContext execution,
                IAgentFunctionsFactory functionsFactory) {
            if (agent == null) throw new ArgumentNullException(nameof(agent));
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            if (execution == null) throw new ArgumentNullException(nameof(execution));
            if (functionsFactory == null) throw new ArgumentNullException(nameof(functionsFactory));

            var scope = AgentStoreScopeResolver.For(agent, execution);
            if (scope.IsRefused) {
                // A refused request carries empty messages, tools and names, since the constructor
                // replaces nulls; callers read Refusal instead.
                return new AgentPreparedRequest(scope, null, null, null);
            }

            // The execution is passed through so eligibility can depend on this run, not just on
            // the agent.
            var tools = await GetToolsForModeAsync(profile, execution.Mode, agent, execution);

            // A turn without a prompt ships no user message at all.
            bool hasPrompt = !string.IsNullOrEmpty(execution.Prompt);

            var messages = await BuildMessagesAsync(
                agent,
                execution,
                profile,
                useManagedTodoMode: false,
                skipInteractiveInstructions: execution.SkipInteractiveInstructions,
                systemPromptOverride: execution.SystemPromptOverride,
                hasCurrentUserMessage: hasPrompt);

            // The user message is appended after the built history, and only when
            // hasCurrentUserMessage was also told true, so the builder and the list agree.
            if (hasPrompt) {
                messages.Add(UserPromptMessage(execution.Prompt, execution.RequestId));
            }

            // Only the definitions are built here and nothing is run, so the stream
            // callback is a no-op.
            var functions = functionsFactory.Create(tools, null);

            // The no-op callback matches the definitions-only build: nothing is streamed while
            // preparing.
            var callContext = AgentFunctionCallContext.CreateForRun(
                agent,
                profile,
                execution,
                null,
                _ => Task.CompletedTask);

            var functionsDefinitions = await FunctionDefinitionsAsync(functions, callContext)
                ?? new List<GptFunction>();

            return new AgentPreparedRequest(
                scope,
                messages,
                functionsDefinitions,
                tools.Keys.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList());
        }
    }

    /// <summary>
    /// Immutable, already-prepared request for one agent run. Produced by
    /// <see cref="AgentRequestPreparer.PrepareAsync"/>.
    /// </summary>
    public sealed class AgentPreparedRequest {
        public AgentPreparedRequest(AgentStoreScope scope, List<ChatMessage> messages, List<GptFunction> tools,
                IReadOnlyList<string> toolNames) {
            Scope = scope;
            // Null lists become empty ones, so consumers never null-check Messages, Tools or
            // ToolNames.
            Messages = messages ?? new List<ChatMessage>();
            Tools = tools ?? new List<GptFunction>();
            ToolNames = toolNames ?? Array.Empty<string>();
        }

        public AgentStoreScope Scope { get; }

        public string Refusal => Scope?.Refusal;

        public List<ChatMessage> Messages { get; }
        public List<GptFunction> Tools { get; }
        public IReadOnlyList<string> ToolNames { get; }
    }
}
