/*
 * Stores and reads peer reviews, their reviewer assignments and per-item decisions in SQL Server,
 * using one ADO.NET connection per call. A review row belongs to a collection, assignments hang
 * off a review by ReviewId, and decisions hang off an assignment by AssignmentId. Reads with a
 * review filter reach decisions by joining through assignments. Every read funnels its rows
 * through the three Map helpers, which look columns up by name, so joined queries can reuse them
 * if they alias columns to the same names. Batch lookups pass id or item lists as table-valued
 * parameters. Review deletion removes the three tables' rows child-first inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Reviews;

/// <summary>
/// Holds no open connection between calls, so each public method can run on its own; methods that
/// issue several statements share one connection only within that method.
/// </summary>
public class ReviewStore
{
	/// <summary>
	/// Used for every connection this class opens; a new SqlConnection is made and disposed inside
	/// each method.
	/// </summary>
	private readonly string _connectionString;
	/// <summary>
	/// Optional membership resolver; only GetReviewsByItemAsync reads it, and that method throws
	/// when it is null.
	/// </summary>
	private readonly Services.CollectionMembershipService? _memberships;

	public ReviewStore(string connectionString, Services.CollectionMembershipService? memberships = null)
	{
		_connectionString = connectionString;
		_memberships = memberships;
	}

	/// <summary>
	/// Inserts one review row and returns the same object it was given. CreatedAt is taken from the
	/// server clock by SYSUTCDATETIME, so the returned object's CreatedAt is not updated to the
	/// stored value.
	/// </summary>
	public async Task<Review> CreateReviewAsync(Review review)
	{
		using var connection = new SqlConnection(_connectionString);
		using var command = new SqlCommand(@"
				INSERT INTO [Ixrovik.Reviews] 
				(ReviewId, CollectionId, Title, Language, CreatedBy, CreatedAt, ExpiresAtUtc, SecretHash, RequiredApprovals, UpdateWorkflowOnCompletion, ShareCommentsAndSuggestions)
				VALUES (@ReviewId, @CollectionId, @Title, @Language, @CreatedBy, SYSUTCDATETIME(), @ExpiresAtUtc, @SecretHash, @RequiredApprovals, @UpdateWorkflowOnCompletion, @ShareCommentsAndSuggestions)", connection);
		command.Parameters.AddWithValue("@ReviewId", review.ReviewId);
		command.Parameters.AddWithValue("@CollectionId", review.CollectionId);
		// Nullable fields are sent as DBNull, because AddWithValue with a plain null leaves the
		// parameter without a value and the command fails.
		command.Parameters.AddWithValue("@Title", (object?)review.Title ?? DBNull.Value);
		command.Parameters.AddWithValue("@Language", review.Language);
		command.Parameters.AddWithValue("@CreatedBy", (object?)review.CreatedBy ?? DBNull.Value);
		command.Parameters.AddWithValue("@ExpiresAtUtc", (object?)review.ExpiresAtUtc ?? DBNull.Value);
		command.Parameters.AddWithValue("@SecretHash", (object?)review.SecretHash ?? DBNull.Value);
		command.Parameters.AddWithValue("@RequiredApprovals", (object?)review.RequiredApprovals ?? DBNull.Value);
		command.Parameters.AddWithValue("@UpdateWorkflowOnCompletion", review.UpdateWorkflowOnCompletion);
		command.Parameters.AddWithValue("@ShareCommentsAndSuggestions", review.ShareCommentsAndSuggestions);

		await connection.OpenAsync();
		await command.ExecuteNonQueryAsync();

		return review;
	}

	/// <summary>
	/// Returns the mapped review, or null when no row has that id.
	/// </summary>
	public async Task<Review?> GetReviewAsync(Guid reviewId)
	{
		using var connection = new SqlConnection(_connectionString);
		using var command = new SqlCommand(@"
				SELECT ReviewId, CollectionId, Title, Language, CreatedBy, CreatedAt, FinalDecision, FinalDecisionDate, ExpiresAtUtc, SecretHash, RequiredApprovals, UpdateWorkflowOnCompletion, ShareCommentsAndSuggestions
				FROM [Ixrovik.Reviews]
				WHERE ReviewId = @ReviewId", connection);
		command.Parameters.AddWithValue("@ReviewId", reviewId);

		await connection.OpenAsync();
		// SingleRow lets the provider stop after the first row, which is all this method reads.
		using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow);

		if (await reader.ReadAsync())
		{
			return MapReview(reader);
		}

		return null;
	}

	/// <summary>
	/// With no language, returns every review; with one, also returns reviews whose Language is '*'
	/// or 'mixed', all newest first.
	/// </summary>
	public async Task<IEnumerable<Review>> GetAllReviewsAsync(string? language)
	{
		// Empty and null language both take the unfiltered branch, and the same test decides
		// whether @Language is added, so the SQL and its parameters stay in step.
		var sql = string.IsNullOrEmpty(language)
			? @"
				SELECT ReviewId, CollectionId, Title, Language, CreatedBy, CreatedAt, FinalDecision, FinalDecisionDate, ExpiresAtUtc, SecretHash, RequiredApprovals, UpdateWorkflowOnCompletion, ShareCommentsAndSuggestions
				FROM [Ixrovik.Reviews]
				ORDER BY CreatedAt DESC"
			: @"
				SELECT ReviewId, CollectionId, Title, Language, CreatedBy, CreatedAt, FinalDecision, FinalDecisionDate, ExpiresAtUtc, SecretHash, RequiredApprovals, UpdateWorkflowOnCompletion, ShareCommentsAndSuggestions
				FROM [Ixrovik.Reviews]
				WHERE Language = @Language OR Language = '*' OR Language = 'mixed'
				ORDER BY CreatedAt DESC";

		var reviews = new List<Review>();
		using var connection = new SqlConnection(_connectionString);
		using var command = new SqlCommand(sql, connection);
		if (!string.IsNullOrEmpty(language))
		{
			command.Parameters.AddWithValue("@Language", language);
		}

		await connection.OpenAsync();
		using var reader = await command.ExecuteReaderAsync();

		while (await reader.ReadAsync())
		{
			reviews.Add(MapReview(reader));
		}

		return reviews;
	}

	/// <summary>
	/// Pages through reviews with the same language rule as GetAllReviewsAsync. Example: limit 20,
	/// offset 40 returns rows 41 to 60 of the ordering; a null or non-positive limit drops FETCH
	/// NEXT and returns every row after the offset.
	/// </summary>
	public async Task<IEnumerable<Review>> GetReviewsPageAsync(string? language, int? limit, int offset)
	{
		bool hasLanguage = !string.IsNullOrEmpty(language);
		bool hasLimit = limit.HasValue && limit.Value > 0;

		// ReviewId DESC breaks ties between equal CreatedAt values, so consecutive pages do not
		// repeat or skip rows that share a timestamp. The WHERE and FETCH fragments are fixed
		// strings chosen by flags; user values travel only as parameters.
		var sql = $@"
			SELECT ReviewId, CollectionId, Title, Language, CreatedBy, CreatedAt, FinalDecision, FinalDecisionDate, ExpiresAtUtc, SecretHash, RequiredApprovals, UpdateWorkflowOnCompletion, ShareCommentsAndSuggestions
			FROM [Ixrovik.Reviews]{(hasLanguage ? " WHERE Language = @Language OR Language = '*' OR Language = 'mixed'" : string.Empty)}
			ORDER BY CreatedAt DESC, ReviewId DESC
			OFFSET @Offset ROWS{(hasLimit ? " FETCH NEXT @Limit ROWS ONLY" : string.Empty)};";

		var reviews = new List<Review>();
		using var connection = new SqlConnection(_connectionString);
		using var command = new SqlCommand(sql, connection);
		if (hasLanguage)
		{
			command.Parameters.AddWithValue("@Language", language);
		}
		// A negative offset is clamped to 0, since SQL Server rejects a negative OFFSET.
		command.Parameters.AddWithValue("@Offset", Math.Max(0, offset));
		if (hasLimit)
		{
			// hasLimit already proved limit has a value above zero, so the null-forgiving access
			// cannot fail here.
			command.Parameters.AddWithValue("@Limit", limit!.Value);
		}

		await connection.OpenAsync();
		using var reader = await command.ExecuteReaderAsync();

		while (await reader.ReadAsync())
		{
			reviews.Add(MapReview(reader));
		}

		return reviews;
	}

	/// <summary>
	/// Overwrites both decision columns together; passing a null decision and no date clears them
	/// back to NULL.
	/// </summary>
	public async Task SetFinalDecisionAsync(Guid reviewId, string? decision, DateTime? decisionDate = null)
	{
		using var connection = new SqlConnection(_connectionString);
		using var command = new SqlCommand(@"
				UPDATE [Ixrovik.Reviews]
				SET FinalDecision = @Decision, FinalDecisionDate = @DecisionDate
				WHERE ReviewId = @ReviewId", connection);
		command.Parameters.AddWithValue("@ReviewId", reviewId);
		command.Parameters.AddWithValue("@Decision", (object?)decision ?? DBNull.Value);
		command.Parameters.AddWithValue("@DecisionDate", decisionDate.HasValue ? (object)decisionDate.Value : DBNull.Value);

		await connection.OpenAsync();
		await command.ExecuteNonQueryAsync();
	}

	/// <summary>
	/// Builds an UPDATE from only the settings supplied. Language is always written; each other
	/// column is written only when its argument is non-null. The secret is the exception: it is
	/// gated by updateSecret, so updateSecret true with a null secretHash clears the stored hash,
	/// while false leaves it untouched.
	/// </summary>
	public async Task UpdateReviewSettingsAsync(Guid reviewId, string language, string? secretHash, bool updateSecret, int? requiredApprovals = null, bool? updateWorkflowOnCompletion = null, bool? shareCommentsAndSuggestions = null, string? title = null, DateTime? expirationUtc = null)
	{
		// Every SET clause added here needs its matching parameter added below under the same
		// condition; a clause without its parameter makes SQL Server report an undeclared
		// variable.
		var setClauses = new List<string> { "Language = @Language" };

		if (title != null)
		{
			setClauses.Add("Title = @Title");
		}

		if (expirationUtc != null)
		{
			setClauses.Add("ExpiresAtUtc = @ExpiresAtUtc");
		}

		if (updateSecret)
		{
			setClauses.Add("SecretHash = @SecretHash");
		}

		if (requiredApprovals != null)
		{
			setClauses.Add("RequiredApprovals = @RequiredApprovals");
		}

		if (updateWorkflowOnCompletion != null)
		{
			setClauses.Add("UpdateWorkflowOnCompletion = @UpdateWorkflowOnCompletion");
		}

		if (shareCommentsAndSuggestions != null)
		{
			setClauses.Add("ShareCommentsAndSuggestions = @ShareCommentsAndSuggestions");
		}

		var sql = $@"
				UPDATE [Ixrovik.Reviews]
				SET {string.Join(", ", setClauses)}
				WHERE ReviewId = @ReviewId";

		using var connection = new SqlConnection(_connectionString);
		using var command = new SqlCommand(sql, connection);
		command.Parameters.AddWithValue("@ReviewId", reviewId);
		command.Parameters.AddWithValue("@Language", language);
		if (title != null)
		{
			// The title is stored trimmed, so "  Q3 copy " is saved as "Q3 copy".
			command.Parameters.AddWithValue("@Title", title.Trim());
		}
		if (expirationUtc != null)
		{
			command.Parameters.AddWithValue("@ExpiresAtUtc", expirationUtc.Value);
		}
		if (updateSecret)
		{
			command.Parameters.AddWithValue("@SecretHash", (object?)secretHash ?? DBNull.Value);
		}
		if (requiredApprovals != null)
		{
			command.Parameters.AddWithValue("@RequiredApprovals", requiredApprovals.Value);
		}
		if (updateWorkflowOnCompletion != null)
		{
			command.Parameters.AddWithValue("@UpdateWorkflowOnCompletion", updateWorkflowOnCompletion.Value);
		}
		if (shareCommentsAndSuggestions != null)
		{
			command.Parameters.AddWithValue("@ShareCommentsAndSuggestions", shareCommentsAndSuggestions.Value);
		}

		await connection.OpenAsync();
		await command.ExecuteNonQueryAsync();
	}

	/// <summary>
	/// Inserts each assignment with its own command over one shared, already opened connection. No
	/// transaction wraps the loop, so if one insert throws, the rows inserted before it remain.
	/// </summary>
	public async Task AddAssignmentsAsync(IEnumerable<ReviewAssignment> assignments)
	{
		using var connection = new SqlConnection(_connectionString);
		await connection.OpenAsync();

		foreach (var assignment in assignments)
		{
			using var command = new SqlCommand(@"
				INSERT INTO [Ixrovik.ReviewAssignments] 
				(AssignmentId, ReviewId, ReviewerEmail, ReviewerName, ReviewerUserName, AssignedBy, AssignedAt, LinkToken)
				VALUES (@AssignmentId, @ReviewId, @ReviewerEmail, @ReviewerName, @ReviewerUserName, @AssignedBy, SYSUTCDATETIME(), @LinkToken)", connection);
			// An empty AssignmentId gets a fresh Guid for the row, but that Guid is not written
			// back to the assignment object, so the caller still holds Guid.Empty.
			command.Parameters.AddWithValue("@AssignmentId", assignment.AssignmentId == Guid.Empty ? Guid.NewGuid() : assignment.AssignmentId);
			command.Parameters.AddWithValue("@ReviewId", assignment.ReviewId);
			command.Parameters.AddWithValue("@ReviewerEmail", assignment.ReviewerEmail);
			command.Parameters.AddWithValue("@ReviewerName", assignment.ReviewerName);
			command.Parameters.AddWithValue("@ReviewerUserName", (object?)assignment.ReviewerUserName ?? DBNull.Value);
			command.Parameters.AddWithValue("@AssignedBy", (object?)assignment.AssignedBy ?? DBNull.Value);
			command.Parameters.AddWithValue("@LinkToken", (object?)assignment.LinkToken ?? DBNull.Value);
			await command.ExecuteNonQueryAsync();
		}
	}

	/// <summary>
	/// Returns the review's assignments oldest first, or an empty list when there are none.
	/// </summary>
	public async Task<IEnumerable<ReviewAssignment>> GetAssignmentsAsync(Guid reviewId)
	{
		var assignments = new List<ReviewAssignment>();
		using var connection = new SqlConnection(_connectionString);
		using var command = new SqlCommand(@"
				SELECT AssignmentId, ReviewId, ReviewerEmail, ReviewerName, ReviewerUserName, InvitationSentDate, AssignedBy, AssignedAt, LinkToken
				FROM [Ixrovik.ReviewAssignments]
				WHERE ReviewId = @ReviewId
				ORDER BY AssignedAt", connection);
		command.Parameters.AddWithValue("@ReviewId", reviewId);

		await connection.OpenAsync();
		using var reader = await command.ExecuteReaderAsync();
		while (await reader.ReadAsync())
		{
			assignments.Add(MapAssignment(reader));
		}

		return assignments;
	}

	/// <summary>
	/// Fetches assignments for many reviews in one round trip. The result has a key for every id
	/// from Normalize, so reviews with no assignments map to an empty list rather than a missing
	/// key. ToDictionary throws on repeated keys, so the normalized list must hold each id once.
	/// </summary>
	public async Task<Dictionary<Guid, List<ReviewAssignment>>> GetAssignmentsForReviewsAsync(IEnumerable<Guid> reviewIds)
	{
		var ids = Services.SqlGuidList.Normalize(reviewIds);
		var assignmentsByReview = ids.ToDictionary(id => id, _ => new List<ReviewAssignment>());
		// An empty id list returns without touching the database, which also avoids sending an
		// empty table-valued parameter.
		if (ids.Count == 0)
		{
			return assignmentsByReview;
		}

		using var connection = new SqlConnection(_connectionString);
		using var command = new SqlCommand(@"
				SELECT ra.AssignmentId, ra.ReviewId, ra.ReviewerEmail, ra.ReviewerName, ra.ReviewerUserName, ra.InvitationSentDate, ra.AssignedBy, ra.AssignedAt, ra.LinkToken
				FROM [Ixrovik.ReviewAssignments] ra
				INNER JOIN @ReviewIds ids ON ra.ReviewId = ids.Value
				ORDER BY ra.ReviewId, ra.AssignedAt", connection);
		// The DataTable from ToTable must have the shape of the [Ixrovik.GuidList] table type; the
		// join reads its Value column.
		command.Parameters.Add(new SqlParameter("@ReviewIds", SqlDbType.Structured)
		{
			TypeName = "[dbo].[Ixrovik.GuidList]",
			Value = Services.SqlGuidList.ToTable(ids)
		});

		await connection.OpenAsync();
		using var reader = await command.ExecuteReaderAsync();
		while (await reader.ReadAsync())
		{
			var assignment = MapAssignment(reader);
			// The join only returns ReviewIds that came from ids, so the indexer always finds a
			// key that was seeded above.
			assignmentsByReview[assignment.ReviewId].Add(assignment);
		}

		return assignmentsByReview;
	}

	/// <summary>
	/// Returns the assignment with that id, or null when none exists.
	/// </summary>
	public async Task<ReviewAssignment?> GetAssignmentByIdAsync(Guid assignmentId)
	{
		using var connection = new SqlConnection(_connectionString);
		using var command = new SqlCommand(@"
				SELECT AssignmentId, ReviewId, ReviewerEmail, ReviewerName, ReviewerUserName, InvitationSentDate, AssignedBy, AssignedAt, LinkToken
				FROM [Ixrovik.ReviewAssignments]
				WHERE AssignmentId = @AssignmentId", connection);
		command.Parameters.AddWithValue("@AssignmentId", assignmentId);

		await connection.OpenAsync();
		using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow);
		if (await reader.ReadAsync())
		{
			return MapAssignment(reader);
		}

		return null;
	}

	/// <summary>
	/// Looks an assignment up by its link token; returns null when no row carries the token, and
	/// reads only the first row if several do.
	/// </summary>
	public async Task<ReviewAssignment?> GetAssignmentByTokenAsync(Guid linkToken)
	{
		using var connection = new SqlConnection(_connectionString);
		using var command = new SqlCommand(@"
				SELECT AssignmentId, ReviewId, ReviewerEmail, ReviewerName, ReviewerUserName, InvitationSentDate, AssignedBy, AssignedAt, LinkToken
				FROM [Ixrovik.ReviewAssignments]
				WHERE LinkToken = @LinkToken", connection);
		command.Parameters.AddWithValue("@LinkToken", linkToken);

		await connection.OpenAsync();
		using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow);
		if (await reader.ReadAsync())
		{
			return MapAssignment(reader);
		}

		return null;
	}

	/// <summary>
	/// Deletes only the assignment row; decisions filed under it are not removed here.
	/// </summary>
	public async Task RemoveAssignmentAsync(Guid assignmentId)
	{
		using var connection = new SqlConnection(_connectionString);
		using var command = new SqlCommand(@"
				DELETE FROM [Ixrovik.ReviewAssignments]
				WHERE AssignmentId = @AssignmentId", connection);
		command.Parameters.AddWithValue("@AssignmentId", assignmentId);

		await connection.OpenAsync();
		await command.ExecuteNonQueryAsync();
	}

	public async Task SetAssignmentInvitationSentAsync(Guid assignmentId, DateTime sentDate)
	{
		using var connection = new SqlConnection(_connectionString);
		using var command = new SqlCommand(@"
				UPDATE [Ixrovik.ReviewAssignments]
				SET InvitationSentDate = @SentDate
				WHERE AssignmentId = @AssignmentId", connection);
		command.Parameters.AddWithValue("@AssignmentId", assignmentId);
		command.Parameters.AddWithValue("@SentDate", sentDate);

		await connection.OpenAsync();
		await command.ExecuteNonQueryAsync();
	}

	/// <summary>
	/// Replaces the assignment's link token, so a later GetAssignmentByTokenAsync with the old
	/// token no longer finds this assignment.
	/// </summary>
	public async Task SetAssignmentLinkTokenAsync(Guid assignmentId, Guid linkToken)
	{
		using var connection = new SqlConnection(_connectionString);
		using var command = new SqlCommand(@"
				UPDATE [Ixrovik.ReviewAssignments]
				SET LinkToken = @LinkToken
				WHERE AssignmentId = @AssignmentId", connection);
		command.Parameters.AddWithValue("@AssignmentId", assignmentId);
		command.Parameters.AddWithValue("@LinkToken", linkToken);

		await connection.OpenAsync();
		await command.ExecuteNonQueryAsync();
	}

	/// <summary>
	/// A null user name is stored as NULL, clearing any earlier value.
	/// </summary>
	public async Task SetAssignmentReviewerUserNameAsync(Guid assignmentId, string? reviewerUserName)
	{
		using var connection = new SqlConnection(_connectionString);
		using var command = new SqlCommand(@"
				UPDATE [Ixrovik.ReviewAssignments]
				SET ReviewerUserName = @ReviewerUserName
				WHERE AssignmentId = @AssignmentId", connection);
		command.Parameters.AddWithValue("@AssignmentId", assignmentId);
		command.Parameters.AddWithValue("@ReviewerUserName", (object?)reviewerUserName ?? DBNull.Value);

		await connection.OpenAsync();
		await command.ExecuteNonQueryAsync();
	}

	/// <summary>
	/// Matches the email exactly as the database collation compares it; results are newest
	/// assignment first.
	/// </summary>
	public async Task<IEnumerable<ReviewAssignment>> GetAssignmentsByEmailAsync(string email)
	{
		var assignments = new List<ReviewAssignment>();
		using var connection = new SqlConnection(_connectionString);
		using var command = new SqlCommand(@"
				SELECT AssignmentId, ReviewId, ReviewerEmail, ReviewerName, ReviewerUserName, InvitationSentDate, AssignedBy, AssignedAt, LinkToken
				FROM [Ixrovik.ReviewAssignments]
				WHERE ReviewerEmail = @ReviewerEmail
				ORDER BY AssignedAt DESC", connection);
		command.Parameters.AddWithValue("@ReviewerEmail", email);

		await connection.OpenAsync();
		using var reader = await command.ExecuteReaderAsync();
		while (await reader.ReadAsync())
		{
			assignments.Add(MapAssignment(reader));
		}

		return assignments;
	}

	/// <summary>
	/// Inserts or updates one reviewer decision per assignment, store, item, language and version.
	/// The item is validated before any SQL runs. If a row with that key exists, only Decision and
	/// DecisionDate change.
	/// </summary>
	public async Task<ReviewDecision> AddOrUpdateDecisionAsync(ReviewDecision decision)
	{
		if (decision == null) throw new ArgumentNullException(nameof(decision));
		// ValidateItems is handed a one-element list built from the decision so the same item
		// rules apply here as for collection items.
		Services.ItemCollectionStore.ValidateItems([new Services.CollectionItem
		{
			Store = decision.Store,
			ItemId = decision.ItemId,
			Language = decision.ItemLanguage,
			ItemVersion = decision.ItemVersion
		}]);
		using var connection = new SqlConnection(_connectionString);
		using var command = new SqlCommand(@"
				MERGE INTO [Ixrovik.ReviewDecisions] AS Target
				USING (SELECT @AssignmentId AS AssignmentId, @Store AS Store, @ItemId AS ItemId, @ItemLanguage AS ItemLanguage, @ItemVersion AS ItemVersion) AS Source
				ON Target.AssignmentId = Source.AssignmentId 
				   AND Target.Store = Source.Store
				   AND Target.ItemId = Source.ItemId 
				   AND Target.ItemLanguage = Source.ItemLanguage
				   AND (Target.ItemVersion = Source.ItemVersion OR (Target.ItemVersion IS NULL AND Source.ItemVersion IS NULL))
				WHEN MATCHED THEN
					UPDATE SET Decision = @Decision, DecisionDate = @DecisionDate
				WHEN NOT MATCHED THEN
					INSERT (DecisionId, AssignmentId, Store, ItemId, ItemLanguage, ItemVersion, Decision, DecisionDate)
					VALUES (@DecisionId, @AssignmentId, @Store, @ItemId, @ItemLanguage, @ItemVersion, @Decision, @DecisionDate);", connection);

		// A fresh DecisionId is assigned on the passed object before the MERGE. When the MERGE
		// updates an existing row, that row keeps its stored DecisionId, so the returned object's
		// id may differ from the one in the table.
		if (decision.DecisionId == Guid.Empty) decision.DecisionId = Guid.NewGuid();
		command.Parameters.AddWithValue("@DecisionId", decision.DecisionId);
		// Store is typed NVarChar with a fixed length of 450, rather than a type and size inferred
		// from each value.
		command.Parameters.Add("@Store", SqlDbType.NVarChar, 450).Value = decision.Store;
		command.Parameters.AddWithValue("@AssignmentId", decision.AssignmentId);
		command.Parameters.AddWithValue("@ItemId", decision.ItemId);
		command.Parameters.AddWithValue("@ItemLanguage", decision.ItemLanguage);
		command.Parameters.AddWithValue("@ItemVersion", (object?)decision.ItemVersion ?? DBNull.Value);
		command.Parameters.AddWithValue("@Decision", decision.Decision);
		command.Parameters.AddWithValue("@DecisionDate", decision.DecisionDate);

		await connection.OpenAsync();
		await command.ExecuteNonQueryAsync();
		return decision;
	}

	/// <summary>
	/// Returns every decision filed under one assignment, in no stated order.
	/// </summary>
	public async Task<IEnumerable<ReviewDecision>> GetDecisionsForAssignmentAsync(Guid assignmentId)
	{
		var decisions = new List<ReviewDecision>();
		using var connection = new SqlConnection(_connectionString);
		using var command = new SqlCommand(@"
				SELECT DecisionId, AssignmentId, Store, ItemId, ItemLanguage, ItemVersion, Decision, DecisionDate
				FROM [Ixrovik.ReviewDecisions]
				WHERE AssignmentId = @AssignmentId", connection);
		command.Parameters.AddWithValue("@AssignmentId", assignmentId);

		await connection.OpenAsync();
		using var reader = await command.ExecuteReaderAsync();
		while (await reader.ReadAsync())
		{
			decisions.Add(MapDecision(reader));
		}

		return decisions;
	}

	/// <summary>
	/// Counts, per assignment, how many distinct store, item and language triples have a decision.
	/// Versions are ignored: decisions on versions 1 and 2 of the same item and language count as
	/// 1. Rows with a NULL Store are left out. Every requested id has an entry, with 0 when it has
	/// no decisions.
	/// </summary>
	public async Task<Dictionary<Guid, int>> GetDecisionCountsForAssignmentsAsync(IEnumerable<Guid> assignmentIds)
	{
		var ids = Services.SqlGuidList.Normalize(assignmentIds);
		var countsByAssignment = ids.ToDictionary(id => id, _ => 0);
		if (ids.Count == 0)
		{
			return countsByAssignment;
		}

		using var connection = new SqlConnection(_connectionString);
		using var command = new SqlCommand(@"
				SELECT decisions.AssignmentId, COUNT(*) AS DecisionCount
				FROM (
					SELECT DISTINCT rd.AssignmentId, rd.Store, rd.ItemId, rd.ItemLanguage
					FROM [Ixrovik.ReviewDecisions] rd
					INNER JOIN @AssignmentIds ids ON rd.AssignmentId = ids.Value
					WHERE rd.Store IS NOT NULL
				) decisions
				GROUP BY decisions.AssignmentId", connection);
		command.Parameters.Add(new SqlParameter("@AssignmentIds", SqlDbType.Structured)
		{
			TypeName = "[dbo].[Ixrovik.GuidList]",
			Value = Services.SqlGuidList.ToTable(ids)
		});

		await connection.OpenAsync();
		using var reader = await command.ExecuteReaderAsync();
		while (await reader.ReadAsync())
		{
			// Only assignments with at least one decision return a row; the seeded 0 stands for
			// the rest.
			countsByAssignment[reader.GetGuid(reader.GetOrdinal("AssignmentId"))] = reader.GetInt32(reader.GetOrdinal("DecisionCount"));
		}

		return countsByAssignment;
	}

	/// <summary>
	/// Collects decisions from every assignment of the review by joining through the assignments
	/// table.
	/// </summary>
	public async Task<IEnumerable<ReviewDecision>> GetDecisionsForReviewAsync(Guid reviewId)
	{
		var decisions = new List<ReviewDecision>();
		using var connection = new SqlConnection(_connectionString);
		using var command = new SqlCommand(@"
				SELECT rd.DecisionId, rd.AssignmentId, rd.Store, rd.ItemId, rd.ItemLanguage, rd.ItemVersion, rd.Decision, rd.DecisionDate
				FROM [Ixrovik.ReviewDecisions] rd
				INNER JOIN [Ixrovik.ReviewAssignments] ra ON rd.AssignmentId = ra.AssignmentId
				WHERE ra.ReviewId = @ReviewId", connection);
		command.Parameters.AddWithValue("@ReviewId", reviewId);

		await connection.OpenAsync();
		using var reader = await command.ExecuteReaderAsync();
		while (await reader.ReadAsync())
		{
			decisions.Add(MapDecision(reader));
		}

		return decisions;
	}

	/// <summary>
	/// Returns decisions for one item in one review, matching the language exactly, highest version
	/// first; in SQL Server a NULL version sorts last in a descending order.
	/// </summary>
	public async Task<IEnumerable<ReviewDecision>> GetDecisionsForItemAsync(string storeId, Guid itemId, string language, Guid reviewId)
	{
		Services.ItemCollectionStore.ValidateItems([new Services.CollectionItem { Store = storeId, ItemId = itemId, Language = language }]);
		var decisions = new List<ReviewDecision>();
		using var connection = new SqlConnection(_connectionString);
		using var command = new SqlCommand(@"
				SELECT rd.DecisionId, rd.AssignmentId, rd.Store, rd.ItemId, rd.ItemLanguage, rd.ItemVersion, rd.Decision, rd.DecisionDate
				FROM [Ixrovik.ReviewDecisions] rd
				INNER JOIN [Ixrovik.ReviewAssignments] ra ON rd.AssignmentId = ra.AssignmentId
				WHERE ra.ReviewId = @ReviewId AND rd.Store = @Store AND rd.ItemId = @ItemId AND rd.ItemLanguage = @ItemLanguage
				ORDER BY rd.ItemVersion DESC", connection);
		command.Parameters.AddWithValue("@ReviewId", reviewId);
		command.Parameters.AddWithValue("@ItemId", itemId);
		command.Parameters.AddWithValue("@ItemLanguage", language);
		command.Parameters.Add("@Store", System.Data.SqlDbType.NVarChar, 450).Value = storeId;

		await connection.OpenAsync();
		using var reader = await command.ExecuteReaderAsync();
		while (await reader.ReadAsync())
		{
			decisions.Add(MapDecision(reader));
		}

		return decisions;
	}

	/// <summary>
	/// Returns the review's decisions for a batch of items in one query. Null items and items with
	/// a blank store or language are skipped, and items sharing store, id, language and version are
	/// sent once.
	/// </summary>
	public async Task<IEnumerable<ReviewDecision>> GetDecisionsForItemsAsync(Guid reviewId, IEnumerable<Services.CollectionItem> items)
	{
		var uniqueItems = (items ?? Enumerable.Empty<Services.CollectionItem>())
			.Where(item => item != null && !string.IsNullOrWhiteSpace(item.Store) && !string.IsNullOrWhiteSpace(item.Language))
			.GroupBy(item => Tuple.Create(item.Store, item.ItemId, item.Language, item.ItemVersion))
			.Select(group => group.First())
			.ToList();
		// When nothing survives filtering, no query runs and an empty sequence is returned.
		if (uniqueItems.Count == 0)
		{
			return Enumerable.Empty<ReviewDecision>();
		}

		// The column order and types must match the [Ixrovik.ScopedReviewItemList] table type,
		// because rows are passed by position.
		var itemTable = new DataTable();
		itemTable.Columns.Add("Store", typeof(string));
		itemTable.Columns.Add("ItemId", typeof(Guid));
		itemTable.Columns.Add("ItemLanguage", typeof(string));
		itemTable.Columns.Add("ItemVersion", typeof(int));
		foreach (var item in uniqueItems)
		{
			// A null ItemVersion is sent as DBNull, which the query below treats as any version.
			itemTable.Rows.Add(item.Store, item.ItemId, item.Language, item.ItemVersion ?? (object)DBNull.Value);
		}

		var decisions = new List<ReviewDecision>();
		using var connection = new SqlConnection(_connectionString);
		// Language matches exactly or when the requested language is '*'. A version matches when
		// either side is NULL or both are equal; for example, requesting version 3 returns
		// decisions on version 3 and unversioned ones, but not version 2.
		using var command = new SqlCommand(@"
				SELECT rd.DecisionId, rd.AssignmentId, rd.Store, rd.ItemId, rd.ItemLanguage, rd.ItemVersion, rd.Decision, rd.DecisionDate
				FROM [Ixrovik.ReviewDecisions] rd
				INNER JOIN [Ixrovik.ReviewAssignments] ra ON rd.AssignmentId = ra.AssignmentId
				WHERE ra.ReviewId = @ReviewId
				  AND EXISTS (SELECT 1 FROM @Items requested WHERE requested.Store = rd.Store AND requested.ItemId = rd.ItemId
				    AND (requested.ItemLanguage = rd.ItemLanguage OR requested.ItemLanguage = '*')
				    AND (requested.ItemVersion IS NULL OR rd.ItemVersion IS NULL OR requested.ItemVersion = rd.ItemVersion))
				ORDER BY rd.Store, rd.ItemId, rd.ItemLanguage, rd.ItemVersion DESC;", connection);
		command.Parameters.AddWithValue("@ReviewId", reviewId);
		command.Parameters.Add(new SqlParameter("@Items", SqlDbType.Structured)
		{
			TypeName = "[dbo].[Ixrovik.ScopedReviewItemList]",
			Value = itemTable
		});
		await connection.OpenAsync();
		using var reader = await command.ExecuteReaderAsync();
		while (await reader.ReadAsync())
		{
			decisions.Add(MapDecision(reader));
		}

		return decisions;
	}

	/// <summary>
	/// Deletes the review's decisions for each validated item, one DELETE per item on one
	/// connection. A '*' language removes all languages of the item, and a null version removes all
	/// versions. No transaction is used, so items processed before a failure stay deleted.
	/// </summary>
	public async Task DeleteDecisionsForItemsAsync(Guid reviewId, IEnumerable<Services.CollectionItem> items)
	{
		var itemsList = Services.ItemCollectionStore.ValidateItems(items);
		if (!itemsList.Any())
			return;

		using var connection = new SqlConnection(_connectionString);
		await connection.OpenAsync();

		foreach (var item in itemsList)
		{
			string sql;
			// The '*' branch omits the language test from the SQL, and the same check below skips
			// the @ItemLanguage parameter, so the two must stay in step.
			if (item.Language == "*")
			{
				sql = @"
							DELETE FROM [Ixrovik.ReviewDecisions]
							WHERE AssignmentId IN (
								SELECT AssignmentId FROM [Ixrovik.ReviewAssignments] WHERE ReviewId = @ReviewId
							)
							AND Store = @Store AND ItemId = @ItemId
							AND (@ItemVersion IS NULL OR ItemVersion = @ItemVersion)";
			}
			else
			{
				sql = @"
							DELETE FROM [Ixrovik.ReviewDecisions]
							WHERE AssignmentId IN (
								SELECT AssignmentId FROM [Ixrovik.ReviewAssignments] WHERE ReviewId = @ReviewId
							)
							AND Store = @Store AND ItemId = @ItemId
							AND ItemLanguage = @ItemLanguage
							AND (@ItemVersion IS NULL OR ItemVersion = @ItemVersion)";
			}

			using var command = new SqlCommand(sql, connection);

			command.Parameters.AddWithValue("@ReviewId", reviewId);
			command.Parameters.Add("@Store", SqlDbType.NVarChar, 450).Value = item.Store;
			// ItemVersion is typed Int explicitly; a DBNull value with no type would leave the
			// parameter untyped in the @ItemVersion IS NULL test.
			command.Parameters.Add("@ItemVersion", SqlDbType.Int).Value = item.ItemVersion ?? (object)DBNull.Value;
			command.Parameters.AddWithValue("@ItemId", item.ItemId);
			if (item.Language != "*")
			{
				command.Parameters.AddWithValue("@ItemLanguage", item.Language);
			}

			await command.ExecuteNonQueryAsync();
		}
	}

	/// <summary>
	/// Removes a review with its assignments and their decisions as one unit; any failure rolls all
	/// three deletes back and rethrows.
	/// </summary>
	public async Task DeleteReviewAsync(Guid reviewId)
	{
		using var connection = new SqlConnection(_connectionString);
		await connection.OpenAsync();
		using var transaction = connection.BeginTransaction();

		try
		{
			// Delete decisions from assignments in this review
			var deleteDecisionsSql = @"
							DELETE FROM [Ixrovik.ReviewDecisions]
							WHERE AssignmentId IN (
								SELECT AssignmentId FROM [Ixrovik.ReviewAssignments] WHERE ReviewId = @ReviewId
							)";
			// Each command is enlisted in the transaction; SqlClient rejects a command on a
			// connection with a pending local transaction if the transaction is not set.
			using var commandDecisions = new SqlCommand(deleteDecisionsSql, connection, transaction);
			commandDecisions.Parameters.AddWithValue("@ReviewId", reviewId);
			await commandDecisions.ExecuteNonQueryAsync();

			// Delete assignments
			var deleteAssignmentsSql = @"
							DELETE FROM [Ixrovik.ReviewAssignments]
							WHERE ReviewId = @ReviewId";
			using var commandAssignments = new SqlCommand(deleteAssignmentsSql, connection, transaction);
			commandAssignments.Parameters.AddWithValue("@ReviewId", reviewId);
			await commandAssignments.ExecuteNonQueryAsync();

			// Delete review
			var deleteReviewSql = @"
							DELETE FROM [Ixrovik.Reviews]
							WHERE ReviewId = @ReviewId";
			using var commandReview = new SqlCommand(deleteReviewSql, connection, transaction);
			commandReview.Parameters.AddWithValue("@ReviewId", reviewId);
			await commandReview.ExecuteNonQueryAsync();

			transaction.Commit();
		}
		catch
		{
			transaction.Rollback();
			throw;
		}
	}

	/// <summary>
	/// Loads what a preview check for one assignment needs, in one round trip with two result sets.
	/// The first row gives the assignment, its review and whether the item is directly in the
	/// review's collection; the second set lists that collection's entries for the same store,
	/// language and version that include subitems. Returns null when the assignment does not exist.
	/// </summary>
	public async Task<PreviewScopeLookup?> GetPreviewScopeAsync(Guid assignmentId, string storeId, Guid itemId, string language, int version)
	{
		Services.ItemCollectionStore.ValidateItems([new Services.CollectionItem { Store = storeId, ItemId = itemId, Language = language, ItemVersion = version }]);
		// '*' passes item validation but is refused here, since the lookup matches collection rows
		// against one concrete language.
		if (language == "*") throw new ArgumentException("Preview authorization requires a concrete locale.", nameof(language));
		using var connection = new SqlConnection(_connectionString);
		using var command = new SqlCommand(@"
				SELECT ra.AssignmentId, ra.ReviewId, ra.ReviewerEmail, ra.ReviewerName, ra.ReviewerUserName,
					ra.InvitationSentDate, ra.AssignedBy, ra.AssignedAt, ra.LinkToken,
					r.CollectionId, r.Title, r.Language, r.CreatedBy, r.CreatedAt, r.FinalDecision,
					r.FinalDecisionDate, r.ExpiresAtUtc, r.SecretHash, r.RequiredApprovals,
					r.UpdateWorkflowOnCompletion, r.ShareCommentsAndSuggestions,
					ExactItemMatch = CONVERT(bit, CASE WHEN EXISTS (
						SELECT 1
						FROM [Ixrovik.ItemCollectionItems] exact
						WHERE exact.CollectionId = r.CollectionId AND exact.ItemId = @ItemId
						  AND exact.Store = @Store AND (exact.Language = @Language OR exact.Language = '*')
						  AND (exact.ItemVersion IS NULL OR exact.ItemVersion = @Version)
					) THEN 1 ELSE 0 END)
				FROM [Ixrovik.ReviewAssignments] ra
				INNER JOIN [Ixrovik.Reviews] r ON r.ReviewId = ra.ReviewId
				WHERE ra.AssignmentId = @AssignmentId;

				SELECT items.Store, items.ItemId, items.Language, items.ItemVersion, items.IncludeSubitems
				FROM [Ixrovik.ItemCollectionItems] items
				INNER JOIN [Ixrovik.Reviews] r ON r.CollectionId = items.CollectionId
				INNER JOIN [Ixrovik.ReviewAssignments] ra ON ra.ReviewId = r.ReviewId
				WHERE ra.AssignmentId = @AssignmentId AND items.IncludeSubitems = 1
				  AND items.Store = @Store AND (items.Language = @Language OR items.Language = '*')
				  AND (items.ItemVersion IS NULL OR items.ItemVersion = @Version);", connection);
		command.Parameters.AddWithValue("@AssignmentId", assignmentId);
		command.Parameters.AddWithValue("@ItemId", itemId);
		command.Parameters.Add("@Store", SqlDbType.NVarChar, 450).Value = storeId;
		command.Parameters.Add("@Language", SqlDbType.NVarChar, 50).Value = language;
		command.Parameters.Add("@Version", SqlDbType.Int).Value = version;
		await connection.OpenAsync();
		using var reader = await command.ExecuteReaderAsync();
		if (!await reader.ReadAsync()) return null;
		// MapAssignment and MapReview both read this one row by column name; the row's ReviewId
		// column comes from the assignment and equals the review's id through the join.
		var result = new PreviewScopeLookup
		{
			Assignment = MapAssignment(reader),
			Review = MapReview(reader),
			ExactItemMatch = reader.GetBoolean(reader.GetOrdinal(nameof(PreviewScopeLookup.ExactItemMatch)))
		};
		// The subtree list is filled only after the first row has been read, because a
		// SqlDataReader moves through result sets in order.
		if (await reader.NextResultAsync()) while (await reader.ReadAsync()) result.SubtreeMemberships.Add(new Services.CollectionItem
		{
			Store = reader.GetString(reader.GetOrdinal("Store")),
			ItemVersion = reader["ItemVersion"] is DBNull ? null : (int)reader["ItemVersion"],
			ItemId = reader.GetGuid(reader.GetOrdinal("ItemId")),
			Language = reader.GetString(reader.GetOrdinal("Language")),
			IncludeSubitems = reader.GetBoolean(reader.GetOrdinal("IncludeSubitems"))
		});
		return result;
	}

	/// <summary>
	/// Finds reviews whose collection may contain the item, then keeps only those the membership
	/// service confirms, and attaches each kept review's assignments.
	/// </summary>
	public async Task<IEnumerable<ReviewWithAssignments>> GetReviewsByItemAsync(string storeId, Guid itemId, string language)
	{
		Services.ItemCollectionStore.ValidateItems([new Services.CollectionItem { Store = storeId, ItemId = itemId, Language = language }]);
		// The check runs before any query, so a store built without a membership service fails
		// fast instead of returning an unfiltered list.
		if (_memberships == null)
		{
			throw new InvalidOperationException("Review lookup requires store-qualified membership resolution.");
		}
		var reviewsWithAssignments = new List<ReviewWithAssignments>();
		using var connection = new SqlConnection(_connectionString);
		// This query is a broad prefilter: any collection row with IncludeSubitems in the same
		// store qualifies whatever its ItemId, so it can return reviews whose collection does not
		// hold the item. DISTINCT collapses reviews matched by several collection rows.
		using var command = new SqlCommand(@"
				SELECT DISTINCT r.ReviewId, r.CollectionId, r.Title, r.Language, r.CreatedBy, r.CreatedAt, 
				       r.FinalDecision, r.FinalDecisionDate, r.ExpiresAtUtc, r.SecretHash, r.RequiredApprovals, r.UpdateWorkflowOnCompletion, r.ShareCommentsAndSuggestions
				FROM [Ixrovik.Reviews] r
				INNER JOIN [Ixrovik.ItemCollectionItems] ici ON r.CollectionId = ici.CollectionId
				WHERE ici.Store = @Store AND (ici.ItemId = @ItemId OR ici.IncludeSubitems = 1)
				  AND (ici.Language = @Language OR ici.Language = '*')
				ORDER BY r.CreatedAt DESC", connection);
		command.Parameters.Add("@Store", System.Data.SqlDbType.NVarChar, 450).Value = storeId;
		command.Parameters.AddWithValue("@ItemId", itemId);
		command.Parameters.AddWithValue("@Language", language);

		await connection.OpenAsync();
		// The reader is disposed before the loops below, which await further database work.
		using (var reader = await command.ExecuteReaderAsync())
		{
			while (await reader.ReadAsync())
			{
				var review = MapReview(reader);
				reviewsWithAssignments.Add(new ReviewWithAssignments { Review = review, Assignments = new List<ReviewAssignment>() });
			}
		}

		var scopedReviews = new List<ReviewWithAssignments>();
		foreach (var candidate in reviewsWithAssignments)
		{
			// Each candidate costs one IsMember call, run one after another.
			if (await _memberships.IsMember(candidate.Review.CollectionId, storeId, itemId, language))
			{
				scopedReviews.Add(candidate);
			}
		}
		reviewsWithAssignments = scopedReviews;

		foreach (var item in reviewsWithAssignments)
		{
			// GetAssignmentsAsync opens its own connection for each review, so a result of N
			// reviews makes N further round trips.
			var assignments = await GetAssignmentsAsync(item.Review.ReviewId);
			item.Assignments = assignments.ToList();
		}

		return reviewsWithAssignments;
	}

	/// <summary>
	/// Reads columns by name, so it works for any query that selects these names, whatever their
	/// order. Null Title, CreatedBy, decision fields, expiry, secret and approval count stay null;
	/// the two flags read as false when NULL.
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
			FinalDecisionDate = reader.IsDBNull(reader.GetOrdinal("FinalDecisionDate")) ? null : reader.GetDateTime(reader.GetOrdinal("FinalDecisionDate")),
			ExpiresAtUtc = reader.IsDBNull(reader.GetOrdinal("ExpiresAtUtc")) ? null : reader.GetDateTime(reader.GetOrdinal("ExpiresAtUtc")),
			SecretHash = reader.IsDBNull(reader.GetOrdinal("SecretHash")) ? null : reader.GetString(reader.GetOrdinal("SecretHash")),
			RequiredApprovals = reader.IsDBNull(reader.GetOrdinal("RequiredApprovals")) ? null : reader.GetInt32(reader.GetOrdinal("RequiredApprovals")),
			UpdateWorkflowOnCompletion = !reader.IsDBNull(reader.GetOrdinal("UpdateWorkflowOnCompletion")) && reader.GetBoolean(reader.GetOrdinal("UpdateWorkflowOnCompletion")),
			ShareCommentsAndSuggestions = !reader.IsDBNull(reader.GetOrdinal("ShareCommentsAndSuggestions")) && reader.GetBoolean(reader.GetOrdinal("ShareCommentsAndSuggestions"))
		};
	}

	/// <summary>
	/// Needs all nine assignment columns in the row; ReviewerEmail, ReviewerName and AssignedAt are
	/// read without a null check, so a NULL there throws.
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
			InvitationSentDate = reader.IsDBNull(reader.GetOrdinal("InvitationSentDate")) ? null : reader.GetDateTime(reader.GetOrdinal("InvitationSentDate")),
			AssignedBy = reader.IsDBNull(reader.GetOrdinal("AssignedBy")) ? null : reader.GetString(reader.GetOrdinal("AssignedBy")),
			AssignedAt = reader.GetDateTime(reader.GetOrdinal("AssignedAt")),
			LinkToken = reader.IsDBNull(reader.GetOrdinal("LinkToken")) ? null : reader.GetGuid(reader.GetOrdinal("LinkToken"))
		};
	}

	/// <summary>
	/// A NULL Store column yields a null Store despite the property's non-nullable type; every
	/// other column except ItemVersion is read without a null check.
	/// </summary>
	private ReviewDecision MapDecision(SqlDataReader reader)
	{
		return new ReviewDecision
		{
			DecisionId = reader.GetGuid(reader.GetOrdinal("DecisionId")),
			Store = reader["Store"] == DBNull.Value ? null! : reader["Store"].ToString()!,
			AssignmentId = reader.GetGuid(reader.GetOrdinal("AssignmentId")),
			ItemId = reader.GetGuid(reader.GetOrdinal("ItemId")),
			ItemLanguage = reader.GetString(reader.GetOrdinal("ItemLanguage")),
			ItemVersion = reader.IsDBNull(reader.GetOrdinal("ItemVersion")) ? null : reader.GetInt32(reader.GetOrdinal("ItemVersion")),
			Decision = reader.GetString(reader.GetOrdinal("Decision")),
			DecisionDate = reader.GetDateTime(reader.GetOrdinal("DecisionDate"))
		};
	}
}
