/*
 * Defines an agent edit tool set: it supplies function definitions for a context, executes one
 * call by its id, and describes a tool call.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Ai.Clients;

namespace Ixrovik.Ai;

public abstract class EditFunctions
{
  public abstract Task<List<GptFunction>> GetFunctions(FunctionCallContext context);
  public abstract Task<ToolCallResult> ExecuteFunction(FunctionCall functionCall, string callId, bool isComplete, FunctionCallContext context);
  public abstract Task SetToolCallDescription(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context);
}
