/*
 * Stores and reads agent documents as rows of one SQL Server table, opening and disposing a fresh
 * connection in every call, so the only state kept is a connection string and a trace log.
 * AddDocumentAsync fills in a missing Id, upload time and file size before inserting. The read
 * methods turn each row into an AgentDocument through MapDocumentFromReader. Per-agent queries
 * filter on AgentId, while lookup and delete work on the document Id. Every public method logs a
 * failure and then rethrows it, so callers still receive the original exception.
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
	/// <summary>
	/// Repository for managing agent documents in the Ixrovik.Agents.Documents SQL table
	/// </summary>
	public class AgentDocumentRepository : IAgentDocumentRepository
	{
		/// <summary>
		/// Fixed at construction; each method builds its own SqlConnection from it, so no
		/// connection is shared between calls.
		/// </summary>
		private readonly string _connectionString;
		private readonly ITraceLog _traceLog;

		public AgentDocumentRepository(ITraceLog traceLog)
		{
			// Reads the connection string named "master" from configuration; a null or empty value
			// stops construction instead of failing later on the first query.
			_connectionString = Sitecore.Configuration.Settings.GetConnectionString("master");
			if (string.IsNullOrEmpty(_connectionString))
				throw new InvalidOperationException("Master database connection string not found");
			_traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
		}

		public AgentDocumentRepository(string connectionString, ITraceLog traceLog)
		{
			// Only null is rejected here, unlike the other constructor, which also rejects an
			// empty string.
			_connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
			_traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
		}

		/// <summary>
		/// Adds a document to an agent
		/// </summary>
		public async Task<AgentDocument> AddDocumentAsync(AgentDocument document)
		{
			try
			{
				// Defaults are written onto the caller's object, which is also the instance
				// returned, so the caller sees the generated Id, date and size afterwards.
				if (document.Id == Guid.Empty)
					document.Id = Guid.NewGuid();

				// A default DateTime (DateTime.MinValue) is taken to mean the date was never set,
				// and it is replaced with the current UTC time.
				if (document.UploadedDate == default)
					document.UploadedDate = DateTime.UtcNow;

				// A FileSize already above zero is kept as given; only a zero or negative size is
				// derived, e.g. 2048 bytes of content with FileSize 0 stores 2048.
				if (document.FileContent != null && document.FileSize <= 0)
				{
					document.FileSize = document.FileContent.Length;
				}

				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					const string sql = @"
					INSERT INTO [Ixrovik.Agents.Documents] 
					(Id, AgentId, FileName, FileSize, ContentType, FileContent, ExtractedText, UploadedBy, UploadedDate)
					VALUES 
					(@Id, @AgentId, @FileName, @FileSize, @ContentType, @FileContent, @ExtractedText, @UploadedBy, @UploadedDate)";

					using (var command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@Id", document.Id);
						command.Parameters.AddWithValue("@AgentId", document.AgentId);
						command.Parameters.AddWithValue("@FileName", document.FileName);
						command.Parameters.AddWithValue("@FileSize", document.FileSize);
						command.Parameters.AddWithValue("@ContentType", document.ContentType ?? (object)DBNull.Value);
						// Size -1 declares the parameter as varbinary(max) instead of letting its
						// size be inferred from the value; null content is sent as SQL NULL.
						var fileContentParam = new SqlParameter("@FileContent", SqlDbType.VarBinary, -1)
						{
							Value = (object)document.FileContent ?? DBNull.Value
						};
						command.Parameters.Add(fileContentParam);

						// Declared the same way as nvarchar(max), so long extracted text is not
						// bound to a length taken from the value.
						var extractedTextParam = new SqlParameter("@ExtractedText", SqlDbType.NVarChar, -1)
						{
							Value = (object)document.ExtractedText ?? DBNull.Value
						};
						command.Parameters.Add(extractedTextParam);
						command.Parameters.AddWithValue("@UploadedBy", document.UploadedBy);
						command.Parameters.AddWithValue("@UploadedDate", document.UploadedDate);

						await command.ExecuteNonQueryAsync();
					}
				}

				_traceLog.Info<AgentDocumentRepository>($"Added document {document.Id} to agent {document.AgentId}");
				return document;
			}
			catch (Exception exception)
			{
				_traceLog.Error<AgentDocumentRepository>($"Error adding document to agent {document.AgentId}", exception);
				// A bare throw keeps the original exception and its stack trace after the failure
				// has been logged.
				throw;
			}
		}

		/// <summary>
		/// Gets all documents for an agent
		/// </summary>
		public async Task<List<AgentDocument>> GetDocumentsForAgentAsync(Guid agentId)
		{
			try
			{
				// An agent with no documents yields an empty list, never null.
				var documents = new List<AgentDocument>();

				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					// Every row includes the full FileContent, so the returned list holds the
					// bytes of all the agent's files in memory; the newest uploads come first.
					const string sql = @"
					SELECT Id, AgentId, FileName, FileSize, ContentType, FileContent, ExtractedText, UploadedBy, UploadedDate
					FROM [Ixrovik.Agents.Documents] WITH (NOLOCK)
					WHERE AgentId = @AgentId
					ORDER BY UploadedDate DESC";

					using (var command = new SqlCommand(sql, connection))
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
			catch (Exception exception)
			{
				_traceLog.Error<AgentDocumentRepository>($"Error getting documents for agent {agentId}", exception);
				throw;
			}
		}

		/// <summary>
		/// Checks if an agent has any documents
		/// </summary>
		public async Task<bool> HasDocumentsForAgentAsync(Guid agentId)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					// Returns the constant 1 when at least one row matches and no row otherwise,
					// so ExecuteScalarAsync yields null for an agent without documents, and the
					// method returns false.
					const string sql = @"
					SELECT TOP 1 1
					FROM [Ixrovik.Agents.Documents] WITH (NOLOCK)
					WHERE AgentId = @AgentId";

					using (var command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@AgentId", agentId);

						var result = await command.ExecuteScalarAsync();
						return result != null && result != DBNull.Value;
					}
				}
			}
			catch (Exception exception)
			{
				_traceLog.Error<AgentDocumentRepository>($"Error checking documents for agent {agentId}", exception);
				throw;
			}
		}

		/// <summary>
		/// Gets a document with its content by ID
		/// </summary>
		public async Task<AgentDocument> GetDocumentByIdAsync(Guid documentId)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					const string sql = @"
					SELECT Id, AgentId, FileName, FileSize, ContentType, FileContent, ExtractedText, UploadedBy, UploadedDate
					FROM [Ixrovik.Agents.Documents] WITH (NOLOCK)
					WHERE Id = @Id";

					using (var command = new SqlCommand(sql, connection))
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

				// Reached when no row has this Id; callers get null rather than an exception.
				return null;
			}
			catch (Exception exception)
			{
				_traceLog.Error<AgentDocumentRepository>($"Error getting document {documentId}", exception);
				throw;
			}
		}

		/// <summary>
		/// Deletes a document
		/// </summary>
		public async Task<bool> DeleteDocumentAsync(Guid documentId)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					const string sql = "DELETE FROM [Ixrovik.Agents.Documents] WHERE Id = @Id";

					using (var command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@Id", documentId);

						var rowsAffected = await command.ExecuteNonQueryAsync();
						// False means no row had this Id, for example one already deleted; that
						// case does not throw.
						return rowsAffected > 0;
					}
				}
			}
			catch (Exception exception)
			{
				_traceLog.Error<AgentDocumentRepository>($"Error deleting document {documentId}", exception);
				throw;
			}
		}

		/// <summary>
		/// Gets the total file size for all documents of an agent
		/// </summary>
		public async Task<long> GetTotalSizeForAgentAsync(Guid agentId)
		{
			try
			{
				using (var connection = new SqlConnection(_connectionString))
				{
					await connection.OpenAsync();

					const string sql = @"
					SELECT ISNULL(SUM(FileSize), 0)
					FROM [Ixrovik.Agents.Documents] WITH (NOLOCK)
					WHERE AgentId = @AgentId";

					using (var command = new SqlCommand(sql, connection))
					{
						command.Parameters.AddWithValue("@AgentId", agentId);

						var result = await command.ExecuteScalarAsync();
						// Convert.ToInt64 accepts whichever integer type SUM returns for the
						// column, rather than relying on a direct cast.
						return result != null && result != DBNull.Value ? Convert.ToInt64(result) : 0;
					}
				}
			}
			catch (Exception exception)
			{
				_traceLog.Error<AgentDocumentRepository>($"Error getting total size for agent {agentId}", exception);
				throw;
			}
		}

		/// <summary>
		/// Maps a SQL data reader row to an AgentDocument
		/// </summary>
		private static AgentDocument MapDocumentFromReader(SqlDataReader reader)
		{
			// The direct casts require matching column types: FileSize must come back as a 64-bit
			// value, and FileName, UploadedBy and UploadedDate must not be NULL. Only ContentType,
			// FileContent and ExtractedText are checked for DBNull; any other mismatch throws
			// InvalidCastException, which the calling method logs and rethrows.
			return new AgentDocument
			{
				Id = (Guid)reader["Id"],
				AgentId = (Guid)reader["AgentId"],
				FileName = (string)reader["FileName"],
				FileSize = (long)reader["FileSize"],
				ContentType = reader["ContentType"] == DBNull.Value ? null : (string)reader["ContentType"],
				FileContent = reader["FileContent"] == DBNull.Value ? null : (byte[])reader["FileContent"],
				ExtractedText = reader["ExtractedText"] == DBNull.Value ? null : (string)reader["ExtractedText"],
				UploadedBy = (string)reader["UploadedBy"],
				UploadedDate = (DateTime)reader["UploadedDate"]
			};
		}
	}
}
