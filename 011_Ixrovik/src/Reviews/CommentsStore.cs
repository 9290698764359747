/*
 * Stores review comments in SQL Server as two kinds of rows: local comments, which are written and
 * deleted here directly, and native rows, which mirror comments kept in an external CMS. Each
 * public method opens and disposes its own connection, and writes run in a transaction. Intent
 * transitions, listing applies, deletion records and write-throughs first lock the entry's
 * generation row and raise the generation only when something changed, so a listing read against
 * an older generation is refused as stale. Native comments move from open intents (posting,
 * uncertain) to confirmed rows, and removed ids leave tombstones. Related items live in a separate
 * tag table that is replaced along with the comment.
 */
using Ixrovik.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Ixrovik.Reviews
{
    /// <summary>
    /// The instance keeps only its connection string and optional membership service and shares no
    /// mutable state between calls. All coordination between calls happens in the database, through
    /// transactions, locks and the per-entry generation row.
    /// </summary>
    public class CommentsStore
    {
        /// <summary>
        /// Handed unchanged to each new SqlConnection; no connection stays open between calls.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Optional expander for count scopes. When it is null, ExpandCountItemsAsync validates the
        /// given items itself and refuses any request for subitems.
        /// </summary>
        private readonly CollectionMembershipService? _membership;

        /// <summary>Intent read projection: the comment columns plus the stored request and before-set.</summary>
        private const string IntentColumns = @"c.Id, c.MainItemId, c.Language, c.Version, c.ItemId, c.FieldId, c.FieldValue, c.ParentCommentId,
       c.QuoteParentComment, c.RangeStart, c.RangeEnd, c.Author, c.AuthorDisplayName, c.Created, c.[Text], c.IsResolved, c.ResolvedBy,
       c.ResolvedDate, c.Tags, c.SuggestedEditId, c.MainItemStore, c.TargetKind, c.TargetStore, c.TargetLanguage, c.TargetVersion,
       c.Residence, c.Origin, c.LocaleScope, c.ContextMainStore, c.ContextMainId, c.ContextMainLanguage, c.ContextMainVersion, c.NativeId, c.NativeParentId,
       c.NativeVersion, c.NativeState, c.NativeFieldKey, c.CmsAuthorId, c.NativeRequest, c.NativeBeforeSet";

        /// <summary>
        /// The intent projection without the two stored JSON documents. ReadComment finds columns
        /// by name, so any query it reads must select every one of these columns, in any order.
        /// </summary>
        private const string CommentColumns = @"c.Id, c.MainItemId, c.Language, c.Version, c.ItemId, c.FieldId, c.FieldValue, c.ParentCommentId,
       c.QuoteParentComment, c.RangeStart, c.RangeEnd, c.Author, c.AuthorDisplayName, c.Created, c.[Text], c.IsResolved, c.ResolvedBy,
       c.ResolvedDate, c.Tags, c.SuggestedEditId, c.MainItemStore, c.TargetKind, c.TargetStore, c.TargetLanguage, c.TargetVersion,
       c.Residence, c.Origin, c.LocaleScope, c.ContextMainStore, c.ContextMainId, c.ContextMainLanguage, c.ContextMainVersion, c.NativeId, c.NativeParentId,
       c.NativeVersion, c.NativeState, c.NativeFieldKey, c.CmsAuthorId";

        /// <summary>How long a removed native comment's id is remembered: within this window a listing that still
        /// holds the id does not bring it back. Expired rows are pruned by the listing apply itself.</summary>
        public static readonly TimeSpan TombstoneLifetime = TimeSpan.FromHours(24);

        /// <summary>Settings for the apply's JSON inputs: no renaming, no nulls omitted, ISO dates.</summary>
        private static readonly JsonSerializerSettings RowJson = new()
        {
            ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver(),
            DateFormatString = "yyyy-MM-dd'T'HH:mm:ss.fff",
            DateTimeZoneHandling = DateTimeZoneHandling.Utc
        };

        /// <summary>
        /// Only stores its arguments; nothing is validated and no connection is opened here.
        /// </summary>
        public CommentsStore(string connectionString, CollectionMembershipService? membership = null)
        {
            _connectionString = connectionString;
            _membership = membership;
        }

        /// <summary>
        /// Exposes the connection string as this mirror's identity; a null string gives the empty
        /// string instead of null.
        /// </summary>
        internal string MirrorIdentity => _connectionString ?? string.Empty;

        /// <summary>
        /// Inserts a new local comment or updates an existing one in one MERGE and answers true
        /// when exactly one row changed. An update is allowed only for a local row whose store,
        /// main item, language, version, target, item, field, parent and suggested edit are all
        /// unchanged, and whose author equals the actor ignoring case unless canOverrideOwnership
        /// is set. Every other case answers false and writes nothing. Related items, when supplied,
        /// are replaced in the same transaction.
        /// </summary>
        public async Task<bool> CreateOrUpdateCommentAsync(Comment comment, string? actor = null, bool canOverrideOwnership = false)
        {
            // Runs before any id or date is filled in, so the comment is left unchanged when this
            // check throws.
            CommentIdentity.RequireWritable(comment);

            // An empty id marks a new comment. A fresh Guid is written onto the caller's object,
            // so afterwards comment.Id names the row that was merged.
            if (comment.Id == Guid.Empty)
            {
                comment.Id = Guid.NewGuid();
            }

            // SQL Server datetime covers only the years 1753 through 9999, so a default or
            // out-of-range Created becomes the current UTC time. Because the UPDATE branch sets
            // Created, this also replaces the stored creation time on an update.
            if (comment.Created == default ||
                comment.Created < new DateTime(1753, 1, 1) ||
                comment.Created > new DateTime(9999, 12, 31))
            {
                comment.Created = DateTime.UtcNow;
            }

            using var connection = new SqlConnection(_connectionString);
            // HOLDLOCK keeps the key range for @Id locked from the match test to the write, so two
            // concurrent calls with the same new id cannot both take the insert branch. The insert
            // branch is skipped when @ParentCommentId names a row whose residence is not local, so
            // a local reply is never attached to a mirrored comment. The UPDATE never changes the
            // store, target or FieldValue columns.
            using var command = new SqlCommand(@"
MERGE INTO [Ixrovik.Comments] WITH (HOLDLOCK) AS Target
USING (SELECT @Id AS Id) AS Source
ON Target.Id = Source.Id
WHEN MATCHED AND Target.Residence = N'local' AND
    Target.MainItemStore = @MainItemStore AND Target.MainItemId = @MainItemId
    AND Target.Language = @Language AND Target.Version = @Version
    AND Target.TargetKind = @TargetKind AND Target.TargetStore = @TargetStore
    AND Target.TargetLanguage = @TargetLanguage AND Target.TargetVersion = @TargetVersion
    AND Target.ItemId = @ItemId AND (Target.FieldId = @FieldId OR (Target.FieldId IS NULL AND @FieldId IS NULL))
    AND (Target.ParentCommentId = @ParentCommentId OR (Target.ParentCommentId IS NULL AND @ParentCommentId IS NULL))
    AND (Target.SuggestedEditId = @SuggestedEditId OR (Target.SuggestedEditId IS NULL AND @SuggestedEditId IS NULL)) AND
    (@CanOverrideOwnership = 1 OR
        (Target.Author IS NOT NULL AND @Actor IS NOT NULL AND LOWER(Target.Author) = LOWER(@Actor))) THEN
    UPDATE SET
        MainItemId = @MainItemId,
        Language = @Language,
        Version = @Version,
        ItemId = @ItemId,
        FieldId = @FieldId,
        ParentCommentId = @ParentCommentId,
        QuoteParentComment = @QuoteParentComment,
        RangeStart = @RangeStart,
        RangeEnd = @RangeEnd,
        Author = @Author,
        AuthorDisplayName = @AuthorDisplayName,  -- Renamed to AuthorDisplayName
        Created = @Created,
        [Text] = @Text,
        IsResolved = @IsResolved,
        ResolvedBy = @ResolvedBy,
        ResolvedDate = @ResolvedDate,
        Tags = @Tags,
        SuggestedEditId = @SuggestedEditId
WHEN NOT MATCHED AND NOT EXISTS (SELECT 1 FROM [Ixrovik.Comments] p WHERE p.Id = @ParentCommentId AND p.Residence <> N'local') THEN
    INSERT (Id, MainItemId, Language, Version, ItemId, FieldId, FieldValue, ParentCommentId, QuoteParentComment, RangeStart, RangeEnd, Author, AuthorDisplayName, Created, [Text], IsResolved, ResolvedBy, ResolvedDate, Tags, SuggestedEditId, MainItemStore, TargetKind, TargetStore, TargetLanguage, TargetVersion)
    VALUES (@Id, @MainItemId, @Language, @Version, @ItemId, @FieldId, @FieldValue, @ParentCommentId, @QuoteParentComment, @RangeStart, @RangeEnd, @Author, @AuthorDisplayName, @Created, @Text, @IsResolved, @ResolvedBy, @ResolvedDate, @Tags, @SuggestedEditId, @MainItemStore, @TargetKind, @TargetStore, @TargetLanguage, @TargetVersion);", connection);

            command.Parameters.AddWithValue("@Id", comment.Id);
            // A null actor binds SQL NULL, which never satisfies the author comparison. Without
            // canOverrideOwnership, a null actor can therefore insert but never update.
            command.Parameters.AddWithValue("@Actor", actor ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@CanOverrideOwnership", canOverrideOwnership);
            command.Parameters.AddWithValue("@MainItemId", comment.MainItemId);
            // Adds @MainItemStore, @TargetKind, @TargetStore, @TargetLanguage and @TargetVersion,
            // which both the match condition and the INSERT use.
            BindCoordinate(command, comment);
            command.Parameters.AddWithValue("@Language", comment.Language);
            command.Parameters.AddWithValue("@Version", comment.Version);
            command.Parameters.AddWithValue("@ItemId", comment.ItemId);
            // FieldId, ParentCommentId and SuggestedEditId may be NULL. The MERGE compares them
            // with an explicit IS NULL pair because NULL = NULL is not true in SQL.
            command.Parameters.AddWithValue("@FieldId", comment.FieldId ?? (object)DBNull.Value);
            // FieldValue is written only by the insert branch; an update keeps the stored value.
            command.Parameters.AddWithValue("@FieldValue", comment.FieldValue ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@ParentCommentId", comment.ParentCommentId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@QuoteParentComment", comment.QuoteParentComment);
            command.Parameters.AddWithValue("@RangeStart", comment.RangeStart ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@RangeEnd", comment.RangeEnd ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@SuggestedEditId", comment.SuggestedEditId ?? (object)DBNull.Value);

            command.Parameters.AddWithValue("@Author", comment.Author ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@AuthorDisplayName", comment.AuthorDisplayName ?? (object)DBNull.Value);

            command.Parameters.AddWithValue("@Created", comment.Created);
            command.Parameters.AddWithValue("@Text", comment.Text);
            command.Parameters.AddWithValue("@IsResolved", comment.IsResolved);
            if (string.IsNullOrWhiteSpace(comment.ResolvedBy))
            {
                // A blank resolver is stored as NULL.
                command.Parameters.AddWithValue("@ResolvedBy", DBNull.Value);
            }
            else
            {
                command.Parameters.AddWithValue("@ResolvedBy", comment.ResolvedBy!);
            }
            // Same datetime range rule as Created, but a missing or out-of-range ResolvedDate
            // becomes NULL instead of the current time. Example: a ResolvedDate of
            // DateTime.MinValue binds DBNull.
            command.Parameters.AddWithValue("@ResolvedDate",
                comment.ResolvedDate == null ||
                comment.ResolvedDate == default ||
                comment.ResolvedDate < new DateTime(1753, 1, 1) ||
                comment.ResolvedDate > new DateTime(9999, 12, 31)
                    ? (object)DBNull.Value
                    : comment.ResolvedDate.Value);
            command.Parameters.AddWithValue("@Tags", comment.Tags ?? (object)DBNull.Value);

            await connection.OpenAsync();
            // The MERGE and the tag replacement share one transaction. If writing tags throws, the
            // undisposed transaction rolls back and the comment row stays as it was.
            using var transaction = connection.BeginTransaction();
            command.Transaction = transaction;
            var affected = await command.ExecuteNonQueryAsync();
            // MERGE reports 0 rows when the id exists but a match condition fails (other
            // residence, changed coordinate, different author), or when the insert is blocked by a
            // non-local parent. Each of these cases rolls back and answers false.
            if (affected != 1)
            {
                transaction.Rollback();
                return false;
            }
            // A null RelatedItems leaves the stored tags untouched; an empty list removes every
            // content and setting-tag reference.
            if (comment.RelatedItems != null)
            {
                // Tag rows record the actor, or the comment's author when no actor was given.
                await ReplaceReferencesAsync(connection, transaction, comment.Id, comment.RelatedItems, actor ?? comment.Author);
            }
            transaction.Commit();
            return true;
        }

        /// <summary>
        /// Reads one row of any residence, or null when no row has the id. NOLOCK means the read
        /// can see uncommitted data.
        /// </summary>
        public async Task<Comment?> GetCommentByIdAsync(Guid commentId)
        {
            using var connection = new SqlConnection(_connectionString);
            using var command = new SqlCommand(@"
            SELECT Id, MainItemId, Language, Version, ItemId, FieldId, FieldValue, ParentCommentId, QuoteParentComment, RangeStart, RangeEnd, Author, AuthorDisplayName, Created, [Text], IsResolved, ResolvedBy, ResolvedDate, Tags, SuggestedEditId, MainItemStore, TargetKind, TargetStore, TargetLanguage, TargetVersion,
                   Residence, Origin, LocaleScope, ContextMainStore, ContextMainId, ContextMainLanguage, ContextMainVersion, NativeId, NativeParentId, NativeVersion, NativeState, NativeFieldKey, CmsAuthorId
            FROM [Ixrovik.Comments] WITH (NOLOCK)
            WHERE Id = @Id", connection);
            command.Parameters.AddWithValue("@Id", commentId);

            await connection.OpenAsync();
            // SingleRow is enough because Id is matched exactly.
            using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow);
            if (await reader.ReadAsync())
            {
                var comment = ReadComment(reader);
                // Related items come from GetCommentRelatedItemsAsync, which opens a second
                // connection while this reader is still open.
                comment.RelatedItems = await GetCommentRelatedItemsAsync(comment.Id);
                return comment;
            }
            return null;
        }

        /// <summary>
        /// Fetches comments for a main item and language, optionally filtering by review.
        /// </summary>
        public async Task<IEnumerable<Comment>> GetCommentsByMainItemIdAndLanguageAsync(
            string mainItemStore,
            Guid mainItemId,
            string language,
            int? version,
            Guid? reviewId = null,
            bool shareCommentsAndSuggestions = false)
        {
            // Validates before any SQL is chosen: the store and item must be explicit, the
            // language concrete or '*', and the version null or non-negative.
            RequireReadScope(mainItemStore, mainItemId, language, version);
            string query;
            // With a review id and sharing off, only comments created at or after that review's
            // CreatedAt are returned, and an unknown review id joins nothing, giving an empty
            // list. With sharing on, the review id is still bound but the chosen query does not
            // use it.
            if (reviewId.HasValue && !shareCommentsAndSuggestions)
            {
                query = @"
            SELECT c.Id, c.MainItemId, c.Language, c.Version, c.ItemId, c.FieldId, c.FieldValue, c.ParentCommentId, c.QuoteParentComment, c.RangeStart, c.RangeEnd, c.Author, c.AuthorDisplayName, c.Created, c.[Text], c.IsResolved, c.ResolvedBy, c.ResolvedDate, c.Tags, c.SuggestedEditId, c.MainItemStore, c.TargetKind, c.TargetStore, c.TargetLanguage, c.TargetVersion,
                   c.Residence, c.Origin, c.LocaleScope, c.ContextMainStore, c.ContextMainId, c.ContextMainLanguage, c.ContextMainVersion, c.NativeId, c.NativeParentId, c.NativeVersion, c.NativeState, c.NativeFieldKey, c.CmsAuthorId
            FROM  [Ixrovik.Comments] c WITH (NOLOCK)
            INNER JOIN [Ixrovik.Reviews] r WITH (NOLOCK) ON r.ReviewId = @ReviewId
            WHERE c.Residence = N'local' AND c.MainItemStore = @MainItemStore AND c.MainItemId = @MainItemId AND (@Language = N'*' OR c.Language = @Language) AND (@Version IS NULL OR c.Version = @Version)
              AND c.Created >= r.CreatedAt
            ORDER BY c.Created DESC";
            }
            else
            {
                // Both queries return only local rows. '*' as the language and a null version each
                // switch off their filter, so ('*', null) returns every local comment of the main
                // item, newest first.
                query = @"
            SELECT Id, MainItemId, Language, Version, ItemId, FieldId, FieldValue, ParentCommentId, QuoteParentComment, RangeStart, RangeEnd, Author, AuthorDisplayName, Created, [Text], IsResolved, ResolvedBy, ResolvedDate, Tags, SuggestedEditId, MainItemStore, TargetKind, TargetStore, TargetLanguage, TargetVersion,
                   Residence, Origin, LocaleScope, ContextMainStore, ContextMainId, ContextMainLanguage, ContextMainVersion, NativeId, NativeParentId, NativeVersion, NativeState, NativeFieldKey, CmsAuthorId
            FROM  [Ixrovik.Comments] WITH (NOLOCK)
            WHERE Residence = N'local' AND MainItemStore = @MainItemStore AND MainItemId = @MainItemId AND (@Language = N'*' OR Language = @Language) AND (@Version IS NULL OR Version = @Version) ORDER BY Created DESC";
            }

            var comments = new List<Comment>();

            using var connection = new SqlConnection(_connectionString);
            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@MainItemId", mainItemId);
            command.Parameters.Add("@MainItemStore", SqlDbType.NVarChar, 450).Value = mainItemStore;
            command.Parameters.AddWithValue("@Language", language);
            // A null version binds DBNull, which the @Version IS NULL test turns into "any
            // version".
            command.Parameters.Add("@Version", SqlDbType.Int).Value = (object?)version ?? DBNull.Value;
            if (reviewId.HasValue)
            {
                command.Parameters.AddWithValue("@ReviewId", reviewId.Value);
            }

            await connection.OpenAsync();
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var comment = ReadComment(reader);
                comments.Add(comment);
            }
            // Related items for all returned comments are loaded in one query rather than one per
            // comment.
            await PopulateCommentRelatedItemsAsync(comments);
            return comments;
        }

        /// <summary>
        /// Returns up to take comments of any residence created at or after since, newest first,
        /// excluding suggestion threads. No scope check is applied here.
        /// </summary>
        public async Task<IEnumerable<Comment>> GetLatestCommentsAsync(DateTime since, int take)
        {
            var comments = new List<Comment>();

            using var connection = new SqlConnection(_connectionString);
            using var command = new SqlCommand(@"
SELECT TOP (@Take)
       Id, MainItemId, Language, Version, ItemId, FieldId, FieldValue, ParentCommentId, QuoteParentComment, RangeStart, RangeEnd,
       Author, AuthorDisplayName, Created, [Text], IsResolved, ResolvedBy, ResolvedDate, Tags, SuggestedEditId, MainItemStore, TargetKind, TargetStore, TargetLanguage, TargetVersion,
       Residence, Origin, LocaleScope, ContextMainStore, ContextMainId, ContextMainLanguage, ContextMainVersion, NativeId, NativeParentId, NativeVersion, NativeState, NativeFieldKey, CmsAuthorId
FROM [Ixrovik.Comments] WITH (NOLOCK)
WHERE Created >= @Since
  AND SuggestedEditId IS NULL
ORDER BY Created DESC", connection);
            command.Parameters.AddWithValue("@Since", since);
            command.Parameters.AddWithValue("@Take", take);

            await connection.OpenAsync();
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var comment = ReadComment(reader);
                comments.Add(comment);
            }
            return comments;
        }

        /// <summary>
        /// Returns up to take comments over several resolved scopes, newest first: local rows at
        /// each scope's exact language and version, and native rows in any state that are either
        /// entry-scoped or in the scope's language. The TOP applies across all scopes together, not
        /// per scope.
        /// </summary>
        public async Task<IEnumerable<Comment>> GetCommentsForScopesAsync(
            IReadOnlyList<CollectionItem> scopes,
            int take)
        {
            var comments = new List<Comment>();
            // A null or empty scope list, or a take of zero or less, answers an empty list without
            // a query.
            if (scopes is null || scopes.Count == 0 || take <= 0) return comments;
            foreach (var scope in scopes)
            {
                RequireReadScope(scope.Store, scope.ItemId, scope.Language, scope.ItemVersion);
                // '*' and a null version pass RequireReadScope but are refused here, because local
                // rows are compared with the scope's exact language and version.
                if (scope.Language == "*" || scope.ItemVersion is null) throw new ArgumentException("Subtree feedback requires resolved current coordinates.");
            }

            using var connection = new SqlConnection(_connectionString);
            using var command = new SqlCommand(@"
WITH Scopes AS (
 SELECT * FROM OPENJSON(@Scopes) WITH (Store nvarchar(450), ItemId uniqueidentifier, Language nvarchar(50), ItemVersion int))
SELECT TOP (@Take)
       c.Id, c.MainItemId, c.Language, c.Version, c.ItemId, c.FieldId, c.FieldValue, c.ParentCommentId, c.QuoteParentComment, c.RangeStart, c.RangeEnd,
       c.Author, c.AuthorDisplayName, c.Created, c.[Text], c.IsResolved, c.ResolvedBy, c.ResolvedDate, c.Tags, c.SuggestedEditId,
       c.MainItemStore, c.TargetKind, c.TargetStore, c.TargetLanguage, c.TargetVersion,
       c.Residence, c.Origin, c.LocaleScope, c.ContextMainStore, c.ContextMainId, c.ContextMainLanguage, c.ContextMainVersion, c.NativeId, c.NativeParentId, c.NativeVersion, c.NativeState, c.NativeFieldKey, c.CmsAuthorId
FROM Scopes r JOIN [Ixrovik.Comments] c WITH (NOLOCK)
  ON c.MainItemStore = r.Store COLLATE Latin1_General_100_BIN2 AND c.MainItemId = r.ItemId
 AND ((c.Residence = N'local' AND c.Language = r.Language COLLATE Latin1_General_100_BIN2 AND c.Version = r.ItemVersion)
   OR (c.Residence = N'native' AND (c.LocaleScope = N'entry' OR c.Language = r.Language COLLATE Latin1_General_100_BIN2)))
WHERE c.TargetStore IS NOT NULL
ORDER BY c.Created DESC", connection);
            // The scopes travel as one JSON array that OPENJSON turns back into rows, so any
            // number of scopes costs a single parameter.
            command.Parameters.Add("@Scopes", SqlDbType.NVarChar, -1).Value = JsonConvert.SerializeObject(scopes.Select(scope => new { Store = scope.Store, ItemId = scope.ItemId, Language = scope.Language, ItemVersion = scope.ItemVersion }));
            command.Parameters.AddWithValue("@Take", take);
            await connection.OpenAsync();
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync()) comments.Add(ReadComment(reader));
            return comments;
        }


        /// <summary>
        /// Maps a row by column name. Language, Version, Author, Text and Created are read as
        /// non-null, so a NULL in any of them throws instead of giving a default.
        /// </summary>
        private static Comment ReadComment(SqlDataReader reader)
        {
            var comment = new Comment
            {
                Id = reader.GetGuid(reader.GetOrdinal("Id")),
                MainItemId = reader.GetGuid(reader.GetOrdinal("MainItemId")),
                MainItemStore = NullableString(reader, "MainItemStore"),
                TargetKind = NullableString(reader, "TargetKind"),
                TargetStore = NullableString(reader, "TargetStore"),
                TargetLanguage = NullableString(reader, "TargetLanguage"),
                TargetVersion = reader.IsDBNull(reader.GetOrdinal("TargetVersion")) ? null : reader.GetInt32(reader.GetOrdinal("TargetVersion")),
                Language = reader.GetString(reader.GetOrdinal("Language")),
                Version = reader.GetInt32(reader.GetOrdinal("Version")),
                ItemId = reader.GetGuid(reader.GetOrdinal("ItemId")),
                FieldId = reader.IsDBNull(reader.GetOrdinal("FieldId")) ? null : reader.GetGuid(reader.GetOrdinal("FieldId")),
                FieldValue = reader.IsDBNull(reader.GetOrdinal("FieldValue")) ? null : reader.GetString(reader.GetOrdinal("FieldValue")),
                ParentCommentId = reader.IsDBNull(reader.GetOrdinal("ParentCommentId")) ? null : reader.GetGuid(reader.GetOrdinal("ParentCommentId")),
                QuoteParentComment = reader.GetBoolean(reader.GetOrdinal("QuoteParentComment")),
                RangeStart = reader.IsDBNull(reader.GetOrdinal("RangeStart")) ? (int?)null : reader.GetInt32(reader.GetOrdinal("RangeStart")),
                RangeEnd = reader.IsDBNull(reader.GetOrdinal("RangeEnd")) ? (int?)null : reader.GetInt32(reader.GetOrdinal("RangeEnd")),
                Author = reader.GetString(reader.GetOrdinal("Author")),
                AuthorDisplayName = reader.IsDBNull(reader.GetOrdinal("AuthorDisplayName")) ? null : reader.GetString(reader.GetOrdinal("AuthorDisplayName")),
                Created = reader.GetDateTime(reader.GetOrdinal("Created")),
                Text = reader.GetString(reader.GetOrdinal("Text")),
                IsResolved = reader.GetBoolean(reader.GetOrdinal("IsResolved")),
                ResolvedBy = reader.IsDBNull(reader.GetOrdinal("ResolvedBy")) ? null : reader.GetString(reader.GetOrdinal("ResolvedBy")),
                ResolvedDate = reader.IsDBNull(reader.GetOrdinal("ResolvedDate")) ? (DateTime?)null : reader.GetDateTime(reader.GetOrdinal("ResolvedDate")),
                Tags = reader.IsDBNull(reader.GetOrdinal("Tags")) ? null : reader.GetString(reader.GetOrdinal("Tags")),
                SuggestedEditId = reader.IsDBNull(reader.GetOrdinal("SuggestedEditId")) ? (Guid?)null : reader.GetGuid(reader.GetOrdinal("SuggestedEditId"))
            };
            // The residence and native columns are set after the initializer; a NULL in any of
            // them comes back as null.
            comment.Residence = NullableString(reader, "Residence");
            comment.Origin = NullableString(reader, "Origin");
            comment.LocaleScope = NullableString(reader, "LocaleScope");
            comment.ContextMainStore = NullableString(reader, "ContextMainStore");
            comment.ContextMainId = reader.IsDBNull(reader.GetOrdinal("ContextMainId")) ? (Guid?)null : reader.GetGuid(reader.GetOrdinal("ContextMainId"));
            comment.ContextMainLanguage = NullableString(reader, "ContextMainLanguage");
            comment.ContextMainVersion = reader.IsDBNull(reader.GetOrdinal("ContextMainVersion")) ? (int?)null : reader.GetInt32(reader.GetOrdinal("ContextMainVersion"));
            comment.NativeId = NullableString(reader, "NativeId");
            comment.NativeParentId = NullableString(reader, "NativeParentId");
            // NativeVersion is read as a 64-bit value, matching the bigint type used for it in the
            // apply's temporary tables.
            comment.NativeVersion = reader.IsDBNull(reader.GetOrdinal("NativeVersion")) ? (long?)null : reader.GetInt64(reader.GetOrdinal("NativeVersion"));
            comment.NativeState = NullableString(reader, "NativeState");
            comment.NativeFieldKey = NullableString(reader, "NativeFieldKey");
            comment.CmsAuthorId = NullableString(reader, "CmsAuthorId");
            return comment;
        }
        /// <summary>
        /// Deletes a local comment together with every reply beneath it, at any depth. It proceeds
        /// only when every row in that tree still carries the passed comment's full coordinate and
        /// all of them are local; otherwise the batch throws error 51053 and nothing is removed.
        /// Deadlocks are retried.
        /// </summary>
        public async Task DeleteCommentAsync(Comment comment)
        {
            CommentIdentity.RequireWritable(comment);
            var commentId = comment.Id;
            // Six attempts allow at most five waits. A deadlock on the sixth attempt is not caught
            // and reaches the caller.
            const int maxAttempts = 6;
            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    using var connection = new SqlConnection(_connectionString);
                    // The recursive CTE follows ParentCommentId links down from @Id into
                    // #ToDelete, so both checks and both deletes work on the same set. Tag rows go
                    // before comment rows. An unknown id gives an empty set, and the batch deletes
                    // nothing without raising an error.
                    using var command = new SqlCommand(@"
;WITH CommentTree AS (
    SELECT Id FROM [Ixrovik.Comments] WHERE Id = @Id
    UNION ALL
    SELECT c.Id
    FROM [Ixrovik.Comments] c
    INNER JOIN CommentTree ct ON c.ParentCommentId = ct.Id
)
SELECT Id INTO #ToDelete FROM CommentTree;

IF EXISTS (SELECT 1 FROM [Ixrovik.Comments] c INNER JOIN #ToDelete d ON d.Id = c.Id
 WHERE c.MainItemStore IS NULL OR c.TargetKind IS NULL OR c.TargetStore IS NULL OR c.TargetLanguage IS NULL OR c.TargetVersion IS NULL
 OR c.MainItemStore <> @MainItemStore OR c.MainItemId <> @MainItemId
 OR c.Language <> @Language COLLATE Latin1_General_100_BIN2 OR c.Version <> @Version
 OR c.TargetKind <> @TargetKind OR c.TargetStore <> @TargetStore OR c.ItemId IS NULL OR c.ItemId <> @ItemId
 OR c.TargetLanguage <> @TargetLanguage COLLATE Latin1_General_100_BIN2 OR c.TargetVersion <> @TargetVersion)
 THROW 51053, 'Unresolved legacy comments are read-only audit records.', 1;
-- W12 cmtmirror: a mirror row of a CMS comment is removed only through the CMS (its delete, then a tombstone), never here.
IF EXISTS (SELECT 1 FROM [Ixrovik.Comments] c INNER JOIN #ToDelete d ON d.Id = c.Id WHERE c.Residence <> N'local')
 THROW 51053, 'This comment is kept in the CMS and cannot be deleted as a Ixrovik-only comment.', 1;

DELETE FROM [Ixrovik.CommentTags] WHERE CommentId IN (SELECT Id FROM #ToDelete);
DELETE FROM [Ixrovik.Comments]    WHERE Id        IN (SELECT Id FROM #ToDelete);

DROP TABLE #ToDelete;", connection);

                    command.Parameters.AddWithValue("@Id", commentId);
                    BindCoordinate(command, comment);
                    command.Parameters.AddWithValue("@MainItemId", comment.MainItemId);
                    command.Parameters.Add("@Language", SqlDbType.NVarChar, 50).Value = comment.Language;
                    command.Parameters.AddWithValue("@Version", comment.Version);
                    // ItemId.Value throws InvalidOperationException when the comment has no item
                    // id, before any connection is opened.
                    command.Parameters.AddWithValue("@ItemId", comment.ItemId.Value);

                    await connection.OpenAsync();
                    // A THROW from either check arrives as a SqlException with a number other than
                    // 1205. It is not retried, and the undisposed transaction rolls back.
                    using var transaction = connection.BeginTransaction();
                    command.Transaction = transaction;
                    await command.ExecuteNonQueryAsync();
                    transaction.Commit();
                    // On success, leave the retry loop.
                    break;
                }
                catch (SqlException ex) when (ex.Number == 1205 && attempt < maxAttempts)
                {
                    // Exponential backoff from 50 ms: attempts 1 to 5 wait 50, 100, 200, 400 and
                    // 800 ms before jitter. With six attempts the Math.Min cap at exponent 5 is
                    // never reached.
                    var backoffMs = 50 * (int)Math.Pow(2, Math.Min(attempt - 1, 5));
                    // The jitter of 0 to 99 ms comes from the comment id's hash, so it stays the
                    // same across retries of one id and usually differs between different ids.
                    var jitterMs = (commentId.GetHashCode() & 0x7fffffff) % 100;
                    await Task.Delay(backoffMs + jitterMs);
                }
            }
        }

        /// <summary>
        /// Deletes every thread tied to a suggested edit: all rows carrying its id plus all of
        /// their descendants. The whole batch is refused with error 51053 if any of those rows
        /// lacks a resolved store or target coordinate. The suggestion must pass its own
        /// writability check first, and the delete runs in one transaction.
        /// </summary>
        public async Task DeleteCommentsBySuggestedEditIdAsync(SuggestedEdits.SuggestedEdit suggestion)
        {
            Ixrovik.SuggestedEdits.SuggestedEditIdentity.RequireWritable(suggestion);
            using var connection = new SqlConnection(_connectionString);
            // DISTINCT collapses ids that are reached along more than one path, such as a reply
            // that carries the suggested edit id and is also a descendant of another matching row.
            using var command = new SqlCommand(@"
;WITH CommentTree AS (
    SELECT Id FROM [Ixrovik.Comments] WHERE SuggestedEditId = @SuggestedEditId
    UNION ALL
    SELECT c.Id
    FROM [Ixrovik.Comments] c
    INNER JOIN CommentTree ct ON c.ParentCommentId = ct.Id
)
SELECT DISTINCT Id INTO #ToDelete FROM CommentTree;

IF EXISTS (SELECT 1 FROM [Ixrovik.Comments] c INNER JOIN #ToDelete d ON d.Id = c.Id
 WHERE c.MainItemStore IS NULL OR c.TargetKind IS NULL OR c.TargetStore IS NULL OR c.TargetLanguage IS NULL OR c.TargetVersion IS NULL)
 THROW 51053, 'Unresolved legacy comments are read-only audit records.', 1;

DELETE FROM [Ixrovik.CommentTags] WHERE CommentId IN (SELECT Id FROM #ToDelete);
DELETE FROM [Ixrovik.Comments]    WHERE Id        IN (SELECT Id FROM #ToDelete);

DROP TABLE #ToDelete;", connection);

            command.Parameters.AddWithValue("@SuggestedEditId", suggestion.Id);
            command.Parameters.AddWithValue("@MainItemStore", suggestion.MainItemStore);
            command.Parameters.AddWithValue("@MainItemId", suggestion.MainItemId);
            command.Parameters.AddWithValue("@MainLocale", suggestion.MainItemLanguage);
            command.Parameters.AddWithValue("@MainVersion", suggestion.MainItemVersion);
            command.Parameters.AddWithValue("@TargetStore", suggestion.TargetStore);
            command.Parameters.AddWithValue("@ItemId", suggestion.ItemId);
            command.Parameters.AddWithValue("@TargetLocale", suggestion.ItemLanguage);
            command.Parameters.AddWithValue("@TargetVersion", (object?)suggestion.ItemVersion ?? DBNull.Value);

            await connection.OpenAsync();
            using var transaction = connection.BeginTransaction();
            command.Transaction = transaction;
            await command.ExecuteNonQueryAsync();
            transaction.Commit();
        }

        /// <summary>
        /// Replaces a comment's related items in a transaction of its own, without checking that
        /// the comment exists and without touching the comment row. createdBy fills CreatedBy for
        /// items that carry none.
        /// </summary>
        public async Task UpdateCommentRelatedItemsAsync(Guid commentId, List<CommentRelatedItem> relatedItems, string createdBy)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();
            using var transaction = connection.BeginTransaction();
            await ReplaceReferencesAsync(connection, transaction, commentId, relatedItems, createdBy);
            transaction.Commit();
        }

        /// <summary>
        /// Returns a comment's tag rows of every reference kind, newest first, including
        /// unqualified rows whose ReferenceKind is null.
        /// </summary>
        public async Task<List<CommentRelatedItem>> GetCommentRelatedItemsAsync(Guid commentId)
        {
            var relatedItems = new List<CommentRelatedItem>();

            using var connection = new SqlConnection(_connectionString);
            using var command = new SqlCommand(@"
SELECT ItemId, Created, CreatedBy, ReferenceKind, Store
FROM [Ixrovik.CommentTags] WITH (NOLOCK)
WHERE CommentId = @CommentId
ORDER BY Created DESC", connection);

            command.Parameters.AddWithValue("@CommentId", commentId);

            await connection.OpenAsync();
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var relatedItem = new CommentRelatedItem
                {
                    ItemId = reader.GetGuid(reader.GetOrdinal("ItemId")),
                    ReferenceKind = NullableString(reader, "ReferenceKind"),
                    Store = NullableString(reader, "Store"),
                    Created = reader.GetDateTime(reader.GetOrdinal("Created")),
                    CreatedBy = reader.GetString(reader.GetOrdinal("CreatedBy"))
                };
                relatedItems.Add(relatedItem);
            }

            return relatedItems;
        }

        /// <summary>
        /// Fills RelatedItems for a batch of comments with one query. Every listed comment receives
        /// a list, empty when it has no tags, so none keeps a null RelatedItems after this call.
        /// </summary>
        private async Task PopulateCommentRelatedItemsAsync(IList<Comment> comments)
        {
            if (comments == null || comments.Count == 0) return;

            // Ids are de-duplicated before the dictionary is built, so a comment appearing twice
            // in the input does not make ToDictionary throw.
            var relatedItemsByComment = comments
                .Select(comment => comment.Id)
                .Distinct()
                .ToDictionary(commentId => commentId, commentId => new List<CommentRelatedItem>());

            using var connection = new SqlConnection(_connectionString);
            using var command = new SqlCommand(@"
SELECT tags.CommentId, tags.ItemId, tags.Created, tags.CreatedBy, tags.ReferenceKind, tags.Store
FROM [Ixrovik.CommentTags] tags WITH (NOLOCK)
INNER JOIN @CommentIds ids ON ids.[Value] = tags.CommentId
ORDER BY tags.CommentId, tags.Created DESC;", connection);
            // The ids travel as a table-valued parameter of the database type
            // [dbo].[Ixrovik.GuidList], and its [Value] column is joined against the tag rows.
            command.Parameters.Add(new SqlParameter("@CommentIds", SqlDbType.Structured)
            {
                TypeName = "[dbo].[Ixrovik.GuidList]",
                Value = SqlGuidList.ToTable(relatedItemsByComment.Keys)
            });

            await connection.OpenAsync();
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var commentId = reader.GetGuid(reader.GetOrdinal("CommentId"));
                // The indexer cannot miss, because the query joins only ids taken from this
                // dictionary's own keys.
                relatedItemsByComment[commentId].Add(new CommentRelatedItem
                {
                    ItemId = reader.GetGuid(reader.GetOrdinal("ItemId")),
                    ReferenceKind = NullableString(reader, "ReferenceKind"),
                    Store = NullableString(reader, "Store"),
                    Created = reader.GetDateTime(reader.GetOrdinal("Created")),
                    CreatedBy = reader.GetString(reader.GetOrdinal("CreatedBy"))
                });
            }

            foreach (var comment in comments)
            {
                // Comments that share an id receive the same list instance.
                comment.RelatedItems = relatedItemsByComment[comment.Id];
            }
        }

        /// <summary>
        /// Finds comments of any residence that reference a content item through a tag of kind
        /// 'content' in the given store, newest first, with their related items loaded. DISTINCT
        /// removes the duplicate rows a comment would give if it tagged the same item more than
        /// once.
        /// </summary>
        public async Task<List<Comment>> GetCommentsByRelatedItemAsync(string store, Guid itemId)
        {
            var comments = new List<Comment>();

            using var connection = new SqlConnection(_connectionString);
            using var command = new SqlCommand(@"
SELECT DISTINCT c.Id, c.MainItemId, c.Language, c.Version, c.ItemId, c.FieldId, c.FieldValue,
       c.ParentCommentId, c.QuoteParentComment, c.RangeStart, c.RangeEnd, c.Author, c.AuthorDisplayName, c.Created, c.[Text],
       c.IsResolved, c.ResolvedBy, c.ResolvedDate, c.Tags, c.SuggestedEditId,
       c.MainItemStore, c.TargetKind, c.TargetStore, c.TargetLanguage, c.TargetVersion,
       c.Residence, c.Origin, c.LocaleScope, c.ContextMainStore, c.ContextMainId, c.ContextMainLanguage, c.ContextMainVersion, c.NativeId, c.NativeParentId, c.NativeVersion, c.NativeState, c.NativeFieldKey, c.CmsAuthorId
FROM [Ixrovik.Comments] c WITH (NOLOCK)
INNER JOIN [Ixrovik.CommentTags] ct WITH (NOLOCK) ON c.Id = ct.CommentId
WHERE ct.ReferenceKind = N'content' AND ct.Store = @Store AND ct.ItemId = @ItemId
ORDER BY c.Created DESC", connection);

            // The store is checked before the connection opens, so an invalid store never reaches
            // the database.
            if (!CommentIdentity.IsStore(store)) throw new ArgumentException("An explicit content store is required.", nameof(store));
            command.Parameters.Add("@Store", SqlDbType.NVarChar, 450).Value = store;
            command.Parameters.AddWithValue("@ItemId", itemId);

            await connection.OpenAsync();
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var comment = ReadComment(reader);
                comments.Add(comment);
            }
            await PopulateCommentRelatedItemsAsync(comments);
            return comments;
        }

        /// <summary>
        /// Same result as GetCommentsByMainItemIdAndLanguageAsync, which already loads related
        /// items for every comment it returns.
        /// </summary>
        public Task<IEnumerable<Comment>> GetCommentsByMainItemIdAndLanguageWithRelatedItemsAsync(
            string mainItemStore,
            Guid mainItemId,
            string language,
            int? version,
            Guid? reviewId = null,
            bool shareCommentsAndSuggestions = false)
            => GetCommentsByMainItemIdAndLanguageAsync(mainItemStore, mainItemId, language, version, reviewId, shareCommentsAndSuggestions);

        /// <summary>
        /// Alias for UpdateCommentRelatedItemsAsync, with the same qualification rules for the tag
        /// items.
        /// </summary>
        public Task UpdateCommentTagsAsync(Guid commentId, List<CommentRelatedItem> tagItems, string createdBy)
            => UpdateCommentRelatedItemsAsync(commentId, tagItems, createdBy);

        /// <summary>
        /// Alias for GetCommentRelatedItemsAsync.
        /// </summary>
        public Task<List<CommentRelatedItem>> GetCommentTagsAsync(Guid commentId)
            => GetCommentRelatedItemsAsync(commentId);

        /// <summary>
        /// The number of comments over a review's items, optionally limited to the given language(s) and to
        /// comments created at or after the review start. Suggested-edit comments are not counted.
        /// A wildcard or empty language list matches every language.
        /// </summary>
        public async Task<int> GetCommentCountForReviewItemsAsync(
            IEnumerable<CollectionItem> collectionItems,
            List<string> languages,
            DateTime? reviewCreatedAt = null)
        {
            // Scopes are expanded or filtered first; if none remain, the answer is 0 and no query
            // is run.
            var items = await ExpandCountItemsAsync(collectionItems);
            if (items.Count == 0) return 0;

            using var connection = new SqlConnection(_connectionString);
            // perItem false builds an INNER JOIN with one COUNT(DISTINCT c.Id), so a comment
            // matching several scopes is counted once in the total.
            using var command = BuildCountCommand(connection, items, languages, reviewCreatedAt, perItem: false);
            await connection.OpenAsync();
            return Convert.ToInt32(await command.ExecuteScalarAsync());
        }

        /// <summary>
        /// The count per review item, keyed by <see cref="CommentCountKey"/>: local comments at the item's
        /// language and version, and confirmed native comments at the entry or in the item's language, at or
        /// after the review start.
        /// </summary>
        public async Task<Dictionary<string, int>> GetCommentCountsPerItemAsync(
            IEnumerable<CollectionItem> collectionItems,
            List<string> languages,
            DateTime? reviewCreatedAt = null)
        {
            // Ordinal comparison keeps apart keys that differ only in case.
            var result = new Dictionary<string, int>(StringComparer.Ordinal);
            var items = await ExpandCountItemsAsync(collectionItems);
            if (items.Count == 0) return result;

            using var connection = new SqlConnection(_connectionString);
            // perItem true builds a LEFT JOIN grouped by scope ordinal, so each scope yields a row
            // and a scope without matches reports 0.
            using var command = BuildCountCommand(connection, items, languages, reviewCreatedAt, perItem: true);
            await connection.OpenAsync();
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Column 0 is the scope's index in items, the list the JSON was built from, which
                // maps each count back to its scope. Example: items [A, B] with two matching
                // comments on B only give A → 0 and B → 2.
                result[CommentCountKey.For(items[reader.GetInt32(0)])] = reader.GetInt32(1);
            }
            return result;
        }

        /// <summary>
        /// Turns the caller's scopes into the list the count query runs over.
        /// </summary>
        private async Task<IReadOnlyList<CollectionItem>> ExpandCountItemsAsync(IEnumerable<CollectionItem>? source)
        {
            // A null source counts as empty, and null entries are dropped.
            var roots = (source ?? Enumerable.Empty<CollectionItem>()).Where(item => item is not null).ToList();
            // With a membership service, the roots are handed to it for expansion and its result
            // is used as it comes.
            if (_membership is not null) return await _membership.ExpandMembershipsAsync(roots, true);
            // Without the service no hierarchy is known, so one item asking for subitems fails the
            // whole call instead of being counted as a single item.
            if (roots.Any(item => item.IncludeSubitems)) throw new InvalidOperationException("Subtree comment counts require the declared catalog hierarchy.");
            // Other invalid items are dropped silently, not thrown for. The store must pass
            // IsStore, the id must be non-empty, the language concrete or '*', and the version
            // null or non-negative; the pattern 'is not < 0' accepts null.
            return roots.Where(item => CommentIdentity.IsStore(item.Store) && item.ItemId != Guid.Empty &&
                (CommentIdentity.IsLanguage(item.Language) || item.Language == "*") && item.ItemVersion is not < 0).ToList();
        }

        /// <summary>
        /// Builds the count query shared by the total and the per-item counts, without running it.
        /// The caller disposes the command and opens the connection.
        /// </summary>
        internal static SqlCommand BuildCountCommand(
            SqlConnection connection,
            IReadOnlyList<CollectionItem> items,
            IReadOnlyList<string>? languages,
            DateTime? since,
            bool perItem)
        {
            var command = new SqlCommand { Connection = connection };
            // Each item is validated here as well, so an invalid scope throws ArgumentException
            // even if it did not come through ExpandCountItemsAsync.
            foreach (var item in items) RequireReadScope(item.Store, item.ItemId, item.Language, item.ItemVersion);
            // Each scope becomes a JSON object carrying its list index as Ordinal, which the
            // per-item query groups by and the caller maps back.
            command.Parameters.Add("@Scopes", SqlDbType.NVarChar, -1).Value = JsonConvert.SerializeObject(items.Select((item, index) => new { Ordinal = index, item.Store, item.ItemId, item.Language, Version = item.ItemVersion }));
            var localeFilter = ""; var nativeFilter = "";
            // A null or empty list, or one that contains '*', adds no locale filter.
            if (languages is { Count: > 0 } && !languages.Contains("*"))
            {
                var names = new List<string>();
                foreach (var language in languages.Distinct(StringComparer.Ordinal))
                {
                    if (!CommentIdentity.IsLanguage(language)) throw new ArgumentException("Invalid count locale filter.");
                    // Each distinct language gets its own parameter. Example: ["de", "en", "de"]
                    // yields @FilterLocale0 = de and @FilterLocale1 = en.
                    var name = "@FilterLocale" + names.Count;
                    names.Add(name);
                    command.Parameters.Add(name, SqlDbType.NVarChar, 50).Value = language;
                }
                // Local rows must be in one of the filter languages, in addition to the scope's
                // own language test.
                localeFilter = " AND c.Language IN (" + string.Join(",", names) + ")";
                // Native rows pass when their locale scope is 'entry' or their language is in the
                // list, so entry-level native comments are counted under any locale filter.
                nativeFilter = " AND (c.LocaleScope = N'entry' OR c.Language IN (" + string.Join(",", names) + "))";
            }
            // A null since binds NULL and switches off the creation-time filter.
            command.Parameters.Add("@Since", SqlDbType.DateTime).Value = since ?? (object)DBNull.Value;

            // COUNT(DISTINCT c.Id) gives 0 for a left-joined scope with no match, because a NULL
            // id is not counted.
            var projection = perItem ? "r.Ordinal, COUNT(DISTINCT c.Id)" : "COUNT(DISTINCT c.Id)";
            // Local rows match the scope's language ('*' for any) and its version (null for any).
            // Native rows count only when confirmed, and they match by entry scope or by language
            // at any version. Suggestion threads, rows created before since, targets other than
            // content or component, and rows missing a target coordinate are excluded.
            command.CommandText = $@"SELECT {projection}
FROM OPENJSON(@Scopes) WITH (Ordinal int, Store nvarchar(450), ItemId uniqueidentifier, Language nvarchar(50), Version int) r
{(perItem ? "LEFT" : "INNER")} JOIN [Ixrovik.Comments] c
 ON c.MainItemStore = r.Store COLLATE Latin1_General_100_BIN2 AND c.MainItemId = r.ItemId
 AND ((c.Residence = N'local'
   AND (r.Language = N'*' OR c.Language = r.Language COLLATE Latin1_General_100_BIN2)
   AND (r.Version IS NULL OR c.Version = r.Version)
   {localeFilter})
  OR (c.Residence = N'native' AND c.NativeState = N'native'
   AND (r.Language = N'*' OR c.LocaleScope = N'entry' OR c.Language = r.Language COLLATE Latin1_General_100_BIN2)
   {nativeFilter}))
 AND c.SuggestedEditId IS NULL AND (@Since IS NULL OR c.Created >= @Since)
 AND c.TargetKind IN (N'content', N'component') AND c.TargetStore IS NOT NULL
 AND c.TargetLanguage IS NOT NULL AND c.TargetVersion IS NOT NULL
{(perItem ? "GROUP BY r.Ordinal" : "")}";
            return command;
        }

        /// <summary>Stores a new native intent at its entry, under the entry's write lock, as a posting that
        /// carries its effective request and its before-set. A second open posting for the same comment
        /// surfaces as <see cref="CommentPostingBusyException"/>.</summary>
        public async Task InsertNativeIntentAsync(Comment row, string requestJson, string beforeSetJson)
        {
            // The row must be writable and target content, and it must sit at the entry itself
            // (main store and id equal to target store and item). It must also name an author and
            // a locale scope of 'entry' or 'field', and must not belong to a suggestion.
            RequireIntentRow(row);
            // Both JSON documents are stored as given and returned later by ReadIntentsAsync, so
            // blank ones are refused.
            if (string.IsNullOrWhiteSpace(requestJson) || string.IsNullOrWhiteSpace(beforeSetJson)) throw new ArgumentException("An intent carries its effective request and its before-set.");
            // Only the lower datetime bound is checked here; a default or pre-1753 Created becomes
            // the current UTC time.
            if (row.Created == default || row.Created < new DateTime(1753, 1, 1)) row.Created = DateTime.UtcNow;
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();
            // Locking the generation before the insert means no listing apply for this entry can
            // run between the insert and the generation bump.
            using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
            await LockedGenerationAsync(connection, transaction, row.MainItemStore!, row.MainItemId);
            // The row starts with residence 'native', origin 'ixrovik' and state 'posting'. It has
            // no native id or version yet, is unresolved and carries no suggested edit.
            using (var command = new SqlCommand(@"
INSERT INTO [Ixrovik.Comments] (Id, MainItemId, [Language], [Version], ItemId, FieldId, FieldValue, ParentCommentId, QuoteParentComment,
    RangeStart, RangeEnd, Author, AuthorDisplayName, Created, [Text], IsResolved, ResolvedBy, ResolvedDate, Tags, SuggestedEditId,
    MainItemStore, TargetKind, TargetStore, TargetLanguage, TargetVersion, Residence, Origin, NativeState, NativeId, NativeParentId,
    NativeVersion, NativeFieldKey, CmsAuthorId, LocaleScope, ContextMainStore, ContextMainId, ContextMainLanguage, ContextMainVersion,
    NativeRequest, NativeBeforeSet)
VALUES (@Id, @MainItemId, @Language, @Version, @ItemId, @FieldId, @FieldValue, @ParentCommentId, @QuoteParentComment,
    @RangeStart, @RangeEnd, @Author, @AuthorDisplayName, @Created, @Text, 0, NULL, NULL, @Tags, NULL,
    @MainItemStore, @TargetKind, @TargetStore, @TargetLanguage, @TargetVersion, N'native', N'ixrovik', N'posting', NULL, @NativeParentId,
    NULL, @NativeFieldKey, NULL, @LocaleScope, @ContextMainStore, @ContextMainId, @ContextMainLanguage, @ContextMainVersion,
    @NativeRequest, @NativeBeforeSet);", connection, transaction))
            {
                command.Parameters.AddWithValue("@Id", row.Id);
                command.Parameters.AddWithValue("@MainItemId", row.MainItemId);
                BindCoordinate(command, row);
                command.Parameters.Add("@Language", SqlDbType.NVarChar, 50).Value = row.Language;
                command.Parameters.AddWithValue("@Version", row.Version);
                command.Parameters.AddWithValue("@ItemId", row.ItemId!.Value);
                command.Parameters.AddWithValue("@FieldId", (object?)row.FieldId ?? DBNull.Value);
                command.Parameters.AddWithValue("@FieldValue", (object?)row.FieldValue ?? DBNull.Value);
                command.Parameters.AddWithValue("@ParentCommentId", (object?)row.ParentCommentId ?? DBNull.Value);
                command.Parameters.AddWithValue("@QuoteParentComment", row.QuoteParentComment);
                command.Parameters.AddWithValue("@RangeStart", (object?)row.RangeStart ?? DBNull.Value);
                command.Parameters.AddWithValue("@RangeEnd", (object?)row.RangeEnd ?? DBNull.Value);
                command.Parameters.Add("@Author", SqlDbType.NVarChar, 255).Value = row.Author;
                command.Parameters.Add("@AuthorDisplayName", SqlDbType.NVarChar, 255).Value = (object?)row.AuthorDisplayName ?? DBNull.Value;
                command.Parameters.AddWithValue("@Created", row.Created);
                command.Parameters.Add("@Text", SqlDbType.NVarChar, -1).Value = row.Text ?? string.Empty;
                command.Parameters.AddWithValue("@Tags", (object?)row.Tags ?? DBNull.Value);
                command.Parameters.Add("@NativeParentId", SqlDbType.NVarChar, 100).Value = (object?)row.NativeParentId ?? DBNull.Value;
                command.Parameters.Add("@NativeFieldKey", SqlDbType.NVarChar, 200).Value = (object?)row.NativeFieldKey ?? DBNull.Value;
                command.Parameters.Add("@LocaleScope", SqlDbType.NVarChar, 10).Value = row.LocaleScope;
                command.Parameters.Add("@ContextMainStore", SqlDbType.NVarChar, 450).Value = (object?)row.ContextMainStore ?? DBNull.Value;
                command.Parameters.AddWithValue("@ContextMainId", (object?)row.ContextMainId ?? DBNull.Value);
                command.Parameters.Add("@ContextMainLanguage", SqlDbType.NVarChar, 50).Value = (object?)row.ContextMainLanguage ?? DBNull.Value;
                command.Parameters.Add("@ContextMainVersion", SqlDbType.Int).Value = (object?)row.ContextMainVersion ?? DBNull.Value;
                command.Parameters.Add("@NativeRequest", SqlDbType.NVarChar, -1).Value = requestJson;
                command.Parameters.Add("@NativeBeforeSet", SqlDbType.NVarChar, -1).Value = beforeSetJson;
                // Errors 2601 and 2627 are duplicate-key violations. Only a violation of the
                // UX_IxrovikComments_OnePosting index becomes CommentPostingBusyException; any
                // other SqlException propagates and the disposed transaction rolls back.
                try
                {
                    await command.ExecuteNonQueryAsync();
                }
                catch (SqlException sqlException) when ((sqlException.Number == 2601 || sqlException.Number == 2627) &&
                    sqlException.Message.IndexOf("UX_IxrovikComments_OnePosting", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    transaction.Rollback();
                    throw new CommentPostingBusyException(sqlException);
                }
            }
            // Related items are written in the same transaction, with the row's author as the
            // default creator.
            if (row.RelatedItems != null) await ReplaceReferencesAsync(connection, transaction, row.Id, row.RelatedItems, row.Author);
            // The bump means an apply that read the previous generation answers Stale instead of
            // proceeding.
            await BumpGenerationAsync(connection, transaction, row.MainItemStore!, row.MainItemId);
            transaction.Commit();
            // The caller's object is updated only after the commit, so on any failure its
            // residence and state stay unchanged.
            row.Residence = "native"; row.Origin = "ixrovik"; row.NativeState = "posting";
        }

        /// <summary>Rewrites the stored request of a posting before a re-attempt, under the entry's write lock.
        /// The stored language, version and locale scope move with the request and the native field key is
        /// cleared; the before-set is unchanged.</summary>
        public async Task<bool> RewriteIntentRequestAsync(Guid id, string store, Guid entryId, string requestJson, string localeScope, string language, int version)
        {
            // Only a row still in 'posting' at this entry is rewritten; the call answers false
            // when the intent has moved on or does not exist.
            RequireEntry(store, entryId);
            // The new stored coordinate must be a concrete language, a non-negative version and a
            // locale scope of 'entry' or 'field'.
            if (string.IsNullOrWhiteSpace(requestJson) || !CommentIdentity.IsLanguage(language) || version < 0 ||
                (localeScope != "entry" && localeScope != "field"))
                throw new ArgumentException("A rewritten intent names its request and its stored coordinate.");
            // The language and version are written to both the main and the target columns.
            // Clearing NativeFieldKey drops the key that belonged to the earlier request.
            return await IntentStatementAsync(id, store, entryId, @"
UPDATE [Ixrovik.Comments] SET NativeRequest = @NativeRequest, LocaleScope = @LocaleScope, [Language] = @Language, [Version] = @Version,
    TargetLanguage = @Language, TargetVersion = @Version, NativeFieldKey = NULL
WHERE Id = @Id AND Residence = N'native' AND NativeState = N'posting' AND MainItemStore = @Store AND MainItemId = @EntryId;
SELECT @@ROWCOUNT;", command =>
            {
                command.Parameters.Add("@NativeRequest", SqlDbType.NVarChar, -1).Value = requestJson;
                command.Parameters.Add("@LocaleScope", SqlDbType.NVarChar, 10).Value = localeScope;
                command.Parameters.Add("@Language", SqlDbType.NVarChar, 50).Value = language;
                command.Parameters.AddWithValue("@Version", version);
            }) > 0;
        }

        /// <summary>
        /// Binds a posting or uncertain intent to the native id, parent, version and CMS author
        /// that were reported, leaving its text and resolution unchanged. When the update changes
        /// nothing, the row is read again outside the transaction. If it already carries the same
        /// native id the answer is Confirmed, so a repeated confirmation still succeeds; otherwise
        /// the answer is Conflict.
        /// </summary>
        public async Task<CommentIntentConfirmation> ConfirmIntentAsync(Guid id, string store, Guid entryId, NativeMirrorRow facts)
        {
            RequireEntry(store, entryId);
            // facts must name a non-blank native id and a native version of at least 1.
            if (facts == null || string.IsNullOrWhiteSpace(facts.NativeId) || facts.NativeVersion < 1) throw new ArgumentException("A confirmation names the native id and version.", nameof(facts));
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();
            using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
            // The entry lock orders this confirmation against applies and other transitions on the
            // same entry.
            await LockedGenerationAsync(connection, transaction, store, entryId);
            int affected;
            using (var command = new SqlCommand(@"
UPDATE [Ixrovik.Comments] SET NativeState = N'native', NativeId = @NativeId, NativeParentId = @NativeParentId,
    NativeVersion = @NativeVersion, CmsAuthorId = @CmsAuthorId
WHERE Id = @Id AND Residence = N'native' AND NativeState IN (N'posting', N'uncertain') AND MainItemStore = @Store AND MainItemId = @EntryId
  AND NOT EXISTS (SELECT 1 FROM [Ixrovik.Comments] x WHERE x.TargetStore = @Store AND x.NativeId = @NativeId);
SELECT @@ROWCOUNT;", connection, transaction))
            {
                command.Parameters.AddWithValue("@Id", id);
                command.Parameters.Add("@Store", SqlDbType.NVarChar, 450).Value = store;
                command.Parameters.AddWithValue("@EntryId", entryId);
                command.Parameters.Add("@NativeId", SqlDbType.NVarChar, 100).Value = facts.NativeId;
                command.Parameters.Add("@NativeParentId", SqlDbType.NVarChar, 100).Value = (object?)facts.NativeParentId ?? DBNull.Value;
                command.Parameters.Add("@NativeVersion", SqlDbType.BigInt).Value = facts.NativeVersion;
                command.Parameters.Add("@CmsAuthorId", SqlDbType.NVarChar, 100).Value = (object?)facts.CmsAuthorId ?? DBNull.Value;
                // NOT EXISTS refuses the update when any row in the store already carries this
                // native id, at any entry, so this path never gives the id to a second row.
                affected = Convert.ToInt32(await command.ExecuteScalarAsync());
            }
            // Only a changed row raises the generation before the commit.
            if (affected == 1) { await BumpGenerationAsync(connection, transaction, store, entryId); transaction.Commit(); return CommentIntentConfirmation.Confirmed; }
            // Rolling back releases the entry lock before the row is read again.
            transaction.Rollback();
            var existing = await GetCommentByIdAsync(id);
            // The native id is compared ordinally, matching the binary collation used for native
            // ids in the SQL.
            return existing != null && string.Equals(existing.NativeId, facts.NativeId, StringComparison.Ordinal) ? CommentIntentConfirmation.Confirmed : CommentIntentConfirmation.Conflict;
        }

        /// <summary>
        /// Moves an intent from 'posting' to 'uncertain', and answers false when it is not posting
        /// at this entry. Through IntentStatementAsync it takes the entry lock and raises the
        /// generation only when a row changed.
        /// </summary>
        public async Task<bool> MarkIntentUncertainAsync(Guid id, string store, Guid entryId) => await IntentStatementAsync(id, store, entryId, @"
UPDATE [Ixrovik.Comments] SET NativeState = N'uncertain'
WHERE Id = @Id AND Residence = N'native' AND NativeState = N'posting' AND MainItemStore = @Store AND MainItemId = @EntryId;
SELECT @@ROWCOUNT;", null) > 0;

        /// <summary>Resets an uncertain intent to a fresh posting under a new before-set. False when the intent
        /// is no longer uncertain (a concurrent removal or adoption won).</summary>
        public async Task<bool> RestartIntentAsync(Guid id, string store, Guid entryId, string beforeSetJson)
        {
            // A blank before-set is refused before any connection opens.
            if (string.IsNullOrWhiteSpace(beforeSetJson))
                throw new ArgumentException("A restart carries a fresh before-set.", nameof(beforeSetJson));
            try
            {
                // Only an 'uncertain' intent returns to 'posting'. The stored request stays, and
                // the before-set is replaced by the fresh one.
                return await IntentStatementAsync(id, store, entryId, @"
UPDATE [Ixrovik.Comments] SET NativeState = N'posting', NativeBeforeSet = @NativeBeforeSet
WHERE Id = @Id AND Residence = N'native' AND NativeState = N'uncertain' AND MainItemStore = @Store AND MainItemId = @EntryId;
SELECT @@ROWCOUNT;", command => command.Parameters.Add("@NativeBeforeSet", SqlDbType.NVarChar, -1).Value = beforeSetJson) > 0;
            }
            catch (SqlException sqlException) when ((sqlException.Number == 2601 || sqlException.Number == 2627) &&
                sqlException.Message.IndexOf("UX_IxrovikComments_OnePosting", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Making the row a posting again can collide with the one-posting unique index.
                // That duplicate becomes CommentPostingBusyException, and the transaction inside
                // IntentStatementAsync rolls back when it is disposed.
                throw new CommentPostingBusyException(sqlException);
            }
        }

        /// <summary>Removes an open intent (posting or uncertain) that has no replies. A confirmed comment
        /// carries a native id and is removed only through the mirror.</summary>
        public async Task<bool> RemoveIntentAsync(Guid id, string store, Guid entryId, params string[] states)
        {
            // Every listed state must be 'posting' or 'uncertain', so this path can never delete a
            // confirmed mirror row.
            if (states == null || states.Length == 0 || states.Any(state => state != "posting" && state != "uncertain"))
                throw new ArgumentException("Only an open intent (posting / uncertain) is removed.", nameof(states));
            // The states arrive as a JSON array such as ["posting","uncertain"] and are compared
            // in a binary collation, so only exact lowercase values match. An intent with any
            // reply is kept and the call answers false. Tags are deleted before the comment row,
            // and @Removed stays 0 when the guard fails.
            return await IntentStatementAsync(id, store, entryId, @"
DECLARE @Removed int = 0;
IF EXISTS (SELECT 1 FROM [Ixrovik.Comments] WHERE Id = @Id AND Residence = N'native' AND MainItemStore = @Store AND MainItemId = @EntryId
    AND NativeState IN (SELECT [value] COLLATE Latin1_General_100_BIN2 FROM OPENJSON(@States))
    AND NOT EXISTS (SELECT 1 FROM [Ixrovik.Comments] r WHERE r.ParentCommentId = @Id))
BEGIN
    DELETE FROM [Ixrovik.CommentTags] WHERE CommentId = @Id;
    DELETE FROM [Ixrovik.Comments] WHERE Id = @Id;
    SET @Removed = @@ROWCOUNT;
END
SELECT @Removed;", command => command.Parameters.Add("@States", SqlDbType.NVarChar, -1).Value = JsonConvert.SerializeObject(states)) > 0;
        }

        /// <summary>Adoption: binds an open intent to the native comment created for it, taking its facts.
        /// Refused when a live tombstone for that native id exists or when another row in the store already
        /// carries the id.</summary>
        public async Task<bool> AdoptIntentAsync(Guid id, string store, Guid entryId, NativeMirrorRow facts)
        {
            // Adoption needs an explicit store and entry, like every intent transition.
            RequireEntry(store, entryId);
            // facts must pass the full listing-row check, so the id, locale scope, language,
            // author, text and version are all required even though only the native fields, text
            // and resolution are written.
            RequireRow(facts);
            // Unlike ConfirmIntentAsync, adoption also takes the native text and resolution and
            // has no reread fallback. It answers false when another row in the store carries the
            // id or when a tombstone for it is less than 24 hours old.
            return await IntentStatementAsync(id, store, entryId, $@"
UPDATE [Ixrovik.Comments] SET NativeState = N'native', NativeId = @NativeId, NativeParentId = @NativeParentId,
    NativeVersion = @NativeVersion, CmsAuthorId = @CmsAuthorId, [Text] = @Text, IsResolved = @IsResolved, ResolvedBy = @ResolvedBy,
    ResolvedDate = @ResolvedDate
WHERE Id = @Id AND Residence = N'native' AND NativeState IN (N'posting', N'uncertain') AND MainItemStore = @Store AND MainItemId = @EntryId
  AND NOT EXISTS (SELECT 1 FROM [Ixrovik.Comments] x WHERE x.TargetStore = @Store AND x.NativeId = @NativeId)
  AND NOT EXISTS (SELECT 1 FROM [Ixrovik.CommentMirrorTombstones] t WHERE t.Store = @Store AND t.NativeId = @NativeId
      AND t.TombstonedUtc >= DATEADD(hour, -24, SYSUTCDATETIME()));
SELECT @@ROWCOUNT;", command =>
            {
                command.Parameters.Add("@NativeId", SqlDbType.NVarChar, 100).Value = facts.NativeId;
                command.Parameters.Add("@NativeParentId", SqlDbType.NVarChar, 100).Value = (object?)facts.NativeParentId ?? DBNull.Value;
                command.Parameters.Add("@NativeVersion", SqlDbType.BigInt).Value = facts.NativeVersion;
                command.Parameters.Add("@CmsAuthorId", SqlDbType.NVarChar, 100).Value = (object?)facts.CmsAuthorId ?? DBNull.Value;
                command.Parameters.Add("@Text", SqlDbType.NVarChar, -1).Value = facts.Text ?? string.Empty;
                command.Parameters.AddWithValue("@IsResolved", facts.IsResolved);
                command.Parameters.Add("@ResolvedBy", SqlDbType.NVarChar, 255).Value = (object?)facts.ResolvedBy ?? DBNull.Value;
                command.Parameters.Add("@ResolvedDate", SqlDbType.DateTime).Value = (object?)facts.ResolvedDate ?? DBNull.Value;
            }) > 0;
        }

        /// <summary>Every open intent of an entry.</summary>
        public Task<List<CommentIntentRecord>> ReadOpenIntentsAsync(string store, Guid entryId)
        {
            // Open intents of one entry, oldest first; NOLOCK lets the read see uncommitted rows.
            RequireEntry(store, entryId);
            return ReadIntentsAsync($@"
SELECT {IntentColumns} FROM [Ixrovik.Comments] c WITH (NOLOCK)
WHERE c.MainItemStore = @Store AND c.MainItemId = @EntryId AND c.Residence = N'native' AND c.NativeState IN (N'posting', N'uncertain')
ORDER BY c.Created", command =>
            {
                command.Parameters.Add("@Store", SqlDbType.NVarChar, 450).Value = store;
                command.Parameters.AddWithValue("@EntryId", entryId);
            });
        }

        /// <summary>An author's own open intents across entries.</summary>
        public Task<List<CommentIntentRecord>> ReadOpenIntentsOfAuthorAsync(string author, int take)
        {
            // A blank author or a take of zero or less answers an empty list without a query.
            if (string.IsNullOrWhiteSpace(author) || take <= 0) return Task.FromResult(new List<CommentIntentRecord>());
            // Results span all entries, are capped at take and are ordered oldest first.
            return ReadIntentsAsync($@"
SELECT TOP (@Take) {IntentColumns} FROM [Ixrovik.Comments] c WITH (NOLOCK)
WHERE c.Author = @Author AND c.Residence = N'native' AND c.NativeState IN (N'posting', N'uncertain')
ORDER BY c.Created", command =>
            {
                command.Parameters.Add("@Author", SqlDbType.NVarChar, 255).Value = author;
                command.Parameters.AddWithValue("@Take", take);
            });
        }

        /// <summary>One intent by id, whatever its state.</summary>
        public async Task<CommentIntentRecord?> ReadIntentAsync(Guid id) => (await ReadIntentsAsync(
            $"SELECT {IntentColumns} FROM [Ixrovik.Comments] c WITH (NOLOCK) WHERE c.Id = @Id",
            command => command.Parameters.AddWithValue("@Id", id))).FirstOrDefault();

        /// <summary>Which of the candidate ids a store already knows, as a native comment or a live tombstone.</summary>
        public async Task<HashSet<string>> KnownNativeIdsAsync(string store, IEnumerable<string> nativeIds)
        {
            // An ordinal set, so ids that differ only in case stay distinct, matching the binary
            // collation of #Ids.
            var known = new HashSet<string>(StringComparer.Ordinal);
            // Blank ids are dropped and duplicates removed before serialization.
            var ids = (nativeIds ?? Enumerable.Empty<string>()).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToArray();
            // An invalid store, or no ids left, answers an empty set without a query.
            if (!CommentIdentity.IsStore(store) || ids.Length == 0) return known;
            using var connection = new SqlConnection(_connectionString);
            // An id is known when any comment row in the store carries it, at any entry and in any
            // state, or when its tombstone is less than 24 hours old. Expired tombstones are
            // ignored here but not deleted.
            using var command = new SqlCommand(@"
CREATE TABLE #Ids (NativeId nvarchar(100) COLLATE Latin1_General_100_BIN2 NOT NULL PRIMARY KEY);
INSERT INTO #Ids (NativeId) SELECT DISTINCT [value] FROM OPENJSON(@Ids);
SELECT i.NativeId FROM #Ids i
WHERE EXISTS (SELECT 1 FROM [Ixrovik.Comments] c WHERE c.TargetStore = @Store AND c.NativeId = i.NativeId)
   OR EXISTS (SELECT 1 FROM [Ixrovik.CommentMirrorTombstones] t WHERE t.Store = @Store AND t.NativeId = i.NativeId
       AND t.TombstonedUtc >= DATEADD(hour, -24, SYSUTCDATETIME()));
DROP TABLE #Ids;", connection);
            command.Parameters.Add("@Store", SqlDbType.NVarChar, 450).Value = store;
            command.Parameters.Add("@Ids", SqlDbType.NVarChar, -1).Value = JsonConvert.SerializeObject(ids);
            await connection.OpenAsync();
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync()) known.Add(reader.GetString(0));
            return known;
        }

        /// <summary>Local-only fields of a native mirror row: its tags and related items.</summary>
        public async Task<bool> UpdateNativeLocalFactsAsync(Guid id, string tags, IEnumerable<CommentRelatedItem>? relatedItems, string actor)
        {
            // Changes only data kept on this side of a native row, so it takes no entry lock and
            // leaves the generation alone.
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();
            using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
            int changed;
            // Any native row qualifies, whatever its state or entry; a local row or an unknown id
            // gives 0.
            using (var command = new SqlCommand("UPDATE [Ixrovik.Comments] SET Tags = @Tags WHERE Id = @Id AND Residence = N'native';\nSELECT @@ROWCOUNT;", connection, transaction))
            {
                command.Parameters.AddWithValue("@Id", id);
                command.Parameters.AddWithValue("@Tags", (object?)tags ?? DBNull.Value);
                changed = Convert.ToInt32(await command.ExecuteScalarAsync());
            }
            // With no match nothing is written, related items included.
            if (changed != 1) { transaction.Rollback(); return false; }
            // A null relatedItems keeps the stored tags.
            if (relatedItems != null) await ReplaceReferencesAsync(connection, transaction, id, relatedItems, actor);
            transaction.Commit();
            return true;
        }

        /// <summary>
        /// The one statement an intent transition runs: take the entry's write lock, run the transition, and
        /// bump the generation only when a row changed; a lost race answers 0 as a normal outcome.
        /// </summary>
        private async Task<int> IntentStatementAsync(Guid id, string store, Guid entryId, string statement, Action<SqlCommand>? extra)
        {
            // The entry is checked here as well, so every transition refuses an empty store or id.
            RequireEntry(store, entryId);
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();
            using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
            // The generation row is locked with UPDLOCK and HOLDLOCK before the statement runs.
            // This holds back other transitions, applies and write-throughs for the same entry
            // until this transaction ends.
            await LockedGenerationAsync(connection, transaction, store, entryId);
            int changed;
            using (var command = new SqlCommand(statement, connection, transaction))
            {
                command.Parameters.AddWithValue("@Id", id);
                command.Parameters.Add("@Store", SqlDbType.NVarChar, 450).Value = store;
                command.Parameters.AddWithValue("@EntryId", entryId);
                // @Id, @Store and @EntryId are always bound; each statement may add its own
                // parameters.
                extra?.Invoke(command);
                // Each statement ends by selecting its own row count, which is read here as the
                // scalar.
                changed = Convert.ToInt32(await command.ExecuteScalarAsync());
            }
            // A rollback on zero releases the lock without a bump, so a lost race leaves the
            // generation unchanged and the caller sees false.
            if (changed == 0) { transaction.Rollback(); return 0; }
            await BumpGenerationAsync(connection, transaction, store, entryId);
            transaction.Commit();
            return changed;
        }

        /// <summary>
        /// Runs an intent query and maps each row with ReadComment plus the two stored JSON
        /// columns. The query must select IntentColumns, or the lookups by name fail.
        /// </summary>
        private async Task<List<CommentIntentRecord>> ReadIntentsAsync(string query, Action<SqlCommand> bind)
        {
            var result = new List<CommentIntentRecord>();
            using var connection = new SqlConnection(_connectionString);
            using var command = new SqlCommand(query, connection);
            bind(command);
            await connection.OpenAsync();
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync()) result.Add(new CommentIntentRecord
            {
                Row = ReadComment(reader),
                RequestJson = NullableString(reader, "NativeRequest"),
                BeforeSetJson = NullableString(reader, "NativeBeforeSet")
            });
            // Related items for all records are loaded in one query, and only when there is at
            // least one record.
            if (result.Count > 0) await PopulateCommentRelatedItemsAsync(result.Select(record => record.Row).ToList());
            return result;
        }

        private static void RequireIntentRow(Comment row)
        {
            CommentIdentity.RequireWritable(row);
            // An empty id is refused here, whereas CreateOrUpdateCommentAsync would assign one.
            if (row.Id == Guid.Empty || row.TargetKind != "content" || row.MainItemStore != row.TargetStore ||
                row.MainItemId != row.ItemId || string.IsNullOrWhiteSpace(row.Author) ||
                (row.LocaleScope != "entry" && row.LocaleScope != "field") || row.SuggestedEditId != null)
                throw new ArgumentException("A native intent is stored at its entry (CM5), names its author and locale scope, and is no suggestion thread.");
        }

        /// <summary>The entry's mirror generation, whether its last listing is recent enough to reuse, and
        /// whether it was ever listed.</summary>
        public async Task<CommentMirrorState> ReadMirrorStateAsync(string store, Guid entryId, TimeSpan reuse)
        {
            // Answers (generation, reusable, ever listed) for an entry. An entry with no
            // generation row answers (0, false, false); LockedGenerationAsync also reads such an
            // entry as 0, so an apply that expects 0 goes ahead on a new entry.
            RequireEntry(store, entryId);
            using var connection = new SqlConnection(_connectionString);
            using var command = new SqlCommand(@"
SELECT Generation, CASE WHEN ListedUtc IS NOT NULL AND ListedUtc > DATEADD(millisecond, -@ReuseMs, SYSUTCDATETIME()) THEN 1 ELSE 0 END,
    CASE WHEN ListedUtc IS NULL THEN 0 ELSE 1 END
FROM [Ixrovik.CommentMirrorGenerations] WITH (NOLOCK)
WHERE Store = @Store AND EntryId = @EntryId", connection);
            command.Parameters.Add("@Store", SqlDbType.NVarChar, 450).Value = store;
            command.Parameters.AddWithValue("@EntryId", entryId);
            // The reuse window becomes whole milliseconds, clamped to the range 0 to int.MaxValue.
            // Example: 30 seconds gives 30000; a negative span gives 0, so a listing counts as
            // recent only if stamped after the read; anything beyond about 24.8 days is capped.
            command.Parameters.Add("@ReuseMs", SqlDbType.Int).Value = (int)Math.Max(0d, Math.Min(int.MaxValue, reuse.TotalMilliseconds));
            await connection.OpenAsync();
            using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow);
            // No generation row means the entry was never written or listed.
            if (!await reader.ReadAsync()) return new CommentMirrorState(0, false, false);
            return new CommentMirrorState(reader.GetInt64(0), reader.GetInt32(1) == 1, reader.GetInt32(2) == 1);
        }

        /// <summary>
        /// Imports one entry's complete native listing in one transaction under the entry's write lock:
        /// adopted intents take their candidate's facts, withheld candidates stay out of the import, mirrored
        /// rows move only to a newer native version, new roots are stored at the entry and replies at their
        /// parent's coordinate, rows the listing no longer holds are removed with tombstones, and the
        /// generation goes up. A stale expected generation applies nothing.
        /// </summary>
        public async Task<CommentMirrorApply> ApplyListingAsync(
            string store,
            Guid entryId,
            long expectedGeneration,
            IReadOnlyList<NativeMirrorRow> rows,
            IReadOnlyList<CommentIntentAdoption>? adoptions = null,
            IReadOnlyCollection<string>? withheld = null)
        {
            // Everything is validated before a connection opens: the entry, each listing row, and
            // each adoption with its facts. A single bad row rejects the whole listing without
            // touching the database.
            RequireEntry(store, entryId);
            if (rows == null) throw new ArgumentNullException(nameof(rows));
            foreach (var row in rows) RequireRow(row);
            foreach (var adoption in adoptions ?? Array.Empty<CommentIntentAdoption>())
            {
                if (adoption == null || adoption.IntentId == Guid.Empty) throw new ArgumentException("An adoption names its intent.");
                RequireRow(adoption.Facts);
            }
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();
            using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
            // The expected generation is the one the caller read together with the listing. Any
            // transition, write-through, deletion record or apply since then has raised it, and
            // the whole listing is refused. Example: the caller read 7, a write-through raised it
            // to 8, and this compare sees 8 and rolls back.
            if (await LockedGenerationAsync(connection, transaction, store, entryId) != expectedGeneration)
            {
                transaction.Rollback();
                return CommentMirrorApply.Stale;
            }
            // The batch runs in a fixed order. It prunes expired tombstones and fills #L with
            // candidates, dropping tombstoned ids and replies whose parent is not a candidate. It
            // drops adoptions whose id is not a candidate or is already mirrored, and binds the
            // rest. Withheld ids then leave #L unless already mirrored. Newer versions update
            // confirmed rows, new roots and then replies are inserted, and confirmed rows missing
            // from #Listed are removed with their direct replies and tombstoned. Finally the
            // generation rises and ListedUtc is stamped.
            using var command = new SqlCommand(@"
CREATE TABLE #Listed (NativeId nvarchar(100) COLLATE Latin1_General_100_BIN2 NOT NULL PRIMARY KEY);
INSERT INTO #Listed (NativeId) SELECT NativeId FROM OPENJSON(@Rows) WITH (NativeId nvarchar(100) '$.NativeId');

CREATE TABLE #L (
    NativeId nvarchar(100) COLLATE Latin1_General_100_BIN2 NOT NULL PRIMARY KEY,
    NativeParentId nvarchar(100) COLLATE Latin1_General_100_BIN2 NULL,
    NativeFieldKey nvarchar(200) COLLATE Latin1_General_100_BIN2 NULL,
    FieldId uniqueidentifier NULL,
    LocaleScope nvarchar(10) COLLATE Latin1_General_100_BIN2 NOT NULL,
    [Language] nvarchar(50) COLLATE Latin1_General_100_BIN2 NOT NULL,
    [Version] int NOT NULL,
    [Text] nvarchar(max) NOT NULL,
    IsResolved bit NOT NULL,
    ResolvedBy nvarchar(255) NULL,
    ResolvedDate datetime NULL,
    Author nvarchar(255) NOT NULL,
    AuthorDisplayName nvarchar(255) NULL,
    CmsAuthorId nvarchar(100) COLLATE Latin1_General_100_BIN2 NULL,
    Created datetime NOT NULL,
    NativeVersion bigint NOT NULL,
    NewId uniqueidentifier NOT NULL DEFAULT NEWID());
INSERT INTO #L (NativeId, NativeParentId, NativeFieldKey, FieldId, LocaleScope, [Language], [Version], [Text], IsResolved,
    ResolvedBy, ResolvedDate, Author, AuthorDisplayName, CmsAuthorId, Created, NativeVersion)
SELECT NativeId, NativeParentId, NativeFieldKey, FieldId, LocaleScope, [Language], [Version], [Text], IsResolved,
    ResolvedBy, ResolvedDate, Author, AuthorDisplayName, CmsAuthorId, Created, NativeVersion
FROM OPENJSON(@Rows) WITH (
    NativeId nvarchar(100), NativeParentId nvarchar(100), NativeFieldKey nvarchar(200), FieldId uniqueidentifier,
    LocaleScope nvarchar(10), [Language] nvarchar(50), [Version] int, [Text] nvarchar(max), IsResolved bit,
    ResolvedBy nvarchar(255), ResolvedDate datetime, Author nvarchar(255), AuthorDisplayName nvarchar(255),
    CmsAuthorId nvarchar(100), Created datetime, NativeVersion bigint);

-- Tombstones: an expired one lets its id back in; a live one keeps it (and a reply under it) out.
DELETE FROM [Ixrovik.CommentMirrorTombstones] WHERE TombstonedUtc < DATEADD(hour, -24, SYSUTCDATETIME());
DELETE l FROM #L l WHERE EXISTS (SELECT 1 FROM [Ixrovik.CommentMirrorTombstones] t WHERE t.Store = @Store AND t.NativeId = l.NativeId);
DELETE l FROM #L l WHERE l.NativeParentId IS NOT NULL AND NOT EXISTS (SELECT 1 FROM #L p WHERE p.NativeId = l.NativeParentId);

DECLARE @Updated int, @Inserted int, @Removed int, @Adopted int = 0;

-- W12 cmtroute (CM3): reconciliation before import. Adopted intents take their candidate's facts; the candidates of
-- open intents nobody adopted are withheld from the import (they stay listed, so nothing counts them gone).
CREATE TABLE #A (
    IntentId uniqueidentifier NOT NULL PRIMARY KEY,
    NativeId nvarchar(100) COLLATE Latin1_General_100_BIN2 NOT NULL,
    NativeParentId nvarchar(100) COLLATE Latin1_General_100_BIN2 NULL,
    NativeVersion bigint NOT NULL,
    CmsAuthorId nvarchar(100) COLLATE Latin1_General_100_BIN2 NULL,
    [Text] nvarchar(max) NOT NULL,
    IsResolved bit NOT NULL,
    ResolvedBy nvarchar(255) NULL,
    ResolvedDate datetime NULL);
INSERT INTO #A (IntentId, NativeId, NativeParentId, NativeVersion, CmsAuthorId, [Text], IsResolved, ResolvedBy, ResolvedDate)
SELECT IntentId, NativeId, NativeParentId, NativeVersion, CmsAuthorId, [Text], IsResolved, ResolvedBy, ResolvedDate
FROM OPENJSON(@Adoptions) WITH (IntentId uniqueidentifier, NativeId nvarchar(100), NativeParentId nvarchar(100), NativeVersion bigint,
    CmsAuthorId nvarchar(100), [Text] nvarchar(max), IsResolved bit, ResolvedBy nvarchar(255), ResolvedDate datetime);
DELETE a FROM #A a WHERE NOT EXISTS (SELECT 1 FROM #L l WHERE l.NativeId = a.NativeId)
    OR EXISTS (SELECT 1 FROM [Ixrovik.Comments] x WHERE x.TargetStore = @Store AND x.NativeId = a.NativeId);
UPDATE c SET NativeState = N'native', NativeId = a.NativeId, NativeParentId = a.NativeParentId, NativeVersion = a.NativeVersion,
    CmsAuthorId = a.CmsAuthorId, [Text] = a.[Text], IsResolved = a.IsResolved, ResolvedBy = a.ResolvedBy, ResolvedDate = a.ResolvedDate
FROM [Ixrovik.Comments] c JOIN #A a ON c.Id = a.IntentId
WHERE c.Residence = N'native' AND c.NativeState IN (N'posting', N'uncertain') AND c.MainItemStore = @Store AND c.MainItemId = @EntryId;
SET @Adopted = @@ROWCOUNT;
CREATE TABLE #W (NativeId nvarchar(100) COLLATE Latin1_General_100_BIN2 NOT NULL PRIMARY KEY);
INSERT INTO #W (NativeId) SELECT DISTINCT [value] FROM OPENJSON(@Withheld);
DELETE l FROM #L l JOIN #W w ON w.NativeId = l.NativeId
WHERE NOT EXISTS (SELECT 1 FROM [Ixrovik.Comments] x WHERE x.TargetStore = @Store AND x.NativeId = l.NativeId);
DELETE l FROM #L l WHERE l.NativeParentId IS NOT NULL AND NOT EXISTS (SELECT 1 FROM #L p WHERE p.NativeId = l.NativeParentId)
    AND NOT EXISTS (SELECT 1 FROM [Ixrovik.Comments] x WHERE x.TargetStore = @Store AND x.NativeId = l.NativeParentId);
CREATE TABLE #New (Id uniqueidentifier NOT NULL PRIMARY KEY, NativeId nvarchar(100) COLLATE Latin1_General_100_BIN2 NOT NULL);

-- Versions only go up: a mirrored comment takes the listing's facts only from a newer native version.
UPDATE c SET [Text] = l.[Text], IsResolved = l.IsResolved, ResolvedBy = l.ResolvedBy, ResolvedDate = l.ResolvedDate,
    AuthorDisplayName = l.AuthorDisplayName, NativeVersion = l.NativeVersion
FROM [Ixrovik.Comments] c JOIN #L l ON c.TargetStore = @Store AND c.NativeId = l.NativeId
WHERE c.Residence = N'native' AND c.NativeState = N'native' AND c.MainItemStore = @Store AND c.MainItemId = @EntryId
  AND (c.NativeVersion IS NULL OR c.NativeVersion < l.NativeVersion);
SET @Updated = @@ROWCOUNT;

-- New roots at the entry (CM5), then replies at their root's stored coordinate.
INSERT INTO [Ixrovik.Comments] (Id, MainItemId, [Language], [Version], ItemId, FieldId, ParentCommentId, QuoteParentComment,
    Author, AuthorDisplayName, Created, [Text], IsResolved, ResolvedBy, ResolvedDate, MainItemStore, TargetKind, TargetStore,
    TargetLanguage, TargetVersion, Residence, Origin, NativeState, NativeId, NativeParentId, NativeVersion, NativeFieldKey,
    CmsAuthorId, LocaleScope)
OUTPUT inserted.Id, inserted.NativeId INTO #New (Id, NativeId)
SELECT l.NewId, @EntryId, l.[Language], l.[Version], @EntryId, l.FieldId, NULL, 0,
    l.Author, l.AuthorDisplayName, l.Created, l.[Text], l.IsResolved, l.ResolvedBy, l.ResolvedDate, @Store, N'content', @Store,
    l.[Language], l.[Version], N'native', N'cms', N'native', l.NativeId, NULL, l.NativeVersion, l.NativeFieldKey,
    l.CmsAuthorId, l.LocaleScope
FROM #L l
WHERE l.NativeParentId IS NULL
  AND NOT EXISTS (SELECT 1 FROM [Ixrovik.Comments] c WHERE c.TargetStore = @Store AND c.NativeId = l.NativeId);
SET @Inserted = @@ROWCOUNT;

INSERT INTO [Ixrovik.Comments] (Id, MainItemId, [Language], [Version], ItemId, FieldId, ParentCommentId, QuoteParentComment,
    Author, AuthorDisplayName, Created, [Text], IsResolved, ResolvedBy, ResolvedDate, MainItemStore, TargetKind, TargetStore,
    TargetLanguage, TargetVersion, Residence, Origin, NativeState, NativeId, NativeParentId, NativeVersion, NativeFieldKey,
    CmsAuthorId, LocaleScope)
OUTPUT inserted.Id, inserted.NativeId INTO #New (Id, NativeId)
SELECT l.NewId, p.MainItemId, p.[Language], p.[Version], p.ItemId, p.FieldId, p.Id, 0,
    l.Author, l.AuthorDisplayName, l.Created, l.[Text], l.IsResolved, l.ResolvedBy, l.ResolvedDate, p.MainItemStore, p.TargetKind,
    p.TargetStore, p.TargetLanguage, p.TargetVersion, N'native', N'cms', N'native', l.NativeId, l.NativeParentId, l.NativeVersion,
    p.NativeFieldKey, l.CmsAuthorId, p.LocaleScope
FROM #L l
JOIN [Ixrovik.Comments] p ON p.TargetStore = @Store AND p.NativeId = l.NativeParentId AND p.Residence = N'native'
    AND p.MainItemStore = @Store AND p.MainItemId = @EntryId
WHERE l.NativeParentId IS NOT NULL
  AND NOT EXISTS (SELECT 1 FROM [Ixrovik.Comments] c WHERE c.TargetStore = @Store AND c.NativeId = l.NativeId);
SET @Inserted = @Inserted + @@ROWCOUNT;

-- Absence, proven by this complete listing: a confirmed native row it does not hold goes, with its replies.
CREATE TABLE #Gone (Id uniqueidentifier NOT NULL PRIMARY KEY, NativeId nvarchar(100) COLLATE Latin1_General_100_BIN2 NULL);
INSERT INTO #Gone (Id, NativeId)
SELECT c.Id, c.NativeId FROM [Ixrovik.Comments] c
WHERE c.MainItemStore = @Store AND c.MainItemId = @EntryId AND c.Residence = N'native' AND c.NativeState = N'native'
  AND NOT EXISTS (SELECT 1 FROM #Listed x WHERE x.NativeId = c.NativeId);
INSERT INTO #Gone (Id, NativeId)
SELECT r.Id, r.NativeId FROM [Ixrovik.Comments] r JOIN #Gone g ON r.ParentCommentId = g.Id
WHERE NOT EXISTS (SELECT 1 FROM #Gone x WHERE x.Id = r.Id);
INSERT INTO [Ixrovik.CommentMirrorTombstones] (Store, NativeId, EntryId, TombstonedUtc)
SELECT @Store, g.NativeId, @EntryId, SYSUTCDATETIME() FROM #Gone g
WHERE g.NativeId IS NOT NULL
  AND NOT EXISTS (SELECT 1 FROM [Ixrovik.CommentMirrorTombstones] t WHERE t.Store = @Store AND t.NativeId = g.NativeId);
DELETE FROM [Ixrovik.CommentTags] WHERE CommentId IN (SELECT Id FROM #Gone);
DELETE FROM [Ixrovik.Comments] WHERE Id IN (SELECT Id FROM #Gone);
SET @Removed = @@ROWCOUNT;

-- An applied listing is a change to the entry's mirror: the generation goes up, the listing time is stamped.
UPDATE [Ixrovik.CommentMirrorGenerations] SET Generation = Generation + 1, ListedUtc = SYSUTCDATETIME()
WHERE Store = @Store AND EntryId = @EntryId;
IF @@ROWCOUNT = 0
    INSERT INTO [Ixrovik.CommentMirrorGenerations] (Store, EntryId, Generation, ListedUtc)
    VALUES (@Store, @EntryId, 1, SYSUTCDATETIME());

SELECT @Inserted, @Updated, @Removed, @Adopted;
SELECT Id, NativeId FROM #New;
DROP TABLE #Gone; DROP TABLE #L; DROP TABLE #Listed; DROP TABLE #A; DROP TABLE #W; DROP TABLE #New;", connection, transaction) { CommandTimeout = 60 };
            // Each adoption is reduced to the intent id plus the fact fields #A reads. RowJson
            // keeps property names as declared, so they match the OPENJSON column names, and
            // writes dates in a form the datetime columns accept.
            var adoptionJson = JsonConvert.SerializeObject((adoptions ?? Array.Empty<CommentIntentAdoption>()).Select(adoption => new { adoption.IntentId, adoption.Facts.NativeId, adoption.Facts.NativeParentId, adoption.Facts.NativeVersion, adoption.Facts.CmsAuthorId, adoption.Facts.Text, adoption.Facts.IsResolved, adoption.Facts.ResolvedBy, adoption.Facts.ResolvedDate }), RowJson);
            command.Parameters.Add("@Store", SqlDbType.NVarChar, 450).Value = store;
            // Roots are stored at the entry itself, with MainItemId and ItemId both @EntryId,
            // origin 'cms' and state 'native'. Replies copy their parent row's main item,
            // language, version, item, field, target, field key and locale scope, and point
            // ParentCommentId at that row.
            command.Parameters.AddWithValue("@EntryId", entryId);
            // Every row's NativeId also goes into #Listed, so a withheld or tombstoned row still
            // counts as present and is not removed.
            command.Parameters.Add("@Rows", SqlDbType.NVarChar, -1).Value = JsonConvert.SerializeObject(rows, RowJson);
            // An adoption takes effect only while its intent is still posting or uncertain at this
            // entry; @Adopted counts the intents actually bound.
            command.Parameters.Add("@Adoptions", SqlDbType.NVarChar, -1).Value = adoptionJson;
            // Blank and duplicate ids are dropped. A withheld candidate stays in the import only
            // when a row already mirrors it, so that row can still take newer facts.
            command.Parameters.Add("@Withheld", SqlDbType.NVarChar, -1).Value = JsonConvert.SerializeObject((withheld ?? Array.Empty<string>()).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToArray());
            var inserted = 0;
            // Updates take only a listing row whose native version is above the stored one, or any
            // version when none is stored; an equal version changes nothing.
            var updated = 0;
            // Removal reaches only confirmed rows and their direct replies, so open intents of the
            // entry are never counted as gone unless they are such replies.
            var removed = 0;
            var adopted = 0;
            // Pairs each newly inserted row id with its native id, read from the second result
            // set.
            var insertedRows = new List<KeyValuePair<Guid, string>>();
            // The first result set holds the inserted, updated, removed and adopted counts, in
            // that order.
            using (var reader = await command.ExecuteReaderAsync())
            {
                // A batch that returns no count row is an error; the transaction is disposed
                // without a commit and rolls back.
                if (!await reader.ReadAsync()) throw new InvalidOperationException("The mirror apply answered no counts.");
                inserted = reader.GetInt32(0);
                updated = reader.GetInt32(1);
                removed = reader.GetInt32(2);
                adopted = reader.GetInt32(3);
                // The inserted count covers roots and replies; the id list comes from the OUTPUT
                // clauses of both inserts.
                if (await reader.NextResultAsync()) while (await reader.ReadAsync()) insertedRows.Add(new KeyValuePair<Guid, string>(reader.GetGuid(0), reader.GetString(1)));
            }
            // The reader is disposed before the commit, which needs the connection to be free of
            // an open reader.
            transaction.Commit();
            return new CommentMirrorApply(true, inserted, updated, removed, adopted, insertedRows);
        }

        /// <summary>Removes rows a writer proved deleted: the deleted ids and their direct replies, with
        /// tombstones, under the entry's write lock. The generation goes up.</summary>
        public async Task<int> RecordNativeDeletionAsync(string store, Guid entryId, IReadOnlyCollection<string> nativeIds)
        {
            // Removes mirror rows whose native ids a caller reports as deleted in the CMS, under
            // the entry's lock, and answers how many comment rows went.
            RequireEntry(store, entryId);
            // At least one id is required and none may be blank; duplicates are removed before
            // serialization.
            if (nativeIds == null || nativeIds.Count == 0 || nativeIds.Any(string.IsNullOrWhiteSpace)) throw new ArgumentException("The deleted native ids are required.", nameof(nativeIds));
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();
            using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
            await LockedGenerationAsync(connection, transaction, store, entryId);
            int removed;
            // Rows of this entry that carry a deleted id, together with their direct replies, are
            // removed with their tags. A tombstone is written for each deleted id even when no row
            // matched, and each tombstone for these ids has its time reset to now, so a listing
            // that still holds them keeps them out for another 24 hours.
            using (var command = new SqlCommand(@"
CREATE TABLE #Deleted (NativeId nvarchar(100) COLLATE Latin1_General_100_BIN2 NOT NULL PRIMARY KEY);
INSERT INTO #Deleted (NativeId) SELECT DISTINCT [value] FROM OPENJSON(@NativeIds);
CREATE TABLE #Gone (Id uniqueidentifier NOT NULL PRIMARY KEY);
INSERT INTO #Gone (Id)
SELECT c.Id FROM [Ixrovik.Comments] c JOIN #Deleted d ON c.NativeId = d.NativeId
WHERE c.TargetStore = @Store AND c.MainItemStore = @Store AND c.MainItemId = @EntryId AND c.Residence = N'native';
INSERT INTO #Gone (Id)
SELECT r.Id FROM [Ixrovik.Comments] r JOIN #Gone g ON r.ParentCommentId = g.Id WHERE NOT EXISTS (SELECT 1 FROM #Gone x WHERE x.Id = r.Id);
INSERT INTO [Ixrovik.CommentMirrorTombstones] (Store, NativeId, EntryId, TombstonedUtc)
SELECT @Store, d.NativeId, @EntryId, SYSUTCDATETIME() FROM #Deleted d
WHERE NOT EXISTS (SELECT 1 FROM [Ixrovik.CommentMirrorTombstones] t WHERE t.Store = @Store AND t.NativeId = d.NativeId);
UPDATE [Ixrovik.CommentMirrorTombstones] SET TombstonedUtc = SYSUTCDATETIME()
WHERE Store = @Store AND NativeId IN (SELECT NativeId FROM #Deleted);
DELETE FROM [Ixrovik.CommentTags] WHERE CommentId IN (SELECT Id FROM #Gone);
DELETE FROM [Ixrovik.Comments] WHERE Id IN (SELECT Id FROM #Gone);
DECLARE @Removed int = @@ROWCOUNT;
DROP TABLE #Gone; DROP TABLE #Deleted;
SELECT @Removed;", connection, transaction) { CommandTimeout = 60 })
            {
                command.Parameters.Add("@Store", SqlDbType.NVarChar, 450).Value = store;
                command.Parameters.AddWithValue("@EntryId", entryId);
                command.Parameters.Add("@NativeIds", SqlDbType.NVarChar, -1).Value = JsonConvert.SerializeObject(nativeIds.Distinct(StringComparer.Ordinal).ToArray());
                // The count covers removed comment rows, replies included.
                removed = Convert.ToInt32(await command.ExecuteScalarAsync());
            }
            // The generation is raised even when no row was removed; ListedUtc is left unchanged.
            await BumpGenerationAsync(connection, transaction, store, entryId);
            transaction.Commit();
            return removed;
        }

        /// <summary>Writes a writer's own save through to the mirror under the entry's write lock, so every
        /// other editor's listing goes stale. False when the native comment is no longer confirmed or the
        /// stored version is not older.</summary>
        public async Task<bool> WriteThroughAsync(string store, Guid entryId, NativeMirrorRow row)
        {
            // Records a confirmed comment's new text, resolution and display name by native id
            // within this entry.
            RequireEntry(store, entryId);
            RequireRow(row);
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();
            using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
            await LockedGenerationAsync(connection, transaction, store, entryId);
            int changed;
            // Matches only a confirmed row of this entry whose native version is missing or older.
            // Example: with 3 stored, a write of 4 updates the row, and a second write of 4
            // answers false.
            using (var command = new SqlCommand(@"
UPDATE [Ixrovik.Comments] SET [Text] = @Text, IsResolved = @IsResolved, ResolvedBy = @ResolvedBy, ResolvedDate = @ResolvedDate,
    AuthorDisplayName = @AuthorDisplayName, NativeVersion = @NativeVersion
WHERE TargetStore = @Store AND NativeId = @NativeId AND MainItemStore = @Store AND MainItemId = @EntryId
  AND Residence = N'native' AND NativeState = N'native' AND (NativeVersion IS NULL OR NativeVersion < @NativeVersion);
SELECT @@ROWCOUNT;", connection, transaction))
            {
                command.Parameters.Add("@Store", SqlDbType.NVarChar, 450).Value = store;
                command.Parameters.AddWithValue("@EntryId", entryId);
                command.Parameters.Add("@NativeId", SqlDbType.NVarChar, 100).Value = row.NativeId;
                command.Parameters.Add("@Text", SqlDbType.NVarChar, -1).Value = row.Text;
                command.Parameters.AddWithValue("@IsResolved", row.IsResolved);
                command.Parameters.Add("@ResolvedBy", SqlDbType.NVarChar, 255).Value = (object?)row.ResolvedBy ?? DBNull.Value;
                command.Parameters.Add("@ResolvedDate", SqlDbType.DateTime).Value = (object?)row.ResolvedDate ?? DBNull.Value;
                command.Parameters.Add("@AuthorDisplayName", SqlDbType.NVarChar, 255).Value = (object?)row.AuthorDisplayName ?? DBNull.Value;
                command.Parameters.Add("@NativeVersion", SqlDbType.BigInt).Value = row.NativeVersion;
                changed = Convert.ToInt32(await command.ExecuteScalarAsync());
            }
            // On no change, the rollback releases the lock without a bump, so other editors'
            // listings stay valid.
            if (changed == 0) { transaction.Rollback(); return false; }
            await BumpGenerationAsync(connection, transaction, store, entryId);
            transaction.Commit();
            return true;
        }

        /// <summary>
        /// Reads every native row (posting, uncertain or confirmed) of the given entries, newest
        /// first, with their related items.
        /// </summary>
        public async Task<List<Comment>> GetNativeCommentsForEntriesAsync(IReadOnlyCollection<CommentEntry> entries, string locale)
        {
            var comments = new List<Comment>();
            // A null or empty entry collection answers an empty list without a query.
            if (entries == null || entries.Count == 0) return comments;
            // '*' requests every locale.
            if (locale != "*" && !CommentIdentity.IsLanguage(locale))
                throw new ArgumentException("A concrete locale or the explicit wildcard is required.", nameof(locale));
            // A null entry becomes an empty id and is refused, so the Select below never
            // dereferences null.
            foreach (var entry in entries) RequireEntry(entry?.Store, entry?.ItemId ?? Guid.Empty);
            using var connection = new SqlConnection(_connectionString);
            // DISTINCT collapses duplicate entries so each comment appears once. With a concrete
            // locale, entry-scoped rows are returned whatever their language.
            using var command = new SqlCommand(@"
WITH Entries AS (SELECT DISTINCT Store, ItemId FROM OPENJSON(@Entries) WITH (Store nvarchar(450), ItemId uniqueidentifier))
SELECT c.Id, c.MainItemId, c.Language, c.Version, c.ItemId, c.FieldId, c.FieldValue, c.ParentCommentId,
       c.QuoteParentComment, c.RangeStart, c.RangeEnd, c.Author, c.AuthorDisplayName, c.Created, c.[Text], c.IsResolved, c.ResolvedBy,
       c.ResolvedDate, c.Tags, c.SuggestedEditId, c.MainItemStore, c.TargetKind, c.TargetStore, c.TargetLanguage, c.TargetVersion,
       c.Residence, c.Origin, c.LocaleScope, c.ContextMainStore, c.ContextMainId, c.ContextMainLanguage, c.ContextMainVersion, c.NativeId, c.NativeParentId,
       c.NativeVersion, c.NativeState, c.NativeFieldKey, c.CmsAuthorId
FROM Entries e JOIN [Ixrovik.Comments] c WITH (NOLOCK)
  ON c.MainItemStore = e.Store COLLATE Latin1_General_100_BIN2 AND c.MainItemId = e.ItemId
WHERE c.Residence = N'native' AND (@Locale = N'*' OR c.LocaleScope = N'entry' OR c.[Language] = @Locale)
ORDER BY c.Created DESC", connection);
            command.Parameters.Add("@Entries", SqlDbType.NVarChar, -1).Value = JsonConvert.SerializeObject(entries.Select(entry => new { Store = entry.Store, ItemId = entry.ItemId }));
            command.Parameters.Add("@Locale", SqlDbType.NVarChar, 50).Value = locale;
            await connection.OpenAsync();
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync()) comments.Add(ReadComment(reader));
            await PopulateCommentRelatedItemsAsync(comments);
            return comments;
        }

        /// <summary>
        /// Reads the entry's generation under UPDLOCK and HOLDLOCK inside the caller's transaction.
        /// Other writers of the same entry wait until that transaction ends, even when no row
        /// exists yet, because HOLDLOCK locks the key range. A missing row reads as 0.
        /// </summary>
        private static async Task<long> LockedGenerationAsync(SqlConnection connection, SqlTransaction transaction, string store, Guid entryId)
        {
            using var command = new SqlCommand("SELECT Generation FROM [Ixrovik.CommentMirrorGenerations] WITH (UPDLOCK, HOLDLOCK)\nWHERE Store = @Store AND EntryId = @EntryId", connection, transaction);
            command.Parameters.Add("@Store", SqlDbType.NVarChar, 450).Value = store;
            command.Parameters.AddWithValue("@EntryId", entryId);
            var value = await command.ExecuteScalarAsync();
            return value == null || value is DBNull ? 0 : Convert.ToInt64(value);
        }

        /// <summary>
        /// Raises the generation by one. For an entry without a row, it inserts 1 with ListedUtc
        /// NULL, so ReadMirrorStateAsync still reports the entry as never listed. It must run in
        /// the transaction that called LockedGenerationAsync.
        /// </summary>
        private static async Task BumpGenerationAsync(SqlConnection connection, SqlTransaction transaction, string store, Guid entryId)
        {
            using var command = new SqlCommand(@"
UPDATE [Ixrovik.CommentMirrorGenerations] SET Generation = Generation + 1 WHERE Store = @Store AND EntryId = @EntryId;
IF @@ROWCOUNT = 0
    INSERT INTO [Ixrovik.CommentMirrorGenerations] (Store, EntryId, Generation, ListedUtc) VALUES (@Store, @EntryId, 1, NULL);", connection, transaction);
            command.Parameters.Add("@Store", SqlDbType.NVarChar, 450).Value = store;
            command.Parameters.AddWithValue("@EntryId", entryId);
            await command.ExecuteNonQueryAsync();
        }

        private static void RequireEntry(string store, Guid entryId)
        {
            // Both an explicit store and a non-empty entry id are required.
            if (!CommentIdentity.IsStore(store) || entryId == Guid.Empty) throw new ArgumentException("An explicit store and entry are required.");
        }

        private static void RequireRow(NativeMirrorRow row)
        {
            // A payload that does not fit the columns is rejected with a message instead of failing the
            // listing apply with a column-width error.
            if (row == null) throw new ArgumentException("A mirror row cannot be null.");
            // A null NativeParentId marks a root, while an empty string is refused. Ids may have
            // at most 100 characters, Version must be at least 0 and NativeVersion at least 1.
            // Example: a row with NativeVersion 0 fails the whole listing.
            if (string.IsNullOrWhiteSpace(row.NativeId) || row.NativeId.Length > 100 ||
                (row.NativeParentId != null && (row.NativeParentId.Length == 0 || row.NativeParentId.Length > 100)) ||
                row.LocaleScope is not ("entry" or "field") || !CommentIdentity.IsLanguage(row.Language) || row.Version < 0 || row.Text == null ||
                string.IsNullOrWhiteSpace(row.Author) || row.NativeVersion < 1)
                throw new ArgumentException("A mirror row names its native id, locale scope, locale, author, body and native version.");
        }

        /// <summary>Read filters take a concrete language or the explicit '*' wildcard.</summary>
        internal static void RequireReadScope(string store, Guid itemId, string language, int? version)
        {
            // Example: ('*', null) passes, ('*', -1) fails on the version, and an empty item id
            // fails whatever the language.
            if (!CommentIdentity.IsStore(store) || itemId == Guid.Empty || (language != "*" && !CommentIdentity.IsLanguage(language)) || version is < 0)
                throw new ArgumentException("An explicit store/item and a concrete or explicit wildcard read filter are required.");
        }

        private static string? NullableString(SqlDataReader reader, string column)
        {
            // Returns null for a NULL column and otherwise the string; a column missing from the
            // query throws from GetOrdinal.
            return reader.IsDBNull(reader.GetOrdinal(column)) ? null : reader.GetString(reader.GetOrdinal(column));
        }

        /// <summary>
        /// Binds the five coordinate parameters shared by the writes, each with an explicit type
        /// and size, after checking the comment again.
        /// </summary>
        internal static void BindCoordinate(SqlCommand command, Comment comment)
        {
            CommentIdentity.RequireWritable(comment);
            command.Parameters.Add("@MainItemStore", SqlDbType.NVarChar, 450).Value = comment.MainItemStore!;
            command.Parameters.Add("@TargetKind", SqlDbType.NVarChar, 20).Value = comment.TargetKind!;
            command.Parameters.Add("@TargetStore", SqlDbType.NVarChar, 450).Value = comment.TargetStore!;
            command.Parameters.Add("@TargetLanguage", SqlDbType.NVarChar, 50).Value = comment.TargetLanguage!;
            command.Parameters.Add("@TargetVersion", SqlDbType.Int).Value = comment.TargetVersion!.Value;
        }

        /// <summary>
        /// Returns the qualified references in input order, dropping any later one that
        /// CommentIdentity.SameReference finds equal to one already kept.
        /// </summary>
        internal static IReadOnlyList<CommentRelatedItem> QualifiedReferences(IEnumerable<CommentRelatedItem> references)
        {
            var kept = new List<CommentRelatedItem>();
            foreach (var reference in references ?? Enumerable.Empty<CommentRelatedItem>())
            {
                if (reference is not null && reference.ReferenceKind is null) continue; // unqualified legacy references stay as stored
                // Anything other than an unqualified legacy reference must be qualified, or the
                // whole call throws.
                if (!CommentIdentity.IsQualifiedReference(reference))
                    throw new ArgumentException("Related items require an explicit content store or settings-tag discriminator.", nameof(references));
                if (!kept.Any(existing => CommentIdentity.SameReference(existing, reference))) kept.Add(reference);
            }
            return kept;
        }

        /// <summary>
        /// Replaces a comment's qualified references inside the caller's transaction. Unqualified
        /// entries are only checked against the stored legacy rows and never inserted.
        /// </summary>
        private static async Task ReplaceReferencesAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            Guid commentId,
            IEnumerable<CommentRelatedItem> references,
            string createdBy)
        {
            // A null sequence counts as empty, which removes every content and setting-tag
            // reference.
            var submitted = references?.ToList() ?? new();
            // The stored rows are read only when some submitted reference lacks a kind, because
            // only those need checking against them.
            if (submitted.Any(reference => reference?.ReferenceKind is null))
            {
                var retained = new List<CommentRelatedItem>();
                // Only stored rows without a reference kind can vouch for an unqualified
                // submission.
                using var read = new SqlCommand("SELECT ItemId, Store FROM [Ixrovik.CommentTags] WHERE CommentId = @CommentId AND ReferenceKind IS NULL", connection, transaction);
                read.Parameters.AddWithValue("@CommentId", commentId);
                using (var reader = await read.ExecuteReaderAsync()) while (await reader.ReadAsync())
                        retained.Add(new CommentRelatedItem { ItemId = reader.GetGuid(0), Store = reader.IsDBNull(1) ? null : reader.GetString(1) });
                // Fails before anything is deleted, so a refused submission leaves all tags
                // unchanged.
                RequireRetainedLegacyReferences(submitted, retained);
            }
            var qualified = QualifiedReferences(submitted);
            // Only content and setting-tag rows are replaced. Legacy rows without a kind, and any
            // other kind, stay, which is why a resubmitted legacy reference is skipped rather than
            // inserted again.
            using (var cleanup = new SqlCommand("DELETE FROM [Ixrovik.CommentTags] WHERE CommentId = @CommentId AND ReferenceKind IN (N'content', N'setting-tag')", connection, transaction))
            {
                cleanup.Parameters.AddWithValue("@CommentId", commentId);
                await cleanup.ExecuteNonQueryAsync();
            }
            // One INSERT per reference, all within the caller's transaction.
            foreach (var item in qualified)
            {
                using var command = new SqlCommand(@"INSERT INTO [Ixrovik.CommentTags]
                    (CommentId, ItemId, Created, CreatedBy, ReferenceKind, Store)
                    VALUES (@CommentId, @ItemId, @Created, @CreatedBy, @ReferenceKind, @Store)", connection, transaction);
                command.Parameters.AddWithValue("@CommentId", commentId);
                command.Parameters.AddWithValue("@ItemId", item.ItemId);
                // A Created before 1753, including the default, becomes the current UTC time.
                command.Parameters.AddWithValue("@Created", item.Created < new DateTime(1753, 1, 1) ? DateTime.UtcNow : item.Created);
                // CreatedBy comes from the item, then createdBy, and is NULL when both are
                // missing.
                command.Parameters.AddWithValue("@CreatedBy", (object?)item.CreatedBy ?? createdBy ?? (object)DBNull.Value);
                command.Parameters.Add("@ReferenceKind", SqlDbType.NVarChar, 20).Value = item.ReferenceKind!;
                command.Parameters.Add("@Store", SqlDbType.NVarChar, 450).Value = (object?)item.Store ?? DBNull.Value;
                await command.ExecuteNonQueryAsync();
            }
        }

        /// <summary>Migration-era references without discriminators are the only thing an unqualified input can
        /// preserve, and only against an exactly equal retained (item, store) pair.</summary>
        internal static void RequireRetainedLegacyReferences(IEnumerable<CommentRelatedItem> submitted, IEnumerable<CommentRelatedItem> retained)
        {
            // The retained rows are materialized once, so each submitted reference is checked
            // against the same list.
            var retainedRows = retained.ToList();
            // Example: an unqualified reference (item X, store S) passes only if a stored row
            // without a kind has ItemId X and Store S exactly; the stores are compared ordinally
            // and null matches only null. A null element also fails here.
            foreach (var reference in submitted.Where(reference => reference?.ReferenceKind is null))
                if (reference is null || !retainedRows.Any(row => row.ItemId == reference.ItemId && row.Store == reference.Store))
                    throw new ArgumentException("New related references must declare their content/settings identity; unknown legacy references cannot be copied or reclassified.");
        }
    }
}
