/*
 * Exposes review creation as the agent tool "create-review". ExecuteAsync validates the required
 * title and the three non-empty arrays, and parses an optional expiration. It resolves every item
 * in the master database and builds ReviewService.CreateReviewOptions. It then checks that an
 * invitation sender can be resolved, creates the review, and sends the invitations. Once the
 * review exists, invitation problems no longer produce an Error. The result still carries the
 * review ID and assignment count, and only the message says the invitations failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Reviews;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;

namespace Ixrovik.Ai.Functions
{
	public class CreateReviewFunction : BaseAgentFunction
	{
		private readonly ReviewService _reviewService;

		/// <summary>
		/// These private argument classes mirror the JSON schema in GetParametersAsync. Renaming a
		/// JsonProperty here without changing the schema would silently drop that value.
		/// </summary>
		private sealed class CreateReviewArgs
		{
			[JsonProperty("title")]
			public string Title { get; set; }

			[JsonProperty("reviewers")]
			public List<ReviewerInfo> Reviewers { get; set; }

			[JsonProperty("languages")]
			public List<string> Languages { get; set; }

			[JsonProperty("items")]
			public List<ItemInfo> Items { get; set; }

			[JsonProperty("expirationUtc")]
			public string ExpirationUtc { get; set; }

			[JsonProperty("secret")]
			public string Secret { get; set; }

			/// <summary>
			/// Left null when omitted and passed through unchanged to the review options.
			/// </summary>
			[JsonProperty("requiredApprovals")]
			public int? RequiredApprovals { get; set; }
		}

		/// <summary>
		/// Copied field for field into ReviewService.ReviewerInfo; no field is checked here, so
		/// empty names or emails reach the service as given.
		/// </summary>
		private sealed class ReviewerInfo
		{
			[JsonProperty("name")]
			public string Name { get; set; }

			[JsonProperty("email")]
			public string Email { get; set; }

			[JsonProperty("userName")]
			public string UserName { get; set; }
		}

		/// <summary>
		/// A missing includeSubitems is treated as false when the item is resolved.
		/// </summary>
		private sealed class ItemInfo
		{
			[JsonProperty("itemId")]
			public string ItemId { get; set; }

			[JsonProperty("includeSubitems")]
			public bool? IncludeSubitems { get; set; }
		}

		public CreateReviewFunction(
			ITraceLog traceLog,
			ReviewService reviewService,
			Ixrovik.Operations.EventBroadcaster eventBroadcaster,
			IxrovikSettings settings)
			: base(traceLog)
		{
			_reviewService = reviewService;
		}

		public override string FunctionName => "create-review";
		public override string Description => "Creates a review with multiple reviewers and items, sending invitations immediately";
		public override string DefaultFolderName => "Collaboration";

		/// <summary>
		/// title, reviewers, languages and items are required; expiration, secret and approval
		/// count are optional.
		/// </summary>
		public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
		{
			return Task.FromResult(new GptFunctionParameters
			{
				type = "object",
				properties = new Dictionary<string, GptFunctionParameter>
				{
					["title"] = new GptFunctionParameter
					{
						type = "string",
						description = "Title of the review"
					},
					["reviewers"] = new GptFunctionParameter
					{
						type = "array",
						description = "Array of reviewers to invite",
						items = new ArrayItems
						{
							type = "object",
							properties = new Dictionary<string, GptFunctionParameter>
							{
								["name"] = new GptFunctionParameter { type = "string", description = "Name of the reviewer" },
								["email"] = new GptFunctionParameter { type = "string", description = "Email address of the reviewer" },
								["userName"] = new GptFunctionParameter { type = "string", description = "Optional username of the reviewer" }
							}
						}
					},
					["languages"] = new GptFunctionParameter
					{
						type = "array",
						description = "Array of language codes (e.g., ['en', 'fr']) or ['*'] for all languages",
						items = new ArrayItems { type = "string" }
					},
					["items"] = new GptFunctionParameter
					{
						type = "array",
						description = "Array of items/pages to include in the review",
						items = new ArrayItems
						{
							type = "object",
							properties = new Dictionary<string, GptFunctionParameter>
							{
								["itemId"] = new GptFunctionParameter { type = "string", description = "Sitecore item ID (GUID) or path" },
								["includeSubitems"] = new GptFunctionParameter { type = "boolean", description = "Whether to include child items" }
							}
						}
					},
					["expirationUtc"] = new GptFunctionParameter
					{
						type = "string",
						description = "Optional expiration date/time in ISO 8601 format (UTC)"
					},
					["secret"] = new GptFunctionParameter
					{
						type = "string",
						description = "Optional secret password for accessing the review"
					},
					["requiredApprovals"] = new GptFunctionParameter
					{
						type = "integer",
						description = "Number of approvals required (default: 1)"
					}
				},
				required = new List<string> { "title", "reviewers", "languages", "items" }
			});
		}

		public override async Task<Models.ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Ixrovik.Operations.User user = null)
		{
			// Partial streamed arguments return null, so nothing is created until the call is
			// complete.
			if (!isComplete) return null;

			CreateReviewArgs createArgs;
			try
			{
				// A parse exception becomes an error carrying its message; a null result is caught
				// just below.
				createArgs = ParseFunctionArgs<CreateReviewArgs>(args);
			}
			catch (Exception ex)
			{
				return new Models.ToolCallResult { Error = ex.Message };
			}

			if (createArgs == null)
			{
				return new Models.ToolCallResult { Error = "Invalid arguments" };
			}

			if (string.IsNullOrWhiteSpace(createArgs.Title))
			{
				return new Models.ToolCallResult { Error = "title is required" };
			}

			// Each array must be non-null and non-empty; the checks run in this order, so only the
			// first missing one is reported.
			if (createArgs.Reviewers == null || !createArgs.Reviewers.Any())
			{
				return new Models.ToolCallResult { Error = "reviewers array is required and must not be empty" };
			}

			if (createArgs.Languages == null || !createArgs.Languages.Any())
			{
				return new Models.ToolCallResult { Error = "languages array is required and must not be empty" };
			}

			if (createArgs.Items == null || !createArgs.Items.Any())
			{
				return new Models.ToolCallResult { Error = "items array is required and must not be empty" };
			}

			try
			{
				// Parse expiration date
				DateTime? expirationUtc = null;
				if (!string.IsNullOrWhiteSpace(createArgs.ExpirationUtc))
				{
					// DateTime.TryParse then ToUniversalTime: a value with "Z" or an offset is
					// converted to UTC correctly, while one without an offset is read as server
					// local time before conversion.
					if (DateTime.TryParse(createArgs.ExpirationUtc, out var parsedDate))
					{
						expirationUtc = parsedDate.ToUniversalTime();
					}
					else
					{
						return new Models.ToolCallResult { Error = "Invalid expirationUtc format. Use ISO 8601 format." };
					}
				}

				// Resolve items
				Database database = Database.GetDatabase("master");
				var itemsWithSubtree = new List<ReviewService.ItemWithSubtree>();

				foreach (var itemInfo in createArgs.Items)
				{
					// Items are looked up in the first language that is not "*", e.g. ["*", "fr"]
					// uses "fr" and ["*"] falls back to "en". The same value is recomputed for
					// each item.
					var defaultLanguage = createArgs.Languages.FirstOrDefault(l => l != "*") ?? "en";
					var language = Language.Parse(defaultLanguage);
					var item = GetItemByIdOrPath(database, itemInfo.ItemId, language: language);
					if (item == null)
					{
						// The first unresolved item stops the whole call before any review is
						// created.
						return new Models.ToolCallResult { Error = "Item not found: " + itemInfo.ItemId };
					}

					itemsWithSubtree.Add(new ReviewService.ItemWithSubtree
					{
						Descriptor = new ItemDescriptor(item),
						IncludeSubitems = itemInfo.IncludeSubitems ?? false
					});
				}

				// Convert reviewers
				var reviewers = createArgs.Reviewers.Select(r => new ReviewService.ReviewerInfo
				{
					Name = r.Name,
					Email = r.Email,
					UserName = r.UserName
				}).ToList();

				// Create options
				var options = new ReviewService.CreateReviewOptions
				{
					Title = createArgs.Title,
					Reviewers = reviewers,
					Languages = createArgs.Languages,
					Items = itemsWithSubtree,
					ExpirationUtc = expirationUtc,
					Secret = createArgs.Secret,
					RequiredApprovals = createArgs.RequiredApprovals
				};

				// Falls back from the calling user, to the Sitecore context user, to "system".
				var userName = user?.Name ?? Sitecore.Context.User?.Name ?? "system";
				
				// Resolve sender email; throws if it cannot be resolved
				_reviewService.ResolveInvitationSenderEmailOrThrow();
				
				// Create the review
				var result = await _reviewService.CreateReviewAsync(options, userName);

				// Send invitations
				try
				{
					// Invitations are sent only after the review and its assignments exist, so the
					// review ID can be returned even if sending fails.
					var inviteResult = await _reviewService.SendInvitationsAsync(result.ReviewId, result.AssignmentIds);
					
					// Errors alongside at least one success are only logged as a warning, and
					// control reaches the normal success message below.
					if (inviteResult.Errors.Any())
					{
						// Check if ALL invitations failed (no successful ones)
						if (inviteResult.SuccessfulAssignmentIds.Count == 0)
						{
							TraceLog.Error<CreateReviewFunction>($"Failed to send invitations: {string.Join("; ", inviteResult.Errors)}");
							return new Models.ToolCallResult
							{
								Json = JsonConvert.SerializeObject(new ReviewResultPayload
								{
									ReviewId = result.ReviewId.ToString(),
									AssignmentsCreated = result.AssignmentIds.Count
								}),
								Message = $"Review created successfully, but failed to send invitations: {string.Join("; ", inviteResult.Errors)}"
							};
						}
						else
						{
							TraceLog.Warn<CreateReviewFunction>($"Some invitations failed: {string.Join("; ", inviteResult.Errors)}");
						}
					}
				}
				catch (Exception inviteEx)
				{
					// An exception while sending is handled like a total failure: the created
					// review is reported, not rolled back.
					TraceLog.Error<CreateReviewFunction>($"Failed to send invitations: {inviteEx.Message}", inviteEx);
					return new Models.ToolCallResult
					{
						Json = JsonConvert.SerializeObject(new ReviewResultPayload
						{
							ReviewId = result.ReviewId.ToString(),
							AssignmentsCreated = result.AssignmentIds.Count
						}),
						Message = $"Review created successfully, but failed to send invitations: {inviteEx.Message}"
					};
				}

				// AssignmentsCreated counts assignments created, not invitations delivered.
				return new Models.ToolCallResult
				{
					Json = JsonConvert.SerializeObject(new ReviewResultPayload
					{
						ReviewId = result.ReviewId.ToString(),
						AssignmentsCreated = result.AssignmentIds.Count
					}),
					Message = $"Review created successfully with {result.AssignmentIds.Count} reviewer(s) and invitations sent"
				};
			}
			catch (ArgumentException argEx)
			{
				// An ArgumentException from the review service or from language parsing is
				// returned with its bare message, while any other failure is prefixed with "Error
				// creating review: ".
				return new Models.ToolCallResult { Error = argEx.Message };
			}
			catch (Exception ex)
			{
				return new Models.ToolCallResult { Error = "Error creating review: " + ex.Message };
			}
		}
	}
}
