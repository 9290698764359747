/*
 * Lets an AI agent show step-by-step guidance in the user's browser, with UI elements highlighted
 * and instruction bubbles shown. GetParametersAsync gives the model a fixed JSON schema.
 * ExecuteAsync parses the finished arguments into GuideUserArgs and turns either the 'steps' array
 * or the top-level single-step fields into GuidanceStepPayload objects. It sends them over the
 * user's websocket session as one "guidance-step" or one "guidance-sequence" message. It then
 * returns a ToolCallResult whose text message and JSON summary tell the model whether to stop and
 * wait for the user to act.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;

namespace Ixrovik.Ai.Functions
{
    public class GuideUserFunction : BaseAgentFunction
    {
        public GuideUserFunction(ITraceLog traceLog)
            : base(traceLog)
        {
        }

        public override string FunctionName => "guide-user";

        public override string Description =>
            "Provides interactive step-by-step guidance to the user by highlighting UI elements and showing instructional bubbles. " +
            "Can send a single step or a sequence of steps. When sending multiple steps, the frontend will queue them and show " +
            "them one by one as the user completes each action.";

        public override string DefaultFolderName => "General";

        /// <summary>
        /// The schema is built the same way for every context and lists no required properties, so
        /// ExecuteAsync itself checks that titles and descriptions are present.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            // The top-level fields (title, description, focusElement, actions, bubblePosition)
            // describe one step, and 'steps' describes many; ExecuteAsync uses 'steps' when it is
            // non-empty. Both places offer the same eight action types. The top-level
            // bubblePosition is restricted by Enum, while the per-step one lists its values only
            // in the description text. isFinalSequence is copied only into multi-step messages.
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["title"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Title for a single guidance step"
                    },
                    ["description"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Instructions for a single step"
                    },
                    ["focusElement"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "CSS selector for the target element. Used for visual highlighting only."
                    },
                    ["actions"] = new GptFunctionParameter
                    {
                        type = "array",
                        description = "Actions that can complete the step. Any action completing advances to the next step. Use element to override the target selector; if omitted, focusElement is used for element-based actions.",
                        items = new ArrayItems
                        {
                            type = "object",
                            properties = new Dictionary<string, GptFunctionParameter>
                            {
                                ["type"] = new GptFunctionParameter
                                {
                                    type = "string",
                                    description = "Action type",
                                    Enum = new List<string> { "click", "input", "drag", "drop", "waitForElement", "timeout", "component-selected", "drag-ended" }
                                },
                                ["element"] = new GptFunctionParameter
                                {
                                    type = "string",
                                    description = "Optional CSS selector for this action. If omitted, focusElement is used for element-based actions."
                                }
                            }
                        }
                    },
                    ["bubblePosition"] = new GptFunctionParameter
                    {
                        type = "string",
                        Enum = new List<string> { "left", "right", "bottom", "top-right", "bottom-right", "top-left" }
                    },
                    ["steps"] = new GptFunctionParameter
                    {
                        type = "array",
                        description = "Array of guidance steps to show in sequence. Use this to pre-load multiple steps so the user doesn't have to wait between steps. Steps auto-advance based on actions: 'waitForElement' and 'timeout' auto-advance, all others wait for user action.",
                        items = new ArrayItems
                        {
                            type = "object",
                            properties = new Dictionary<string, GptFunctionParameter>
                            {
                                ["title"] = new GptFunctionParameter
                                {
                                    type = "string",
                                    description = "Short title for the step"
                                },
                                ["description"] = new GptFunctionParameter
                                {
                                    type = "string",
                                    description = "Detailed instructions"
                                },
                                ["focusElement"] = new GptFunctionParameter
                                {
                                    type = "string",
                                    description = "CSS selector for the target element. Used for visual highlighting only."
                                },
                                ["actions"] = new GptFunctionParameter
                                {
                                    type = "array",
                                    description = "Actions that can complete the step. Any action completing advances to the next step.",
                                    items = new ArrayItems
                                    {
                                        type = "object",
                                        properties = new Dictionary<string, GptFunctionParameter>
                                        {
                                            ["type"] = new GptFunctionParameter
                                            {
                                                type = "string",
                                                description = "Action type",
                                                Enum = new List<string> { "click", "input", "drag", "drop", "waitForElement", "timeout", "component-selected", "drag-ended" }
                                            },
                                            ["element"] = new GptFunctionParameter
                                            {
                                                type = "string",
                                                description = "Optional CSS selector for this action. If omitted, focusElement is used for element-based actions."
                                            }
                                        }
                                    }
                                },
                                ["bubblePosition"] = new GptFunctionParameter
                                {
                                    type = "string",
                                    description = "Bubble position: left, right, bottom, top-right, bottom-right, top-left"
                                }
                            }
                        }
                    },
                    ["isFinalSequence"] = new GptFunctionParameter
                    {
                        type = "boolean",
                        description = "Set to true if this is the final batch of instructions with no more steps coming. When true, the guidance bubble will close after the last step instead of showing 'waiting for next instruction'."
                    }
                }
            });
        }

        /// <summary>
        /// Returns null while isComplete is false. Once arguments are complete, every failure is
        /// returned as a ToolCallResult with Error set rather than thrown, so the model sees the
        /// error text and can retry.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Operations.User user = null)
        {
            // Nothing is parsed or sent until the full argument string is available.
            if (!isComplete)
                return null;

            // Empty or whitespace arguments are rejected before JSON parsing.
            if (string.IsNullOrWhiteSpace(args))
            {
                return new ToolCallResult
                {
                    Error = "Arguments are required. Expected a JSON object with 'steps' array or 'title' and 'description' properties."
                };
            }

            // Parsing is kept in its own try block so malformed JSON gets a parse-specific error
            // message instead of the websocket failure message from the outer handler.
            GuideUserArgs parsedArgs;
            try
            {
                parsedArgs = JsonConvert.DeserializeObject<GuideUserArgs>(args);
            }
            catch (Exception ex)
            {
                return new ToolCallResult
                {
                    Error = $"Failed to parse arguments as JSON: {ex.Message}. Please ensure the arguments are a valid JSON object."
                };
            }

            // Anything thrown while building or sending steps is logged and turned into an error
            // result instead of propagating to the caller.
            try
            {
                // Null when the context has no agent; the same id is stamped on every payload and
                // on the returned summary.
                var agentId = context.Agent?.Id.ToString();

                // Build the steps list - either from 'steps' array or from single step args
                var stepsToSend = new List<GuidanceStepPayload>();

                // A non-empty 'steps' array takes precedence, and any top-level single-step fields
                // are then ignored. An empty array falls through to the single-step branch.
                if (parsedArgs.Steps != null && parsedArgs.Steps.Count > 0)
                {
                    // Multiple steps provided
                    var actionIndex = 0;
                    // Validation is all-or-nothing: the first step without a title or description
                    // ends the call with an error, and no steps are sent. actionIndex counts steps
                    // from zero, so a missing title on the third step is reported as "index 2".
                    foreach (var step in parsedArgs.Steps)
                    {
                        if (string.IsNullOrWhiteSpace(step.Title) || string.IsNullOrWhiteSpace(step.Description))
                        {
                            return new ToolCallResult
                            {
                                Error = $"Invalid step at index {actionIndex}: 'title' and 'description' are required for each step."
                            };
                        }

                        // A step with null or empty actions gets a single "click" action. The
                        // frontend then waits for a click on the step's focusElement before
                        // advancing.
                        var stepActions = step.Actions ?? new List<GuidanceAction>();
                        if (stepActions.Count == 0)
                        {
                            stepActions.Add(new GuidanceAction { Type = "click" });
                        }

                        // Action type and element are copied as given. Values outside the schema's
                        // enum are not filtered here.
                        stepsToSend.Add(new GuidanceStepPayload
                        {
                            AgentId = agentId,
                            Title = step.Title,
                            Description = step.Description,
                            FocusElement = step.FocusElement,
                            Actions = stepActions.Select(a => new GuidanceActionPayload
                            {
                                Type = a.Type,
                                Element = a.Element
                            }).ToList(),
                            BubblePosition = step.BubblePosition
                        });
                        // Advanced only after a step is accepted, so it always equals the
                        // zero-based position of the step being checked.
                        actionIndex++;
                    }
                }
                else if (!string.IsNullOrWhiteSpace(parsedArgs.Title) && !string.IsNullOrWhiteSpace(parsedArgs.Description))
                {
                    // Single step from top-level args
                    var actions = parsedArgs.Actions ?? new List<GuidanceAction>();
                    // Same default as in the multi-step branch: no actions means wait for one
                    // click.
                    if (actions.Count == 0)
                    {
                        actions.Add(new GuidanceAction { Type = "click" });
                    }

                    // The single-step payload carries no IsFinalSequence flag; that flag exists
                    // only on the sequence payload.
                    stepsToSend.Add(new GuidanceStepPayload
                    {
                        AgentId = agentId,
                        Title = parsedArgs.Title,
                        Description = parsedArgs.Description,
                        FocusElement = parsedArgs.FocusElement,
                        Actions = actions.Select(a => new GuidanceActionPayload
                        {
                            Type = a.Type,
                            Element = a.Element
                        }).ToList(),
                        BubblePosition = parsedArgs.BubblePosition
                    });
                }
                else
                {
                    // Reached when 'steps' is null or empty and either title or description is
                    // blank.
                    return new ToolCallResult
                    {
                        Error = "Invalid arguments. Either 'steps' array must be provided with at least one step, or 'title' and 'description' must be provided for a single step."
                    };
                }

                if (stepsToSend.Count == 0)
                {
                    return new ToolCallResult
                    {
                        Error = "No valid steps provided"
                    };
                }

                // Send via websocket to the user's browser session
                if (stepsToSend.Count == 1)
                {
                    // Single step - send guidance-step
                    await Websockets.SendMessageToUserSession(context.Session, "guidance-step", stepsToSend[0]);
                }
                else
                {
                    // Multiple steps - send guidance-sequence
                    await Websockets.SendMessageToUserSession(context.Session, "guidance-sequence", new GuidanceSequencePayload
                    {
                        AgentId = agentId,
                        Steps = stepsToSend,
                        IsFinalSequence = parsedArgs.IsFinalSequence
                    });
                }

                // Check if any step has actions that require waiting for user interaction
                var waitingActionTypes = new HashSet<string> { "click", "input", "drag", "drop", "component-selected", "drag-ended" };
                // A step counts as waiting if any of its actions is a user-driven type.
                // "waitForElement" and "timeout" are left out because they advance on their own.
                // Example: steps with actions [waitForElement] and [timeout] give false, but
                // adding a step with [click] makes it true.
                var hasWaitingActions = stepsToSend.Any(s => s.Actions != null && s.Actions.Any(a => waitingActionTypes.Contains(a.Type)));

                // Each title is quoted and joined with commas, e.g. "Open menu", "Save".
                var stepSummary = string.Join(", ", stepsToSend.Select(s => $"\"{s.Title}\""));
                // Example for two steps: Guidance sequence (2 steps) sent: "Open menu", "Save".
                var message = stepsToSend.Count == 1
                    ? $"Guidance displayed: {stepSummary}."
                    : $"Guidance sequence ({stepsToSend.Count} steps) sent: {stepSummary}.";

                // When the user must act, the message tells the model to end its turn; if every
                // action auto-advances, the model may continue.
                if (hasWaitingActions)
                {
                    message += " [STOP] End your response now. The system will notify you when the user completes all steps.";
                }

                // Action mirrors the websocket message type that was used, and Steps lists only
                // the titles, not the full payloads.
                return new ToolCallResult
                {
                    Message = message,
                    Json = JsonConvert.SerializeObject(new GuideUserResult
                    {
                        Status = "success",
                        Action = stepsToSend.Count == 1 ? "guidance-step" : "guidance-sequence",
                        StepCount = stepsToSend.Count,
                        Steps = stepsToSend.Select(s => s.Title).ToList(),
                        Waiting = hasWaitingActions,
                        AgentId = agentId
                    })
                };
            }
            catch (Exception ex)
            {
                // The exception is logged with full detail; the model receives only its message
                // text.
                TraceLog.Error<GuideUserFunction>("Error sending guidance command via websocket", ex);
                return new ToolCallResult
                {
                    Error = $"Failed to send guidance command: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Summary serialized into ToolCallResult.Json; JsonProperty keeps the PascalCase names,
        /// unlike the camelCase input fields.
        /// </summary>
        [PreserveNames]
        public class GuideUserResult
        {
            [JsonProperty("Status")]
            public string Status { get; set; }

            [JsonProperty("Action")]
            public string Action { get; set; }

            [JsonProperty("StepCount")]
            public int StepCount { get; set; }

            [JsonProperty("Steps")]
            public List<string> Steps { get; set; }

            [JsonProperty("Waiting")]
            public bool Waiting { get; set; }

            [JsonProperty("AgentId")]
            public string AgentId { get; set; }
        }

        /// <summary>
        /// One entry of the 'steps' array. Its JSON names match the per-step properties in the
        /// schema.
        /// </summary>
        public class GuidanceStep
        {
            [JsonProperty("title")]
            public string Title { get; set; }

            [JsonProperty("description")]
            public string Description { get; set; }

            [JsonProperty("focusElement")]
            public string FocusElement { get; set; }

            [JsonProperty("actions")]
            public List<GuidanceAction> Actions { get; set; }

            [JsonProperty("bubblePosition")]
            public string BubblePosition { get; set; }
        }

        /// <summary>
        /// One completion trigger; Element overrides the step's focusElement for element-based
        /// actions when set.
        /// </summary>
        public class GuidanceAction
        {
            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("element")]
            public string Element { get; set; }
        }

        /// <summary>
        /// Holds both input shapes in one type. IsFinalSequence is a plain bool, so it is false
        /// when omitted.
        /// </summary>
        public class GuideUserArgs
        {
            [JsonProperty("title")]
            public string Title { get; set; }

            [JsonProperty("description")]
            public string Description { get; set; }

            [JsonProperty("focusElement")]
            public string FocusElement { get; set; }

            [JsonProperty("actions")]
            public List<GuidanceAction> Actions { get; set; }

            [JsonProperty("bubblePosition")]
            public string BubblePosition { get; set; }

            [JsonProperty("steps")]
            public List<GuidanceStep> Steps { get; set; }

            [JsonProperty("isFinalSequence")]
            public bool IsFinalSequence { get; set; }
        }
    }
}
