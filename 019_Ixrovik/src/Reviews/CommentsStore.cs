/*
 * Persists review comments and their tag rows in SQL Server through ADO.NET, and reads them back
 * as single lookups, per-item listings, a recent-activity feed and review counts. The comment
 * writer saves the row with a MERGE and then passes its RelatedItems to UpdateCommentTagsAsync,
 * which replaces the tag rows inside one transaction. Readers map rows through ReadComment. Every
 * listing path except GetLatestCommentsAsync attaches each comment's tags with one extra query per
 * comment. The two count methods write item ids and languages straight into the SQL text,
 * expanding items flagged IncludeSubitems through a Descendants table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Ixrovik.Reviews
{
    /// <summary>
    /// Stores comments in [Ixrovik.Comments] and their related items in [Ixrovik.CommentTags]. Each
    /// public method opens its own connection, so two calls never share a transaction.
    /// </summary>
    public class CommentsStore
    {
        /// <summary>
        /// This is the only state the class keeps. Each method builds a fresh SqlConnection from it
        /// and disposes it before returning, so no connection is held between calls.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// The string is stored as given and not checked. A bad value shows up only when a method
        /// first opens a connection.
        /// </summary>
        public CommentsStore(string connectionString)
        {
            _connectionString = connectionString;
        }

        // Create or update a comment in the SQL table
        public async Task CreateOrUpdateCommentAsync(Comment comment)
        {
            // An empty Id marks a new comment. A fresh Guid is assigned and written back onto the
            // caller's object, so after the call comment.Id holds the key the MERGE used.
            if (comment.Id == Guid.Empty)
            {
                comment.Id = Guid.NewGuid();
            }

            // Ensure Created date is within SQL Server DATETIME range
            if (comment.Created == default(DateTime) || 
                comment.Created < new DateTime(1753, 1, 1) || 
                comment.Created > new DateTime(9999, 12, 31))
            {
                // Example: a comment built without setting Created holds DateTime.MinValue (year
                // 1), which is below 1753. It is stamped with the current UTC time, and the
                // caller's object sees the new value too.
                comment.Created = DateTime.UtcNow;
            }

            // The MERGE matches on Id alone: an existing row is overwritten column by column,
            // otherwise a new row is inserted. FieldValue appears only in the INSERT branch, so
            // updating an existing comment keeps whatever FieldValue was stored when it was first
            // created.
            using (var connection = new SqlConnection(_connectionString))
            {
                using (var command = new SqlCommand(
                    @"
MERGE INTO [Ixrovik.Comments] AS Target
USING (SELECT @Id AS Id) AS Source
ON Target.Id = Source.Id
WHEN MATCHED THEN
    UPDATE SET
        MainItemId = @MainItemId,
        Language = @Language,
        Version = @Version,
        ItemId = @ItemId,
        FieldId = @FieldId,
        ParentCommentId = @ParentCommentId,
        RangeStart = @RangeStart,
        RangeEnd = @RangeEnd,
        Author = @Author,
        AuthorDisplayName = @AuthorDisplayName,  -- Renamed to AuthorDisplayName
        Created = @Created,
        [Text] = @Text,
        IsResolved = @IsResolved,
        ResolvedBy = @ResolvedBy,
        ResolvedDate = @ResolvedDate,
        Tags = @Tags
WHEN NOT MATCHED THEN
    INSERT (Id, MainItemId, Language, Version, ItemId, FieldId, FieldValue, ParentCommentId, RangeStart, RangeEnd, Author, AuthorDisplayName, Created, [Text], IsResolved, ResolvedBy, ResolvedDate, Tags)
    VALUES (@Id, @MainItemId, @Language, @Version, @ItemId, @FieldId, @FieldValue, @ParentCommentId, @RangeStart, @RangeEnd, @Author, @AuthorDisplayName, @Created, @Text, @IsResolved, @ResolvedBy, @ResolvedDate, @Tags);", 
                    connection))
                {
                    // AddWithValue takes each SQL type from the CLR value. Optional members are
                    // mapped to DBNull.Value because a plain null would leave the parameter
                    // without a value and the command would fail.
                    command.Parameters.AddWithValue("@Id", comment.Id);
                    command.Parameters.AddWithValue("@MainItemId", comment.MainItemId);
                    // Language is passed as is, with no DBNull fallback. ReadComment later reads
                    // it with GetString and no null check, so callers are expected to supply it.
                    command.Parameters.AddWithValue("@Language", comment.Language);
                    command.Parameters.AddWithValue("@Version", comment.Version);
                    command.Parameters.AddWithValue("@ItemId", (object)comment.ItemId);
                    command.Parameters.AddWithValue("@FieldId", comment.FieldId != null ? (object)comment.FieldId.Value : DBNull.Value);
                    command.Parameters.AddWithValue("@FieldValue", (object)comment.FieldValue ?? DBNull.Value);
                    command.Parameters.AddWithValue("@ParentCommentId", comment.ParentCommentId != null ? (object)comment.ParentCommentId.Value : DBNull.Value);
                    command.Parameters.AddWithValue("@RangeStart", comment.RangeStart != null ? (object)comment.RangeStart.Value : DBNull.Value);
                    command.Parameters.AddWithValue("@RangeEnd", comment.RangeEnd != null ? (object)comment.RangeEnd.Value : DBNull.Value);
                    command.Parameters.AddWithValue("@Author", (object)comment.Author ?? DBNull.Value);
                    command.Parameters.AddWithValue("@AuthorDisplayName", (object)comment.AuthorDisplayName ?? DBNull.Value);
                    command.Parameters.AddWithValue("@Created", comment.Created);

                    // Text is also passed without a fallback, unlike the optional members around
                    // it, and ReadComment reads it without a null check.
                    command.Parameters.AddWithValue("@Text", comment.Text);
                    command.Parameters.AddWithValue("@IsResolved", comment.IsResolved);
                    
                    // Ensure ResolvedBy is NULL if empty
                    if (String.IsNullOrWhiteSpace(comment.ResolvedBy))
                        command.Parameters.AddWithValue("@ResolvedBy", DBNull.Value);
                    else
                        command.Parameters.AddWithValue("@ResolvedBy", comment.ResolvedBy);
                    
                    // Ensure ResolvedDate is within SQL Server DATETIME range or NULL
                    if (comment.ResolvedDate == null || 
                        comment.ResolvedDate == default(DateTime) ||
                        comment.ResolvedDate < new DateTime(1753, 1, 1) || 
                        comment.ResolvedDate > new DateTime(9999, 12, 31))
                        command.Parameters.AddWithValue("@ResolvedDate", DBNull.Value);
                    else
                        command.Parameters.AddWithValue("@ResolvedDate", comment.ResolvedDate.Value);
                    
                    // Tags is stored as one column value on the Comments row. It is separate from
                    // the CommentTags rows written after the MERGE.
                    command.Parameters.AddWithValue("@Tags", (object)comment.Tags ?? DBNull.Value);

                    // The connection opens only after every parameter is set. The MERGE runs as a
                    // single statement outside any explicit transaction, so it is committed before
                    // the tag step starts.
                    await connection.OpenAsync();
                    await command.ExecuteNonQueryAsync();
                }
            }

            // Store the related items in Ixrovik.CommentTags
            if (comment.RelatedItems != null)
            {
                // This runs on a separate connection after the MERGE has finished, so a failure
                // while writing tags leaves the comment row saved. A null RelatedItems skips this
                // step and keeps the existing tags, while an empty list still runs the delete and
                // clears them. Each item is copied into a new CommentRelatedItem, and
                // comment.Author becomes the CreatedBy fallback for items that have none.
                await UpdateCommentTagsAsync(comment.Id, comment.RelatedItems.Select(ri => new CommentRelatedItem
                {
                    ItemId = ri.ItemId,
                    Created = ri.Created,
                    CreatedBy = ri.CreatedBy
                }).ToList(), comment.Author);
            }
        }

        // Get a comment by its ID from the SQL table
        public async Task<Comment> GetCommentByIdAsync(Guid commentId)
        {
            // Returns the comment with its tags, or null when no row has that Id.
            using (var connection = new SqlConnection(_connectionString))
            {
                using (var command = new SqlCommand(
                    @"
            SELECT Id, MainItemId, Language, Version, ItemId, FieldId, FieldValue, ParentCommentId, RangeStart, RangeEnd, Author, AuthorDisplayName, Created, [Text], IsResolved, ResolvedBy, ResolvedDate, Tags
            FROM [Ixrovik.Comments] WITH (NOLOCK)
            WHERE Id = @Id",
                    connection))
                {
                    command.Parameters.AddWithValue("@Id", commentId);

                    await connection.OpenAsync();

                    // SingleRow matches the lookup by Id, where only the first row is read.
                    using (var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow))
                    {
                        if (await reader.ReadAsync())
                        {
                            // ReadComment maps the row. The tag lookup that follows opens its own
                            // connection while this reader is still open.
                            var comment = ReadComment(reader);
                            
                            // Load RelatedItems from Ixrovik.CommentTags
                            comment.RelatedItems = await GetCommentRelatedItemsAsync(comment.Id);
                            
                            return comment;
                        }
                    }
                }
            }

            return null; // Return null if no comment found
        }

        // Get comments by main item ID and language from the SQL table
        public async Task<IEnumerable<Comment>> GetCommentsByMainItemIdAndLanguageAsync(Guid mainItemId, string language, int version, Guid? reviewId = null, bool shareCommentsAndSuggestions = false)
        {
            // The SQL text is chosen before any connection opens. Both forms bind @MainItemId,
            // @Language and @Version and sort newest first. In the review form the join condition
            // references only @ReviewId, so it pulls that one review row; if no review has that
            // id, the inner join returns no comments at all. Example: for a review created at
            // 10:00, a comment created at 10:00 is kept and one from 09:59 is dropped.
            string query;
            
            // If reviewId exists and shareCommentsAndSuggestions is false, only return comments from that specific review period
            if (reviewId.HasValue && !shareCommentsAndSuggestions)
            {
                // Join with Reviews to get the review creation date and filter comments created on or after it
                query = @"
            SELECT c.Id, c.MainItemId, c.Language, c.Version, c.ItemId, c.FieldId, c.FieldValue, c.ParentCommentId, c.RangeStart, c.RangeEnd, c.Author, c.AuthorDisplayName, c.Created, c.[Text], c.IsResolved, c.ResolvedBy, c.ResolvedDate, c.Tags
            FROM  [Ixrovik.Comments] c WITH (NOLOCK)
            INNER JOIN [Ixrovik.Reviews] r WITH (NOLOCK) ON r.ReviewId = @ReviewId
            WHERE c.MainItemId = @MainItemId AND c.Language = @Language AND c.Version = @Version
              AND c.Created >= r.CreatedAt
            ORDER BY c.Created DESC";
            }
            else
            {
                // Shared mode or no review - return all comments for this item/language/version
                query = @"
            SELECT Id, MainItemId, Language, Version, ItemId, FieldId, FieldValue, ParentCommentId, RangeStart, RangeEnd, Author, AuthorDisplayName, Created, [Text], IsResolved, ResolvedBy, ResolvedDate, Tags
            FROM  [Ixrovik.Comments] WITH (NOLOCK)
            WHERE MainItemId = @MainItemId AND Language = @Language AND Version = @Version ORDER BY Created DESC";
            }

            var comments = new List<Comment>();

            using (var connection = new SqlConnection(_connectionString))
            {
                using (var command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@MainItemId", mainItemId);
                    command.Parameters.AddWithValue("@Language", language);
                    command.Parameters.AddWithValue("@Version", version);
                    
                    // @ReviewId is added whenever reviewId has a value, even in shared mode where
                    // the chosen SQL never references it. SQL Server ignores a declared parameter
                    // that the statement does not use.
                    if (reviewId.HasValue)
                    {
                        command.Parameters.AddWithValue("@ReviewId", reviewId.Value);
                    }

                    await connection.OpenAsync();

                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var comment = ReadComment(reader);
                            comments.Add(comment);
                        }
                    }
                }
            }

            // Load RelatedItems from Ixrovik.CommentTags for each comment
            foreach (var comment in comments)
            {
                // Tags are loaded only after the reader and connection are disposed. Each comment
                // gets its own query and connection, so N comments cost N extra round trips.
                comment.RelatedItems = await GetCommentRelatedItemsAsync(comment.Id);
            }

            return comments;
        }

        /// <summary>
        /// Returns at most take comments created at or after since, newest first. No tag lookup is
        /// made, so RelatedItems stays as Comment initializes it. A take of 0 yields an empty list.
        /// </summary>
        public async Task<IEnumerable<Comment>> GetLatestCommentsAsync(DateTime since, int take)
        {
            var comments = new List<Comment>();
            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(@"
SELECT TOP (@Take)
       Id, MainItemId, Language, Version, ItemId, FieldId, FieldValue, ParentCommentId, RangeStart, RangeEnd,
       Author, AuthorDisplayName, Created, [Text], IsResolved, ResolvedBy, ResolvedDate, Tags
FROM [Ixrovik.Comments] WITH (NOLOCK)
WHERE Created >= @Since
ORDER BY Created DESC", connection))
            {
                // since is compared with Created as stored. The writer stamps missing or
                // out-of-range dates with DateTime.UtcNow, so a UTC value lines up with those
                // stamps.
                command.Parameters.AddWithValue("@Since", since);
                command.Parameters.AddWithValue("@Take", take);

                await connection.OpenAsync();
                using (var reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var comment = ReadComment(reader);
                        comments.Add(comment);
                    }
                }
            }
            return comments;
        }

        // Helper method to read a comment from the database
        private static Comment ReadComment(SqlDataReader reader)
        {
            // Every column is looked up by name, so this works with any of the class's SELECTs
            // that list all eighteen columns, whatever their order or table alias. Columns read
            // without IsDBNull must hold values, because the typed getters throw on NULL. A NULL
            // ResolvedDate comes back as default(DateTime), not null. Writing that comment again
            // sends NULL back, because the writer treats default(DateTime) as absent.
            return new Comment
            {
                Id = reader.GetGuid(reader.GetOrdinal("Id")),
                MainItemId = reader.GetGuid(reader.GetOrdinal("MainItemId")),
                Language = reader.GetString(reader.GetOrdinal("Language")),
                Version = reader.GetInt32(reader.GetOrdinal("Version")),
                ItemId = reader.GetGuid(reader.GetOrdinal("ItemId")),
                FieldId = reader.IsDBNull(reader.GetOrdinal("FieldId")) ? (Guid?)null : reader.GetGuid(reader.GetOrdinal("FieldId")),
                FieldValue = reader.IsDBNull(reader.GetOrdinal("FieldValue")) ? null : reader.GetString(reader.GetOrdinal("FieldValue")),
                ParentCommentId = reader.IsDBNull(reader.GetOrdinal("ParentCommentId")) ? (Guid?)null : reader.GetGuid(reader.GetOrdinal("ParentCommentId")),
                RangeStart = reader.IsDBNull(reader.GetOrdinal("RangeStart")) ? (int?)null : reader.GetInt32(reader.GetOrdinal("RangeStart")),
                RangeEnd = reader.IsDBNull(reader.GetOrdinal("RangeEnd")) ? (int?)null : reader.GetInt32(reader.GetOrdinal("RangeEnd")),
                Author = reader.GetString(reader.GetOrdinal("Author")),
                AuthorDisplayName = reader.IsDBNull(reader.GetOrdinal("AuthorDisplayName")) ? null : reader.GetString(reader.GetOrdinal("AuthorDisplayName")),
                Created = reader.GetDateTime(reader.GetOrdinal("Created")),

                Text = reader.GetString(reader.GetOrdinal("Text")),
                IsResolved = reader.GetBoolean(reader.GetOrdinal("IsResolved")),
                ResolvedBy = reader.IsDBNull(reader.GetOrdinal("ResolvedBy")) ? null : reader.GetString(reader.GetOrdinal("ResolvedBy")),
                ResolvedDate = reader.IsDBNull(reader.GetOrdinal("ResolvedDate")) ? default(DateTime) : reader.GetDateTime(reader.GetOrdinal("ResolvedDate")),
                Tags = reader.IsDBNull(reader.GetOrdinal("Tags")) ? null : reader.GetString(reader.GetOrdinal("Tags"))
            };
        }

        /// <summary>
        /// Removes only the Comments row with that Id. An unknown Id affects no rows and raises no
        /// error. This statement does not touch CommentTags rows.
        /// </summary>
        public async Task DeleteCommentAsync(Guid commentId)
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                using (var command = new SqlCommand(
                    @"
DELETE FROM [Ixrovik.Comments]
WHERE Id = @Id", 
                    connection))
                {
                    command.Parameters.AddWithValue("@Id", commentId);

                    await connection.OpenAsync();
                    await command.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// Writes the same CommentTags rows, under the same rules, as UpdateCommentTagsAsync. It
        /// deletes every tag of the comment and inserts one row per item inside one transaction, so
        /// the whole replacement is committed or none of it.
        /// </summary>
        public async Task UpdateCommentRelatedItemsAsync(Guid commentId, List<CommentRelatedItem> relatedItems, string createdBy)
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                // The connection must be open before BeginTransaction. Every command below is
                // given the transaction, which SqlClient requires for commands on a connection
                // that has a pending local transaction.
                await connection.OpenAsync();
                
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        // Delete existing related items for this comment
                        using (var deleteCommand = new SqlCommand(
                            "DELETE FROM [Ixrovik.CommentTags] WHERE CommentId = @CommentId",
                            connection, transaction))
                        {
                            deleteCommand.Parameters.AddWithValue("@CommentId", commentId);
                            await deleteCommand.ExecuteNonQueryAsync();
                        }
                        
                        // Insert new related items
                        if (relatedItems != null && relatedItems.Any())
                        {
                            // Each item is sent as its own INSERT inside the transaction. Repeated
                            // ItemIds in the list are sent as separate inserts.
                            foreach (var item in relatedItems)
                            {
                                using (var insertCommand = new SqlCommand(
                                    @"
INSERT INTO [Ixrovik.CommentTags] (CommentId, ItemId, Created, CreatedBy)
VALUES (@CommentId, @ItemId, @Created, @CreatedBy)",
                                    connection, transaction))
                                {
                                    insertCommand.Parameters.AddWithValue("@CommentId", commentId);
                                    insertCommand.Parameters.AddWithValue("@ItemId", item.ItemId);
                                    
                                    // Ensure Created date is within SQL Server DATETIME range
                                    var createdDate = item.Created;
                                    if (createdDate == default(DateTime) || 
                                        createdDate < new DateTime(1753, 1, 1) || 
                                        createdDate > new DateTime(9999, 12, 31))
                                    {
                                        // This applies the same range rule as the comment's
                                        // Created, item by item: an unset or out-of-range date
                                        // becomes the current UTC time.
                                        createdDate = DateTime.UtcNow;
                                    }
                                    
                                    insertCommand.Parameters.AddWithValue("@Created", createdDate);
                                    // The item's own CreatedBy wins, and a null or empty value
                                    // falls back to the createdBy argument. Example: an item with
                                    // CreatedBy "" and createdBy "editor" stores "editor".
                                    insertCommand.Parameters.AddWithValue("@CreatedBy", 
                                        !string.IsNullOrEmpty(item.CreatedBy) ? item.CreatedBy : createdBy);
                                    
                                    await insertCommand.ExecuteNonQueryAsync();
                                }
                            }
                        }
                        
                        // Reached only after the delete and every insert have succeeded.
                        transaction.Commit();
                    }
                    catch
                    {
                        // Any exception from the delete or an insert undoes both, so the previous
                        // tags remain. throw rethrows the original exception to the caller.
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Reads a comment's tag rows newest first. An unknown comment id yields an empty list,
        /// never null.
        /// </summary>
        public async Task<List<CommentRelatedItem>> GetCommentRelatedItemsAsync(Guid commentId)
        {
            var relatedItems = new List<CommentRelatedItem>();
            
            using (var connection = new SqlConnection(_connectionString))
            {
                using (var command = new SqlCommand(
                    @"
SELECT ItemId, Created, CreatedBy
FROM [Ixrovik.CommentTags] WITH (NOLOCK)
WHERE CommentId = @CommentId
ORDER BY Created DESC",
                    connection))
                {
                    command.Parameters.AddWithValue("@CommentId", commentId);
                    
                    await connection.OpenAsync();
                    
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var item = new CommentRelatedItem
                            {
                                ItemId = reader.GetGuid(reader.GetOrdinal("ItemId")),
                                Created = reader.GetDateTime(reader.GetOrdinal("Created")),
                                CreatedBy = reader.GetString(reader.GetOrdinal("CreatedBy"))
                            };
                            relatedItems.Add(item);
                        }
                    }
                }
            }
            
            return relatedItems;
        }

        /// <summary>
        /// Finds comments that carry itemId as a tag. DISTINCT returns a comment once even when it
        /// has the same item tagged in several rows, since the join would otherwise repeat it once
        /// per matching tag row.
        /// </summary>
        public async Task<List<Comment>> GetCommentsByRelatedItemAsync(Guid itemId)
        {
            var comments = new List<Comment>();
            
            using (var connection = new SqlConnection(_connectionString))
            {
                using (var command = new SqlCommand(
                    @"
SELECT DISTINCT c.Id, c.MainItemId, c.Language, c.Version, c.ItemId, c.FieldId, c.FieldValue,
       c.ParentCommentId, c.RangeStart, c.RangeEnd, c.Author, c.AuthorDisplayName, c.Created, c.[Text],
       c.IsResolved, c.ResolvedBy, c.ResolvedDate, c.Tags
FROM [Ixrovik.Comments] c WITH (NOLOCK)
INNER JOIN [Ixrovik.CommentTags] ct WITH (NOLOCK) ON c.Id = ct.CommentId
WHERE ct.ItemId = @ItemId
ORDER BY c.Created DESC",
                    connection))
                {
                    command.Parameters.AddWithValue("@ItemId", itemId);
                    
                    await connection.OpenAsync();
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var comment = ReadComment(reader);
                            comments.Add(comment);
                        }
                    }
                }
            }
            
            // Load RelatedItems for each comment
            foreach (var comment in comments)
            {
                // Each comment gets its full tag set here, not only the tag that matched itemId.
                comment.RelatedItems = await GetCommentRelatedItemsAsync(comment.Id);
            }
            
            return comments;
        }

        /// <summary>
        /// Delegates to GetCommentsByMainItemIdAndLanguageAsync with the same arguments. It then
        /// reads each comment's tags again and replaces the RelatedItems that call already set with
        /// a fresh list.
        /// </summary>
        public async Task<IEnumerable<Comment>> GetCommentsByMainItemIdAndLanguageWithRelatedItemsAsync(Guid mainItemId, string language, int version, Guid? reviewId = null, bool shareCommentsAndSuggestions = false)
        {
            var comments = (await GetCommentsByMainItemIdAndLanguageAsync(mainItemId, language, version, reviewId, shareCommentsAndSuggestions)).ToList();
            
            // Load RelatedItems for each comment
            foreach (var comment in comments)
            {
                comment.RelatedItems = await GetCommentRelatedItemsAsync(comment.Id);
            }
            
            return comments;
        }

        /// <summary>
        /// CreateOrUpdateCommentAsync calls this after its MERGE. The comment's whole tag set is
        /// replaced in one transaction: the delete and all inserts commit together or roll back
        /// together.
        /// </summary>
        public async Task UpdateCommentTagsAsync(Guid commentId, List<CommentRelatedItem> tagItems, string createdBy)
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync();
                
                // BeginTransaction needs the connection opened above. Both command kinds below are
                // bound to this transaction.
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        // Delete existing tags for this comment
                        using (var deleteCommand = new SqlCommand(
                            "DELETE FROM [Ixrovik.CommentTags] WHERE CommentId = @CommentId",
                            connection, transaction))
                        {
                            deleteCommand.Parameters.AddWithValue("@CommentId", commentId);
                            await deleteCommand.ExecuteNonQueryAsync();
                        }
                        
                        // Insert new tags
                        if (tagItems != null && tagItems.Any())
                        {
                            foreach (var tag in tagItems)
                            {
                                using (var insertCommand = new SqlCommand(
                                    @"
INSERT INTO [Ixrovik.CommentTags] (CommentId, ItemId, Created, CreatedBy)
VALUES (@CommentId, @ItemId, @Created, @CreatedBy)",
                                    connection, transaction))
                                {
                                    insertCommand.Parameters.AddWithValue("@CommentId", commentId);
                                    insertCommand.Parameters.AddWithValue("@ItemId", tag.ItemId);
                                    
                                    // Ensure Created date is within SQL Server DATETIME range
                                    var createdDate = tag.Created;
                                    if (createdDate == default(DateTime) || 
                                        createdDate < new DateTime(1753, 1, 1) || 
                                        createdDate > new DateTime(9999, 12, 31))
                                    {
                                        // An unset or out-of-range Created becomes the current UTC
                                        // time, item by item. Example: a tag built without a date
                                        // (year 1) is stored with the time of this call.
                                        createdDate = DateTime.UtcNow;
                                    }
                                    
                                    insertCommand.Parameters.AddWithValue("@Created", createdDate);
                                    // The tag's own CreatedBy wins. A null or empty value falls
                                    // back to createdBy, which CreateOrUpdateCommentAsync passes
                                    // as the comment's Author.
                                    insertCommand.Parameters.AddWithValue("@CreatedBy", 
                                        !string.IsNullOrEmpty(tag.CreatedBy) ? tag.CreatedBy : createdBy);
                                    
                                    await insertCommand.ExecuteNonQueryAsync();
                                }
                            }
                        }
                        
                        // Reached only after the delete and every insert have succeeded.
                        transaction.Commit();
                    }
                    catch
                    {
                        // Rolling back restores the tags that existed before the delete. The
                        // original exception is rethrown unchanged.
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Runs the same query and mapping as GetCommentRelatedItemsAsync: one comment's tag rows,
        /// newest first, or an empty list when there are none.
        /// </summary>
        public async Task<List<CommentRelatedItem>> GetCommentTagsAsync(Guid commentId)
        {
            var tagItems = new List<CommentRelatedItem>();
            
            using (var connection = new SqlConnection(_connectionString))
            {
                using (var command = new SqlCommand(
                    @"
SELECT ItemId, Created, CreatedBy
FROM [Ixrovik.CommentTags] WITH (NOLOCK)
WHERE CommentId = @CommentId
ORDER BY Created DESC",
                    connection))
                {
                    command.Parameters.AddWithValue("@CommentId", commentId);
                    
                    await connection.OpenAsync();
                    
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var item = new CommentRelatedItem
                            {
                                ItemId = reader.GetGuid(reader.GetOrdinal("ItemId")),
                                Created = reader.GetDateTime(reader.GetOrdinal("Created")),
                                CreatedBy = reader.GetString(reader.GetOrdinal("CreatedBy"))
                            };
                            tagItems.Add(item);
                        }
                    }
                }
            }
            
            return tagItems;
        }

        /// <summary>
        /// Returns one number: the distinct comments whose MainItemId and Language match any of the
        /// review's item/language pairs, after the optional language and date filters. A null or
        /// empty collection returns 0 without opening a connection.
        /// </summary>
        public async Task<int> GetCommentCountForReviewItemsAsync(IEnumerable<Ixrovik.Services.CollectionItem> collectionItems, List<string> languages, DateTime? reviewCreatedAt = null)
        {
            if (collectionItems == null || !collectionItems.Any())
                return 0;

            var itemsList = collectionItems.ToList();
            if (!itemsList.Any())
                return 0;

            // Build the SQL query to count comments for all review items in one go
            var query = BuildCommentCountQuery(itemsList, languages, reviewCreatedAt.HasValue);
            
            // Only the date is sent as a parameter. Item ids and languages are already part of the
            // SQL text the builder returned.
            using (var connection = new SqlConnection(_connectionString))
            {
                using (var command = new SqlCommand(query, connection))
                {
                    // Add review creation date parameter if filtering by it
                    if (reviewCreatedAt.HasValue)
                    {
                        // Added only when the builder was told to include the date filter, so the
                        // parameter and the @ReviewCreatedAt reference in the SQL stay in step.
                        command.Parameters.AddWithValue("@ReviewCreatedAt", reviewCreatedAt.Value);
                    }
                    
                    await connection.OpenAsync();
                    var result = await command.ExecuteScalarAsync();
                    // ExecuteScalar reads the first column of the first row. A null or DBNull
                    // result is reported as 0.
                    return result != null && result != DBNull.Value ? Convert.ToInt32(result) : 0;
                }
            }
        }

        /// <summary>
        /// Returns counts keyed by item and language. For items flagged IncludeSubitems the keys
        /// hold the expanded descendant ids, not the collection item's own id. Pairs with no
        /// matching comments still appear, with a count of 0.
        /// </summary>
        public async Task<Dictionary<string, int>> GetCommentCountsPerItemAsync(IEnumerable<Ixrovik.Services.CollectionItem> collectionItems, List<string> languages, DateTime? reviewCreatedAt = null)
        {
            var result = new Dictionary<string, int>();
            
            if (collectionItems == null || !collectionItems.Any())
                return result;

            var itemsList = collectionItems.ToList();
            if (!itemsList.Any())
                return result;

            // Build the SQL query to count comments for each collection item
            var query = BuildCommentCountPerItemQuery(itemsList, languages, reviewCreatedAt.HasValue);
            
            using (var connection = new SqlConnection(_connectionString))
            {
                using (var command = new SqlCommand(query, connection))
                {
                    // Add review creation date parameter if filtering by it
                    if (reviewCreatedAt.HasValue)
                    {
                        command.Parameters.AddWithValue("@ReviewCreatedAt", reviewCreatedAt.Value);
                    }
                    
                    await connection.OpenAsync();
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var itemId = reader.GetGuid(reader.GetOrdinal("ItemId"));
                            var language = reader.GetString(reader.GetOrdinal("Language"));
                            var count = reader.GetInt32(reader.GetOrdinal("CommentCount"));
                            
                            // Guid.ToString uses the default hyphenated format, so the key already
                            // contains hyphens before the one added here. Callers must build the
                            // key the same way rather than split it on '-'. Example: language "en"
                            // gives the Guid text followed by "-en".
                            var key = $"{itemId}-{language}";
                            // Indexer assignment overwrites rather than throws if the same key
                            // arrives twice.
                            result[key] = count;
                        }
                    }
                }
            }
            
            return result;
        }

        /// <summary>
        /// Splits the items into those counted on their own and those whose descendants are
        /// counted. It builds an optional language IN filter and date filter, then returns one of
        /// three SQL texts.
        /// </summary>
        private string BuildCommentCountQuery(List<Ixrovik.Services.CollectionItem> items, List<string> languages, bool filterByReviewDate)
        {
            var directItems = items.Where(i => !i.IncludeSubitems).ToList();
            var descendantItems = items.Where(i => i.IncludeSubitems).ToList();
            
            // Build language filter
            var languageFilter = "";
            // No filter is added when languages is null, empty or contains "*". Otherwise each
            // value is quoted with its single quotes doubled: ["en", "o'x"] gives AND c.Language
            // IN ('en','o''x'). The filter applies on top of each item's own language, so an item
            // in "de" counts nothing when languages is ["en"].
            if (languages != null && languages.Any() && !languages.Contains("*"))
            {
                var languageList = string.Join(",", languages.Select(l => $"'{l.Replace("'", "''")}'"));
                languageFilter = $"AND c.Language IN ({languageList})";
            }
            
            // Build date filter
            var dateFilter = filterByReviewDate ? "AND c.Created >= @ReviewCreatedAt" : "";
            
            // Descendant expansion reads the Descendants table and gives every descendant the
            // collection item's language. UNION merges the direct and expanded pairs and drops
            // duplicate pairs, and COUNT(DISTINCT c.Id) counts each comment once.
            if (descendantItems.Any())
            {
                // Query includes descendants
                var directItemsValues = directItems.Any() ? 
                    string.Join(",", directItems.Select(i => $"('{i.ItemId}', '{i.Language.Replace("'", "''")}')")) :
                    "('00000000-0000-0000-0000-000000000000', '')"; // Dummy row that won't match
                // Each item becomes a ('id', 'language') row of a VALUES table. The id is written
                // as text and CAST to uniqueidentifier inside the SQL.
                var descendantItemsValues = string.Join(",", descendantItems.Select(i => $"('{i.ItemId}', '{i.Language.Replace("'", "''")}')"));
                
                // When there are no direct items, the first UNION branch is a SELECT with WHERE
                // 1=0, which yields no rows. ReviewItems then holds only the expanded descendant
                // pairs.
                return $@"
WITH ReviewItems AS (
    -- Direct items without descendants
    {(directItems.Any() ? $@"SELECT CAST(ItemId AS uniqueidentifier) AS ItemId, Language
    FROM (VALUES {directItemsValues}) AS DirectItems(ItemId, Language)" : 
    @"SELECT CAST('00000000-0000-0000-0000-000000000000' AS uniqueidentifier) AS ItemId, '' AS Language WHERE 1=0")}
    
    UNION
    
    -- Items with descendants
    SELECT d.Descendant AS ItemId, ci.Language
    FROM (VALUES {descendantItemsValues}) AS CollectionItems(ItemId, Language)
    CROSS APPLY (
        SELECT Descendant FROM Descendants WHERE Ancestor = CAST(CollectionItems.ItemId AS uniqueidentifier)
    ) d
    CROSS APPLY (SELECT Language FROM (VALUES (CollectionItems.Language)) AS L(Language)) ci
)
SELECT COUNT(DISTINCT c.Id) AS CommentCount
FROM ReviewItems
INNER JOIN [Ixrovik.Comments] c ON c.MainItemId = ReviewItems.ItemId AND c.Language = ReviewItems.Language
WHERE ReviewItems.ItemId != CAST('00000000-0000-0000-0000-000000000000' AS uniqueidentifier) {languageFilter} {dateFilter}";
            }
            else
            {
                // No descendants - simple query
                if (!directItems.Any())
                    return "SELECT 0 AS CommentCount";
                    
                // Reached only with at least one direct item. With no items at all, the constant
                // query above returns a single 0 row, so ExecuteScalar still gets a count.
                var allItemsValues = string.Join(",", directItems.Select(i => $"('{i.ItemId}', '{i.Language.Replace("'", "''")}')"));
                
                // The inner join keeps only pairs that have comments, and the language and date
                // filters sit in WHERE. The result is therefore one total row.
                return $@"
SELECT COUNT(DISTINCT c.Id) AS CommentCount
FROM (VALUES {allItemsValues}) AS ReviewItems(ItemId, Language)
INNER JOIN [Ixrovik.Comments] c ON c.MainItemId = CAST(ReviewItems.ItemId AS uniqueidentifier) AND c.Language = ReviewItems.Language
WHERE 1=1 {languageFilter} {dateFilter}";
            }
        }

        /// <summary>
        /// Uses the same item split and filters as BuildCommentCountQuery, but returns one row per
        /// item/language pair with its count.
        /// </summary>
        private string BuildCommentCountPerItemQuery(List<Ixrovik.Services.CollectionItem> items, List<string> languages, bool filterByReviewDate)
        {
            var directItems = items.Where(i => !i.IncludeSubitems).ToList();
            var descendantItems = items.Where(i => i.IncludeSubitems).ToList();
            
            // Build language filter
            var languageFilter = "";
            if (languages != null && languages.Any() && !languages.Contains("*"))
            {
                var languageList = string.Join(",", languages.Select(l => $"'{l.Replace("'", "''")}'"));
                languageFilter = $"AND c.Language IN ({languageList})";
            }
            
            // Build date filter
            var dateFilter = filterByReviewDate ? "AND c.Created >= @ReviewCreatedAt" : "";
            
            // Here the language and date filters sit in the LEFT JOIN's ON clause rather than in
            // WHERE. A pair whose comments are all filtered out still yields a row with
            // CommentCount 0, because COUNT(DISTINCT c.Id) ignores the NULL ids the outer join
            // produces.
            if (descendantItems.Any())
            {
                // Query includes descendants
                var directItemsValues = directItems.Any() ? 
                    string.Join(",", directItems.Select(i => $"('{i.ItemId}', '{i.Language.Replace("'", "''")}')")) :
                    "('00000000-0000-0000-0000-000000000000', '')"; // Dummy row that won't match
                // Descendant rows are written the same way as the direct rows. The Descendants
                // table expands each one using the item's language.
                var descendantItemsValues = string.Join(",", descendantItems.Select(i => $"('{i.ItemId}', '{i.Language.Replace("'", "''")}')"));
                
                // GROUP BY on the merged pairs yields exactly one row per item/language pair,
                // which keeps the dictionary keys unique.
                return $@"
WITH ReviewItems AS (
    -- Direct items without descendants
    {(directItems.Any() ? $@"SELECT CAST(ItemId AS uniqueidentifier) AS ItemId, Language
    FROM (VALUES {directItemsValues}) AS DirectItems(ItemId, Language)" : 
    @"SELECT CAST('00000000-0000-0000-0000-000000000000' AS uniqueidentifier) AS ItemId, '' AS Language WHERE 1=0")}
    
    UNION
    
    -- Items with descendants
    SELECT d.Descendant AS ItemId, ci.Language
    FROM (VALUES {descendantItemsValues}) AS CollectionItems(ItemId, Language)
    CROSS APPLY (
        SELECT Descendant FROM Descendants WHERE Ancestor = CAST(CollectionItems.ItemId AS uniqueidentifier)
    ) d
    CROSS APPLY (SELECT Language FROM (VALUES (CollectionItems.Language)) AS L(Language)) ci
)
SELECT ReviewItems.ItemId, ReviewItems.Language, COUNT(DISTINCT c.Id) AS CommentCount
FROM ReviewItems
LEFT JOIN [Ixrovik.Comments] c ON c.MainItemId = ReviewItems.ItemId AND c.Language = ReviewItems.Language {languageFilter} {dateFilter}
WHERE ReviewItems.ItemId != CAST('00000000-0000-0000-0000-000000000000' AS uniqueidentifier)
GROUP BY ReviewItems.ItemId, ReviewItems.Language";
            }
            else
            {
                // No descendants - simple query
                if (!directItems.Any())
                    return "SELECT CAST('00000000-0000-0000-0000-000000000000' AS uniqueidentifier) AS ItemId, '' AS Language, 0 AS CommentCount WHERE 1=0";
                    
                // Reached only with at least one direct item. With none, the query above returns
                // the same three columns and no rows, so the reader loop never runs and the
                // dictionary stays empty.
                var allItemsValues = string.Join(",", directItems.Select(i => $"('{i.ItemId}', '{i.Language.Replace("'", "''")}')"));
                
                // In this branch ReviewItems.ItemId is text from the VALUES list. It is CAST to
                // uniqueidentifier in the output so reader.GetGuid can read it, while grouping
                // still happens on the text value.
                return $@"
SELECT CAST(ReviewItems.ItemId AS uniqueidentifier) AS ItemId, ReviewItems.Language, COUNT(DISTINCT c.Id) AS CommentCount
FROM (VALUES {allItemsValues}) AS ReviewItems(ItemId, Language)
LEFT JOIN [Ixrovik.Comments] c ON c.MainItemId = CAST(ReviewItems.ItemId AS uniqueidentifier) AND c.Language = ReviewItems.Language {languageFilter} {dateFilter}
GROUP BY ReviewItems.ItemId, ReviewItems.Language";
            }
        }
    }
}
