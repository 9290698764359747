/*
 * Runs the review store against the shared database in one scenario. A collection holds one item
 * at version 2 and one subtree entry, and a review is created over it. The review gets an
 * assignment with a link token and two decisions on the same item. The test then checks the round
 * trip, the preview scope for the item, and the deletes of decisions and of the review.
 */
using Ixrovik.Reviews;
using Ixrovik.Services;
using Xunit;

namespace Ixrovik.Tests.Sql;

[Collection("Sql")]
public sealed class ReviewStoreSqlTests
{
	private readonly SqlDatabaseFixture _db;

	public ReviewStoreSqlTests(SqlDatabaseFixture db) => _db = db;

	[Fact]
	public async Task ReviewAssignmentsAndDecisionsRoundTripAndADecisionIsUpsertedPerItem()
	{
		var store = new ReviewStore(_db.ConnectionString);
		var collections = new ItemCollectionStore(_db.ConnectionString);
		var collection = await collections.CreateCollectionAsync("Spring", "anna");
		var item = Guid.NewGuid();
		var section = Guid.NewGuid();
		// The item is listed in English at version 2. The section is listed for any language with
		// its subitems, and the preview scope later reports it as a subtree membership.
		await collections.AddItemsAsync(collection, new[]
		{
			new CollectionItem { Store = "web", ItemId = item, Language = "en", ItemVersion = 2 },
			new CollectionItem { Store = "web", ItemId = section, Language = "*", IncludeSubitems = true },
		});
		var review = await store.CreateReviewAsync(new Review
		{
			ReviewId = Guid.NewGuid(), CollectionId = collection, Title = "Spring copy", Language = "en",
			CreatedBy = "anna", RequiredApprovals = 1, ShareCommentsAndSuggestions = true,
		});
		var token = Guid.NewGuid();
		var assignment = new ReviewAssignment
		{
			AssignmentId = Guid.NewGuid(), ReviewId = review.ReviewId, ReviewerEmail = "ben@example.com",
			ReviewerName = "Ben", AssignedBy = "anna", AssignedAt = DateTime.UtcNow,
		};
		await store.AddAssignmentsAsync(new[] { assignment });
		await store.SetAssignmentLinkTokenAsync(assignment.AssignmentId, token);

		// Both decisions share the assignment and item coordinates with no version, so the second
		// one replaces the first rather than adding a row.
		ReviewDecision Decide(string decision) => new()
		{
			AssignmentId = assignment.AssignmentId, Store = "web", ItemId = item, ItemLanguage = "en", ItemVersion = null,
			Decision = decision, DecisionDate = DateTime.UtcNow,
		};
		await store.AddOrUpdateDecisionAsync(Decide("rejected"));
		await store.AddOrUpdateDecisionAsync(Decide("approved"));

		var stored = await store.GetReviewAsync(review.ReviewId);
		Assert.Equal("Spring copy", stored!.Title);
		Assert.True(stored.ShareCommentsAndSuggestions);
		Assert.Equal(assignment.AssignmentId, (await store.GetAssignmentByTokenAsync(token))!.AssignmentId);
		var decision = Assert.Single(await store.GetDecisionsForReviewAsync(review.ReviewId));
		// Only the later decision is kept, its null version round-trips as null, and the count for
		// the assignment is one.
		Assert.Equal("approved", decision.Decision);
		Assert.Null(decision.ItemVersion);
		Assert.Equal(1, (await store.GetDecisionCountsForAssignmentsAsync(new[] { assignment.AssignmentId }))[assignment.AssignmentId]);

		// The preview scope reads the assignment and review, whether the item itself is listed at
		// that version, and the subtree entries of the same store and language.
		var scope = await store.GetPreviewScopeAsync(assignment.AssignmentId, "web", item, "en", 2);
		Assert.True(scope!.ExactItemMatch);
		Assert.Equal(review.ReviewId, scope.Review!.ReviewId);
		Assert.Equal(section, Assert.Single(scope.SubtreeMemberships).ItemId);
		// Version 3 is not the listed version, so the same item is not an exact match there.
		Assert.False((await store.GetPreviewScopeAsync(assignment.AssignmentId, "web", item, "en", 3))!.ExactItemMatch);

		// Deleting decisions by store, item id and language, with no version given, removes the
		// decision stored with a null version.
		await store.DeleteDecisionsForItemsAsync(review.ReviewId, new[] { new CollectionItem { Store = "web", ItemId = item, Language = "en" } });
		Assert.Empty(await store.GetDecisionsForAssignmentAsync(assignment.AssignmentId));
		// Deleting the review also leaves no assignments for it.
		await store.DeleteReviewAsync(review.ReviewId);
		Assert.Null(await store.GetReviewAsync(review.ReviewId));
		Assert.Empty(await store.GetAssignmentsAsync(review.ReviewId));
	}
}
