/*
 * Exposes an "ask-questionnaire" tool that an agent calls to put a structured questionnaire in
 * front of the user and get the answers back. GetParametersAsync gives the model the JSON schema.
 * ExecuteAsync first deserializes the arguments and copies the "root" alias into RootItemId. It
 * then validates each question, resolves item roots to item IDs and checks that the agent profile
 * allows document-store uploads. Only after that does it pass the normalized questions to the
 * base-class dialog helper, with no timeout. A null dialog result becomes a "cancelled" payload.
 * Otherwise the answers are summarized against the same question list, and validation and dialog
 * failures come back as ToolCallResult errors rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Agents;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Tasks;

namespace Ixrovik.Ai.Functions
{
	/// <summary>
	/// Function that prompts the user with a questionnaire and waits for their responses.
	/// This function shows a dialog in the UI and blocks until the user submits or cancels.
	/// </summary>
	public class AskQuestionnaireFunction : AgentDialogFunction
	{
		/// <summary>
		/// All three dependencies go straight to AgentDialogFunction; this class declares no fields
		/// of its own.
		/// </summary>
		public AskQuestionnaireFunction(ITraceLog traceLog, IAgentRepository agentRepository, ITaskService taskService) : base(traceLog, agentRepository, taskService)
		{
		}

		public override string FunctionName => "ask-questionnaire";

		/// <summary>
		/// This text is what the model reads. The two rules that the code itself enforces are that
		/// file uploads need a destination and that item-based questions need a root; the other
		/// field semantics are left to the dialog.
		/// </summary>
		public override string Description =>
			"Present a questionnaire to the user and wait for their responses. " +
			"Use this to gather structured information through questions. " +
			"Each question can be: (1) multiple-choice with options array, " +
			"(2) multi-select by setting allowMultiple:true, " +
			"(3) open-ended/freetext by setting allowFreetext:true with an empty options array, " +
			"(4) an item picker by setting type:\"item-picker\" to let the user choose one or more items from the content tree, " +
			"(5) an item collection selector by setting type:\"item-collection\" to let the user choose multiple items and decide " +
			"whether subitems are included for each one, or " +
			"(6) a file upload by setting type:\"file-upload\". For file uploads, set storeInAgentDocumentStore:false when the file " +
			"should only be attached to the associated task instead of being stored in the agent document store. File-upload answers return uploaded " +
			"file references/metadata, not raw file bytes. Set attachToTaskIfAvailable:true on a file-upload question when " +
			"those files should also be attached to the agent's associated task if one exists. Item-picker and item-collection " +
			"questions must provide rootItemId (or the backward-compatible root alias), and that value may be either an item ID or a Sitecore path. " +
			"Set optional:true on a question when it should not require an answer. " +
			"For text questions, you can prefill a suggested response with default. " +
			"For open-ended questions like 'What are your hobbies?', use allowFreetext:true.";

		public override string DefaultFolderName => "Communication";

		/// <summary>
		/// Only "questions" is listed as required, at the top level. The per-question id and prompt
		/// are required only in the descriptions, so the model is guided by the text and
		/// ExecuteAsync checks only roots and upload destinations.
		/// </summary>
		public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
		{
			// Nothing here is asynchronous, so the schema is wrapped in a completed task.
			return Task.FromResult(new GptFunctionParameters
			{
				type = "object",
				properties = new Dictionary<string, GptFunctionParameter>
				{
					["title"] = new GptFunctionParameter
					{
						type = "string",
						description = "Optional title for the questionnaire"
					},
					["description"] = new GptFunctionParameter
					{
						type = "string",
						description = "Optional description or instructions to show to the user"
					},
					["questions"] = new GptFunctionParameter
					{
						type = "array",
						description = "Array of questions to ask. Each question must have an id and prompt. Provide options for standard option questions; item-based questions use rootItemId instead.",
						items = new ArrayItems
						{
							type = "object",
							properties = new Dictionary<string, GptFunctionParameter>
							{
								["id"] = new GptFunctionParameter
								{
									type = "string",
									description = "Unique identifier for the question"
								},
								["prompt"] = new GptFunctionParameter
								{
									type = "string",
									description = "The question text to display"
								},
								["options"] = new GptFunctionParameter
								{
									type = "array",
									description = "Array of answer options. Each option must have an id and label.",
									items = new ArrayItems
									{
										type = "object",
										properties = new Dictionary<string, GptFunctionParameter>
										{
											["id"] = new GptFunctionParameter
											{
												type = "string",
												description = "Unique identifier for the option"
											},
											["label"] = new GptFunctionParameter
											{
												type = "string",
												description = "Display text for the option"
											}
										}
									}
								},
								["default"] = new GptFunctionParameter
								{
									type = "string",
									description = "Optional default text to prefill for text/freetext questions."
								},
								["type"] = new GptFunctionParameter
								{
									type = "string",
									description = "Question type. Use \"options\" (default) for standard options/freetext questions, \"item-picker\" to allow selecting items from the content tree, \"item-collection\" to allow selecting multiple items with include-subitems toggles, or \"file-upload\" to upload files for the agent document store and/or the associated task.",
									Enum = new List<string> { "options", "item-picker", "item-collection", "file-upload" }
								},
								["storeInAgentDocumentStore"] = new GptFunctionParameter
								{
									type = "boolean",
									description = "For type:\"file-upload\": whether uploaded files should be stored in the agent document store. Default: true. Set to false for task-only uploads."
								},
								["attachToTaskIfAvailable"] = new GptFunctionParameter
								{
									type = "boolean",
									description = "For type:\"file-upload\": also attach uploaded files to the agent's associated task when one exists. Ignored when the agent has no associated task."
								},
								["rootItemId"] = new GptFunctionParameter
								{
									type = "string",
									description = "For type:\"item-picker\" or type:\"item-collection\": required root item ID or Sitecore path to start browsing from."
								},
								["root"] = new GptFunctionParameter
								{
									type = "string",
									description = "Backward-compatible alias for rootItemId for item-picker or item-collection questions."
								},
								["templateFilter"] = new GptFunctionParameter
								{
									type = "string",
									description = "For type:\"item-picker\" or type:\"item-collection\": optional template ID filter to limit selectable items."
								},
								["preselectedItemIds"] = new GptFunctionParameter
								{
									type = "array",
									description = "For type:\"item-picker\" or type:\"item-collection\": optional item IDs to preselect when the dialog opens.",
									items = new ArrayItems
									{
										type = "string"
									}
								},
								["allowMultiple"] = new GptFunctionParameter
								{
									type = "boolean",
									description = "Whether multiple options, items, or files can be selected/uploaded (default: false)"
								},
								["allowFreetext"] = new GptFunctionParameter
								{
									type = "boolean",
									description = "Whether to show a freetext input field. Set to true for open-ended questions (can be used with empty options array for freetext-only questions). Default: false"
								},
								["optional"] = new GptFunctionParameter
								{
									type = "boolean",
									description = "Whether this question is optional. Optional questions do not require a response before submission. Default: false"
								}
							}
						}
					}
				},
				required = new List<string> { "questions" }
			});
		}

		public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete,
			AgentFunctionCallContext context, User user = null)
		{
			// Partial, streaming calls return null, so arguments are parsed and the dialog is
			// shown only once the whole argument string has arrived.
			if (!isComplete) return null;

			AskQuestionnaireArgs funcArgs = null;

			// Blank arguments leave funcArgs null and fall through to the "No questions" error
			// below instead of the parse error.
			if (!string.IsNullOrWhiteSpace(args))
			{
				try
				{
					funcArgs = JsonConvert.DeserializeObject<AskQuestionnaireArgs>(args);
				}
				catch (Exception ex)
				{
					TraceLog.Warn<AskQuestionnaireFunction>($"Failed to parse arguments: {ex.Message}");
					// Malformed JSON is logged as a warning and the parser message is handed back
					// as the tool error.
					return new ToolCallResult { Error = $"Failed to parse questionnaire arguments: {ex.Message}" };
				}
			}

			// A null payload, a missing list and an empty list are all rejected before any dialog
			// is shown.
			if (funcArgs == null || funcArgs.Questions == null || funcArgs.Questions.Count == 0)
			{
				return new ToolCallResult
				{
					Error = "No questions provided for the questionnaire"
				};
			}

			// Questions are changed in place, and the same list is later given to the dialog and
			// to the summary builder, so both see the normalized RootItemId and the non-null
			// Options.
			foreach (var question in funcArgs.Questions)
			{
				// Null entries are skipped here but stay in the list; the upload-availability
				// check below also skips them.
				if (question == null)
				{
					continue;
				}

				// The alias is used only when rootItemId is blank, so rootItemId wins if both are
				// set. For example, {root:"/sitecore/content/Home"} gives RootItemId that path
				// before validation runs.
				if (string.IsNullOrWhiteSpace(question.RootItemId) && !string.IsNullOrWhiteSpace(question.Root))
				{
					question.RootItemId = question.Root;
				}

				// Validation runs before resolution so that a blank root is caught. The first
				// invalid question ends the whole call, and no dialog is shown.
				var questionValidationError = ValidateQuestion(question);
				if (!string.IsNullOrWhiteSpace(questionValidationError))
				{
					return new ToolCallResult
					{
						Error = questionValidationError
					};
				}

				// Resolution turns a path into an ID string. Values that can't be resolved are
				// kept as written, and a blank value stays blank.
				question.RootItemId = ResolveRootItemId(question.RootItemId, context);
				// Freetext and item-based questions may omit options; they reach the dialog with
				// an empty list instead of null.
				question.Options = question.Options ?? new List<QuestionnaireOption>();
			}

			// This check runs after the loop, so it sees every normalized question at once.
			var profileValidationError = ValidateAgentDocumentUploadAvailability(funcArgs.Questions, context);
			if (!string.IsNullOrWhiteSpace(profileValidationError))
			{
				return new ToolCallResult
				{
					Error = profileValidationError
				};
			}

			// TaskId is null when no task is associated, because the null-conditional ToString
			// yields null.
			var dialogParams = new QuestionnaireParameters
			{
				Questions = funcArgs.Questions,
				TaskId = TaskFunctionUserContextHelper.ResolveAssociatedTaskId(context)?.ToString()
			};
			var title = funcArgs.Title ?? "Questionnaire";
			var description = funcArgs.Description;

			try
			{
				// The "questionnaire" key selects the dialog kind, and NoDialogTimeout is passed
				// to the base helper. A null result is treated as the user cancelling.
				var result = await RequestDialogAsync<QuestionnaireResult>(
					"questionnaire", dialogParams, context, title, description, NoDialogTimeout);

				// Cancelling is not an error. The model gets a message plus JSON with status
				// "cancelled", a count of 0 and an empty answer list, camel-cased by
				// Agent.CamelCaseSettings.
				if (result == null)
				{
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

				// A null answer list counts as zero answers. AnswerCount is the number of answer
				// entries the dialog returned, not the number of questions asked.
				var answers = result.Answers ?? new List<QuestionnaireAnswer>();
				var answeredCount = answers.Count;

				var resultMessage = $"User completed the questionnaire with {answeredCount} answer(s).";
				// The builder gets the normalized questions so it can pair each answer with the
				// question it belongs to.
				var answerSummaries = QuestionnaireAnswerSummaryBuilder.Build(answers, funcArgs.Questions);

				return new ToolCallResult
				{
					Message = resultMessage,
					Json = JsonConvert.SerializeObject(new QuestionnaireSuccessResult
					{
						Status = "success",
						AnswerCount = answeredCount,
						Answers = answerSummaries
					}, Agent.CamelCaseSettings)
				};
			}
			catch (Exception ex)
			{
				// Exceptions from the dialog or from summary building are logged together with the
				// exception and returned as error text.
				TraceLog.Error<AskQuestionnaireFunction>("Error executing ask-questionnaire dialog", ex);
				return new ToolCallResult
				{
					Error = $"Failed to show questionnaire: {ex.Message}"
				};
			}
		}

		public override Task SetToolCallDescriptionAsync(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context)
		{
			// The display name is fixed and is set whether or not the call is complete.
			extendedToolCall.DisplayName = "Ask Questionnaire";
			return Task.CompletedTask;
		}

		/// <summary>
		/// Turns an item ID or a Sitecore path into an item ID string. GUID-form input is
		/// canonicalized without a lookup. A path is looked up in the session item's database and
		/// language, and anything it can't resolve is returned unchanged.
		/// </summary>
		private string ResolveRootItemId(string rootItemIdOrPath, AgentFunctionCallContext context)
		{
			// Questions that are not item-based reach here with a blank root and get it back as
			// is.
			if (string.IsNullOrWhiteSpace(rootItemIdOrPath))
			{
				return rootItemIdOrPath;
			}

			// A parsable ID is returned in ID string form without checking that the item exists.
			if (Sitecore.Data.ID.TryParse(rootItemIdOrPath, out var id))
			{
				return id.ToString();
			}

			// The database name comes from the session item and falls back to "master" when it is
			// blank. "master" is also used if the named database can't be found.
			var databaseName = context?.Session?.Item?.Database;
			if (string.IsNullOrWhiteSpace(databaseName))
			{
				databaseName = "master";
			}

			var database = Sitecore.Data.Database.GetDatabase(databaseName) ?? Sitecore.Data.Database.GetDatabase("master");
			if (database == null)
			{
				return rootItemIdOrPath;
			}

			// The language comes from the session item and defaults to "en". A value that
			// Language.Parse throws on also falls back to "en".
			Sitecore.Globalization.Language language;
			try
			{
				language = !string.IsNullOrWhiteSpace(context?.Session?.Item?.Language)
					? Sitecore.Globalization.Language.Parse(context.Session.Item.Language)
					: Sitecore.Globalization.Language.Parse("en");
			}
			catch
			{
				language = Sitecore.Globalization.Language.Parse("en");
			}

			// The item is looked up first with the resolved language and the latest version, then
			// with the plain overload if that gives null.
			var item = database.GetItem(rootItemIdOrPath, language, Sitecore.Data.Version.Latest)
				?? database.GetItem(rootItemIdOrPath);

			if (item != null)
			{
				return item.ID.ToString();
			}

			// An unresolved value is logged and returned as given, so the dialog receives the raw
			// string.
			TraceLog.Warn<AskQuestionnaireFunction>($"Could not resolve questionnaire rootItemId '{rootItemIdOrPath}' as an item ID or Sitecore path.");

			return rootItemIdOrPath;
		}

		/// <summary>
		/// Returns null when the question passes, or else an error message. A file upload must keep
		/// at least one destination enabled, and an item-picker or item-collection question needs a
		/// non-blank RootItemId. Type checks ignore case, and any other type, including a null one,
		/// passes.
		/// </summary>
		private static string ValidateQuestion(QuestionnaireQuestion question)
		{
			if (question == null)
			{
				return null;
			}

			var isFileUploadQuestion = string.Equals(question.Type, "file-upload", StringComparison.OrdinalIgnoreCase);
			if (isFileUploadQuestion && !question.StoreInAgentDocumentStore && !question.AttachToTaskIfAvailable)
			{
				// The label is the id, then the prompt, then "with no id". For example, a blank Id
				// with the prompt "Upload logo" gives "'Upload logo'".
				var questionLabel = !string.IsNullOrWhiteSpace(question.Id)
					? $"'{question.Id}'"
					: (!string.IsNullOrWhiteSpace(question.Prompt) ? $"'{question.Prompt}'" : "with no id");

				return $"File-upload question {questionLabel} must enable storeInAgentDocumentStore and/or attachToTaskIfAvailable so the uploaded files have a destination.";
			}

			var isItemBasedQuestion =
				string.Equals(question.Type, "item-picker", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(question.Type, "item-collection", StringComparison.OrdinalIgnoreCase);

			if (!isItemBasedQuestion)
			{
				return null;
			}

			// Only presence is checked here. The path is resolved afterwards in ExecuteAsync, so a
			// path that can't be resolved still passes.
			if (!string.IsNullOrWhiteSpace(question.RootItemId))
			{
				return null;
			}

			var label = !string.IsNullOrWhiteSpace(question.Id)
				? $"'{question.Id}'"
				: (!string.IsNullOrWhiteSpace(question.Prompt) ? $"'{question.Prompt}'" : "with no id");

			return $"Item-based question {label} must provide rootItemId (or root) with a Sitecore item ID or path.";
		}

		/// <summary>
		/// Rejects document-store uploads when the calling agent's profile has document upload
		/// turned off. The check is skipped when there is no profile ID, when the ID is Guid.Empty
		/// or when the profile can't be loaded. Only the first offending question is named, and the
		/// message tells the model either to inform the user or to set
		/// storeInAgentDocumentStore:false.
		/// </summary>
		private static string ValidateAgentDocumentUploadAvailability(IEnumerable<QuestionnaireQuestion> questions, AgentFunctionCallContext context)
		{
			if (questions == null || context?.Agent?.ProfileId == null || context.Agent.ProfileId == Guid.Empty)
			{
				return null;
			}

			var profile = AgentProfile.Load(context.Agent.ProfileId.Value);
			if (profile == null || profile.EnableDocumentUpload)
			{
				return null;
			}

			// Questions that only attach to the task (StoreInAgentDocumentStore false) are allowed
			// even when uploads are disabled.
			var documentUploadQuestion = questions.FirstOrDefault(q =>
				q != null &&
				string.Equals(q.Type, "file-upload", StringComparison.OrdinalIgnoreCase) &&
				q.StoreInAgentDocumentStore);

			if (documentUploadQuestion == null)
			{
				return null;
			}

			var questionLabel = !string.IsNullOrWhiteSpace(documentUploadQuestion.Id)
				? $"'{documentUploadQuestion.Id}'"
				: (!string.IsNullOrWhiteSpace(documentUploadQuestion.Prompt) ? $"'{documentUploadQuestion.Prompt}'" : "with no id");

			return $"File-upload question {questionLabel} cannot store files in the agent document store because document upload to the agent's document store is not enabled on this agent profile. Tell the user that document upload to the agent's document store is not enabled, or change the question to set storeInAgentDocumentStore:false.";
		}

		/// <summary>
		/// Arguments for ask-questionnaire function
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
		/// Result of the questionnaire dialog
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
	}
}
