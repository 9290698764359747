/*
 * Persists and searches vector embeddings in SQL Server, and keeps the queue of embedding requests
 * and provider batches that feed them. A write replaces non-finite components with zero, scales
 * the vector to unit length, projects it through a per-dimension random matrix into a 16-value
 * sketch, picks its nearest cached centroid, encodes it as half-precision bytes and inserts it
 * with its resolved tags in one transaction. A query runs the same preprocessing and projection,
 * chooses clusters to probe, asks a stored procedure for coarse candidates by sketch and tag
 * filters, then reloads those rows and ranks them by exact cosine. Centroids are cached per
 * generation in each instance and are dropped when a generation's centroids are reseeded,
 * activated or deleted, while projection matrices are cached for the whole process. Every
 * connection comes from CreateConnection, and writes that can deadlock run through a retry helper
 * that reruns the whole unit of work on a fresh connection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Search;

namespace Ixrovik.AiSearch
{
    public class EmbeddingRepository: IEmbeddingRepository
    {
        /// <summary>
        /// The constructor accepts null here; the retry helper's warnings go through ?. and any
        /// exception thrown while logging is swallowed.
        /// </summary>
        private readonly ITraceLog _traceLog;
        /// <summary>
        /// Optional connection factory; when it is null, CreateConnection builds each connection
        /// from the resolved Ixrovik connection string instead.
        /// </summary>
        private readonly Func<SqlConnection> _connections;

        /// <summary>
        /// Centroid lists per generation, filled lazily by GetCentroidsAsync. This is an instance
        /// field, so each repository instance loads and invalidates its own copy; the lists are
        /// handed to callers by reference and only read by them.
        /// </summary>
        private readonly ConcurrentDictionary<int, List<Centroid>> CentroidsByGeneration = new ConcurrentDictionary<int, List<Centroid>>();

        // Static cache for projection matrices keyed by embedding dimension.
        // Every row hashed against the same dim shares a single sketch space, which is required for
        // sketch scores to be comparable.
        private static readonly ConcurrentDictionary<int, float[]> ProjectionMatricesByDim = new ConcurrentDictionary<int, float[]>();

        // Number of sketch columns persisted per embedding row.
        // Must match the S1..SN columns of [Ixrovik.Embeddings] and the @qN parameters built in QueryAsync.
        private const int SketchSize = 16;

        /// <summary>
        /// Only stores the two dependencies; nothing connects here, so a missing connection string
        /// first surfaces on the first database call.
        /// </summary>
        public EmbeddingRepository(ITraceLog traceLog, Func<SqlConnection> connections = null)
        {
            _traceLog = traceLog;
            _connections = connections;
        }

        /// <summary>
        /// Builds a one-column "Value" DataTable for a [Ixrovik.StringList] table-valued parameter.
        /// A null sequence gives an empty table, which the stored procedure receives as an empty
        /// list.
        /// </summary>
        internal static DataTable gup(IEnumerable<string> vals)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("Value", typeof(string));

            // Values are copied as given, including duplicates; the callers in this class pass
            // lists already produced by EmbeddingTags.Distinct.
            if (vals != null)
            {
                foreach (var v in vals)
                    dt.Rows.Add(v);
            }

            return dt;
        }

        // Tags for an item: the item itself, its Type and each of its ancestors.
        internal static HashSet<string> ResolveTags(string contentStore, Guid itemId)
        {
            // The store is validated before any tag is built, so a bad store throws instead of
            // returning a partial set.
            ValidateStore(contentStore);

            // Ordinal comparison keeps tags that differ only by case apart. The item's own tag is
            // added before the try block, so it survives any failure in the lookups below.
            var tags = new HashSet<string>(StringComparer.Ordinal);
            tags.Add(EmbeddingTags.OfItem(itemId));

            try
            {
                // A null description, or one whose reference points at a different store, ends
                // resolution with only the item's own tag.
                var stub = Ixrovik.Operations.ContractBrowseTree.Describe(contentStore, itemId, null);
                if (stub == null || !string.Equals(stub.Reference.StoreId, contentStore, StringComparison.Ordinal))
                    return tags;
                // The Type becomes a tag only when it is not blank.
                if (!string.IsNullOrWhiteSpace(stub.Type))
                    tags.Add(stub.Type);

                var ancestors = Ixrovik.Operations.ContractBrowseTree.AncestorIdsOf(contentStore, itemId);

                // The ancestor walk stops at the first empty Guid, after 256 ancestors, or at the
                // first ancestor whose tag is already in the set, which also ends a walk that
                // comes back to an id already seen. Example: ancestors [A, B, Guid.Empty, C] add
                // tags for A and B only.
                var seen = 0;
                // A null ancestor sequence is treated as empty, leaving the item and Type tags.
                foreach (var ancestorId in ancestors ?? Array.Empty<Guid>())
                {
                    if (ancestorId == Guid.Empty) break;
                    if (seen++ >= 256 || !tags.Add(EmbeddingTags.OfItem(ancestorId)))
                        break;
                }
            }
            catch
            {
                // Tag resolution is best effort; the item's own tag is always kept.
            }

            return tags;
        }

        internal static void ValidateStore(string contentStore)
        {
            // Rejects null or blank names, names over 450 characters (the NVarChar(450) width of
            // every @Store parameter in this class), names with leading or trailing whitespace,
            // and names containing a NUL character. Example: " main" fails the Trim comparison and
            // throws ArgumentException.
            if (string.IsNullOrWhiteSpace(contentStore)
                || contentStore.Length > 450
                || !string.Equals(contentStore, contentStore.Trim(), StringComparison.Ordinal)
                || contentStore.IndexOf('\0') >= 0)
                throw new ArgumentException("An explicit valid content store is required.", nameof(contentStore));
        }

        /// <summary>
        /// Bounds enforced by ValidateCandidateLimits; together with MaxCandidateRows they cap
        /// topK, alpha and their product before QueryAsync sends them to the coarse search
        /// procedure.
        /// </summary>
        public const int MinTopK = 1;
        public const int MaxTopK = 500;
        public const int MinAlpha = 1;
        public const int MaxAlpha = 20;
        public const int MaxCandidateRows = 5000;
        /// <summary>
        /// Generation 0, which is also the default generationId of the embedding and centroid
        /// methods below.
        /// </summary>
        public const int LegacyGenerationId = 0;

        /// <summary>
        /// Returns an error message, or null when both values are acceptable. The product check
        /// divides instead of multiplying: with integer division, topK &gt; 5000 / alpha is true
        /// exactly when topK * alpha &gt; 5000. Example: alpha 20 gives 5000 / 20 = 250, so topK
        /// 250 passes and 251 fails; alpha 3 gives 1666, which topK cannot reach because MaxTopK is
        /// 500.
        /// </summary>
        public static string ValidateCandidateLimits(int topK, int alpha)
        {
            if (topK < MinTopK || topK > MaxTopK)
                return $"topK must be between {MinTopK} and {MaxTopK}.";
            if (alpha < MinAlpha || alpha > MaxAlpha)
                return $"alpha must be between {MinAlpha} and {MaxAlpha}.";
            if (topK > MaxCandidateRows / alpha)
                return $"topK * alpha must not exceed {MaxCandidateRows}.";
            return null;
        }

        /// <summary>
        /// Drops one generation's cached centroids so the next GetCentroidsAsync reloads them from
        /// the table; a generation that was never cached is ignored.
        /// </summary>
        private void InvalidateCentroidsCache(int generationId)
        {
            CentroidsByGeneration.TryRemove(generationId, out _);
        }

        private static bool IsSqlDeadlock(SqlException ex)
        {
            // 1205 is the SQL Server error number for a deadlock victim; a null exception or any
            // other error number is not retried.
            return ex != null && ex.Number == 1205;
        }

        // Runs the operation, retrying only on SQL deadlock (1205) with exponential backoff and jitter.
        private async Task ExecuteWithDeadlockRetryAsync(Func<Task> operation, string operationName, Guid? itemId = null, int maxAttempts = 6)
        {
            // The null check comes before the loop so a missing operation fails at once instead of
            // on the first attempt.
            if (operation == null) throw new ArgumentNullException(nameof(operation));

            // Seeded from the tick count and the thread id, so callers that deadlock at the same
            // moment on different threads tend to draw different jitter values.
            var rng = new Random(Environment.TickCount * 31 + Thread.CurrentThread.ManagedThreadId);
            // Every attempt invokes operation afresh, so the operation must open its own
            // connection and transaction each time, as every lambda passed in this class does.
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    await operation();
                    return;
                }
                catch (SqlException ex) when (IsSqlDeadlock(ex) && attempt < maxAttempts)
                {
                    // Delay is 50 ms times 2^(attempt-1), with the exponent capped at 5, plus 0 to
                    // 99 ms of jitter. Example with the default six attempts: retries after
                    // attempts 1 to 5 wait 50-149, 100-199, 200-299, 400-499 and 800-899 ms; a
                    // deadlock on attempt 6 fails the exception filter and propagates to the
                    // caller.
                    var delay = 50 * (int)Math.Pow(2, Math.Min(attempt - 1, 5)) + rng.Next(0, 100);
                    // A failure while logging is swallowed so it cannot replace the deadlock that
                    // is being retried.
                    try
                    {
                        _traceLog?.Warn<EmbeddingRepository>($"SQL deadlock (1205) in {operationName}{(itemId.HasValue ? $" for item {itemId}" : "")}. Retrying in {delay}ms (attempt {attempt}/{maxAttempts}).");
                    }
                    catch { }
                    await Task.Delay(delay);
                }
            }
        }

        /// <summary>
        /// Same retry policy for operations that return a value; the result of the first attempt
        /// that completes is returned to the caller.
        /// </summary>
        private async Task<T> ExecuteWithDeadlockRetryAsync<T>(Func<Task<T>> operation, string operationName, Guid? itemId = null, int maxAttempts = 6)
        {
            if (operation == null) throw new ArgumentNullException(nameof(operation));

            var rng = new Random(Environment.TickCount * 31 + Thread.CurrentThread.ManagedThreadId);
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    return await operation();
                }
                catch (SqlException ex) when (IsSqlDeadlock(ex) && attempt < maxAttempts)
                {
                    var delay = 50 * (int)Math.Pow(2, Math.Min(attempt - 1, 5)) + rng.Next(0, 100);
                    try
                    {
                        _traceLog?.Warn<EmbeddingRepository>($"SQL deadlock (1205) in {operationName}{(itemId.HasValue ? $" for item {itemId}" : "")}. Retrying in {delay}ms (attempt {attempt}/{maxAttempts}).");
                    }
                    catch { }
                    await Task.Delay(delay);
                }
            }

            return await operation();
        }

        /// <summary>
        /// Counts distinct (Store, ItemID) pairs in one generation, so an item stored under several
        /// languages counts once and rows with a null Store are left out. A null or DBNull scalar
        /// reads as 0.
        /// </summary>
        public async Task<int> GetIndexedItemCountAsync(int generationId = 0)
        {
            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand("SELECT COUNT(*) FROM (SELECT DISTINCT [Store], [ItemID] FROM [Ixrovik.Embeddings] WHERE [Store] IS NOT NULL AND [GenerationId] = @GenerationId) items", conn))
            {
                cmd.Parameters.Add(new SqlParameter("@GenerationId", SqlDbType.Int) { Value = generationId });
                await conn.OpenAsync();
                var v = await cmd.ExecuteScalarAsync();
                return v == null || v is DBNull ? 0 : Convert.ToInt32(v);
            }
        }

        // Tag rows are deleted in 128-row chunks so each statement holds small, short lock sets.
        private const int EmbeddingCleanupBatchSize = 128;

        // Drops a single item's stored vectors. generationId null = remove the item from every generation;
        // a non-null generationId scopes the delete to that one generation.
        public async Task RemoveEmbeddingsAsync(string contentStore, Guid itemId, int? generationId = null)
        {
            // The store is validated before any SQL is built or a connection is opened.
            ValidateStore(contentStore);
            // The filter text and the @GenerationId parameter below are added under the same
            // HasValue test and must stay paired, or the script references an undeclared
            // parameter.
            var generationFilter = generationId.HasValue
                ? " AND e.GenerationId = @GenerationId"
                : string.Empty;

            // First lock all target rows, then remove child tags before parents in bounded batches.
            await ExecuteWithDeadlockRetryAsync(async () =>
            {
                // Each retry attempt opens a new connection and transaction; an attempt that fails
                // is not committed, so its partial deletes are rolled back before the next attempt
                // starts.
                using (var conn = CreateConnection())
                {
                    await conn.OpenAsync();
                    using var tx = conn.BeginTransaction();

                    // The script first copies the item's RowIds into @TargetRows under UPDLOCK and
                    // HOLDLOCK, reading through the store-item index in Languages, GenerationId,
                    // RowId order, so every target row is locked before anything is deleted. It
                    // then walks those ids in ascending chunks of @BatchSize, with @LastRowId as a
                    // keyset cursor, deleting each chunk's tag rows, and finally deletes the
                    // embedding rows. Example: 300 target rows clear their tags in chunks of 128,
                    // 128 and 44, then one embedding delete.
                    using (var cmd = new SqlCommand($@"
							DECLARE @TargetRows TABLE
							(
								RowId bigint NOT NULL PRIMARY KEY
							);

							INSERT INTO @TargetRows (RowId)
							SELECT TOP (2147483647) e.RowId
							FROM [Ixrovik.Embeddings] e WITH (UPDLOCK, HOLDLOCK, ROWLOCK, INDEX([UX_Ixrovik_Embeddings_StoreItemLanguageGeneration]))
							WHERE e.Store = @Store AND e.ItemID = @ItemID" + generationFilter + @"
							ORDER BY e.Languages, e.GenerationId, e.RowId
							OPTION (MAXDOP 1);

							DECLARE @BatchRows TABLE
							(
								RowId bigint NOT NULL PRIMARY KEY
							);
							DECLARE @LastRowId bigint = -1;

							WHILE 1 = 1
							BEGIN
								DELETE FROM @BatchRows;
								INSERT INTO @BatchRows (RowId)
								SELECT TOP (@BatchSize) RowId
								FROM @TargetRows
								WHERE RowId > @LastRowId
								ORDER BY RowId;

								IF @@ROWCOUNT = 0 BREAK;

								DELETE et
								FROM [Ixrovik.EmbeddingTags] et WITH (ROWLOCK, INDEX([IX_Ixrovik_EmbeddingTags_RowId_RefItemID]))
								INNER JOIN @BatchRows batch ON batch.RowId = et.RowId
								OPTION (MAXDOP 1);

								SELECT @LastRowId = MAX(RowId) FROM @BatchRows;
							END;

							DELETE e
							FROM [Ixrovik.Embeddings] e WITH (ROWLOCK)
							INNER JOIN @TargetRows target ON target.RowId = e.RowId
							OPTION (MAXDOP 1);", conn, tx))
                    {
                        cmd.Parameters.Add(new SqlParameter("@ItemID", SqlDbType.UniqueIdentifier) { Value = itemId });
                        cmd.Parameters.Add(new SqlParameter("@Store", SqlDbType.NVarChar, 450) { Value = contentStore });
                        if (generationId.HasValue)
                            cmd.Parameters.Add(new SqlParameter("@GenerationId", SqlDbType.Int) { Value = generationId.Value });
                        cmd.Parameters.Add(new SqlParameter("@BatchSize", SqlDbType.Int) { Value = EmbeddingCleanupBatchSize });
                        await cmd.ExecuteNonQueryAsync();
                    }

                    // Commit happens only after the whole script has run; the locks taken on the
                    // target rows are held until this point.
                    tx.Commit();
                }
            }, nameof(RemoveEmbeddingsAsync), itemId);
        }

        /// <summary>
        /// Lists each distinct non-null store that has at least one embedding row in any
        /// generation, in no guaranteed order.
        /// </summary>
        public async Task<IReadOnlyList<string>> GetEmbeddedStoresAsync()
        {
            var stores = new List<string>();
            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand("SELECT DISTINCT [Store] FROM [Ixrovik.Embeddings] WHERE [Store] IS NOT NULL", conn))
            {
                await conn.OpenAsync();
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                    stores.Add(reader.GetString(0));
            }
            return stores;
        }

        // Chunk size for removing a store's embeddings. Each chunk runs in its own short transaction
        // so concurrent sessions are not blocked by one long whole-store delete.
        private const int StorePurgeBatchSize = 500;

        // One bounded chunk: picks the store's next rows by RowId, deletes their tags, then the rows,
        // and returns the count and the last RowId removed.
        internal const string StorePurgeBatch = @"
						DECLARE @BatchRows TABLE (RowId bigint NOT NULL PRIMARY KEY);
						INSERT INTO @BatchRows (RowId)
						SELECT TOP (@BatchSize) e.RowId
						FROM [Ixrovik.Embeddings] e WITH (INDEX(1), UPDLOCK, ROWLOCK)
						WHERE e.RowId > @AfterRowId AND e.Store = @Store
						ORDER BY e.RowId;

						DELETE et
						FROM [Ixrovik.EmbeddingTags] et WITH (ROWLOCK, INDEX([IX_Ixrovik_EmbeddingTags_RowId_RefItemID]))
						INNER JOIN @BatchRows batch ON batch.RowId = et.RowId;

						DELETE e
						FROM [Ixrovik.Embeddings] e WITH (ROWLOCK)
						INNER JOIN @BatchRows batch ON batch.RowId = e.RowId;

						SELECT COUNT(*), MAX(RowId) FROM @BatchRows;";

        // Removes all vectors of a store in bounded chunks; returns the number of rows removed.
        public async Task<int> RemoveStoreEmbeddingsAsync(string contentStore)
        {
            // Validation comes first, so an invalid store deletes nothing.
            ValidateStore(contentStore);
            var removed = 0;

            // Keyset cursor: each chunk resumes after the last RowId removed.
            var after = 0L;
            // Each pass removes one chunk; the loop ends on the first chunk shorter than
            // StorePurgeBatchSize.
            while (true)
            {
                // Each chunk is its own retried transaction. A chunk that deadlocks is rerun from
                // the same cursor, because after only advances once a chunk has committed and
                // returned.
                var (rows, nextCursor) = await ExecuteWithDeadlockRetryAsync(async () =>
                {
                    using (var conn = CreateConnection())
                    {
                        await conn.OpenAsync();
                        using var tx = conn.BeginTransaction();

                        int rowCount;
                        long nextAfter;

                        using (var cmd = new SqlCommand(StorePurgeBatch, conn, tx))
                        {
                            cmd.Parameters.Add(new SqlParameter("@Store", SqlDbType.NVarChar, 450) { Value = contentStore });
                            cmd.Parameters.Add(new SqlParameter("@BatchSize", SqlDbType.Int) { Value = StorePurgeBatchSize });
                            cmd.Parameters.Add(new SqlParameter("@AfterRowId", SqlDbType.BigInt) { Value = after });
                            using var reader = await cmd.ExecuteReaderAsync();
                            // The batch script ends with exactly one aggregate row, so a single
                            // ReadAsync reaches it; COUNT is an int, and MAX is null when the
                            // chunk found no rows.
                            await reader.ReadAsync();
                            rowCount = reader.GetInt32(0);
                            // An empty chunk leaves the cursor where it was.
                            nextAfter = (reader.IsDBNull(1) ? after : reader.GetInt64(1));
                        }

                        tx.Commit();
                        return (rowCount, nextAfter);
                    }
                }, nameof(RemoveStoreEmbeddingsAsync));

                // Example: 1,200 rows are removed as 500, 500 and 200, and the loop ends after the
                // short third chunk with 1,200 returned; exactly 1,000 rows need a third, empty
                // chunk before the loop ends.
                removed += rows;
                after = nextCursor;

                // A short batch means no row above the confirmed cursor remains.
                if (rows < StorePurgeBatchSize) break;
            }

            return removed;
        }

        /// <summary>
        /// Appends a new embedding row with its tags; it never updates or removes an existing row
        /// for the same item, language or generation.
        /// </summary>
        public async Task StoreEmbeddingAsync(string contentStore, Guid itemId, string languages, float[] embedding, DateTime? createdAt = null, byte[] contentHash = null, int generationId = 0)
        {
            ValidateStore(contentStore);
            // A null or empty vector returns without writing anything and without resolving tags.
            if (embedding == null || embedding.Length == 0) return;
            // NaN and infinite components become 0 before normalization, so the stored vector, its
            // sketch and its cluster all come from the same unit vector.
            var normalized = Normalize(SanitizeFinite(embedding));
            int dim = normalized.Length;

            // Get or create projection matrix for this embedding dimension
            var projectionMatrix = GetOrCreateProjection(dim);

            // Project the normalized embedding through the shared projection matrix.
            var sketch = Project(normalized, projectionMatrix, dim, SketchSize);

            // Compute cluster assignment using normalized vectors and cosine similarity (higher = closer)
            int clusterId = await GetNearestClusterIdAsync(normalized, generationId);
            // Only the normalized vector is stored, at two bytes per component; a 1536-component
            // vector becomes 3072 bytes. The cluster chosen above is 0 when the generation has no
            // centroids, and the call throws when centroids exist but none has this vector's
            // length.
            var fp16 = Float32ToHalfBytes(normalized);

            // Resolve tags (the item itself, its Type and its ancestors) outside any transaction,
            // so a slow ancestor walk never keeps a write transaction and its locks open.
            var resolvedTags = ResolveTags(contentStore, itemId);
            // Same one-column Value layout that gup builds for the [Ixrovik.StringList] table
            // type.
            var tagsTvp = new DataTable();
            tagsTvp.Columns.Add("Value", typeof(string));
            foreach (var t in resolvedTags) tagsTvp.Rows.Add(t);

            // Retry only on deadlock (1205) with capped backoff; everything computed above is reused,
            // so a retried attempt is safe.
            await ExecuteWithDeadlockRetryAsync(async () =>
            {
                // The embedding row and its tag rows are inserted in one transaction, so an
                // attempt that fails leaves neither behind, and a retried attempt reuses the
                // vector, sketch, cluster and tags computed above.
                using (var conn = CreateConnection())
                {
                    await conn.OpenAsync();
                    using var tx = conn.BeginTransaction();

                    long rowId;

                    // OUTPUT INSERTED.RowId returns the new row's identity, which the tag rows
                    // inserted next must carry.
                    using (var cmd = new SqlCommand(@"
							INSERT INTO [Ixrovik.Embeddings]
							([Store],[ItemID],[Languages],[Embedding],[ClusterId],[GenerationId],
							 [S1],[S2],[S3],[S4],[S5],[S6],[S7],[S8],[S9],[S10],[S11],[S12],[S13],[S14],[S15],[S16],[Hash],[DateTime])
							OUTPUT INSERTED.RowId
							VALUES
							(@Store,@ItemID,@Languages,@Embedding,@ClusterId,@GenerationId,
							 @S1,@S2,@S3,@S4,@S5,@S6,@S7,@S8,@S9,@S10,@S11,@S12,@S13,@S14,@S15,@S16,@Hash,@DateTime)
						", conn, tx))
                    {
                        cmd.Parameters.Add(new SqlParameter("@ItemID", SqlDbType.UniqueIdentifier) { Value = itemId });
                        cmd.Parameters.Add(new SqlParameter("@GenerationId", SqlDbType.Int) { Value = generationId });
                        // A null languages value is stored as an empty string.
                        cmd.Parameters.Add(new SqlParameter("@Languages", SqlDbType.NVarChar, 100) { Value = languages ?? string.Empty });
                        cmd.Parameters.Add(new SqlParameter("@Store", SqlDbType.NVarChar, 450) { Value = contentStore });
                        cmd.Parameters.Add(new SqlParameter("@Embedding", SqlDbType.VarBinary, -1) { Value = fp16 });
                        cmd.Parameters.Add(new SqlParameter("@ClusterId", SqlDbType.Int) { Value = clusterId });
                        // With no content hash the column holds NULL, and
                        // GetLatestContentHashAsync skips such rows.
                        cmd.Parameters.Add(new SqlParameter("@Hash", SqlDbType.VarBinary, 32) { Value = (object)contentHash ?? DBNull.Value });
                        // A missing createdAt is filled with the current UTC time on each attempt;
                        // GetLatestContentHashAsync orders rows by this column.
                        cmd.Parameters.Add(new SqlParameter("@DateTime", SqlDbType.DateTime2) { Value = (object)createdAt ?? DateTime.UtcNow });

                        // Parameters @S1 to @S16 carry the sketch in order; the loop count, the
                        // sketch length and the column list all follow SketchSize.
                        for (int i = 0; i < SketchSize; i++)
                        {
                            cmd.Parameters.Add(new SqlParameter("@S" + (i + 1), SqlDbType.Real) { Value = sketch[i] });
                        }

                        rowId = Convert.ToInt64(await cmd.ExecuteScalarAsync());
                    }

                    // Each resolved tag becomes one row of (Store, tag, RowId); the tag set holds
                    // no duplicates.
                    using (var cmd = new SqlCommand(@"
							INSERT INTO [Ixrovik.EmbeddingTags] (Store, RefItemID, RowId)
							SELECT @Store, Value, @RowId FROM @Tags
						", conn, tx))
                    {
                        var p = cmd.Parameters.AddWithValue("@Tags", tagsTvp);
                        p.SqlDbType = SqlDbType.Structured;
                        // A structured parameter must name its server table type; the DataTable's
                        // Value column fills that type's single column.
                        p.TypeName = "[dbo].[Ixrovik.StringList]";
                        cmd.Parameters.Add(new SqlParameter("@RowId", SqlDbType.BigInt) { Value = rowId });
                        cmd.Parameters.Add(new SqlParameter("@Store", SqlDbType.NVarChar, 450) { Value = contentStore });

                        await cmd.ExecuteNonQueryAsync();
                    }

                    tx.Commit();
                }
            }, nameof(StoreEmbeddingAsync), itemId);
        }

        /// <summary>
        /// Returns the hash of the newest row by DateTime for this item and generation that has a
        /// hash, or null when no row does.
        /// </summary>
        public async Task<byte[]> GetLatestContentHashAsync(string contentStore, Guid itemId, int generationId = 0)
        {
            ValidateStore(contentStore);
            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand("SELECT TOP (1) [Hash] FROM [Ixrovik.Embeddings] WHERE [Store] = @Store AND [ItemID] = @ItemID AND [GenerationId] = @GenerationId AND [Hash] IS NOT NULL ORDER BY [DateTime] DESC", conn))
            {
                cmd.Parameters.Add(new SqlParameter("@Store", SqlDbType.NVarChar, 450) { Value = contentStore });
                cmd.Parameters.Add(new SqlParameter("@ItemID", SqlDbType.UniqueIdentifier) { Value = itemId });
                cmd.Parameters.Add(new SqlParameter("@GenerationId", SqlDbType.Int) { Value = generationId });
                await conn.OpenAsync();
                var v = await cmd.ExecuteScalarAsync();
                return v == null || v == DBNull.Value ? null : (byte[])v;
            }
        }

        // Stamps the content hash onto every row of the item within one generation.
        // `expectedHash` is a compare-and-set guard: when given, only rows still carrying that hash
        // are updated. Returns the number of rows stamped.
        public async Task<int> UpdateContentHashAsync(string contentStore, Guid itemId, byte[] contentHash, byte[] expectedHash = null, int generationId = 0)
        {
            ValidateStore(contentStore);
            // A null new hash returns 0 without touching the database.
            if (contentHash == null) return 0;
            var stamped = 0;
            // stamped is overwritten by each attempt, so the count returned is that of the attempt
            // that completed.
            await ExecuteWithDeadlockRetryAsync(async () =>
            {
                using (var conn = CreateConnection())
                using (var cmd = new SqlCommand(@"
					UPDATE [Ixrovik.Embeddings] SET [Hash] = @Hash
					WHERE [Store] = @Store AND [ItemID] = @ItemID AND [GenerationId] = @GenerationId
					  AND (@Expected IS NULL OR [Hash] = @Expected)", conn))
                {
                    cmd.Parameters.Add(new SqlParameter("@Store", SqlDbType.NVarChar, 450) { Value = contentStore });
                    cmd.Parameters.Add(new SqlParameter("@ItemID", SqlDbType.UniqueIdentifier) { Value = itemId });
                    cmd.Parameters.Add(new SqlParameter("@GenerationId", SqlDbType.Int) { Value = generationId });
                    cmd.Parameters.Add(new SqlParameter("@Hash", SqlDbType.VarBinary, 32) { Value = contentHash });
                    // Example: an expectedHash of H1 against rows holding H1, H1 and H2 updates
                    // two rows and returns 2; a null expectedHash updates all three.
                    cmd.Parameters.Add(new SqlParameter("@Expected", SqlDbType.VarBinary, 32) { Value = (object)expectedHash ?? DBNull.Value });
                    await conn.OpenAsync();
                    stamped = await cmd.ExecuteNonQueryAsync();
                }
            }, nameof(UpdateContentHashAsync), itemId);
            return stamped;
        }

        /// <summary>
        /// Upserts a marker row keyed by OutputFileId: an existing row gets new BatchId, RebuildId
        /// and ProcessedAt, a new id gets a row. A blank id does nothing.
        /// </summary>
        public async Task MarkOutputProcessedAsync(string outputFileId, string batchId, string rebuildId)
        {
            if (string.IsNullOrWhiteSpace(outputFileId)) return;

            await ExecuteWithDeadlockRetryAsync(async () =>
            {
                using (var conn = CreateConnection())
                using (var cmd = new SqlCommand(@"MERGE [Ixrovik.ProcessedEmbeddingOutputs] AS tgt
				USING (SELECT @OutputFileId AS OutputFileId) AS src
				ON (tgt.OutputFileId = src.OutputFileId)
				WHEN MATCHED THEN UPDATE SET [BatchId] = @BatchId, [RebuildId] = @RebuildId, [ProcessedAt] = SYSUTCDATETIME()
				WHEN NOT MATCHED THEN INSERT ([OutputFileId],[BatchId],[RebuildId],[ProcessedAt]) VALUES (@OutputFileId,@BatchId,@RebuildId,SYSUTCDATETIME());", conn))
                {
                    cmd.Parameters.AddWithValue("@OutputFileId", outputFileId);
                    cmd.Parameters.AddWithValue("@BatchId", (object)batchId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@RebuildId", (object)rebuildId ?? DBNull.Value);
                    await conn.OpenAsync();
                    await cmd.ExecuteNonQueryAsync();
                }
            }, nameof(MarkOutputProcessedAsync));
        }

        /// <summary>
        /// True when a marker row exists for the id; a blank id is never looked up and gives false.
        /// </summary>
        public async Task<bool> IsOutputProcessedAsync(string outputFileId)
        {
            if (string.IsNullOrWhiteSpace(outputFileId)) return false;
            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand("SELECT 1 FROM [Ixrovik.ProcessedEmbeddingOutputs] WHERE [OutputFileId] = @OutputFileId", conn))
            {
                cmd.Parameters.AddWithValue("@OutputFileId", outputFileId);
                await conn.OpenAsync();
                var v = await cmd.ExecuteScalarAsync();
                return v != null && v != DBNull.Value;
            }
        }

        /// <summary>
        /// Returns an unopened connection; callers open it themselves, and the handler attached
        /// below runs each time it reaches the Open state.
        /// </summary>
        private SqlConnection CreateConnection()
        {
            // The resolver is only consulted when no factory was injected; an empty result then
            // throws before any connection object is made.
            var connectionString = _connections == null
                ? Ixrovik.Services.IxrovikConnectionStringResolver.GetConnectionString()
                : null;
            if (_connections == null && string.IsNullOrWhiteSpace(connectionString))
                throw new InvalidOperationException("Ixrovik connection string not found.");

            // An injected factory's connection is used exactly as returned, and gets the same
            // session-settings handler.
            var connection = _connections == null ? new SqlConnection(connectionString) : _connections();

            // Filtered indexes require these session settings, so apply them
            // whenever the connection opens.
            connection.StateChange += (sender, args) =>
            {
                // StateChange also fires when the connection closes; only the transition to Open
                // applies the settings.
                if (args.CurrentState != ConnectionState.Open)
                    return;

                using var setAnsiCmd = new SqlCommand(
					"SET ANSI_NULLS ON; " +
					"SET QUOTED_IDENTIFIER ON; " +
					"SET ANSI_PADDING ON; " +
					"SET ANSI_WARNINGS ON; " +
					"SET ARITHABORT ON; " +
					"SET CONCAT_NULL_YIELDS_NULL ON; " +
					"SET NUMERIC_ROUNDABORT OFF;",
					connection);
                setAnsiCmd.ExecuteNonQuery();
            };

            return connection;
        }

        /// <summary>
        /// Scales to unit length, summing squares in double. Example: [3, 4] has magnitude 5 and
        /// becomes [0.6, 0.8]. A zero vector has magnitude 0 and comes back as an all-zero copy, so
        /// its dot product with any centroid or query is 0.
        /// </summary>
        private static float[] Normalize(float[] v)
        {
            double sum = 0;
            for (int i = 0; i < v.Length; i++) sum += (double)v[i] * v[i];
            double mag = System.Math.Sqrt(sum);
            if (mag <= 0) return v.ToArray();
            var o = new float[v.Length];
            float inv = 1f / (float)mag;
            for (int i = 0; i < v.Length; i++) o[i] = v[i] * inv;
            return o;
        }

        // Replace NaN and infinite values with 0 to prevent NaN propagation in sketch calculations.
        private static float[] SanitizeFinite(float[] v)
        {
            // Null passes through unchanged; otherwise a new array is returned and the input is
            // left as it was.
            if (v == null) return v;
            var o = new float[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                // Example: [1, NaN, +Infinity] becomes [1, 0, 0].
                o[i] = float.IsNaN(v[i]) || float.IsInfinity(v[i]) ? 0f : v[i];
            }
            return o;
        }

        // Cached projection matrix per embedding dimension. The matrix is deterministic per dimension so
        // every row hashed against a given dim shares the same sketch space.
        private static float[] GetOrCreateProjection(int dim)
        {
            // GetOrAdd keeps one matrix per dimension for the whole process; the seed 42 + dim
            // fixes its values, so every sketch built for a given dim, at store time and at query
            // time, uses the same matrix. Entries are drawn uniformly from [-1, 1).
            return ProjectionMatricesByDim.GetOrAdd(dim, key =>
                {
                    var rnd = new Random(42 + key);
                    // Stored row-major, row r starting at offset r * dim; for dim 1536 that is 16
                    // * 1536 = 24,576 floats.
                    var matrix = new float[SketchSize * key]; // SketchSize x dim
                    for (int r = 0; r < SketchSize; r++)
                    {
                        for (int c = 0; c < key; c++)
                        {
                            matrix[r * key + c] = (float)(rnd.NextDouble() * 2.0 - 1.0); // [-1,1]
                        }
                    }
                    return matrix;
                });
        }

        // Project a normalized embedding through a cached SketchSize x dim projection matrix.
        private static float[] Project(float[] v, float[] mat, int dim, int rows)
        {
            // Each output value is the dot product of v with one matrix row, summed in double.
            // Example with dim 2 and rows [1, -1] and [0.5, 0.5]: v = [0.6, 0.8] gives [-0.2,
            // 0.7].
            var o = new float[rows];
            for (int r = 0; r < rows; r++)
            {
                double s = 0;
                int off = r * dim;
                // v must hold at least dim values and mat at least rows * dim; callers pass a
                // normalized vector and the matrix built for that vector's own length.
                for (int c = 0; c < dim; c++) s += (double)v[c] * mat[off + c];
                o[r] = (float)s;
            }
            return o;
        }

        // query semantics:
        //  - Clusters ranked by qNorm·center DESC.
        //  - If REF params provided => probe all clusters plus cluster 0.
        //  - Coarse = stored procedure over sketches, filtered by REF tags (ALL/ANY/NOT).
        //  - Fine = recompute cosine in app code & return topK.
        public async Task<IList<EmbeddingSearchResult>> QueryAsync(
                    string contentStore,
                    float[] query,
                    IEnumerable<string> refAny,
                    IEnumerable<string> refAll,
                    IEnumerable<string> refNot,
                    int topK,
                    int alpha,
                    int probeClusters,
                    int generationId = 0)
        {

            // The limit error is computed first, but ValidateStore runs before it is raised, so a
            // bad store throws ArgumentException even when topK or alpha are also out of range.
            var limitError = ValidateCandidateLimits(topK, alpha);
            ValidateStore(contentStore);
            if (limitError != null)
                throw new ArgumentOutOfRangeException("topK/alpha", limitError);

            // An empty query yields no results, but only after both validations, so bad arguments
            // still throw.
            if (query == null || query.Length == 0)
                return new List<EmbeddingSearchResult>();

            // Same preprocessing as StoreEmbeddingAsync, so the query's sketch and the stored
            // sketches come from unit vectors projected through the same matrix.
            var qNorm = Normalize(SanitizeFinite(query));
            int dim = qNorm.Length;

            // Get projection matrix for this query dimension
            var projectionMatrix = GetOrCreateProjection(dim);

            // Project query through projection matrix
            var qSketch = Project(qNorm, projectionMatrix, dim, SketchSize);

            // Sanitize ref lists
            var refAnyValues = EmbeddingTags.Distinct(refAny);
            var refAllValues = EmbeddingTags.Distinct(refAll);
            var refNotValues = EmbeddingTags.Distinct(refNot);

            // A non-empty tag list of any of the three kinds counts as a filter and widens the
            // cluster probing below.
            bool hasRefFilters = refAnyValues.Count > 0 || refAllValues.Count > 0 || refNotValues.Count > 0;

            // Compute nearest clusters via cosine similarity (respect dimension). Without REF filters
            // probe the top-N nearest clusters; with no centroids fall back to cluster 0.
            var centroids = await GetCentroidsAsync(generationId);
            var probeList = new List<int>();
            // Centroids of other lengths are ignored when scoring; if centroids exist but none has
            // this query's length, the query throws instead of falling back to cluster 0.
            if (centroids != null && centroids.Count > 0)
            {
                var scores = new List<(int id, double score)>();
                for (int i = 0; i < centroids.Count; i++)
                {
                    var centroid = centroids[i];
                    if (centroid.Center != null && centroid.Center.Length == dim)
                    {
                        double s = 0;
                        // Both vectors have unit length, so this dot product is their cosine
                        // similarity.
                        for (int k = 0; k < dim; k++) s += (double)qNorm[k] * centroid.Center[k];
                        scores.Add((centroid.ClusterId, s));
                    }
                }

                if (scores.Count == 0)
                    throw new InvalidOperationException($"No centroid with dim={dim} found.");

                // If REF filters are used, do not restrict by clusters. Otherwise
                // include the top-N nearest clusters.
                if (hasRefFilters)
                    probeList = centroids.Select(x => x.ClusterId).Append(0).Distinct().ToList(); // fallback to all
                else
                    probeList = scores.OrderByDescending(x => x.score).Take(Math.Max(1, probeClusters)).Select(x => x.id).ToList();
            }
            else
            {
                // With no centroids in this generation only cluster 0 is probed, which is the
                // cluster GetNearestClusterIdAsync assigns when a generation has no centroids.
                probeList.Add(0);
            }

            // Build TVPs
            DataTable dtClusters = new DataTable();
            // The probe list becomes an [Ixrovik.IntList] parameter. Example: probeClusters 3 with
            // five centroids sends the three highest-scoring ids; probeClusters 0 or below still
            // sends one; with tag filters every centroid id plus 0 is sent.
            dtClusters.Columns.Add("Value", typeof(int));
            foreach (var v in probeList) dtClusters.Rows.Add(v);

            // Empty tag lists become empty tables, which the procedure receives as empty filter
            // lists.
            DataTable dtAny = gup(refAnyValues);
            DataTable dtAll = gup(refAllValues);
            DataTable dtNot = gup(refNotValues);

            // Coarse candidates (Item IDs)
            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand("[IxrovikVectorSearchCoarse_ByTags]", conn) { CommandType = System.Data.CommandType.StoredProcedure })
            {
                // The procedure receives the store, the probe clusters, the three tag lists, the
                // 16 sketch values, topK, alpha and the generation.
                cmd.Parameters.Add(new SqlParameter("@Store", SqlDbType.NVarChar, 450) { Value = contentStore });
                cmd.Parameters.Add(new SqlParameter("@Clusters", SqlDbType.Structured) { TypeName = "[dbo].[Ixrovik.IntList]", Value = dtClusters });
                cmd.Parameters.Add(new SqlParameter("@RefAny", SqlDbType.Structured) { TypeName = "[dbo].[Ixrovik.StringList]", Value = dtAny });
                cmd.Parameters.Add(new SqlParameter("@RefAll", SqlDbType.Structured) { TypeName = "[dbo].[Ixrovik.StringList]", Value = dtAll });
                cmd.Parameters.Add(new SqlParameter("@RefNot", SqlDbType.Structured) { TypeName = "[dbo].[Ixrovik.StringList]", Value = dtNot });
                // @q1 to @q16 line up with the @S1 to @S16 sketch columns that StoreEmbeddingAsync
                // writes, in the same order.
                for (int i = 0; i < SketchSize; i++) cmd.Parameters.Add(new SqlParameter("@q" + (i + 1), SqlDbType.Real) { Value = qSketch[i] });
                cmd.Parameters.Add(new SqlParameter("@TopK", SqlDbType.Int) { Value = topK });
                cmd.Parameters.Add(new SqlParameter("@Alpha", SqlDbType.Int) { Value = alpha });
                cmd.Parameters.Add(new SqlParameter("@GenerationId", SqlDbType.Int) { Value = generationId });


                await conn.OpenAsync();

                var candidates = new List<(Guid itemId, string languages, float coarse, long rowId, string store)>();
                using (var rdr = await cmd.ExecuteReaderAsync())
                {
                    while (await rdr.ReadAsync())
                    {
                        // Columns are read by position as RowId, ItemID, Languages, coarse score
                        // and Store, so the procedure's result must keep that shape and order.
                        var rowId = rdr.GetInt64(0);
                        var itemId = rdr.GetGuid(1);
                        var languages = rdr.GetString(2);
                        var coarse = rdr.GetFloat(3);
                        var store = rdr.GetString(4);
                        // A candidate from another store aborts the whole query instead of being
                        // dropped.
                        if (!string.Equals(store, contentStore, StringComparison.Ordinal))
                            throw new InvalidOperationException("Embedding candidate store did not match the query scope.");
                        candidates.Add((itemId, languages, coarse, rowId, store));
                    }
                }
                // No coarse candidates means no results, and the second round trip is skipped.
                if (candidates.Count == 0) return new List<EmbeddingSearchResult>();

                // Fetch full embeddings by RowId and recompute cosine
                var dtIds = new DataTable();
                dtIds.Columns.Add("Value", typeof(long));
                foreach (var c in candidates) dtIds.Rows.Add(c.rowId);

                var map = new Dictionary<long, (Guid item, string lang, byte[] emb, string store)>();
                // The fetch repeats the store and generation filters, so a RowId that no longer
                // matches them is simply absent from map.
                using (var cmd2 = new SqlCommand("SELECT e.RowId, e.ItemID, e.Languages, e.Embedding, e.Store FROM [Ixrovik.Embeddings] e WHERE e.Store = @Store AND e.GenerationId = @GenerationId AND e.RowId IN (SELECT Value FROM @Ids)", conn))
                {
                    cmd2.Parameters.Add(new SqlParameter("@Store", SqlDbType.NVarChar, 450) { Value = contentStore });
                    cmd2.Parameters.Add(new SqlParameter("@GenerationId", SqlDbType.Int) { Value = generationId });
                    cmd2.Parameters.Add(new SqlParameter("@Ids", SqlDbType.Structured) { TypeName = "[dbo].[Ixrovik.BigList]", Value = dtIds });
                    using (var rdr = await cmd2.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                        {
                            var rowId = rdr.GetInt64(0);
                            var item = rdr.GetGuid(1);
                            var lang = rdr.GetString(2);
                            var emb = (byte[])rdr["Embedding"]; // fp16 payload (2 bytes per component)
                            var store = rdr.GetString(4);
                            if (!string.Equals(store, contentStore, StringComparison.Ordinal))
                                throw new InvalidOperationException("Embedding vector store did not match the query scope.");
                            map[rowId] = (item, lang, emb, store);
                        }
                    }
                }

                var exact = new List<EmbeddingSearchResult>();
                foreach (var c in candidates)
                {
                    // A candidate whose row vanished between the two queries is skipped.
                    if (!map.TryGetValue(c.rowId, out var row)) continue;
                    // Stored vectors are decoded, sanitized and renormalized, since the
                    // half-precision round trip changes their length slightly.
                    var ex = Normalize(SanitizeFinite(HalfBytesToFloat32(row.emb)));
                    // A stored vector whose length differs from the query's aborts the query.
                    if (ex.Length != dim)
                        throw new InvalidOperationException($"Vector dimension mismatch: expected {dim}, got {ex.Length}.");
                    double s = 0;
                    // Exact cosine between two unit vectors; the final order uses only this score.
                    for (int k = 0; k < dim; k++) s += (double)qNorm[k] * ex[k];
                    exact.Add(new EmbeddingSearchResult { Store = row.store, ItemId = row.item, Languages = row.lang, Score = (float)s });
                }
                // Each row is scored as its own result, so an item with rows in several languages
                // can appear more than once. Example: topK 2 with scores 0.91, 0.75 and 0.88
                // returns the 0.91 and 0.88 rows.
                return exact.OrderByDescending(r => r.Score).Take(Math.Max(1, topK)).ToList();
            }
        }

        /// <summary>
        /// Returns 0 when the generation has no centroids, throws when centroids exist but none has
        /// this vector's length, and otherwise returns the id with the highest dot product; on a
        /// tie the first centroid in list order wins because the comparison is strictly greater.
        /// </summary>
        private async Task<int> GetNearestClusterIdAsync(float[] normalized, int generationId)
        {
            var centroids = await GetCentroidsAsync(generationId);
            if (centroids == null || centroids.Count == 0) return 0;
            int best = -1; double bestS = double.NegativeInfinity;
            for (int r = 0; r < centroids.Count; r++)
            {
                var centroid = centroids[r];
                if (centroid.Center != null && centroid.Center.Length == normalized.Length)
                {
                    double s = 0; for (int k = 0; k < normalized.Length; k++) s += (double)normalized[k] * centroid.Center[k];
                    if (s > bestS) { bestS = s; best = centroid.ClusterId; }
                }
            }

            if (best == -1)
                throw new InvalidOperationException($"No centroid with dim={normalized.Length} found.");

            return best;
        }

        // Centroids are cached per generation, so they are read once per generation per process
        // until the cache is invalidated.
        private async Task<List<Centroid>> GetCentroidsAsync(int generationId)
        {
            // The cache lookup takes no lock: two concurrent misses both read the table, and the
            // list stored last replaces the other.
            List<Centroid> cached;
            if (CentroidsByGeneration.TryGetValue(generationId, out cached))
                return cached;

            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand("SELECT ClusterId, Center FROM [Ixrovik.Centroids] WHERE GenerationId = @GenerationId", conn))
            {
                cmd.Parameters.Add(new SqlParameter("@GenerationId", SqlDbType.Int) { Value = generationId });
                await conn.OpenAsync();
                // Sequential access requires the columns to be read in order, id first and then
                // Center.
                using var rdr = await cmd.ExecuteReaderAsync(System.Data.CommandBehavior.SequentialAccess);
                var list = new List<Centroid>();
                while (await rdr.ReadAsync())
                {
                    int id = rdr.GetInt32(0);
                    var bytes = (byte[])rdr["Center"];
                    // Centers are decoded from fp16 and normalized when loaded, so every dot
                    // product with a unit vector in this class is a cosine.
                    var vec = Normalize(SanitizeFinite(HalfBytesToFloat32(bytes)));
                    list.Add(new Centroid { ClusterId = id, Center = vec });
                }
                // An empty result is cached as an empty list too, so a generation without
                // centroids keeps routing new rows to cluster 0 until its cache entry is
                // invalidated.
                CentroidsByGeneration[generationId] = list;
                return list;
            }
        }

        /// <summary>
        /// Replaces a generation's centroids with k randomly sampled stored vectors, then drops the
        /// cached copy. Existing embeddings keep their ClusterId; ReassignAllClusterIdsAsync
        /// recomputes them against the new centroids.
        /// </summary>
        public async Task PopulateCentroidsAsync(int k, int generationId = 0)
        {
            // Zero or a negative k falls back to 1024 centroids.
            if (k <= 0)
                k = 1024; // Default centroid count

            // Seed centroids from a random sample of stored vectors
            using (var conn = CreateConnection())
            {
                await conn.OpenAsync();

                // Clear existing centroids for this generation and reseed sampled centroids
                using (var clearCmd = new SqlCommand("DELETE FROM [Ixrovik.Centroids] WHERE GenerationId = @GenerationId;", conn))
                {
                    clearCmd.Parameters.Add(new SqlParameter("@GenerationId", SqlDbType.Int) { Value = generationId });
                    // The generation's old centroids are removed before sampling, so the new ids
                    // do not collide with old rows.
                    await clearCmd.ExecuteNonQueryAsync();
                }

                // Samples up to @K rows of the generation with a non-null Store in random NEWID
                // order; ROW_NUMBER gives each sampled row a distinct id of 1 or more, so no
                // centroid is numbered 0. The center is the sampled row's fp16 bytes, the encoding
                // GetCentroidsAsync decodes. A generation with fewer than k rows gets one centroid
                // per row.
                using (var clearCmd = new SqlCommand(@"
-- Create temp table to store sampled embeddings
CREATE TABLE #SampledEmbeddings (RowId BIGINT, Embedding VARBINARY(MAX), ClusterId INT);

INSERT INTO #SampledEmbeddings (RowId, Embedding, ClusterId)
SELECT TOP (@K) e.RowId, e.[Embedding], ROW_NUMBER() OVER (ORDER BY NEWID())
FROM [Ixrovik.Embeddings] e
WHERE e.Store IS NOT NULL AND e.GenerationId = @GenerationId
ORDER BY NEWID();

-- Insert into centroids
INSERT INTO [Ixrovik.Centroids] (ClusterId, Center, GenerationId)
SELECT ClusterId, Embedding, @GenerationId FROM #SampledEmbeddings;


DROP TABLE #SampledEmbeddings;", conn))
                {
                    clearCmd.Parameters.AddWithValue("@K", k);
                    clearCmd.Parameters.Add(new SqlParameter("@GenerationId", SqlDbType.Int) { Value = generationId });
                    await clearCmd.ExecuteNonQueryAsync();
                }

                // Invalidate cache for this generation
                InvalidateCentroidsCache(generationId);
            }
        }

        // Reassigns every embedding of the generation to its nearest centroid in batches,
        // reporting progress as onProgress(processed, total).
        public async Task ReassignAllClusterIdsAsync(int batchSize = 2000, Action<int, int> onProgress = null, int generationId = 0)
        {
            // Works from the cached centroids, which PopulateCentroidsAsync invalidates, so
            // running it after a reseed loads the new set; no centroids means nothing is
            // reassigned.
            var cents = await GetCentroidsAsync(generationId);
            if (cents == null || cents.Count == 0) return;

            int totalCount = 0;
            int processedCount = 0;

            using (var countConn = CreateConnection())
            using (var countCmd = new SqlCommand("SELECT COUNT(*) FROM [Ixrovik.Embeddings] WHERE GenerationId = @GenerationId", countConn))
            {
                await countConn.OpenAsync();
                countCmd.Parameters.Add(new SqlParameter("@GenerationId", SqlDbType.Int) { Value = generationId });
                object r = await countCmd.ExecuteScalarAsync();
                // COUNT(*) comes back as an int, which this cast expects; the total is only passed
                // to the progress callback.
                totalCount = (int)r;
            }

            using (var countConn = CreateConnection())
            {
                await countConn.OpenAsync();
                // Keyset cursor over RowId; each batch reads the next batchSize rows after the
                // last id seen.
                long lastRowId = 0;
                while (true)
                {
                    var batch = new List<(long RowId, byte[] Emb)>();
                    using (var countCmd = new SqlCommand("SELECT TOP (@N) RowId, Embedding FROM [Ixrovik.Embeddings] WHERE Store IS NOT NULL AND RowId > @Last AND GenerationId = @GenerationId ORDER BY RowId", countConn))
                    {
                        countCmd.Parameters.AddWithValue("@N", batchSize);
                        countCmd.Parameters.AddWithValue("@Last", lastRowId);
                        countCmd.Parameters.Add(new SqlParameter("@GenerationId", SqlDbType.Int) { Value = generationId });
                        using (var rdr = await countCmd.ExecuteReaderAsync(System.Data.CommandBehavior.SequentialAccess))
                        {
                            // Rows arrive in ascending RowId order, so lastRowId ends each batch
                            // at its largest id.
                            while (await rdr.ReadAsync()) { var row = rdr.GetInt64(0); var emb = (byte[])rdr["Embedding"]; batch.Add((row, emb)); lastRowId = row; }
                        }
                    }
                    // An empty batch means no rows remain past the cursor.
                    if (batch.Count == 0) break;

                    // Columns are added as RowId then ClusterId, the row layout sent as
                    // [Ixrovik.ClusterUpdateList].
                    var dt = new DataTable(); dt.Columns.Add("RowId", typeof(long)); dt.Columns.Add("ClusterId", typeof(int));
                    foreach (var it in batch)
                    {
                        // Vectors get the same decode, sanitize and normalize steps used at query
                        // time, so the nearest-centroid choice matches GetNearestClusterIdAsync.
                        var vec = Normalize(SanitizeFinite(HalfBytesToFloat32(it.Emb)));
                        int best = -1; double bestS = double.NegativeInfinity; // higher = closer

                        for (int r = 0; r < cents.Count; r++)
                        {
                            var ce = cents[r];
                            if (ce.Center != null && ce.Center.Length == vec.Length)
                            {
                                double s = 0;
                                for (int k = 0; k < vec.Length; k++) s += (double)vec[k] * ce.Center[k];
                                if (s > bestS) { bestS = s; best = ce.ClusterId; }
                            }
                        }
                        // A vector with no centroid of its length aborts the run; batches already
                        // written keep their new cluster ids.
                        if (best == -1)
                            throw new InvalidOperationException($"No centroid with dim={vec.Length} found.");
                        dt.Rows.Add(it.RowId, best);
                    }
                    try
                    {
                        // The reader opened above is disposed by this point, so the same
                        // connection can run the update.
                        using (var countCmd = new SqlCommand("UPDATE e SET e.ClusterId = u.ClusterId FROM [Ixrovik.Embeddings] e JOIN @U u ON u.RowId = e.RowId", countConn))
                        {
                            var p = countCmd.Parameters.AddWithValue("@U", dt);
                            p.SqlDbType = SqlDbType.Structured;
                            p.TypeName = "[dbo].[Ixrovik.ClusterUpdateList]";
                            await countCmd.ExecuteNonQueryAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Error<EmbeddingRepository>("Exception updating embeddings clusters", ex);
                        throw ex;
                    }
                    // Progress is reported after each batch's update has run, as (rows processed
                    // so far, total rows in the generation).
                    processedCount += batch.Count;

                    // report progress if callback provided
                    onProgress?.Invoke(processedCount, totalCount);
                }
            }
        }

        // Encode float32 array to IEEE 754 half-precision bytes (2 bytes per component, little-endian)
        private static byte[] Float32ToHalfBytes(float[] v)
        {
            // Two bytes per component, low byte first. Example: 1.0f converts to 0x3C00 and is
            // written as 0x00 then 0x3C.
            byte[] bytes = new byte[v.Length * 2];
            for (int i = 0; i < v.Length; i++)
            {
                ushort u16 = SingleToHalf(v[i]);
                bytes[2 * i] = (byte)(u16 & 0xFF);
                bytes[2 * i + 1] = (byte)(u16 >> 8);
            }
            return bytes;
        }

        // Decode IEEE 754 half-precision bytes back to float32
        private static float[] HalfBytesToFloat32(byte[] halfBytes)
        {
            // An odd trailing byte is dropped by the integer division. Example: bytes 0x00, 0x38
            // form 0x3800, which decodes to 0.5.
            int count = halfBytes.Length / 2;
            float[] result = new float[count];
            for (int i = 0; i < count; i++)
            {
                ushort u16 = (ushort)(halfBytes[2 * i] | (halfBytes[2 * i + 1] << 8));
                result[i] = HalfToSingle(u16);
            }
            return result;
        }

        // Convert float32 to IEEE 754 half-precision (binary16) using bit manipulation
        private static ushort SingleToHalf(float f)
        {
            // Reads the raw float bits; the sign moves from bit 31 to bit 15, and the 8-bit
            // exponent and 23-bit mantissa are split out.
            int fBits = BitConverter.ToInt32(BitConverter.GetBytes(f), 0);
            int sign = (fBits >> 16) & 0x8000;
            int exp = (fBits >> 23) & 0xff;
            int mant = fBits & 0x7fffff;

            if (exp == 0xff)
            {
                // NaN or Inf
                int nan = (mant != 0) ? 0x0200 : 0;
                // Infinity keeps a zero mantissa; any NaN is given the single mantissa bit 0x0200.
                return (ushort)(sign | (0x1f << 10) | nan);
            }
            if (exp == 0)
            {
                return (ushort)sign; // subnormal/zero -> flushed to zero
            }

            // Rebias from 127 to 15. Example: 0.5f has exponent 126, giving 14, and encodes as
            // 0x3800.
            int newExp = exp - 127 + 15;
            // Floats of magnitude 65536 or more become infinity; components of vectors normalized
            // in this class have magnitude at most 1 and never reach this branch.
            if (newExp >= 31) return (ushort)(sign | 0x7c00); // overflow -> Inf
            if (newExp <= 0)
            {
                // subnormal half
                if (newExp < -10) return (ushort)sign;
                mant |= 0x800000;
                int shift = (14 - newExp);
                int subMant = mant >> (shift + 13);
                return (ushort)(sign | subMant);
            }
            int eh = newExp & 0x1f;
            // The low 13 mantissa bits are dropped without rounding, so the encoded magnitude is
            // never above the input's.
            int mh = mant >> 13;
            return (ushort)(sign | (eh << 10) | mh);
        }

        // Convert IEEE 754 half-precision (binary16) to float32 using bit manipulation
        private static float HalfToSingle(ushort h)
        {
            int sign = (h >> 15) & 1;
            int exp = (h >> 10) & 0x1f;
            int mant = h & 0x3ff;

            if (exp == 0)
            {
                // Exponent 0 is zero or subnormal: a zero mantissa keeps its sign, otherwise the
                // value is mant / 1024 times 2^-14, e.g. 0x0001 gives about 5.96e-8.
                if (mant == 0) return sign == 0 ? 0.0f : -0.0f;
                // subnormal
                return (float)((sign == 0 ? 1 : -1) * Math.Pow(2, -14) * (mant / 1024.0));
            }
            if (exp == 0x1f)
            {
                // Exponent 31 is infinity when the mantissa is zero and NaN otherwise;
                // SanitizeFinite later turns either into 0 for vectors read back in this class.
                return mant == 0 ? (sign == 0 ? float.PositiveInfinity : float.NegativeInfinity) : float.NaN;
            }
            int eNorm = exp - 15;
            // Example: 0x3C00 has exponent 15 and mantissa 0, so eNorm is 0 and the result is 1.0.
            float result = (1.0f + (mant / 1024.0f)) * (float)Math.Pow(2, eNorm);
            return sign == 0 ? result : -result;
        }

        // ==== GENERATION MANAGEMENT METHODS ====

        private const string GenerationColumns = "[GenerationId], [Status], [ProviderItemId], [ModelItemId], [ModelName], [Dimensions], [SupportsImages], [QueryPrefix], [DocumentPrefix], [PayloadVersion], [RebuildId], [CreatedUtc], [ActivatedUtc]";

        /// <summary>
        /// Reads the 13 columns by position in the order the generation SELECTs list them. Status
        /// and CreatedUtc are read without a null check; a NULL SupportsImages reads as false and a
        /// NULL PayloadVersion as 1.
        /// </summary>
        private static EmbeddingGeneration ReadGeneration(SqlDataReader reader)
        {
            return new EmbeddingGeneration
            {
                GenerationId = reader.GetInt32(0),
                Status = reader.GetString(1),
                ProviderItemId = reader.IsDBNull(2) ? (Guid?)null : reader.GetGuid(2),
                ModelItemId = reader.IsDBNull(3) ? (Guid?)null : reader.GetGuid(3),
                ModelName = reader.IsDBNull(4) ? null : reader.GetString(4),
                Dimensions = reader.IsDBNull(5) ? (int?)null : reader.GetInt32(5),
                SupportsImages = !reader.IsDBNull(6) && reader.GetBoolean(6),
                QueryPrefix = reader.IsDBNull(7) ? null : reader.GetString(7),
                DocumentPrefix = reader.IsDBNull(8) ? null : reader.GetString(8),
                PayloadVersion = reader.IsDBNull(9) ? 1 : reader.GetInt32(9),
                RebuildId = reader.IsDBNull(10) ? null : reader.GetString(10),
                CreatedUtc = reader.GetDateTime(11),
                ActivatedUtc = reader.IsDBNull(12) ? (DateTime?)null : reader.GetDateTime(12)
            };
        }

        /// <summary>
        /// Inserts a generation stamped with the server's UTC time and returns its new
        /// GenerationId. A null Status becomes building and a PayloadVersion of zero or less
        /// becomes 1; ActivatedUtc stays NULL until ActivateGenerationAsync sets it.
        /// </summary>
        public async Task<int> CreateGenerationAsync(EmbeddingGeneration generation)
        {
            if (generation == null) throw new ArgumentNullException(nameof(generation));

            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand(@"
				INSERT INTO [Ixrovik.EmbeddingGenerations]
				([Status],[ProviderItemId],[ModelItemId],[ModelName],[Dimensions],[SupportsImages],[QueryPrefix],[DocumentPrefix],[PayloadVersion],[RebuildId],[CreatedUtc])
				OUTPUT INSERTED.GenerationId
				VALUES (@Status,@ProviderItemId,@ModelItemId,@ModelName,@Dimensions,@SupportsImages,@QueryPrefix,@DocumentPrefix,@PayloadVersion,@RebuildId,SYSUTCDATETIME())
			", conn))
            {
                cmd.Parameters.AddWithValue("@Status", generation.Status ?? "building");
                cmd.Parameters.Add(new SqlParameter("@ProviderItemId", SqlDbType.UniqueIdentifier) { Value = (object)generation.ProviderItemId ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@ModelItemId", SqlDbType.UniqueIdentifier) { Value = (object)generation.ModelItemId ?? DBNull.Value });
                cmd.Parameters.AddWithValue("@ModelName", (object)generation.ModelName ?? DBNull.Value);
                cmd.Parameters.Add(new SqlParameter("@Dimensions", SqlDbType.Int) { Value = (object)generation.Dimensions ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@SupportsImages", SqlDbType.Bit) { Value = generation.SupportsImages });
                cmd.Parameters.AddWithValue("@QueryPrefix", (object)generation.QueryPrefix ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@DocumentPrefix", (object)generation.DocumentPrefix ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@PayloadVersion", generation.PayloadVersion <= 0 ? 1 : generation.PayloadVersion);
                cmd.Parameters.AddWithValue("@RebuildId", (object)generation.RebuildId ?? DBNull.Value);
                await conn.OpenAsync();
                return Convert.ToInt32(await cmd.ExecuteScalarAsync());
            }
        }

        /// <summary>
        /// When several generations share the status, the one with the highest id is returned; none
        /// gives null.
        /// </summary>
        private async Task<EmbeddingGeneration> GetGenerationByStatusAsync(string status)
        {
            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand(@"SELECT TOP (1) [GenerationId], [Status], [ProviderItemId], [ModelItemId], [ModelName], [Dimensions], [SupportsImages], [QueryPrefix], [DocumentPrefix], [PayloadVersion], [RebuildId], [CreatedUtc], [ActivatedUtc]
				FROM [Ixrovik.EmbeddingGenerations]
				WHERE [Status] = @Status
				ORDER BY [GenerationId] DESC", conn))
            {
                cmd.Parameters.AddWithValue("@Status", status);
                await conn.OpenAsync();
                using var reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync()) return ReadGeneration(reader);
            }

            return null;
        }

        public Task<EmbeddingGeneration> GetActiveGenerationAsync() =>
            GetGenerationByStatusAsync("active");

        public Task<EmbeddingGeneration> GetBuildingGenerationAsync() =>
            GetGenerationByStatusAsync("building");

        /// <summary>
        /// Returns the generation with that id, or null when no row matches.
        /// </summary>
        public async Task<EmbeddingGeneration> GetGenerationAsync(int generationId)
        {
            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand(@"SELECT [GenerationId], [Status], [ProviderItemId], [ModelItemId], [ModelName], [Dimensions], [SupportsImages], [QueryPrefix], [DocumentPrefix], [PayloadVersion], [RebuildId], [CreatedUtc], [ActivatedUtc]
				FROM [Ixrovik.EmbeddingGenerations]
				WHERE [GenerationId] = @GenerationId", conn))
            {
                cmd.Parameters.Add(new SqlParameter("@GenerationId", SqlDbType.Int) { Value = generationId });
                await conn.OpenAsync();
                using var reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync()) return ReadGeneration(reader);
            }

            return null;
        }

        /// <summary>
        /// Returns every generation, highest id first.
        /// </summary>
        public async Task<IList<EmbeddingGeneration>> GetGenerationsConsistentAsync()
        {
            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand(@"SELECT [GenerationId], [Status], [ProviderItemId], [ModelItemId], [ModelName], [Dimensions], [SupportsImages], [QueryPrefix], [DocumentPrefix], [PayloadVersion], [RebuildId], [CreatedUtc], [ActivatedUtc]
				FROM [Ixrovik.EmbeddingGenerations]
				ORDER BY [GenerationId] DESC", conn))
            {
                await conn.OpenAsync();
                var results = new List<EmbeddingGeneration>();
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync()) results.Add(ReadGeneration(reader));
                }

                return results;
            }
        }

        /// <summary>
        /// Returns every generation, highest id first, read through ReadGeneration.
        /// </summary>
        public async Task<IList<EmbeddingGeneration>> GetGenerationsAsync()
        {
            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand(@"SELECT [GenerationId], [Status], [ProviderItemId], [ModelItemId], [ModelName], [Dimensions], [SupportsImages], [QueryPrefix], [DocumentPrefix], [PayloadVersion], [RebuildId], [CreatedUtc], [ActivatedUtc]
				FROM [Ixrovik.EmbeddingGenerations]
				ORDER BY [GenerationId] DESC", conn))
            {
                await conn.OpenAsync();

                var results = new List<EmbeddingGeneration>();
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync()) results.Add(ReadGeneration(reader));
                }

                return results;
            }
        }

        /// <summary>
        /// Retires every other active generation and marks this one active with a fresh
        /// ActivatedUtc; both updates commit together or not at all.
        /// </summary>
        public async Task ActivateGenerationAsync(int generationId)
        {
            // Retire any other active generation and activate this one in a single
            // serializable transaction.
            await ExecuteWithDeadlockRetryAsync(async () =>
            {
                using (var conn = CreateConnection())
                {
                    await conn.OpenAsync();
                    // Serializable isolation holds range locks on the rows the Status and id
                    // predicates touch until commit; an attempt chosen as deadlock victim is rerun
                    // by the retry helper.
                    using var tx = conn.BeginTransaction(IsolationLevel.Serializable);

                    using (var cmd = new SqlCommand(@"
						UPDATE [Ixrovik.EmbeddingGenerations]
						SET [Status] = @Retired
						WHERE [Status] = @Active AND [GenerationId] <> @GenerationId;

						UPDATE [Ixrovik.EmbeddingGenerations]
						SET [Status] = @Active, [ActivatedUtc] = SYSUTCDATETIME()
						WHERE [GenerationId] = @GenerationId;
					", conn, tx))
                    {
                        cmd.Parameters.Add(new SqlParameter("@GenerationId", SqlDbType.Int) { Value = generationId });
                        cmd.Parameters.AddWithValue("@Active", "active");
                        cmd.Parameters.AddWithValue("@Retired", "retired");
                        await cmd.ExecuteNonQueryAsync();
                    }

                    tx.Commit();
                }
            }, nameof(ActivateGenerationAsync));
            // The generation's cached centroids are dropped after the commit so they are reloaded
            // on next use.
            InvalidateCentroidsCache(generationId);
        }

        public async Task DeleteGenerationAsync(int generationId)
        {
            // Deletes are deadlock victims; retry at the transaction boundary with cascaded child deletes.
            await ExecuteWithDeadlockRetryAsync(async () =>
            {
                using (var conn = CreateConnection())
                {
                    await conn.OpenAsync();
                    using var tx = conn.BeginTransaction();

                    // Deletes children before parents: tag rows through their embedding rows, then
                    // embeddings, centroids and queued requests, and last the generation row, all
                    // in one transaction that is retried as a whole on deadlock.
                    using (var cmd = new SqlCommand(@"
							DELETE et
							FROM [Ixrovik.EmbeddingTags] et
							JOIN [Ixrovik.Embeddings] e ON e.RowId = et.RowId
							WHERE e.GenerationId = @GenerationId;

							DELETE FROM [Ixrovik.Embeddings] WHERE [GenerationId] = @GenerationId;
							DELETE FROM [Ixrovik.Centroids] WHERE [GenerationId] = @GenerationId;
							DELETE FROM [Ixrovik.EmbeddingRequests] WHERE [GenerationId] = @GenerationId;
							DELETE FROM [Ixrovik.EmbeddingGenerations] WHERE [GenerationId] = @GenerationId;", conn, tx))
                    {
                        cmd.Parameters.Add(new SqlParameter("@GenerationId", SqlDbType.Int) { Value = generationId });

                        cmd.CommandTimeout = 600; // Increased timeout for large cascade deletes
                        await cmd.ExecuteNonQueryAsync();
                    }

                    tx.Commit();
                }
            }, nameof(DeleteGenerationAsync));
            InvalidateCentroidsCache(generationId);
        }

        /// <summary>
        /// Counts one generation's requests by status. Processing includes batch_submitted, and
        /// Failed also counts rows with a null Store, so a row can fall in two buckets. Tokens are
        /// cast to bigint before summing; with no matching rows COUNT is 0 and each SUM is NULL,
        /// which reads as 0.
        /// </summary>
        public async Task<StagingStats> GetGenerationQueueStatsAsync(int generationId)
        {
            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand(@"
				SELECT
					COUNT(*) AS Total,
					SUM(CASE WHEN [Status] = 'pending' THEN 1 ELSE 0 END) AS Pending,
					SUM(CASE WHEN [Status] IN ('processing','batch_submitted') THEN 1 ELSE 0 END) AS Processing,
					SUM(CASE WHEN [Status] = 'completed' THEN 1 ELSE 0 END) AS Completed,
					SUM(CASE WHEN [Status] = 'failed' OR [Store] IS NULL THEN 1 ELSE 0 END) AS Failed,
					ISNULL(SUM(CAST([EstimatedTokens] AS BIGINT)), 0) AS Tokens
				FROM [Ixrovik.EmbeddingRequests]
				WHERE [GenerationId] = @GenerationId", conn))
            {
                cmd.Parameters.Add(new SqlParameter("@GenerationId", SqlDbType.Int) { Value = generationId });
                await conn.OpenAsync();
                using var reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    return new StagingStats
                    {
                        TotalRequests = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                        PendingRequests = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                        ProcessingRequests = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                        CompletedRequests = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                        FailedRequests = reader.IsDBNull(4) ? 0 : reader.GetInt32(4),
                        TotalEstimatedTokens = reader.IsDBNull(5) ? 0L : reader.GetInt64(5)
                    };
                }

                return new StagingStats();
            }
        }

        /// <summary>
        /// Column order here is the ordinal order ReadStagedRequest reads; adding or moving a
        /// column means changing both places.
        /// </summary>
        private const string StagedRequestColumns = "[Id], [RebuildId], [ItemId], [Language], [ContentHash], [TextContent], [EstimatedTokens], [Status], [CreatedAt], [RetryCount], [LastError], [Priority], [BatchId], [Kind], [GenerationId], [Store]";

        /// <summary>
        /// Qualifies each column with an alias. Example: "r" gives "r.[Id], r.[RebuildId], ..."
        /// through "r.[Store]".
        /// </summary>
        private static string PrefixedStagedRequestColumns(string alias)
        {
            return string.Join(", ", StagedRequestColumns.Split(',').Select(c => alias + "." + c.Trim()));
        }

        /// <summary>
        /// Queues one request and returns its identity Id. The store is validated first; a blank
        /// Kind becomes text and a null Status becomes pending.
        /// </summary>
        public async Task<long> StageEmbeddingRequestAsync(StagedEmbeddingRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            ValidateStore(request.Store);

            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand(@"
				INSERT INTO [Ixrovik.EmbeddingRequests]
				([Store],[RebuildId],[ItemId],[Language],[ContentHash],[TextContent],[EstimatedTokens],[Status],[RetryCount],[Priority],[BatchId],[Kind],[GenerationId])
				OUTPUT INSERTED.Id
				VALUES (@Store,@RebuildId,@ItemId,@Language,@ContentHash,@TextContent,@EstimatedTokens,@Status,@RetryCount,@Priority,@BatchId,@Kind,@GenerationId)", conn))
            {
                cmd.Parameters.Add(new SqlParameter("@Store", SqlDbType.NVarChar, 450) { Value = request.Store });
                cmd.Parameters.AddWithValue("@Kind", string.IsNullOrWhiteSpace(request.Kind) ? "text" : request.Kind);
                cmd.Parameters.Add(new SqlParameter("@GenerationId", SqlDbType.Int) { Value = request.GenerationId });
                cmd.Parameters.AddWithValue("@RebuildId", request.RebuildId);
                cmd.Parameters.Add(new SqlParameter("@ItemId", SqlDbType.UniqueIdentifier) { Value = request.ItemId });
                cmd.Parameters.AddWithValue("@Language", (object)request.Language ?? DBNull.Value);
                cmd.Parameters.Add(new SqlParameter("@ContentHash", SqlDbType.VarBinary, 32) { Value = (object)request.ContentHash ?? DBNull.Value });
                cmd.Parameters.AddWithValue("@TextContent", request.TextContent);
                cmd.Parameters.AddWithValue("@EstimatedTokens", request.EstimatedTokens);
                cmd.Parameters.AddWithValue("@Status", request.Status ?? "pending");
                cmd.Parameters.AddWithValue("@RetryCount", request.RetryCount);
                cmd.Parameters.AddWithValue("@Priority", request.Priority);
                cmd.Parameters.Add(new SqlParameter("@BatchId", SqlDbType.BigInt) { Value = (object)request.BatchId ?? DBNull.Value });
                await conn.OpenAsync();
                return Convert.ToInt64(await cmd.ExecuteScalarAsync());
            }
        }

        /// <summary>
        /// Returns one rebuild's requests in one status, highest Priority first and then lowest Id,
        /// skipping rows with a null Store.
        /// </summary>
        public async Task<IList<StagedEmbeddingRequest>> GetStagedRequestsAsync(string rebuildId, string status = "pending", int? limit = null)
        {
            var sql = $@"SELECT {StagedRequestColumns}
				FROM [Ixrovik.EmbeddingRequests]
				WHERE [Store] IS NOT NULL AND [RebuildId] = @RebuildId AND [Status] = @Status
				ORDER BY [Priority] DESC, [Id]";
            // Replace turns the leading SELECT into SELECT TOP (n); limit is an int, so only a
            // number is spliced into the SQL. Example: 50 gives "SELECT TOP (50) [Id], ...".
            if (limit.HasValue) sql = sql.Replace("SELECT ", $"SELECT TOP ({limit.Value}) ");

            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@RebuildId", rebuildId);
                cmd.Parameters.AddWithValue("@Status", status);
                await conn.OpenAsync();
                var results = new List<StagedEmbeddingRequest>();
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync()) results.Add(ReadStagedRequest(reader));
                }

                return results;
            }
        }

        /// <summary>
        /// Maps a row laid out as StagedRequestColumns. Nullable columns fall back to defaults:
        /// RetryCount and Priority 0, Kind text, GenerationId 0, the rest null. Taking IDataRecord
        /// lets any reader positioned on such a row be used.
        /// </summary>
        internal static StagedEmbeddingRequest ReadStagedRequest(IDataRecord reader)
        {
            return new StagedEmbeddingRequest
            {
                Id = reader.GetInt64(0),
                RebuildId = reader.GetString(1),
                ItemId = reader.GetGuid(2),
                Language = reader.IsDBNull(3) ? null : reader.GetString(3),
                ContentHash = reader.IsDBNull(4) ? null : (byte[])reader[4],
                TextContent = reader.GetString(5),
                EstimatedTokens = reader.GetInt32(6),
                Status = reader.GetString(7),
                CreatedAt = reader.GetDateTime(8),
                RetryCount = reader.IsDBNull(9) ? 0 : reader.GetInt32(9),
                LastError = reader.IsDBNull(10) ? null : reader.GetString(10),
                Priority = reader.IsDBNull(11) ? 0 : reader.GetInt32(11),
                BatchId = reader.IsDBNull(12) ? (long?)null : reader.GetInt64(12),
                Kind = reader.IsDBNull(13) ? "text" : reader.GetString(13),
                GenerationId = reader.IsDBNull(14) ? 0 : reader.GetInt32(14),
                Store = reader.IsDBNull(15) ? null : reader.GetString(15)
            };
        }

        /// <summary>
        /// Sets one status on the given ids; a null or empty list does nothing, and rows with a
        /// null Store are left as they are.
        /// </summary>
        public async Task UpdateStagedRequestStatusAsync(IEnumerable<long> requestIds, string status)
        {
            var ids = requestIds?.ToList();
            if (ids == null || ids.Count == 0) return;

            var dt = new DataTable();
            dt.Columns.Add("Value", typeof(long));
            foreach (var id in ids) dt.Rows.Add(id);

            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand("UPDATE [Ixrovik.EmbeddingRequests] SET [Status] = @Status WHERE [Store] IS NOT NULL AND [Id] IN (SELECT Value FROM @Ids)", conn))
            {
                cmd.Parameters.AddWithValue("@Status", status);
                var p = cmd.Parameters.AddWithValue("@Ids", dt);
                p.SqlDbType = SqlDbType.Structured;
                p.TypeName = "[dbo].[Ixrovik.BigList]";
                await conn.OpenAsync();
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Removes a rebuild's batch links, its batches and its requests in one transaction, links
        /// first because they reference the batches.
        /// </summary>
        public async Task ClearStagedRequestsAsync(string rebuildId)
        {
            using (var conn = CreateConnection())
            {
                await conn.OpenAsync();
                using var tx = conn.BeginTransaction();
                using (var cmd = new SqlCommand(@"
						DELETE br FROM [Ixrovik.EmbeddingBatchRequests] br
						INNER JOIN [Ixrovik.EmbeddingBatches] b ON br.BatchId = b.Id
						WHERE b.RebuildId = @RebuildId", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@RebuildId", rebuildId);
                    await cmd.ExecuteNonQueryAsync();
                }

                using (var cmd = new SqlCommand("DELETE FROM [Ixrovik.EmbeddingBatches] WHERE [RebuildId] = @RebuildId", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@RebuildId", rebuildId);
                    await cmd.ExecuteNonQueryAsync();
                }

                using (var cmd = new SqlCommand("DELETE FROM [Ixrovik.EmbeddingRequests] WHERE [RebuildId] = @RebuildId", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@RebuildId", rebuildId);
                    await cmd.ExecuteNonQueryAsync();
                }

                tx.Commit();
            }
        }

        /// <summary>
        /// Removes every request with a non-null Store whatever its status, along with the links
        /// that point at them, then removes batches left with neither requests nor links; all in
        /// one transaction.
        /// </summary>
        public async Task ClearAllPendingRequestsAsync()
        {
            using (var conn = CreateConnection())
            {
                await conn.OpenAsync();
                using var tx = conn.BeginTransaction();

                using (var cmd = new SqlCommand(@"
						DELETE br FROM [Ixrovik.EmbeddingBatchRequests] br
						JOIN [Ixrovik.EmbeddingRequests] r ON r.Id = br.RequestId WHERE r.Store IS NOT NULL;
						DELETE FROM [Ixrovik.EmbeddingRequests] WHERE Store IS NOT NULL;", conn, tx))
                {
                    await cmd.ExecuteNonQueryAsync();
                }

                using (var cmd = new SqlCommand(@"DELETE b FROM [Ixrovik.EmbeddingBatches] b
						WHERE NOT EXISTS (SELECT 1 FROM [Ixrovik.EmbeddingRequests] r WHERE r.BatchId = b.Id)
						AND NOT EXISTS (SELECT 1 FROM [Ixrovik.EmbeddingBatchRequests] br WHERE br.BatchId = b.Id)", conn, tx))
                {
                    await cmd.ExecuteNonQueryAsync();
                }

                tx.Commit();
            }
        }

        /// <summary>
        /// Same buckets as GetGenerationQueueStatsAsync but for one rebuild, with Processing
        /// counting only processing. The token sum goes through Convert because the SUM's type
        /// follows the column's type.
        /// </summary>
        public async Task<StagingStats> GetStagingStatsAsync(string rebuildId)
        {
            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand(@"
				SELECT 
					COUNT(*) AS TotalRequests,
					SUM(CASE WHEN [Status] = 'pending' THEN 1 ELSE 0 END) AS PendingRequests,
					SUM(CASE WHEN [Status] = 'processing' THEN 1 ELSE 0 END) AS ProcessingRequests,
					SUM(CASE WHEN [Status] = 'completed' THEN 1 ELSE 0 END) AS CompletedRequests,
					SUM(CASE WHEN [Status] = 'failed' OR [Store] IS NULL THEN 1 ELSE 0 END) AS FailedRequests,
					ISNULL(SUM([EstimatedTokens]), 0) AS TotalEstimatedTokens
				FROM [Ixrovik.EmbeddingRequests]
				WHERE [RebuildId] = @RebuildId", conn))
            {
                cmd.Parameters.AddWithValue("@RebuildId", rebuildId);
                await conn.OpenAsync();
                using var reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    return new StagingStats
                    {
                        TotalRequests = reader.GetInt32(0),
                        PendingRequests = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                        ProcessingRequests = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                        CompletedRequests = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                        FailedRequests = reader.IsDBNull(4) ? 0 : reader.GetInt32(4),
                        TotalEstimatedTokens = reader.IsDBNull(5) ? 0L : Convert.ToInt64(reader.GetValue(5))
                    };
                }
            }

            return new StagingStats();
        }

        /// <summary>
        /// Counts requests across all rebuilds; only pending and processing rows add to the token
        /// total, which is cast to bigint.
        /// </summary>
        public async Task<StagingStats> GetAllPendingStagingStatsAsync()
        {
            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand(@"
				SELECT 
					COUNT(*) AS TotalRequests,
					SUM(CASE WHEN [Status] = 'pending' THEN 1 ELSE 0 END) AS PendingRequests,
					SUM(CASE WHEN [Status] = 'processing' THEN 1 ELSE 0 END) AS ProcessingRequests,
					SUM(CASE WHEN [Status] = 'completed' THEN 1 ELSE 0 END) AS CompletedRequests,
					SUM(CASE WHEN [Status] = 'failed' OR [Store] IS NULL THEN 1 ELSE 0 END) AS FailedRequests,
					CAST(ISNULL(SUM(CASE WHEN [Status] IN ('pending', 'processing') THEN [EstimatedTokens] ELSE 0 END), 0) AS BIGINT) AS TotalEstimatedTokens
				FROM [Ixrovik.EmbeddingRequests]", conn))
            {
                await conn.OpenAsync();
                using var reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    long tokens = reader.IsDBNull(5) ? 0L : Convert.ToInt64(reader.GetValue(5));
                    return new StagingStats
                    {
                        TotalRequests = reader.GetInt32(0),
                        PendingRequests = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                        ProcessingRequests = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                        CompletedRequests = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                        FailedRequests = reader.IsDBNull(4) ? 0 : reader.GetInt32(4),
                        TotalEstimatedTokens = tokens
                    };
                }
            }

            return new StagingStats();
        }

        /// <summary>
        /// Puts every processing row back to pending and returns how many were reset;
        /// batch_submitted rows stay as they are.
        /// </summary>
        public async Task<int> ResetProcessingRequestsAsync()
        {
            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand("UPDATE [Ixrovik.EmbeddingRequests] SET [Status] = 'pending' WHERE [Store] IS NOT NULL AND [Status] = 'processing'", conn))
            {
                await conn.OpenAsync();
                return await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Inserts a batch record and returns its Id; a null Status becomes pending and null
        /// optional fields are stored as NULL.
        /// </summary>
        public async Task<long> CreateBatchAsync(EmbeddingBatchRecord batch)
        {
            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand(@"
				INSERT INTO [Ixrovik.EmbeddingBatches] 
				([RebuildId], [ProviderId], [ProviderBatchId], [ProviderInputFileId], [ProviderOutputFileId], [Status], [RequestCount], [SubmittedAt])
				OUTPUT INSERTED.Id
				VALUES (@RebuildId, @ProviderId, @ProviderBatchId, @ProviderInputFileId, @ProviderOutputFileId, @Status, @RequestCount, @SubmittedAt)", conn))
            {
                cmd.Parameters.AddWithValue("@RebuildId", batch.RebuildId);
                cmd.Parameters.AddWithValue("@ProviderId", batch.ProviderId);
                cmd.Parameters.AddWithValue("@ProviderBatchId", (object)batch.ProviderBatchId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@ProviderInputFileId", (object)batch.ProviderInputFileId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@ProviderOutputFileId", (object)batch.ProviderOutputFileId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@Status", batch.Status ?? "pending");
                cmd.Parameters.AddWithValue("@RequestCount", batch.RequestCount);
                cmd.Parameters.AddWithValue("@SubmittedAt", (object)batch.SubmittedAt ?? DBNull.Value);
                await conn.OpenAsync();
                return Convert.ToInt64(await cmd.ExecuteScalarAsync());
            }
        }

        /// <summary>
        /// Links requests to a batch; ids with no matching request or with a null Store are dropped
        /// by the join, and a null or empty list does nothing.
        /// </summary>
        public async Task LinkRequestsToBatchAsync(long batchId, IEnumerable<long> requestIds)
        {
            var ids = requestIds?.ToList();
            if (ids == null || ids.Count == 0) return;

            var dt = new DataTable();
            dt.Columns.Add("Value", typeof(long));
            foreach (var id in ids) dt.Rows.Add(id);

            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand(@"
				INSERT INTO [Ixrovik.EmbeddingBatchRequests] ([BatchId], [RequestId])
				SELECT @BatchId, i.Value FROM @Ids i
				JOIN [Ixrovik.EmbeddingRequests] r ON r.Id = i.Value WHERE r.Store IS NOT NULL", conn))
            {
                cmd.Parameters.AddWithValue("@BatchId", batchId);
                var p = cmd.Parameters.AddWithValue("@Ids", dt);
                p.SqlDbType = SqlDbType.Structured;
                p.TypeName = "[dbo].[Ixrovik.BigList]";
                await conn.OpenAsync();
                await cmd.ExecuteNonQueryAsync();
            }
        }

        public async Task UpdateBatchAsync(long batchId, string status, string providerBatchId = null, string providerInputFileId = null, string providerOutputFileId = null, string errorMessage = null)
        {
            var updates = new List<string> { "[Status] = @Status" };
            if (providerBatchId != null) updates.Add("[ProviderBatchId] = @ProviderBatchId");
            if (providerInputFileId != null) updates.Add("[ProviderInputFileId] = @ProviderInputFileId");
            if (providerOutputFileId != null) updates.Add("[ProviderOutputFileId] = @ProviderOutputFileId");
            if (errorMessage != null) updates.Add("[ErrorMessage] = @ErrorMessage");
            if (status == "completed" || status == "failed") updates.Add("[CompletedAt] = SYSUTCDATETIME()");

            // Only the fixed column fragments above are concatenated into the SQL; every value
            // goes in through a parameter.
            var sql = @"UPDATE [Ixrovik.EmbeddingBatches] SET " + string.Join(", ", updates) + " WHERE [Id] = @Id";

            using (var conn = CreateConnection())
            {
                using var cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@Id", batchId);
                cmd.Parameters.AddWithValue("@Status", status);
                // Each optional parameter is added under the same null test as its SET fragment,
                // so the two stay in step.
                if (providerBatchId != null) cmd.Parameters.AddWithValue("@ProviderBatchId", providerBatchId);
                if (providerInputFileId != null) cmd.Parameters.AddWithValue("@ProviderInputFileId", providerInputFileId);
                if (providerOutputFileId != null) cmd.Parameters.AddWithValue("@ProviderOutputFileId", providerOutputFileId);
                if (errorMessage != null) cmd.Parameters.AddWithValue("@ErrorMessage", errorMessage);
                await conn.OpenAsync();
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Returns the first batch with that provider id, or null when none matches.
        /// </summary>
        public async Task<EmbeddingBatchRecord> GetBatchByProviderIdAsync(string providerBatchId)
        {
            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand(@"
				SELECT [Id], [RebuildId], [ProviderId], [ProviderBatchId], [ProviderInputFileId], [ProviderOutputFileId], 
					   [Status], [RequestCount], [SubmittedAt], [CompletedAt], [ErrorMessage]
				FROM [Ixrovik.EmbeddingBatches]
				WHERE [ProviderBatchId] = @ProviderBatchId", conn))
            {
                cmd.Parameters.AddWithValue("@ProviderBatchId", providerBatchId);
                await conn.OpenAsync();
                using var reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    return ReadBatchRecord(reader);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns a rebuild's batches in ascending Id order.
        /// </summary>
        public async Task<IList<EmbeddingBatchRecord>> GetBatchesByRebuildIdAsync(string rebuildId)
        {
            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand(@"
				SELECT [Id], [RebuildId], [ProviderId], [ProviderBatchId], [ProviderInputFileId], [ProviderOutputFileId], 
					   [Status], [RequestCount], [SubmittedAt], [CompletedAt], [ErrorMessage]
				FROM [Ixrovik.EmbeddingBatches]
				WHERE [RebuildId] = @RebuildId
				ORDER BY [Id]", conn))
            {
                cmd.Parameters.AddWithValue("@RebuildId", rebuildId);
                await conn.OpenAsync();
                var results = new List<EmbeddingBatchRecord>();
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync()) results.Add(ReadBatchRecord(reader));
                }

                return results;
            }
        }

        /// <summary>
        /// Returns the requests linked to one batch through their BatchId column, in Id order,
        /// skipping rows with a null Store.
        /// </summary>
        public async Task<IList<StagedEmbeddingRequest>> GetRequestsByBatchIdAsync(long batchId)
        {
            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand($@"
				SELECT {PrefixedStagedRequestColumns("r")}
				FROM [Ixrovik.EmbeddingRequests] r
				WHERE r.[Store] IS NOT NULL AND r.[BatchId] = @BatchId
				ORDER BY r.[Id]", conn))
            {
                cmd.Parameters.AddWithValue("@BatchId", batchId);
                await conn.OpenAsync();
                var results = new List<StagedEmbeddingRequest>();
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync()) results.Add(ReadStagedRequest(reader));
                }

                return results;
            }
        }

        /// <summary>
        /// Reads batch columns by their position in the batch SELECTs; Id, RebuildId, ProviderId,
        /// Status and RequestCount are read without a null check.
        /// </summary>
        private static EmbeddingBatchRecord ReadBatchRecord(SqlDataReader reader)
        {
            return new EmbeddingBatchRecord
            {
                Id = reader.GetInt64(0),
                RebuildId = reader.GetString(1),
                ProviderId = reader.GetString(2),
                ProviderBatchId = reader.IsDBNull(3) ? null : reader.GetString(3),
                ProviderInputFileId = reader.IsDBNull(4) ? null : reader.GetString(4),
                ProviderOutputFileId = reader.IsDBNull(5) ? null : reader.GetString(5),
                Status = reader.GetString(6),
                RequestCount = reader.GetInt32(7),
                SubmittedAt = reader.IsDBNull(8) ? (DateTime?)null : reader.GetDateTime(8),
                CompletedAt = reader.IsDBNull(9) ? (DateTime?)null : reader.GetDateTime(9),
                ErrorMessage = reader.IsDBNull(10) ? null : reader.GetString(10)
            };
        }

        /// <summary>
        /// Returns up to limit pending requests with a non-null Store, highest Priority first and
        /// then lowest Id.
        /// </summary>
        public async Task<IList<StagedEmbeddingRequest>> GetPendingRequestsForProcessingAsync(int limit, params string[] excludeStatuses)
        {
            // Each excluded status becomes a numbered parameter; with none, the literal '__none__'
            // keeps NOT IN syntactically complete. Example: (failed, processing) gives NOT IN
            // (@Exclude0,@Exclude1). Since only pending rows are read, excluding pending empties
            // the result.
            var excludeClause = excludeStatuses != null && excludeStatuses.Length > 0
                ? string.Join(",", excludeStatuses.Select((_, i) => $"@Exclude{i}"))
                : "'__none__'";

            var sql = $@"SELECT TOP ({limit}) {StagedRequestColumns}
				FROM [Ixrovik.EmbeddingRequests]
				WHERE [Store] IS NOT NULL AND [Status] = 'pending' AND [Status] NOT IN ({excludeClause})
				ORDER BY [Priority] DESC, [Id]";

            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand(sql, conn))
            {
                if (excludeStatuses != null)
                {
                    for (int i = 0; i < excludeStatuses.Length; i++)
                    {
                        cmd.Parameters.AddWithValue($"@Exclude{i}", excludeStatuses[i]);
                    }
                }
                await conn.OpenAsync();
                var results = new List<StagedEmbeddingRequest>();
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync()) results.Add(ReadStagedRequest(reader));
                }

                return results;
            }
        }

        /// <summary>
        /// Lowest generation that still has pending requests with a non-null Store, or null when
        /// there are none.
        /// </summary>
        public async Task<int?> GetNextPendingGenerationIdAsync()
        {
            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand("SELECT MIN([GenerationId]) FROM [Ixrovik.EmbeddingRequests] WHERE [Store] IS NOT NULL AND [Status] = 'pending'", conn))
            {
                await conn.OpenAsync();
                var r = await cmd.ExecuteScalarAsync();
                return r != null && r != DBNull.Value ? (int?)Convert.ToInt32(r) : null;
            }
        }

        // Atomically claims the next batch of pending requests: pending -> processing happens in the same
        // transaction as the pick, so concurrent pollers can never both pick the same rows. A crash in
        // between leaves rows in 'processing', which ResetProcessingRequestsAsync can reclaim.
        public async Task<IList<StagedEmbeddingRequest>> ClaimRequestsForProcessingAsync(int limit, int? generationId = null)
        {
            return await ExecuteWithDeadlockRetryAsync(async () =>
            {
                using (var conn = CreateConnection())
                {
                    await conn.OpenAsync();
                    using (var tx = conn.BeginTransaction(IsolationLevel.Serializable))
                    {
                        try
                        {
                            // With no generation requested, the lowest one with pending work is
                            // chosen, so one claim never mixes generations. UPDLOCK keeps the
                            // selected rows locked until the commit below.
                            var sql = $@"
								DECLARE @TargetGeneration INT = @RequestedGeneration;
								IF @TargetGeneration IS NULL
									SET @TargetGeneration =
										(SELECT MIN([GenerationId]) FROM [Ixrovik.EmbeddingRequests] WHERE [Store] IS NOT NULL AND [Status] = 'pending');

								SELECT TOP ({limit}) {StagedRequestColumns}
								FROM [Ixrovik.EmbeddingRequests] WITH (UPDLOCK, ROWLOCK)
								WHERE [Store] IS NOT NULL AND [Status] = 'pending' AND [GenerationId] = @TargetGeneration
								ORDER BY [Priority] DESC, [Id]";

                            var results = new List<StagedEmbeddingRequest>();
                            var ids = new List<long>();
                            using (var cmd = new SqlCommand(sql, conn, tx))
                            {
                                cmd.Parameters.Add(new SqlParameter("@RequestedGeneration", SqlDbType.Int) { Value = (object)generationId ?? DBNull.Value });
                                using (var reader = await cmd.ExecuteReaderAsync())
                                {
                                    while (await reader.ReadAsync())
                                    {
                                        var r = ReadStagedRequest(reader);
                                        results.Add(r);
                                        ids.Add(r.Id);
                                    }
                                }
                            }

                            // An empty pick skips the update and commits, returning an empty list.
                            if (ids.Count > 0)
                            {
                                var dt = new DataTable();
                                dt.Columns.Add("Value", typeof(long));
                                foreach (var id in ids) dt.Rows.Add(id);

                                using (var cmd = new SqlCommand(@"
									UPDATE [Ixrovik.EmbeddingRequests] 
									SET [Status] = 'processing' 
									WHERE [Id] IN (SELECT Value FROM @Ids)", conn, tx))
                                {
                                    var p = cmd.Parameters.AddWithValue("@Ids", dt);
                                    p.SqlDbType = SqlDbType.Structured;
                                    p.TypeName = "[dbo].[Ixrovik.BigList]";
                                    await cmd.ExecuteNonQueryAsync();
                                }

                                // Reflect the transition on the returned requests.
                                foreach (var r in results) r.Status = "processing";
                            }

                            tx.Commit();
                            return results;
                        }
                        catch
                        {
                            // Rolled back before rethrowing, so a retry attempt starts from the
                            // state before this claim.
                            tx.Rollback();
                            throw;
                        }
                    }
                }
            }, nameof(ClaimRequestsForProcessingAsync));
        }

        // Completed requests are deleted rather than marked, which keeps the queue table small.
        public async Task MarkRequestCompletedAsync(long requestId)
        {
            await ExecuteWithDeadlockRetryAsync(async () =>
            {
                using (var conn = CreateConnection())
                using (var cmd = new SqlCommand("DELETE FROM [Ixrovik.EmbeddingRequests] WHERE [Store] IS NOT NULL AND [Id] = @Id", conn))
                {
                    cmd.Parameters.AddWithValue("@Id", requestId);
                    await conn.OpenAsync();
                    await cmd.ExecuteNonQueryAsync();
                }
            }, nameof(MarkRequestCompletedAsync));
        }

        /// <summary>
        /// Increments RetryCount and records the error. The CASE sees the pre-update RetryCount, as
        /// every SET expression does. Example with maxRetries 3: counts 0 and 1 return to pending
        /// as 1 and 2, and count 2 becomes 3 with the request marked failed.
        /// </summary>
        public async Task MarkRequestFailedAsync(long requestId, string errorMessage, int maxRetries = 3)
        {
            await ExecuteWithDeadlockRetryAsync(async () =>
            {
                using (var conn = CreateConnection())
                using (var cmd = new SqlCommand(@"
					UPDATE [Ixrovik.EmbeddingRequests] 
					SET [RetryCount] = [RetryCount] + 1,
						[LastError] = @LastError,
						[Status] = CASE WHEN [RetryCount] + 1 >= @MaxRetries THEN 'failed' ELSE 'pending' END
					WHERE [Store] IS NOT NULL AND [Id] = @Id", conn))
                {
                    cmd.Parameters.AddWithValue("@Id", requestId);
                    cmd.Parameters.AddWithValue("@LastError", (object)errorMessage ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@MaxRetries", maxRetries);
                    await conn.OpenAsync();
                    await cmd.ExecuteNonQueryAsync();
                }
            }, nameof(MarkRequestFailedAsync));
        }

        // The worker only picks up 'pending' rows, so 'failed' requests stay failed until retried
        // explicitly: this re-queues them in bulk, optionally for one rebuild and up to `limit` rows.
        // Returns the number re-queued.
        public async Task<int> RetryFailedRequestsAsync(string rebuildId = null, int limit = 0)
        {
            string sql;
            // The filter text and the @RebuildId parameter are added under the same blank test, so
            // they stay paired.
            string rebuildFilter = string.IsNullOrWhiteSpace(rebuildId) ? string.Empty : "AND [RebuildId] = @RebuildId";

            // With a positive limit only the lowest failed Ids are re-queued, locked with UPDLOCK;
            // otherwise every matching failed row is. RetryCount and LastError are cleared, so
            // MarkRequestFailedAsync starts counting from zero again.
            if (limit > 0)
            {
                sql = $@"
					UPDATE r
					SET
						r.[Status] = 'pending',
						r.[RetryCount] = 0,
						r.[LastError] = NULL
					FROM (
						SELECT TOP ({limit}) [Id]
						FROM [Ixrovik.EmbeddingRequests] WITH (UPDLOCK, ROWLOCK)
						WHERE [Store] IS NOT NULL AND [Status] = 'failed' {rebuildFilter}
						ORDER BY [Id]
					) x
					INNER JOIN [Ixrovik.EmbeddingRequests] r ON r.[Id] = x.[Id]";
            }
            else
            {
                sql = @"
					UPDATE [Ixrovik.EmbeddingRequests]
					SET
						[Status] = 'pending',
						[RetryCount] = 0,
						[LastError] = NULL
					WHERE [Store] IS NOT NULL AND [Status] = 'failed' " + rebuildFilter;
            }

            return await ExecuteWithDeadlockRetryAsync(async () =>
            {
                using (var conn = CreateConnection())
                using (var cmd = new SqlCommand(sql, conn))
                {
                    if (!string.IsNullOrWhiteSpace(rebuildId)) cmd.Parameters.AddWithValue("@RebuildId", rebuildId);
                    await conn.OpenAsync();
                    return await cmd.ExecuteNonQueryAsync();
                }
            }, nameof(RetryFailedRequestsAsync));
        }

        /// <summary>
        /// Marks the given requests batch_submitted and records their BatchId; the claim and reset
        /// queries only act on pending or processing rows, so these rows are left alone by both.
        /// </summary>
        public async Task MarkRequestsBatchSubmittedAsync(IEnumerable<long> requestIds, long batchId)
        {
            var ids = requestIds?.ToList();
            if (ids == null || ids.Count == 0) return;

            var dt = new DataTable();
            dt.Columns.Add("Value", typeof(long));
            foreach (var id in ids) dt.Rows.Add(id);

            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand(@"
				UPDATE [Ixrovik.EmbeddingRequests] 
				SET [Status] = 'batch_submitted', [BatchId] = @BatchId 
				WHERE [Store] IS NOT NULL AND [Id] IN (SELECT Value FROM @Ids)", conn))
            {
                cmd.Parameters.AddWithValue("@BatchId", batchId);
                var p = cmd.Parameters.AddWithValue("@Ids", dt);
                p.SqlDbType = SqlDbType.Structured;
                p.TypeName = "[dbo].[Ixrovik.BigList]";
                await conn.OpenAsync();
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Returns submitted or in_progress batches that still have at least one request with a
        /// non-null Store, in Id order.
        /// </summary>
        public async Task<IList<EmbeddingBatchRecord>> GetInProgressBatchesAsync()
        {
            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand(@"
				SELECT [Id], [RebuildId], [ProviderId], [ProviderBatchId], [ProviderInputFileId], [ProviderOutputFileId], 
					   [Status], [RequestCount], [SubmittedAt], [CompletedAt], [ErrorMessage]
				FROM [Ixrovik.EmbeddingBatches]
				WHERE [Status] IN ('submitted', 'in_progress')
				AND EXISTS (SELECT 1 FROM [Ixrovik.EmbeddingRequests] r WHERE r.BatchId = [Ixrovik.EmbeddingBatches].Id AND r.Store IS NOT NULL)
				ORDER BY [Id]", conn))
            {
                await conn.OpenAsync();
                var results = new List<EmbeddingBatchRecord>();
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync()) results.Add(ReadBatchRecord(reader));
                }

                return results;
            }
        }

        /// <summary>
        /// Deletes all of a batch's requests with a non-null Store in one statement.
        /// </summary>
        public async Task MarkBatchRequestsCompletedAsync(long batchId)
        {
            using (var conn = CreateConnection())
            // As in MarkRequestCompletedAsync, completed requests are deleted.
            using (var cmd = new SqlCommand("DELETE FROM [Ixrovik.EmbeddingRequests] WHERE [Store] IS NOT NULL AND [BatchId] = @BatchId", conn))
            {
                cmd.Parameters.AddWithValue("@BatchId", batchId);
                await conn.OpenAsync();
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Marks all of a batch's requests failed without changing RetryCount;
        /// RetryFailedRequestsAsync is what puts them back to pending.
        /// </summary>
        public async Task MarkBatchRequestsFailedAsync(long batchId, string errorMessage)
        {
            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand(@"
				UPDATE [Ixrovik.EmbeddingRequests] 
				SET [Status] = 'failed', [LastError] = @LastError 
					WHERE [Store] IS NOT NULL AND [BatchId] = @BatchId", conn))
            {
                cmd.Parameters.AddWithValue("@BatchId", batchId);
                cmd.Parameters.AddWithValue("@LastError", (object)errorMessage ?? DBNull.Value);
                await conn.OpenAsync();
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Counts pending rows, optionally for one rebuild; unlike most queue queries here it does
        /// not filter on a non-null Store.
        /// </summary>
        public async Task<int> GetPendingRequestCountAsync(string rebuildId = null)
        {
            var sql = "SELECT COUNT(*) FROM [Ixrovik.EmbeddingRequests] WHERE [Status] = 'pending'";
            if (!string.IsNullOrEmpty(rebuildId)) sql += " AND [RebuildId] = @RebuildId";

            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand(sql, conn))
            {
                if (!string.IsNullOrEmpty(rebuildId)) cmd.Parameters.AddWithValue("@RebuildId", rebuildId);
                await conn.OpenAsync();
                var result = await cmd.ExecuteScalarAsync();
                return result == null || result is DBNull ? 0 : Convert.ToInt32(result);
            }
        }

        /// <summary>
        /// Deletes rows still marked completed whose CreatedAt is before olderThan, and returns how
        /// many were removed.
        /// </summary>
        public async Task<int> CleanupCompletedRequestsAsync(DateTime olderThan)
        {
            using (var conn = CreateConnection())
            using (var cmd = new SqlCommand(@"
				DELETE FROM [Ixrovik.EmbeddingRequests] 
				WHERE [Store] IS NOT NULL AND [Status] = 'completed' AND [CreatedAt] < @OlderThan", conn))
            {
                cmd.Parameters.AddWithValue("@OlderThan", olderThan);
                await conn.OpenAsync();
                return await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Centroid as loaded by GetCentroidsAsync; Center holds a unit-length vector decoded from
        /// fp16.
        /// </summary>
        private sealed class Centroid
        {
            public int ClusterId { get; set; }
            public float[] Center { get; set; }
        }
    }
}
