using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
	/// <summary>
	/// Function that sends a prompt to a spawned child agent by adding it to their queue.
	/// This allows the current agent to provide additional instructions or queries to agents
	/// it has spawned, which will be processed when they become ready.
	/// </summary>
	public class SendPromptToAgentFunction : BaseAgentFunction
	{
		/// <summary>
		/// Used both to look up the target agent and to enqueue the prompt.
		/// </summary>
		private readonly IAgentRepository _agentRepository;

		/// <summary>
		/// Initializes a new instance of the <see cref="SendPromptToAgentFunction"/> class.
		/// </summary>
		/// <param name="agentRepository">Repository for accessing spawned agents.</param>
		/// <param name="traceLog">Trace log for recording execution details.</param>
		public SendPromptToAgentFunction(IAgentRepository agentRepository, ITraceLog traceLog)
			: base(traceLog)
		{
			_agentRepository = agentRepository;
		}

		/// <inheritdoc />
		public override string FunctionName => "send-prompt-to-agent";

		/// <inheritdoc />
		public override string Description => "Sends a prompt or instruction to a spawned child agent. " +
			"The prompt is added to the target agent's queue and will be processed when the agent is ready. " +
			"Useful for sending additional instructions or queries to running agents.";

		/// <inheritdoc />
		public override string DefaultFolderName => "Agents";

		/// <inheritdoc />
		public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
		{
			return Task.FromResult(new GptFunctionParameters
			{
				type = "object",
				properties = new Dictionary<string, GptFunctionParameter>
				{
					{
						"agentId",
						new GptFunctionParameter
						{
							type = "string",
							description = "The ID (GUID) of the target agent to send the prompt to"
						}
					},
					{
						"prompt",
						new GptFunctionParameter
						{
							type = "string",
							description = "The prompt or instruction to send to the agent"
						}
					},
					{
						"priority",
						new GptFunctionParameter
						{
							type = "integer",
							description = "Optional priority level (0-10, higher = more urgent). Default is 5."
						}
					}
				},
				required = new List<string> { "agentId", "prompt" }
			});
		}

		/// <inheritdoc />
		public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
		{
			// A null result means the call is not finished yet, so nothing is queued from partial
			// arguments.
			if (!isComplete)
			{
				return null; // Wait until we have all the arguments
			}

			if (string.IsNullOrWhiteSpace(args))
			{
				return new ToolCallResult { Error = "Arguments are required" };
			}

			SendPromptArgs parsed;
			try
			{
				// ParseFunctionArgs may return null instead of throwing, so the check below also
				// covers a null result.
				parsed = ParseFunctionArgs<SendPromptArgs>(args);
			}
			catch (Exception ex)
			{
				return new ToolCallResult { Error = $"Failed to parse arguments: {ex.Message}" };
			}

			if (parsed == null || string.IsNullOrWhiteSpace(parsed.AgentId))
			{
				return new ToolCallResult { Error = "agentId is required" };
			}

			if (string.IsNullOrWhiteSpace(parsed.Prompt))
			{
				return new ToolCallResult { Error = "prompt is required" };
			}

			// Parse the agent ID
			if (!Guid.TryParse(parsed.AgentId, out var targetAgentId))
			{
				return new ToolCallResult { Error = "Invalid agentId format" };
			}

			try
			{
				// Verify the target agent exists
				var targetAgent = await _agentRepository.GetAgentAsync(targetAgentId, false, false);
				if (targetAgent == null)
				{
					return new ToolCallResult { Error = $"Target agent not found: {parsed.AgentId}" };
				}

				// Verify ownership - only allow sending prompts to agents spawned by the current agent
				// This prevents agents from sending prompts to unrelated agents
				if (context.Agent == null || targetAgent.ParentAgentId != context.Agent.Id)
				{
					return new ToolCallResult { Error = "Access denied: Can only send prompts to agents that you spawned" };
				}

				// Check if the target agent is closed
				if (targetAgent.Status == AgentChatStatus.Closed)
				{
					return new ToolCallResult { Error = $"Cannot send prompt to agent '{targetAgent.Name}': Agent is closed" };
				}

				// Validate priority
				int priority = Math.Max(0, Math.Min(10, parsed.Priority));

				// Add the prompt to the target agent's queue
				var queueEntry = await _agentRepository.AddPromptToQueueAsync(
					targetAgentId,
					parsed.Prompt,
					context.Agent.Id,      // Source agent ID
					context.Agent.UserId,  // User ID for tracking
					null,                   // No conversation ID
					priority
				);

				// QueueId comes from the repository's returned entry, so a null entry would throw
				// into the catch below.
				var result = new SendPromptToAgentResult
				{
					Success = true,
					QueueId = queueEntry.Id,
					TargetAgentId = targetAgentId,
					TargetAgentName = targetAgent.Name,
					Message = $"Prompt successfully sent to agent",
					Priority = priority
				};

				return new ToolCallResult
				{
					Json = JsonConvert.SerializeObject(result),
					Message = "Prompt successfully sent to agent"
				};
			}
			catch (Exception ex)
			{
				TraceLog.Error<SendPromptToAgentFunction>("Error sending prompt to agent", ex);
				return new ToolCallResult { Error = $"Failed to send prompt: {ex.Message}" };
			}
		}

		/// <summary>
		/// Represents the arguments for sending a prompt to an agent.
		/// </summary>
		public class SendPromptArgs
		{
			/// <summary>
			/// Gets or sets the ID of the target agent (as a string GUID).
			/// </summary>
			[JsonProperty("agentId")]
			public string AgentId { get; set; }

			/// <summary>
			/// Gets or sets the prompt or instruction text to send.
			/// </summary>
			[JsonProperty("prompt")]
			public string Prompt { get; set; }

			/// <summary>
			/// Gets or sets the priority level (0-10, higher = more urgent).
			/// Default is 5.
			/// </summary>
			[JsonProperty("priority")]
			public int Priority { get; set; } = 5;
		}

		/// <inheritdoc />
		public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
		{
			// This function doesn't require approval - it's safe for agents to send prompts
			// to agents they spawned
			return new ApprovalInfo
			{
				Status = ApprovalStatus.NotRequired
			};
		}
	}
}
