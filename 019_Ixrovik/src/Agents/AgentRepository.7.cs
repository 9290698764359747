/*
 * Reads one page of an agent's chat messages from SQL Server and prepares them for display. Tool
 * calls for the page are loaded in one batch, passed to AttachRichContentToToolCallsAsync, and
 * grouped onto their messages. A function set is built from the agent's profile, skills and mode,
 * and used to work out approval fields for tool calls still pending. Empty assistant placeholders
 * are then dropped, reconstructed tool result messages are added, and the list is re-sorted. A
 * separate helper tells the task service that an agent's state changed, but only if the agent has
 * both a project and a task.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Ai;
using Ixrovik.Models;

namespace Ixrovik.Agents
{
  public partial class AgentRepository : IAgentRepository
  {
    /// <summary>
    /// Paging happens in SQL before any post-processing. With offset 20 and limit 10, rows 21 to 30
    /// in MessageIndex order are read. Dropping placeholders can shrink the page, and reconstructed
    /// tool messages can make it larger than limit.
    /// </summary>
    public async Task<List<AgentChatMessage>> GetMessagesForAgentAsync(Guid agentId, int limit, int offset)
    {
      try
      {
        using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();
        
        // CreatedDate is the second sort key, so rows that share a MessageIndex still come back in
        // a fixed order.
        const string sql = @"
                    SELECT Id, AgentId, MessageIndex, Role, Content, Name, ToolCallId, MessageType, IsCompleted, 
                           InputTokens, OutputTokens, CachedInputTokens, InputTokenCost, OutputTokenCost,
                           CachedInputTokenCost, TotalCost, Currency, ResponseTimeMs, CreatedDate, 
                           EditOperations, LongRunningTaskIds, Metadata, Reasoning, ReasoningDetails,
                           CacheWriteTokens, CacheWriteTokenCost
                    FROM [Ixrovik.Agents.Messages] 
                    WHERE AgentId = @AgentId
                    ORDER BY MessageIndex, CreatedDate
                    OFFSET @Offset ROWS
                    FETCH NEXT @Limit ROWS ONLY";

        using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@AgentId", agentId);
        command.Parameters.AddWithValue("@Offset", offset);
        command.Parameters.AddWithValue("@Limit", limit);

        var messages = new List<AgentChatMessage>();
        
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
          var message = MapMessageFromReader(reader);
          messages.Add(message);
        }

        // Load tool calls for all messages
        if (messages.Any())
        {
          // All tool calls for the page are fetched in one query, not one per message.
          var messageIds = messages.Select(m => m.Id).ToList();
          var toolCalls = await GetToolCallsForMessagesAsync(messageIds);
          
          // Attach rich content to all tool calls in batch
          await AttachRichContentToToolCallsAsync(agentId, toolCalls);

          // Load agent for profile context
          Ai.Functions.AgentFunctions functionsInstance = null;
          // Both stay null if the agent, profile or factory step fails or is skipped. The approval
          // pass checks for this and is skipped, so messages are still returned, just without
          // approval fields.
          Models.Agent agent = null;
          
          // The empty catch means any error while building functions is dropped, and message
          // loading goes on.
          try
          {
            agent = await GetAgentAsync(agentId, returnDefaultIfNotFound: false, includeArtifacts: true);
            
            if (agent != null && agent.ProfileId != null)
            {
              var profile = Ai.AgentProfile.Load(agent.ProfileId.Value);
              if (profile != null)
              {
                // Collect existing function names for profile loading
                var existingFunctionNames = new HashSet<string>(
                  toolCalls
                    .Where(tc => !string.IsNullOrEmpty(tc.FunctionName))
                    .Select(tc => tc.FunctionName), 
                    StringComparer.InvariantCultureIgnoreCase);
                
                // Get base effective tools for the profile
                var effectiveTools = profile.GetToolsByName();
                // At this point both names refer to the same dictionary. Skill tools added to
                // effectiveTools below also appear in effectiveFunctions, unless read-only mode
                // replaces it with a filtered copy.
                var effectiveFunctions = effectiveTools;
                var skillIds = Ai.AgentSkillHelper.GetEffectiveSkillIds(agent);
                if (skillIds.Any())
                {
                  var skillsById = Ai.AgentSkillHelper.GetSkillsByIds(profile, skillIds)
                    .ToDictionary(x => x.Id, x => x);
                  // Only skill ids that resolved to a loaded skill are used. Their extra tool
                  // names are merged, blank names are dropped, and duplicates are removed ignoring
                  // case.
                  var additionalToolNames = skillIds
                    .Where(skillsById.ContainsKey)
                    .SelectMany(id => skillsById[id].AdditionalAllowedTools ?? new List<string>())
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.InvariantCultureIgnoreCase)
                    .ToList();

                  if (additionalToolNames.Any())
                  {
                    var skillTools = Ai.AgentSkillHelper.GetToolsByName(profile.Database, profile.Language, additionalToolNames);
                    foreach (var tool in skillTools)
                    {
                      // When a key already exists, the profile's own tool is kept and the skill
                      // tool with the same key is ignored.
                      if (!effectiveTools.ContainsKey(tool.Key))
                      {
                        effectiveTools.Add(tool.Key, tool.Value);
                      }
                    }
                  }
                }

                // If agent is in read-only mode, restrict function loading to read-only functions only
                if (string.Equals(agent.Mode, "read-only", StringComparison.InvariantCultureIgnoreCase))
                {
                  // A tool stays in read-only mode if its Item1 name is on the read-only list or
                  // was used by a tool call in this page. Example: read-only list {search}, past
                  // call to write, tools search, write and delete: search and write are kept. This
                  // lets past calls still get approval info.
                  var readOnlyFunctions = profile.GetReadOnlyModeAllowedFunctions();
                  if (readOnlyFunctions != null && readOnlyFunctions.Any())
                  {
                    var readOnlyFunctionsSet = new HashSet<string>(readOnlyFunctions, StringComparer.InvariantCultureIgnoreCase);
                    effectiveFunctions = effectiveTools
                      .Where(kvp => readOnlyFunctionsSet.Contains(kvp.Value.Item1) || existingFunctionNames.Contains(kvp.Value.Item1))
                      .ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.InvariantCultureIgnoreCase);
                  }
                  else
                  {
                    // If no read-only functions are defined, still load existing function names
                    effectiveFunctions = effectiveTools.Where(kvp => existingFunctionNames.Contains(kvp.Value.Item1)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.InvariantCultureIgnoreCase);
                  }
                }
                
                // The factory gets the filtered set. A pending call whose function was filtered
                // out is handled by whatever GetApprovalInfo does for an unknown name.
                functionsInstance = _agentFunctionsFactory.Create(effectiveFunctions);
              }
            }
          }
          catch
          {
          }

          // Group tool calls by MessageId
          var allToolCalls = toolCalls.GroupBy(tc => tc.MessageId).ToDictionary(g => g.Key, g => g.ToList());

          // Attach tool calls to messages
          foreach (var message in messages)
          {
            // Messages with no tool calls in this batch keep whatever ToolCalls the reader mapping
            // gave them.
            if (allToolCalls.TryGetValue(message.Id, out var messageToolCalls))
            {
              message.ToolCalls = messageToolCalls;

              if (functionsInstance != null && agent != null)
              {
                // A call counts as pending when it is not completed, has no error and has no
                // approver recorded.
                var pendingApprovalToolCalls = messageToolCalls
                  .Where(tc => !tc.IsCompleted && string.IsNullOrEmpty(tc.FunctionError) && string.IsNullOrEmpty(tc.ApprovalBy))
                  .ToList();

                foreach (var tc in pendingApprovalToolCalls)
                {
                  try
                  {
                    // A new context is built for each tool call, from the agent and its current
                    // mode.
                    var context = AgentFunctionCallContext.Create(agent, agent.Mode, null);
                    var pendingCall = new Ai.Clients.FunctionCall
                    {
                      Name = tc.FunctionName,
                      Arguments = tc.FunctionArguments,
                      ThoughtSignature = tc.ThoughtSignature
                    };

                    // Initial calculation from function implementation
                    var approvalInfo = functionsInstance.GetApprovalInfo(pendingCall, context, tc.IsCompleted);
                    // A null result is treated as NotRequired.
                    var effectiveStatus = approvalInfo?.Status ?? ApprovalStatus.NotRequired;
                    var requiresApproval = effectiveStatus == ApprovalStatus.Required;

                    // Fallback: if function doesn't require manual approval (e.g. message-level yolo mode)
                    // but agent status is waiting for approval, force approval required so UI shows Yolo/Approve buttons
                    if (!requiresApproval && agent.Status == AgentChatStatus.WaitingForApproval)
                    {
                      requiresApproval = true;
                      // If the function returned info with a non-Required status, that object is
                      // kept, and its summary and risk level are still used below.
                      if (approvalInfo == null)
                      {
                        approvalInfo = new ApprovalInfo
                        {
                          Status = ApprovalStatus.Required,
                          Summary = "This action is waiting for your approval.",
                          RiskLevel = "medium"
                        };
                      }
                    }

                    if (requiresApproval)
                    {
                      tc.RequiresApproval = true;
                      // A blank summary or risk level falls back to the default text and to
                      // "medium".
                      tc.ApprovalSummary = !string.IsNullOrWhiteSpace(approvalInfo?.Summary)
                        ? approvalInfo.Summary
                        : "This action is waiting for your approval.";
                      tc.ApprovalRiskLevel = !string.IsNullOrWhiteSpace(approvalInfo?.RiskLevel)
                        ? approvalInfo.RiskLevel
                        : "medium";
                      tc.ApprovalAllowableScope = approvalInfo?.AllowableScope;
                    }
                  }
                  catch (Exception ex)
                  {
                    // A failure on one tool call is logged and the loop moves on. That call is
                    // left with no approval flags.
                    _traceLog.Error<AgentRepository>($"Error computing approval info for tool call {tc.ToolCallId}: {ex.Message}");
                  }
                }
              }
            }
          }

          // Filter out placeholder messages (assistant messages with empty content and no tool calls)
          messages = messages.Where(m => 
              !(m.Role == "assistant" && 
               string.IsNullOrWhiteSpace(m.Content) && 
               (m.ToolCalls == null || !m.ToolCalls.Any()))
          ).ToList();

          // Reconstruct missing "tool" role result messages based on assistant requests
          var reconstructedMessages = ReconstructToolResultMessages(messages);
          // Reconstructed messages are appended at the end, so the re-sort below is needed to put
          // them next to their assistant requests.
          messages.AddRange(reconstructedMessages);
          
          // Re-sort to ensure proper ordering
          messages = messages.OrderBy(m => m.MessageIndex).ThenBy(m => m.CreatedDate).ToList();
        }

        // An empty page skips all tool call and profile work and returns an empty list.
        return messages;
      }
      catch (Exception ex)
      {
        _traceLog.Error<AgentRepository>($"Error getting messages for agent chat {agentId}", ex);
        // The exception is logged with its details, then rethrown to the caller with its original
        // stack.
        throw;
      }
    }

    /// <summary>
    /// Any failure, including a missing service registration, results in no notification at all.
    /// Errors are logged as warnings and never passed on, so a state change is not blocked by a
    /// failed broadcast.
    /// </summary>
    private async Task NotifyAgentStateChangedAsync(Models.Agent agent, bool refreshProjectCapacityStates)
    {
      try
      {
        if (agent == null || !agent.ProjectId.HasValue || !agent.TaskId.HasValue)
        {
          return;
        }

        // The task service is looked up from the service locator on each call. If it is not
        // registered, the method does nothing.
        if (Sitecore.DependencyInjection.ServiceLocator.ServiceProvider.GetService(typeof(Ixrovik.Tasks.ITaskService)) is Ixrovik.Tasks.ITaskService taskService)
        {
          await taskService.NotifyTaskAgentStatusChangedAsync(agent.ProjectId.Value, agent.TaskId.Value, refreshProjectCapacityStates);
        }
      }
      catch (Exception ex)
      {
        _traceLog.Warn<AgentRepository>($"Failed to broadcast task state change for agent {agent.Id}: {ex.Message}");
      }
    }
  }
}
