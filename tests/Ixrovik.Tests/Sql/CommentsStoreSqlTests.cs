/*
 * Runs the comments store against the shared SQL database. A root comment and a reply are written,
 * read back, updated only by the root's author and removed together. A delete whose coordinates no
 * longer match the stored comment is refused by the database with a specific error number.
 */
using Ixrovik.Reviews;
using Xunit;

namespace Ixrovik.Tests.Sql;

[Collection("Sql")]
public sealed class CommentsStoreSqlTests
{
	private readonly SqlDatabaseFixture _db;

	public CommentsStoreSqlTests(SqlDatabaseFixture db) => _db = db;

	/// <summary>
	/// Builds a comment on a page in the web store, in English at version 1. Only a root comment,
	/// one with no parent, gets a related item; a reply gets none.
	/// </summary>
	private static Comment NewComment(Guid page, string author, string text, Guid? parent = null) => new()
	{
		MainItemStore = "web", MainItemId = page, Language = "en", Version = 1,
		TargetKind = "content", TargetStore = "web", ItemId = page, TargetLanguage = "en", TargetVersion = 1,
		Author = author, Text = text, ParentCommentId = parent,
		RelatedItems = parent == null ? new List<CommentRelatedItem> { new() { ItemId = Guid.NewGuid(), ReferenceKind = "content", Store = "web" } } : null,
	};

	[Fact]
	public async Task ACommentThreadRoundTripsOnlyItsAuthorUpdatesItAndTheTempTableDeleteTakesTheReplies()
	{
		var store = new CommentsStore(_db.ConnectionString);
		var page = Guid.NewGuid();
		var root = NewComment(page, "anna", "Please shorten the intro");
		Assert.True(await store.CreateOrUpdateCommentAsync(root, "anna"));
		var reply = NewComment(page, "ben", "Done", root.Id);
		Assert.True(await store.CreateOrUpdateCommentAsync(reply, "ben"));

		var stored = await store.GetCommentByIdAsync(root.Id);
		Assert.Equal("Please shorten the intro", stored!.Text);
		Assert.Equal("local", stored.Residence);
		Assert.Equal(root.RelatedItems[0].ItemId, Assert.Single(stored.RelatedItems).ItemId);

		// Someone else's comment is not overwritten; its author may change it.
		stored.Text = "Shorten it";
		Assert.False(await store.CreateOrUpdateCommentAsync(stored, "ben"));
		// The update by ben returns false, while the author name in a different case is accepted,
		// so the author match ignores case.
		Assert.True(await store.CreateOrUpdateCommentAsync(stored, "ANNA"));
		// The wildcard language with a null version lists both comments of the page.
		var listed = await store.GetCommentsByMainItemIdAndLanguageAsync("web", page, "*", null);
		Assert.Equal(2, listed.Count());
		Assert.Contains(listed, c => c.Text == "Shorten it");

		await store.DeleteCommentAsync(stored);
		// Deleting the root also removes the reply, and the page has no comments left.
		Assert.Null(await store.GetCommentByIdAsync(reply.Id));
		Assert.Empty(await store.GetCommentsByMainItemIdAndLanguageAsync("web", page, "en", 1));
	}

	[Fact]
	public async Task DeletingWithAnotherCoordinateStopsAtTheCustomThrow()
	{
		var store = new CommentsStore(_db.ConnectionString);
		var page = Guid.NewGuid();
		var comment = NewComment(page, "anna", "Check the date");
		Assert.True(await store.CreateOrUpdateCommentAsync(comment, "anna"));

		// Changing the version after the insert makes the delete target a version that was not
		// stored. The database raises error 51053 and the comment stays.
		comment.Version = 2;
		var refused = await Assert.ThrowsAsync<System.Data.SqlClient.SqlException>(() => store.DeleteCommentAsync(comment));

		Assert.Equal(51053, refused.Number);
		Assert.NotNull(await store.GetCommentByIdAsync(comment.Id));
	}
}
