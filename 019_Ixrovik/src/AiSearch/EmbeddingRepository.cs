using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.AiSearch
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SqlClient;
	using System.Linq;
	using System.Threading.Tasks;
	
	/// <summary>
	/// Repository over the SQL Server embedding tables, centroid cache and request/batch queue.
	/// Vectors are kept unit-length and stored as half-precision blobs, alongside a 16-value sketch
	/// and a cluster id.
	/// </summary>
	public class EmbeddingRepository : Ixrovik.Search.IEmbeddingRepository
	{
		private readonly ITraceLog _traceLog;

		public EmbeddingRepository(ITraceLog traceLog)
		{
			_traceLog = traceLog;
		}

		/// <summary>
		/// Get the number of distinct items that have embeddings in the database index.
		/// </summary>
		/// <returns>The count of distinct ItemIDs.</returns>
		public async Task<int> GetIndexedItemCountAsync()
		{
			// DISTINCT because one item can own several embedding rows.
			const string sql = @"SELECT COUNT(DISTINCT [ItemID]) FROM [Ixrovik.Embeddings]";
			
			using var conn = CreateConnection();
			using var cmd = new SqlCommand(sql, conn);
			
			await conn.OpenAsync();
			var result = await cmd.ExecuteScalarAsync();
			
			return (result == null || result == DBNull.Value) ? 0 : Convert.ToInt32(result);
		}
		
		/// <summary>
		/// Remove all embeddings for a given item from the database index.
		/// </summary>
		public Task RemoveEmbeddingsAsync(Guid itemId)
		{
			return ExecuteWithDeadlockRetryAsync(async () =>
			{
				using var conn = CreateConnection();
				await conn.OpenAsync();
				using var tx = conn.BeginTransaction();

				// Delete tags first (child rows)
				using (var cmdTags = new SqlCommand(@"DELETE et
							FROM [Ixrovik.EmbeddingTags] et
							JOIN [Ixrovik.Embeddings] e ON e.RowId = et.RowId
							WHERE e.ItemID = @ItemID", conn, tx))
				{
					cmdTags.Parameters.Add(new SqlParameter("@ItemID", SqlDbType.UniqueIdentifier) { Value = itemId });
					await cmdTags.ExecuteNonQueryAsync();
				}

				// Then delete embeddings
				using (var cmd = new SqlCommand("DELETE FROM [Ixrovik.Embeddings] WHERE [ItemID] = @ItemID", conn, tx))
				{
					cmd.Parameters.Add(new SqlParameter("@ItemID", SqlDbType.UniqueIdentifier) { Value = itemId });
					await cmd.ExecuteNonQueryAsync();
				}

				tx.Commit();
			}, "RemoveEmbeddingsAsync", itemId);
		}

		/// <summary>
		/// Store a single embedding vector with optional fields for API compatibility:
		/// - languages: language codes as one string with "|" separator.
		/// - createdAt: if not provided, the current UTC time is stored.
		/// - contentHash: pass hash code of the text content that was used to generate the embedding, to be stored with it. This is used to avoid re-indexing the same content again in the future.
		/// </summary>
		public async Task StoreEmbeddingAsync(
			Guid itemId,
			string languages,            // example: "en|fr|de"
			float[] embedding,
			DateTime? createdAt = null,         // defaults to the current UTC time if not provided
			byte[] contentHash = null)          // hash of the text content which was used to obtain the embedding
			 {
				if (embedding == null || embedding.Length == 0) return;
				// Non-finite components become 0 before normalizing, so the length stays finite.
				// After normalizing, a dot product between two stored vectors equals their cosine
				// similarity.
				var normalized = Normalize(SanitizeFinite(embedding));
				int dim = normalized.Length;

				// Sketch and cluster are computed before the retry loop, so a deadlock retry
				// reuses them instead of recomputing them.
				var projection = GetOrCreateProjection(dim);
				var sketch = Project(normalized, projection, dim, SketchSize);
				// Throws when centroids exist but none has this dimension. With no centroids at
				// all, the row goes to cluster 0, the same fallback QueryAsync probes.
				int clusterId = await GetNearestClusterIdAsync(normalized);

				// Pack into single FLOAT16 (byte[2*n]) binary, iterate 2 bytes at a time
				var fp16 = Float32ToHalfBytes(normalized); // length = dim * 2

				// The tag set is the item itself, its ancestors and its template. The HashSet
				// drops duplicates so the TVP never repeats a tag for one RowId.
				var tagIds = new HashSet<Guid> { itemId };
				try
				{
					var db = Sitecore.Data.Database.GetDatabase("master");
					var it = db?.GetItem(new Sitecore.Data.ID(itemId));
					if (it != null)
					{
						var ancestors = it.Axes?.GetAncestors();
						if (ancestors != null)
						{
							foreach (var a in ancestors) tagIds.Add(a.ID.Guid);
						}
						tagIds.Add(it.TemplateID.Guid);
					}
				}
				catch { }

				// Build TVP for tags
				var tagsTvp = new DataTable();
				tagsTvp.Columns.Add("Value", typeof(Guid));
				foreach (var g in tagIds) tagsTvp.Rows.Add(g);

				// Always inserts a new row and never replaces existing rows for the item. An item
				// can therefore have several rows, which is why counts use DISTINCT and hash
				// lookups take the newest.
				var sql = @"
							INSERT INTO [Ixrovik.Embeddings]
							([ItemID],[Languages],[Embedding],[ClusterId],
							 [S1],[S2],[S3],[S4],[S5],[S6],[S7],[S8],[S9],[S10],[S11],[S12],[S13],[S14],[S15],[S16],[Hash],[DateTime])
							OUTPUT INSERTED.RowId
							VALUES
							(@ItemID,@Languages,@Embedding,@ClusterId,
							 @S1,@S2,@S3,@S4,@S5,@S6,@S7,@S8,@S9,@S10,@S11,@S12,@S13,@S14,@S15,@S16,@Hash,@DateTime)
						";

				// The whole lambda reruns on a deadlock, so it opens its own connection and
				// transaction each time. SQL Server rolls back the deadlock victim's transaction,
				// so a retry never leaves a half-tagged row.
				await ExecuteWithDeadlockRetryAsync(async () =>
				{
					using var conn = CreateConnection();
					await conn.OpenAsync();
					using var tx = conn.BeginTransaction();

					long insertedRowId;
					using (var cmd = new SqlCommand(sql, conn, tx))
					{
						cmd.Parameters.Add(new SqlParameter("@ItemID", SqlDbType.UniqueIdentifier) { Value = itemId });
						cmd.Parameters.Add(new SqlParameter("@Languages", SqlDbType.NVarChar, 100) { Value = languages ?? string.Empty });
						cmd.Parameters.Add(new SqlParameter("@Embedding", SqlDbType.VarBinary, -1) { Value = fp16 });
						cmd.Parameters.Add(new SqlParameter("@ClusterId", SqlDbType.Int) { Value = clusterId });
						// A null hash is stored as NULL. Such rows are skipped by
						// GetLatestContentHashAsync.
						cmd.Parameters.Add(new SqlParameter("@Hash", SqlDbType.VarBinary, 32) { Value = contentHash ?? (object)DBNull.Value });
						cmd.Parameters.Add(new SqlParameter("@DateTime", SqlDbType.DateTime2) { Value = createdAt ?? DateTime.UtcNow });
						for (int i = 0; i < SketchSize; i++)
							cmd.Parameters.Add(new SqlParameter("@S" + (i + 1), SqlDbType.Real) { Value = sketch[i] });

						var scalar = await cmd.ExecuteScalarAsync();
						// OUTPUT INSERTED.RowId is the key that ties the tag rows to this
						// embedding.
						insertedRowId = Convert.ToInt64(scalar);
					}
					using (var cmdTags = new SqlCommand(@"
							INSERT INTO [Ixrovik.EmbeddingTags] (RefItemID, RowId)
							SELECT Value, @RowId FROM @Tags
						", conn, tx))
					{
						var p = cmdTags.Parameters.AddWithValue("@Tags", tagsTvp);
						p.SqlDbType = SqlDbType.Structured;
						// The table type must have a single Guid column named Value, matching the
						// DataTable built above.
						p.TypeName = "[dbo].[Ixrovik.GuidList]";
						cmdTags.Parameters.Add(new SqlParameter("@RowId", SqlDbType.BigInt) { Value = insertedRowId });
						await cmdTags.ExecuteNonQueryAsync();
					}
					tx.Commit();
				}, "StoreEmbeddingAsync", itemId);
			}
		

		/// <summary>
		/// Returns the hash of the text content that was used to obtain the currently stored
		/// sentence embedding for the supplied Sitecore item, or <c>null</c> if the item has no
		/// stored embedding yet (or the embedding row predates hash tracking).
		/// </summary>
		/// <param name="itemId">The Sitecore item identifier whose latest content hash is required.</param>
		/// <returns>The hash bytes of the content used for the latest embedding, or <c>null</c>.</returns>
		public async Task<byte[]> GetLatestContentHashAsync(Guid itemId)
		{
				// Returns the newest row that has a hash. A newer row stored without a hash does
				// not hide an older hashed one. NOLOCK can also return a row from an uncommitted
				// insert.
				const string sql = @"SELECT TOP (1) [Hash] FROM [Ixrovik.Embeddings] WITH (NOLOCK) WHERE [ItemID] = @ItemID AND [Hash] IS NOT NULL ORDER BY [DateTime] DESC";
			using var conn = CreateConnection();
			using var cmd = new SqlCommand(sql, conn);
			cmd.Parameters.Add(new SqlParameter("@ItemID", SqlDbType.UniqueIdentifier) { Value = itemId });
			await conn.OpenAsync();
			var result = await cmd.ExecuteScalarAsync();
			return (result == null || result == DBNull.Value) ? null : (byte[])result;
		}

		/// <summary>
		/// Marks a provider output file (by unique id provided by the provider) as processed to avoid re-applying results.
		/// </summary>
		/// <param name="outputFileId">Stable provider output file identifier.</param>
		/// <param name="batchId">Provider batch identifier.</param>
		/// <param name="rebuildId">Optional local rebuild identifier.</param>
		public Task MarkOutputProcessedAsync(string outputFileId, string batchId, string rebuildId)
		{
				// A blank id is silently ignored rather than recorded.
				if (string.IsNullOrWhiteSpace(outputFileId)) return Task.CompletedTask;
			return ExecuteWithDeadlockRetryAsync(async () =>
			{
				// MERGE makes marking idempotent: marking the same output file again updates
				// BatchId, RebuildId and ProcessedAt instead of inserting a duplicate.
				const string sql = @"MERGE [Ixrovik.ProcessedEmbeddingOutputs] AS tgt
				USING (SELECT @OutputFileId AS OutputFileId) AS src
				ON (tgt.OutputFileId = src.OutputFileId)
				WHEN MATCHED THEN UPDATE SET [BatchId] = @BatchId, [RebuildId] = @RebuildId, [ProcessedAt] = SYSUTCDATETIME()
				WHEN NOT MATCHED THEN INSERT ([OutputFileId],[BatchId],[RebuildId],[ProcessedAt]) VALUES (@OutputFileId,@BatchId,@RebuildId,SYSUTCDATETIME());";
				using var conn = CreateConnection();
				using var cmd = new SqlCommand(sql, conn);
				cmd.Parameters.AddWithValue("@OutputFileId", outputFileId);
				cmd.Parameters.AddWithValue("@BatchId", (object)batchId ?? DBNull.Value);
				cmd.Parameters.AddWithValue("@RebuildId", (object)rebuildId ?? DBNull.Value);
				await conn.OpenAsync();
				await cmd.ExecuteNonQueryAsync();
			}, "MarkOutputProcessedAsync");
		}

		/// <summary>
		/// Checks whether an output (provider file id) has already been stored/applied.
		/// </summary>
		public async Task<bool> IsOutputProcessedAsync(string outputFileId)
		{
				if (string.IsNullOrWhiteSpace(outputFileId)) return false;
				const string sql = @"SELECT 1 FROM [Ixrovik.ProcessedEmbeddingOutputs] WITH (NOLOCK) WHERE [OutputFileId] = @OutputFileId";
			using var conn = CreateConnection();
			using var cmd = new SqlCommand(sql, conn);
			cmd.Parameters.AddWithValue("@OutputFileId", outputFileId);
			await conn.OpenAsync();
			var o = await cmd.ExecuteScalarAsync();
			return o != null && o != DBNull.Value;
		}

		/// <summary>
		/// Every call builds a new SqlConnection. It throws when the 'master' connection string
		/// cannot be read.
		/// </summary>
		private static SqlConnection CreateConnection()
		{
			var connStr = TryGetSitecoreConnectionString("master");
			if (string.IsNullOrWhiteSpace(connStr))
			{
				throw new InvalidOperationException("Connection string 'master' not found.");
			}
			return new SqlConnection(connStr);
		}

		/// <summary>
		/// Attempt to read a Sitecore connection string via reflection.
		/// Falls back to null if the Sitecore settings type or method isn't present.
		/// </summary>
		/// <param name="name">Name of the connection string (typically "master").</param>
		/// <returns>The connection string value or null.</returns>
		private static string TryGetSitecoreConnectionString(string name)
		{
			// Every failure, including missing types or a throwing method, comes back as null.
			// CreateConnection then raises InvalidOperationException.
			try
			{
				var settingsType = Type.GetType("Sitecore.Configuration.Settings, Sitecore.Kernel", throwOnError: false);
				if (settingsType == null) return null;
				var getMethod = settingsType.GetMethod("GetConnectionString", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new Type[] { typeof(string) }, null);
				if (getMethod == null) return null;
				return getMethod.Invoke(null, new object[] { name }) as string;
			}
			catch { return null; }
		}

		// --------- Normalization & Sketch ---------
		private static float[] Normalize(float[] v)
		{
			double sum = 0;
			// Example: [3, 4] has length 5 and becomes [0.6, 0.8].
			for (int i = 0; i < v.Length; i++) sum += (double)v[i] * v[i];
			var n = Math.Sqrt(sum);
			// A zero vector is returned as an unchanged copy. Its dot products are all 0.
			if (n <= 0) return v.ToArray();
			var outv = new float[v.Length];
			var inv = 1f / (float)n;
			for (int i = 0; i < v.Length; i++) outv[i] = v[i] * inv;
			return outv;
		}

		private static float[] SanitizeFinite(float[] v)
		{
			if (v == null) return v;
			var outv = new float[v.Length];
			for (int i = 0; i < v.Length; i++)
				outv[i] = (float.IsNaN(v[i]) || float.IsInfinity(v[i])) ? 0f : v[i];
			return outv;
		}

		// Deterministic projection matrix of size [SketchSize x dim], seeded by dim so the
		// same projection is reproduced on every instance without persisting the matrix.
		// Key = dim; SketchSize is a class constant.
		private static readonly ConcurrentDictionary<int, float[]> ProjectionMatricesByDim = new ConcurrentDictionary<int, float[]>();
		private const int SketchSize = 16;

		private static float[] GetOrCreateProjection(int dim)
		{
			// The seed depends only on dim, so every process builds the same matrix for a given
			// dimension. Stored S1..S16 sketches and query sketches are comparable only while the
			// seed, SketchSize and this generation loop stay the same. Changing any of them
			// requires recomputing every stored sketch. Each cached matrix holds SketchSize * dim
			// floats, e.g. 16 * 1536 = 24,576.
			return ProjectionMatricesByDim.GetOrAdd(dim, d =>
			{
				var rnd = new Random(42 + d);
				var mat = new float[SketchSize * d];
				for (int r = 0; r < SketchSize; r++)
				{
					for (int c = 0; c < d; c++)
					{
						// Row-major layout: row r starts at r * d, which is what Project indexes
						// with rowOffset.
						mat[r * d + c] = (float)(rnd.NextDouble() * 2.0 - 1.0);
					}
				}
				return mat;
			});
		}

		/// <summary>
		/// Computes SketchSize dot products of v with the matrix rows. v.Length must equal dim, or
		/// the inner loop indexes past v.
		/// </summary>
		private static float[] Project(float[] v, float[] mat, int dim, int rows)
		{
			var outv = new float[rows];
			for (int r = 0; r < rows; r++)
			{
				double acc = 0.0;
				int rowOffset = r * dim;
				for (int d = 0; d < dim; d++) acc += (double)v[d] * mat[rowOffset + d];
				outv[r] = (float)acc;
			}
			return outv;
		}

		/// <summary>
		/// Executes a text search query against the embedding index using the provided query embedding vector.
		/// </summary>
		/// <param name="query">The query embedding vector.</param>
		/// <param name="refAny">Set of tag ids (presented as array of GUIDs) for 'ANY' tag matching (OR logic across tags unless empty).</param>
		/// <param name="refAll">Set of tag ids (presented as array of GUIDs) requiring all tags to be present (Intersection logic), like the "and" operator in a tag expression.</param>
		/// <param name="refNot">Set of tag ids (presented as array of GUIDs) to exclude from matching (e.g. items with these tags are not considered), like the "and not" operator in a tag expression.</param>
		/// <param name="topK">Maximum number of top results to return.</param>
		/// <param name="alpha">Coarse candidate multiplier (candidates retrieved = topK * alpha).</param>
		/// <param name="probeClusters">Number of nearest clusters to probe (MIPS ordering).</param>
		/// <returns>An ordered list of matched item ids with similarity scores (highest similarity first).</returns>
		public async Task<IList<Ixrovik.Search.EmbeddingSearchResult>> QueryAsync(
			float[] query,
			IEnumerable<Guid> refAny,
			IEnumerable<Guid> refAll,
			IEnumerable<Guid> refNot,
			int topK,
			int alpha,
			int probeClusters)
		{

			// Validate query vector
			if (query == null || query.Length == 0) return new List<Ixrovik.Search.EmbeddingSearchResult>();
			// Query and stored vectors go through the same sanitize/normalize/project steps, so
			// sketch and exact scores are on the same scale.
			var qNorm = Normalize(SanitizeFinite(query));
			int dim = qNorm.Length;
			var projection = GetOrCreateProjection(dim);
			var qSketch = Project(qNorm, projection, dim, SketchSize);

			// Cluster candidate selection (centroids may have mixed dims, handle it by comparing dim)
			List<Centroid> cents = await GetCentroidsAsync();
			List<int> chosenClusters = new List<int>();
			if (cents != null && cents.Count > 0)
			{
				// Filter centroids that match dimension exactly
				List<(int id, double score)> scored = new List<(int id, double score)>();
				for (int i = 0; i < cents.Count; i++)
				{
					var c = cents[i];
					// Centroids of another dimension are skipped. The query fails only if none
					// matches.
					if (c.Center == null || c.Center.Length != dim) continue; // skip mismatched
					double acc = 0.0;
					for (int j = 0; j < dim; j++) acc += (double)qNorm[j] * c.Center[j];
					scored.Add((c.ClusterId, acc));
				}
				if (scored.Count == 0)
				{
					// No centroid matches the query dimension
					throw new InvalidOperationException($"No centroid with dim={dim} found.");
				}
				chosenClusters = scored
					.OrderByDescending(x => x.score)
					.Take(Math.Max(1, probeClusters))
					.Select(x => x.id)
					.ToList();
			}
			else
			{
				// No centroids available yet; use cluster 0
				chosenClusters.Add(0);
			}

			// Build TVPs
			var dtClusters = new DataTable(); dtClusters.Columns.Add("Value", typeof(int));
			foreach (var cid in chosenClusters) dtClusters.Rows.Add(cid);

			// Build tag filters
			var dtAny = ToGuidListTable(refAny);
			var dtAll = ToGuidListTable(refAll);
			var dtNot = ToGuidListTable(refNot);

			using var conn = CreateConnection();
			using var cmd = new SqlCommand("[IxrovikVectorSearchCoarse_ByTags]", conn);
			cmd.CommandType = CommandType.StoredProcedure;

			cmd.Parameters.Add(new SqlParameter("@Clusters", SqlDbType.Structured) { TypeName = "[dbo].[Ixrovik.IntList]", Value = dtClusters });
			cmd.Parameters.Add(new SqlParameter("@RefAny", SqlDbType.Structured) { TypeName = "[dbo].[Ixrovik.GuidList]", Value = dtAny });
			cmd.Parameters.Add(new SqlParameter("@RefAll", SqlDbType.Structured) { TypeName = "[dbo].[Ixrovik.GuidList]", Value = dtAll });
			cmd.Parameters.Add(new SqlParameter("@RefNot", SqlDbType.Structured) { TypeName = "[dbo].[Ixrovik.GuidList]", Value = dtNot });

			for (int i = 0; i < SketchSize; i++) cmd.Parameters.Add(new SqlParameter($"@q{i + 1}", SqlDbType.Real) { Value = qSketch[i] });
			cmd.Parameters.Add(new SqlParameter("@TopK", SqlDbType.Int) { Value = topK });
			cmd.Parameters.Add(new SqlParameter("@Alpha", SqlDbType.Int) { Value = alpha });

			await conn.OpenAsync();
			// Phase 1: gather coarse candidate row IDs and scores only
			var candidates = new List<(Guid ItemId, string Languages, float CoarseScore, long RowId)>();
			using (var rdr = await cmd.ExecuteReaderAsync())
			{
				while (await rdr.ReadAsync())
				{
					// Columns are read by ordinal: RowId (bigint), ItemID, Languages, coarse
					// score. GetFloat requires the score column to be REAL.
					long rowId = rdr.GetInt64(0);
					Guid itemId = rdr.GetGuid(1);
					string langs = rdr.GetString(2);
					float coarse = rdr.GetFloat(3);
					candidates.Add((itemId, langs, coarse, rowId));
				}
			}
			// Returns before phase 2, so no candidate lookup is sent with an empty TVP.
			if (candidates.Count == 0) return new List<Ixrovik.Search.EmbeddingSearchResult>();

			// Phase 2: fetch embeddings only for candidate RowIds
				var idsTvp = new DataTable();
				idsTvp.Columns.Add("Value", typeof(long));
				foreach (var c in candidates) idsTvp.Rows.Add(c.RowId);
				var map = new Dictionary<long, (Guid ItemId, string Languages, byte[] Embedding)>();
				// Fetch ItemID, Languages and Embedding in one round trip
				using (var cmd2 = new SqlCommand(@"SELECT e.RowId, e.ItemID, e.Languages, e.Embedding FROM [Ixrovik.Embeddings] e WITH (NOLOCK) WHERE e.RowId IN (SELECT Value FROM @Ids)", conn))
				{
					cmd2.Parameters.Add(new SqlParameter("@Ids", SqlDbType.Structured) { TypeName = "[dbo].[Ixrovik.BigList]", Value = idsTvp });
					using var rdr2 = await cmd2.ExecuteReaderAsync();
					while (await rdr2.ReadAsync())
					{
						long rowId = rdr2.GetInt64(0);
						Guid itemId = rdr2.GetGuid(1);
						string langs = rdr2.GetString(2);
						byte[] blob = (byte[])rdr2[3]; // avoid Get* that rely on text encoding
						map[rowId] = (itemId, langs, blob);
					}
				}

				// Phase 3: compute exact similarity for each candidate
				var results = new List<Ixrovik.Search.EmbeddingSearchResult>();
				foreach (var c in candidates)
				{
					// A candidate whose row was deleted between the two phases is skipped rather
					// than failing the search.
					if (!map.TryGetValue(c.RowId, out var v)) continue;
					// Decode FLOAT16 back to FP32 and renormalize defensively
					float[] vec = Normalize(SanitizeFinite(HalfBytesToFloat32(v.Embedding)));
					// Validate dimension
					if (vec.Length != dim) throw new InvalidOperationException($"Vector dimension mismatch: expected {dim}, got {vec.Length}.");
					double acc = 0.0;
					for (int i = 0; i < dim; i++) acc += (double)qNorm[i] * vec[i];
					results.Add(new Ixrovik.Search.EmbeddingSearchResult { ItemId = v.ItemId, Languages = v.Languages, Score = (float)acc });
				}

				// Results are per row, not per item, so one item can appear more than once. A topK
				// below 1 still returns one result.
				return results.OrderByDescending(r => r.Score).Take(Math.Max(1, topK)).ToList();
			}
		

		// Pick nearest cluster id by cosine with centroids; cluster 0 when no centroids exist
		private static async Task<int> GetNearestClusterIdAsync(float[] normalized)
		{
			var cents = await GetCentroidsAsync();
			if (cents == null || cents.Count == 0) return 0;

			int bestId = -1;
			double best = double.NegativeInfinity;
			for (int idx = 0; idx < cents.Count; idx++)
			{
				var c = cents[idx];
				if (c.Center == null || c.Center.Length != normalized.Length) continue;
				double acc = 0.0;
				for (int i = 0; i < normalized.Length; i++) acc += (double)normalized[i] * c.Center[i];
				if (acc > best) { best = acc; bestId = c.ClusterId; }
			}
			if (bestId == -1) throw new InvalidOperationException($"No centroid with dim={normalized.Length} found.");
			return bestId;
		}

		private sealed class Centroid { 
			public int ClusterId { get; set; }
			public float[] Center { get; set; }
		}
		
		// Cached centroids
		private static volatile List<Centroid> _centroids; // volatile ensures visibility of updates across threads
		private static readonly object _centroidsLock = new object();

		private static void InvalidateCentroidsCache()
		{
			// Use a dedicated lock to guard updates to the shared cache.
			lock (_centroidsLock)
			{
				_centroids = null;
			}
		}

		/// <summary>
		/// The cache is per process and static, shared by all repository instances. Another process
		/// keeps its own copy until it invalidates it.
		/// </summary>
		private static async Task<List<Centroid>> GetCentroidsAsync()
		{
			if (_centroids != null) return _centroids;
			lock (_centroidsLock)
			{
				if (_centroids != null) return _centroids; // double-check after lock
			}
			// The load runs outside the lock, so concurrent first callers may each query the
			// table. The last assignment wins, and the lists are equivalent.
			using var conn = CreateConnection();
			using var cmd = new SqlCommand("SELECT ClusterId, Center FROM [Ixrovik.Centroids] WITH (NOLOCK)", conn);
			await conn.OpenAsync();
			// SequentialAccess requires the columns to be read in order: ClusterId, then Center.
			using var rdr = await cmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess);
			var list = new List<Centroid>();
			while (await rdr.ReadAsync())
			{
				int id = rdr.GetInt32(0);
				byte[] bytes = (byte[])rdr[1];
				// Centers are stored as half-precision embedding blobs, so they are decoded and
				// renormalized like the embeddings.
				var center = Normalize(SanitizeFinite(HalfBytesToFloat32(bytes)));
				list.Add(new Centroid { ClusterId = id, Center = center });
			}
			lock (_centroidsLock)
			{
				_centroids = list;
			}
			return _centroids;
		}

		/// <summary>
		/// Chooses k random stored embeddings as centroids, with ClusterIds 1..k from ROW_NUMBER.
		/// It runs no refinement passes. With fewer than k rows, every row becomes a centroid.
		/// </summary>
		public async Task PopulateCentroidsAsync(int k)
		{
			// A k of zero or below means 1024.
			if (k <= 0) k = 1024;
			using var conn = CreateConnection();
			await conn.OpenAsync();
			using (var clearCmd = new SqlCommand("DELETE FROM [Ixrovik.Centroids];", conn))
			{
				await clearCmd.ExecuteNonQueryAsync();
			}
			// Existing rows keep their old ClusterId. ReassignAllClusterIdsAsync has to run
			// afterwards for stored rows to match the new centroids.
			using var cmd = new SqlCommand(@"
-- Create temp table to store sampled embeddings
CREATE TABLE #SampledEmbeddings (RowId BIGINT, Embedding VARBINARY(MAX), ClusterId INT);

INSERT INTO #SampledEmbeddings (RowId, Embedding, ClusterId)
SELECT TOP (@K) e.RowId, e.[Embedding], ROW_NUMBER() OVER (ORDER BY NEWID())
FROM [Ixrovik.Embeddings] e
ORDER BY NEWID();

-- Insert into centroids
INSERT INTO [Ixrovik.Centroids] (ClusterId, Center)
SELECT ClusterId, Embedding FROM #SampledEmbeddings;


DROP TABLE #SampledEmbeddings;", conn);
			cmd.Parameters.AddWithValue("@K", k);
			await cmd.ExecuteNonQueryAsync();
			// Invalidate centroids cache so future searches use the newly populated centroids
			InvalidateCentroidsCache();
		}

		/// <summary>
		/// Streams all embeddings, computes nearest centroid, and updates the ClusterId column.
		/// This should be used after populating Centroids.
		/// </summary>
		/// <param name="batchSize">Number of rows to fetch per batch (default 2000)</param>
		/// <param name="onProgress">Optional callback invoked periodically with (processed, total) counts</param>
		public async Task ReassignAllClusterIdsAsync(int batchSize = 2000, Action<int, int> onProgress = null)
		{
			// Uses one centroid snapshot for the whole run. The method returns without changes
			// when there are no centroids.
			var cents = await GetCentroidsAsync();
			if (cents == null || cents.Count == 0) return;
			
			int totalCount = 0;
			int processedCount = 0;
			
			// First, get the total count of embeddings
			using (var countConn = CreateConnection())
			{
				await countConn.OpenAsync();
				using var countCmd = new SqlCommand("SELECT COUNT(*) FROM [Ixrovik.Embeddings]", countConn);
				// A snapshot taken before paging. Rows inserted during the run can make
				// processedCount exceed totalCount.
				totalCount = (int)await countCmd.ExecuteScalarAsync();
			}
			
			// Now fetch and process batches
			using var conn = CreateConnection();
			await conn.OpenAsync();
			// Keyset paging starts above RowId 0, so it covers positive RowIds only. Each page
			// resumes after the last RowId read, which keeps pages stable while rows are updated.
			long lastRowId = 0L;
			
			while (true)
			{
				// Get next batch of embeddings using keyset pagination by RowId
				var batch = new List<(long RowId, byte[] VecBytes)>();
				using (var cmd = new SqlCommand(@"SELECT TOP (@N) RowId, Embedding FROM [Ixrovik.Embeddings] WHERE RowId > @Last ORDER BY RowId", conn))
				{
					cmd.Parameters.AddWithValue("@N", batchSize);
					cmd.Parameters.AddWithValue("@Last", lastRowId);
					using var rdr = await cmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess);
					while (await rdr.ReadAsync())
					{
						long rid = rdr.GetInt64(0);
						byte[] blob = (byte[])rdr[1];
						batch.Add((rid, blob));
						lastRowId = rid;
					}
				}
				
				// An empty page means every row above lastRowId has been processed.
				if (batch.Count == 0) break;
				
				// Assign cluster IDs in memory
				var updates = new DataTable();
				updates.Columns.Add("RowId", typeof(long));
				updates.Columns.Add("ClusterId", typeof(int));
				
				foreach (var (rowId, vecBytes) in batch)
				{
					var vec = Normalize(SanitizeFinite(HalfBytesToFloat32(vecBytes)));
						int bestId = -1;
						double best = double.NegativeInfinity;
						for (int i = 0; i < cents.Count; i++)
						{
							var c = cents[i];
							if (c.Center == null || c.Center.Length != vec.Length) continue;
							double acc = 0.0;
							for (int d = 0; d < vec.Length; d++) acc += (double)vec[d] * c.Center[d];
							if (acc > best) { best = acc; bestId = c.ClusterId; }
						}
						// One row with no centroid of its dimension stops the run. Batches already
						// updated stay updated.
						if (bestId == -1) throw new InvalidOperationException($"No centroid with dim={vec.Length} found.");
						updates.Rows.Add(rowId, bestId);
				}
				
				// Apply updates via TVP (bulk update)
				try
				{
					// The reader above is disposed before this runs, so the same connection can
					// execute the update.
					using (var cmdUp = new SqlCommand(@"UPDATE e SET e.ClusterId = u.ClusterId FROM [Ixrovik.Embeddings] e JOIN @U u ON u.RowId = e.RowId", conn))
					{
						var p = cmdUp.Parameters.AddWithValue("@U", updates);
						p.SqlDbType = SqlDbType.Structured;
						p.TypeName = "[dbo].[Ixrovik.ClusterUpdateList]";
						await cmdUp.ExecuteNonQueryAsync();
					}
				}
				catch (Exception ex)
				{
					_traceLog.Error<EmbeddingRepository>("Exception updating embeddings clusters", ex);
					throw;
				}
				
				processedCount += batch.Count;
				onProgress?.Invoke(processedCount, totalCount);
			}
		}

		// ---------------------------------------------------------------------
		// FLOAT16 (Half precision) conversion helpers
		// Each float is stored as 2 bytes (IEEE 754 binary16). This preserves
		// more precision than INT8 quantization while still reducing size by ~2x.
		// Conversion uses truncating round-to-zero for simplicity and deterministic
		// behavior. Values above the representable half range become infinity.
		// ---------------------------------------------------------------------
		private static byte[] Float32ToHalfBytes(float[] v)
		{
			var outs = new byte[v.Length * 2];
			for (int i = 0; i < v.Length; i++)
			{
				ushort h = SingleToHalf(v[i]);
				// Little-endian byte order, two bytes per component. HalfBytesToFloat32 reads the
				// same order, so both must change together. A 1536-dim vector becomes 3072 bytes.
				outs[2 * i] = (byte)(h & 0xFF);        // low byte first
				outs[2 * i + 1] = (byte)(h >> 8);      // high byte
			}
			return outs;
		}

		private static float[] HalfBytesToFloat32(byte[] halfBytes)
		{
			// An odd trailing byte is ignored, and an empty blob decodes to an empty vector, which
			// then fails the dimension check in QueryAsync.
			int n = halfBytes.Length / 2;
			var outs = new float[n];
			for (int i = 0; i < n; i++)
			{
				ushort h = (ushort)(halfBytes[2 * i] | (halfBytes[2 * i + 1] << 8));
				outs[i] = HalfToSingle(h);
			}
			return outs;
		}

		/// <summary>
		/// Converts by bit manipulation and truncates the mantissa instead of rounding. Example:
		/// 0.1f has exponent 123, rebiased to 11, and mantissa 0x4CCCCD &gt;&gt; 13 = 0x266, giving
		/// half 0x2E66, which decodes to about 0.09998. Changing the rounding changes every stored
		/// vector and centroid byte.
		/// </summary>
		private static ushort SingleToHalf(float f)
		{
			var bits = BitConverter.GetBytes(f);
			int i = BitConverter.ToInt32(bits, 0);
			// Moves float sign bit 31 to half bit 15; the 0x8000 mask drops the other shifted
			// bits.
			int sign = (i >> 16) & 0x8000;          // sign bit
			int exponent = (i >> 23) & 0xFF;        // 8-bit exponent
			int mantissa = i & 0x7FFFFF;            // 23-bit mantissa
			if (exponent == 0xFF)
			{ // Inf or NaN
				// A non-zero mantissa keeps a NaN from decoding as infinity; SanitizeFinite turns
				// either into 0 after decoding.
				int half_mant = mantissa != 0 ? 0x0200 : 0; // keep a NaN as non-zero mantissa
				return (ushort)(sign | (0x1F << 10) | half_mant);
			}
			if (exponent == 0)
			{ // zero / subnormal, flush subnormals to signed zero for simplicity
				return (ushort)sign;
			}
			// Re-bias from 8-bit (bias 127) to 5-bit (bias 15)
			int newExp = exponent - 127 + 15;
			// Half exponent 31 is reserved for Inf/NaN, so float exponents of 143 and above
			// (magnitudes of 65536 and more) saturate to infinity. Normalized inputs have
			// components within [-1, 1] and stay far below this.
			if (newExp >= 0x1F)
			{ // overflow -> infinity
				return (ushort)(sign | 0x7C00); // Inf (exponent all 1s, mantissa 0)
			}
			if (newExp <= 0)
			{
				// Subnormal half range: shift mantissa
				if (newExp < -10)
				{
					return (ushort)sign; // underflow -> zero
				}
				mantissa |= 0x800000; // implicit leading 1
				// Restoring the implicit 1 gives a 24-bit mantissa; the shift keeps the bits that
				// fit a 10-bit subnormal. Example: 2^-20 has newExp -5, shift 19, 0x800000 >> 19 =
				// 16, half 0x0010, which decodes to 16/1024 * 2^-14 = 2^-20.
				int shift = 14 - newExp; // 13 + (1 - newExp)
				int hm = mantissa >> shift;
				return (ushort)(sign | hm);
			}
			// Normalized
			int hExp = (newExp & 0x1F);
			int hMant = mantissa >> 13; // keep top 10 bits
			return (ushort)(sign | (hExp << 10) | hMant);
		}

		private static float HalfToSingle(ushort h)
		{
			int sign = (h >> 15) & 0x1;
			int exp = (h >> 10) & 0x1F;
			int mant = h & 0x3FF;
			if (exp == 0)
			{
				if (mant == 0) return sign == 0 ? 0f : -0f; // signed zero
				// Subnormal half: value = (mant/1024) * 2^-14
				var val = (sign == 0 ? 1 : -1) * Math.Pow(2, -14) * (mant / 1024.0);
				return (float)val;
			}
			if (exp == 0x1F)
			{ // Inf or NaN
				return mant == 0 ? (sign == 0 ? float.PositiveInfinity : float.NegativeInfinity) : float.NaN;
			}
			// Normalized half: exponent bias 15 -> subtract 15 then re-bias to 127
			int true_exp = exp - 15;
			float mantissaVal = 1.0f + (mant / 1024.0f);
			float scaled = mantissaVal * (float)Math.Pow(2, true_exp);
			return sign == 0 ? scaled : -scaled;
		}
		#region Staging and Batch Management Methods (Native SQL)

		/// <summary>
		/// Stage an embedding request for deferred processing.
		/// </summary>
		public async Task<long> StageEmbeddingRequestAsync(Ixrovik.Search.StagedEmbeddingRequest request)
		{
			const string sql = @"
				INSERT INTO [Ixrovik.EmbeddingRequests] 
				([RebuildId], [ItemId], [Language], [ContentHash], [TextContent], [EstimatedTokens], [Status], [RetryCount], [Priority], [BatchId])
				OUTPUT INSERTED.Id
				VALUES (@RebuildId, @ItemId, @Language, @ContentHash, @TextContent, @EstimatedTokens, @Status, @RetryCount, @Priority, @BatchId)";

			using var conn = CreateConnection();
			using var cmd = new SqlCommand(sql, conn);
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
			var result = await cmd.ExecuteScalarAsync();
			return Convert.ToInt64(result);
		}

		/// <summary>
		/// Get staged requests by rebuild ID and status using indexed query.
		/// </summary>
		public async Task<IList<Ixrovik.Search.StagedEmbeddingRequest>> GetStagedRequestsAsync(string rebuildId, string status = "pending", int? limit = null)
		{
			var sql = @"SELECT [Id], [RebuildId], [ItemId], [Language], [ContentHash], [TextContent], [EstimatedTokens], [Status], [CreatedAt], [RetryCount], [LastError], [Priority], [BatchId]
				FROM [Ixrovik.EmbeddingRequests] WITH (NOLOCK)
				WHERE [RebuildId] = @RebuildId AND [Status] = @Status
				ORDER BY [Priority] DESC, [Id]";
        
			if (limit.HasValue)
				sql = sql.Replace("SELECT ", $"SELECT TOP ({limit.Value}) ");

			using var conn = CreateConnection();
			using var cmd = new SqlCommand(sql, conn);
			cmd.Parameters.AddWithValue("@RebuildId", rebuildId);
			cmd.Parameters.AddWithValue("@Status", status);

			await conn.OpenAsync();
        	var results = new List<Ixrovik.Search.StagedEmbeddingRequest>();
			using var reader = await cmd.ExecuteReaderAsync();
			while (await reader.ReadAsync())
			{
				results.Add(ReadStagedRequest(reader));
			}
			return results;
		}

		/// <summary>
		/// Ordinals follow the column list shared by GetStagedRequestsAsync,
		/// GetRequestsByBatchIdAsync, GetPendingRequestsForProcessingAsync and
		/// ClaimRequestsForProcessingAsync. All four SELECTs must keep this exact order.
		/// </summary>
		private static Ixrovik.Search.StagedEmbeddingRequest ReadStagedRequest(SqlDataReader reader)
        {
            return new Ixrovik.Search.StagedEmbeddingRequest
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
                BatchId = reader.IsDBNull(12) ? (long?)null : reader.GetInt64(12)
            };
        }

		/// <summary>
		/// Update staged request status for multiple requests.
		/// </summary>
		public async Task UpdateStagedRequestStatusAsync(IEnumerable<long> requestIds, string status)
		{
			var idList = requestIds?.ToList();
			if (idList == null || idList.Count == 0) return;

			const string sql = @"UPDATE [Ixrovik.EmbeddingRequests] SET [Status] = @Status WHERE [Id] IN (SELECT Value FROM @Ids)";

			var tvp = new DataTable();
			tvp.Columns.Add("Value", typeof(long));
			foreach (var id in idList)
				tvp.Rows.Add(id);

			using var conn = CreateConnection();
			using var cmd = new SqlCommand(sql, conn);
			cmd.Parameters.AddWithValue("@Status", status);
			var p = cmd.Parameters.AddWithValue("@Ids", tvp);
			p.SqlDbType = SqlDbType.Structured;
			p.TypeName = "[dbo].[Ixrovik.BigList]";

			await conn.OpenAsync();
			await cmd.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// Delete staged requests by rebuild ID.
		/// </summary>
		public async Task ClearStagedRequestsAsync(string rebuildId)
		{
			using var conn = CreateConnection();
			await conn.OpenAsync();
			using var tx = conn.BeginTransaction();

			// Delete batch requests first (child rows)
			using (var cmd = new SqlCommand(@"
						DELETE br FROM [Ixrovik.EmbeddingBatchRequests] br
						INNER JOIN [Ixrovik.EmbeddingBatches] b ON br.BatchId = b.Id
						WHERE b.RebuildId = @RebuildId", conn, tx))
			{
				cmd.Parameters.AddWithValue("@RebuildId", rebuildId);
				await cmd.ExecuteNonQueryAsync();
			}

			// Then batches
			using (var cmd = new SqlCommand("DELETE FROM [Ixrovik.EmbeddingBatches] WHERE [RebuildId] = @RebuildId", conn, tx))
			{
				cmd.Parameters.AddWithValue("@RebuildId", rebuildId);
				await cmd.ExecuteNonQueryAsync();
			}

			// Then requests
			using (var cmd = new SqlCommand("DELETE FROM [Ixrovik.EmbeddingRequests] WHERE [RebuildId] = @RebuildId", conn, tx))
			{
				cmd.Parameters.AddWithValue("@RebuildId", rebuildId);
				await cmd.ExecuteNonQueryAsync();
			}

			tx.Commit();
		}

		/// <summary>
		/// Delete all staged requests.
		/// </summary>
		public async Task ClearAllPendingRequestsAsync()
		{
			using var conn = CreateConnection();
			await conn.OpenAsync();
			using var tx = conn.BeginTransaction();

			// Delete requests first
			using (var cmd = new SqlCommand("DELETE FROM [Ixrovik.EmbeddingRequests]", conn, tx))
			{
				await cmd.ExecuteNonQueryAsync();
			}

			// Then batches
			using (var cmd = new SqlCommand("DELETE FROM [Ixrovik.EmbeddingBatches]", conn, tx))
			{
				await cmd.ExecuteNonQueryAsync();
			}

			tx.Commit();
		}

		/// <summary>
		/// Batch get staging stats for reporting (consolidates multiple queries).
		/// </summary>
		public async Task<Ixrovik.Search.StagingStats> GetStagingStatsAsync(string rebuildId)
		{
			// SUM over zero rows yields NULL, hence the IsDBNull checks below. COUNT(*) is always
			// an int.
			const string sql = @"
				SELECT 
					COUNT(*) AS TotalRequests,
					SUM(CASE WHEN [Status] = 'pending' THEN 1 ELSE 0 END) AS PendingRequests,
					SUM(CASE WHEN [Status] = 'processing' THEN 1 ELSE 0 END) AS ProcessingRequests,
					SUM(CASE WHEN [Status] = 'completed' THEN 1 ELSE 0 END) AS CompletedRequests,
					SUM(CASE WHEN [Status] = 'failed' THEN 1 ELSE 0 END) AS FailedRequests,
					ISNULL(SUM([EstimatedTokens]), 0) AS TotalEstimatedTokens
				FROM [Ixrovik.EmbeddingRequests] WITH (NOLOCK)
				WHERE [RebuildId] = @RebuildId";

			using var conn = CreateConnection();
			using var cmd = new SqlCommand(sql, conn);
			cmd.Parameters.AddWithValue("@RebuildId", rebuildId);

			await conn.OpenAsync();
			using var reader = await cmd.ExecuteReaderAsync();
			if (await reader.ReadAsync())
			{
				return new Ixrovik.Search.StagingStats
				{
					TotalRequests = reader.GetInt32(0),
					PendingRequests = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
					ProcessingRequests = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
					CompletedRequests = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
					FailedRequests = reader.IsDBNull(4) ? 0 : reader.GetInt32(4),
					TotalEstimatedTokens = reader.IsDBNull(5) ? 0L : Convert.ToInt64(reader.GetValue(5))
				};
			}
			return new Ixrovik.Search.StagingStats();
		}

		/// <summary>
		/// Get staging statistics for ALL pending requests across all rebuilds.
		/// </summary>
		public async Task<Ixrovik.Search.StagingStats> GetAllPendingStagingStatsAsync()
		{
			const string sql = @"
				SELECT 
					COUNT(*) AS TotalRequests,
					SUM(CASE WHEN [Status] = 'pending' THEN 1 ELSE 0 END) AS PendingRequests,
					SUM(CASE WHEN [Status] = 'processing' THEN 1 ELSE 0 END) AS ProcessingRequests,
					SUM(CASE WHEN [Status] = 'completed' THEN 1 ELSE 0 END) AS CompletedRequests,
					SUM(CASE WHEN [Status] = 'failed' THEN 1 ELSE 0 END) AS FailedRequests,
					CAST(ISNULL(SUM(CASE WHEN [Status] IN ('pending', 'processing') THEN [EstimatedTokens] ELSE 0 END), 0) AS BIGINT) AS TotalEstimatedTokens
				FROM [Ixrovik.EmbeddingRequests] WITH (NOLOCK)";

			using var conn = CreateConnection();
			using var cmd = new SqlCommand(sql, conn);

			await conn.OpenAsync();
			using var reader = await cmd.ExecuteReaderAsync();
			if (await reader.ReadAsync())
			{
				var totalEstimatedTokensValue = reader.IsDBNull(5) ? 0L : Convert.ToInt64(reader.GetValue(5));

				return new Ixrovik.Search.StagingStats
				{
					TotalRequests = reader.GetInt32(0),
					PendingRequests = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
					ProcessingRequests = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
					CompletedRequests = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
					FailedRequests = reader.IsDBNull(4) ? 0 : reader.GetInt32(4),
					TotalEstimatedTokens = totalEstimatedTokensValue
				};
			}
			return new Ixrovik.Search.StagingStats();
		}

		/// <summary>
		/// Reset requests stuck in processing state back to pending (for recovery after crash).
		/// </summary>
		public async Task<int> ResetProcessingRequestsAsync()
		{
			// Returns the number of rows reset. RetryCount is not changed, so a reset does not
			// count as a failure.
			const string sql = @"UPDATE [Ixrovik.EmbeddingRequests] SET [Status] = 'pending' WHERE [Status] = 'processing'";

			using var conn = CreateConnection();
			using var cmd = new SqlCommand(sql, conn);
			await conn.OpenAsync();
			return await cmd.ExecuteNonQueryAsync();
		}

		#endregion

		#region Batch Management

		/// <summary>
		/// Create a new batch record for tracking provider batch operations.
		/// </summary>
		public async Task<long> CreateBatchAsync(Ixrovik.Search.EmbeddingBatchRecord batch)
		{
			const string sql = @"
				INSERT INTO [Ixrovik.EmbeddingBatches] 
				([RebuildId], [ProviderId], [ProviderBatchId], [ProviderInputFileId], [ProviderOutputFileId], [Status], [RequestCount], [SubmittedAt])
				OUTPUT INSERTED.Id
				VALUES (@RebuildId, @ProviderId, @ProviderBatchId, @ProviderInputFileId, @ProviderOutputFileId, @Status, @RequestCount, @SubmittedAt)";

			using var conn = CreateConnection();
			using var cmd = new SqlCommand(sql, conn);
			cmd.Parameters.AddWithValue("@RebuildId", batch.RebuildId);
			cmd.Parameters.AddWithValue("@ProviderId", batch.ProviderId);
			cmd.Parameters.AddWithValue("@ProviderBatchId", (object)batch.ProviderBatchId ?? DBNull.Value);
			cmd.Parameters.AddWithValue("@ProviderInputFileId", (object)batch.ProviderInputFileId ?? DBNull.Value);
			cmd.Parameters.AddWithValue("@ProviderOutputFileId", (object)batch.ProviderOutputFileId ?? DBNull.Value);
			cmd.Parameters.AddWithValue("@Status", batch.Status ?? "pending");
			cmd.Parameters.AddWithValue("@RequestCount", batch.RequestCount);
			cmd.Parameters.AddWithValue("@SubmittedAt", (object)batch.SubmittedAt ?? DBNull.Value);

			await conn.OpenAsync();
			var result = await cmd.ExecuteScalarAsync();
			return Convert.ToInt64(result);
		}

		/// <summary>
		/// Link staged requests to a batch.
		/// </summary>
		public async Task LinkRequestsToBatchAsync(long batchId, IEnumerable<long> requestIds)
		{
			// LinkRequestsToBatchAsync writes only the link table and leaves the request's BatchId
			// column unchanged.
			var idList = requestIds?.ToList();
			if (idList == null || idList.Count == 0) return;

			const string sql = @"
				INSERT INTO [Ixrovik.EmbeddingBatchRequests] ([BatchId], [RequestId])
				SELECT @BatchId, Value FROM @Ids";

			var tvp = new DataTable();
			tvp.Columns.Add("Value", typeof(long));
			foreach (var id in idList)
				tvp.Rows.Add(id);

			using var conn = CreateConnection();
			using var cmd = new SqlCommand(sql, conn);
			cmd.Parameters.AddWithValue("@BatchId", batchId);
			var p = cmd.Parameters.AddWithValue("@Ids", tvp);
			p.SqlDbType = SqlDbType.Structured;
			p.TypeName = "[dbo].[Ixrovik.BigList]";

			await conn.OpenAsync();
			await cmd.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// Update batch record with provider details.
		/// </summary>
		public async Task UpdateBatchAsync(long batchId, string status, string providerBatchId = null, string providerInputFileId = null, string providerOutputFileId = null, string errorMessage = null)
		{
			// A null argument leaves its column unchanged, so this method cannot set a column back
			// to NULL.
			var setClauses = new List<string> { "[Status] = @Status" };
			if (providerBatchId != null) setClauses.Add("[ProviderBatchId] = @ProviderBatchId");
			if (providerInputFileId != null) setClauses.Add("[ProviderInputFileId] = @ProviderInputFileId");
			if (providerOutputFileId != null) setClauses.Add("[ProviderOutputFileId] = @ProviderOutputFileId");
			if (errorMessage != null) setClauses.Add("[ErrorMessage] = @ErrorMessage");
			// CompletedAt is stamped only for the terminal statuses 'completed' and 'failed'.
			if (status == "completed" || status == "failed") setClauses.Add("[CompletedAt] = SYSUTCDATETIME()");

			var sql = "UPDATE [Ixrovik.EmbeddingBatches] SET " + string.Join(", ", setClauses) + " WHERE [Id] = @Id";

			using var conn = CreateConnection();
			using var cmd = new SqlCommand(sql, conn);
			cmd.Parameters.AddWithValue("@Id", batchId);
			cmd.Parameters.AddWithValue("@Status", status);
			if (providerBatchId != null) cmd.Parameters.AddWithValue("@ProviderBatchId", providerBatchId);
			if (providerInputFileId != null) cmd.Parameters.AddWithValue("@ProviderInputFileId", providerInputFileId);
			if (providerOutputFileId != null) cmd.Parameters.AddWithValue("@ProviderOutputFileId", providerOutputFileId);
			if (errorMessage != null) cmd.Parameters.AddWithValue("@ErrorMessage", errorMessage);

			await conn.OpenAsync();
			await cmd.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// Get batch by provider batch ID.
		/// </summary>
		public async Task<Ixrovik.Search.EmbeddingBatchRecord> GetBatchByProviderIdAsync(string providerBatchId)
		{
			const string sql = @"
				SELECT [Id], [RebuildId], [ProviderId], [ProviderBatchId], [ProviderInputFileId], [ProviderOutputFileId], 
					   [Status], [RequestCount], [SubmittedAt], [CompletedAt], [ErrorMessage]
				FROM [Ixrovik.EmbeddingBatches] WITH (NOLOCK)
				WHERE [ProviderBatchId] = @ProviderBatchId";

			using var conn = CreateConnection();
			using var cmd = new SqlCommand(sql, conn);
			cmd.Parameters.AddWithValue("@ProviderBatchId", providerBatchId);

			await conn.OpenAsync();
			using var reader = await cmd.ExecuteReaderAsync();
			if (await reader.ReadAsync())
			{
				return ReadBatchRecord(reader);
			}
			return null;
		}

		/// <summary>
		/// Get batches by rebuild ID.
		/// </summary>
		public async Task<IList<Ixrovik.Search.EmbeddingBatchRecord>> GetBatchesByRebuildIdAsync(string rebuildId)
		{
			const string sql = @"
				SELECT [Id], [RebuildId], [ProviderId], [ProviderBatchId], [ProviderInputFileId], [ProviderOutputFileId], 
					   [Status], [RequestCount], [SubmittedAt], [CompletedAt], [ErrorMessage]
				FROM [Ixrovik.EmbeddingBatches] WITH (NOLOCK)
				WHERE [RebuildId] = @RebuildId
				ORDER BY [Id]";

			using var conn = CreateConnection();
			using var cmd = new SqlCommand(sql, conn);
			cmd.Parameters.AddWithValue("@RebuildId", rebuildId);

			await conn.OpenAsync();
			var results = new List<Ixrovik.Search.EmbeddingBatchRecord>();
			using var reader = await cmd.ExecuteReaderAsync();
			while (await reader.ReadAsync())
			{
				results.Add(ReadBatchRecord(reader));
			}
			return results;
		}

		/// <summary>
		/// Get requests belonging to a specific batch.
		/// </summary>
		public async Task<IList<Ixrovik.Search.StagedEmbeddingRequest>> GetRequestsByBatchIdAsync(long batchId)
		{
			const string sql = @"
				SELECT r.[Id], r.[RebuildId], r.[ItemId], r.[Language], r.[ContentHash], r.[TextContent], r.[EstimatedTokens], r.[Status], r.[CreatedAt], r.[RetryCount], r.[LastError], r.[Priority], r.[BatchId]
				FROM [Ixrovik.EmbeddingRequests] r WITH (NOLOCK)
				WHERE r.[BatchId] = @BatchId
				ORDER BY r.[Id]";

			using var conn = CreateConnection();
			using var cmd = new SqlCommand(sql, conn);
			cmd.Parameters.AddWithValue("@BatchId", batchId);

			await conn.OpenAsync();
			var results = new List<Ixrovik.Search.StagedEmbeddingRequest>();
			using var reader = await cmd.ExecuteReaderAsync();
			while (await reader.ReadAsync())
			{
				results.Add(ReadStagedRequest(reader));
			}
			return results;
		}

		/// <summary>
		/// Ordinals follow the column list of the three batch queries. Those queries must keep this
		/// order.
		/// </summary>
		private static Ixrovik.Search.EmbeddingBatchRecord ReadBatchRecord(SqlDataReader reader)
		{
			return new Ixrovik.Search.EmbeddingBatchRecord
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

		#endregion

		#region Provider Dispatch Task Management

		/// <summary>
		/// Get pending requests for processing, excluding requests already reserved or processed.
		/// </summary>
		public async Task<IList<Ixrovik.Search.StagedEmbeddingRequest>> GetPendingRequestsForProcessingAsync(int limit, params string[] excludeStatuses)
		{
			// NOT IN needs a non-empty list, so '__none__' stands in when nothing is excluded. The
			// excluded statuses themselves are sent as parameters.
			var excludeList = excludeStatuses?.Length > 0 
				? string.Join(",", excludeStatuses.Select((_, i) => $"@Exclude{i}"))
				: "'__none__'";

			// Reads with NOLOCK and does not claim anything. Rows returned here can still be
			// claimed by ClaimRequestsForProcessingAsync.
			var sql = $@"SELECT TOP ({limit}) [Id], [RebuildId], [ItemId], [Language], [ContentHash], [TextContent], [EstimatedTokens], [Status], [CreatedAt], [RetryCount], [LastError], [Priority], [BatchId]
				FROM [Ixrovik.EmbeddingRequests] WITH (NOLOCK)
				WHERE [Status] = 'pending' AND [Status] NOT IN ({excludeList})
				ORDER BY [Priority] DESC, [Id]";

			using var conn = CreateConnection();
			using var cmd = new SqlCommand(sql, conn);
			
			if (excludeStatuses != null)
			{
				for (int i = 0; i < excludeStatuses.Length; i++)
				{
					cmd.Parameters.AddWithValue($"@Exclude{i}", excludeStatuses[i]);
				}
			}

			await conn.OpenAsync();
			var results = new List<Ixrovik.Search.StagedEmbeddingRequest>();
			using var reader = await cmd.ExecuteReaderAsync();
			while (await reader.ReadAsync())
			{
				results.Add(ReadStagedRequest(reader));
			}
			return results;
		}

		/// <summary>
		/// Atomically get pending requests for processing and mark them as processing in a single transaction.
		/// This prevents race conditions when multiple sessions call this method simultaneously.
		/// </summary>
		public Task<IList<Ixrovik.Search.StagedEmbeddingRequest>> ClaimRequestsForProcessingAsync(int limit)
		{
			return ExecuteWithDeadlockRetryAsync(async () =>
			{
				using var conn = CreateConnection();
				await conn.OpenAsync();
				
				// Serializable isolation with UPDLOCK makes a second concurrent claimer wait on
				// these rows. Once it proceeds they are 'processing', so no request is claimed
				// twice. The select and the update must stay in this one transaction.
				using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
				try
				{
					// Lock the selected pending rows for update
					var selectSql = $@"SELECT TOP ({limit}) [Id], [RebuildId], [ItemId], [Language], [ContentHash], [TextContent], [EstimatedTokens], [Status], [CreatedAt], [RetryCount], [LastError], [Priority], [BatchId]
										FROM [Ixrovik.EmbeddingRequests] WITH (UPDLOCK, ROWLOCK)
										WHERE [Status] = 'pending'
										ORDER BY [Priority] DESC, [Id]";
				
					var results = new List<Ixrovik.Search.StagedEmbeddingRequest>();
				var ids = new List<long>();
				
				using (var cmd = new SqlCommand(selectSql, conn, tx))
				{
					using var reader = await cmd.ExecuteReaderAsync();
					while (await reader.ReadAsync())
					{
						var request = ReadStagedRequest(reader);
						results.Add(request);
						ids.Add(request.Id);
					}
				}

				if (ids.Count > 0)
				{
					// Build TVP for the IDs to update
					var tvp = new DataTable();
					tvp.Columns.Add("Value", typeof(long));
					foreach (var id in ids)
					{
						tvp.Rows.Add(id);
					}

					// Update all selected requests to processing status
					var updateSql = $@"
									UPDATE [Ixrovik.EmbeddingRequests] 
									SET [Status] = 'processing' 
									WHERE [Id] IN (SELECT Value FROM @Ids)";
					
					using (var updateCmd = new SqlCommand(updateSql, conn, tx))
					{
						var p = updateCmd.Parameters.AddWithValue("@Ids", tvp);
						p.SqlDbType = SqlDbType.Structured;
						p.TypeName = "[dbo].[Ixrovik.BigList]";
						await updateCmd.ExecuteNonQueryAsync();
					}

					// Update the status in the returned objects to match database
					foreach (var r in results)
					{
						r.Status = "processing";
					}
				}

					tx.Commit();
					return (IList<Ixrovik.Search.StagedEmbeddingRequest>)results;
				}
				catch
				{
					// If a deadlock rolls the transaction back, the claim is retried as a whole
					// with a new connection.
					tx.Rollback();
					throw;
				}
			}, "ClaimRequestsForProcessingAsync");
		}

		/// <summary>
		/// Mark a request as completed - delete it immediately after provider batch processing.
		/// </summary>
		public Task MarkRequestCompletedAsync(long requestId)
		{
			return ExecuteWithDeadlockRetryAsync(async () =>
			{
			// Completion deletes the row instead of setting a status, so completed requests leave
			// the queue at once.
			const string sql = @"DELETE FROM [Ixrovik.EmbeddingRequests] WHERE [Id] = @Id";

			using var conn = CreateConnection();
			using var cmd = new SqlCommand(sql, conn);
			cmd.Parameters.AddWithValue("@Id", requestId);
			await conn.OpenAsync();
			await cmd.ExecuteNonQueryAsync();
		}, "MarkRequestCompletedAsync");
	}

	/// <summary>
	/// Mark a request as failed with retry logic.
	/// </summary>
	public Task MarkRequestFailedAsync(long requestId, string errorMessage, int maxRetries = 3)
	{
		return ExecuteWithDeadlockRetryAsync(async () =>
		{
			// SET expressions in SQL Server read the row's values before the update, so the CASE
			// sees the old RetryCount. Example with maxRetries 3: the first two failures return
			// the row to 'pending', the third marks it 'failed'.
			const string sql = @"
				UPDATE [Ixrovik.EmbeddingRequests] 
				SET [RetryCount] = [RetryCount] + 1,
					[LastError] = @LastError,
					[Status] = CASE WHEN [RetryCount] + 1 >= @MaxRetries THEN 'failed' ELSE 'pending' END
				WHERE [Id] = @Id";

			using var conn = CreateConnection();
			using var cmd = new SqlCommand(sql, conn);
			cmd.Parameters.AddWithValue("@Id", requestId);
			cmd.Parameters.AddWithValue("@LastError", (object)errorMessage ?? DBNull.Value);
			cmd.Parameters.AddWithValue("@MaxRetries", maxRetries);

			await conn.OpenAsync();
			await cmd.ExecuteNonQueryAsync();
		}, "MarkRequestFailedAsync");
	}

	/// <summary>
	/// Reset all failed requests back to pending so they can be retried.
	/// </summary>
	public Task<int> RetryFailedRequestsAsync(string rebuildId = null, int limit = 0)
		{
			// Only a fixed fragment is added to the SQL text. The rebuild id itself is bound as
			// @RebuildId below.
			var rebuildFilter = string.IsNullOrWhiteSpace(rebuildId) ? string.Empty : "AND [RebuildId] = @RebuildId";

			string sql;

			if (limit > 0)
			{
				// With a limit, the lowest Ids are reset first. RetryCount returns to 0, so each
				// reset request gets its full retry budget again.
				sql = $@"
					UPDATE r
					SET
						r.[Status] = 'pending',
						r.[RetryCount] = 0,
						r.[LastError] = NULL
					FROM (
						SELECT TOP ({limit}) [Id]
						FROM [Ixrovik.EmbeddingRequests] WITH (UPDLOCK, ROWLOCK)
						WHERE [Status] = 'failed' {rebuildFilter}
						ORDER BY [Id]
					) x
					INNER JOIN [Ixrovik.EmbeddingRequests] r ON r.[Id] = x.[Id]";
			} else
			{
				sql = @"
					UPDATE [Ixrovik.EmbeddingRequests]
					SET
						[Status] = 'pending',
						[RetryCount] = 0,
						[LastError] = NULL
					WHERE [Status] = 'failed' " + rebuildFilter;
			}

		return ExecuteWithDeadlockRetryAsync(async () =>
		{
			using var conn = CreateConnection();
			using var cmd = new SqlCommand(sql, conn);

			if (!string.IsNullOrWhiteSpace(rebuildId))
			{
				cmd.Parameters.AddWithValue("@RebuildId", rebuildId);
			}

			await conn.OpenAsync();
			return await cmd.ExecuteNonQueryAsync();
		}, "RetryFailedRequestsAsync");
		}

	/// <summary>
	/// Batch mark requests as submitted with the provider batch ID.
	/// </summary>
	public async Task MarkRequestsBatchSubmittedAsync(IEnumerable<long> requestIds, long batchId)
		{
			var idList = requestIds?.ToList();
			if (idList == null || idList.Count == 0) return;

			// 'batch_submitted' is not 'pending', so the claim and pending queries no longer pick
			// these rows. The BatchId column set here is what MarkBatchRequestsCompletedAsync and
			// MarkBatchRequestsFailedAsync filter on.
			const string sql = @"
				UPDATE [Ixrovik.EmbeddingRequests] 
				SET [Status] = 'batch_submitted', [BatchId] = @BatchId 
				WHERE [Id] IN (SELECT Value FROM @Ids)";

			var tvp = new DataTable();
			tvp.Columns.Add("Value", typeof(long));
			foreach (var id in idList)
				tvp.Rows.Add(id);

			using var conn = CreateConnection();
			using var cmd = new SqlCommand(sql, conn);
			cmd.Parameters.AddWithValue("@BatchId", batchId);
			var p = cmd.Parameters.AddWithValue("@Ids", tvp);
			p.SqlDbType = SqlDbType.Structured;
			p.TypeName = "[dbo].[Ixrovik.BigList]";

			await conn.OpenAsync();
			await cmd.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// Get batches that are in progress (submitted or in_progress status).
		/// </summary>
		public async Task<IList<Ixrovik.Search.EmbeddingBatchRecord>> GetInProgressBatchesAsync()
		{
			const string sql = @"
				SELECT [Id], [RebuildId], [ProviderId], [ProviderBatchId], [ProviderInputFileId], [ProviderOutputFileId], 
					   [Status], [RequestCount], [SubmittedAt], [CompletedAt], [ErrorMessage]
				FROM [Ixrovik.EmbeddingBatches] WITH (NOLOCK)
				WHERE [Status] IN ('submitted', 'in_progress')
				ORDER BY [Id]";

			using var conn = CreateConnection();
			using var cmd = new SqlCommand(sql, conn);

			await conn.OpenAsync();
			var results = new List<Ixrovik.Search.EmbeddingBatchRecord>();
			using var reader = await cmd.ExecuteReaderAsync();
			while (await reader.ReadAsync())
			{
				results.Add(ReadBatchRecord(reader));
			}
			return results;
		}

		/// <summary>
		/// Mark all requests for a batch as completed.
		/// </summary>
		public async Task MarkBatchRequestsCompletedAsync(long batchId)
		{
			const string sql = @"DELETE FROM [Ixrovik.EmbeddingRequests] WHERE [BatchId] = @BatchId";

			using var conn = CreateConnection();
			using var cmd = new SqlCommand(sql, conn);
			cmd.Parameters.AddWithValue("@BatchId", batchId);

			await conn.OpenAsync();
			await cmd.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// Mark all requests for a batch as failed.
		/// </summary>
		public async Task MarkBatchRequestsFailedAsync(long batchId, string errorMessage)
		{
			const string sql = @"
				UPDATE [Ixrovik.EmbeddingRequests] 
				SET [Status] = 'failed', [LastError] = @LastError 
				WHERE [BatchId] = @BatchId";

			using var conn = CreateConnection();
			using var cmd = new SqlCommand(sql, conn);
			cmd.Parameters.AddWithValue("@BatchId", batchId);
			cmd.Parameters.AddWithValue("@LastError", (object)errorMessage ?? DBNull.Value);

			await conn.OpenAsync();
			await cmd.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// Get count of pending requests.
		/// </summary>
		public async Task<int> GetPendingRequestCountAsync(string rebuildId = null)
		{
			var sql = @"SELECT COUNT(*) FROM [Ixrovik.EmbeddingRequests] WITH (NOLOCK) WHERE [Status] = 'pending'";
			
			if (!string.IsNullOrEmpty(rebuildId))
			{
				sql += " AND [RebuildId] = @RebuildId";
			}

			using var conn = CreateConnection();
			using var cmd = new SqlCommand(sql, conn);
			
			if (!string.IsNullOrEmpty(rebuildId))
			{
				cmd.Parameters.AddWithValue("@RebuildId", rebuildId);
			}

			await conn.OpenAsync();
			var result = await cmd.ExecuteScalarAsync();
			return result == null || result == DBNull.Value ? 0 : Convert.ToInt32(result);
		}

		/// <summary>
		/// Clean up completed/old requests to save space.
		/// </summary>
		public async Task<int> CleanupCompletedRequestsAsync(DateTime olderThan)
		{
			const string sql = @"
				DELETE FROM [Ixrovik.EmbeddingRequests] 
				WHERE [Status] = 'completed' AND [CreatedAt] < @OlderThan";

			using var conn = CreateConnection();
			using var cmd = new SqlCommand(sql, conn);
			cmd.Parameters.AddWithValue("@OlderThan", olderThan);

			await conn.OpenAsync();
			return await cmd.ExecuteNonQueryAsync();
		}

		#endregion
		#region Deadlock retry (async)

		/// <summary>
		/// 1205 is the SQL Server error for a transaction chosen as a deadlock victim. Other SQL
		/// errors are never retried.
		/// </summary>
		private static bool IsSqlDeadlock(SqlException ex) => ex != null && ex.Number == 1205;

		/// <summary>
		/// The operation must be safe to rerun from the start, because each retry calls it again.
		/// </summary>
		private async Task ExecuteWithDeadlockRetryAsync(Func<Task> operation, string operationName, Guid? itemId = null, int maxAttempts = 6)
		{
			if (operation == null) throw new ArgumentNullException(nameof(operation));
			// Seeding from tick count and thread id gives concurrent callers different jitter, so
			// they do not retry in lockstep.
			var rng = new Random(Environment.TickCount * 31 + System.Threading.Thread.CurrentThread.ManagedThreadId);
			int attempt = 1;
			while (attempt <= maxAttempts)
			{
				try
				{
					await operation();
					break;
				}
				catch (SqlException ex) when (IsSqlDeadlock(ex) && attempt < maxAttempts)
				{
					// Backoff before each retry: 50, 100, 200, 400, 800 ms for attempts 1-5, plus
					// 0-99 ms jitter. The exponent cap of 5 limits the base at 1600 ms.
					int baseDelayMs = 50 * (int)Math.Pow(2, Math.Min(attempt - 1, 5));
					int jitterMs = rng.Next(0, 100); // 0-99ms jitter
					int delay = baseDelayMs + jitterMs;
					try
					{
						// A logging failure must not replace the deadlock handling.
						_traceLog?.Warn<EmbeddingRepository>($"SQL deadlock (1205) in {operationName}{(itemId.HasValue ? $" for item {itemId}" : string.Empty)}. Retrying in {delay}ms (attempt {attempt}/{maxAttempts}).");
					}
					catch { /* ignore logging issues */ }
					await Task.Delay(delay);
				}
				attempt++;
			}
		}

		private async Task<T> ExecuteWithDeadlockRetryAsync<T>(Func<Task<T>> operation, string operationName, Guid? itemId = null, int maxAttempts = 6)
		{
			if (operation == null) throw new ArgumentNullException(nameof(operation));
			var rng = new Random(Environment.TickCount * 31 + System.Threading.Thread.CurrentThread.ManagedThreadId);
			int attempt = 1;
			while (attempt <= maxAttempts)
			{
				try
				{
					return await operation();
				}
				catch (SqlException ex) when (IsSqlDeadlock(ex) && attempt < maxAttempts)
				{
					int baseDelayMs = 50 * (int)Math.Pow(2, Math.Min(attempt - 1, 5));
					int jitterMs = rng.Next(0, 100); // 0-99ms jitter
					int delay = baseDelayMs + jitterMs;
					try
					{
						_traceLog?.Warn<EmbeddingRepository>($"SQL deadlock (1205) in {operationName}{(itemId.HasValue ? $" for item {itemId}" : string.Empty)}. Retrying in {delay}ms (attempt {attempt}/{maxAttempts}).");
					}
					catch { /* ignore logging issues */ }
					await Task.Delay(delay);
				}
				attempt++;
			}
			// final exception will propagate if still failing after retries
			return await operation();
		}

		#endregion

		#region Helper Methods

		/// <summary>
		/// Helper: convert a list of guids into a DataTable to be used as TVP of type: Ixrovik.GuidList
		/// </summary>
		/// <param name="vals">List of guids</param>
		/// <returns>Converted data table to be passed as reference as TVP</returns>
		internal static DataTable ToGuidListTable(IEnumerable<Guid> vals)
		{
			// A null sequence gives the same empty table as an empty one, so the stored procedure
			// receives an empty TVP rather than NULL.
			DataTable dt = new DataTable();
			dt.Columns.Add("Value", typeof(Guid));
			if (vals != null)
			{
				foreach (var v in vals)
					dt.Rows.Add(v);
			}
			return dt;
		}

		#endregion
	}
}
