/*
 * Exposes a tool the model calls to show the user a questionnaire dialog and wait for the answers.
 * Execution first parses and validates the JSON arguments. It then checks each item-picker or
 * item-collection question against its content store and rewrites its root to a braced item ID,
 * and refuses document-store uploads when the agent's profile has document upload turned off. The
 * questions and any associated task ID go to the base class dialog request. A null reply is
 * reported as cancelled; otherwise the answers are summarized against the same question objects,
 * which validation has already edited in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Tasks;
using Ixrovik.Utils;

namespace Ixrovik.Ai.Functions
{
  public class AskQuestionnaireFunction : AgentDialogFunction
  {
    public AskQuestionnaireFunction(Ixrovik.ITraceLog traceLog, IAgentRepository agentRepository, ITaskService taskService) : base(traceLog, agentRepository, taskService)
    {
    }

    public override string FunctionName => "ask-questionnaire";
    /// <summary>
    /// This text is what the model reads, and its rules are enforced elsewhere. The rootStore
    /// requirement, the upload destinations and the root alias are checked by ValidateQuestion and
    /// ValidateAgentDocumentUploadAvailability, so change those together with it.
    /// </summary>
    public override string Description => "Present a questionnaire to the user and wait for their responses. Use this to gather structured information through questions. Each question can be: (1) multiple-choice with options array, (2) multi-select by setting allowMultiple:true, (3) open-ended/freetext by setting allowFreetext:true with an empty options array, (4) an item picker by setting type:\"item-picker\" to let the user choose one or more items from the content tree, (5) an item collection selector by setting type:\"item-collection\" to let the user choose multiple items and decide whether subitems are included for each one, or (6) a file upload by setting type:\"file-upload\". For file uploads, set storeInAgentDocumentStore:false when the file should only be attached to the associated task instead of being stored in the agent document store. File-upload answers return uploaded file references/metadata, not raw file bytes. Set attachToTaskIfAvailable:true on a file-upload question when those files should also be attached to the agent's associated task if one exists. Item-picker and item-collection questions must provide rootItemId (or the backward-compatible root alias), an item ID or an item path, and rootStore, the exact content store id the picker browses (as item rows name it under 'store'); selected items are answered with that store. Set optional:true on a question when it should not require an answer. For text questions, you can prefill a suggested response with default. For open-ended questions like 'What are your hobbies?', use allowFreetext:true.";
    public override string DefaultFolderName => "Communication";

    /// <summary>
    /// Deserialization target for the tool arguments. Only questions is required; a missing title
    /// falls back to "Questionnaire" in ExecuteAsync, and description is passed through even when
    /// null.
    /// </summary>
    [PreserveNames]
    public class AskQuestionnaireArgs
    {
      [JsonProperty("title")]
      public string Title { get; set; }

      [JsonProperty("description")]
      public string Description { get; set; }

      [JsonProperty("questions")]
      public List<QuestionnaireQuestion> Questions { get; set; }
    }

    /// <summary>
    /// JSON payload returned to the model. ExecuteAsync sets status only to "cancelled" or
    /// "success", and answerCount counts the raw answers rather than the summaries.
    /// </summary>
    [PreserveNames]
    public class QuestionnaireSuccessResult
    {
      [JsonProperty("status")]
      public string Status { get; set; }

      [JsonProperty("answerCount")]
      public int AnswerCount { get; set; }

      [JsonProperty("answers")]
      public List<QuestionnaireAnswerSummary> Answers { get; set; }
    }

    /// <summary>
    /// The schema is fixed and ignores context. Only questions is required here, because the rules
    /// that depend on type (rootItemId, rootStore, upload destination) cannot be expressed in it
    /// and are checked in ValidateQuestion.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
      return Task.FromResult(new GptFunctionParameters
      {
        type = "object",
        properties = new Dictionary<string, GptFunctionParameter>
        {
          {
            "title", new GptFunctionParameter
            {
              type = "string",
              description = "Optional title for the questionnaire"
            }
          },
          {
            "description", new GptFunctionParameter
            {
              type = "string",
              description = "Optional description or instructions to show to the user"
            }
          },
          {
            "questions", new GptFunctionParameter
            {
              type = "array",
              description = "Array of questions to ask. Each question must have an id and prompt. Provide options for standard option questions; item-based questions use rootItemId instead.",
              items = new ArrayItems
              {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                  {
                    "id", new GptFunctionParameter
                    {
                      type = "string",
                      description = "Unique identifier for the question"
                    }
                  },
                  {
                    "prompt", new GptFunctionParameter
                    {
                      type = "string",
                      description = "The question text to display"
                    }
                  },
                  {
                    "options", new GptFunctionParameter
                    {
                      type = "array",
                      description = "Array of answer options. Each option must have an id and label.",
                      items = new ArrayItems
                      {
                        type = "object",
                        properties = new Dictionary<string, GptFunctionParameter>
                        {
                          {
                            "id", new GptFunctionParameter
                            {
                              type = "string",
                              description = "Unique identifier for the option"
                            }
                          },
                          {
                            "label", new GptFunctionParameter
                            {
                              type = "string",
                              description = "Display text for the option"
                            }
                          }
                        }
                      }
                    }
                  },
                  {
                    "default", new GptFunctionParameter
                    {
                      type = "string",
                      description = "Optional default text to prefill for text/freetext questions."
                    }
                  },
                  {
                    "type", new GptFunctionParameter
                    {
                      type = "string",
                      description = "Question type. Use \"options\" (default) for standard options/freetext questions, \"item-picker\" to allow selecting items from the content tree, \"item-collection\" to allow selecting multiple items with include-subitems toggles, or \"file-upload\" to upload files for the agent document store and/or the associated task.",
                      Enum = new List<string>
                      {
                        "options",
                        "item-picker",
                        "item-collection",
                        "file-upload"
                      }
                    }
                  },
                  {
                    "storeInAgentDocumentStore", new GptFunctionParameter
                    {
                      type = "boolean",
                      description = "For type:\"file-upload\": whether uploaded files should be stored in the agent document store. Default: true. Set to false for task-only uploads."
                    }
                  },
                  {
                    "attachToTaskIfAvailable", new GptFunctionParameter
                    {
                      type = "boolean",
                      description = "For type:\"file-upload\": also attach uploaded files to the agent's associated task when one exists. Ignored when the agent has no associated task."
                    }
                  },
                  {
                    "rootItemId", new GptFunctionParameter
                    {
                      type = "string",
                      description = "For type:\"item-picker\" or type:\"item-collection\": required root item ID or item path to start browsing from."
                    }
                  },
                  {
                    "rootStore", new GptFunctionParameter
                    {
                      type = "string",
                      description = "For type:\"item-picker\" or type:\"item-collection\": required exact content store id the picker browses; rootItemId and preselectedItemIds are items of this store."
                    }
                  },
                  {
                    "root", new GptFunctionParameter
                    {
                      type = "string",
                      description = "Backward-compatible alias for rootItemId for item-picker or item-collection questions."
                    }
                  },
                  {
                    "templateFilter", new GptFunctionParameter
                    {
                      type = "string",
                      description = "For type:\"item-picker\" or type:\"item-collection\": optional template ID filter to limit selectable items."
                    }
                  },
                  {
                    "preselectedItemIds", new GptFunctionParameter
                    {
                      type = "array",
                      description = "For type:\"item-picker\" or type:\"item-collection\": optional item IDs to preselect when the dialog opens.",
                      items = new ArrayItems
                      {
                        type = "string"
                      }
                    }
                  },
                  {
                    "allowMultiple", new GptFunctionParameter
                    {
                      type = "boolean",
                      description = "Whether multiple options, items, or files can be selected/uploaded (default: false)"
                    }
                  },
                  {
                    "allowFreetext", new GptFunctionParameter
                    {
                      type = "boolean",
                      description = "Whether to show a freetext input field. Set to true for open-ended questions (can be used with empty options array for freetext-only questions). Default: false"
                    }
                  },
                  {
                    "optional", new GptFunctionParameter
                    {
                      type = "boolean",
                      description = "Whether this question is optional. Optional questions do not require a response before submission. Default: false"
                    }
                  }
                }
              }
            }
          }
        },
        required = new List<string> { "questions" }
      });
    }

    /// <summary>
    /// Returns false with a message on the first failure and true with normalized arguments
    /// otherwise. Empty or whitespace args skip deserialization, leaving funcArgs null, so they
    /// fail the no-questions check below. It is static, which lets TryValidatePersistedArguments
    /// reuse it without an instance.
    /// </summary>
    internal static bool TryParseArguments(string args, out AskQuestionnaireArgs funcArgs, out string error)
    {
      funcArgs = null;
      error = null;

      if (!string.IsNullOrWhiteSpace(args))
      {
        try
        {
          // JSON that is just "null" also leaves funcArgs null and falls through to the
          // no-questions error.
          funcArgs = JsonConvert.DeserializeObject<AskQuestionnaireArgs>(args);
        }
        catch (Exception ex)
        {
          // Malformed JSON ends validation here, and the parser's message is appended for the
          // model.
          error = "Failed to parse questionnaire arguments: " + ex.Message;
          return false;
        }
      }

      // Examples: {"title":"x"} has null Questions and {"questions":[]} has a count of zero; both
      // are rejected.
      if (funcArgs?.Questions == null || funcArgs.Questions.Count == 0)
      {
        error = "No questions provided for the questionnaire";
        return false;
      }

      foreach (var question in funcArgs.Questions)
      {
        // Null entries are skipped, not rejected; they stay in the list, and every later loop over
        // Questions also skips them.
        if (question == null)
        {
          continue;
        }

        // The alias is copied only when rootItemId is blank, so an explicit rootItemId wins. This
        // must run before ValidateQuestion, which looks only at RootItemId.
        if (string.IsNullOrWhiteSpace(question.RootItemId) && !string.IsNullOrWhiteSpace(question.Root))
        {
          question.RootItemId = question.Root;
        }

        // Validation stops at the first invalid question, so earlier questions may already have
        // been edited in place.
        error = ValidateQuestion(question);
        if (!string.IsNullOrWhiteSpace(error))
        {
          return false;
        }

        // Every question that passes validation leaves with a non-null Options list, including
        // freetext-only and item questions.
        question.Options ??= new List<QuestionnaireOption>();
      }

      // Cleared because ValidateQuestion may return an empty or whitespace string for a valid
      // question.
      error = null;
      return true;
    }

    /// <summary>
    /// Rechecks stored argument JSON. The parsed object is thrown away, but the in-place
    /// normalization still runs on that copy.
    /// </summary>
    internal static bool TryValidatePersistedArguments(string args, out string error)
    {
      return TryParseArguments(args, out _, out error);
    }

    /// <summary>
    /// Returns null while arguments are still streaming. Bad arguments come back as error results,
    /// and exceptions are caught only around the dialog request.
    /// </summary>
    public override async Task<ToolCallResult> ExecuteAsync(
        string args,
        string callId,
        bool isComplete,
        AgentFunctionCallContext context,
        Operations.User user = null)
    {
      // Don't execute on partial arguments - wait for the function call to be complete
      if (!isComplete)
      {
        return null;
      }

      // Argument failures are logged as warnings and returned to the model as the tool error.
      if (!TryParseArguments(args, out AskQuestionnaireArgs funcArgs, out string argumentError))
      {
        TraceLog.Warn<AskQuestionnaireFunction>("Refused questionnaire arguments: " + argumentError);
        return new ToolCallResult { Error = argumentError };
      }

      // Store checks happen here rather than in TryParseArguments because they need
      // ContractAgentReads; the first item question whose store fails ends the whole call.
      foreach (var item in funcArgs.Questions)
      {
        if (item == null || !IsItemQuestion(item))
        {
          continue;
        }

        // The picker browses the EXACT requested store: refuse unless it publishes browsing.
        if (!ContractAgentReads.StorePublishesBrowse(item.RootStore))
        {
          return new ToolCallResult
          {
            Error = AgentToolArguments.StoreNotRegistered(item.RootStore)
          };
        }

        // RootItemId is replaced with the braced ID when the value resolves, and stays unchanged
        // otherwise.
        item.RootItemId = ResolveRootItemId(item.RootItemId, item.RootStore, context);
      }

      // Runs after root resolution and reports only the first upload question that is blocked.
      string uploadValidationError = ValidateAgentDocumentUploadAvailability(funcArgs.Questions, context);
      if (!string.IsNullOrWhiteSpace(uploadValidationError))
      {
        return new ToolCallResult { Error = uploadValidationError };
      }

      // Build request with optional TaskId from session context
      var questionnaireRequest = new QuestionnaireParameters
      {
        Questions = funcArgs.Questions,
        TaskId = TaskFunctionUserContextHelper.ResolveAssociatedTaskId(context)?.ToString()
      };

      // Use the base class method to request dialog display
      string title = funcArgs.Title ?? "Questionnaire";
      // Passed through as is, so a null description reaches the dialog as null.
      string description = funcArgs.Description;

      try
      {
        // NoDialogTimeout is passed instead of a fixed timeout. Any exception raised while waiting
        // for the dialog is caught below and reported as "Failed to show questionnaire".
        var result = await RequestDialogAsync<QuestionnaireResult>(
            dialogType: "questionnaire",
            parameters: questionnaireRequest,
            context: context,
            title: title,
            description: description,
            timeout: NoDialogTimeout
        );

        // Handle null or cancelled dialog
        if (result == null)
        {
          // A null reply counts as cancellation and is returned as a normal message, not an error,
          // with status "cancelled" and no answers.
          return new ToolCallResult
          {
            Message = "User cancelled the questionnaire.",
            Json = JsonConvert.SerializeObject(new QuestionnaireSuccessResult
            {
              Status = "cancelled",
              AnswerCount = 0,
              Answers = new List<QuestionnaireAnswerSummary>()
            }, Agent.CamelCaseSettings)
          };
        }

        // Null answers are treated as empty, so a completed questionnaire with none reports "0
        // answer(s)".
        List<QuestionnaireAnswer> answers = result.Answers ?? new List<QuestionnaireAnswer>();
        int answerCount = answers.Count;
        string message = $"User completed the questionnaire with {answerCount} answer(s).";

        // Summaries are built against the normalized questions, so the builder sees the resolved
        // root IDs and non-null options.
        List<QuestionnaireAnswerSummary> answerSummaries = QuestionnaireAnswerSummaryBuilder.Build(
          answers,
          funcArgs.Questions);

        return new ToolCallResult
        {
          Message = message,
          Json = JsonConvert.SerializeObject(new QuestionnaireSuccessResult
          {
            Status = "success",
            AnswerCount = answerCount,
            Answers = answerSummaries
          }, Agent.CamelCaseSettings)
        };
      }
      catch (Exception ex)
      {
        // The full exception is logged, and only its message goes back to the model.
        TraceLog.Error<AskQuestionnaireFunction>("Error executing ask-questionnaire dialog", ex);
        return new ToolCallResult
        {
          Error = "Failed to show questionnaire: " + ex.Message
        };
      }
    }

    /// <summary>
    /// The display name is fixed and does not depend on completeness or arguments.
    /// </summary>
    public override Task SetToolCallDescriptionAsync(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context)
    {
      extendedToolCall.DisplayName = "Ask Questionnaire";
      return Task.CompletedTask;
    }

    /// <summary>
    /// Matches the type case-insensitively; a null question or null type gives false.
    /// </summary>
    private static bool IsItemQuestion(QuestionnaireQuestion question)
    {
      return string.Equals(question?.Type, "item-picker", StringComparison.OrdinalIgnoreCase)
        || string.Equals(question?.Type, "item-collection", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A GUID is only reformatted. Anything else is looked up as a path in the requested store, in
    /// the session item's language or "en" when that is blank, then by ID or path. Text that cannot
    /// be resolved is returned unchanged with a warning.
    /// </summary>
    private string ResolveRootItemId(string rootItemIdOrPath, string store, AgentFunctionCallContext context)
    {
      // For item questions ValidateQuestion has already rejected a blank root, so this branch
      // applies only to blank input from elsewhere.
      if (string.IsNullOrWhiteSpace(rootItemIdOrPath))
      {
        return rootItemIdOrPath;
      }

      // Any text Guid.TryParse accepts is normalized through ContentIdFormat.Braced without a
      // store lookup.
      if (Guid.TryParse(rootItemIdOrPath, out Guid rootItemId))
      {
        return ContentIdFormat.Braced(rootItemId);
      }

      // Resolve against the EXACT requested store with the agent's session
      // language, falling back to a lookup by ID or path.
      string language = !string.IsNullOrWhiteSpace(context?.Session?.Item?.Language)
        ? context.Session.Item.Language
        : "en";
      // ResolvePath is tried first; ItemByIdOrPath runs only when ResolvePath returns null.
      AgentItemRow resolvedRow = ContractAgentReads.ResolvePath(store, rootItemIdOrPath, language)
        ?? ContractAgentReads.ItemByIdOrPath(store, rootItemIdOrPath);
      if (resolvedRow != null)
      {
        return ContentIdFormat.Braced(resolvedRow.Id);
      }

      // The raw text is returned so the dialog still gets a root, even though no item matched.
      TraceLog.Warn<AskQuestionnaireFunction>("Could not resolve questionnaire rootItemId '" + rootItemIdOrPath + "' as an item ID or an item path.");
      return rootItemIdOrPath;
    }

    /// <summary>
    /// Returns null for a valid question and a message otherwise. The upload destination rule is
    /// checked first, and types that are not item-based need nothing more.
    /// </summary>
    private static string ValidateQuestion(QuestionnaireQuestion question)
    {
      if (question == null)
      {
        return null;
      }

      // Example: a file-upload with storeInAgentDocumentStore:false and
      // attachToTaskIfAvailable:false has nowhere to put files and is rejected.
      if (string.Equals(question.Type, "file-upload", StringComparison.OrdinalIgnoreCase)
        && !question.StoreInAgentDocumentStore
        && !question.AttachToTaskIfAvailable)
      {
        // The label prefers the Id, then the Prompt, then "with no id"; the same pattern is
        // repeated below and in ValidateAgentDocumentUploadAvailability.
        string uploadQuestionLabel = !string.IsNullOrWhiteSpace(question.Id)
          ? "'" + question.Id + "'"
          : (!string.IsNullOrWhiteSpace(question.Prompt) ? "'" + question.Prompt + "'" : "with no id");
        return "File-upload question " + uploadQuestionLabel + " must enable storeInAgentDocumentStore and/or attachToTaskIfAvailable so the uploaded files have a destination.";
      }

      bool isItemPicker = string.Equals(question.Type, "item-picker", StringComparison.OrdinalIgnoreCase);
      bool isItemCollection = string.Equals(question.Type, "item-collection", StringComparison.OrdinalIgnoreCase);
      if (!isItemPicker && !isItemCollection)
      {
        return null;
      }

      string questionLabel = !string.IsNullOrWhiteSpace(question.Id)
        ? "'" + question.Id + "'"
        : (!string.IsNullOrWhiteSpace(question.Prompt) ? "'" + question.Prompt + "'" : "with no id");

      // RootItemId already holds the root alias if TryParseArguments copied it.
      if (string.IsNullOrWhiteSpace(question.RootItemId))
      {
        return "Item-based question " + questionLabel + " must provide rootItemId (or root) with an item ID or item path.";
      }

      // The picker browses one exact store.
      if (!AgentToolArguments.IsExactStore(question.RootStore))
      {
        // This checks only that rootStore names an exact store; whether that store publishes
        // browsing is checked later in ExecuteAsync.
        return "Item-based question " + questionLabel + " must provide rootStore: the exact content store id the picker browses, as item rows name it under 'store'.";
      }

      return null;
    }

    /// <summary>
    /// Blocks questions that upload to the agent document store when the agent's profile disables
    /// document upload. Task-only uploads are always allowed.
    /// </summary>
    private static string ValidateAgentDocumentUploadAvailability(IEnumerable<QuestionnaireQuestion> questions, AgentFunctionCallContext context)
    {
      // With no questions or no profile ID there is nothing to check against, so the request
      // passes.
      if (questions == null || context?.Agent?.ProfileId == null || context.Agent.ProfileId == Guid.Empty)
      {
        return null;
      }

      AgentProfile profile = AgentProfile.Load(context.Agent.ProfileId.Value);
      // A profile that fails to load passes as well, as does one with document upload enabled.
      if (profile == null || profile.EnableDocumentUpload)
      {
        return null;
      }

      // Only the first question that stores into the agent document store is reported.
      QuestionnaireQuestion blockedQuestion = questions.FirstOrDefault(q =>
        q != null &&
        string.Equals(q.Type, "file-upload", StringComparison.OrdinalIgnoreCase) &&
        q.StoreInAgentDocumentStore);

      if (blockedQuestion == null)
      {
        return null;
      }

      string questionLabel = !string.IsNullOrWhiteSpace(blockedQuestion.Id)
        ? "'" + blockedQuestion.Id + "'"
        : (!string.IsNullOrWhiteSpace(blockedQuestion.Prompt) ? "'" + blockedQuestion.Prompt + "'" : "with no id");

      // The message tells the model both what to tell the user and how to rewrite the question.
      return "File-upload question " + questionLabel + " cannot store files in the agent document store because document upload to the agent's document store is not enabled on this agent profile. Tell the user that document upload to the agent's document store is not enabled, or change the question to set storeInAgentDocumentStore:false.";
    }
  }
}
