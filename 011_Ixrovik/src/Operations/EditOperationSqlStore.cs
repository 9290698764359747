/*
 * Records edit operations as rows of a SQL Server history table and keeps per-field edit locks in
 * a second table, with database application locks to serialise work on one operation. Writes go
 * through CreateEditOperationTable, which validates each operation's store, locale and version
 * before the row is built and stores the whole operation as JSON in Parameters; AddEditOperations
 * also deletes the undone rows of the batch's sessions inside the same transaction. Full reads
 * rebuild operations from that JSON through ReadOp and DeserializeEditOperation, keyed on the Type
 * column, then overwrite fields from the columns. Lightweight reads pull chosen JSON paths in SQL
 * and decide undo support in memory. Deadlock error 1205 is retried with a linear back-off on
 * inserts, updates and lightweight reads.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Content;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Serves history reads and writes, field lock acquisition and release, schema checks and the
    /// own-step list of IOwnStepHistory. The SQL reaches two tables, [Ixrovik.EditOperations] and
    /// [Ixrovik.FieldLocks], plus sp_getapplock and sp_releaseapplock.
    /// </summary>
    public class EditOperationSqlStore : IOwnStepHistory
    {
		/// <summary>
		/// Set once by the constructor and never validated there. Methods that test
		/// HasConnectionString return an empty or neutral result when it is blank. Methods that
		/// don't test it pass it to SqlConnection as it is.
		/// </summary>
		private readonly string _connectionString;

        // An edit lock is one field of one revision in one store.
		private const string LockCoordinatePredicate =
			"[Store] = @Store AND [ItemId] = @ItemId AND [Language] = @Language " +
			"AND [Version] = @Version AND [FieldId] = @FieldId";

        // Rows of one session read for its own steps; also the retry back-off step in milliseconds.
        internal const int OwnStepRows = 100;

        public IList<EditOperation> GetLaterOperationsOfOthers(Guid pageItemId, IReadOnlyCollection<Guid> itemIds, DateTime since, Guid excludeSessionId, int limit = 20)
        {
            var list = new List<EditOperation>();
            using (var conn = new SqlConnection(_connectionString))
            {
                using (var cmd = new SqlCommand())
                {
                    conn.Open();
                    cmd.Connection = conn;
                    // The page id always leads the list, so the IN clause stays valid even when
                    // itemIds is null or empty.
                    var ids = new List<string> { "@PageItemId" };
                    cmd.Parameters.AddWithValue("@PageItemId", pageItemId);
                    var index = 0;
                    foreach (var itemId in itemIds ?? Array.Empty<Guid>())
                    {
                        // The post-increment makes the first generated name @ItemId0, then
                        // @ItemId1, and so on. Each GUID is bound once even though its name
                        // appears in two IN lists.
                        var parameter = "@ItemId" + index++;
                        ids.Add(parameter);
                        cmd.Parameters.AddWithValue(parameter, itemId);
                    }
                    // Only parameter names are concatenated into the SQL text. Every value still
                    // travels as a bound parameter.
                    var inList = string.Join(", ", ids);
                    cmd.CommandText = @"
SELECT TOP (@Limit) *
FROM [Ixrovik.EditOperations] WITH (NOLOCK)
WHERE Date > @Since
	AND IsUndone = 0
	AND SessionId != @ExcludeSessionId
	AND (MainItemId IN (" + inList + ") OR ItemId IN (" + inList + @"))
ORDER BY Date DESC";
                    // A limit of zero or below is raised to 1, so TOP always receives a positive
                    // row count.
                    cmd.Parameters.AddWithValue("@Limit", Math.Max(1, limit));
                    cmd.Parameters.AddWithValue("@Since", since);
                    cmd.Parameters.AddWithValue("@ExcludeSessionId", excludeSessionId);
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // ReadOp can throw on an unknown Type, bad JSON or a NULL promoted id.
                            // Such a row is skipped without notice, so the list can be shorter
                            // than limit even when more rows match.
                            try { list.Add(ReadOp(dr)); } catch { }
                        }
                    }
                }
            }
            return list;
        }

        public EditOperationSqlStore(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// A whitespace-only connection string counts as absent, the same as null or empty.
        /// </summary>
        private bool HasConnectionString => !string.IsNullOrWhiteSpace(_connectionString);

		private static void RequireHistoryStore(string store)
		{
			if (string.IsNullOrWhiteSpace(store) || store.Length > 450 ||
				!string.Equals(store, store.Trim(), StringComparison.Ordinal) ||
				store.IndexOf('\0') >= 0)
			{
				throw new ArgumentException("History requires an explicit, unmodified store identity of at most 450 characters.", nameof(store));
			}
		}

        /// <summary>
        /// Takes a database-wide exclusive application lock named after the operation id and
        /// returns a handle whose Dispose releases it. The result is null when operationId is blank
        /// or there is no connection string, so callers must allow for null. The lock is owned by
        /// the connection's session, which is why the open connection moves into the returned
        /// handle rather than being disposed here.
        /// </summary>
        public IDisposable AcquireEditOperationLock(string operationId)
        {
            if (string.IsNullOrWhiteSpace(operationId) || !HasConnectionString)
            {
                return null;
            }

            var resource = "Ixrovik.EditOperation:" + operationId;
            // There is no using block here on purpose: on success the connection belongs to the
            // SqlApplicationLock, and the catch below disposes it on any failure.
            var conn = new SqlConnection(_connectionString);
            try
            {
                // DB-wide so it serializes same-instance and cross-replica writers alike.
                conn.Open();
                using (var cmd = new SqlCommand(
                    @"
DECLARE @result int;
EXEC @result = sp_getapplock
	@Resource = @Resource,
	@LockMode = 'Exclusive',
	@LockOwner = 'Session',
	@LockTimeout = @LockTimeout;
SELECT @result;", conn))
                {
                    cmd.Parameters.AddWithValue("@Resource", resource);
                    // The wait is 30000 ms, so a caller can block up to 30 seconds behind another
                    // holder of the same operation id.
                    cmd.Parameters.AddWithValue("@LockTimeout", 30000);
                    // sp_getapplock returns 0 or 1 when the lock is granted and a negative code
                    // otherwise. Every negative code is reported as a timeout here.
                    if (Convert.ToInt32(cmd.ExecuteScalar()) < 0)
                    {
                        throw new TimeoutException("Timed out acquiring edit operation lock for operation " + operationId);
                    }
                }

                // The caller must dispose this handle. Disposing it releases the lock and closes
                // the connection held open since Open above.
                return new SqlApplicationLock(conn, resource);
            }
            catch
            {
                // Covers failures of Open, of the query and the timeout thrown above, so no
                // connection is left open; the original exception is then rethrown unchanged.
                conn.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Wraps one operation in an array. A null operation is filtered out in AddEditOperations,
        /// so the call does nothing.
        /// </summary>
        public virtual void AddEditOperation(EditOperation operation)
        {
	        AddEditOperations(new[] { operation });
        }

        /// <summary>
        /// Inserts a batch in one transaction. First it deletes rows with IsUndone = 1 belonging to
        /// any non-empty session id present in the batch, then it inserts every valid operation.
        /// The DataTables are built once before the loop, so a retry sends the same rows. Any
        /// validation exception from CreateEditOperationTable surfaces before a connection is
        /// opened.
        /// </summary>
        public virtual void AddEditOperations(IEnumerable<EditOperation> operations)
        {
            if (!HasConnectionString)
            {
                return;
            }

			// Null entries are dropped and the sequence is materialised once. A null or all-null
			// input returns without touching the database.
			var operationList = (operations ?? Enumerable.Empty<EditOperation>()).Where(operation => operation != null).ToList();
			if (operationList.Count == 0)
			{
				return;
			}
			// Operations without a parseable main item id are left out of this table. A store,
			// locale or version that fails validation throws and aborts the whole batch.
			var targetTable = CreateEditOperationTable(operationList);
			// Guid.Empty is excluded from the delete list, so undone rows without a session are
			// never purged by this method. CreateGuidTable also removes duplicates.
			var sessionIds = CreateGuidTable(operationList.Select(operation => operation.SessionId).Where(sessionId => sessionId != Guid.Empty));

            // A deadlocked batch is rolled back and retried a few times.
			int attempt = 0;
            // The loop ends only through break after a commit, or through a rethrow.
            while (true)
            {
                attempt++;
            using (var conn = new SqlConnection(_connectionString))
            {
                conn.Open();
                using (var tr = conn.BeginTransaction())
                {
                    try
                    {
						// Both statements run in one batch under one transaction, so the purge of
						// undone rows and the insert succeed or roll back together.
						using (var cmd = new SqlCommand(@"
							DELETE operation
							FROM [Ixrovik.EditOperations] operation
							INNER JOIN @SessionIds sessions ON sessions.[Value] = operation.[SessionId]
							WHERE operation.[IsUndone] = 1;

							INSERT INTO [Ixrovik.EditOperations]
								([Id], [Type], [MainItemId], [MainItemLanguage], [MainItemVersion], [Parameters],
								 [IsUndone], [SubjectId], [Username], [Date], [UndoDate], [SessionId], [Title], [AI], [Focus],
								 [ItemId], [FieldId], [AgentId], [ToolCallId], [Description], [MainItemPath], [ExecutionStatus],
								 [MainItemStore], [TargetStore], [TargetLanguage], [TargetVersion])
							SELECT [Id], [Type], [MainItemId], [MainItemLanguage], [MainItemVersion], [Parameters],
								[IsUndone], [SubjectId], [Username], [Date], [UndoDate], [SessionId], [Title], [AI], [Focus],
								[ItemId], [FieldId], [AgentId], [ToolCallId], [Description], [MainItemPath], [ExecutionStatus],
								[MainItemStore], [TargetStore], [TargetLanguage], [TargetVersion]
							FROM @Operations;", conn, tr))
                        {
							// Structured parameters need the named table types to exist in the
							// database. DataTable columns are matched to the table type by
							// position, so the column order in CreateEditOperationTable must
							// follow the type definition.
							cmd.Parameters.Add(new SqlParameter("@SessionIds", SqlDbType.Structured) { TypeName = "[dbo].[Ixrovik.GuidList]", Value = sessionIds });
							cmd.Parameters.Add(new SqlParameter("@Operations", SqlDbType.Structured) { TypeName = "[dbo].[Ixrovik.EditOperationList]", Value = targetTable });
                            cmd.ExecuteNonQuery();
                            }

                        tr.Commit();
                        break;
                        }
                    catch (SqlException ex)
                    {
                        // A rollback error is ignored so that the original SqlException is the one
                        // examined and rethrown.
                        try { tr.Rollback(); } catch { }
                        // 1205 is SQL Server's deadlock-victim error. Any other error, or a fifth
                        // deadlock, is rethrown; attempts 1 to 4 fall through to the sleep below.
                        if (ex.Number != 1205 || attempt >= 5)
                        {
                            throw;
                        }
                        }
                    }
                }

            // This line is reached only after a caught deadlock, because a commit breaks out of
            // the loop first. The waits grow 100, 200, 300 and 400 ms before attempts 2 to 5.
            Thread.Sleep(OwnStepRows * attempt);
            }
        }

        /// <summary>Inserts supplied rows absent from the store and returns the number of rows inserted.</summary>
        public virtual int AddEditOperationsOnce(IEnumerable<EditOperation> operations)
        {
            // With no connection string nothing is written and 0 is reported.
            if (!HasConnectionString)
            {
                return 0;
            }

            var operationList = (operations ?? Enumerable.Empty<EditOperation>()).Where(operation => operation != null).ToList();
            if (operationList.Count == 0)
            {
                return 0;
            }

            // The same validation as AddEditOperations applies, so invalid operations throw here
            // too. Unlike that method, nothing is deleted and there is no deadlock retry.
            var targetTable = CreateEditOperationTable(operationList);
            using (var conn = new SqlConnection(_connectionString))
            {
                conn.Open();
                // UPDLOCK with HOLDLOCK keeps the existence check's range locked until the
                // statement ends, so two concurrent calls carrying the same Id cannot both see it
                // as absent. For example, supplying three operations of which one Id already
                // exists inserts two and returns 2.
                using (var cmd = new SqlCommand(@"
					INSERT INTO [Ixrovik.EditOperations]
						([Id], [Type], [MainItemId], [MainItemLanguage], [MainItemVersion], [Parameters],
						 [IsUndone], [SubjectId], [Username], [Date], [UndoDate], [SessionId], [Title], [AI], [Focus],
						 [ItemId], [FieldId], [AgentId], [ToolCallId], [Description], [MainItemPath], [ExecutionStatus],
						 [MainItemStore], [TargetStore], [TargetLanguage], [TargetVersion])
					SELECT o.[Id], o.[Type], o.[MainItemId], o.[MainItemLanguage], o.[MainItemVersion], o.[Parameters],
						o.[IsUndone], o.[SubjectId], o.[Username], o.[Date], o.[UndoDate], o.[SessionId], o.[Title], o.[AI], o.[Focus],
						o.[ItemId], o.[FieldId], o.[AgentId], o.[ToolCallId], o.[Description], o.[MainItemPath], o.[ExecutionStatus],
						o.[MainItemStore], o.[TargetStore], o.[TargetLanguage], o.[TargetVersion]
					FROM @Operations o
					WHERE NOT EXISTS (SELECT 1 FROM [Ixrovik.EditOperations] existing WITH (UPDLOCK, HOLDLOCK) WHERE existing.[Id] = o.[Id]);" , conn))
                {
                    cmd.Parameters.Add(new SqlParameter("@Operations", SqlDbType.Structured) { TypeName = "[dbo].[Ixrovik.EditOperationList]", Value = targetTable });
                    // ExecuteNonQuery returns the count of rows actually inserted, which becomes
                    // the method's result.
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        private static DataTable CreateGuidTable(IEnumerable<Guid> values)
        {
            var table = new DataTable();
            table.Columns.Add("Value", typeof(Guid));
            foreach (var value in values.Distinct())
            {
                table.Rows.Add(value);
            }
            return table;
        }

		/// <summary>
		/// Builds the rows for the [Ixrovik.EditOperationList] table type, one per operation with a
		/// parseable main item id. Main and target stores, the target locale and both versions are
		/// checked before a row is added. Nullable text and id columns get DBNull where the
		/// operation has no value.
		/// </summary>
		private static DataTable CreateEditOperationTable(IEnumerable<EditOperation> operations)
		{
			var table = new DataTable();
			table.Columns.Add("Id", typeof(string));
			table.Columns.Add("Type", typeof(string));
			table.Columns.Add("MainItemId", typeof(Guid));
			table.Columns.Add("MainItemLanguage", typeof(string));
			table.Columns.Add("MainItemVersion", typeof(int));
			table.Columns.Add("Parameters", typeof(string));
			table.Columns.Add("IsUndone", typeof(bool));
			table.Columns.Add("SubjectId", typeof(string));
			table.Columns.Add("Username", typeof(string));
			table.Columns.Add("Date", typeof(DateTime));
			table.Columns.Add("UndoDate", typeof(DateTime));
			table.Columns.Add("SessionId", typeof(Guid));
			table.Columns.Add("Title", typeof(string));
			table.Columns.Add("AI", typeof(bool));
			table.Columns.Add("Focus", typeof(string));
			table.Columns.Add("ItemId", typeof(Guid));
			table.Columns.Add("FieldId", typeof(Guid));
			table.Columns.Add("AgentId", typeof(Guid));
			table.Columns.Add("ToolCallId", typeof(string));
			table.Columns.Add("Description", typeof(string));
			table.Columns.Add("MainItemPath", typeof(string));
			table.Columns.Add("ExecutionStatus", typeof(string));
			table.Columns.Add("MainItemStore", typeof(string));
			table.Columns.Add("TargetStore", typeof(string));
			table.Columns.Add("TargetLanguage", typeof(string));
			table.Columns.Add("TargetVersion", typeof(int));

			foreach (var operation in operations)
			{
				// An operation without a valid main item id has no row to record.
				if (operation.MainItem == null || !Guid.TryParse(operation.MainItem.Id, out var mainItemGuid))
				{
					// The operation is logged and skipped rather than failing the batch, so
					// callers can end up with fewer rows written than they supplied.
					Ixrovik.TraceLogResolver.Resolve().Warn<EditOperationSqlStore>(
						$"[EditOperationSqlStore] Skipping edit operation {operation.Id} ({operation.Type}) without a valid main item id.");
					continue;
				}
				// The main item store is checked with the same rules used on every history read,
				// so a row can later be found by an exact store match.
				RequireHistoryStore(operation.MainItem.Database);
				ContractCoordinateGuard.Default.RequireExactVersion(operation.MainItem.Database, operation.MainItem.Version, "history page coordinate", nameof(operations));
				// A null result means the operation records no target, and the three Target
				// columns are then stored as DBNull.
				var targetCoordinate = HistoryTargetCoordinates.ForPersistence(operation);
				if (targetCoordinate != null)
				{
					RequireHistoryStore(targetCoordinate.Item.StoreId);
					// The locale must be 1 to 50 characters, untrimmed text is refused, and no NUL
					// is allowed. The 50 matches the NVarChar(50) language parameters used by the
					// lock and index queries.
					if (targetCoordinate.Locale.Length == 0 || targetCoordinate.Locale.Length > 50 ||
						!string.Equals(targetCoordinate.Locale, targetCoordinate.Locale.Trim(), StringComparison.Ordinal) ||
						targetCoordinate.Locale.IndexOf('\0') >= 0)
					{
						throw new ArgumentException("The captured history target locale is invalid.", nameof(operations));
					}
					ContractCoordinateGuard.Default.RequireExactVersion(targetCoordinate.Item.StoreId, targetCoordinate.Version, "history target coordinate", nameof(operations));
				}

				// An AgentId that is not a GUID string, or a null user, leaves agentParsed false
				// and the AgentId column DBNull.
				var agentParsed = Guid.TryParse(operation.User?.AgentId, out var agentGuid);

				var row = table.NewRow();
				row["Id"] = operation.Id;
				row["Type"] = operation.Type;
				row["MainItemId"] = mainItemGuid;
				row["MainItemLanguage"] = operation.MainItem.Language ?? string.Empty;
				row["MainItemVersion"] = operation.MainItem.Version;
				// The full operation is serialised into Parameters. The lightweight and snapshot
				// reads fetch values from it by JSON path, such as $.ErrorMessage or $.OwnSteps,
				// so the serialised property names decide what those reads find.
				row["Parameters"] = JsonConvert.SerializeObject(operation, DbContractResolver.SerializerSettings);
				row["IsUndone"] = operation.Undone;
				row["SubjectId"] = (object)operation.User?.SubjectId ?? DBNull.Value;
				row["Username"] = operation.User?.Name ?? string.Empty;
				row["Date"] = operation.Date;
				// An operation that was never undone keeps UndoDate NULL.
				row["UndoDate"] = operation.UndoDate.HasValue ? (object)operation.UndoDate.Value : DBNull.Value;
				row["SessionId"] = operation.SessionId;
				row["Title"] = operation.Title ?? string.Empty;
				row["AI"] = operation.User?.Ai ?? false;
				row["Focus"] = operation.Focus ?? string.Empty;
				// ItemId and FieldId are promoted to columns only for operation types that
				// implement IPromoteItemId or IPromoteFieldId. GetFieldHistory,
				// GetLaterOperationsOfOthers and the impact queries filter on these columns.
				row["ItemId"] = operation is IPromoteItemId itemScoped ? (object)itemScoped.ItemId : DBNull.Value;
				row["FieldId"] = operation is IPromoteFieldId fieldScoped ? (object)fieldScoped.FieldId : DBNull.Value;
				row["AgentId"] = agentParsed ? agentGuid : (object)DBNull.Value;
				row["ToolCallId"] = !string.IsNullOrWhiteSpace(operation.ToolCallId) ? operation.ToolCallId : (object)DBNull.Value;
				row["Description"] = (object)operation.Description ?? DBNull.Value;
				row["MainItemPath"] = (object)operation.MainItemPath ?? DBNull.Value;
				// A missing status is stored as "completed", the same default the readers apply to
				// a NULL ExecutionStatus.
				row["ExecutionStatus"] = operation.ExecutionStatus ?? "completed";
				row["MainItemStore"] = (object)operation.MainItem.Database ?? DBNull.Value;
				row["TargetStore"] = (object)targetCoordinate?.Item.StoreId ?? DBNull.Value;
				row["TargetLanguage"] = (object)targetCoordinate?.Locale ?? DBNull.Value;
				row["TargetVersion"] = targetCoordinate == null ? (object)DBNull.Value : targetCoordinate.Version;
				table.Rows.Add(row);
			}

			return table;
		}

		/// <summary>
		/// Returns null when there is no connection string or no row has the id. A full read
		/// deserialises the row through ReadOp, and any ReadOp exception reaches the caller here.
		/// </summary>
		public virtual EditOperation GetEditOperation(string id, bool light = false)
        {
            if (!HasConnectionString)
            {
                return null;
            }

            if (light)
            {
                // A light read answers from stored columns and a few payload values
                // instead of deserialising the whole Parameters.
                return GetEditOperationTerminalSnapshot(id);
            }

            using (var conn = new SqlConnection(_connectionString))
            {
                var cmd = new SqlCommand("SELECT * FROM [Ixrovik.EditOperations] WHERE Id = @Id", conn);
                cmd.Parameters.AddWithValue("@Id", id);

                conn.Open();
                using (var dr = cmd.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        return ReadOp(dr);
                    }
                }
            }
            return null;
        }

		/// <summary>
		/// Reads one row by id into an EditOperationTerminalSnapshot. It fills common columns plus
		/// ErrorMessage, Summary, CreatedItemIds, SuccessCount, FailureCount and Results, taken
		/// from the JSON payload in SQL. TRY_CONVERT turns a non-numeric count into NULL, so the
		/// count comes back null instead of failing. The result is null when no row matches.
		/// </summary>
		private EditOperation GetEditOperationTerminalSnapshot(string id)
		{
			using (var conn = new SqlConnection(_connectionString))
			{
				using (var cmd = new SqlCommand(@"
				SELECT [Id], [Type], [SessionId], [SubjectId], [Username], [Ai], [AgentId], [Date], [IsUndone], [UndoDate],
					[MainItemId], [MainItemStore], [MainItemLanguage], [MainItemVersion], [MainItemPath], [Title], [Description],
					[Focus], [ToolCallId], [ExecutionStatus],
					[ErrorMessage] = payload.[ErrorMessage],
					[CreatedItemIds] = JSON_QUERY([Parameters], '$.CreatedItemIds'),
					[SuccessCount] = TRY_CONVERT(int, JSON_VALUE([Parameters], '$.SuccessCount')),
					[FailureCount] = TRY_CONVERT(int, JSON_VALUE([Parameters], '$.FailureCount')),
					[Results] = JSON_QUERY([Parameters], '$.Results'),
					[Summary] = payload.[Summary]
				FROM [Ixrovik.EditOperations] WITH (NOLOCK)
				-- OPENJSON, not JSON_VALUE: JSON_VALUE silently returns NULL for scalars
				-- longer than 4000 chars, wiping long error messages from the light poll.
				OUTER APPLY OPENJSON([Parameters]) WITH (
					[ErrorMessage] nvarchar(max) '$.ErrorMessage',
					[Summary] nvarchar(max) '$.Summary'
				) payload
				WHERE [Id] = @Id;", conn))
				{
					cmd.Parameters.AddWithValue("@Id", id);
					conn.Open();
					// SingleRow tells the provider only the first row is wanted. The lookup is by
					// Id, so at most that row is used.
					using (var dr = cmd.ExecuteReader(CommandBehavior.SingleRow))
					{
						if (!dr.Read())
						{
							return null;
						}

						var operation = new EditOperationTerminalSnapshot
						{
							Id = dr["Id"].ToString(),
							Type = dr["Type"].ToString(),
							SessionId = dr["SessionId"] == DBNull.Value ? Guid.Empty : (Guid)dr["SessionId"],
							Date = Convert.ToDateTime(dr["Date"]),
							Undone = Convert.ToBoolean(dr["IsUndone"]),
							UndoDate = dr["UndoDate"] != DBNull.Value ? (DateTime?)Convert.ToDateTime(dr["UndoDate"]) : null,
							MainItemPath = dr["MainItemPath"] == DBNull.Value ? null : dr["MainItemPath"].ToString(),
							Title = dr["Title"] == DBNull.Value ? null : dr["Title"].ToString(),
							Description = dr["Description"] == DBNull.Value ? null : dr["Description"].ToString(),
							Focus = dr["Focus"] == DBNull.Value ? null : dr["Focus"].ToString(),
							ToolCallId = dr["ToolCallId"] == DBNull.Value ? null : dr["ToolCallId"].ToString(),
							ExecutionStatus = dr["ExecutionStatus"] == DBNull.Value ? "completed" : dr["ExecutionStatus"].ToString(),
							ErrorMessage = dr["ErrorMessage"] == DBNull.Value ? null : dr["ErrorMessage"].ToString(),
							SuccessCount = dr["SuccessCount"] != DBNull.Value ? (int?)Convert.ToInt32(dr["SuccessCount"]) : null,
							FailureCount = dr["FailureCount"] != DBNull.Value ? (int?)Convert.ToInt32(dr["FailureCount"]) : null,
							Summary = dr["Summary"] == DBNull.Value ? null : dr["Summary"].ToString(),
							MainItem = new ItemDescriptor
							{
								Id = dr["MainItemId"].ToString(),
								Database = dr["MainItemStore"] == DBNull.Value ? null : dr["MainItemStore"].ToString(),
								Language = dr["MainItemLanguage"].ToString(),
								Version = Convert.ToInt32(dr["MainItemVersion"])
							},
							User = new User
							{
								Name = dr["Username"].ToString(),
								SubjectId = dr["SubjectId"] == DBNull.Value ? null : dr["SubjectId"].ToString(),
								Ai = dr["Ai"] != DBNull.Value && Convert.ToBoolean(dr["Ai"]),
								AgentId = dr["AgentId"] == DBNull.Value ? null : dr["AgentId"].ToString()
							}
						};
						// CreatedItemIds comes from JSON_QUERY, so it is JSON array text, or NULL
						// when absent.
						if (dr["CreatedItemIds"] != DBNull.Value)
						{
							operation.CreatedItemIds = JsonConvert.DeserializeObject<List<string>>(dr["CreatedItemIds"].ToString());
						}
						if (dr["Results"] != DBNull.Value)
						{
							// Without a target type, Json.NET yields a JSON token tree, so Results
							// keeps whatever shape the payload had.
							operation.Results = JsonConvert.DeserializeObject(dr["Results"].ToString());
						}

						return operation;
					}
				}
			}
		}

        /// <summary>
        /// Rebuilds a full operation from a row that carries every column: Parameters, Type, the id
        /// columns, ToolCallId, ItemId and FieldId among them. A narrower SELECT makes GetOrdinal
        /// or the indexer throw. The payload is deserialised first, then the column values
        /// overwrite the matching properties, so the columns win over the JSON.
        /// </summary>
        private EditOperation ReadOp(SqlDataReader reader)
        {
            var raw = reader["Parameters"].ToString();
            var type = reader["Type"].ToString();

            var operation = DeserializeEditOperation(raw, type);

            operation.Id = reader["Id"].ToString();
            // SessionId may arrive as a GUID or as text. A NULL becomes Guid.Empty.
            operation.SessionId = reader["SessionId"] == DBNull.Value ? Guid.Empty : (reader["SessionId"] is Guid ? (Guid)reader["SessionId"] : Guid.Parse(reader["SessionId"].ToString()));
            operation.Type = reader["Type"].ToString();
            var titleOrdinal = reader.GetOrdinal("Title");
            operation.Title = reader.IsDBNull(titleOrdinal) ? null : reader.GetString(titleOrdinal);
            var descriptionOrdinal = reader.GetOrdinal("Description");
            operation.Description = reader.IsDBNull(descriptionOrdinal) ? null : reader.GetString(descriptionOrdinal);
            operation.Undone = Convert.ToBoolean(reader["IsUndone"]);
            operation.Date = Convert.ToDateTime(reader["Date"]);
            operation.UndoDate = reader["UndoDate"] != DBNull.Value ? (DateTime?)Convert.ToDateTime(reader["UndoDate"]) : null;
            // DBNull's ToString is the empty string, so a NULL Focus reads back as "" here, not
            // null.
            operation.Focus = reader["Focus"].ToString();
            operation.MainItem = new ItemDescriptor
            {
                Id = reader["MainItemId"].ToString(),
                Database = reader["MainItemStore"] == DBNull.Value ? null : reader["MainItemStore"].ToString(),
                Language = reader["MainItemLanguage"].ToString(),
                Version = int.Parse(reader["MainItemVersion"].ToString())
            };
            var mainItemPathOrdinal = reader.GetOrdinal("MainItemPath");
            operation.MainItemPath = reader.IsDBNull(mainItemPathOrdinal) ? null : reader.GetString(mainItemPathOrdinal);
            operation.User = new User
            {
                Name = reader["Username"].ToString(),
                SubjectId = reader["SubjectId"] == DBNull.Value ? null : reader["SubjectId"].ToString(),
                Ai = Convert.ToBoolean(reader["Ai"]),
                AgentId = reader["AgentId"] == DBNull.Value ? null : ((Guid)reader["AgentId"]).ToString()
            };

            int toolCallIdOrdinal = reader.GetOrdinal("ToolCallId");
            operation.ToolCallId = reader.IsDBNull(toolCallIdOrdinal) ? null : reader.GetString(toolCallIdOrdinal);
            if (operation is IPromoteFieldId fieldScopedOperation)
            {
                // The casts assume a non-NULL FieldId and ItemId whenever the deserialised type
                // implements the promoting interface. A NULL value throws InvalidCastException.
                fieldScopedOperation.FieldId = (Guid)reader["FieldId"];
            }
            if (operation is IPromoteItemId itemScopedOperation)
            {
                itemScopedOperation.ItemId = (Guid)reader["ItemId"];
            }
			OutsideEditRows.ShowMark(operation);

            return operation;
        }

        /// <summary>
        /// Picks the concrete operation class from the stored Type after trimming it; for example "
        /// edit-field " yields EditFieldOperation. The match is case-sensitive. publish-item and
        /// unpublish-item share PublishItemOperation. Any other value goes to the default branch,
        /// which looks for a Type or type property inside the JSON itself.
        /// </summary>
        internal static EditOperation DeserializeEditOperation(
            string json,
            string type)
        {
			// Deserialize from the stored operation type directly.
			var normalizedType = (type ?? string.Empty).Trim();

            switch (normalizedType)
            {
                case "edit-field":
                    return JsonConvert.DeserializeObject<EditFieldOperation>(json);
                case "publish-item":
                case "unpublish-item":
                    return JsonConvert.DeserializeObject<PublishItemOperation>(json);
                case "add-component":
                    return JsonConvert.DeserializeObject<AddComponentOperation>(json);
                case "link-component":
                    return JsonConvert.DeserializeObject<LinkComponentOperation>(json);
                case "remove-component":
                    return JsonConvert.DeserializeObject<RemoveComponentsOperation>(json);
                case "move-component":
                    return JsonConvert.DeserializeObject<MoveComponentsOperation>(json);
                case "paste-components":
                    return JsonConvert.DeserializeObject<PasteComponentsOperation>(json);
                case "convert-component":
                    return JsonConvert.DeserializeObject<ConvertComponentOperation>(json);
                case "move-items":
                    return JsonConvert.DeserializeObject<MoveItemsOperation>(json);
                case "synchronize-components":
                    return JsonConvert.DeserializeObject<SynchronizeComponentsOperation>(json);
                case "duplicate-components":
                    return JsonConvert.DeserializeObject<DuplicateComponentsOperation>(json);
                case "create-item":
                    return JsonConvert.DeserializeObject<CreateItemOperation>(json);
                case "delete-items":
                    return JsonConvert.DeserializeObject<DeleteItemsOperation>(json);
                case "copy-items":
                    return JsonConvert.DeserializeObject<CopyItemsOperation>(json);
                case "clone-items":
                    return JsonConvert.DeserializeObject<CloneItemsOperation>(json);
				case "import-items":
					return JsonConvert.DeserializeObject<ImportItemsOperation>(json);
				case "change-template":
                    return JsonConvert.DeserializeObject<ChangeTemplateOperation>(json);
                case "rename-item":
                    return JsonConvert.DeserializeObject<RenameItemOperation>(json);
                case "add-version":
                    return JsonConvert.DeserializeObject<AddVersionOperation>(json);
                case "remove-version":
                    return JsonConvert.DeserializeObject<RemoveVersionOperation>(json);
                case "upload-media":
                    return JsonConvert.DeserializeObject<UploadMediaOperation>(json);
                case "set-publishing-restrictions":
                    return JsonConvert.DeserializeObject<SetPublishingRestrictionsOperation>(json);
                case "schedule-publication":
                    return JsonConvert.DeserializeObject<SchedulePublicationOperation>(json);
                case "cancel-publication-schedule":
                    return JsonConvert.DeserializeObject<CancelPublicationScheduleOperation>(json);
                case "unclone-item":
                    return JsonConvert.DeserializeObject<UncloneItemOperation>(json);
                case "restore-version":
                    return JsonConvert.DeserializeObject<VersionRestoreOperation>(json);
                case "convert-to-shared":
                    return JsonConvert.DeserializeObject<ConvertToSharedOperation>(json);
                case "rename-component":
                    return JsonConvert.DeserializeObject<RenameComponentOperation>(json);
                case "update-rendering-parameters":
                    return JsonConvert.DeserializeObject<UpdateRenderingParametersOperation>(json);
                case "update-rendering-rules":
                    return JsonConvert.DeserializeObject<UpdateRenderingRulesOperation>(json);
                default:
                    // Only the two rendering types are recognised from the JSON. Everything else,
                    // including JSON that fails to parse, ends in the exception below.
                    var root = string.Empty;

                    try
                    {
                        // A parse failure is swallowed and root stays empty, which leads to the
                        // InvalidOperationException rather than a JSON error.
                        var jobject = JObject.Parse(json);
                        root = (jobject["Type"]?.ToString() ?? jobject["type"]?.ToString() ?? string.Empty).Trim();
                    }
                    catch
                    {
                    }

                    if (string.Equals(root, "update-rendering-parameters", StringComparison.Ordinal))
                    {
                        return JsonConvert.DeserializeObject<UpdateRenderingParametersOperation>(json);
                    }

                    if (string.Equals(root, "update-rendering-rules", StringComparison.Ordinal))
                    {
                        return JsonConvert.DeserializeObject<UpdateRenderingRulesOperation>(json);
                    }

                    throw new InvalidOperationException("Unknown operation type.");
            }
        }

        /// <summary>
        /// Rewrites the mutable columns of one row by Id. The statement also requires
        /// MainItemStore, ItemId and the three target columns to equal what this operation would
        /// store, with NULL matching NULL, so a changed coordinate updates nothing and throws.
        /// Deadlocks are retried up to 5 attempts with 100 ms × attempt waits. There is no
        /// HasConnectionString check.
        /// </summary>
        public virtual void UpdateEditOperation(EditOperation operation)
        {
			// Computed once, so a retried attempt rewrites the same values.
			var targetCoordinate = HistoryTargetCoordinates.ForPersistence(operation);
            int attempt = 0;
            while (true)
            {
                attempt++;
                try
                {
                    using (var conn = new SqlConnection(_connectionString))
                    {
                        // "col = @p OR (col IS NULL AND @p IS NULL)" is needed because NULL = NULL
                        // is not true in SQL. Without it, rows with no target would never match.
                        var cmd = new SqlCommand(
                            @"UPDATE [Ixrovik.EditOperations] SET
							Parameters = @Parameters, IsUndone = @IsUndone,
							Date = @Date, UndoDate = @UndoDate,
							MainItemId = @MainItemId,
							MainItemLanguage = @MainItemLanguage,
							MainItemVersion = @MainItemVersion,
							MainItemPath = @MainItemPath,
							Title = @Title, Description = @Description, Focus = @Focus,
							ExecutionStatus = @ExecutionStatus
						WHERE Id = @Id
							AND (MainItemStore = @MainItemStore OR (MainItemStore IS NULL AND @MainItemStore IS NULL))
							AND (ItemId = @ItemId OR (ItemId IS NULL AND @ItemId IS NULL))
							AND (TargetStore = @TargetStore OR (TargetStore IS NULL AND @TargetStore IS NULL))
							AND (TargetLanguage = @TargetLanguage OR (TargetLanguage IS NULL AND @TargetLanguage IS NULL))
							AND (TargetVersion = @TargetVersion OR (TargetVersion IS NULL AND @TargetVersion IS NULL))", conn);

                        cmd.Parameters.AddWithValue("@Id", operation.Id);
                        var serialized = JsonConvert.SerializeObject(operation);
                        cmd.Parameters.AddWithValue("@Parameters", serialized);
                        cmd.Parameters.AddWithValue("@IsUndone", operation.Undone);
						cmd.Parameters.AddWithValue("@Date", operation.Date);
						// While undone, UndoDate keeps its value or falls back to Date. When not
						// undone, the column is cleared to NULL, which is what GetEditHistory
						// reads as not undone.
						cmd.Parameters.AddWithValue("@UndoDate", operation.Undone
							? (operation.UndoDate ?? operation.Date)
							: (object)DBNull.Value);
						cmd.Parameters.AddWithValue("@MainItemId", operation.MainItem.Id);
						// Explicit types and sizes make NULL comparisons type-correct.
						// AddWithValue cannot infer a type from DBNull.
						cmd.Parameters.Add("@MainItemStore", SqlDbType.NVarChar, 450).Value =
							(object)operation.MainItem.Database ?? DBNull.Value;
						cmd.Parameters.Add("@ItemId", SqlDbType.UniqueIdentifier).Value =
							(object)(operation as IPromoteItemId)?.ItemId ?? DBNull.Value;
						cmd.Parameters.Add("@TargetStore", SqlDbType.NVarChar, 450).Value =
							(object)targetCoordinate?.Item.StoreId ?? DBNull.Value;
						cmd.Parameters.Add("@TargetLanguage", SqlDbType.NVarChar, 50).Value =
							(object)targetCoordinate?.Locale ?? DBNull.Value;
						cmd.Parameters.Add("@TargetVersion", SqlDbType.Int).Value =
							(object)targetCoordinate == null ? DBNull.Value : (object)targetCoordinate.Version;
						cmd.Parameters.AddWithValue("@MainItemLanguage", operation.MainItem.Language);
						cmd.Parameters.AddWithValue("@MainItemVersion", operation.MainItem.Version);
						cmd.Parameters.AddWithValue("@MainItemPath", (object)operation.MainItemPath ?? DBNull.Value);
						cmd.Parameters.AddWithValue("@Title", (object)operation.Title ?? DBNull.Value);
						cmd.Parameters.AddWithValue("@Description", (object)operation.Description ?? DBNull.Value);
						cmd.Parameters.AddWithValue("@Focus", operation.Focus ?? "");
						cmd.Parameters.AddWithValue("@ExecutionStatus", operation.ExecutionStatus ?? "completed");

                        conn.Open();
						// Exactly one row must change. Zero means the id is missing or a recorded
						// coordinate differs. This exception is not a SqlException, so it is not
						// retried.
						if (cmd.ExecuteNonQuery() != 1)
						{
							throw new InvalidOperationException("The history operation is missing or its recorded store does not match.");
						}
                        break;
                    }
                }
                catch (SqlException ex) when (ex.Number == 1205 && attempt < 5)
                {
                    Thread.Sleep(OwnStepRows * attempt);
                }
            }
        }

        /// <summary>
        /// Unpacks the descriptor's store, id and language into the overload below.
        /// </summary>
        public IList<EditFieldOperation> GetFieldHistory(ContentItemDescriptor item, Guid fieldId, bool fieldShared) =>
            GetFieldHistory(item.StoreId, item.Id, item.LanguageName, fieldId, fieldShared);

        /// <summary>
        /// Returns every edit-field operation for one field in one target store, newest first, with
        /// Id breaking ties on equal dates. There is no row limit. The cast to EditFieldOperation
        /// holds because only edit-field rows are selected and DeserializeEditOperation maps that
        /// type to EditFieldOperation.
        /// </summary>
        public IList<EditFieldOperation> GetFieldHistory(string store, Guid itemId, string itemLanguage, Guid fieldId, bool fieldShared)
        {
			RequireHistoryStore(store);
			using (var conn = new SqlConnection(_connectionString))
            {
				// A shared field has one value across languages, so its history includes edits
				// from every TargetLanguage. itemLanguage is then not bound at all.
				var languagePredicate = fieldShared ? string.Empty : " AND TargetLanguage = @ItemLanguage";
				var cmd = new SqlCommand(
					"SELECT * FROM [Ixrovik.EditOperations] WHERE Type = 'edit-field' AND TargetStore = @Store" +
					" AND ItemId = @ItemId AND FieldId = @FieldId" + languagePredicate +
					" ORDER BY Date DESC, Id ASC",
					conn);
				cmd.Parameters.Add("@Store", SqlDbType.NVarChar, 450).Value = store;
					cmd.Parameters.AddWithValue("@ItemId", itemId);
					cmd.Parameters.AddWithValue("@FieldId", fieldId);
				if (!fieldShared)
				{
					cmd.Parameters.AddWithValue("@ItemLanguage", itemLanguage);
				}

                conn.Open();

                var list = new List<EditFieldOperation>();

                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        var op = (EditFieldOperation)ReadOp(dr);
                        list.Add(op);
                    }
                }

                return list;
            }
        }

		/// <summary>
		/// For each requested (store, main item, language) returns the newest perItemLimit
		/// operations with a 0-based rank. For example, an item with 3 operations and perItemLimit
		/// 2 yields ranks 0 and 1. Each tuple carries the operation Id column as its first element
		/// and the store as its second, in the SELECT's column order. A perItemLimit of 0 or below
		/// yields no rows.
		/// </summary>
		public IList<(string Store, string Item, Guid Id, string Language, int Index)> GetEditHistoryIndexes(
			IReadOnlyList<(string Store, Guid Id, string Language)> items, int perItemLimit)
		{
			var rows = new List<(string Store, string Item, Guid Id, string Language, int Index)>();
			if (items == null || items.Count == 0)
			{
				return rows;
			}
			// Every store is validated before any query runs, so one bad entry fails the call with
			// no partial results.
			foreach (var item in items)
			{
				RequireHistoryStore(item.Store);
			}

			using (var connection = new SqlConnection(_connectionString))
			{
				connection.Open();
				// 500 tuples per batch is 1,501 parameters, under SQL Server's
				// 2,100-parameter limit.
				for (var offset = 0; offset < items.Count; offset += 500)
				{
					// 1,200 items run as batches of 500, 500 and 200, each a separate query on the
					// same open connection.
					var batchSize = Math.Min(500, items.Count - offset);
					var requested = string.Join(", ", Enumerable.Range(0, batchSize)
						.Select(index => $"(@Store{index}, @MainItemId{index}, @Language{index})"));
					using (var command = new SqlCommand(@"
						;WITH RankedHistory AS
						(
							SELECT e.Id,
								   e.MainItemStore,
								   e.MainItemId,
								   e.MainItemLanguage,
								   CAST(ROW_NUMBER() OVER
								   (
									   PARTITION BY e.MainItemStore, e.MainItemId, e.MainItemLanguage COLLATE Latin1_General_100_BIN2
									   ORDER BY e.Date DESC, e.Id ASC
								   ) - 1 AS int) AS [Index]
							FROM [Ixrovik.EditOperations] e WITH (NOLOCK)
							INNER JOIN (VALUES " + requested + @") requested (MainItemStore, MainItemId, MainItemLanguage)
								ON requested.MainItemStore = e.MainItemStore
							   AND requested.MainItemId = e.MainItemId
							   AND requested.MainItemLanguage COLLATE Latin1_General_100_BIN2 = e.MainItemLanguage COLLATE Latin1_General_100_BIN2
						)
						SELECT Id, MainItemStore, MainItemId, MainItemLanguage, [Index]
						FROM RankedHistory
						WHERE [Index] < @PerItemLimit", connection))
					{
						for (var index = 0; index < batchSize; index++)
						{
							var item = items[offset + index];
							command.Parameters.Add($"@Store{index}", SqlDbType.NVarChar, 450).Value = item.Store;
							command.Parameters.Add($"@MainItemId{index}", SqlDbType.UniqueIdentifier).Value = item.Id;
							command.Parameters.Add($"@Language{index}", SqlDbType.NVarChar, 50).Value = item.Language;
						}
						command.Parameters.Add("@PerItemLimit", SqlDbType.Int).Value = perItemLimit;
						using (var reader = command.ExecuteReader())
						{
							while (reader.Read())
							{
								rows.Add((
									reader.GetString(0),
									reader.GetString(1),
									reader.GetGuid(2),
									reader.GetString(3),
									reader.GetInt32(4)));
							}
						}
					}
				}
			}

			return rows;
		}

		/// <summary>
		/// Returns up to limit operations for one main item in one store and language, newest
		/// first, optionally for one version. Only the listed columns are read into base
		/// EditOperation objects, and the Parameters JSON is not deserialised. MainItem is filled
		/// from the arguments, not from row columns, except Version.
		/// </summary>
		public virtual IList<EditOperation> GetEditHistory(string store, Guid itemId, string language, int? version, int limit)
		{
			RequireHistoryStore(store);
			using (var conn = new SqlConnection(_connectionString))
			{
				var versionPredicate = version.HasValue ? " AND MainItemVersion = @ItemVersion" : string.Empty;
				var cmd = new SqlCommand(
					"SELECT TOP (@Limit) Id, Type, Username, SessionId, Title, Description, Date, UndoDate, Ai, AgentId, Focus, MainItemVersion, MainItemPath" +
					" FROM [Ixrovik.EditOperations] WITH (NOLOCK) WHERE MainItemStore = @Store AND MainItemId = @ItemId AND MainItemLanguage COLLATE Latin1_General_100_BIN2 = @ItemLanguage" + versionPredicate +
					" ORDER BY Date DESC", conn);
				cmd.Parameters.Add("@Store", SqlDbType.NVarChar, 450).Value = store;
				cmd.Parameters.AddWithValue("@ItemId", itemId);
				cmd.Parameters.AddWithValue("@ItemLanguage", language);
				cmd.Parameters.AddWithValue("@Limit", limit);
				if (version.HasValue) cmd.Parameters.AddWithValue("@ItemVersion", version.Value);
				conn.Open();

				var list = new List<EditOperation>();
				using (var dr = cmd.ExecuteReader())
				{
					while (dr.Read())
					{
						// This reads the UndoDate column, ordinal 7 in the select list. Undone is
						// derived from whether that date is NULL, not from the IsUndone column.
						var undoDateText = dr.GetSqlDateTime(7);
						list.Add(new EditOperation
						{
							Id = dr.GetString(0),
							Type = dr.GetString(1),
							User = new User
							{
								Name = dr.GetString(2),
								Ai = dr.GetSqlBoolean(8).IsTrue,
								AgentId = dr.IsDBNull(9) ? null : dr.GetGuid(9).ToString()
							},
							SessionId = dr.GetGuid(3),
							Title = dr.IsDBNull(4) ? null : dr.GetString(4),
							Description = dr.IsDBNull(5) ? null : dr.GetString(5),
							Date = dr.GetDateTime(6),
							Undone = !undoDateText.IsNull,
							Focus = dr.GetSqlString(10).IsNull ? null : dr.GetSqlString(10).Value,
							MainItem = new ItemDescriptor
							{
								Id = itemId.ToString(),
								Database = store,
								Language = language,
								Version = dr.GetInt32(11)
							},
							MainItemPath = dr.IsDBNull(12) ? null : dr.GetString(12)
						});
					}
				}

				return list;
			}
		}

		/// <summary>
		/// Returns dates and users of completed publish-item operations for one item and language,
		/// from sinceUtc inclusive, newest first, up to limit. There is no store filter, so
		/// publishes recorded under any store are included.
		/// </summary>
		public IList<(DateTime Date, string Username)> GetPublishDates(Guid itemId, string language, DateTime sinceUtc, int limit)
		{
			var result = new List<(DateTime, string)>();
			if (string.IsNullOrEmpty(_connectionString))
			{
				return result;
			}

			using (var conn = new SqlConnection(_connectionString))
			{
				// Completed publishes only.
                var cmd = new SqlCommand(
                    "SELECT TOP (@Limit) Date, Username " +
                    "FROM [Ixrovik.EditOperations] WITH (NOLOCK) " +
                    "WHERE MainItemId = @ItemId AND MainItemLanguage = @ItemLanguage " +
                    "AND Type = 'publish-item' AND Date >= @Since AND ExecutionStatus = 'completed' " +
                    "ORDER BY Date DESC", conn);

                cmd.Parameters.AddWithValue("@ItemId", itemId);
                cmd.Parameters.AddWithValue("@ItemLanguage", language);
                cmd.Parameters.AddWithValue("@Since", sinceUtc);
                cmd.Parameters.AddWithValue("@Limit", limit);
                conn.Open();

				using (var dr = cmd.ExecuteReader())
				{
					while (dr.Read())
					{
						// Username may be NULL in the table, so the tuple carries null for it.
						result.Add((
							dr.GetDateTime(0),
							dr.IsDBNull(1) ? null : dr.GetString(1)
						));
					}
				}
			}

			return result;
		}

		/// <summary>
		/// A limited variant of the field history for one target language, optionally narrowed to
		/// one TargetVersion. Unlike the shared-field overload, the language predicate is always
		/// applied.
		/// </summary>
		public virtual IList<EditFieldOperation> GetFieldHistory(string store, Guid itemId, string language, Guid fieldId, int limit, int? version = null)
		{
			RequireHistoryStore(store);
			using (var conn = new SqlConnection(_connectionString))
			{
				var versionPredicate = version.HasValue ? " AND TargetVersion = @TargetVersion" : string.Empty;
				var cmd = new SqlCommand(
					"SELECT TOP (@Limit) * FROM [Ixrovik.EditOperations]" +
					" WHERE Type = 'edit-field' AND TargetStore = @Store" +
					" AND ItemId = @ItemId AND FieldId = @FieldId" +
					" AND TargetLanguage = @ItemLanguage" + versionPredicate +
					" ORDER BY Date DESC, Id ASC", conn);
				cmd.Parameters.Add("@Store", SqlDbType.NVarChar, 450).Value = store;
				cmd.Parameters.AddWithValue("@ItemId", itemId);
				cmd.Parameters.AddWithValue("@FieldId", fieldId);
				cmd.Parameters.AddWithValue("@ItemLanguage", language);
				cmd.Parameters.AddWithValue("@Limit", limit);
				if (version.HasValue) cmd.Parameters.Add("@TargetVersion", SqlDbType.Int).Value = version.Value;
				conn.Open();

				var list = new List<EditFieldOperation>();

				using (var dr = cmd.ExecuteReader())
				{
					while (dr.Read())
					{
						var op = (EditFieldOperation)ReadOp(dr);
						list.Add(op);
					}
				}

				return list;
			}
		}

        /// <summary>
        /// Guid.Parse runs before the connection opens, so a non-GUID agentId throws
        /// FormatException without touching the database. Each row goes through ReadOp, so its
        /// exceptions propagate.
        /// </summary>
        public IList<EditOperation> GetEditOperationsForAgent(string agentId, int limit)
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                var cmd = new SqlCommand("SELECT TOP (@Limit) * FROM [Ixrovik.EditOperations] WITH (NOLOCK) WHERE AgentId = @AgentId ORDER BY Date DESC", conn);
                cmd.Parameters.Add("@AgentId", SqlDbType.UniqueIdentifier).Value = Guid.Parse(agentId);
                cmd.Parameters.AddWithValue("@Limit", limit);

                conn.Open();

                var list = new List<EditOperation>();

                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        var op = ReadOp(dr);
                        list.Add(op);
                    }
                }

                return list;
            }
        }

        /// <summary>
        /// Maps each (store, main item) touched in the last days days to the date of its latest
        /// non-undone operation. The default of 30 compares Date against the current UTC time minus
        /// 30 days. Rows with no MainItemStore are excluded. GROUP BY yields one row per pair, so
        /// each key is assigned once.
        /// </summary>
        public Dictionary<ContentItemAddress, DateTime> GetRecentlyModifiedItemIds(int days = 30)
        {
            if (!HasConnectionString)
            {
                return new Dictionary<ContentItemAddress, DateTime>();
            }

            using (var conn = new SqlConnection(_connectionString))
            {
                var cmd = new SqlCommand(@"
					SELECT MainItemStore, MainItemId, MAX(Date) as LastModified
					FROM [Ixrovik.EditOperations] WITH (NOLOCK)
					WHERE MainItemStore IS NOT NULL AND Date > @CutoffDate AND IsUndone = 0
					GROUP BY MainItemStore, MainItemId", conn);

                cmd.Parameters.AddWithValue("@CutoffDate", DateTime.UtcNow.AddDays(-days));

                conn.Open();

                var dict = new Dictionary<ContentItemAddress, DateTime>();

                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        var store = dr.GetString(0);
                        var itemId = dr.GetGuid(1);
                        var date = dr.GetDateTime(2);

						dict[new ContentItemAddress(store, itemId)] = date;
                    }
                }

                return dict;
            }
        }

		/// <summary>
		/// Validates the store whenever itemId or store is given, so an itemId with a null store
		/// throws. A deadlock is retried for up to 3 attempts with 50 ms and then 100 ms waits; a
		/// third deadlock fails the filter and propagates.
		/// </summary>
		public IList<EditOperation> GetEditOperationsLightweight(
			string store,
			Guid? itemId,
			string language,
			int? version,
			Guid? sessionId,
			int? limit,
			string query = null)
		{
			if (itemId.HasValue || store != null)
			{
				RequireHistoryStore(store);
			}
			// Deadlocks (SqlException 1205) are retried a few times.
			int attempt = 0;
			while (true)
			{
				attempt++;
				try
				{
					return GetEditOperationsLightweightInternal(store, itemId, language, version, sessionId, limit, query);
				}
				catch (SqlException ex) when (ex.Number == 1205 && attempt < 3)
				{
					Thread.Sleep(50 * attempt);
				}
			}
		}

		/// <summary>
		/// Builds a contains pattern for LIKE ... ESCAPE '\'. The backslash is escaped first so the
		/// escapes added afterwards are not doubled. For example, "50%_off" becomes "%50\%\_off%".
		/// A blank query returns null, which drops the search predicate.
		/// </summary>
		private static string EscapeLikeContainsPattern(string value)
		{
			if (string.IsNullOrWhiteSpace(value))
			{
				return null;
			}

			var escapedValue = value.Trim()
				.Replace("\\", "\\\\")
				.Replace("%", "\\%")
				.Replace("_", "\\_")
				.Replace("[", "\\[");
			return "%" + escapedValue + "%";
		}

		/// <summary>
		/// Runs one query with the requested filters. It projects the needed JSON values and flags
		/// in SQL, so the Parameters blob comes back only for compound add-component, copy-items
		/// and restore-version rows. Each row is then built as a type-specific or base operation,
		/// and its undo support is decided in memory.
		/// </summary>
		private IList<EditOperation> GetEditOperationsLightweightInternal(
			string store,
			Guid? itemId,
			string language,
			int? version,
			Guid? sessionId,
			int? limit,
			string query)
		{
			using (var conn = new SqlConnection(_connectionString))
			{
				// Without an explicit limit, a session read takes OwnStepRows rows
				// and any other read 500.
				var top = limit ?? (sessionId.HasValue ? OwnStepRows : 500);
				var searchPattern = EscapeLikeContainsPattern(query);

				// The Has* columns are computed in SQL so that undo checks can test for large
				// captured payloads without downloading them.
				var cmdText = @"
SELECT TOP (@Limit)
	[Id],
	[Type],
	[Username],
	[SessionId],
	[Date],
	[IsUndone],
	[UndoDate],
	[MainItemId],
	[MainItemStore],
	[MainItemLanguage],
	[MainItemVersion],
	[Title],
	[Description],
	[Ai],
	[AgentId],
	[Focus],
	[MainItemPath],
	[ToolCallId],
	[ExecutionStatus], 
	[ItemId],
	[FieldId],
	StatusMessage = JSON_VALUE([Parameters], '$.StatusMessage'),
	Progress = TRY_CONVERT(int, JSON_VALUE([Parameters], '$.Progress')),
	ErrorMessage = JSON_VALUE([Parameters], '$.ErrorMessage'),
	HistoryUnavailableReason = JSON_VALUE([Parameters], '$.HistoryUnavailableReason'),
	Outside = JSON_QUERY([Parameters], '$.Outside'),
	ExpectedLayoutKind = JSON_VALUE([Parameters], '$.ExpectedLayoutKind'),
	HasConditionalLayoutPayload = CASE WHEN EXISTS (SELECT 1 FROM OPENJSON([Parameters]) WHERE [key] = 'PreviousConditionalLayoutPayload' AND [type] = 1 AND LEN([value]) > 0) THEN 1 ELSE 0 END,
	HasDatasourceCreationIntent = CASE WHEN JSON_QUERY([Parameters], '$.DatasourceCreationIntent') IS NULL THEN 0 ELSE 1 END,
	CompoundAddParameters = CASE WHEN [Type] = 'add-component' AND JSON_QUERY([Parameters], '$.DatasourceCreationIntent') IS NOT NULL THEN [Parameters] ELSE NULL END,
	CopyParameters = CASE WHEN [Type] = 'copy-items' THEN [Parameters] ELSE NULL END,
	RestoreParameters = CASE WHEN [Type] = 'restore-version' THEN [Parameters] ELSE NULL END,
	ContentWriteReceipt = JSON_QUERY([Parameters], '$.ContentWriteReceipt'),
	ContractHistory = JSON_QUERY([Parameters], '$.ContractHistory'),
	CompositionHistory = JSON_QUERY([Parameters], '$.CompositionHistory'),
	ExpectedCoordinate = JSON_QUERY([Parameters], '$.ExpectedCoordinate'),
	RecordedTargetCoordinate = JSON_QUERY([Parameters], '$.RecordedTargetCoordinate'),
	RequestedParentCoordinate = JSON_QUERY([Parameters], '$.RequestedParentCoordinate'),
	RequestedItemId = TRY_CONVERT(uniqueidentifier, JSON_VALUE([Parameters], '$.RequestedItemId')),
	CreateBranchId = TRY_CONVERT(uniqueidentifier, JSON_VALUE([Parameters], '$.BranchId')),
	RequestedItemIdWasExplicit = CASE WHEN JSON_VALUE([Parameters], '$.RequestedItemIdWasExplicit') = 'true' THEN 1 ELSE 0 END,
	CreationReceipt = JSON_QUERY([Parameters], '$.CreationReceipt'),
	CreationPartialEvidence = JSON_QUERY([Parameters], '$.CreationPartialEvidence'),
	CreationUndoReceipt = JSON_QUERY([Parameters], '$.CreationUndoReceipt'),
	CreatedItemId = JSON_VALUE([Parameters], '$.CreatedItemId'),
	NewVersion = TRY_CONVERT(int, JSON_VALUE([Parameters], '$.NewVersion')),
	-- OPENJSON, not JSON_VALUE (W12 p3 tidy16, the classicundo finding): JSON_VALUE answers NULL for a string over 4000
	-- characters, so every larger snapshot was listed as not captured although its undo restores it.
	HasSerializedItems = CASE WHEN EXISTS (SELECT 1 FROM OPENJSON([Parameters]) WHERE [key] = 'SerializedItems' AND [type] = 1 AND LEN([value]) > 0)
		OR JSON_QUERY([Parameters], '$.RootBackup') IS NOT NULL THEN 1 ELSE 0 END,
	HasSerializedVersionData = CASE WHEN EXISTS (SELECT 1 FROM OPENJSON([Parameters]) WHERE [key] = 'SerializedVersionData' AND [type] = 1 AND LEN([value]) > 0) THEN 1 ELSE 0 END,
	HasOriginalParentIds = CASE WHEN JSON_QUERY([Parameters], '$.OriginalParentIds') IS NULL OR JSON_QUERY([Parameters], '$.OriginalParentIds') = '[]' THEN 0 ELSE 1 END,
	HasCreatedItemIds = CASE WHEN JSON_QUERY([Parameters], '$.CreatedItemIds') IS NULL OR JSON_QUERY([Parameters], '$.CreatedItemIds') = '[]' THEN 0 ELSE 1 END
FROM [Ixrovik.EditOperations] WITH (NOLOCK)";

				var predicates = new List<string>();

				if (store != null)
				{
					predicates.Add("MainItemStore = @Store");
				}

				// Language and version filters apply together with itemId. Without an item,
				// language alone can still filter, and version is ignored.
				if (itemId.HasValue)
				{
					predicates.Add("MainItemId = @ItemId");
					predicates.Add("MainItemLanguage COLLATE Latin1_General_100_BIN2 = @Language");

					if (version.HasValue)
					{
						predicates.Add("MainItemVersion = @Version");
					}
				}
				else if (!string.IsNullOrEmpty(language))
				{
					predicates.Add("MainItemLanguage COLLATE Latin1_General_100_BIN2 = @Language");
				}

				if (sessionId.HasValue)
				{
					predicates.Add("SessionId = @SessionId");
				}

				if (!string.IsNullOrEmpty(searchPattern))
				{
					// The ESCAPE '\' clauses match the backslash escaping in
					// EscapeLikeContainsPattern. The search is a contains match on path, title or
					// description.
					predicates.Add("(\n\t\t\t\t\t\tMainItemPath LIKE @SearchPattern ESCAPE '\\'\n\t\t\t\t\t\tOR Title LIKE @SearchPattern ESCAPE '\\'\n\t\t\t\t\t\tOR Description LIKE @SearchPattern ESCAPE '\\'\n\t\t\t\t\t)");
				}

				// With no filters at all, the query returns the newest rows across the whole
				// table, up to top.
				if (predicates.Count > 0)
				{
					cmdText += " WHERE " + string.Join(" AND ", predicates);
				}

				cmdText += " ORDER BY Date DESC";

				var cmd = new SqlCommand(cmdText, conn);
				cmd.Parameters.AddWithValue("@Limit", top);

				if (store != null) cmd.Parameters.Add("@Store", SqlDbType.NVarChar, 450).Value = store;
				if (itemId.HasValue)
				{
					cmd.Parameters.AddWithValue("@ItemId", itemId.Value);
					cmd.Parameters.AddWithValue("@Language", language);
					if (version.HasValue) cmd.Parameters.AddWithValue("@Version", version.Value);
				}
				else if (!string.IsNullOrEmpty(language))
				{
					cmd.Parameters.AddWithValue("@Language", language);
				}

				if (sessionId.HasValue)
				{
					cmd.Parameters.AddWithValue("@SessionId", sessionId.Value);
				}

				if (!string.IsNullOrEmpty(searchPattern))
				{
					cmd.Parameters.AddWithValue("@SearchPattern", searchPattern);
				}

				conn.Open();

				var list = new List<EditOperation>();

				using (var dr = cmd.ExecuteReader())
				{
					while (dr.Read())
					{
						// Create a minimal operation object without the large Parameters blob
						EditOperation op;
						// A subclass is created only for types whose undo checks or promoted ids
						// need it. Other types become plain EditOperation.
						switch (dr["Type"]?.ToString())
						{
							case "edit-field":
								op = new EditFieldOperation
								{
									ItemId = dr["ItemId"] == DBNull.Value ? Guid.Empty : (Guid)dr["ItemId"],
									FieldId = dr["FieldId"] == DBNull.Value ? Guid.Empty : (Guid)dr["FieldId"]
								};
								break;
							case "rename-item":
								op = new RenameItemOperation
								{
									ItemId = dr["ItemId"] == DBNull.Value ? Guid.Empty : (Guid)dr["ItemId"]
								};
								break;
							case "rename-component":
								op = new RenameComponentOperation
								{
									ItemId = dr["ItemId"] == DBNull.Value ? Guid.Empty : (Guid)dr["ItemId"]
								};
								break;
							case "change-template":
								op = new ChangeTemplateOperation
								{
									ItemId = dr["ItemId"] == DBNull.Value ? Guid.Empty : (Guid)dr["ItemId"]
								};
								break;
							case "upload-media":
								op = new UploadMediaOperation
								{
									ItemId = dr["ItemId"] == DBNull.Value ? Guid.Empty : (Guid)dr["ItemId"]
								};
								break;
							case "set-publishing-restrictions":
								op = new SetPublishingRestrictionsOperation
								{
									ItemId = dr["ItemId"] == DBNull.Value ? Guid.Empty : (Guid)dr["ItemId"]
								};
								break;
							case "schedule-publication":
								op = new SchedulePublicationOperation
								{
									ItemId = dr["ItemId"] == DBNull.Value ? Guid.Empty : (Guid)dr["ItemId"]
								};
								break;
							case "cancel-publication-schedule":
								op = new CancelPublicationScheduleOperation
								{
									ItemId = dr["ItemId"] == DBNull.Value ? Guid.Empty : (Guid)dr["ItemId"]
								};
								break;
							case "unclone-item":
								op = new UncloneItemOperation
								{
									ItemId = dr["ItemId"] == DBNull.Value ? Guid.Empty : (Guid)dr["ItemId"]
								};
								break;
							case "add-version":
								op = new AddVersionOperation
								{
									ItemId = dr["ItemId"] == DBNull.Value ? Guid.Empty : (Guid)dr["ItemId"],
									NewVersion = dr["NewVersion"] == DBNull.Value ? 0 : Convert.ToInt32(dr["NewVersion"])
								};
								break;
							case "create-item":
								op = new CreateItemOperation
								{
									ItemId = dr["ItemId"] == DBNull.Value ? Guid.Empty : (Guid)dr["ItemId"],
									CreatedItemId = dr["CreatedItemId"] == DBNull.Value ? null : dr["CreatedItemId"].ToString(),
									RequestedItemId = dr["RequestedItemId"] == DBNull.Value ? Guid.Empty : (Guid)dr["RequestedItemId"],
									BranchId = dr["CreateBranchId"] == DBNull.Value ? (Guid?)null : (Guid)dr["CreateBranchId"],
									RequestedItemIdWasExplicit = dr["RequestedItemIdWasExplicit"] != DBNull.Value && Convert.ToInt32(dr["RequestedItemIdWasExplicit"]) != 0,
									RequestedParentCoordinate = dr["RequestedParentCoordinate"] == DBNull.Value
										? null
										: JsonConvert.DeserializeObject<ContentEditCoordinate>(dr["RequestedParentCoordinate"].ToString()),
									CreationReceipt = dr["CreationReceipt"] == DBNull.Value
										? null
										: JsonConvert.DeserializeObject<ContentCreationReceipt>(dr["CreationReceipt"].ToString()),
									CreationPartialEvidence = dr["CreationPartialEvidence"] == DBNull.Value
										? null
										: JsonConvert.DeserializeObject<ContentCreationPartialEvidence>(dr["CreationPartialEvidence"].ToString()),
									CreationUndoReceipt = dr["CreationUndoReceipt"] == DBNull.Value
										? null
										: JsonConvert.DeserializeObject<ContentConditionalWriteReceipt>(dr["CreationUndoReceipt"].ToString())
								};
								break;
							case "add-component":
								// The full payload is deserialised only when a datasource creation
								// intent exists. Otherwise a stub carries just the intent flag.
								op = dr["CompoundAddParameters"] == DBNull.Value
									? new AddComponentOperation { DatasourceCreationIntentProjection = dr["HasDatasourceCreationIntent"] != DBNull.Value && Convert.ToInt32(dr["HasDatasourceCreationIntent"]) != 0 }
									: JsonConvert.DeserializeObject<AddComponentOperation>(dr["CompoundAddParameters"].ToString());
								break;
							case "restore-version":
								var restoreOperation = dr["RestoreParameters"] == DBNull.Value
									? null
									: JsonConvert.DeserializeObject<VersionRestoreOperation>(dr["RestoreParameters"].ToString());
								if (restoreOperation == null)
								{
									restoreOperation = new VersionRestoreOperation();
								}
								// The ItemId column overwrites whatever the restore payload held,
								// or fills in the empty stub.
								restoreOperation.ItemId = dr["ItemId"] == DBNull.Value ? Guid.Empty : (Guid)dr["ItemId"];
								op = restoreOperation;
								break;
							case "copy-items":
								// A payload that deserialises to null is replaced by an empty
								// CopyItemsOperation, so op is never null.
								op = dr["CopyParameters"] != DBNull.Value
									? JsonConvert.DeserializeObject<CopyItemsOperation>(dr["CopyParameters"].ToString()) ?? new CopyItemsOperation()
									: new CopyItemsOperation();
								break;
							default:
								op = new EditOperation();
								break;
						}

						op.Id = dr["Id"]?.ToString();
						op.Type = dr["Type"]?.ToString();
						op.SessionId = dr["SessionId"] == DBNull.Value ? Guid.Empty : (dr["SessionId"] is Guid ? (Guid)dr["SessionId"] : Guid.Parse(dr["SessionId"].ToString()));
						op.Date = dr["Date"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(dr["Date"]);
						op.Undone = dr["IsUndone"] != DBNull.Value && Convert.ToBoolean(dr["IsUndone"]);
						op.UndoDate = dr["UndoDate"] != DBNull.Value ? (DateTime?)Convert.ToDateTime(dr["UndoDate"]) : null;
						op.Title = dr["Title"] == DBNull.Value ? null : dr["Title"]?.ToString();
						op.Description = dr["Description"] == DBNull.Value ? null : dr["Description"]?.ToString();
						op.Focus = dr["Focus"] == DBNull.Value ? null : dr["Focus"]?.ToString();
						op.MainItemPath = dr["MainItemPath"] == DBNull.Value ? null : dr["MainItemPath"]?.ToString();
						op.ToolCallId = dr["ToolCallId"] == DBNull.Value ? null : dr["ToolCallId"]?.ToString();
						op.ExecutionStatus = dr["ExecutionStatus"] == DBNull.Value ? "completed" : dr["ExecutionStatus"]?.ToString();
						op.StatusMessage = dr["StatusMessage"] == DBNull.Value ? null : dr["StatusMessage"]?.ToString();
						op.Progress = dr["Progress"] == DBNull.Value ? (int?)null : Convert.ToInt32(dr["Progress"]);
						op.ErrorMessage = dr["ErrorMessage"] == DBNull.Value ? null : dr["ErrorMessage"]?.ToString();
						op.HistoryUnavailableReason = dr["HistoryUnavailableReason"] == DBNull.Value ? null : dr["HistoryUnavailableReason"]?.ToString();
						op.Outside = dr["Outside"] == DBNull.Value ? null : JsonConvert.DeserializeObject<OutsideEditMark>(dr["Outside"].ToString());
						OutsideEditRows.ShowMark(op);
						op.ExpectedLayoutKind = dr["ExpectedLayoutKind"] == DBNull.Value ? null : dr["ExpectedLayoutKind"]?.ToString();
						op.ContentWriteReceipt = dr["ContentWriteReceipt"] == DBNull.Value ? null : JsonConvert.DeserializeObject<ContentConditionalWriteReceipt>(dr["ContentWriteReceipt"].ToString());
						op.ContractHistory = dr["ContractHistory"] == DBNull.Value ? null : JsonConvert.DeserializeObject<ContractHistoryEnvelope>(dr["ContractHistory"].ToString());
						op.CompositionHistory = dr["CompositionHistory"] == DBNull.Value ? null : JsonConvert.DeserializeObject<CompositionHistory>(dr["CompositionHistory"].ToString());
						ContractHistory.ShowItemsMade(op);
						op.ExpectedCoordinate = dr["ExpectedCoordinate"] == DBNull.Value ? null : JsonConvert.DeserializeObject<ContentEditCoordinate>(dr["ExpectedCoordinate"].ToString());
						op.RecordedTargetCoordinate = dr["RecordedTargetCoordinate"] == DBNull.Value ? null : JsonConvert.DeserializeObject<ContentEditCoordinate>(dr["RecordedTargetCoordinate"].ToString());
						op.MainItem = new ItemDescriptor
						{
							Id = dr["MainItemId"]?.ToString(),
							Database = dr["MainItemStore"] == DBNull.Value ? null : dr["MainItemStore"].ToString(),
							Language = dr["MainItemLanguage"]?.ToString(),
							Version = dr["MainItemVersion"] == DBNull.Value ? 0 : Convert.ToInt32(dr["MainItemVersion"])
						};
						Guid? agentId = dr["AgentId"] == DBNull.Value ? (Guid?)null : (Guid)dr["AgentId"];
						op.User = new User
						{
							Name = dr["Username"]?.ToString(),
							Ai = dr["Ai"] != DBNull.Value && Convert.ToBoolean(dr["Ai"]),
							AgentId = agentId?.ToString()
						};

						// Every row starts as undoable. The else-if chain below applies the first
						// matching reason in a fixed order: unavailable history, nothing written,
						// receipt without revision, missing layout capture, no session, publish
						// type, contract row, then per-type checks.
						op.UndoSupported = true;
						op.UndoNotSupportedReason = null;

						if (!string.IsNullOrWhiteSpace(op.HistoryUnavailableReason))
						{
							op.UndoSupported = false;
							op.UndoNotSupportedReason = op.HistoryUnavailableReason;
						}

						// A save that wrote nothing has nothing to undo.
						else if (CompositionHistory.WroteNothing(op.CompositionHistory))
						{
							op.UndoSupported = false;
							op.UndoNotSupportedReason = op.CompositionHistory.NothingWritten;
						}
						else if (op.ContentWriteReceipt != null &&
							!op.ContentWriteReceipt.Deleted &&
							string.IsNullOrWhiteSpace(op.ContentWriteReceipt.Revision) &&
							(!ContractHistory.IsContractRow(op) || string.IsNullOrWhiteSpace(op.ContractHistory?.UndoUnavailableReason)))
						{
							op.UndoSupported = false;
							op.UndoNotSupportedReason = "Not undoable: the saved operation has no reusable revision. " + op.ContentWriteReceipt.RevisionUnavailableReason;
						}
						else if (!ContractHistory.IsContractRow(op) && !string.IsNullOrEmpty(op.ExpectedLayoutKind) && Convert.ToInt32(dr["HasConditionalLayoutPayload"]) == 0)
						{
							op.UndoSupported = false;
							op.UndoNotSupportedReason = "Not undoable: the original own layout layer was not captured.";
						}
						else if (op.SessionId == Guid.Empty)
						{
							op.UndoSupported = false;
							op.UndoNotSupportedReason = "Not undoable: operation is not tied to an edit session.";
						}
						else if (string.Equals(op.Type, "publish-item", StringComparison.OrdinalIgnoreCase) ||
							string.Equals(op.Type, "unpublish-item", StringComparison.OrdinalIgnoreCase))
						{
							op.UndoSupported = false;
							op.UndoNotSupportedReason = "Not undoable: publish operations cannot be reversed.";
						}
						else if (ContractHistory.IsContractRow(op))
						{
							UndoSupportHelper.PopulateContractRowUndoSupport(op);
						}
						else
						{
							// These flags matter only for the per-type switch below. Types it does
							// not list stay undoable.
							var newVersion = dr["NewVersion"] == DBNull.Value ? (int?)null : Convert.ToInt32(dr["NewVersion"]);
							var hasSerializedItems = dr["HasSerializedItems"] != DBNull.Value && Convert.ToInt32(dr["HasSerializedItems"]) != 0;
							var hasSerializedVersionData = dr["HasSerializedVersionData"] != DBNull.Value && Convert.ToInt32(dr["HasSerializedVersionData"]) != 0;
							var hasOriginalParentIds = dr["HasOriginalParentIds"] != DBNull.Value && Convert.ToInt32(dr["HasOriginalParentIds"]) != 0;
							var hasCreatedItemIds = dr["HasCreatedItemIds"] != DBNull.Value && Convert.ToInt32(dr["HasCreatedItemIds"]) != 0;
							var hasDatasourceCreationIntent = dr["HasDatasourceCreationIntent"] != DBNull.Value && Convert.ToInt32(dr["HasDatasourceCreationIntent"]) != 0;
							var dataItemId = dr["ItemId"] == DBNull.Value ? (Guid?)null : (Guid)dr["ItemId"];

							switch (op.Type)
							{
								case "delete-items":
									if (!hasSerializedItems)
									{
										op.UndoSupported = false;
										op.UndoNotSupportedReason = "Not undoable: item snapshot was not captured at delete time.";
									}
									break;
								case "remove-version":
									if (!hasSerializedVersionData)
									{
										op.UndoSupported = false;
										op.UndoNotSupportedReason = "Not undoable: version snapshot was not captured at delete time.";
									}
									break;
								case "move-items":
									if (!hasOriginalParentIds)
									{
										op.UndoSupported = false;
										op.UndoNotSupportedReason = "Not undoable: original parent information was not captured.";
									}
									break;
								case "copy-items":
									// A copy with a recorded source coordinate is judged by the
									// shared helper. Older copies need captured created ids.
									if (op is CopyItemsOperation copyOperation && copyOperation.SourceCoordinate != null)
									{
										UndoSupportHelper.PopulateUndoSupport(op);
										break;
									}
									if (!hasCreatedItemIds)
									{
										op.UndoSupported = false;
										op.UndoNotSupportedReason = "Not undoable: created item IDs were not captured.";
									}
									break;
								case "clone-items":
									if (!hasCreatedItemIds)
									{
										op.UndoSupported = false;
										op.UndoNotSupportedReason = "Not undoable: created clone IDs were not captured.";
									}
									break;
								case "create-item":
									UndoSupportHelper.PopulateUndoSupport(op);
									break;
								case "add-component":
									if (hasDatasourceCreationIntent)
									{
										UndoSupportHelper.PopulateUndoSupport(op, (_, _) => null);
									}
									break;
								case "add-version":
									// Undo needs both the item and the created version. For
									// example, a NULL NewVersion or one of 0 marks the row not
									// undoable.
									if (!dataItemId.HasValue || dataItemId.Value == Guid.Empty || !newVersion.HasValue || newVersion.Value <= 0)
									{
										op.UndoSupported = false;
										op.UndoNotSupportedReason = "Not undoable: created version information was not captured.";
									}
									break;
							}
						}

						list.Add(op);
					}
				}

				return list;
			}
		}

		/// <summary>
		/// Delegates to ReleaseSessionFieldLocks, so a Guid.Empty session throws.
		/// </summary>
		public virtual void ReleaseLocks(Guid sessionId)
        {
			ReleaseSessionFieldLocks(sessionId);
        }

		public LockAcquisitionResult TryAcquireLock(ItemDescriptor item, Guid fieldId, Guid sessionId) =>
			TryAcquireStoreFieldLock(item, fieldId, sessionId);

        /// <summary>
        /// Returns one message per missing table or per table with missing columns, and an empty
        /// list when everything is found or no connection string is set. Tables are looked up by
        /// TABLE_NAME alone, in any schema. Only the listed columns are checked, and a missing
        /// table skips its column checks.
        /// </summary>
        public List<string> GetMissingTables()
        {
            var missingTables = new List<string>();

            if (!HasConnectionString)
            {
                return missingTables;
            }

            using (var conn = new SqlConnection(_connectionString))
            {
                conn.Open();

                var requiredTables = new Dictionary<string, List<string>>
                {
                    {
						"Ixrovik.EditOperations",
						new List<string> { "Id", "SessionId", "Type", "Title", "Description", "MainItemId", "MainItemLanguage", "MainItemVersion", "Parameters", "IsUndone", "Username", "Ai", "AgentId", "Date", "UndoDate", "Focus", "ItemId", "FieldId", "MainItemStore", "TargetStore", "TargetLanguage", "TargetVersion" }
                    },
                    {
                        "Ixrovik.FieldLocks",
						new List<string> { "SessionId", "ItemId", "Language", "Version", "FieldId", "LockDate", "OwnerType", "OwnerId", "Store", "FieldLockId" }
                    }
                };

                foreach (var table in requiredTables)
                {
                    string tableName = table.Key;
                    List<string> requiredColumns = table.Value;

                    bool tableExists = false;
                    using (var cmd = new SqlCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @TableName", conn))
                    {
                        cmd.Parameters.AddWithValue("@TableName", tableName);
                        // COUNT(*) comes back as an int, so the cast holds.
                        tableExists = ((int)cmd.ExecuteScalar()) > 0;
                    }

                    if (!tableExists)
                    {
                        missingTables.Add($"Table missing: {tableName}");
                        continue;
                    }

                    var missingColumnsInTable = new List<string>();
                    foreach (var column in requiredColumns)
                    {
                        using (var cmd = new SqlCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @TableName AND COLUMN_NAME = @ColumnName", conn))
                        {
                            cmd.Parameters.AddWithValue("@TableName", tableName);
                            cmd.Parameters.AddWithValue("@ColumnName", column);
                            if (((int)cmd.ExecuteScalar()) == 0)
                            {
                                missingColumnsInTable.Add(column);
                            }
                        }
                    }

                    if (missingColumnsInTable.Count > 0)
                    {
                        // One message per table lists all of its missing columns, joined by
                        // commas.
                        missingTables.Add($"Table missing columns{tableName} (missing columns: {string.Join(", ", missingColumnsInTable)})");
                    }
                }
            }

            return missingTables;
        }

        // Long-running operations of one user that are still executing
        public IList<EditOperation> GetRunningOperations(string userName)
        {
            // Returns operations of one user that are still marked executing, are newer than 15
            // minutes before the current UTC time, and are of the five listed long-running types,
            // newest first.
            using (var conn = new SqlConnection(_connectionString))
            {
                var cmd = new SqlCommand(@"SELECT * FROM [Ixrovik.EditOperations] 
				                            WHERE Username = @Username 
				                            AND ExecutionStatus = 'executing'
				                            AND Date > @RecentDate 
				                            AND Type IN ('delete-items', 'import-items', 'copy-items', 'move-items', 'create-item')
				                            ORDER BY Date DESC", conn);

                cmd.Parameters.AddWithValue("@Username", userName);
                // Only show operations from the last 15 minutes
                cmd.Parameters.AddWithValue("@RecentDate", DateTime.UtcNow.AddMinutes(-15));

                conn.Open();

                var list = new List<EditOperation>();

                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        var op = ReadOp(dr);
                        list.Add(op);
                    }
                }

                return list;
            }
        }

        /// <summary>
        /// Reads the full operation, sets status, message, progress and error, then writes it back
        /// through UpdateEditOperation, so a coordinate mismatch or deadlock exhaustion propagates.
        /// An unknown id does nothing. ExecutionStarted is set only on the first "executing" call.
        /// ExecutionCompleted is set again on every "completed" or "failed" call.
        /// </summary>
        public void UpdateExecutionStatus(string operationId, string status, string message, int? progress, string errorMessage = null)
        {
            var operation = GetEditOperation(operationId);
            if (operation != null)
            {
                operation.ExecutionStatus = status;
                operation.StatusMessage = message;
                operation.Progress = progress;
                operation.ErrorMessage = errorMessage;

                // Set execution timestamps
                if (status == "executing")
                {
                    if (!operation.ExecutionStarted.HasValue)
                        operation.ExecutionStarted = DateTime.UtcNow;
                }

                if (status == "completed" || status == "failed")
                {
                    operation.ExecutionCompleted = DateTime.UtcNow;
                }

                this.UpdateEditOperation(operation);
            }
        }

        /// <summary>
        /// Counts later, non-undone operations touching any affected item through ItemId or
        /// MainItemId from both another session and another username. When the count is zero it
        /// stops there. Otherwise it also collects the distinct other users and up to sampleLimit
        /// newest rows through ReadOp. A null or empty id list returns an empty result without a
        /// query.
        /// </summary>
        public OperationImpactResult GetExternalOperationsImpact(EditOperation operation, Guid currentSessionId, string currentUsername, List<Guid> affectedItemIds, int sampleLimit = 5)
        {
            var result = new OperationImpactResult();
            if (affectedItemIds == null || affectedItemIds.Count == 0)
            {
                return result;
            }

            using (var conn = new SqlConnection(_connectionString))
            {
                conn.Open();

                var parameterNames = new List<string>();
                using (var countCmd = new SqlCommand())
                {
                    // Each id gets its own name, @ItemId0 upward. The two later commands rebind
                    // the same names, because a SqlParameter belongs to one command only.
                    for (var index = 0; index < affectedItemIds.Count; index++)
                    {
                        var parameterName = $"@ItemId{index}";
                        parameterNames.Add(parameterName);
                        countCmd.Parameters.AddWithValue(parameterName, affectedItemIds[index]);
                    }
                    var inList = string.Join(", ", parameterNames);
                    countCmd.CommandText = $@"
					SELECT 
						COUNT(*) as TotalCount,
						COUNT(DISTINCT Username) as UniqueUsers
					FROM [Ixrovik.EditOperations] WITH (NOLOCK)
					WHERE Date > @OperationDate
						AND IsUndone = 0
						AND SessionId != @CurrentSessionId
						AND Username != @CurrentUsername
						AND (ItemId IN ({inList}) OR MainItemId IN ({inList}))";
                    countCmd.Connection = conn;
                    countCmd.Parameters.AddWithValue("@OperationDate", operation.Date);
                    countCmd.Parameters.AddWithValue("@CurrentSessionId", currentSessionId);
                    // A null username is compared as ''. A row whose Username is NULL fails != in
                    // SQL either way and is not counted.
                    countCmd.Parameters.AddWithValue("@CurrentUsername", currentUsername ?? string.Empty);

                    using (var dr = countCmd.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            result.ExternalChangesCount = dr.GetInt32(0);
                            result.HasExternalChanges = result.ExternalChangesCount > 0;
                        }
                    }
                }

                // Skips the user and sample queries when nothing external was found.
                if (!result.HasExternalChanges)
                {
                    return result;
                }

                var itemList = string.Join(", ", parameterNames);

                using (var usersCmd = new SqlCommand($@"
					SELECT DISTINCT Username
					FROM [Ixrovik.EditOperations] WITH (NOLOCK)
					WHERE Date > @OperationDate
						AND IsUndone = 0
						AND SessionId != @CurrentSessionId
						AND Username != @CurrentUsername
						AND (ItemId IN ({itemList}) OR MainItemId IN ({itemList}))", conn))
                {
                    for (var index = 0; index < affectedItemIds.Count; index++)
                    {
                        usersCmd.Parameters.AddWithValue($"@ItemId{index}", affectedItemIds[index]);
                    }
                    usersCmd.Parameters.AddWithValue("@OperationDate", operation.Date);
                    usersCmd.Parameters.AddWithValue("@CurrentSessionId", currentSessionId);
                    usersCmd.Parameters.AddWithValue("@CurrentUsername", currentUsername ?? string.Empty);

                    using (var dr = usersCmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            result.ExternalUsers.Add(dr.GetString(0));
                        }
                    }
                }

                using (var sampleCmd = new SqlCommand($@"
					SELECT TOP (@Limit) *
					FROM [Ixrovik.EditOperations]
					WHERE Date > @OperationDate
						AND IsUndone = 0
						AND SessionId != @CurrentSessionId
						AND Username != @CurrentUsername
						AND (ItemId IN ({itemList}) OR MainItemId IN ({itemList}))
					ORDER BY Date DESC", conn))
                {
                    for (var index = 0; index < affectedItemIds.Count; index++)
                    {
                        sampleCmd.Parameters.AddWithValue($"@ItemId{index}", affectedItemIds[index]);
                    }
                    sampleCmd.Parameters.AddWithValue("@OperationDate", operation.Date);
                    sampleCmd.Parameters.AddWithValue("@CurrentSessionId", currentSessionId);
                    sampleCmd.Parameters.AddWithValue("@CurrentUsername", currentUsername ?? string.Empty);
                    sampleCmd.Parameters.AddWithValue("@Limit", sampleLimit);

                    using (var dr = sampleCmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            var op = ReadOp(dr);
                            result.SampleOperations.Add(op);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Carries the acquisition outcome. LockHolderSessionId is the session holding the lock
        /// after the attempt, which is the caller's own id when LockAcquired is true.
        /// </summary>
        public class LockAcquisitionResult
        {
            public bool LockAcquired { get; set; }
            public Guid? LockHolderSessionId { get; set; }
        }

        /// <summary>
        /// Impact summary; the two lists start empty, so callers can enumerate them even when no
        /// external change was found.
        /// </summary>
        public class OperationImpactResult
        {
            public bool HasExternalChanges { get; set; }
            public int ExternalChangesCount { get; set; }
            public List<string> ExternalUsers { get; set; } = new List<string>();
            public List<EditOperation> SampleOperations { get; set; } = new List<EditOperation>();
        }

		/// <summary>
		/// Builds, without a connection, either the acquire script or the release delete for one
		/// store, item, language, version and field. The caller attaches a connection. A Guid.Empty
		/// owner is refused before any SQL is built.
		/// </summary>
		internal static SqlCommand CreateStoreFieldLockCommand(
			ItemDescriptor item,
			Guid fieldId,
			Guid sessionId,
			bool release)
		{
			FieldLockIdentity.Validate(item, fieldId);
			if (sessionId == Guid.Empty)
			{
				throw new ArgumentException("A lock owner is required.", nameof(sessionId));
			}

			// Release removes only the caller's own row, and only when OwnerType is NULL or
			// 'BrowserSession'. Locks held under other owner types survive. In the acquire script,
			// UPDLOCK with HOLDLOCK serialises racing sessions on the same coordinate. A free lock
			// is inserted, the caller's own lock gets a fresh LockDate, and another session's lock
			// is left untouched. XACT_ABORT rolls the whole transaction back on any error.
			var command = new SqlCommand(release
				? "DELETE FROM [dbo].[Ixrovik.FieldLocks] WITH (ROWLOCK) WHERE " + LockCoordinatePredicate +
				  " AND [SessionId] = @SessionId AND ([OwnerType] IS NULL OR [OwnerType] = 'BrowserSession');"
				: @"SET XACT_ABORT ON;
BEGIN TRANSACTION;
DECLARE @CurrentSessionId uniqueidentifier;
SELECT @CurrentSessionId = [SessionId] FROM [dbo].[Ixrovik.FieldLocks] WITH (UPDLOCK, HOLDLOCK)
WHERE [Store] = @Store AND [ItemId] = @ItemId AND [Language] = @Language AND [Version] = @Version AND [FieldId] = @FieldId;
IF @CurrentSessionId IS NULL
BEGIN
    INSERT INTO [dbo].[Ixrovik.FieldLocks] ([Store], [SessionId], [ItemId], [Language], [Version], [FieldId], [LockDate], [OwnerType], [OwnerId])
    VALUES (@Store, @SessionId, @ItemId, @Language, @Version, @FieldId, GETDATE(), 'BrowserSession', CONVERT(nvarchar(100), @SessionId));
    SET @CurrentSessionId = @SessionId;
END
ELSE IF @CurrentSessionId = @SessionId
    UPDATE [dbo].[Ixrovik.FieldLocks] SET [LockDate] = GETDATE() WHERE [Store] = @Store AND [ItemId] = @ItemId AND [Language] = @Language AND [Version] = @Version AND [FieldId] = @FieldId;
COMMIT TRANSACTION;
SELECT CASE WHEN @CurrentSessionId = @SessionId THEN 1 ELSE 0 END AS LockStatus, @CurrentSessionId AS LockHolderSessionId;");
			command.Parameters.Add("@Store", SqlDbType.NVarChar, 450).Value = item.Database;
			// Guid.Parse throws FormatException when item.Id is not a GUID string.
			command.Parameters.Add("@ItemId", SqlDbType.UniqueIdentifier).Value = Guid.Parse(item.Id);
			command.Parameters.Add("@Language", SqlDbType.NVarChar, 50).Value = item.Language;
			command.Parameters.Add("@Version", SqlDbType.Int).Value = item.Version;
			command.Parameters.Add("@FieldId", SqlDbType.UniqueIdentifier).Value = fieldId;
			command.Parameters.Add("@SessionId", SqlDbType.UniqueIdentifier).Value = sessionId;
			return command;
		}

		/// <summary>
		/// Opens a connection and reads the script's single result row. If session A holds the lock
		/// and B asks, B gets LockAcquired false with holder A. The holder is never NULL, because
		/// the script sets it to the caller when the lock was free.
		/// </summary>
		public virtual LockAcquisitionResult TryAcquireStoreFieldLock(ItemDescriptor item, Guid fieldId, Guid sessionId)
		{
			using (var command = CreateStoreFieldLockCommand(item, fieldId, sessionId, release: false))
			using (var connection = new SqlConnection(_connectionString))
			{
				command.Connection = connection;
				connection.Open();
				using (var reader = command.ExecuteReader())
				{
					if (!reader.Read())
					{
						throw new InvalidOperationException("The field lock store did not return an acquisition result.");
					}
					return new LockAcquisitionResult
					{
						LockAcquired = reader.GetInt32(0) == 1,
						LockHolderSessionId = reader.GetGuid(1)
					};
				}
			}
		}

		/// <summary>
		/// Returns false both when no lock exists and when another session holds it. The two cases
		/// are not told apart.
		/// </summary>
		public virtual bool ReleaseStoreFieldLock(ItemDescriptor item, Guid fieldId, Guid sessionId)
		{
			using (var command = CreateStoreFieldLockCommand(item, fieldId, sessionId, release: true))
			using (var connection = new SqlConnection(_connectionString))
			{
				command.Connection = connection;
				connection.Open();
				// Returns whether the caller's own lock was removed.
				return command.ExecuteNonQuery() > 0;
			}
		}

		/// <summary>
		/// Removes every field lock row of a retired store.
		/// </summary>
		internal static System.Data.SqlClient.SqlCommand CreateRetiredStoreFieldLocksCommand(string storeId)
		{
			// The store is validated before any SQL is built. The delete then removes every lock
			// row of the store, whatever the owner type or session.
			FieldLockIdentity.ValidateStore(storeId);
			var command = new System.Data.SqlClient.SqlCommand(
				"DELETE FROM [dbo].[Ixrovik.FieldLocks] WHERE [Store] = @Store;");
			command.Parameters.Add("@Store", System.Data.SqlDbType.NVarChar, 450).Value = storeId;
			return command;
		}

		/// <summary>
		/// There is no connection string check, so this always connects.
		/// </summary>
		public void ReleaseRetiredStoreFieldLocks(string storeId)
		{
			using (var command = CreateRetiredStoreFieldLocksCommand(storeId))
			using (var connection = new System.Data.SqlClient.SqlConnection(_connectionString))
			{
				command.Connection = connection;
				connection.Open();
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Deletes all of the session's BrowserSession or untyped lock rows across every store,
		/// item and field. The empty-owner check runs before the connection check, so Guid.Empty
		/// throws even with no connection string.
		/// </summary>
		public void ReleaseSessionFieldLocks(Guid sessionId)
		{
			if (sessionId == Guid.Empty)
			{
				throw new ArgumentException("A lock owner is required.", nameof(sessionId));
			}
			if (!HasConnectionString)
			{
				return;
			}
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(
				"DELETE FROM [dbo].[Ixrovik.FieldLocks] WITH (ROWLOCK) WHERE [SessionId] = @SessionId AND ([OwnerType] IS NULL OR [OwnerType] = 'BrowserSession');",
				connection))
			{
				command.Parameters.Add("@SessionId", SqlDbType.UniqueIdentifier).Value = sessionId;
				connection.Open();
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Collects the OwnSteps arrays of the session's newest 100 rows, undone ones included, in
		/// ascending date order. For example, a session with 150 rows contributes only its newest
		/// 100, oldest of those first. Rows whose Parameters is not JSON or lacks OwnSteps yield
		/// NULL and are skipped, as are arrays that fail to deserialise.
		/// </summary>
		public IReadOnlyList<HistoryOwnStep> OwnStepsOf(Guid session)
		{
			if (!HasConnectionString || session == Guid.Empty)
			{
				return Array.Empty<HistoryOwnStep>();
			}
			var steps = new List<HistoryOwnStep>();
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"
SELECT CASE WHEN ISJSON(recent.[Parameters]) = 1 THEN JSON_QUERY(recent.[Parameters], N'$.OwnSteps') END
FROM (SELECT TOP (@Rows) [Parameters], [Date]
      FROM [dbo].[Ixrovik.EditOperations]
      WHERE [SessionId] = @SessionId
      ORDER BY [Date] DESC) recent
ORDER BY recent.[Date] ASC;", connection))
			{
				command.Parameters.Add("@Rows", SqlDbType.Int).Value = OwnStepRows;
				command.Parameters.Add("@SessionId", SqlDbType.UniqueIdentifier).Value = session;
				connection.Open();
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						if (reader.IsDBNull(0))
						{
							continue;
						}
						List<HistoryOwnStep> parsed;
						try { parsed = JsonConvert.DeserializeObject<List<HistoryOwnStep>>(reader.GetString(0)); }
						catch (JsonException) { continue; }
						if (parsed != null)
						{
							steps.AddRange(parsed);
						}
					}
				}
			}
			return steps;
		}

        /// <summary>
        /// Holds the connection that owns a session-scoped application lock and releases both on
        /// Dispose.
        /// </summary>
        private sealed class SqlApplicationLock : IDisposable
        {
            private readonly SqlConnection _connection;
            private readonly string _resource;
            /// <summary>
            /// Makes Dispose idempotent, so a second call neither releases again nor touches the
            /// disposed connection.
            /// </summary>
            private bool _disposed;

            public SqlApplicationLock(SqlConnection connection, string resource)
            {
                _connection = connection;
                _resource = resource;
            }

            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;

                try
                {
                    // The release must run on the same connection, because a Session-owned lock
                    // belongs to the session that took it.
                    using (var cmd = new SqlCommand("EXEC sp_releaseapplock @Resource = @Resource, @LockOwner = 'Session';", _connection))
                    {
                        cmd.Parameters.AddWithValue("@Resource", _resource);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch
                {
                }
                finally
                {
                    // Runs even when the release fails, so the connection is always disposed.
                    _connection.Dispose();
                }
            }
        }
    }
}
