using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Security;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Services;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Globalization;

namespace Ixrovik.Reviews
{
	/// <summary>
	/// Creates, updates and lists reviews, and sends reviewers their sign-in links. Review data and
	/// assignments go to ReviewStore, and the pages under review are stored as a collection in
	/// ItemCollectionStore.
	/// </summary>
	public class ReviewService
	{
		private readonly ReviewStore _reviewStore;
		private readonly ItemCollectionStore _collectionStore;
		private readonly IPreviewProvider _previewProvider;
		private readonly EventBroadcaster _eventBroadcaster;
		private readonly IxrovikSettings _ixrovikSettings;
		private readonly ITraceLog _traceLog;

		public ReviewService(
			ReviewStore reviewStore,
			ItemCollectionStore collectionStore,
			IPreviewProvider previewProvider,
			EventBroadcaster eventBroadcaster,
			IxrovikSettings ixrovikSettings,
			ITraceLog traceLog)
		{
			_reviewStore = reviewStore;
			_collectionStore = collectionStore;
			_previewProvider = previewProvider;
			_eventBroadcaster = eventBroadcaster;
			_ixrovikSettings = ixrovikSettings;
			_traceLog = traceLog;
		}

		/// <summary>
		/// The collection is stored first, then the review and then the assignments. No e-mails are
		/// sent here; invitations are a separate call to SendInvitationsAsync.
		/// </summary>
		public async Task<ReviewResult> CreateReviewAsync(CreateReviewOptions options, string createdBy)
		{
			if (options == null || options.Reviewers == null || !options.Reviewers.Any() || options.Languages == null || !options.Languages.Any())
				throw new ArgumentException("Invalid options: Reviewers and Languages are required");

			// Determine review language and mode based on Languages
			var isAllLanguagesMode = options.Languages.Contains("*");
			// "*" takes precedence over every other entry. For example, ["en","*"] gives "*",
			// ["en","de"] gives "mixed" and ["en"] gives "en". The same rule is applied again in
			// UpdateReviewAsync and must stay in step with it.
			var isMultiLanguageMode = options.Languages.Count > 1 && !isAllLanguagesMode;
			var reviewLanguage = isAllLanguagesMode ? "*" : (isMultiLanguageMode ? "mixed" : options.Languages.First());

			// Create collection
			var collectionId = await _collectionStore.CreateCollectionAsync(options.Title ?? "Review", createdBy);

			// Add items to collection
			var collectionItems = new List<CollectionItem>();
			// A null Items list gives an empty collection, and entries with no descriptor are
			// skipped. Guid.Parse throws FormatException if a descriptor ID is not a GUID.
			foreach (var itemRequest in options.Items ?? Enumerable.Empty<ItemWithSubtree>())
			{
				var descriptor = itemRequest.Descriptor;
				if (descriptor == null) continue;

				if (isAllLanguagesMode)
				{
					// "*" mode: add items with language "*" (all languages)
					collectionItems.Add(new CollectionItem
					{
						ItemId = Guid.Parse(descriptor.Id),
						Language = "*",
						IncludeSubitems = itemRequest.IncludeSubitems
					});
				}
				else if (isMultiLanguageMode)
				{
					// Multi-language mode: create pairs for each item + language combination
					foreach (var lang in options.Languages)
					{
						// This creates one row per item and language, so 2 items reviewed in 3
						// languages give 6 rows.
						collectionItems.Add(new CollectionItem
						{
							ItemId = Guid.Parse(descriptor.Id),
							Language = lang,
							IncludeSubitems = itemRequest.IncludeSubitems
						});
					}
				}
				else
				{
					// Single language mode: item's language must match the review language
					if (descriptor.Language != options.Languages.First())
						throw new ArgumentException($"Item language {descriptor.Language} doesn't match review language {options.Languages.First()}");

					collectionItems.Add(new CollectionItem
					{
						ItemId = Guid.Parse(descriptor.Id),
						Language = options.Languages.First(),
						IncludeSubitems = itemRequest.IncludeSubitems
					});
				}
			}

			// Add all items in one batch to ensure proper sort order
			if (collectionItems.Any())
			{
				await _collectionStore.AddItemsAsync(collectionId, collectionItems);
			}

			// Generate secret hash if provided (SHA-256)
			string secretHash = null;
			// A whitespace-only secret counts as no secret. Otherwise the value is hashed exactly
			// as given, without trimming, and stored as Base64: 32 bytes become 44 characters.
			if (!string.IsNullOrWhiteSpace(options.Secret))
			{
				using (var sha256 = SHA256.Create())
				{
					var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(options.Secret));
					secretHash = Convert.ToBase64String(hashBytes);
				}
			}

			// Create review
			var reviewId = Guid.NewGuid();
			
			// Default to 1 if not specified
			var requiredApprovals = options.RequiredApprovals ?? 1;
			
			// Validate that RequiredApprovals doesn't exceed number of reviewers
			if (requiredApprovals > options.Reviewers.Count)
			{
				throw new ArgumentException($"RequiredApprovals ({requiredApprovals}) cannot exceed the number of reviewers ({options.Reviewers.Count})");
			}
			
			var review = new Review
			{
				ReviewId = reviewId,
				CollectionId = collectionId,
				Title = options.Title,
				Language = reviewLanguage,
				CreatedBy = createdBy,
				CreatedAt = DateTime.UtcNow,
				ExpiresAtUtc = options.ExpirationUtc,
				SecretHash = secretHash,
				RequiredApprovals = requiredApprovals,
				UpdateWorkflowOnCompletion = options.UpdateWorkflowOnCompletion ?? false,
				ShareCommentsAndSuggestions = options.ShareCommentsAndSuggestions ?? false
			};

			// The review row is written before its assignments, which refer to it by ReviewId.
			await _reviewStore.CreateReviewAsync(review);

			// Create assignments
			var assignments = options.Reviewers.Select(r => new ReviewAssignment
			{
				AssignmentId = Guid.NewGuid(),
				ReviewId = reviewId,
				ReviewerEmail = r.Email,
				ReviewerName = r.Name,
				ReviewerUserName = r.UserName, // Optional - will be looked up when invitations are sent
				AssignedBy = createdBy,
				AssignedAt = DateTime.UtcNow
			}).ToList();

			await _reviewStore.AddAssignmentsAsync(assignments);

			// AssignmentIds follow the order of options.Reviewers.
			return new ReviewResult
			{
				ReviewId = reviewId,
				CollectionId = collectionId,
				AssignmentIds = assignments.Select(a => a.AssignmentId).ToList()
			};
		}

		/// <summary>
		/// Steps run in a fixed order: language rebuild, item additions, item removals, reviewer
		/// additions, reviewer removals, then settings. Later steps see what earlier ones stored.
		/// </summary>
		public async Task<ReviewResult> UpdateReviewAsync(UpdateReviewOptions options, string updatedBy)
		{
			if (options == null)
				throw new ArgumentException("Options are required");

			var review = await _reviewStore.GetReviewAsync(options.ReviewId);
			if (review == null)
				throw new InvalidOperationException("Review not found");

			// Update languages if provided
			if (options.Languages != null && options.Languages.Any())
			{
				var isAllLanguagesMode = options.Languages.Contains("*");
				var isMultiLanguageMode = options.Languages.Count > 1 && !isAllLanguagesMode;
				// Same mode rule as CreateReviewAsync. The resulting value is written to the
				// review and decides how ItemsToAdd below are tagged.
				var reviewLanguage = isAllLanguagesMode ? "*" : (isMultiLanguageMode ? "mixed" : options.Languages.First());
				
				// Get current collection items
				var currentCollectionItems = await _collectionStore.GetCollectionItemsAsync(review.CollectionId);
				
				// Create new collection items with updated languages, preserving IncludeSubitems
				var newCollectionItems = new List<CollectionItem>();
				// In multi-language mode each item had one row per language, so Distinct collapses
				// them to one entry per item before the rows are rebuilt. IncludeSubitems comes
				// from the first row found for that item.
				var itemIds = currentCollectionItems.Select(i => i.ItemId).Distinct().ToList();
				
				foreach (var itemId in itemIds)
				{
					var existingItem = currentCollectionItems.FirstOrDefault(i => i.ItemId == itemId);
					var includeSubitems = existingItem?.IncludeSubitems ?? false;
					
					if (isAllLanguagesMode)
					{
						// "*" mode: add items with language "*" (all languages)
						newCollectionItems.Add(new CollectionItem
						{
							ItemId = itemId,
							Language = "*",
							IncludeSubitems = includeSubitems
						});
					}
					else if (isMultiLanguageMode)
					{
						// Multi-language mode: create pairs for each item + language combination
						foreach (var lang in options.Languages)
						{
							newCollectionItems.Add(new CollectionItem
							{
								ItemId = itemId,
								Language = lang,
								IncludeSubitems = includeSubitems
							});
						}
					}
					else
					{
						// Single language mode: use the new language
						newCollectionItems.Add(new CollectionItem
						{
							ItemId = itemId,
							Language = options.Languages.First(),
							IncludeSubitems = includeSubitems
						});
					}
				}
				
				// Remove all existing items
				await _collectionStore.RemoveItemsAsync(review.CollectionId, currentCollectionItems);

				// Add all new items at once to ensure proper SortOrder
				if (newCollectionItems.Any())
				{
					await _collectionStore.AddItemsAsync(review.CollectionId, newCollectionItems);
				}

				// Update review language
				await _reviewStore.UpdateReviewSettingsAsync(review.ReviewId, reviewLanguage, null, false, null, null, null);
				// The final UpdateReviewSettingsAsync call passes review.Language back to the
				// store, so without this line it would write the old language over the new one.
				// ItemsToAdd also reads this field.
				review.Language = reviewLanguage;
			}

			// Add items if provided
			if (options.ItemsToAdd != null && options.ItemsToAdd.Any())
			{
				var collectionItems = new List<CollectionItem>();
				foreach (var itemRequest in options.ItemsToAdd)
				{
					var descriptor = itemRequest.Descriptor;
					if (descriptor == null) continue;

					// Outside "*" mode the descriptor's own language is used, so an item added to
					// a "mixed" review gets one row in that language rather than one per review
					// language.
					if (review.Language == "*")
					{
						// "*" mode: add items with language "*" (all languages)
						collectionItems.Add(new CollectionItem
						{
							ItemId = Guid.Parse(descriptor.Id),
							Language = "*",
							IncludeSubitems = itemRequest.IncludeSubitems
						});
					}
					else
					{
						// Otherwise: use item's language from descriptor
						collectionItems.Add(new CollectionItem
						{
							ItemId = Guid.Parse(descriptor.Id),
							Language = descriptor.Language,
							IncludeSubitems = itemRequest.IncludeSubitems
						});
					}
				}

				// Add all items in one batch to ensure proper sort order
				if (collectionItems.Any())
				{
					await _collectionStore.AddItemsAsync(review.CollectionId, collectionItems);
				}
			}

			// Remove items if provided
			if (options.ItemIdsToRemove != null && options.ItemIdsToRemove.Any())
			{
				// The collection is read again here so that items added earlier in this same call
				// can also be removed.
				var currentCollectionItems = await _collectionStore.GetCollectionItemsAsync(review.CollectionId);
				
				// Find items to remove (preserve Language and IncludeSubitems from database)
				var itemsToRemove = currentCollectionItems
					.Where(ci => options.ItemIdsToRemove.Contains(ci.ItemId.ToString()))
					.ToList();

				if (itemsToRemove.Any())
				{
					// Delete decisions for removed items first
					var itemsForDeletion = itemsToRemove.Select(i => (i.ItemId, i.Language)).ToList();
					// Decisions are keyed by item and language, so every language row of a removed
					// item has its decisions deleted before the rows themselves go.
					await _reviewStore.DeleteDecisionsForItemsAsync(review.ReviewId, itemsForDeletion);

					// Remove items from collection
					await _collectionStore.RemoveItemsAsync(review.CollectionId, itemsToRemove);
				}
			}

			// Add reviewers if provided
			if (options.ReviewersToAdd != null && options.ReviewersToAdd.Any())
			{
				var newAssignments = options.ReviewersToAdd.Select(r => new ReviewAssignment
				{
					AssignmentId = Guid.NewGuid(),
					ReviewId = review.ReviewId,
					ReviewerEmail = r.Email,
					ReviewerName = r.Name,
					ReviewerUserName = r.UserName, // Optional
					AssignedBy = updatedBy,
					AssignedAt = DateTime.UtcNow
				}).ToList();

				// Add all assignments in one batch
				await _reviewStore.AddAssignmentsAsync(newAssignments);
			}

			// Remove reviewers if provided
			if (options.ReviewerEmailsToRemove != null && options.ReviewerEmailsToRemove.Any())
			{
				// Get existing assignments for this review
				var existingAssignments = await _reviewStore.GetAssignmentsAsync(review.ReviewId);
				
				// Filter to only reviewers being removed
				var assignmentsToRemove = existingAssignments
					.Where(a => options.ReviewerEmailsToRemove.Contains(a.ReviewerEmail))
					.ToList();

				// Remove each assignment individually
				foreach (var assignment in assignmentsToRemove)
				{
					await _reviewStore.RemoveAssignmentAsync(assignment.AssignmentId);
				}
			}

			// Update secret if provided
			string secretHash = null;
			// Null leaves the stored secret untouched (updateSecret stays false). An empty or
			// whitespace value clears it. Anything else replaces it with a new hash.
			bool updateSecret = false;
			if (options.Secret != null)
			{
				updateSecret = true;
				if (string.IsNullOrWhiteSpace(options.Secret))
				{
					// Empty string means remove secret
					secretHash = null;
				}
				else
				{
					// Generate hash for new secret (SHA-256)
					using (var sha256 = SHA256.Create())
					{
						var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(options.Secret));
						secretHash = Convert.ToBase64String(hashBytes);
					}
				}
			}

			// Update review settings in one combined operation
			await _reviewStore.UpdateReviewSettingsAsync(
				review.ReviewId,
				review.Language, // Keep current language
				secretHash,
				updateSecret,
				options.RequiredApprovals,
				options.UpdateWorkflowOnCompletion,
				options.ShareCommentsAndSuggestions);

		// Get all assignments (existing + new)
		var allAssignments = await _reviewStore.GetAssignmentsAsync(review.ReviewId);
		
		// This lists all current assignments after the additions and removals, whereas
		// CreateReviewAsync returns only the ones it made.
		return new ReviewResult
		{
			ReviewId = review.ReviewId,
			CollectionId = review.CollectionId,
			AssignmentIds = allAssignments.Select(a => a.AssignmentId).ToList()
		};
	}

		public async Task<IEnumerable<ReviewListItem>> ListReviewsAsync(string language = null, string path = null, int? limit = null, int offset = 0)
		{
			// Filter reviews by language
			var reviews = await _reviewStore.GetAllReviewsAsync(language);
			var reviewList = new List<ReviewListItem>();

			// Apply pagination: skip offset, then take limit
			int remainingToSkip = Math.Max(0, offset);
			// A null, zero or negative limit means no limit, and a negative offset counts as 0.
			// With offset 20 and limit 10, the first 20 reviews that pass the path filter are
			// skipped and the next 10 are returned.
			int remainingToTake = (limit.HasValue && limit.Value > 0) ? limit.Value : int.MaxValue;

			foreach (var review in reviews)
			{
				// Filter by path if provided
				List<CollectionItem> items = null;
				if (!string.IsNullOrWhiteSpace(path))
				{
					items = (await _collectionStore.GetCollectionItemsAsync(review.CollectionId)).ToList();
					var database = Sitecore.Data.Database.GetDatabase("master");
					bool matchesPath = false;
					
					foreach (var collectionItem in items)
					{
						// Any failure here, such as an unparsable language name, only skips that
						// row. The review can still match through another row.
						try
						{
							// "*" rows have no single language, so "en" is used only to load the
							// item for its path.
							var itemLanguage = collectionItem.Language == "*" 
								? Sitecore.Globalization.Language.Parse("en") 
								: Sitecore.Globalization.Language.Parse(collectionItem.Language);
							var item = database.GetItem(new Sitecore.Data.ID(collectionItem.ItemId), itemLanguage);
							
							// The match is a plain prefix test in both directions: the review item
							// lies under the filter path, or the filter path lies under the review
							// item. Because it is a string prefix, the filter
							// "/sitecore/content/home" also matches an item at
							// "/sitecore/content/home2".
							if (item != null && 
							    (item.Paths.FullPath.StartsWith(path, StringComparison.OrdinalIgnoreCase) ||
							     path.StartsWith(item.Paths.FullPath, StringComparison.OrdinalIgnoreCase)))
							{
								matchesPath = true;
								break;
							}
						}
						catch
						{
							// Skip items that can't be loaded
						}
					}
					
					if (!matchesPath)
					{
						continue; // Skip this review if no items match the path
					}
				}

				// Handle offset/limit pagination manually
				// We need to skip the first N reviews (offset) and return up to 'limit' reviews
				if (remainingToSkip > 0)
				{
					remainingToSkip--;
					continue;
				}

				var assignments = await _reviewStore.GetAssignmentsAsync(review.ReviewId);
				// Rows already loaded by the path filter are reused. Otherwise they are loaded
				// only for reviews that survive the offset.
				if (items == null)
				{
					items = (await _collectionStore.GetCollectionItemsAsync(review.CollectionId)).ToList();
				}

				// Calculate status
				var isExpired = review.ExpiresAtUtc.HasValue && review.ExpiresAtUtc.Value < DateTime.UtcNow;

				reviewList.Add(new ReviewListItem
				{
					ReviewId = review.ReviewId.ToString(),
					Title = review.Title,
					Language = review.Language,
					CreatedBy = review.CreatedBy,
					CreatedAt = review.CreatedAt,
					ReviewersCount = assignments.Count(),
					PagesCount = items.Count,
					CommentsCount = 0,
					SuggestionsCount = 0,
					FinalDecision = review.FinalDecision,
					FinalDecisionDate = review.FinalDecisionDate,
					Status = null,
					ExpiresAtUtc = review.ExpiresAtUtc,
					IsExpired = isExpired,
					RequiresSecret = !string.IsNullOrEmpty(review.SecretHash),
					SecretValidated = false,
					RequiredApprovals = review.RequiredApprovals ?? 0,
					UpdateWorkflowOnCompletion = review.UpdateWorkflowOnCompletion
				});

				// Check if we've reached the limit
				if (reviewList.Count >= remainingToTake)
				{
					break;
				}
			}

			return reviewList;
		}

		public async Task<IEnumerable<ReviewAssignment>> GetAssignmentsAsync(Guid reviewId)
		{
			return await _reviewStore.GetAssignmentsAsync(reviewId);
		}

		public string ResolveInvitationSenderEmailOrThrow(string fromEmail = null)
		{
			// Only a null fromEmail falls back to the setting. An empty or whitespace fromEmail
			// skips the setting and then throws below.
			var sender = fromEmail ?? _ixrovikSettings?.GetInvitationFromEmailAddress();

			if (string.IsNullOrWhiteSpace(sender))
				throw new InvalidOperationException(
					"Email address is required to send invitations. " +
					"Please configure a 'From Email Address' in Reviews settings or provide a sender email.");

			return sender;
		}

		/// <summary>
		/// Sends one e-mail per assignment ID and collects failures in Errors instead of throwing.
		/// Only a missing review or a missing sender address aborts the whole call.
		/// </summary>
		public async Task<SendInvitationsResult> SendInvitationsAsync(Guid reviewId, IEnumerable<Guid> assignmentIds, string fromEmail = null)
		{
			var review = await _reviewStore.GetReviewAsync(reviewId);
			if (review == null)
				throw new InvalidOperationException("Review not found");

			// Determine sender email
			var senderEmail = ResolveInvitationSenderEmailOrThrow(fromEmail);

			// Get collection items to find context item for email content
			var collectionItems = await _collectionStore.GetCollectionItemsAsync(review.CollectionId);
			Item contextItem = null;
			var firstItem = collectionItems.FirstOrDefault();
			if (firstItem != null)
			{
				var database = Database.GetDatabase("master");
				Language language;
				// The language is chosen in this order: the first row's own language, then the
				// review language unless it is "*" or "mixed", then "en". If the item is not
				// found, contextItem stays null and {itemPath} becomes empty.
				if (!string.IsNullOrEmpty(firstItem.Language) && firstItem.Language != "*")
				{
					language = Language.Parse(firstItem.Language);
				}
				else if (!string.IsNullOrEmpty(review.Language) && review.Language != "*" && review.Language != "mixed")
				{
					language = Language.Parse(review.Language);
				}
				else
				{
					language = Language.Parse("en"); // Fallback
				}
				contextItem = database.GetItem(new ID(firstItem.ItemId), language);
			}

			// Get email templates from settings
			var subjectTemplate = _ixrovikSettings?.GetInvitationEmailSubject();
			var bodyTemplate = _ixrovikSettings?.GetInvitationEmailBody();

			// Fallback to defaults if settings are empty
			if (string.IsNullOrWhiteSpace(subjectTemplate))
			{
				subjectTemplate = "Review invitation: {reviewTitle}";
			}
			if (string.IsNullOrWhiteSpace(bodyTemplate))
			{
				bodyTemplate = @"Hello {recipientName},

You have been invited to review: {reviewTitle}

Click the link below to access the review:
{previewUrl}

{expiresAt}

Best regards,
Ixrovik Review System";
			}

			// Prepare placeholders
			var reviewTitle = review.Title ?? "Untitled Review";
			var expiresAtText = review.ExpiresAtUtc.HasValue 
				? $"This review expires on {review.ExpiresAtUtc.Value:yyyy-MM-dd HH:mm} UTC." 
				: string.Empty;
			var itemPath = contextItem?.Paths.Path ?? string.Empty;

			var errors = new List<string>();
			var successfulAssignments = new List<Guid>();

			// Send emails for each assignment
			foreach (var assignmentId in assignmentIds)
			{
				var assignment = await _reviewStore.GetAssignmentByIdAsync(assignmentId);
				// A missing or foreign assignment is recorded in Errors and skipped, so one bad ID
				// does not stop the other invitations.
				if (assignment == null)
				{
					errors.Add($"Assignment {assignmentId} not found");
					continue;
				}

				if (assignment.ReviewId != reviewId)
				{
					errors.Add($"Assignment {assignmentId} does not belong to review {reviewId}");
					continue;
				}

				// Generate magic link token if not exists
				if (!assignment.LinkToken.HasValue)
				{
					// A token is created only once and kept, so sending an invitation again reuses
					// it and earlier links stay valid.
					var linkToken = Guid.NewGuid();
					await _reviewStore.SetAssignmentLinkTokenAsync(assignmentId, linkToken);
					assignment.LinkToken = linkToken;
				}

				// Best-effort: populate normalized username if missing
				if (string.IsNullOrWhiteSpace(assignment.ReviewerUserName))
				{
					var username = TryFindUsernameByEmail(assignment.ReviewerEmail);
					if (!string.IsNullOrWhiteSpace(username))
					{
						await _reviewStore.SetAssignmentReviewerUserNameAsync(assignmentId, username);
						assignment.ReviewerUserName = username;
					}
				}

				// Generate magic link URL with the token
				var magicLinkUrl = $"{GetBaseUrl()}/ixrovik/review-preview-login?token={assignment.LinkToken.Value}";

				// Replace placeholders in subject
				var subject = subjectTemplate
					.Replace("{recipientName}", assignment.ReviewerName ?? string.Empty)
					.Replace("{recipientEmail}", assignment.ReviewerEmail ?? string.Empty)
					.Replace("{reviewTitle}", reviewTitle)
					.Replace("{previewUrl}", magicLinkUrl)
					.Replace("{itemPath}", itemPath)
					.Replace("{expiresAt}", expiresAtText);

				// Replace placeholders in body
				var body = bodyTemplate
					.Replace("{recipientName}", assignment.ReviewerName ?? string.Empty)
					.Replace("{recipientEmail}", assignment.ReviewerEmail ?? string.Empty)
					.Replace("{reviewTitle}", reviewTitle)
					.Replace("{previewUrl}", magicLinkUrl)
					.Replace("{itemPath}", itemPath)
					.Replace("{expiresAt}", expiresAtText);

				try
				{
					// The MailMessage constructor throws on a null, empty or malformed address.
					// That exception is caught below like a send failure. InvitationSent is
					// stamped only after SendMail returns.
					var mail = new MailMessage(senderEmail, assignment.ReviewerEmail, subject, body);
					Sitecore.MainUtil.SendMail(mail);

					await _reviewStore.SetAssignmentInvitationSentAsync(assignmentId, DateTime.UtcNow);
					successfulAssignments.Add(assignmentId);
				}
				catch (Exception emailEx)
				{
					// Extract user-friendly error message
					string userFriendlyMessage = emailEx.Message;
					if (emailEx is System.Net.Mail.SmtpException smtpEx)
					{
						// SMTP exceptions have user-friendly messages
						userFriendlyMessage = smtpEx.Message;
					}
					
					var errorMessage = "Failed to send invitation email to " + assignment.ReviewerEmail + ": " + userFriendlyMessage;
					_traceLog.Error<ReviewService>(errorMessage, emailEx);
					errors.Add(errorMessage);
				}
			}

			var result = new SendInvitationsResult
			{
				SuccessfulAssignmentIds = successfulAssignments,
				Errors = errors
			};

			// Broadcast update if there were successful invitations
			// Note: We broadcast to page editors associated with the review's collection items
			if (successfulAssignments.Any())
			{
				// Each successful assignment re-reads the collection and notifies every item. For
				// example, 3 invitations over 4 items send 12 "reviews-updated" messages.
				foreach (var assignmentId in successfulAssignments)
				{
					var assignment = await _reviewStore.GetAssignmentByIdAsync(assignmentId);
					if (assignment != null)
					{
						// Try to broadcast to any page editors for review items in this review
						var collectionItemsForBroadcast = await _collectionStore.GetCollectionItemsAsync(review.CollectionId);
						foreach (var collectionItem in collectionItemsForBroadcast)
						{
							try
							{
								var database = Sitecore.Data.Database.GetDatabase("master");
								var itemLanguage = collectionItem.Language == "*" 
									? Sitecore.Globalization.Language.Parse("en") 
									: Sitecore.Globalization.Language.Parse(collectionItem.Language);
								var item = database.GetItem(new Sitecore.Data.ID(collectionItem.ItemId), itemLanguage);
								if (item != null)
								{
									_eventBroadcaster.SendMessageToPageEditors(
										new ItemDescriptor(item),
										new Message { Type = "reviews-updated", Payload = new ReviewPayload { Review = review } });
								}
							}
							catch
							{
								// Ignore errors for individual items
							}
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Returns the user name of the first membership user with this e-mail in the "sitecore"
		/// provider, or null. Because any exception also yields null, a lookup failure never blocks
		/// an invitation.
		/// </summary>
		private string TryFindUsernameByEmail(string email)
		{
			if (string.IsNullOrWhiteSpace(email))
				return null;

			var normalizedEmail = email.Trim().ToLowerInvariant();

			// Prefer Sitecore membership provider if available
			try
			{
				var provider = Membership.Providers["sitecore"];
				if (provider == null)
					return null;

				int total;
				// Page 0 with size 1 asks for at most one user, so if several users share the
				// e-mail address, only one of them is returned.
				var users = provider.FindUsersByEmail(normalizedEmail, 0, 1, out total);
				if (total == 0 || users == null || users.Count == 0)
					return null;

				var first = users.Cast<MembershipUser>().FirstOrDefault();
				return first?.UserName;
			}
			catch
			{
				return null;
			}
		}

		private string GetBaseUrl()
		{
			var baseUrl = _ixrovikSettings?.GetInvitationBaseUrl();
			if (!string.IsNullOrWhiteSpace(baseUrl))
				return baseUrl;

			// Default to current request base URL if available (best-effort)
			return HttpContext.Current?.Request?.Url?.GetLeftPart(UriPartial.Authority) ?? "http://localhost";
		}

		// Request/Response DTOs
		public class CreateReviewOptions
		{
			public string Title { get; set; }
			public List<ReviewerInfo> Reviewers { get; set; }
			public List<string> Languages { get; set; } // Languages: 1 = single, multiple = pairs, "*" = all languages
			public List<ItemWithSubtree> Items { get; set; }
			public DateTime? ExpirationUtc { get; set; }
			public string Secret { get; set; } // Optional: not hashed - will be hashed by ReviewService.CreateReviewAsync
			public int? RequiredApprovals { get; set; } // Required approvals count (defaults to 1 if not specified)
			public bool? UpdateWorkflowOnCompletion { get; set; } // Whether to update workflow commands when review completes
			public bool? ShareCommentsAndSuggestions { get; set; } // Whether to share comments and suggestions with other reviewers (default for new review)
		}

		public class ReviewerInfo
		{
			public string Name { get; set; }
			public string Email { get; set; }
			public string UserName { get; set; } // Optional; if omitted will be looked up later
		}

		public class ItemWithSubtree
		{
			public ItemDescriptor Descriptor { get; set; }
			public bool IncludeSubitems { get; set; }
		}

		public class ReviewResult
		{
			public Guid ReviewId { get; set; }
			public Guid CollectionId { get; set; }
			public List<Guid> AssignmentIds { get; set; }
		}

		public class UpdateReviewOptions
		{
			public Guid ReviewId { get; set; }
			public string Title { get; set; }
			public List<string> Languages { get; set; } // Update languages: single, multiple, or "*"
			public List<ReviewerInfo> ReviewersToAdd { get; set; }
			/// <summary>
			/// Addresses must match the stored address exactly, including case.
			/// </summary>
			public List<string> ReviewerEmailsToRemove { get; set; }
			public List<ItemWithSubtree> ItemsToAdd { get; set; }
			/// <summary>
			/// IDs must be lowercase hyphenated GUID strings, the form Guid.ToString() produces.
			/// </summary>
			public List<string> ItemIdsToRemove { get; set; }
			/// <summary>
			/// Null keeps the current secret, an empty or whitespace value removes it, and any
			/// other value replaces it.
			/// </summary>
			public string Secret { get; set; }
			public int? RequiredApprovals { get; set; } // Update required approvals count
			public DateTime? ExpirationUtc { get; set; }
			public bool? UpdateWorkflowOnCompletion { get; set; } // Whether to update workflow commands when review completes
			public bool? ShareCommentsAndSuggestions { get; set; } // Whether to share comments and suggestions with other reviewers
		}

		public class ReviewListItem
		{
			public string ReviewId { get; set; }
			public string Title { get; set; }
			public string Language { get; set; }
			public string CreatedBy { get; set; }
			public DateTime CreatedAt { get; set; }
			public int ReviewersCount { get; set; }
			public int PagesCount { get; set; }
			public int CommentsCount { get; set; }
			public int SuggestionsCount { get; set; }
			public string FinalDecision { get; set; }
			public DateTime? FinalDecisionDate { get; set; }
			public string Status { get; set; }
			public DateTime? ExpiresAtUtc { get; set; }
			public bool IsExpired { get; set; }
			public bool RequiresSecret { get; set; }
			public bool SecretValidated { get; set; }
			public int RequiredApprovals { get; set; }
			public bool UpdateWorkflowOnCompletion { get; set; }
		}

		public class SendInvitationsResult
		{
			public List<Guid> SuccessfulAssignmentIds { get; set; } = new List<Guid>();
			public List<string> Errors { get; set; } = new List<string>();
		}
	}
}
