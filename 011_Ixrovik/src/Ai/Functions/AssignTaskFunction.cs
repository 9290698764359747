/*
 * Exposes a tool that assigns an existing task to either one named user or one agent profile.
 * Execution parses the arguments, requires exactly one assignee selector, and checks that an agent
 * profile exists. It then loads the task as the caller and, for agent assignees, applies the
 * planner-skill policy before updating the assignee. After the update, an agent assignment starts
 * an orchestrator run for the task's project, and a given reason is recorded as a task comment;
 * failures in either step do not fail the assignment. The result is a small JSON record plus a
 * readable message.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Tasks;
using Ixrovik.Utils;

namespace Ixrovik.Ai.Functions
{
  /// <summary>
  /// Both services are required, and a null for either throws at construction.
  /// </summary>
  public class AssignTaskFunction : BaseAgentFunction
  {
    private readonly ITaskService _taskService;
    private readonly TaskOrchestratorService _taskOrchestrator;

    public AssignTaskFunction(ITraceLog traceLog, ITaskService taskService, TaskOrchestratorService taskOrchestrator)
      : base(traceLog)
    {
      _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
      _taskOrchestrator = taskOrchestrator ?? throw new ArgumentNullException(nameof(taskOrchestrator));
    }

    public override string FunctionName => "assign-task";
    /// <summary>
    /// The advice about dependencies matters because assigning an agent starts an orchestrator run
    /// on the task's project right away in ExecuteAsync.
    /// </summary>
    public override string Description => "Assigns a task to a human user or an agent. Important: if the task should wait on other work, create any task or project dependencies first, then assign the task only after those dependencies are in place so execution does not start prematurely.";
    public override string DefaultFolderName => "Collaboration";

    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
      return Task.FromResult(new GptFunctionParameters
      {
        type = "object",
        properties = new Dictionary<string, GptFunctionParameter>
        {
          ["taskId"] = new GptFunctionParameter { type = "string", description = "Task ID (GUID) to assign" },
          ["assigneeUserName"] = new GptFunctionParameter { type = "string", description = "User assignee: the exact account name. Provide this OR assigneeAgentProfileId." },
          ["assigneeAgentProfileId"] = new GptFunctionParameter { type = "string", description = "Agent profile ID as a GUID. Provide this OR assigneeUserName. Only agent profile ids are allowed - no skill ids!" },
          ["reason"] = new GptFunctionParameter { type = "string", description = "Optional reason for why this assignee was chosen" }
        },
        required = new List<string> { "taskId" }
      });
    }

    /// <summary>
    /// Raw argument shape. All fields arrive as strings and are parsed or trimmed in ExecuteAsync.
    /// </summary>
    private class Args
    {
      [JsonProperty("taskId")] public string TaskId { get; set; }
      [JsonProperty("assigneeUserName")] public string AssigneeUserName { get; set; }
      [JsonProperty("assigneeAgentProfileId")] public string AssigneeAgentProfileId { get; set; }
      [JsonProperty("reason")] public string Reason { get; set; }
    }

    /// <summary>
    /// Returns null while arguments are still streaming. Validation failures go through
    /// ErrorResult, and exceptions from the service calls become an error result.
    /// </summary>
    public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Operations.User user = null)
    {
      // Don't execute on partial arguments - wait for the function call to be complete
      if (!isComplete)
      {
        return null;
      }

      // ParseFunctionArgs returning null is reported as "Invalid arguments".
      var parsed = ParseFunctionArgs<Args>(args);
      if (parsed == null)
      {
        return ErrorResult("Invalid arguments", isComplete);
      }

      if (!Guid.TryParse(parsed.TaskId, out var taskId))
      {
        return ErrorResult("taskId must be a GUID", isComplete);
      }

      // Trimming first means whitespace-only values count as missing.
      var assigneeUserName = parsed.AssigneeUserName?.Trim();
      var assigneeAgentProfileIdText = parsed.AssigneeAgentProfileId?.Trim();

      // Exactly one assignee selector must be provided
      var hasUserName = !string.IsNullOrWhiteSpace(assigneeUserName);
      var hasAgentProfileId = !string.IsNullOrWhiteSpace(assigneeAgentProfileIdText);
      // One equality test covers both failures. Example: both given makes true == true, and
      // neither given makes false == false; both are rejected.
      if (hasUserName == hasAgentProfileId)
      {
        return ErrorResult("Provide exactly one of assigneeUserName or assigneeAgentProfileId", isComplete);
      }

      // The strings "Agent" and "user" differ in case and are compared with == later in this
      // method, so any change must keep all of those comparisons in step.
      string assigneeType = hasAgentProfileId ? "Agent" : "user";
      // For users the ID is the trimmed account name; for agents it is replaced below with the
      // profile GUID in "D" format.
      string assigneeId = assigneeUserName;
      Guid? assigneeAgentProfileId = null;
      if (hasAgentProfileId)
      {
        if (!Guid.TryParse(assigneeAgentProfileIdText, out var assigneeAgentProfileIdGuid))
        {
          return ErrorResult("assigneeAgentProfileId must be a GUID", isComplete);
        }
        // The profile is loaded only to prove it exists; ValidatePlannerAssignmentPolicy loads it
        // again.
        var profile = AgentProfile.Load(assigneeAgentProfileIdGuid);
        if (profile == null)
        {
          return ErrorResult($"Agent profile '{assigneeAgentProfileIdGuid:D}' not found.", isComplete);
        }
        assigneeAgentProfileId = assigneeAgentProfileIdGuid;
        assigneeId = assigneeAgentProfileIdGuid.ToString("D");
      }

      // Username and roles are resolved once and reused for every service call below.
      var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
      var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);

      try
      {
        // The task is read with the caller's identity, and a null result is reported as not found.
        // Its ProjectId drives the orchestrator run later.
        var existingTask = await _taskService.GetTaskAsync(taskId, username, roleNames);
        if (existingTask == null)
        {
          return ErrorResult($"Task {taskId} not found", isComplete);
        }

        // The policy applies only to agent assignees; user assignments skip it.
        if (assigneeType == "Agent")
        {
          var policyError = ValidatePlannerAssignmentPolicy(context, assigneeAgentProfileId!.Value);
          if (!string.IsNullOrWhiteSpace(policyError))
          {
            return ErrorResult(policyError, isComplete);
          }
        }

        // Only the assignee fields are set on the update request.
        var req = new UpdateTaskRequest
        {
          TaskId = taskId,
          AssigneeType = assigneeType,
          AssigneeId = assigneeId
        };

        await _taskService.UpdateTaskAsync(req, username, roleNames);

        if (assigneeType == "Agent")
        {
          try
          {
            // Any exception from the run is swallowed, so the assignment already saved still
            // reports success.
            await _taskOrchestrator.RunAsync(existingTask.ProjectId, username, roleNames, username);
          }
          catch
          {
            // Keep assignment successful even if orchestration wakeup/start fails.
          }
        }

        // A comment is written only when a reason was given. Its author is built from the calling
        // agent's details, and a failure to add it is ignored.
        if (!string.IsNullOrWhiteSpace(parsed.Reason))
        {
          var assigneeDescription = assigneeType == "Agent"
            ? $"Agent profile '{assigneeAgentProfileId!.Value:D}'"
            : $"user '{assigneeId}'";
          try
          {
            await _taskService.AddCommentAsync(new AddTaskCommentRequest
            {
              TaskId = taskId,
              Text = $"Task assigned to {assigneeDescription}. Reason: {parsed.Reason}"
            }, TaskCommentAuthor.ForAgent(
              context?.Agent?.Id,
              context?.Agent?.ProfileName,
              context?.Agent?.Name,
              username,
              username,
              roleNames));
          }
          catch
          {
            // Best-effort
          }
        }

        // ExecutionState is never set here, so it serializes as null. Exactly one of the two
        // assignee fields is filled.
        var response = new AssignTaskResponseDto
        {
          TaskId = taskId,
          AssigneeUserName = assigneeType == "user" ? assigneeId : null,
          AssigneeAgentProfileId = assigneeType == "Agent"
            ? assigneeAgentProfileId!.Value.ToString("D")
            : null
        };

        var responseAssigneeDescription = assigneeType == "Agent"
          ? $"agent profile '{assigneeAgentProfileId!.Value:D}'"
          : $"user '{assigneeId}'";
        string result = $"Assigned task {taskId} to {responseAssigneeDescription}";

        return new ToolCallResult
        {
          Json = JsonConvert.SerializeObject(response),
          Message = result
        };
      }
      catch (Exception ex)
      {
        // Failures from GetTaskAsync or UpdateTaskAsync land here as an error result instead of
        // propagating.
        return new ToolCallResult { Error = "Error assigning task: " + ex.Message };
      }
    }

    /// <summary>
    /// Returns null when the assignment is allowed and a message otherwise. Non-planner agents,
    /// planners with no effective skill IDs, and skill IDs that match no skills are unrestricted.
    /// Otherwise the assignee must be in the union of the skills' allowed profiles. Example: skill
    /// A allows {P1} and skill B allows {P2, Guid.Empty}, so the union is {P1, P2} and assigning P3
    /// fails, listing the allowed profile names.
    /// </summary>
    private static string ValidatePlannerAssignmentPolicy(AgentFunctionCallContext context, Guid assigneeAgentProfileId)
    {
      if (!IsPlannerAgent(context?.Agent))
      {
        return null;
      }

      // The calling agent's profile may be null here, and it is passed that way to GetSkillsByIds.
      var profile = context?.Agent?.ProfileId.HasValue == true
          ? AgentProfile.Load(context.Agent.ProfileId.Value)
          : null;
      var selectedSkillIds = AgentSkillHelper.GetEffectiveSkillIds(context?.Agent);
      if (selectedSkillIds == null || selectedSkillIds.Count == 0)
      {
        return null;
      }

      var selectedSkills = AgentSkillHelper.GetSkillsByIds(profile, selectedSkillIds);
      if (!selectedSkills.Any())
      {
        return null;
      }

      // Null allowed lists count as empty, Guid.Empty is dropped and duplicates are removed before
      // the membership test.
      var allowedProfileIds = selectedSkills
        .SelectMany(s => s.AllowedAgentProfileIds ?? new List<Guid>())
        .Where(id => id != Guid.Empty)
        .Distinct()
        .ToList();
      // Skills that exist but allow no profiles block every agent assignment, instead of allowing
      // all of them.
      if (!allowedProfileIds.Any())
      {
        var selectedSkillNames = string.Join(", ", selectedSkills.Select(s => s.Name).OrderBy(x => x));
        return $"Agent assignment is blocked. Selected planner skills have no configured allowed agent profiles: {selectedSkillNames}.";
      }

      var assignedProfile = AgentProfile.Load(assigneeAgentProfileId);
      if (assignedProfile == null)
      {
        return $"Agent profile '{assigneeAgentProfileId:D}' not found.";
      }

      // Membership is checked against the loaded profile's Id.
      if (!allowedProfileIds.Contains(assignedProfile.Id))
      {
        var allowedProfileNameLookup = AgentSkillHelper.GetAllowedProfileNameLookup(allowedProfileIds);
        var allowedProfileNames = allowedProfileNameLookup.Values.OrderBy(x => x).ToList();
        // Falls back to "(none)" when the name lookup returns no names for the allowed IDs.
        var allowedText = allowedProfileNames.Any() ? string.Join(", ", allowedProfileNames) : "(none)";
        return $"Profile '{assignedProfile.Name}' is not allowed by selected planner skills. Allowed profiles: {allowedText}.";
      }

      return null;
    }

    /// <summary>
    /// An agent counts as a planner by its profile name "Project Planner" or by an agent name
    /// starting with "Project Planner - ", both compared case-insensitively.
    /// </summary>
    private static bool IsPlannerAgent(Agent agent)
    {
      if (agent == null)
      {
        return false;
      }

      if (!string.IsNullOrWhiteSpace(agent.ProfileName) &&
          agent.ProfileName.Equals("Project Planner", StringComparison.OrdinalIgnoreCase))
      {
        return true;
      }

      return !string.IsNullOrWhiteSpace(agent.Name) &&
             agent.Name.StartsWith("Project Planner - ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Serialized with its explicit property names as the tool's JSON result.
    /// </summary>
    private class AssignTaskResponseDto
    {
      [JsonProperty("taskId")] public Guid TaskId { get; set; }
      [JsonProperty("assigneeUserName")] public string AssigneeUserName { get; set; }
      [JsonProperty("assigneeAgentProfileId")] public string AssigneeAgentProfileId { get; set; }
      [JsonProperty("executionState")] public string ExecutionState { get; set; }
    }
  }
}
