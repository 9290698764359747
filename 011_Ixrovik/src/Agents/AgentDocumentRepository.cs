/*
 * Stores and reads documents attached to agents in the SQL Server table
 * [dbo].[Ixrovik.Agents.Documents], opening a new connection for each public call. Writes that
 * count against an agent's written-bytes quota take an exclusive per-agent application lock inside
 * a transaction. Under that lock they sum the sizes of existing agent-written rows and only then
 * decide whether to write. Reads return either full rows, with content and extracted text, or
 * metadata only. After an add, update or delete succeeds, an optional callback receives the agent
 * id and a reason string, and any failure it raises is only logged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Ixrovik.Models;
using Ixrovik.Services;

namespace Ixrovik.Agents
{
	public class AgentDocumentRepository : IAgentDocumentRepository
	{
		private const string MetadataColumns = "Id, AgentId, FileName, FileSize, ContentType, UploadedBy, UploadedDate, Source, Title, UpdatedDate, Revision";
		private const string AllColumns = MetadataColumns + ", FileContent, ExtractedText";

		private readonly string _connectionString;
		private readonly ITraceLog _traceLog;
		/// <summary>
		/// Optional callback that receives the agent id and one of "document-added",
		/// "document-updated" or "document-deleted"; when null, no notification is sent.
		/// </summary>
		private readonly Func<Guid, string, Task> _notifyDocumentsChanged;

		/// <summary>
		/// Overloads without a connection string take it from IxrovikConnectionStringResolver, and
		/// overloads without a callback pass null; all of them end in the four-argument
		/// constructor.
		/// </summary>
		public AgentDocumentRepository(ITraceLog traceLog)
			: this(traceLog, (Func<Guid, string, Task>)null)
		{
		}

		public AgentDocumentRepository(ITraceLog traceLog, Func<Guid, string, Task> notifyDocumentsChanged)
			: this(IxrovikConnectionStringResolver.GetConnectionString(), traceLog, notifyDocumentsChanged)
		{
		}

		public AgentDocumentRepository(string connectionString, ITraceLog traceLog)
			: this(connectionString, traceLog, (Func<Guid, string, Task>)null)
		{
		}

		/// <summary>
		/// A resolved connection string that is null or whitespace fails here with
		/// InvalidOperationException rather than at the first query; traceLog is required because
		/// every method logs through it.
		/// </summary>
		public AgentDocumentRepository(string connectionString, ITraceLog traceLog, Func<Guid, string, Task> notifyDocumentsChanged)
		{
			if (string.IsNullOrWhiteSpace(connectionString))
			{
				throw new InvalidOperationException("Ixrovik database connection string not found");
			}

			_connectionString = connectionString;
			_traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
			_notifyDocumentsChanged = notifyDocumentsChanged;
		}

		/// <summary>
		/// Plain insert with no transaction and no quota check. Prepare fills in missing defaults
		/// on the caller's object, which is returned with them set. Errors are logged and rethrown,
		/// but a failing notification does not fail the add.
		/// </summary>
		public async Task<AgentDocument> AddDocumentAsync(AgentDocument document)
		{
			try
			{
				Prepare(document);

				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					await InsertAsync(connection, null, document);
				}

				_traceLog.Info<AgentDocumentRepository>($"Added document {document.Id} to agent {document.AgentId}");
				await NotifyDocumentsChangedAsync(document.AgentId, "document-added");
				return document;
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentDocumentRepository>($"Error adding document to agent {document.AgentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Prepare runs first, then Source is forced to "agent" whatever the caller set, so this
		/// row counts in WrittenBytesAsync. Returns null instead of inserting when the quota would
		/// be exceeded. Example with a 1000-byte limit: 900 existing plus 100 new equals 1000 and
		/// is inserted; 900 plus 200 is 1100 and returns null.
		/// </summary>
		public async Task<AgentDocument> AddWrittenDocumentAsync(AgentDocument document, long maxAgentWrittenBytes)
		{
			try
			{
				Prepare(document);
				document.Source = "agent";

				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					using (var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
					{
						// Serialize all document writes for the agent, so the quota check and insert are atomic.
						await LockAgentAsync(connection, transaction, document.AgentId);

						// Guid.Empty excludes no row created through Prepare, which always gives a
						// non-empty Id, so the sum covers the agent's written documents.
						var writtenBytes = await WrittenBytesAsync(connection, transaction, document.AgentId, Guid.Empty);
						if ((writtenBytes + document.FileSize) > maxAgentWrittenBytes)
						{
							// The applock is owned by the transaction, so rolling back also
							// releases it for the next writer of this agent.
							transaction.Rollback();
							return null;
						}

						await InsertAsync(connection, transaction, document);
						transaction.Commit();
					}
				}

				_traceLog.Info<AgentDocumentRepository>($"Added written document {document.Id} to agent {document.AgentId}");
				await NotifyDocumentsChangedAsync(document.AgentId, "document-added");
				return document;
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentDocumentRepository>($"Error adding a written document to agent {document.AgentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Mutates the caller's document in place. FileSize is derived only when it is zero or
		/// negative and content is present: 2048 bytes of content with FileSize 0 gives 2048, while
		/// a positive FileSize the caller supplied is kept as is. UploadedDate defaults to UTC now,
		/// and Source defaults to "upload".
		/// </summary>
		private static void Prepare(AgentDocument document)
		{
			if (document.Id == Guid.Empty)
			{
				document.Id = Guid.NewGuid();
			}

			if (document.UploadedDate == default(DateTime))
			{
				document.UploadedDate = DateTime.UtcNow;
			}

			if (document.FileContent != null && document.FileSize <= 0)
			{
				document.FileSize = document.FileContent.Length;
			}

			if (string.IsNullOrWhiteSpace(document.Source))
			{
				document.Source = "upload";
			}
		}

		/// <summary>
		/// UpdatedDate and Revision are not in the column list, so new rows get whatever the table
		/// defines for them. Nullable values go as DBNull, and size -1 declares varbinary(max) and
		/// nvarchar(max) for the content and text.
		/// </summary>
		private static async Task InsertAsync(SqlConnection connection, SqlTransaction transaction, AgentDocument document)
		{
			using (var command = new SqlCommand(@"
				INSERT INTO [dbo].[Ixrovik.Agents.Documents]
				(Id, AgentId, FileName, FileSize, ContentType, FileContent, ExtractedText, UploadedBy, UploadedDate, Source, Title)
				VALUES
				(@Id, @AgentId, @FileName, @FileSize, @ContentType, @FileContent, @ExtractedText, @UploadedBy, @UploadedDate, @Source, @Title)", connection, transaction))
			{
				command.Parameters.AddWithValue("@Id", document.Id);
				command.Parameters.AddWithValue("@AgentId", document.AgentId);
				command.Parameters.AddWithValue("@FileName", document.FileName);
				command.Parameters.AddWithValue("@FileSize", document.FileSize);
				command.Parameters.AddWithValue("@ContentType", document.ContentType ?? (object)DBNull.Value);
				command.Parameters.Add(new SqlParameter("@FileContent", SqlDbType.VarBinary, -1) { Value = document.FileContent ?? (object)DBNull.Value });
				command.Parameters.Add(new SqlParameter("@ExtractedText", SqlDbType.NVarChar, -1) { Value = document.ExtractedText ?? (object)DBNull.Value });
				command.Parameters.AddWithValue("@UploadedBy", document.UploadedBy);
				command.Parameters.AddWithValue("@UploadedDate", document.UploadedDate);
				command.Parameters.Add(new SqlParameter("@Source", SqlDbType.NVarChar, 16) { Value = document.Source });
				command.Parameters.Add(new SqlParameter("@Title", SqlDbType.NVarChar, 400) { Value = document.Title ?? (object)DBNull.Value });

				await command.ExecuteNonQueryAsync();
			}
		}

		// Serializes concurrent writes per agent. The lock lives for the transaction, so the quota check and
		// insert are atomic across requests.
		private static async Task LockAgentAsync(SqlConnection connection, SqlTransaction transaction, Guid agentId)
		{
			// sp_getapplock returns a negative code when it cannot get the lock within 15000 ms,
			// and THROW turns that into a SqlException. The caller's catch then logs it and
			// rethrows, and disposing the transaction undoes any partial work. The resource name
			// uses the hyphenated "D" GUID format, so each agent has its own lock.
			using (var command = new SqlCommand(@"
				DECLARE @result int;
				EXEC @result = sp_getapplock @Resource = @Resource, @LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = 15000;
				IF @result < 0 THROW 51115, 'The agent''s documents are busy; try again.', 1;", connection, transaction))
			{
				command.Parameters.Add(new SqlParameter("@Resource", SqlDbType.NVarChar, 255)
				{
					Value = "Ixrovik.Agents.Documents:" + agentId.ToString("D")
				});

				await command.ExecuteNonQueryAsync();
			}
		}

		/// <summary>
		/// Totals FileSize over rows with Source 'agent' for the agent, leaving out the row whose
		/// Id equals except; ISNULL yields 0 when no rows match. The update path passes the
		/// document's own id so that its old size is not counted. For example, other written
		/// documents of 700 bytes report 700 even if this document currently holds 300.
		/// </summary>
		private static async Task<long> WrittenBytesAsync(SqlConnection connection, SqlTransaction transaction, Guid agentId, Guid except)
		{
			using (var command = new SqlCommand(@"
				SELECT ISNULL(SUM(FileSize), 0)
				FROM [dbo].[Ixrovik.Agents.Documents]
				WHERE AgentId = @AgentId AND Source = N'agent' AND Id <> @Except", connection, transaction))
			{
				command.Parameters.AddWithValue("@AgentId", agentId);
				command.Parameters.AddWithValue("@Except", except);

				var result = await command.ExecuteScalarAsync();
				return (result != null && result != DBNull.Value) ? Convert.ToInt64(result) : 0L;
			}
		}

		/// <summary>
		/// Swallows any exception from the callback and logs only its message as a warning, so a
		/// committed write is still reported as successful.
		/// </summary>
		private async Task NotifyDocumentsChangedAsync(Guid agentId, string reason)
		{
			if (_notifyDocumentsChanged == null)
			{
				return;
			}

			try
			{
				await _notifyDocumentsChanged(agentId, reason);
			}
			catch (Exception ex)
			{
				_traceLog.Warn<AgentDocumentRepository>($"Failed to send documents-changed notification for agent {agentId}: {ex.Message}");
			}
		}

		/// <summary>
		/// Returns full rows, including content, newest upload first; NOLOCK means this read does
		/// not wait for writers' row locks.
		/// </summary>
		public async Task<List<AgentDocument>> GetDocumentsForAgentAsync(Guid agentId)
		{
			try
			{
				var documents = new List<AgentDocument>();

				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					using (var command = new SqlCommand(@"
					SELECT Id, AgentId, FileName, FileSize, ContentType, UploadedBy, UploadedDate, Source, Title, UpdatedDate, Revision, FileContent, ExtractedText
					FROM [dbo].[Ixrovik.Agents.Documents] WITH (NOLOCK)
					WHERE AgentId = @AgentId
					ORDER BY UploadedDate DESC", connection))
					{
						command.Parameters.AddWithValue("@AgentId", agentId);

						using (var reader = await command.ExecuteReaderAsync())
						{
							while (await reader.ReadAsync())
							{
								documents.Add(MapDocumentFromReader(reader));
							}
						}
					}
				}

				return documents;
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentDocumentRepository>($"Error getting documents for agent {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Same query and order as GetDocumentsForAgentAsync but without the two large columns, so
		/// FileContent and ExtractedText stay null on the results.
		/// </summary>
		public async Task<List<AgentDocument>> GetDocumentMetadataForAgentAsync(Guid agentId)
		{
			try
			{
				var documents = new List<AgentDocument>();

				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					using (var command = new SqlCommand(@"
					SELECT Id, AgentId, FileName, FileSize, ContentType, UploadedBy, UploadedDate, Source, Title, UpdatedDate, Revision
					FROM [dbo].[Ixrovik.Agents.Documents] WITH (NOLOCK)
					WHERE AgentId = @AgentId
					ORDER BY UploadedDate DESC", connection))
					{
						command.Parameters.AddWithValue("@AgentId", agentId);

						using (var reader = await command.ExecuteReaderAsync())
						{
							while (await reader.ReadAsync())
							{
								documents.Add(MapDocumentMetadataFromReader(reader));
							}
						}
					}
				}

				return documents;
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentDocumentRepository>($"Error getting document metadata for agent {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// SELECT TOP 1 1 yields 1 when any row exists and no row otherwise, which
		/// ExecuteScalarAsync returns as null, giving false.
		/// </summary>
		public async Task<bool> HasDocumentsForAgentAsync(Guid agentId)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					using (var command = new SqlCommand(@"
					SELECT TOP 1 1
					FROM [dbo].[Ixrovik.Agents.Documents] WITH (NOLOCK)
					WHERE AgentId = @AgentId", connection))
					{
						command.Parameters.AddWithValue("@AgentId", agentId);

						var result = await command.ExecuteScalarAsync();

						return result != null && result != DBNull.Value;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentDocumentRepository>($"Error checking documents for agent {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Returns null when no row has this id.
		/// </summary>
		public async Task<AgentDocument> GetDocumentByIdAsync(Guid documentId)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					using (var command = new SqlCommand(@"
					SELECT Id, AgentId, FileName, FileSize, ContentType, UploadedBy, UploadedDate, Source, Title, UpdatedDate, Revision, FileContent, ExtractedText
					FROM [dbo].[Ixrovik.Agents.Documents] WITH (NOLOCK)
					WHERE Id = @Id", connection))
					{
						command.Parameters.AddWithValue("@Id", documentId);

						using (var reader = await command.ExecuteReaderAsync())
						{
							if (await reader.ReadAsync())
							{
								return MapDocumentFromReader(reader);
							}
						}
					}
				}

				return null;
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentDocumentRepository>($"Error getting document {documentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Synchronous metadata-only lookup by id; returns null when the row is absent.
		/// </summary>
		public AgentDocument GetDocumentMetadataById(Guid documentId)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					connection.Open();

					using (var command = new SqlCommand(@"
					SELECT Id, AgentId, FileName, FileSize, ContentType, UploadedBy, UploadedDate, Source, Title, UpdatedDate, Revision
					FROM [dbo].[Ixrovik.Agents.Documents] WITH (NOLOCK)
					WHERE Id = @Id", connection))
					{
						command.Parameters.AddWithValue("@Id", documentId);

						using (var reader = command.ExecuteReader())
						{
							if (reader.Read())
							{
								return MapDocumentMetadataFromReader(reader);
							}
						}
					}
				}

				return null;
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentDocumentRepository>($"Error getting document metadata {documentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// The change callback receives the current full document and the bytes used by the agent's
		/// other written documents, and returns the new content, text and title, or null to cancel.
		/// The method returns null when the document is missing, has vanished or the change is
		/// cancelled; otherwise it returns the updated document.
		/// </summary>
		public async Task<AgentDocument> UpdateDocumentContentAsync(Guid documentId, Func<AgentDocument, long, AgentDocumentContentChange> change)
		{
			if (change == null)
			{
				throw new ArgumentNullException(nameof(change));
			}

			try
			{
				AgentDocument updated;

				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					// Find the owning agent first; the lock must be taken before reading the current content,
					// so the size check and update are atomic against other writes.
					Guid agentId;
					// This lookup runs before the transaction and takes no lock; it only finds
					// which agent's lock to acquire.
					using (var command = new SqlCommand("SELECT AgentId FROM [dbo].[Ixrovik.Agents.Documents] WHERE Id = @Id", connection))
					{
						command.Parameters.AddWithValue("@Id", documentId);

						var result = await command.ExecuteScalarAsync();
						if (result == null || result == DBNull.Value)
						{
							return null;
						}

						agentId = (Guid)result;
					}

					using (var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
					{
						await LockAgentAsync(connection, transaction, agentId);

						AgentDocument current = null;

						// UPDLOCK with ROWLOCK keeps an update lock on this row until commit, so
						// the content handed to the callback cannot change before the UPDATE.
						using (var command = new SqlCommand(@"
					SELECT Id, AgentId, FileName, FileSize, ContentType, UploadedBy, UploadedDate, Source, Title, UpdatedDate, Revision, FileContent, ExtractedText
					FROM [dbo].[Ixrovik.Agents.Documents] WITH (UPDLOCK, ROWLOCK)
					WHERE Id = @Id", connection, transaction))
						{
							command.Parameters.AddWithValue("@Id", documentId);

							using (var reader = await command.ExecuteReaderAsync())
							{
								if (await reader.ReadAsync())
								{
									current = MapDocumentFromReader(reader);
								}
							}
						}

						// If the row was deleted between the agent lookup and the lock, current is
						// null, the callback is never called, and the method returns null.
						var writtenBytes = current == null ? 0L : await WrittenBytesAsync(connection, transaction, agentId, documentId);
						var next = current == null ? null : change(current, writtenBytes);

						if (next == null)
						{
							transaction.Rollback();
							return null;
						}

						// A null FileContent from the change is stored as an empty array, and
						// FileSize is always recomputed from the stored bytes; 512 bytes of new
						// content gives FileSize 512, whatever the change reported.
						var content = next.FileContent ?? Array.Empty<byte>();
						var now = DateTime.UtcNow;
						int revision;

						// OUTPUT inserted.Revision returns the incremented revision in the same
						// statement, for example 3 becoming 4, with no second read. Source is not
						// touched, so a document keeps its quota category.
						using (var command = new SqlCommand(@"
					UPDATE [dbo].[Ixrovik.Agents.Documents]
					SET FileContent = @FileContent, FileSize = @FileSize, ExtractedText = @ExtractedText, Title = @Title,
						UpdatedDate = @UpdatedDate, Revision = Revision + 1
					OUTPUT inserted.Revision
					WHERE Id = @Id", connection, transaction))
						{
							command.Parameters.AddWithValue("@Id", documentId);
							command.Parameters.Add(new SqlParameter("@FileContent", SqlDbType.VarBinary, -1) { Value = content });
							command.Parameters.AddWithValue("@FileSize", (long)content.Length);
							command.Parameters.Add(new SqlParameter("@ExtractedText", SqlDbType.NVarChar, -1) { Value = next.ExtractedText ?? (object)DBNull.Value });
							command.Parameters.Add(new SqlParameter("@Title", SqlDbType.NVarChar, 400) { Value = next.Title ?? (object)DBNull.Value });
							command.Parameters.AddWithValue("@UpdatedDate", now);

							revision = Convert.ToInt32(await command.ExecuteScalarAsync());
						}

						transaction.Commit();

						// After commit, the row read earlier is brought in line with what was
						// written and returned to the caller.
						current.FileContent = content;
						current.FileSize = content.Length;
						current.ExtractedText = next.ExtractedText;
						current.Title = next.Title;
						current.UpdatedDate = now;
						current.Revision = revision;

						updated = current;
					}
				}

				// Logging and notification happen after the connection is disposed and only on the
				// success path.
				_traceLog.Info<AgentDocumentRepository>($"Updated document {documentId} of agent {updated.AgentId} to revision {updated.Revision}");
				await NotifyDocumentsChangedAsync(updated.AgentId, "document-updated");
				return updated;
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentDocumentRepository>($"Error updating document {documentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// The full row is read first on a separate connection only to learn AgentId for the
		/// notification. A notification is sent only when that read found the row and the DELETE
		/// removed at least one row.
		/// </summary>
		public async Task<bool> DeleteDocumentAsync(Guid documentId)
		{
			try
			{
				var existing = await GetDocumentByIdAsync(documentId);

				bool deleted;

				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					using (var command = new SqlCommand("DELETE FROM [dbo].[Ixrovik.Agents.Documents] WHERE Id = @Id", connection))
					{
						command.Parameters.AddWithValue("@Id", documentId);

						var result = await command.ExecuteNonQueryAsync();
						deleted = result > 0;
					}
				}

				if (deleted && existing != null)
				{
					await NotifyDocumentsChangedAsync(existing.AgentId, "document-deleted");
				}

				return deleted;
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentDocumentRepository>($"Error deleting document {documentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Totals FileSize over all of the agent's rows whatever their Source, unlike
		/// WrittenBytesAsync, which counts only 'agent' rows; returns 0 when there are none.
		/// </summary>
		public async Task<long> GetTotalSizeForAgentAsync(Guid agentId)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					using (var command = new SqlCommand(@"
					SELECT ISNULL(SUM(FileSize), 0)
					FROM [dbo].[Ixrovik.Agents.Documents] WITH (NOLOCK)
					WHERE AgentId = @AgentId", connection))
					{
						command.Parameters.AddWithValue("@AgentId", agentId);

						var result = await command.ExecuteScalarAsync();
						return (result != null && result != DBNull.Value) ? Convert.ToInt64(result) : 0;
					}
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<AgentDocumentRepository>($"Error getting total size for agent {agentId}", ex);
				throw;
			}
		}

		/// <summary>
		/// Builds on the metadata mapping, so the reader must also include the FileContent and
		/// ExtractedText columns.
		/// </summary>
		private static AgentDocument MapDocumentFromReader(SqlDataReader reader)
		{
			var document = MapDocumentMetadataFromReader(reader);

			document.FileContent = reader["FileContent"] == DBNull.Value ? null : (byte[])reader["FileContent"];
			document.ExtractedText = reader["ExtractedText"] == DBNull.Value ? null : (string)reader["ExtractedText"];

			return document;
		}

		/// <summary>
		/// The direct casts expect Id, AgentId, FileName, a bigint FileSize, UploadedBy and
		/// UploadedDate to be non-null. A null Source reads as "upload", matching Prepare's
		/// default, and a null Revision reads as 0.
		/// </summary>
		private static AgentDocument MapDocumentMetadataFromReader(SqlDataReader reader)
		{
			var document = new AgentDocument
			{
				Id = (Guid)reader["Id"],
				AgentId = (Guid)reader["AgentId"],
				FileName = (string)reader["FileName"],
				FileSize = (long)reader["FileSize"]
			};

			document.ContentType = reader["ContentType"] == DBNull.Value ? null : (string)reader["ContentType"];
			document.UploadedBy = (string)reader["UploadedBy"];
			document.UploadedDate = (DateTime)reader["UploadedDate"];
			document.Source = reader["Source"] == DBNull.Value ? "upload" : (string)reader["Source"];
			document.Title = reader["Title"] == DBNull.Value ? null : (string)reader["Title"];
			document.UpdatedDate = reader["UpdatedDate"] == DBNull.Value ? null : (DateTime?)reader["UpdatedDate"];
			document.Revision = reader["Revision"] == DBNull.Value ? 0 : (int)reader["Revision"];

			return document;
		}
	}
}
