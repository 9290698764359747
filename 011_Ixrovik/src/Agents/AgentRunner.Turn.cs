#if BACKEND_ONLY
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;
using Ixrovik.CodeControl;
using Ixrovik.Data;
using Ixrovik.Models;
using Ixrovik.Settings;
using Ixrovik.Utils;
using Ixrovik.Vault;
using Ixrovik.Vault.Storage;
using Ixrovik.Subscriptions;
using MyShit.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using Ixrovik.Masking;
using System.Collections.Concurrent;
using System.Threading;
using Ixrovik.Agents.Execution;

namespace Ixrovik.Agents
{
	public partial class AgentRunner
	{
		/// <summary>
		/// Execute DoStructuredChatCompletion with streaming callback support
		/// </summary>
		private async Task<Ai.Clients.GptResponse> ExecuteStreamingCompletion(
			Ai.Clients.ChatGptApiClient client,
			string prompt,
			string model,
			AiModel aiModel,
			AgentExecutionContext context,
			CancellationToken cancellationToken,
			Func<EditorAiResponse, Task> callback,
			TotalCostTracker costTracker,
			CostTracker contentTracker,
			AgentResponseMessage responseMessage,
			Models.Agent agent,
			AgentProfile profile,
			IReadOnlyList<Ai.Clients.ChatMessage>? extraModelMessages = null)
		{
			int callbackCount = 0;
			int throttledCount = 0;
			DateTime lastUpdate = DateTime.Now;

			// Early approval and execution optimization
			var functions = agent.tools as AgentFunctions;

			// Execute DoStructuredChatCompletion with callback
			var requestOptions = BuildAgentRequestOptions(PendingReportedUsage);
			var response = await client.DoStructuredChatCompletion(prompt, aiModel, context, cancellationToken, extraModelMessages, async (response) =>
			{
				heartbeatMonitor?.MarkProviderResponseObserved();

				// Track time to the first model chunk so the runner can distinguish
				// "waiting for the provider to start responding" from a mid-stream stall.
				// Only the first assignment per attempt is retained.
				if (responseMessage.AccountingAttempt != null
				    && responseMessage.AccountingAttempt.TimeToFirstChunkMs == null)
				{
					responseMessage.AccountingAttempt.TimeToFirstChunkMs =
						(int)Math.Min(int.MaxValue, responseMessage.AccountingAttempt.Clock.ElapsedMilliseconds);
				}

				callbackCount++;

				if ((DateTime.Now - lastUpdate).TotalMilliseconds > 20)
				{
					// Update the response message content non-destructively (no repeated concatenation)
					responseMessage.Content = AgentMessageSanitizer.SanitizeAssistantContent(response.Content, profile, partial: true);
					responseMessage.Reasoning = response.Reasoning;
					responseMessage.ReasoningDetails = response.ReasoningDetails;
					// Expose partial tool calls so the frontend can render an approval-preview
					// item while the provider is still streaming the call's arguments.
					var filteredPartialCalls = response.ToolCalls?
						.Where(call => explicitSingleToolCallScope == null
							|| explicitSingleToolCallScope.Allows(
								call?.Function?.Name,
								responseMessage.Id,
								call?.Index ?? -1,
								call?.Id))
						.ToList();

					responseMessage.tool_calls = filteredPartialCalls;

					// EARLY APPROVAL + CONCURRENT EXECUTION OPTIMIZATION
					// Phase 1: Check for new tool calls and check approval before provider stream completes
					if (filteredPartialCalls != null)
					{
						foreach (var call in filteredPartialCalls)
						{
							var extendedCall = context.ToolCalls.FirstOrDefault(x => x.Id == call.Id);
							if (extendedCall == null)
							{
								extendedCall = new ExtendedToolCall
								{
									Id = call.Id,
									Type = call.Type,
									Function = call.Function,
									Index = call.Index,
									AssistantMessageIndex = responseMessage.Id
								};
								context.ToolCalls.Add(extendedCall);
							}
							else if (extendedCall.AssistantMessageIndex != responseMessage.Id
								|| !IsSameToolCallPayload(extendedCall, call))
							{
								// Provider emitted a tool call that reuses an id already recorded
								// from an earlier assistant message. Reset it so the new call does
								// not inherit the previous call's Result/Error.
								ResetReusedToolCall(extendedCall, call);
								extendedCall.AssistantMessageIndex = responseMessage.Id;
							}

							try
							{
								// Check if we need early approval
								int currentArgsLength = call.Function?.Arguments?.Length ?? 0;
								if (functions != null && call.Function != null &&
									(!extendedCall.IsCompleted || currentArgsLength > extendedCall.LastExecutedArgsLength))
								{
									await SendUpdateChunkAsync(callback, response, contentTracker, responseMessage.Id, costTracker, model, aiModel, agent, profile);

									// Process the function call stream (non-destructively)
									var cleanedFunctionArgs = Utils.JsonCleaner.CleanupJson(call.Function.Arguments, out bool isComplete);
									var jsonClean = !string.IsNullOrWhiteSpace(cleanedFunctionArgs);
									if (!jsonClean)
									{
										// Arguments are not yet parseable JSON
										isComplete = false;
									}

									var cleanedFunctionCall = new Ai.Clients.FunctionCall
									{
										Arguments = cleanedFunctionArgs,
										Name = call.Function.Name,
										ThoughtSignature = call.Function.ThoughtSignature
									};

									// Check early approval
									bool needsApproval = false;
									if (functions is AgentFunctions agentFunctions && context is AgentFunctionCallContext functionContext)
									{
										if (!agentFunctions.AllowsStreamingExecution(call.Function?.Name))
										{
											needsApproval = true;
										}

										if (functionContext.IsAutoMode)
										{
											needsApproval = true;
										}

										if (agentFunctions.IsDialogTool(call.Function?.Name))
										{
											needsApproval = true;
										}
										var approvalInfo = agentFunctions.GetApprovalInfo(cleanedFunctionCall, functionContext, isComplete);
										if (approvalInfo == null || approvalInfo.Status != ApprovalStatus.Bypass)
										{
											needsApproval = true;
											if (!functionContext.IsAutoMode &&
												AgentApprovalPolicy.RequiresApproval(functionContext.Mode, approvalInfo?.Status, agentFunctions.RequiresApprovalInAutonomousMode(call.Function?.Name)) &&
												!extendedCall.RequiresApproval)
											{
												_inMemoryApprovalService.RegisterPendingApprovalRequest(agentId, call.Id);
												extendedCall.RequiresApproval = true;
												if (callback != null)
												{
													var approvalResponse = new EditorAiResponse
													{
														State = "toolApprovalsRequired",
														AssistantMessageIndex = responseMessage.Id,
														ToolCall = new ToolCallInfo
														{
															Id = call.Id,
															DisplayName = extendedCall.DisplayName ?? call.Function?.Name ?? "unknown-function",
															Name = call.Function?.Name ?? extendedCall.DisplayName ?? "unknown-function",
															Arguments = cleanedFunctionArgs ?? "{}",
															AssistantMessageIndex = responseMessage.Id,
															MessageId = GetAssistantMessageId(this.agentId, responseMessage.Id),
															RequiresApproval = approvalInfo
														}
													};
													if (costTracker != null)
													{
														ApplyCostSnapshot(approvalResponse, costTracker);
													}
													await callback(approvalResponse);
												}
												_traceLog.Info<AgentRunner>($"[EARLY APPROVAL] Sent approval request for tool call {call.Id} during streaming");
											}
										}
									}

						// Loop guard: if the model keeps emitting the same call with identical
						// arguments, refuse to re-execute and surface a tool error instead.
						if (isComplete && jsonClean && repeatedTurnGuard != null && !extendedCall.BlockedByLoopGuard &&
							(!extendedCall.IsCompleted || (string.IsNullOrEmpty(extendedCall.Result) && string.IsNullOrEmpty(extendedCall.Error))))
						{
										if (repeatedTurnGuard.ShouldRefuse(call.Function?.Name, cleanedFunctionArgs))
										{
											extendedCall.BlockedByLoopGuard = true;
											extendedCall.Result = null;
											extendedCall.Error = repeatedTurnGuard.BuildRefusalMessage(call.Function?.Name);
											needsApproval = true; // Short-circuit the concurrent-execution branch below.
											_traceLog.Warn<AgentRunner>($"[LOOP GUARD] Agent {agentId} issued tool call '{call.Function?.Name}' with identical arguments on {repeatedTurnGuard.MaxConsecutiveIdenticalTurns} consecutive turns; refusing execution of {call.Id}.");
										}
									}

									// Phase 3: Execute concurrently if approved and arguments are complete.
									// This is gated by the same early-approval decision above so streaming
									// never calls functions where a real tool approval card is still required.
									var alreadyHasTerminalResult = extendedCall.IsCompleted && (!string.IsNullOrEmpty(extendedCall.Result) || !string.IsNullOrEmpty(extendedCall.Error));
									ToolCallResult? toolResult = null;
									if (!needsApproval && jsonClean && !alreadyHasTerminalResult)
									{
										toolResult = await extendedCall.MeasureExecutionAsync(
											() => functions.ExecuteFunction(cleanedFunctionCall, call.Id, isComplete, context),
											"streaming");
									}
									// else if jsonClean is false, defer execution until the stream is complete to accumulate more data

									// Normal Flow: Update call and process results
									extendedCall.IsCompleted = isComplete;
									extendedCall.LastExecutedArgsLength = currentArgsLength;

									if (toolResult != null && isComplete)
									{
										extendedCall.Result = ToolCallResultSerializer.Serialize(toolResult);
										extendedCall.Error = toolResult.Error;
										extendedCall.ImageCost = toolResult.ImageCost;
										extendedCall.ModelContent = toolResult.ModelContent;
									}

									// Send incremental update to UI — including any tool results executed early above
									await SendUpdateChunkAsync(callback, response, contentTracker, responseMessage.Id, costTracker, model, aiModel, agent, profile);
								}
							}
							catch (Exception ex)
							{
								_traceLog.Debug<AgentRunner>("Exception during streaming tool execution: " + ex);
							}
						}
					}

					await SendUpdateChunkAsync(callback, response, contentTracker, responseMessage.Id, costTracker, model, aiModel, agent, profile);
					lastUpdate = DateTime.Now;
				}
				else
				{
					throttledCount++;
				}
			}, requestOptions);
			return response;
		}
	}
}
#endif
