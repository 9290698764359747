/*
 * Stores edit operations for an item editing history in a SQL Server table, and manages per-field
 * locks in a second table. Each write serializes the whole operation to JSON in the Parameters
 * column and also copies selected properties (item, language, version, session, user, status,
 * promoted ids) into their own columns, so queries can filter and sort without parsing JSON. Full
 * reads go through ReadOp, which picks the concrete operation class from the Type column and then
 * overwrites the copied properties from the row. Stub and lightweight reads skip the JSON and
 * build a plain EditOperation from columns only. Every public method opens and disposes its own
 * connection, several retry on deadlock, and inserting into a session first deletes that session's
 * undone operations.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Utils;
using Sitecore.Common;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using System.Collections.Generic;
using System.Data;
using System;
using System.Data.SqlClient;

namespace Ixrovik.Operations
{
	/// <summary>
	/// Keeps no state beyond the connection string; every method creates, opens and disposes its
	/// own SqlConnection, so calls share nothing at the ADO.NET level.
	/// </summary>
	public class EditOperationSqlStore
	{
		/// <summary>
		/// Used unchanged by every method to open a fresh connection; nothing here checks it before
		/// the first Open call.
		/// </summary>
		private readonly string _connectionString;

		public EditOperationSqlStore(string connectionString)
		{
			this._connectionString = connectionString;
		}

		/// <summary>
		/// Inserts one row for the operation. When the operation belongs to a session, it first
		/// clears that session's undone rows on the same connection, so after the insert the
		/// session has no undone entries left to redo. MainItem and User must be non-null, because
		/// their members are read directly.
		/// </summary>
		public void AddEditOperation(EditOperation operation)
		{
			using (var connection = new SqlConnection(this._connectionString))
			{
				connection.Open();

				// Guid.Empty means the operation is not tied to a session, so no earlier rows are
				// removed; the row is still inserted with an empty SessionId.
				if (operation.SessionId != Guid.Empty)
					this.DeleteUndoneOperations(connection, operation.SessionId);

				var command = new SqlCommand("INSERT INTO [Ixrovik.EditOperations] (Id, SessionId, Type, Title, Description, MainItemId, MainItemLanguage, MainItemVersion, MainItemPath, Parameters, IsUndone, Username, Ai, AgentId, Date, UndoDate, Focus, ItemId, FieldId, ToolCallId, ExecutionStatus) VALUES (@Id, @SessionId, @Type, @Title, @Description, @MainItemId, @MainItemLanguage, @MainItemVersion, @MainItemPath, @Parameters,  @IsUndone, @Username, @Ai, @AgentId, @Date, @UndoDate, @Focus, @ItemId, @FieldId, @ToolCallId, @ExecutionStatus)", connection);
				command.Parameters.AddWithValue("@Id", operation.Id);
				command.Parameters.AddWithValue("@Type", operation.Type);
				command.Parameters.AddWithValue("@MainItemId", operation.MainItem.Id);
				command.Parameters.AddWithValue("@MainItemLanguage", operation.MainItem.Language);
				command.Parameters.AddWithValue("@MainItemVersion", operation.MainItem.Version);
				command.Parameters.AddWithValue("@MainItemPath", operation.MainItemPath ?? (object)DBNull.Value);
				// The full object, including the properties also written to their own columns,
				// goes into Parameters. The DbContractResolver settings decide which members end
				// up in the JSON; ReadOp later rebuilds the object from this text.
				command.Parameters.AddWithValue("@Parameters", JsonConvert.SerializeObject(operation, DbContractResolver.SerializerSettings));
				command.Parameters.AddWithValue("@IsUndone", operation.Undone);
				command.Parameters.AddWithValue("@Username", operation.User.Name);
				command.Parameters.AddWithValue("@Ai", operation.User.Ai);
				command.Parameters.AddWithValue("@AgentId", operation.User.AgentId ?? (object)DBNull.Value);
				command.Parameters.AddWithValue("@Date", operation.Date);
				// A new row always starts with no undo date, even when operation.Undone is already
				// true; UpdateEditOperation is what fills this column.
				command.Parameters.AddWithValue("@UndoDate", DBNull.Value);
				command.Parameters.AddWithValue("@SessionId", operation.SessionId);
				command.Parameters.AddWithValue("@Title", operation.Title ?? (object)DBNull.Value);
				command.Parameters.AddWithValue("@Description", operation.Description ?? (object)DBNull.Value);
				// Focus is stored as an empty string rather than NULL, so ReadOp returns "" for an
				// operation that had no focus.
				command.Parameters.AddWithValue("@Focus", operation.Focus ?? "");
				// FieldId and ItemId are promoted only for operation types implementing the
				// matching interface; GetFieldHistory and the impact query filter on these
				// columns, and ReadOp reads them back with a non-null cast.
				command.Parameters.AddWithValue("@FieldId", operation is IPromoteFieldId ? (object)((IPromoteFieldId)operation).FieldId : DBNull.Value);
				command.Parameters.AddWithValue("@ItemId", operation is IPromoteItemId ? (object)((IPromoteItemId)operation).ItemId : DBNull.Value);
				// Both null and "" become NULL, so ReadOp returns null for an operation saved with
				// an empty tool call id.
				command.Parameters.AddWithValue("@ToolCallId", string.IsNullOrEmpty(operation.ToolCallId) ? (object)DBNull.Value : operation.ToolCallId);
				// A missing status is saved as "completed", the same default the lightweight
				// reader uses when the column is NULL.
				command.Parameters.AddWithValue("@ExecutionStatus", operation.ExecutionStatus ?? "completed");
				command.ExecuteNonQuery();
			}
		}
		 
		// DeleteUndoneOperations with retry logic
		private void DeleteUndoneOperations(SqlConnection connection, Guid sessionId)
		{
			// Allows up to five attempts. The loop exits through return after a commit or through
			// throw; only deadlock errors loop again. Delays grow by 100 ms per attempt: 100, 200,
			// 300 and 400 ms, and a deadlock on the fifth attempt is rethrown.
			int retryCount = 0;
			const int maxRetries = 5;
						
			while (true)
			{
				retryCount++;
				SqlTransaction transaction = null;
				
				try
				{
					// The transaction is opened on the caller's connection, which AddEditOperation
					// has already opened, so the delete runs before the insert that follows on
					// that same connection.
					transaction = connection.BeginTransaction();
					using (var command = new SqlCommand(@"DELETE FROM [Ixrovik.EditOperations]
                      WHERE SessionId = @sessionId AND IsUndone = 1", connection, transaction))
					{
						command.Parameters.AddWithValue("@sessionId", sessionId);
						command.ExecuteNonQuery();
					}
					
					transaction.Commit();
					return;
				}
			catch (SqlException ex)
			{
				// Rollback errors are swallowed so that the bare throw below rethrows the original
				// SqlException and not a failure from the rollback itself.
				try { transaction?.Rollback(); } catch { }

				// Check if it's a deadlock error (1205) and retry if so
				if (ex.Number == 1205 && retryCount < maxRetries)
				{
					// Wait with an increasing delay before retrying
					System.Threading.Thread.Sleep(100 * retryCount);
					// continue still runs the finally block, so each attempt's transaction is
					// disposed before the next BeginTransaction.
					continue;
				}
				
				// If not retryable or max retries reached, rethrow
				throw;
			}
			finally
			{
				// Runs on success, retry and rethrow alike; a null transaction means
				// BeginTransaction itself threw.
				transaction?.Dispose();
			}
		}
		}
		 		 
		/// <summary>
		/// Returns the first row whose Id equals the given string, fully rebuilt by ReadOp, or null
		/// when no row matches. An unknown Type in that row surfaces as the
		/// InvalidOperationException from DeserializeEditOperation.
		/// </summary>
		public EditOperation GetEditOperation(string id)
		{
			using (var connection = new SqlConnection(this._connectionString))
			{
				// SELECT * is required here because ReadOp reads Parameters and every promoted
				// column by name.
				var command = new SqlCommand("SELECT * FROM [Ixrovik.EditOperations] WHERE Id = @Id", connection);
				command.Parameters.AddWithValue("@Id", id);
				connection.Open();
				using (var reader = command.ExecuteReader())
				{
					if (reader.Read())
					{
						return ReadOp(reader);
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Rebuilds a full operation from a row holding all table columns, so callers must select
		/// every column (SELECT *). The JSON supplies the concrete type and its type-specific data,
		/// and the column values then overwrite the shared properties. The columns therefore win
		/// over the JSON, which matters after UpdateEditOperation, where columns and JSON are
		/// written together from the same object.
		/// </summary>
		private EditOperation ReadOp(SqlDataReader reader)
		{
			string paramsJson = reader["Parameters"].ToString();
			string type = reader["Type"].ToString();

			// Step 1: Deserialize into the appropriate concrete type
			EditOperation operation = this.DeserializeEditOperation(paramsJson, type);
					
			// Step 2: Populate EditOperation-specific properties
			operation.Id = reader["Id"].ToString();
			// Accepts a SessionId that the provider returns either as a Guid or as text; NULL
			// becomes Guid.Empty, matching the value AddEditOperation treats as no session.
			operation.SessionId = reader["SessionId"] == DBNull.Value 
				? Guid.Empty 
				: (reader["SessionId"] is Guid g ? g : Guid.Parse(reader["SessionId"].ToString()));
			operation.Type = reader["Type"].ToString();
			int titleOrdinal = reader.GetOrdinal("Title");
			// Title, Description, MainItemPath and ToolCallId are read with IsDBNull, so stored
			// NULLs come back as null rather than as the empty string that ToString on DBNull
			// would give.
			operation.Title = reader.IsDBNull(titleOrdinal) ? null : reader.GetString(titleOrdinal);
			int descOrdinal = reader.GetOrdinal("Description");
			operation.Description = reader.IsDBNull(descOrdinal) ? null : reader.GetString(descOrdinal);
			// IsUndone is taken from its own column here, whereas the stub readers derive Undone
			// from whether UndoDate is set.
			operation.Undone = Convert.ToBoolean(reader["IsUndone"]);
			operation.Date = Convert.ToDateTime(reader["Date"]);
			operation.UndoDate = (reader["UndoDate"] != DBNull.Value) ? (DateTime?)Convert.ToDateTime(reader["UndoDate"]) : null;
			// Focus uses ToString, so a NULL column would become ""; AddEditOperation never writes
			// NULL here.
			operation.Focus = reader["Focus"].ToString();

			// Step 3: Populate main metadata properties
			operation.MainItem = new ItemDescriptor
			{
				Id = reader["MainItemId"].ToString(),
				Language = reader["MainItemLanguage"].ToString(),
				Version = int.Parse(reader["MainItemVersion"].ToString())
			};
			int mainItemPathOrdinal = reader.GetOrdinal("MainItemPath");
			operation.MainItemPath = reader.IsDBNull(mainItemPathOrdinal) ? null : reader.GetString(mainItemPathOrdinal);
			// AgentId is cast straight to Guid, so the column has to be a uniqueidentifier; the
			// Guid is turned back into its string form for User.AgentId.
			operation.User = new User
			{
				Name = reader["Username"].ToString(),
				Ai = Convert.ToBoolean(reader["Ai"]),
				AgentId = reader["AgentId"] == DBNull.Value ? null : ((Guid)reader["AgentId"]).ToString()
			};
			
			int toolCallIdOrdinal = reader.GetOrdinal("ToolCallId");
			operation.ToolCallId = reader.IsDBNull(toolCallIdOrdinal) ? null : reader.GetString(toolCallIdOrdinal);

			// Step 4: Populate interface flags and extra fields
			if (operation is IPromoteFieldId fieldOp)
			{
				// The cast needs a non-null FieldId. AddEditOperation writes one for every
				// IPromoteFieldId operation, so rows inserted through this class keep that rule.
				fieldOp.FieldId = (Guid)reader["FieldId"];
			}

			if (operation is IPromoteItemId itemOp)
			{
				// Same rule for ItemId on IPromoteItemId operations; a NULL here would make the
				// unboxing cast throw.
				itemOp.ItemId = (Guid)reader["ItemId"];
			}

			return operation;
		}

		/// <summary>
		/// Maps the stored Type string to a concrete operation class and deserializes the JSON into
		/// it with JsonConvert's default settings. Matching is exact and case-sensitive after
		/// trimming, so " edit-field " matches but "Edit-Field" does not. The second step below
		/// only helps rows whose JSON itself names update-rendering-parameters; any other unmatched
		/// type throws InvalidOperationException.
		/// </summary>
		private EditOperation DeserializeEditOperation(string json, string type)
		{
			// 1. Normalize the incoming type string.
			//    If 'type' is null, we treat it as empty. We also trim whitespace.
			string normalizedType = (type ?? string.Empty).Trim();

			// 2. Try to deserialize directly based on our incoming 'type'.
			switch (normalizedType)
			{
				case "edit-field":
					return JsonConvert.DeserializeObject<EditFieldOperation>(json);
				case "add-component":
					return JsonConvert.DeserializeObject<AddComponentOperation>(json);
				case "link-component":
					return JsonConvert.DeserializeObject<LinkComponentOperation>(json);
				case "remove-component":
					// The type strings are singular in places where the class names are plural
					// (remove-component gives RemoveComponentsOperation); a new case must use the
					// exact string that is saved in the Type column.
					return JsonConvert.DeserializeObject<RemoveComponentsOperation>(json);
				case "move-component":
					return JsonConvert.DeserializeObject<MoveComponentsOperation>(json);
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
				case "convert-to-shared":
					return JsonConvert.DeserializeObject<ConvertToSharedOperation>(json);
				case "update-rendering-parameters":
					return JsonConvert.DeserializeObject<UpdateRenderingParametersOperation>(json);
			}

			// 3. If the initial switch did not match, we try to read a "Type" or "type"
			//    property from the JSON itself.
			string innerType = string.Empty;
			// Reached only when the column type matched no case. Invalid JSON is swallowed here
			// and leaves innerType empty, which leads to the exception at the end instead of a
			// JSON parse error.
			try
			{
				var jObject = JObject.Parse(json);

				// JObject lookups are case-sensitive, so "Type" is tried before "type". A JSON
				// value such as "update-rendering-parameters" under either key rescues a row whose
				// Type column is blank or different.
				var typeToken = jObject["Type"] ?? jObject["type"]; 
				innerType = (typeToken?.ToString() ?? string.Empty).Trim();
			}
			catch
			{
				// If parsing fails entirely or JSON is not valid, we fall through to the exception
			}

			// 4. Compare innerType if we found it, and attempt to deserialize again
			if (string.Equals(innerType, "update-rendering-parameters", StringComparison.Ordinal))
			{
				return JsonConvert.DeserializeObject<UpdateRenderingParametersOperation>(json);
			}

			// 5. If we never found a match, throw an exception
			throw new InvalidOperationException("Unknown operation type.");
		}

		/// <summary>
		/// Rewrites the mutable columns of an existing row matched by Id: JSON, undo state, dates,
		/// main item, title, description, focus and status. SessionId, Type, Username, Ai, AgentId,
		/// ItemId, FieldId and ToolCallId keep the values from the insert. Each of up to five
		/// attempts opens a new connection; deadlocks wait 100, 200, 300 and 400 ms, and any other
		/// SqlException, or a deadlock on the fifth attempt, is rethrown.
		/// </summary>
		public void UpdateEditOperation(EditOperation operation)
		{
			int retryCount = 0;
			const int maxRetries = 5;

			while (true)
			{
				retryCount++;
				
				try
				{
					using (var connection = new SqlConnection(this._connectionString))
					{
						// Matching zero rows is not reported; ExecuteNonQuery's row count is
						// ignored, so updating an unknown Id silently does nothing.
						var command = new SqlCommand(@"UPDATE [Ixrovik.EditOperations] SET Parameters = @Parameters, IsUndone = @IsUndone, Date = @Date, UndoDate = @UndoDate, MainItemId = @MainItemId, MainItemLanguage = @MainItemLanguage, MainItemVersion = @MainItemVersion, MainItemPath = @MainItemPath, Title = @Title, Description = @Description, Focus = @Focus, ExecutionStatus = @ExecutionStatus WHERE Id = @Id", connection);
						command.Parameters.AddWithValue("@Id", operation.Id);

						var parametersJson = JsonConvert.SerializeObject(operation);
						command.Parameters.AddWithValue("@Parameters", parametersJson);
						command.Parameters.AddWithValue("@IsUndone", operation.Undone);
						command.Parameters.AddWithValue("@Date", operation.Date);
						// An undone operation with no UndoDate falls back to its own Date. For
						// example, Undone true with UndoDate null stores Date, while Undone false
						// clears the column to NULL. Stub readers rely on this, because they treat
						// a non-null UndoDate as undone.
						command.Parameters.AddWithValue("@UndoDate", operation.Undone ? (object)(operation.UndoDate ?? operation.Date) : DBNull.Value);
						
						command.Parameters.AddWithValue("@MainItemId", operation.MainItem.Id);
						command.Parameters.AddWithValue("@MainItemLanguage", operation.MainItem.Language);
						command.Parameters.AddWithValue("@MainItemVersion", operation.MainItem.Version);
						command.Parameters.AddWithValue("@MainItemPath", operation.MainItemPath ?? (object)DBNull.Value);
						command.Parameters.AddWithValue("@Title", operation.Title ?? (object)DBNull.Value);
						command.Parameters.AddWithValue("@Description", operation.Description ?? (object)DBNull.Value);
						command.Parameters.AddWithValue("@Focus", operation.Focus ?? "");
						command.Parameters.AddWithValue("@ExecutionStatus", operation.ExecutionStatus ?? "completed");
						connection.Open();
						command.ExecuteNonQuery();
						// Returning from inside the using disposes the connection before the loop
						// exits; a failed attempt disposes it before the catch runs.
						return; // Success
					}
				}
				catch (SqlException ex)
				{
					// Check if it's a deadlock error (1205)
					if (ex.Number == 1205 && retryCount < maxRetries)
					{
						// Wait with an increasing delay before retrying
						System.Threading.Thread.Sleep(100 * retryCount);
						continue;
					}
					
					// If not retryable or max retries reached, rethrow
					throw;
				}
			}
		}

		/// <summary>
		/// Lists lightweight operation stubs for one exact item, language and version, newest
		/// first, without reading Parameters. The NOLOCK hint lets the read run without waiting on
		/// writers, at the cost of possibly seeing uncommitted rows. The results are plain
		/// EditOperation objects, not the concrete subclasses.
		/// </summary>
		public IList<EditOperation> GetEditOperationStubsForItem(Item mainItem)
		{
			using (var connection = new SqlConnection(this._connectionString))
			{
				var command = new SqlCommand("SELECT Id, Type, Username, SessionId, Title, Description, Date, UndoDate, Ai, AgentId, Focus, MainItemPath FROM [Ixrovik.EditOperations] WITH (NOLOCK) WHERE MainItemId = @ItemId AND MainItemLanguage = @ItemLanguage AND MainItemVersion = @ItemVersion order by Date desc", connection);
				command.Parameters.AddWithValue("@ItemId", mainItem.ID.Guid);
				command.Parameters.AddWithValue("@ItemLanguage", mainItem.Language.Name);
				command.Parameters.AddWithValue("@ItemVersion", mainItem.Version.Number);
				connection.Open();
				var result = new List<EditOperation>();
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						// Ordinals follow the SELECT list: 7 is UndoDate, read as SqlDateTime so
						// that NULL can be tested with IsNull instead of throwing.
						var undoDate = reader.GetSqlDateTime(7);
						var id = reader.GetString(0);
						var type = reader.GetString(1);
						var username = reader.GetString(2);
						// GetGuid needs a non-null SessionId; AddEditOperation always writes one,
						// with Guid.Empty meaning no session.
						var sessionId = reader.GetGuid(3);
						var title = reader.IsDBNull(4) ? null : reader.GetString(4);
						var description = reader.IsDBNull(5) ? null : reader.GetString(5);
						var date = reader.GetDateTime(6);
						// Ai is read as SqlBoolean; IsTrue is false for both 0 and NULL.
						var ai = reader.GetSqlBoolean(8);
						var agentId = reader.IsDBNull(9) ? null : reader.GetGuid(9).ToString();
						var focus = reader.GetSqlString(10);
						var mainItemPath = reader.IsDBNull(11) ? null : reader.GetString(11);
						
						result.Add(new EditOperation
						{
							Id = id,
							Type = type,
							User = new User { Name = username, Ai = ai.IsTrue, AgentId = agentId },
							SessionId = sessionId,
							Title = title,
							Description = description,
							Date = date,
							Undone = !undoDate.IsNull,
							Focus = focus.IsNull ? null : focus.Value,
							MainItem = new ItemDescriptor(mainItem),
							MainItemPath = mainItemPath
						});
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Returns the edit-field operations for one field of one item, newest first, fully
		/// deserialized. A shared field's history spans every language because the language filter
		/// is left out, while other fields are limited to the item's current language. Versions are
		/// never filtered.
		/// </summary>
		public IList<EditFieldOperation> GetFieldHistory(Item item, Guid fieldId, bool fieldShared)
		{
			using (var connection = new SqlConnection(this._connectionString))
			{
				var sql = "SELECT * FROM [Ixrovik.EditOperations] WHERE Type = 'edit-field' AND ItemId = @ItemId AND FieldId = @FieldId";
				// The clause and its parameter are added under the same condition so that
				// @ItemLanguage is declared exactly when the SQL uses it.
				if (!fieldShared)
					sql += " AND MainItemLanguage = @ItemLanguage";
				sql += " ORDER BY Date DESC";

				var command = new SqlCommand(sql, connection);
				command.Parameters.AddWithValue("@ItemId", item.ID.Guid);
				command.Parameters.AddWithValue("@FieldId", fieldId);
				if (!fieldShared)
					command.Parameters.AddWithValue("@ItemLanguage", item.Language.Name);
				connection.Open();
				var result = new List<EditFieldOperation>();
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						// The cast holds because the query only returns Type 'edit-field' rows,
						// which DeserializeEditOperation always turns into an EditFieldOperation.
						var ops = (EditFieldOperation)this.ReadOp(reader);
						result.Add(ops);
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Returns up to limit stub operations for an item in one language, newest first. A null
		/// version returns every version, and each stub then carries the version from its row. Like
		/// the other stub reader, it skips Parameters and builds a plain EditOperation.
		/// </summary>
		public IList<EditOperation> GetEditHistory(Guid itemId, string language, int? version, int limit)
		{
			using (var connection = new SqlConnection(this._connectionString))
			{
				// The limit goes in as a parameter to TOP, so the statement text changes only with
				// whether a version is given.
				var sqlCommand =  "SELECT TOP (@Limit) Id, Type, Username, SessionId, Title, Description, Date, UndoDate, Ai, AgentId, Focus, MainItemVersion, MainItemPath FROM [Ixrovik.EditOperations] WITH (NOLOCK) WHERE MainItemId = @ItemId AND MainItemLanguage = @ItemLanguage";
				if (version != null)
					sqlCommand += " AND MainItemVersion = @ItemVersion";
				sqlCommand += " ORDER BY Date DESC";
				var command = new SqlCommand(sqlCommand, connection);
				command.Parameters.AddWithValue("@ItemId", itemId);
				command.Parameters.AddWithValue("@ItemLanguage", language);
				command.Parameters.AddWithValue("@Limit", limit);
				if (version != null)
					command.Parameters.AddWithValue("@ItemVersion", version.Value);
				connection.Open();
				var result = new List<EditOperation>();
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var undoDate = reader.GetSqlDateTime(7);
						result.Add(new EditOperation
						{
							Id = reader.GetString(0),
							Type = reader.GetString(1),
							User = new User { Name = reader.GetString(2), Ai = reader.GetSqlBoolean(8).IsTrue, AgentId = reader.IsDBNull(9) ? null : reader.GetGuid(9).ToString() },
							SessionId = reader.GetGuid(3),
							Title = reader.IsDBNull(4) ? null : reader.GetString(4),
							Description = reader.IsDBNull(5) ? null : reader.GetString(5),
							Date = reader.GetDateTime(6),
							Undone = !undoDate.IsNull,
							Focus = reader.GetSqlString(10).IsNull ? null : reader.GetSqlString(10).Value,
							MainItem = new ItemDescriptor { Id = itemId.ToString(), Language = language, Version = reader.GetInt32(11) },
							MainItemPath = reader.IsDBNull(12) ? null : reader.GetString(12)
						});
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Returns up to limit edit-field operations for one field in one language, newest first.
		/// Unlike the Item-based overload, the language is always applied, so a shared field's
		/// history is limited to the language that is passed in.
		/// </summary>
		public IList<EditFieldOperation> GetFieldHistory(Guid itemId, string language, Guid fieldId, int limit)
		{
			using (var connection = new SqlConnection(this._connectionString))
			{
				var sqlCommand = "SELECT TOP (@Limit) * FROM [Ixrovik.EditOperations] WHERE Type = 'edit-field' AND ItemId = @ItemId AND FieldId = @FieldId AND MainItemLanguage = @ItemLanguage ORDER BY Date DESC";
				var command = new SqlCommand(sqlCommand, connection);
				command.Parameters.AddWithValue("@ItemId", itemId);
				command.Parameters.AddWithValue("@FieldId", fieldId);
				command.Parameters.AddWithValue("@ItemLanguage", language);
				command.Parameters.AddWithValue("@Limit", limit);
				connection.Open();
				var result = new List<EditFieldOperation>();
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var ops = (EditFieldOperation)this.ReadOp(reader);
						result.Add(ops);
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Reads up to limit full operations for a session, newest first, with up to three attempts
		/// on deadlock, waiting 50 ms and then 100 ms. Each attempt opens a new connection and
		/// builds a new result list, so rows from a failed attempt are never mixed in.
		/// </summary>
		public IList<EditOperation> GetEditOperationsForSession(Guid sessionId, int limit)
		{
			int retryCount = 0;
			const int maxRetries = 3;
			
			while (true)
			{
				retryCount++;
				
				try
				{
					using (var connection = new SqlConnection(this._connectionString))
					{
						// A Guid.Empty session id matches every operation that was saved without a
						// session.
						var sqlCommand = "SELECT TOP (@Limit) * FROM [Ixrovik.EditOperations] WITH (NOLOCK) WHERE SessionId = @SessionId ORDER BY Date DESC";
						var command = new SqlCommand(sqlCommand, connection);
						command.Parameters.AddWithValue("@SessionId", sessionId);
						command.Parameters.AddWithValue("@Limit", limit);
						connection.Open();
						var result = new List<EditOperation>();
						using (var reader = command.ExecuteReader())
						{
							while (reader.Read())
							{
								var op = this.ReadOp(reader);
								result.Add(op);
							}
						}
						return result;
					}
				}
				catch (SqlException ex)
				{
					// Check if it's a deadlock error (1205)
					if (ex.Number == 1205 && retryCount < maxRetries)
					{
						// Wait with an increasing delay before retrying
						System.Threading.Thread.Sleep(50 * retryCount);
						continue;
					}
					
					throw;
				}
			}
		}

		// Get edit operations for specific agent
		public IList<EditOperation> GetEditOperationsForAgent(string agentId, int limit)
		{
			// Reads up to limit full operations whose AgentId equals the given string, newest
			// first. The string is sent as text and compared against the stored agent id by SQL
			// Server; there is no deadlock retry here.
			using (var connection = new SqlConnection(this._connectionString))
			{
				var sqlCommand = "SELECT TOP (@Limit) * FROM [Ixrovik.EditOperations] WITH (NOLOCK) WHERE AgentId = @AgentId ORDER BY Date DESC";
				var command = new SqlCommand(sqlCommand, connection);
				command.Parameters.AddWithValue("@AgentId", agentId);
				command.Parameters.AddWithValue("@Limit", limit);
				connection.Open();
				var result = new List<EditOperation>();
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var op = this.ReadOp(reader);
						result.Add(op);
					}
				}
				return result;
			}
		}

		// Get all edit operations regardless of item or session
		public IList<EditOperation> GetAllEditOperations(int limit)
		{
			// Reads the newest limit operations across the whole table, with the same
			// three-attempt deadlock retry as the session query.
			int retryCount = 0;
			const int maxRetries = 3;
			
			while (true)
			{
				retryCount++;
				
				try
				{
					using (var connection = new SqlConnection(this._connectionString))
					{
						var sqlCommand = "SELECT TOP (@Limit) * FROM [Ixrovik.EditOperations] WITH (NOLOCK) ORDER BY Date DESC";
						var command = new SqlCommand(sqlCommand, connection);
						command.Parameters.AddWithValue("@Limit", limit);
						connection.Open();
						var result = new List<EditOperation>();
						using (var reader = command.ExecuteReader())
						{
							while (reader.Read())
							{
								var op = this.ReadOp(reader);
								result.Add(op);
							}
						}
						return result;
					}
				}
				catch (SqlException ex)
				{
					// Check if it's a deadlock error (1205)
					if (ex.Number == 1205 && retryCount < maxRetries)
					{
						// Wait with an increasing delay before retrying
						System.Threading.Thread.Sleep(50 * retryCount);
						continue;
					}
					
					throw;
				}
			}
		}
		
		// Get a dictionary of recently modified item IDs with their last modification date
		public Dictionary<Guid, DateTime> GetRecentlyModifiedItemIds(int days = 30)
		{
			// Maps each main item id to the date of its latest operation that is not undone,
			// looking back the given number of days from the current UTC time. With days = 30, the
			// cutoff is now minus 30 days, and only rows dated strictly after it count.
			using (var connection = new SqlConnection(this._connectionString))
			{
				// Get recently modified main items
				var sqlCommand = @"
					SELECT MainItemId, MAX(Date) as LastModified
					FROM [Ixrovik.EditOperations] WITH (NOLOCK)
					WHERE Date > @CutoffDate AND IsUndone = 0
					GROUP BY MainItemId";
				
				var command = new SqlCommand(sqlCommand, connection);
				// The cutoff is computed in UTC, so it lines up only with Date values that are
				// also stored in UTC.
				command.Parameters.AddWithValue("@CutoffDate", DateTime.UtcNow.AddDays(-days));
				
				connection.Open();
				var result = new Dictionary<Guid, DateTime>();
				
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var itemId = reader.GetGuid(0);
						
						var lastModified = reader.GetDateTime(1);
						
						// GROUP BY already makes the ids unique, so the indexer never overwrites
						// an entry; it just avoids Add throwing if a key repeated.
						result[itemId] = lastModified;
					}
				}
				
				return result;
			}
		}
		
		// Supports filtering by item, language, version and session
		public IList<EditOperation> GetEditOperations(Guid? itemId, string language, int? version, Guid? sessionId, int? limit)
		{
			// Retries the filtered query up to three times on deadlock, waiting 50 ms and then 100
			// ms; every other SqlException is rethrown at once.
			int retryCount = 0;
			const int maxRetries = 3;
			
			while (true)
			{
				retryCount++;
				
				try
				{
					return GetEditOperationsInternal(itemId, language, version, sessionId, limit);
				}
				catch (SqlException ex)
				{
					// Check if it's a deadlock error (1205)
					if (ex.Number == 1205 && retryCount < maxRetries)
					{
						// Wait with an increasing delay before retrying
						System.Threading.Thread.Sleep(50 * retryCount);
						continue;
					}
					
					throw;
				}
			}
		}
		
		/// <summary>
		/// Builds the filtered query in two matching passes: the WHERE conditions first, then the
		/// parameters that those conditions reference. Both passes test the same conditions, and
		/// any new filter has to be added to both, or the SQL will name a parameter that was never
		/// supplied.
		/// </summary>
		private IList<EditOperation> GetEditOperationsInternal(Guid? itemId, string language, int? version, Guid? sessionId, int? limit)
		{
			using (var connection = new SqlConnection(this._connectionString))
			{
				// Default limit depends on the query type
				int queryLimit = limit ?? (sessionId != null ? 100 : 500);
				
				// Build the SQL query with all possible conditions
				string sqlCommand = "SELECT TOP (@Limit) * FROM [Ixrovik.EditOperations] WITH (NOLOCK)";
				
				// Add WHERE clauses based on provided parameters
				var whereConditions = new List<string>();
				
				// An item filter always brings a language filter with it. A version of null or
				// below 1 leaves versions open, so version 0 lists every version of that item in
				// that language.
				if (itemId != null)
				{
					whereConditions.Add("MainItemId = @ItemId");
					whereConditions.Add("MainItemLanguage = @Language");
					
					if (version != null && version.Value > 0)
					{
						whereConditions.Add("MainItemVersion = @Version");
					}
				}
				else if (!string.IsNullOrEmpty(language))
				{
					// Language-only filter (no item)
					whereConditions.Add("MainItemLanguage = @Language");
				}
				
				// The session filter combines with the item or language filter through AND.
				if (sessionId != null)
				{
					whereConditions.Add("SessionId = @SessionId");
				}
				
				// Append WHERE clause if we have conditions
				if (whereConditions.Count > 0)
				{
					// With no filters at all, the query returns the newest rows from the whole
					// table, up to the limit.
					sqlCommand += " WHERE " + string.Join(" AND ", whereConditions);
				}
				
				// Order by date descending (most recent first)
				sqlCommand += " ORDER BY Date DESC";
				
				var command = new SqlCommand(sqlCommand, connection);
				// Parameters mirror the conditions above one for one; the language is added as
				// given, in the same branch that added its condition.
				command.Parameters.AddWithValue("@Limit", queryLimit);
				
				if (itemId != null)
				{
					command.Parameters.AddWithValue("@ItemId", itemId.Value);
					command.Parameters.AddWithValue("@Language", language);
					
					if (version != null && version.Value > 0)
					{
						command.Parameters.AddWithValue("@Version", version.Value);
					}
				}
				else if (!string.IsNullOrEmpty(language))
				{
					command.Parameters.AddWithValue("@Language", language);
				}
				
				if (sessionId != null)
				{
					command.Parameters.AddWithValue("@SessionId", sessionId.Value);
				}
				
				connection.Open();
				var result = new List<EditOperation>();
				
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var op = this.ReadOp(reader);
						result.Add(op);
					}
				}
				
				return result;
			}
		}

		/// <summary>
		/// Returns a minimal set of fields for the edit history timeline.
		/// Dramatically smaller result set than GetEditOperations() because it omits the
		/// Parameters JSON column and derives UndoSupported using computed columns — no
		/// per-row DeserializeEditOperation() calls.
		/// </summary>
		public IList<EditOperation> GetEditOperationsLightweight(
			Guid? itemId, string language, int? version, Guid? sessionId, int? limit, string query = null)
		{
			// Retries the lightweight query up to three times on deadlock, waiting 50 ms and then
			// 100 ms.
			int retryCount = 0;
			const int maxRetries = 3;

			while (true)
			{
				retryCount++;
				try
				{
					return GetEditOperationsLightweightInternal(itemId, language, version, sessionId, limit, query);
				}
				catch (SqlException ex)
				{
					if (ex.Number == 1205 && retryCount < maxRetries)
					{
						System.Threading.Thread.Sleep(50 * retryCount);
						continue;
					}
					throw;
				}
			}
		}

		/// <summary>
		/// Escapes LIKE wildcards in user input.
		/// Characters like %, _ and [ have special meaning in SQL LIKE.
		/// </summary>
		private static string EscapeLikeContainsPattern(string value)
		{
			// Turns free text into a LIKE contains-pattern, using backslash as the escape
			// character to match ESCAPE '\' in the query. Blank input gives null, which switches
			// the text search off. Backslashes are doubled first so that the escapes added later
			// are not doubled again. For example, "50%_off" becomes "%50\%\_off%".
			if (string.IsNullOrWhiteSpace(value))
				return null;

			var escaped = value
				.Trim()
				.Replace("\\", "\\\\")
				.Replace("%", "\\%")
				.Replace("_", "\\_")
				.Replace("[", "\\[");

			return $"%{escaped}%";
		}

		/// <summary>
		/// Returns the same rows and filters as GetEditOperationsInternal, plus an optional text
		/// search, but without Parameters. Values that are needed from the JSON are pulled out in
		/// SQL as computed columns, and whether each row can be undone is decided from those
		/// columns.
		/// </summary>
		private IList<EditOperation> GetEditOperationsLightweightInternal(
			Guid? itemId, string language, int? version, Guid? sessionId, int? limit, string query)
		{
			using (var connection = new SqlConnection(this._connectionString))
			{
				// Same default limits as the full query: 100 for a session, otherwise 500.
				int queryLimit = limit ?? (sessionId != null ? 100 : 500);
				var searchPattern = EscapeLikeContainsPattern(query);

				// JSON_VALUE returns scalars only, and TRY_CONVERT gives NULL instead of an error
				// for non-numeric text. The Has* flags come out as 0 or 1: a snapshot string
				// counts only when it is non-empty, and a list counts only when JSON_QUERY returns
				// something other than NULL or "[]".
				string sqlCommand = @"
SELECT TOP (@Limit)
	[Id],
	[Type],
	[Username],
	[SessionId],
	[Date],
	[IsUndone],
	[UndoDate],
	[MainItemId],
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
	CreatedItemId = JSON_VALUE([Parameters], '$.CreatedItemId'),
	NewVersion = TRY_CONVERT(int, JSON_VALUE([Parameters], '$.NewVersion')),
	HasSerializedItems = CASE WHEN NULLIF(JSON_VALUE([Parameters], '$.SerializedItems'), '') IS NULL THEN 0 ELSE 1 END,
	HasSerializedVersionData = CASE WHEN NULLIF(JSON_VALUE([Parameters], '$.SerializedVersionData'), '') IS NULL THEN 0 ELSE 1 END,
	HasOriginalParentIds = CASE WHEN JSON_QUERY([Parameters], '$.OriginalParentIds') IS NULL OR JSON_QUERY([Parameters], '$.OriginalParentIds') = '[]' THEN 0 ELSE 1 END,
	HasCreatedItemIds = CASE WHEN JSON_QUERY([Parameters], '$.CreatedItemIds') IS NULL OR JSON_QUERY([Parameters], '$.CreatedItemIds') = '[]' THEN 0 ELSE 1 END
FROM [Ixrovik.EditOperations] WITH (NOLOCK)";

				var whereConditions = new List<string>();

				if (itemId != null)
				{
					whereConditions.Add("MainItemId = @ItemId");
					whereConditions.Add("MainItemLanguage = @Language");
					if (version != null && version.Value > 0)
						whereConditions.Add("MainItemVersion = @Version");
				}
				else if (!string.IsNullOrEmpty(language))
				{
					whereConditions.Add("MainItemLanguage = @Language");
				}

				if (sessionId != null)
					whereConditions.Add("SessionId = @SessionId");

				// The search term must appear in the path, title or description; this group is
				// combined through AND with the item, language and session filters.
				if (!string.IsNullOrEmpty(searchPattern))
				{
					whereConditions.Add(@"(
						MainItemPath LIKE @SearchPattern ESCAPE '\'
						OR Title LIKE @SearchPattern ESCAPE '\'
						OR Description LIKE @SearchPattern ESCAPE '\'
					)");
				}

				if (whereConditions.Count > 0)
					sqlCommand += " WHERE " + string.Join(" AND ", whereConditions);

				sqlCommand += " ORDER BY Date DESC";

				var command = new SqlCommand(sqlCommand, connection);
				command.Parameters.AddWithValue("@Limit", queryLimit);

				if (itemId != null)
				{
					command.Parameters.AddWithValue("@ItemId", itemId.Value);
					command.Parameters.AddWithValue("@Language", language);
					if (version != null && version.Value > 0)
						command.Parameters.AddWithValue("@Version", version.Value);
				}
				else if (!string.IsNullOrEmpty(language))
				{
					command.Parameters.AddWithValue("@Language", language);
				}

				if (sessionId != null)
					command.Parameters.AddWithValue("@SessionId", sessionId.Value);

				// The parameter is added under the same test as its condition, keeping the SQL and
				// the parameters in step.
				if (!string.IsNullOrEmpty(searchPattern))
					command.Parameters.AddWithValue("@SearchPattern", searchPattern);

				connection.Open();
				var result = new List<EditOperation>();

				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						// Every column is read with an explicit DBNull check and a default: Date
						// falls back to DateTime.MinValue and ExecutionStatus falls back to
						// "completed". The values that undo support needs are read later, only in
						// the branch that uses them.
						var op = new EditOperation
						{
							Id          = reader["Id"]?.ToString(),
							Type        = reader["Type"]?.ToString(),
							SessionId   = reader["SessionId"] != DBNull.Value
							              ? (reader["SessionId"] is Guid g ? g : Guid.Parse(reader["SessionId"].ToString()))
							              : Guid.Empty,
							Date        = reader["Date"]    == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(reader["Date"]),
							Undone      = reader["IsUndone"] != DBNull.Value && Convert.ToBoolean(reader["IsUndone"]),
							UndoDate    = reader["UndoDate"] != DBNull.Value ? Convert.ToDateTime(reader["UndoDate"]) : (DateTime?)null,
							Title       = reader["Title"]       == DBNull.Value ? null : reader["Title"]?.ToString(),
							Description = reader["Description"] == DBNull.Value ? null : reader["Description"]?.ToString(),
							Focus       = reader["Focus"]       == DBNull.Value ? null : reader["Focus"]?.ToString(),
							MainItemPath= reader["MainItemPath"]== DBNull.Value ? null : reader["MainItemPath"]?.ToString(),
							ToolCallId  = reader["ToolCallId"]  == DBNull.Value ? null : reader["ToolCallId"]?.ToString(),
							ExecutionStatus = reader["ExecutionStatus"] == DBNull.Value ? "completed" : reader["ExecutionStatus"]?.ToString(),
							StatusMessage = reader["StatusMessage"] == DBNull.Value ? null : reader["StatusMessage"]?.ToString(),
							Progress = reader["Progress"] == DBNull.Value ? (int?)null : Convert.ToInt32(reader["Progress"]),
							ErrorMessage = reader["ErrorMessage"] == DBNull.Value ? null : reader["ErrorMessage"]?.ToString()
						};

						string mainItemIdStr = reader["MainItemId"]?.ToString();
						string mainItemLanguage = reader["MainItemLanguage"]?.ToString();
						// A NULL version becomes 0.
						int mainItemVersion = reader["MainItemVersion"] == DBNull.Value ? 0 : Convert.ToInt32(reader["MainItemVersion"]);
						op.MainItem = new ItemDescriptor
						{
							Id = mainItemIdStr,
							Language = mainItemLanguage,
							Version = mainItemVersion
						};

						// AgentId is unboxed as a Guid, so the column must be a uniqueidentifier
						// when it is not NULL.
						Guid? agentId = reader["AgentId"] != DBNull.Value ? (Guid)reader["AgentId"] : (Guid?)null;
						op.User = new User
						{
							Name    = reader["Username"]?.ToString(),
							Ai      = reader["Ai"] != DBNull.Value && Convert.ToBoolean(reader["Ai"]),
							AgentId = agentId?.ToString()
						};

						// ── Computed undo-support ───────────────────────────────────
						// Derived entirely from the computed columns + the Type string.
						// No JSON deserialisation per row — this is the main speed win.
						op.UndoSupported = true;
						// Undo support starts out true and is only switched off by the checks
						// below, so any type not named there stays undoable.
						op.UndoNotSupportedReason = null;

						// The session check comes first: an operation without a session is
						// reported as not undoable, whatever its type.
						if (op.SessionId == Guid.Empty)
						{
							op.UndoSupported = false;
							op.UndoNotSupportedReason = "Not undoable: operation is not tied to an edit session.";
						}
						else if (string.Equals(op.Type, "publish-item", StringComparison.OrdinalIgnoreCase))
						{
							// This match ignores case, while the switch below compares type
							// strings exactly.
							op.UndoSupported = false;
							op.UndoNotSupportedReason = "Not undoable: publish operations cannot be reversed.";
						}
						else
						{
							string createdItemId  = reader["CreatedItemId"] == DBNull.Value ? null : reader["CreatedItemId"]?.ToString();
							int? newVersion       = reader["NewVersion"]    == DBNull.Value ? (int?)null : Convert.ToInt32(reader["NewVersion"]);
							bool hasSerItems      = reader["HasSerializedItems"]      != DBNull.Value && Convert.ToInt32(reader["HasSerializedItems"])      != 0;
							bool hasSerVersionData= reader["HasSerializedVersionData"] != DBNull.Value && Convert.ToInt32(reader["HasSerializedVersionData"]) != 0;
							bool hasOriginalParentIds = reader["HasOriginalParentIds"] != DBNull.Value && Convert.ToInt32(reader["HasOriginalParentIds"]) != 0;
							bool hasCreatedItemIds    = reader["HasCreatedItemIds"]    != DBNull.Value && Convert.ToInt32(reader["HasCreatedItemIds"])    != 0;
							Guid? opItemId        = reader["ItemId"] != DBNull.Value ? (Guid)reader["ItemId"] : (Guid?)null;

							// Each case requires the data that its undo would need: snapshots for
							// deletions, original parents for moves, created ids for copies and
							// creates, and the new version number for added versions.
							switch (op.Type)
							{
								case "delete-items":
									if (!hasSerItems)
									{
										op.UndoSupported = false;
										op.UndoNotSupportedReason = "Not undoable: item snapshot was not captured at delete time.";
									}
									break;
								case "remove-version":
									if (!hasSerVersionData)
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
									if (!hasCreatedItemIds)
									{
										op.UndoSupported = false;
										op.UndoNotSupportedReason = "Not undoable: created item IDs were not captured.";
									}
									break;
								case "create-item":
									// Both the CreatedItemId from the JSON and the promoted ItemId
									// column must be present, and ItemId must not be Guid.Empty.
									if (string.IsNullOrEmpty(createdItemId) || !opItemId.HasValue || opItemId.Value == Guid.Empty)
									{
										op.UndoSupported = false;
										op.UndoNotSupportedReason = "Not undoable: created item ID was not captured.";
									}
									break;
								case "add-version":
									// NewVersion must parse as an integer above 0. Text such as
									// "abc" becomes NULL through TRY_CONVERT, and 0 also fails, so
									// in both cases the row is reported as not undoable.
									if (!opItemId.HasValue || opItemId.Value == Guid.Empty || !newVersion.HasValue || newVersion.Value <= 0)
									{
										op.UndoSupported = false;
										op.UndoNotSupportedReason = "Not undoable: created version information was not captured.";
									}
									break;
							}
						}

						result.Add(op);
					}
				}

				return result;
			}
		}

		// ---------------------- Lock Management Methods ----------------------

		// Releases all field locks held by the given session
		public void ReleaseLocks(Guid sessionId)
		{
			// Deletes every lock row held by the session, whichever items and fields they cover;
			// releasing a session with no locks does nothing.
			using (var connection = new SqlConnection(this._connectionString))
			{
				connection.Open();
				var command = new SqlCommand("Delete FROM [Ixrovik.FieldLocks] WITH (ROWLOCK) WHERE SessionId = @SessionId", connection);
				command.Parameters.AddWithValue("@SessionId", sessionId);
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Tries to take the lock on one field of one item, language and version for a session, and
		/// reports who holds it. The check and the write run in one server-side batch and
		/// transaction. A free field is inserted with the session as holder; a field already held
		/// by the same session has its LockDate refreshed, and both count as acquired. A field held
		/// by another session is refused, and that session's id is returned. Nothing in this method
		/// expires old locks.
		/// </summary>
		public LockAcquisitionResult TryAcquireLock(ItemDescriptor item, Guid fieldId, Guid sessionId)
		{
			using (var connection = new SqlConnection(this._connectionString))
			{
				connection.Open();
								
				// UPDLOCK/HOLDLOCK on the SELECT keeps the check-and-insert safe within the transaction.
				string sql = @"
            BEGIN TRANSACTION;
            
            DECLARE @CurrentSessionId UNIQUEIDENTIFIER;
            SELECT @CurrentSessionId = [SessionId]
            FROM [dbo].[Ixrovik.FieldLocks] WITH (UPDLOCK, HOLDLOCK, ROWLOCK)
            WHERE [ItemId] = @ItemId AND [Language] = @Language AND [Version] = @Version AND [FieldId] = @FieldId;
            
            IF @CurrentSessionId IS NULL
            BEGIN
                INSERT INTO [dbo].[Ixrovik.FieldLocks] ([SessionId], [ItemId], [Language], [Version], [FieldId], [LockDate])
                VALUES (@SessionId, @ItemId, @Language, @Version, @FieldId, GETDATE())

                SELECT 1 as LockStatus, @SessionId as LockHolderSessionId
            END
            ELSE
            BEGIN
                IF @CurrentSessionId = @SessionId
                BEGIN
                    UPDATE [dbo].[Ixrovik.FieldLocks] WITH (ROWLOCK)
                    SET [LockDate] = GETDATE()
                    WHERE [ItemId] = @ItemId AND [Language] = @Language AND [Version] = @Version AND [FieldId] = @FieldId

                    SELECT 1 as LockStatus, @SessionId as LockHolderSessionId
                END
                ELSE
                BEGIN
                    SELECT 0 as LockStatus, @CurrentSessionId as LockHolderSessionId
                END
            END
            
            COMMIT TRANSACTION;";

				using (var command = new SqlCommand(sql, connection))
				{
					command.Parameters.AddWithValue("@SessionId", sessionId);
					// ItemDescriptor.Id is a string and is sent as text; SQL Server converts it to
					// match the ItemId column.
					command.Parameters.AddWithValue("@ItemId", item.Id);
					command.Parameters.AddWithValue("@Language", item.Language);
					command.Parameters.AddWithValue("@Version", item.Version);
					command.Parameters.AddWithValue("@FieldId", fieldId);

					using (var reader = command.ExecuteReader())
					{
						if (reader.Read())
						{
							// Every branch of the batch selects one row, with LockStatus 1 or 0
							// and the holder's session id.
							return new LockAcquisitionResult
							{
								LockAcquired = reader.GetInt32(reader.GetOrdinal("LockStatus")) == 1,
								LockHolderSessionId = reader.IsDBNull(reader.GetOrdinal("LockHolderSessionId")) ? 
									(Guid?)null : reader.GetGuid(reader.GetOrdinal("LockHolderSessionId"))
							};
						}
					}
				}
				
				// Reached only when the batch returned no row; it reports the lock as not
				// acquired, with no known holder.
				return new LockAcquisitionResult { LockAcquired = false, LockHolderSessionId = null };
			}
		}
		
		// Result class to return both lock status and holder information
		public class LockAcquisitionResult
		{
			/// <summary>
			/// True when the caller's session now holds the lock, either newly inserted or
			/// refreshed.
			/// </summary>
			public bool LockAcquired { get; set; }
			/// <summary>
			/// On success this is the caller's own session; on refusal it is the session that
			/// currently holds the lock.
			/// </summary>
			public Guid? LockHolderSessionId { get; set; }
		}

		/// <summary>
		/// Checks the schema and returns one message per missing table, or per table that lacks
		/// required columns. An empty list means that every table and column listed here was found.
		/// Tables are looked up by name alone in INFORMATION_SCHEMA, without a schema filter. Only
		/// the column names listed below are checked.
		/// </summary>
		public List<string> GetMissingTables()
		{
			var missingTables = new List<string>();

			using (var connection = new SqlConnection(_connectionString))
			{
				connection.Open();

				// Define required tables and their check queries
				var requiredTables = new Dictionary<string, List<string>>
				{
					{
						"Ixrovik.EditOperations", new List<string>
						{
							"Id", "SessionId", "Type", "Title", "Description", "MainItemId", 
							"MainItemLanguage", "MainItemVersion", "Parameters", "IsUndone", 
							"Username", "Ai", "AgentId", "Date", "UndoDate", "Focus", "ItemId", "FieldId"
						}
					},
					{
						"Ixrovik.FieldLocks", new List<string>
						{
							"SessionId", "ItemId", "Language", "Version", "FieldId", "LockDate"
						}
					},
				};

				// One query checks each table and one query checks each column, all on the same
				// open connection.
				foreach (var tableEntry in requiredTables)
				{
					string tableName = tableEntry.Key;
					List<string> requiredColumns = tableEntry.Value;
					bool tableExists = false;

					// Check if table exists
					using (var command = new SqlCommand(
						"SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @TableName", connection))
					{
						command.Parameters.AddWithValue("@TableName", tableName);
						// COUNT(*) comes back as an int, so the unboxing cast matches the scalar
						// type.
						tableExists = (int)command.ExecuteScalar() > 0;
					}

					if (!tableExists)
					{
						missingTables.Add("Table missing: " + tableName);
					}
					else
					{
						// Verify required columns exist
						var missingColumns = new List<string>();

						foreach (var columnName in requiredColumns)
						{
							using (var command = new SqlCommand(
								"SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @TableName AND COLUMN_NAME = @ColumnName", 
								connection))
							{
								command.Parameters.AddWithValue("@TableName", tableName);
								command.Parameters.AddWithValue("@ColumnName", columnName);
								bool columnExists = (int)command.ExecuteScalar() > 0;

								if (!columnExists)
								{
									missingColumns.Add(columnName);
								}
							}
						}

						if (missingColumns.Count > 0)
						{
							// All missing columns of a table are reported together in a single
							// message.
							missingTables.Add("Table missing columns: " + tableName + 
								" (missing columns: " + string.Join(", ", missingColumns) + ")");
						}
					}
				}
			}

			return missingTables;
		}

		// Methods to support async operations
		
		// Get operations currently in progress for a user
		public IList<EditOperation> GetRunningOperations(string userName)
		{
			// Returns the full operations started by a user that are still marked executing, dated
			// within the last 15 minutes of UTC time, and limited to five long-running operation
			// types, newest first. Older executing rows are left out, so an operation that stopped
			// updating drops off this list after 15 minutes.
			using (var connection = new SqlConnection(this._connectionString))
			{
				var sql = @"SELECT * FROM [Ixrovik.EditOperations] 
				            WHERE Username = @Username 
				            AND ExecutionStatus = 'executing'
				            AND Date > @RecentDate 
				            AND Type IN ('delete-items', 'import-items', 'copy-items', 'move-items', 'create-item')
				            ORDER BY Date DESC";
				
				var command = new SqlCommand(sql, connection);
				command.Parameters.AddWithValue("@Username", userName);
				command.Parameters.AddWithValue("@RecentDate", DateTime.UtcNow.AddMinutes(-15));
				
				connection.Open();
				var result = new List<EditOperation>();
				
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						result.Add(this.ReadOp(reader));
					}
				}
				
				return result;
			}
		}
		
		// Update execution status of an operation
		public void UpdateExecutionStatus(string operationId, string status, string message, int? progress, string errorMessage = null)
		{
			// Works as a read-modify-write: the whole operation is loaded, the status fields are
			// changed, and everything is written back. An unknown id returns silently without
			// changing anything.
			var operation = this.GetEditOperation(operationId);
			if (operation == null) return;

			operation.ExecutionStatus = status;
			operation.StatusMessage = message;
			operation.Progress = progress;
			operation.ErrorMessage = errorMessage;

			// Set execution start time when transitioning to executing
			if (status == "executing" && !operation.ExecutionStarted.HasValue)
			{
				operation.ExecutionStarted = DateTime.UtcNow;
			}
			
			// Set execution completion time when operation completes or fails
			if (status == "completed" || status == "failed")
			{
				operation.ExecutionCompleted = DateTime.UtcNow;
			}
			
			// The status travels both in its column and in the JSON, and UpdateEditOperation's
			// deadlock retry applies here too.
			this.UpdateEditOperation(operation);
		}
		
		// Get impact analysis for external changes after a specific operation
		public OperationImpactResult GetExternalOperationsImpact(EditOperation operation, Guid currentSessionId, string currentUsername, List<Guid> affectedItemIds, int sampleLimit = 5)
		{
			// Finds later edits by other users and sessions that touch any of the affected items,
			// either as ItemId or as MainItemId, ignoring undone operations. It runs up to three
			// queries: a count, then the distinct users, then a sample of the newest operations.
			// It stops early when the list is empty or the count is zero, returning a result with
			// HasExternalChanges false.
			var result = new OperationImpactResult();
			
			if (affectedItemIds == null || affectedItemIds.Count == 0)
				return result;
			
			using (var connection = new SqlConnection(this._connectionString))
			{
				connection.Open();
				
				// Build parameterized IN clause for affected item IDs
				var paramNames = new List<string>();
				// This command is never executed; it only gathers one parameter per item id, named
				// @ItemId0, @ItemId1 and so on. For three ids the IN list is "@ItemId0, @ItemId1,
				// @ItemId2", and it is used twice in each query.
				var itemIdCommand = new SqlCommand();
				
				for (int i = 0; i < affectedItemIds.Count; i++)
				{
					var paramName = $"@ItemId{i}";
					paramNames.Add(paramName);
					itemIdCommand.Parameters.AddWithValue(paramName, affectedItemIds[i]);
				}
				
				var itemIdsInClause = string.Join(", ", paramNames);
				
				// Count query
				var countSql = @"
					SELECT 
						COUNT(*) as TotalCount,
						COUNT(DISTINCT Username) as UniqueUsers
					FROM [Ixrovik.EditOperations] WITH (NOLOCK)
					WHERE Date > @OperationDate
						AND IsUndone = 0
						AND SessionId != @CurrentSessionId
						AND Username != @CurrentUsername
						AND (ItemId IN (" + itemIdsInClause + @") OR MainItemId IN (" + itemIdsInClause + "))";
				
				var countCommand = new SqlCommand(countSql, connection);
				// The parameters are copied by name and value instead of being moved, because a
				// SqlParameter object cannot belong to two commands' collections at once.
				foreach (var pair in itemIdCommand.Parameters)
				{
					countCommand.Parameters.AddWithValue(((SqlParameter)pair).ParameterName, ((SqlParameter)pair).Value);
				}
				countCommand.Parameters.AddWithValue("@OperationDate", operation.Date);
				countCommand.Parameters.AddWithValue("@CurrentSessionId", currentSessionId);
				// A null username becomes an empty string, so the not-equal comparison still
				// receives a value.
				countCommand.Parameters.AddWithValue("@CurrentUsername", currentUsername ?? string.Empty);
				
				using (var countReader = countCommand.ExecuteReader())
				{
					if (countReader.Read())
					{
						// Only TotalCount is used; the UniqueUsers column is read by nobody, and
						// the user names come from the separate query below.
						result.ExternalChangesCount = countReader.GetInt32(0); // TotalCount
						result.HasExternalChanges = result.ExternalChangesCount > 0;
					}
				}
				
				// Avoids the user and sample queries when there is nothing to report.
				if (!result.HasExternalChanges)
					return result;
				
				// Get unique external users
				var usersSql = @"
					SELECT DISTINCT Username
					FROM [Ixrovik.EditOperations] WITH (NOLOCK)
					WHERE Date > @OperationDate
						AND IsUndone = 0
						AND SessionId != @CurrentSessionId
						AND Username != @CurrentUsername
						AND (ItemId IN (" + itemIdsInClause + @") OR MainItemId IN (" + itemIdsInClause + "))";
				
				var usersCommand = new SqlCommand(usersSql, connection);
				foreach (var param in itemIdCommand.Parameters)
				{
					usersCommand.Parameters.AddWithValue(((SqlParameter)param).ParameterName, ((SqlParameter)param).Value);
				}
				usersCommand.Parameters.AddWithValue("@OperationDate", operation.Date);
				usersCommand.Parameters.AddWithValue("@CurrentSessionId", currentSessionId);
				usersCommand.Parameters.AddWithValue("@CurrentUsername", currentUsername ?? string.Empty);
				
				using (var usersReader = usersCommand.ExecuteReader())
				{
					while (usersReader.Read())
					{
						result.ExternalUsers.Add(usersReader.GetString(0));
					}
				}
				
				// Get sample operations
				var sampleSql = @"
					SELECT TOP (@Limit) *
					FROM [Ixrovik.EditOperations]
					WHERE Date > @OperationDate
						AND IsUndone = 0
						AND SessionId != @CurrentSessionId
						AND Username != @CurrentUsername
						AND (ItemId IN (" + itemIdsInClause + @") OR MainItemId IN (" + itemIdsInClause + @"))
					ORDER BY Date DESC";
				
				// The sample uses SELECT * so that ReadOp can rebuild full operations; sampleLimit
				// caps how many rows are returned, newest first.
				var sampleCommand = new SqlCommand(sampleSql, connection);
				foreach (var param in itemIdCommand.Parameters)
				{
					sampleCommand.Parameters.AddWithValue(((SqlParameter)param).ParameterName, ((SqlParameter)param).Value);
				}
				sampleCommand.Parameters.AddWithValue("@OperationDate", operation.Date);
				sampleCommand.Parameters.AddWithValue("@CurrentSessionId", currentSessionId);
				sampleCommand.Parameters.AddWithValue("@CurrentUsername", currentUsername ?? string.Empty);
				sampleCommand.Parameters.AddWithValue("@Limit", sampleLimit);
				
				using (var sampleReader = sampleCommand.ExecuteReader())
				{
					while (sampleReader.Read())
					{
						var sampleOp = this.ReadOp(sampleReader);
						result.SampleOperations.Add(sampleOp);
					}
				}
			}
			
			return result;
		}
		
		// Result class for impact analysis
		public class OperationImpactResult
		{
			/// <summary>
			/// True exactly when ExternalChangesCount is above zero.
			/// </summary>
			public bool HasExternalChanges { get; set; }
			public int ExternalChangesCount { get; set; }
			/// <summary>
			/// Initialized to empty lists, so callers receive empty collections rather than null
			/// when the method returns early.
			/// </summary>
			public List<string> ExternalUsers { get; set; } = new List<string>();
			public List<EditOperation> SampleOperations { get; set; } = new List<EditOperation>();
		}
	}	
}
