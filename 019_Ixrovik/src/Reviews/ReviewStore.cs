/*
 * Persists reviews, their reviewer assignments and per-item reviewer decisions in three SQL Server
 * tables, and also reads a collection-items table to find reviews by item. Every public method
 * opens its own SqlConnection from the stored connection string, runs parameterized commands and
 * disposes the connection before returning, so no connection or transaction is shared between
 * calls. Reads turn rows into Review, ReviewAssignment and ReviewDecision objects through three
 * private mappers that look columns up by name, so each SELECT must list every column its mapper
 * reads. Decisions hang off assignments and assignments off reviews, and DeleteReviewAsync removes
 * them child to parent inside a single transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Reviews
{
	/// <summary>
	/// Holds no state besides the connection string, so one instance can serve concurrent calls,
	/// each on its own connection.
	/// </summary>
	public class ReviewStore
	{
		/// <summary>
		/// Read by every method to create a fresh connection; it is not checked here, so a bad
		/// string only shows up when a method creates or opens a connection.
		/// </summary>
		private readonly string _connectionString;

		public ReviewStore(string connectionString)
		{
			_connectionString = connectionString;
		}

		/// <summary>
		/// Inserts one review row and returns the same instance it received. The caller must set
		/// ReviewId, because nothing here generates one. CreatedAt is assigned on the server by
		/// SYSUTCDATETIME() and is not read back, so the returned object's CreatedAt keeps whatever
		/// the caller set. FinalDecision and FinalDecisionDate are not part of the insert.
		/// </summary>
		public async Task<Review> CreateReviewAsync(Review review)
		{
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"
				INSERT INTO [Ixrovik.Reviews] 
				(ReviewId, CollectionId, Title, Language, CreatedBy, CreatedAt, ExpiresAtUtc, SecretHash, RequiredApprovals, UpdateWorkflowOnCompletion, ShareCommentsAndSuggestions)
				VALUES (@ReviewId, @CollectionId, @Title, @Language, @CreatedBy, SYSUTCDATETIME(), @ExpiresAtUtc, @SecretHash, @RequiredApprovals, @UpdateWorkflowOnCompletion, @ShareCommentsAndSuggestions)", connection))
			{
				command.Parameters.AddWithValue("@ReviewId", review.ReviewId);
				command.Parameters.AddWithValue("@CollectionId", review.CollectionId);
				command.Parameters.AddWithValue("@Title", review.Title ?? (object)DBNull.Value);
				command.Parameters.AddWithValue("@Language", review.Language);
				command.Parameters.AddWithValue("@CreatedBy", review.CreatedBy ?? (object)DBNull.Value);
				// Casting to object boxes the nullable, and an ExpiresAtUtc without a value boxes
				// to null. The ?? then swaps in DBNull.Value, because ADO.NET treats a null
				// parameter Value as a missing parameter rather than as SQL NULL.
				command.Parameters.AddWithValue("@ExpiresAtUtc", (object)review.ExpiresAtUtc ?? DBNull.Value);
				command.Parameters.AddWithValue("@SecretHash", review.SecretHash ?? (object)DBNull.Value);
				command.Parameters.AddWithValue("@RequiredApprovals", (object)review.RequiredApprovals ?? DBNull.Value);
				command.Parameters.AddWithValue("@UpdateWorkflowOnCompletion", review.UpdateWorkflowOnCompletion);
				command.Parameters.AddWithValue("@ShareCommentsAndSuggestions", review.ShareCommentsAndSuggestions);

				await connection.OpenAsync();
				await command.ExecuteNonQueryAsync();
			}

			return review;
		}

			/// <summary>
			/// Returns the review with the given id, or null when no row matches. SingleRow lets
			/// the provider stop after the first row. As in the other reads here, the NOLOCK hint
			/// reads without taking shared locks.
			/// </summary>
			public async Task<Review> GetReviewAsync(Guid reviewId)
		{
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"
				SELECT ReviewId, CollectionId, Title, Language, CreatedBy, CreatedAt, FinalDecision, FinalDecisionDate, ExpiresAtUtc, SecretHash, RequiredApprovals, UpdateWorkflowOnCompletion, ShareCommentsAndSuggestions
				FROM [Ixrovik.Reviews] WITH (NOLOCK)
				WHERE ReviewId = @ReviewId", connection))
			{
				command.Parameters.AddWithValue("@ReviewId", reviewId);

				await connection.OpenAsync();
				using (var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow))
				{
					if (await reader.ReadAsync())
					{
						return MapReview(reader);
					}
				}
			}

			return null;
		}

			/// <summary>
			/// Lists reviews newest first. A null or empty language returns every review. Otherwise
			/// a review is included when its Language equals the argument or is one of the markers
			/// '*' and 'mixed'. For example, "de" returns rows whose Language is "de", "*" or
			/// "mixed", but not "fr".
			/// </summary>
			public async Task<IEnumerable<Review>> GetAllReviewsAsync(string language)
			{
				var query = string.IsNullOrEmpty(language)
					? @"
				SELECT ReviewId, CollectionId, Title, Language, CreatedBy, CreatedAt, FinalDecision, FinalDecisionDate, ExpiresAtUtc, SecretHash, RequiredApprovals, UpdateWorkflowOnCompletion, ShareCommentsAndSuggestions
				FROM [Ixrovik.Reviews] WITH (NOLOCK)
				ORDER BY CreatedAt DESC"
					: @"
				SELECT ReviewId, CollectionId, Title, Language, CreatedBy, CreatedAt, FinalDecision, FinalDecisionDate, ExpiresAtUtc, SecretHash, RequiredApprovals, UpdateWorkflowOnCompletion, ShareCommentsAndSuggestions
				FROM [Ixrovik.Reviews] WITH (NOLOCK)
				WHERE Language = @Language OR Language = '*' OR Language = 'mixed'
				ORDER BY CreatedAt DESC";

			    var reviews = new List<Review>();
			    using (var connection = new SqlConnection(_connectionString))
			    using (var command = new SqlCommand(query, connection))
			    {
				    // Only the filtered query has an @Language placeholder, so the parameter is
				    // added under the same emptiness test that chose the query.
				    if (!string.IsNullOrEmpty(language))
				    {
					    command.Parameters.AddWithValue("@Language", language);
				    }

					await connection.OpenAsync();
					using (var reader = await command.ExecuteReaderAsync())
					{
						while (await reader.ReadAsync())
						{
							reviews.Add(MapReview(reader));
						}
					}
				}

				return reviews;
			}

		/// <summary>
		/// Sets or clears the review's overall outcome. A null decision or a missing decisionDate
		/// writes NULL to that column, so a call with only a reviewId resets both. An unknown id
		/// changes no row and raises no error.
		/// </summary>
		public async Task SetFinalDecisionAsync(Guid reviewId, string decision, DateTime? decisionDate = null)
		{
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"
				UPDATE [Ixrovik.Reviews]
				SET FinalDecision = @Decision, FinalDecisionDate = @DecisionDate
				WHERE ReviewId = @ReviewId", connection))
			{
				command.Parameters.AddWithValue("@ReviewId", reviewId);
				command.Parameters.AddWithValue("@Decision", decision ?? (object)DBNull.Value);
				command.Parameters.AddWithValue("@DecisionDate", decisionDate.HasValue ? (object)decisionDate.Value : DBNull.Value);

				await connection.OpenAsync();
				await command.ExecuteNonQueryAsync();
			}
		}

		/// <summary>
		/// Updates review settings in one UPDATE whose SET list is built from fixed fragments, with
		/// values passed only through parameters. Language is always written. Each optional setting
		/// is written only when its argument has a value, so null means leave unchanged rather than
		/// clear. The secret uses a separate flag: with updateSecret true a null secretHash clears
		/// the column, and with false secretHash is ignored.
		/// </summary>
		public async Task UpdateReviewSettingsAsync(
			Guid reviewId,
			string language,
			string secretHash,
			bool updateSecret,
			int? requiredApprovals = null,
			bool? updateWorkflowOnCompletion = null,
			bool? shareCommentsAndSuggestions = null)
		{
			// Language is unconditional, which also keeps the SET list from ever being empty.
			var updates = new List<string> { "Language = @Language" };
			
			if (updateSecret)
			{
				updates.Add("SecretHash = @SecretHash");
			}
			
			if (requiredApprovals.HasValue)
			{
				updates.Add("RequiredApprovals = @RequiredApprovals");
			}
			
			if (updateWorkflowOnCompletion.HasValue)
			{
				updates.Add("UpdateWorkflowOnCompletion = @UpdateWorkflowOnCompletion");
			}

			if (shareCommentsAndSuggestions.HasValue)
			{
				updates.Add("ShareCommentsAndSuggestions = @ShareCommentsAndSuggestions");
			}

			// Example: updateSecret true and requiredApprovals 2, with the other options null,
			// yields SET Language = @Language, SecretHash = @SecretHash, RequiredApprovals =
			// @RequiredApprovals.
			var query = $@"
				UPDATE [Ixrovik.Reviews]
				SET {string.Join(", ", updates)}
				WHERE ReviewId = @ReviewId";

			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(query, connection))
			{
				command.Parameters.AddWithValue("@ReviewId", reviewId);
				// language is passed as given, without the DBNull swap used for secretHash, so
				// callers need to supply a value.
				command.Parameters.AddWithValue("@Language", language);
				
				// Each parameter is added under the same test that added its SET fragment. If one
				// test changes without the other, the query gets a placeholder with no value, or a
				// value with no placeholder.
				if (updateSecret)
				{
					command.Parameters.AddWithValue("@SecretHash", secretHash ?? (object)DBNull.Value);
				}
				
				if (requiredApprovals.HasValue)
				{
					command.Parameters.AddWithValue("@RequiredApprovals", requiredApprovals.Value);
				}
				
				if (updateWorkflowOnCompletion.HasValue)
				{
					command.Parameters.AddWithValue("@UpdateWorkflowOnCompletion", updateWorkflowOnCompletion.Value);
				}
				
				if (shareCommentsAndSuggestions.HasValue)
				{
					command.Parameters.AddWithValue("@ShareCommentsAndSuggestions", shareCommentsAndSuggestions.Value);
				}

				await connection.OpenAsync();
				await command.ExecuteNonQueryAsync();
			}
		}

		/// <summary>
		/// Inserts each assignment with its own INSERT over one connection opened up front. The
		/// sequence is enumerated while that connection is open, and there is no transaction. If
		/// one insert fails, the rows already inserted stay and the remaining ones are not
		/// attempted. An empty sequence still opens and closes a connection.
		/// </summary>
		public async Task AddAssignmentsAsync(IEnumerable<ReviewAssignment> assignments)
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();

				foreach (var assignment in assignments)
				{
					using (var command = new SqlCommand(@"
				INSERT INTO [Ixrovik.ReviewAssignments] 
				(AssignmentId, ReviewId, ReviewerEmail, ReviewerName, ReviewerUserName, AssignedBy, AssignedAt, LinkToken)
				VALUES (@AssignmentId, @ReviewId, @ReviewerEmail, @ReviewerName, @ReviewerUserName, @AssignedBy, SYSUTCDATETIME(), @LinkToken)", connection))
					{
						// An empty AssignmentId gets a fresh Guid for the row only. The assignment
						// object is not updated, so the caller still sees Guid.Empty.
						// AddOrUpdateDecisionAsync, by contrast, writes the new id back.
						command.Parameters.AddWithValue("@AssignmentId", assignment.AssignmentId == Guid.Empty ? Guid.NewGuid() : assignment.AssignmentId);
						command.Parameters.AddWithValue("@ReviewId", assignment.ReviewId);
						// ReviewerEmail and ReviewerName are passed without the DBNull swap, and
						// MapAssignment reads both with GetString, so both are treated as
						// required.
						command.Parameters.AddWithValue("@ReviewerEmail", assignment.ReviewerEmail);
						command.Parameters.AddWithValue("@ReviewerName", assignment.ReviewerName);
						command.Parameters.AddWithValue("@ReviewerUserName", assignment.ReviewerUserName ?? (object)DBNull.Value);
						command.Parameters.AddWithValue("@AssignedBy", assignment.AssignedBy ?? (object)DBNull.Value);
						// An assignment without a LinkToken boxes to null, which becomes DBNull.
						// AssignedAt is not a parameter, because the server sets it.
						command.Parameters.AddWithValue("@LinkToken", (object)assignment.LinkToken ?? DBNull.Value);

						await command.ExecuteNonQueryAsync();
					}
				}
			}
		}

		/// <summary>
		/// Returns the review's assignments oldest first by AssignedAt. An unknown review gives an
		/// empty list, not null.
		/// </summary>
		public async Task<IEnumerable<ReviewAssignment>> GetAssignmentsAsync(Guid reviewId)
		{
			var assignments = new List<ReviewAssignment>();

			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"
				SELECT AssignmentId, ReviewId, ReviewerEmail, ReviewerName, ReviewerUserName, InvitationSentDate, AssignedBy, AssignedAt, LinkToken
				FROM [Ixrovik.ReviewAssignments] WITH (NOLOCK)
				WHERE ReviewId = @ReviewId
				ORDER BY AssignedAt", connection))
			{
				command.Parameters.AddWithValue("@ReviewId", reviewId);

				await connection.OpenAsync();
				using (var reader = await command.ExecuteReaderAsync())
				{
					while (await reader.ReadAsync())
					{
						assignments.Add(MapAssignment(reader));
					}
				}
			}

			return assignments;
		}

		/// <summary>
		/// Returns one assignment by id, or null when none matches.
		/// </summary>
		public async Task<ReviewAssignment> GetAssignmentByIdAsync(Guid assignmentId)
		{
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"
				SELECT AssignmentId, ReviewId, ReviewerEmail, ReviewerName, ReviewerUserName, InvitationSentDate, AssignedBy, AssignedAt, LinkToken
				FROM [Ixrovik.ReviewAssignments] WITH (NOLOCK)
				WHERE AssignmentId = @AssignmentId", connection))
			{
				command.Parameters.AddWithValue("@AssignmentId", assignmentId);

				await connection.OpenAsync();
				using (var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow))
				{
					if (await reader.ReadAsync())
					{
						return MapAssignment(reader);
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Finds the assignment holding a link token, or returns null. If several rows share a
		/// token, SingleRow means only the first row returned is mapped, and with no ORDER BY which
		/// row comes first is not fixed.
		/// </summary>
		public async Task<ReviewAssignment> GetAssignmentByTokenAsync(Guid linkToken)
		{
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"
				SELECT AssignmentId, ReviewId, ReviewerEmail, ReviewerName, ReviewerUserName, InvitationSentDate, AssignedBy, AssignedAt, LinkToken
				FROM [Ixrovik.ReviewAssignments] WITH (NOLOCK)
				WHERE LinkToken = @LinkToken", connection))
			{
				command.Parameters.AddWithValue("@LinkToken", linkToken);

				await connection.OpenAsync();
				using (var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow))
				{
					if (await reader.ReadAsync())
					{
						return MapAssignment(reader);
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Deletes only the assignment row and leaves the decisions recorded under it untouched.
		/// DeleteReviewAsync, by contrast, clears decisions before it removes assignments.
		/// </summary>
		public async Task RemoveAssignmentAsync(Guid assignmentId)
		{
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"
				DELETE FROM [Ixrovik.ReviewAssignments]
				WHERE AssignmentId = @AssignmentId", connection))
			{
				command.Parameters.AddWithValue("@AssignmentId", assignmentId);

				await connection.OpenAsync();
				await command.ExecuteNonQueryAsync();
			}
		}

		/// <summary>
		/// Records when the invitation went out. sentDate is stored as passed, with no conversion
		/// to UTC, unlike the server-set AssignedAt.
		/// </summary>
		public async Task SetAssignmentInvitationSentAsync(Guid assignmentId, DateTime sentDate)
		{
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"
				UPDATE [Ixrovik.ReviewAssignments]
				SET InvitationSentDate = @SentDate
				WHERE AssignmentId = @AssignmentId", connection))
			{
				command.Parameters.AddWithValue("@AssignmentId", assignmentId);
				command.Parameters.AddWithValue("@SentDate", sentDate);

				await connection.OpenAsync();
				await command.ExecuteNonQueryAsync();
			}
		}

		/// <summary>
		/// Replaces the assignment's link token, after which GetAssignmentByTokenAsync no longer
		/// finds it under the old token.
		/// </summary>
		public async Task SetAssignmentLinkTokenAsync(Guid assignmentId, Guid linkToken)
		{
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"
				UPDATE [Ixrovik.ReviewAssignments]
				SET LinkToken = @LinkToken
				WHERE AssignmentId = @AssignmentId", connection))
			{
				command.Parameters.AddWithValue("@AssignmentId", assignmentId);
				command.Parameters.AddWithValue("@LinkToken", linkToken);

				await connection.OpenAsync();
				await command.ExecuteNonQueryAsync();
			}
		}

		/// <summary>
		/// Sets the reviewer's user name on one assignment, or clears it when the name is null.
		/// </summary>
		public async Task SetAssignmentReviewerUserNameAsync(Guid assignmentId, string reviewerUserName)
		{
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"
				UPDATE [Ixrovik.ReviewAssignments]
				SET ReviewerUserName = @ReviewerUserName
				WHERE AssignmentId = @AssignmentId", connection))
			{
				command.Parameters.AddWithValue("@AssignmentId", assignmentId);
				command.Parameters.AddWithValue("@ReviewerUserName", reviewerUserName ?? (object)DBNull.Value);

				await connection.OpenAsync();
				await command.ExecuteNonQueryAsync();
			}
		}

		/// <summary>
		/// Returns all assignments for an email across every review, newest first. Matching is
		/// plain column equality, so case handling follows the database collation.
		/// </summary>
		public async Task<IEnumerable<ReviewAssignment>> GetAssignmentsByEmailAsync(string email)
		{
			var assignments = new List<ReviewAssignment>();

			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"
				SELECT AssignmentId, ReviewId, ReviewerEmail, ReviewerName, ReviewerUserName, InvitationSentDate, AssignedBy, AssignedAt, LinkToken
				FROM [Ixrovik.ReviewAssignments] WITH (NOLOCK)
				WHERE ReviewerEmail = @ReviewerEmail
				ORDER BY AssignedAt DESC", connection))
			{
				command.Parameters.AddWithValue("@ReviewerEmail", email);

				await connection.OpenAsync();
				using (var reader = await command.ExecuteReaderAsync())
				{
					while (await reader.ReadAsync())
					{
						assignments.Add(MapAssignment(reader));
					}
				}
			}

			return assignments;
		}

		/// <summary>
		/// Upserts one reviewer decision keyed by assignment, item, language and version. A
		/// matching row gets only Decision and DecisionDate overwritten; otherwise a new row is
		/// inserted. Returns the same object it was given.
		/// </summary>
		public async Task<ReviewDecision> AddOrUpdateDecisionAsync(ReviewDecision decision)
		{
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"
				MERGE INTO [Ixrovik.ReviewDecisions] AS Target
				USING (SELECT @AssignmentId AS AssignmentId, @ItemId AS ItemId, @ItemLanguage AS ItemLanguage, @ItemVersion AS ItemVersion) AS Source
				ON Target.AssignmentId = Source.AssignmentId 
				   AND Target.ItemId = Source.ItemId 
				   AND Target.ItemLanguage = Source.ItemLanguage
				   AND (Target.ItemVersion = Source.ItemVersion OR (Target.ItemVersion IS NULL AND Source.ItemVersion IS NULL))
				WHEN MATCHED THEN
					UPDATE SET Decision = @Decision, DecisionDate = @DecisionDate
				WHEN NOT MATCHED THEN
					INSERT (DecisionId, AssignmentId, ItemId, ItemLanguage, ItemVersion, Decision, DecisionDate)
					VALUES (@DecisionId, @AssignmentId, @ItemId, @ItemLanguage, @ItemVersion, @Decision, @DecisionDate);", connection))
			{
				// A missing id is generated and written back onto the caller's object. On the
				// update path that id is not stored, because the existing row keeps its
				// DecisionId. The returned DecisionId can therefore differ from the one in the
				// table.
				if (decision.DecisionId == Guid.Empty) decision.DecisionId = Guid.NewGuid();
				
				command.Parameters.AddWithValue("@DecisionId", decision.DecisionId);
				command.Parameters.AddWithValue("@AssignmentId", decision.AssignmentId);
				command.Parameters.AddWithValue("@ItemId", decision.ItemId);
				command.Parameters.AddWithValue("@ItemLanguage", decision.ItemLanguage);
				// A null ItemVersion is sent as NULL. The MERGE condition pairs NULL with NULL
				// explicitly, because Target.ItemVersion = NULL is never true. This way a second
				// unversioned decision for the same assignment, item and language updates the
				// first instead of adding a row.
				command.Parameters.AddWithValue("@ItemVersion", (object)decision.ItemVersion ?? DBNull.Value);
				command.Parameters.AddWithValue("@Decision", decision.Decision);
				command.Parameters.AddWithValue("@DecisionDate", decision.DecisionDate);

				await connection.OpenAsync();
				await command.ExecuteNonQueryAsync();
			}

			return decision;
		}

		/// <summary>
		/// Returns every decision of one assignment in no set order, or an empty list when there
		/// are none.
		/// </summary>
		public async Task<IEnumerable<ReviewDecision>> GetDecisionsForAssignmentAsync(Guid assignmentId)
		{
			var decisions = new List<ReviewDecision>();

			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"
				SELECT DecisionId, AssignmentId, ItemId, ItemLanguage, ItemVersion, Decision, DecisionDate
				FROM [Ixrovik.ReviewDecisions] WITH (NOLOCK)
				WHERE AssignmentId = @AssignmentId", connection))
			{
				command.Parameters.AddWithValue("@AssignmentId", assignmentId);

				await connection.OpenAsync();
				using (var reader = await command.ExecuteReaderAsync())
				{
					while (await reader.ReadAsync())
					{
						decisions.Add(MapDecision(reader));
					}
				}
			}

			return decisions;
		}

		/// <summary>
		/// Collects decisions across all assignments of a review by joining through the assignment
		/// table. Decisions whose assignment row no longer exists are not returned.
		/// </summary>
		public async Task<IEnumerable<ReviewDecision>> GetDecisionsForReviewAsync(Guid reviewId)
		{
			var decisions = new List<ReviewDecision>();

			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"
				SELECT rd.DecisionId, rd.AssignmentId, rd.ItemId, rd.ItemLanguage, rd.ItemVersion, rd.Decision, rd.DecisionDate
				FROM [Ixrovik.ReviewDecisions] rd WITH (NOLOCK)
				INNER JOIN [Ixrovik.ReviewAssignments] ra WITH (NOLOCK) ON rd.AssignmentId = ra.AssignmentId
				WHERE ra.ReviewId = @ReviewId", connection))
			{
				command.Parameters.AddWithValue("@ReviewId", reviewId);

				await connection.OpenAsync();
				using (var reader = await command.ExecuteReaderAsync())
				{
					while (await reader.ReadAsync())
					{
						decisions.Add(MapDecision(reader));
					}
				}
			}

			return decisions;
		}

		/// <summary>
		/// Returns a review's decisions on one item in one language, highest ItemVersion first. SQL
		/// Server sorts NULL lowest, so unversioned decisions come last. The language match is
		/// exact: decisions stored under '*' are returned only when language is "*".
		/// </summary>
		public async Task<IEnumerable<ReviewDecision>> GetDecisionsForItemAsync(Guid itemId, string language, Guid reviewId)
		{
			var decisions = new List<ReviewDecision>();

			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"
				SELECT rd.DecisionId, rd.AssignmentId, rd.ItemId, rd.ItemLanguage, rd.ItemVersion, rd.Decision, rd.DecisionDate
				FROM [Ixrovik.ReviewDecisions] rd WITH (NOLOCK)
				INNER JOIN [Ixrovik.ReviewAssignments] ra WITH (NOLOCK) ON rd.AssignmentId = ra.AssignmentId
				WHERE ra.ReviewId = @ReviewId AND rd.ItemId = @ItemId AND rd.ItemLanguage = @ItemLanguage
				ORDER BY rd.ItemVersion DESC", connection))
			{
				command.Parameters.AddWithValue("@ReviewId", reviewId);
				command.Parameters.AddWithValue("@ItemId", itemId);
				command.Parameters.AddWithValue("@ItemLanguage", language);

				await connection.OpenAsync();
				using (var reader = await command.ExecuteReaderAsync())
				{
					while (await reader.ReadAsync())
					{
						decisions.Add(MapDecision(reader));
					}
				}
			}

			return decisions;
		}

		/// <summary>
		/// Deletes decisions for the listed items within one review. The input is materialized so
		/// it is enumerated only once, and an empty list returns before any connection is opened.
		/// Each item runs its own DELETE without a transaction, so a failure partway leaves the
		/// earlier items' deletions in place.
		/// </summary>
		public async Task DeleteDecisionsForItemsAsync(Guid reviewId, IEnumerable<(Guid itemId, string language)> items)
		{
			var itemsList = items.ToList();
			if (!itemsList.Any()) return;

			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();
				
				foreach (var item in itemsList)
				{
					string query;
					
					// Language "*" means unspecific - delete all decisions for this item regardless of language
					if (item.language == "*")
					{
						query = @"
							DELETE FROM [Ixrovik.ReviewDecisions]
							WHERE AssignmentId IN (
								SELECT AssignmentId FROM [Ixrovik.ReviewAssignments] WHERE ReviewId = @ReviewId
							)
							AND ItemId = @ItemId";
					}
					else
					{
						// Example: (item X, "de") removes X's "de" and "*" decisions in this
						// review but keeps its "fr" ones, while (item X, "*") removes all three.
						query = @"
							DELETE FROM [Ixrovik.ReviewDecisions]
							WHERE AssignmentId IN (
								SELECT AssignmentId FROM [Ixrovik.ReviewAssignments] WHERE ReviewId = @ReviewId
							)
							AND ItemId = @ItemId
							AND (ItemLanguage = @ItemLanguage OR ItemLanguage = '*')";
					}

					using (var command = new SqlCommand(query, connection))
					{
						command.Parameters.AddWithValue("@ReviewId", reviewId);
						command.Parameters.AddWithValue("@ItemId", item.itemId);
						// The '*' query has no @ItemLanguage placeholder, so the parameter is
						// added only on the other path.
						if (item.language != "*")
						{
							command.Parameters.AddWithValue("@ItemLanguage", item.language);
						}

						await command.ExecuteNonQueryAsync();
					}
				}
			}
		}

		/// <summary>
		/// Removes a review with its assignments and decisions in one transaction, so either all
		/// three deletes take effect or none do.
		/// </summary>
		public async Task DeleteReviewAsync(Guid reviewId)
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();
				using (var transaction = connection.BeginTransaction())
				{
					try
					{
						// Decisions go first because they are located through the review's
						// assignment rows. If assignments were deleted first, this subquery would
						// match nothing and the decisions would be left behind.
						var deleteDecisionsQuery = @"
							DELETE FROM [Ixrovik.ReviewDecisions]
							WHERE AssignmentId IN (
								SELECT AssignmentId FROM [Ixrovik.ReviewAssignments] WHERE ReviewId = @ReviewId
							)";
						// Each command is bound to the transaction, because SqlClient rejects a
						// command on a connection with a pending local transaction unless it
						// carries that transaction.
						using (var command = new SqlCommand(deleteDecisionsQuery, connection, transaction))
						{
							command.Parameters.AddWithValue("@ReviewId", reviewId);
							await command.ExecuteNonQueryAsync();
						}

						var deleteAssignmentsQuery = @"
							DELETE FROM [Ixrovik.ReviewAssignments]
							WHERE ReviewId = @ReviewId";
						using (var command = new SqlCommand(deleteAssignmentsQuery, connection, transaction))
						{
							command.Parameters.AddWithValue("@ReviewId", reviewId);
							await command.ExecuteNonQueryAsync();
						}

						var deleteReviewQuery = @"
							DELETE FROM [Ixrovik.Reviews]
							WHERE ReviewId = @ReviewId";
						using (var command = new SqlCommand(deleteReviewQuery, connection, transaction))
						{
							command.Parameters.AddWithValue("@ReviewId", reviewId);
							await command.ExecuteNonQueryAsync();
						}

						transaction.Commit();
					}
					catch
					{
						// Any failure rolls back all three deletes and rethrows the original
						// exception to the caller.
						transaction.Rollback();
						throw;
					}
				}
			}
		}

		/// <summary>
		/// Finds reviews whose collection contains the item in the given language or under '*',
		/// newest first, each with its assignments attached.
		/// </summary>
		public async Task<IEnumerable<ReviewWithAssignments>> GetReviewsByItemAsync(Guid itemId, string language)
		{
			var reviewsWithAssignments = new List<ReviewWithAssignments>();

			// DISTINCT collapses repeats when one collection lists the item more than once, for
			// example once as "de" and once as "*". Without it, that review would appear twice for
			// "de".
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"
				SELECT DISTINCT r.ReviewId, r.CollectionId, r.Title, r.Language, r.CreatedBy, r.CreatedAt, 
				       r.FinalDecision, r.FinalDecisionDate, r.ExpiresAtUtc, r.SecretHash, r.RequiredApprovals, r.UpdateWorkflowOnCompletion, r.ShareCommentsAndSuggestions
				FROM [Ixrovik.Reviews] r WITH (NOLOCK)
				INNER JOIN [Ixrovik.ItemCollectionItems] ici WITH (NOLOCK) ON r.CollectionId = ici.CollectionId
				WHERE ici.ItemId = @ItemId 
				  AND (ici.Language = @Language OR ici.Language = '*')
				ORDER BY r.CreatedAt DESC", connection))
			{
				command.Parameters.AddWithValue("@ItemId", itemId);
				command.Parameters.AddWithValue("@Language", language);

				await connection.OpenAsync();
				using (var reader = await command.ExecuteReaderAsync())
				{
					while (await reader.ReadAsync())
					{
						var review = MapReview(reader);
						// Assignments start as an empty list because the open reader occupies the
						// connection. They are filled in after both the reader and the connection
						// are closed.
						reviewsWithAssignments.Add(new ReviewWithAssignments
						{
							Review = review,
							Assignments = new List<ReviewAssignment>()
						});
					}
				}
			}

			// Load assignments for each review
			foreach (var item in reviewsWithAssignments)
			{
				// Makes one GetAssignmentsAsync call per review, in sequence and each on its own
				// connection, so N reviews mean N extra queries.
				item.Assignments = (await GetAssignmentsAsync(item.Review.ReviewId)).ToList();
			}

			return reviewsWithAssignments;
		}

		/// <summary>
		/// Builds a Review from the current row, looking columns up by name so their order in the
		/// SELECT does not matter. Language and CreatedAt are read without a null check, so a NULL
		/// in either throws. NULL in the two flag columns maps to false.
		/// </summary>
		private Review MapReview(SqlDataReader reader)
		{
			return new Review
			{
				ReviewId = reader.GetGuid(reader.GetOrdinal("ReviewId")),
				CollectionId = reader.GetGuid(reader.GetOrdinal("CollectionId")),
				Title = reader.IsDBNull(reader.GetOrdinal("Title")) ? null : reader.GetString(reader.GetOrdinal("Title")),
				Language = reader.GetString(reader.GetOrdinal("Language")),
				CreatedBy = reader.IsDBNull(reader.GetOrdinal("CreatedBy")) ? null : reader.GetString(reader.GetOrdinal("CreatedBy")),
				CreatedAt = reader.GetDateTime(reader.GetOrdinal("CreatedAt")),
				FinalDecision = reader.IsDBNull(reader.GetOrdinal("FinalDecision")) ? null : reader.GetString(reader.GetOrdinal("FinalDecision")),
				FinalDecisionDate = reader.IsDBNull(reader.GetOrdinal("FinalDecisionDate")) ? (DateTime?)null : reader.GetDateTime(reader.GetOrdinal("FinalDecisionDate")),
				ExpiresAtUtc = reader.IsDBNull(reader.GetOrdinal("ExpiresAtUtc")) ? (DateTime?)null : reader.GetDateTime(reader.GetOrdinal("ExpiresAtUtc")),
				SecretHash = reader.IsDBNull(reader.GetOrdinal("SecretHash")) ? null : reader.GetString(reader.GetOrdinal("SecretHash")),
				RequiredApprovals = reader.IsDBNull(reader.GetOrdinal("RequiredApprovals")) ? (int?)null : reader.GetInt32(reader.GetOrdinal("RequiredApprovals")),
				UpdateWorkflowOnCompletion = !reader.IsDBNull(reader.GetOrdinal("UpdateWorkflowOnCompletion")) && reader.GetBoolean(reader.GetOrdinal("UpdateWorkflowOnCompletion")),
				ShareCommentsAndSuggestions = !reader.IsDBNull(reader.GetOrdinal("ShareCommentsAndSuggestions")) && reader.GetBoolean(reader.GetOrdinal("ShareCommentsAndSuggestions"))
			};
		}

		/// <summary>
		/// Builds an assignment the same way. ReviewerEmail, ReviewerName and AssignedAt must be
		/// non-NULL, while the other nullable columns map to null.
		/// </summary>
		private ReviewAssignment MapAssignment(SqlDataReader reader)
		{
			return new ReviewAssignment
			{
				AssignmentId = reader.GetGuid(reader.GetOrdinal("AssignmentId")),
				ReviewId = reader.GetGuid(reader.GetOrdinal("ReviewId")),
				ReviewerEmail = reader.GetString(reader.GetOrdinal("ReviewerEmail")),
				ReviewerName = reader.GetString(reader.GetOrdinal("ReviewerName")),
				ReviewerUserName = reader.IsDBNull(reader.GetOrdinal("ReviewerUserName")) ? null : reader.GetString(reader.GetOrdinal("ReviewerUserName")),
				InvitationSentDate = reader.IsDBNull(reader.GetOrdinal("InvitationSentDate")) ? (DateTime?)null : reader.GetDateTime(reader.GetOrdinal("InvitationSentDate")),
				AssignedBy = reader.IsDBNull(reader.GetOrdinal("AssignedBy")) ? null : reader.GetString(reader.GetOrdinal("AssignedBy")),
				AssignedAt = reader.GetDateTime(reader.GetOrdinal("AssignedAt")),
				LinkToken = reader.IsDBNull(reader.GetOrdinal("LinkToken")) ? (Guid?)null : reader.GetGuid(reader.GetOrdinal("LinkToken"))
			};
		}

		/// <summary>
		/// ItemVersion is the only column here that may be NULL. ItemLanguage, Decision and
		/// DecisionDate must all be present, or the matching Get call throws.
		/// </summary>
		private ReviewDecision MapDecision(SqlDataReader reader)
		{
			return new ReviewDecision
			{
				DecisionId = reader.GetGuid(reader.GetOrdinal("DecisionId")),
				AssignmentId = reader.GetGuid(reader.GetOrdinal("AssignmentId")),
				ItemId = reader.GetGuid(reader.GetOrdinal("ItemId")),
				ItemLanguage = reader.GetString(reader.GetOrdinal("ItemLanguage")),
				ItemVersion = reader.IsDBNull(reader.GetOrdinal("ItemVersion")) ? (int?)null : reader.GetInt32(reader.GetOrdinal("ItemVersion")),
				Decision = reader.GetString(reader.GetOrdinal("Decision")),
				DecisionDate = reader.GetDateTime(reader.GetOrdinal("DecisionDate"))
			};
		}
	}
}
