/*
 * Keeps per-dictionary custom words in a SQL Server table, one row per dictionary and word key,
 * with the dictionary id stored in the Language column. Each method opens and disposes its own
 * connection. When the connection string is blank, every method returns an empty or negative
 * result without touching the database: an empty list, not-added, false or
 * CustomWordsVersion.Empty. Adding relies on the table's unique key to detect duplicates, and the
 * version pairs the latest Updated timestamp with the row count.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Ixrovik.SpellCheck
{
	/// <summary>
	/// Database-backed custom word lists (table [Ixrovik.SpellCheckWords]). One row per
	/// dictionary/key pair; the version is MAX(Updated) together with the row count.
	/// </summary>
	public sealed class SpellCheckWordsStore : ICustomWordStore
	{
		private readonly string _connectionString;

		public SpellCheckWordsStore(string connectionString)
		{
			_connectionString = connectionString;
		}

		private bool HasConnectionString
		{
			get { return !string.IsNullOrWhiteSpace(_connectionString); }
		}

		public async Task<IReadOnlyList<CustomWord>> ListAsync(string dictionaryId)
		{
			var words = new List<CustomWord>();
			if (!HasConnectionString)
			{
				return words;
			}

			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"
				SELECT WordKey, Word, Created, CreatedBy
				FROM [Ixrovik.SpellCheckWords] WITH (NOLOCK)
				WHERE Language = @Language
				ORDER BY WordKey", connection))
			{
				command.Parameters.AddWithValue("@Language", dictionaryId);

				await connection.OpenAsync();
				using (var reader = await command.ExecuteReaderAsync())
				{
					while (await reader.ReadAsync())
					{
						// Created is written from DateTime.UtcNow, so the kind is only reattached
						// as UTC, not converted. A NULL CreatedBy becomes an empty string.
						words.Add(new CustomWord(
							reader.GetString(0),
							reader.GetString(1),
							DateTime.SpecifyKind(reader.GetDateTime(2), DateTimeKind.Utc),
							reader.IsDBNull(3) ? string.Empty : reader.GetString(3)));
					}
				}
			}

			return words;
		}

		public async Task<CustomWordAddResult> AddAsync(string dictionaryId, string key, string word, string createdBy)
		{
			if (!HasConnectionString)
			{
				return new CustomWordAddResult(false, null);
			}

			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();

				try
				{
					using (var command = new SqlCommand(@"
				INSERT INTO [Ixrovik.SpellCheckWords] (Language, WordKey, Word, Created, Updated, CreatedBy)
				VALUES (@Language, @WordKey, @Word, @Now, @Now, @CreatedBy)", connection))
					{
						command.Parameters.AddWithValue("@Language", dictionaryId);
						command.Parameters.AddWithValue("@WordKey", key);
						command.Parameters.AddWithValue("@Word", word);
						// Created and Updated get the same timestamp, which advances the
						// MAX(Updated) that GetVersionAsync reads.
						command.Parameters.AddWithValue("@Now", DateTime.UtcNow);
						command.Parameters.AddWithValue("@CreatedBy", createdBy ?? string.Empty);

						await command.ExecuteNonQueryAsync();
						return new CustomWordAddResult(true, null);
					}
				}
				catch (SqlException ex) when (ex.Number == 2627 || ex.Number == 2601)
				{
					// Already present: report the word that is stored, not the input.
					using (var command = new SqlCommand(
						"SELECT Word FROM [Ixrovik.SpellCheckWords] WHERE Language = @Language AND WordKey = @WordKey",
						connection))
					{
						command.Parameters.AddWithValue("@Language", dictionaryId);
						command.Parameters.AddWithValue("@WordKey", key);

						// Error numbers 2627 and 2601 are SQL Server's duplicate-key errors for a
						// unique constraint and a unique index. If the key already holds a
						// differently spelled word, that stored spelling is returned. If the row
						// is gone by the time of this select, the input word is used instead.
						var stored = await command.ExecuteScalarAsync() as string;
						return new CustomWordAddResult(false, stored ?? word);
					}
				}
			}
		}

		public async Task<bool> RemoveAsync(string dictionaryId, string key)
		{
			if (!HasConnectionString)
			{
				return false;
			}

			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(
				"DELETE FROM [Ixrovik.SpellCheckWords] WHERE Language = @Language AND WordKey = @WordKey",
				connection))
			{
				command.Parameters.AddWithValue("@Language", dictionaryId);
				command.Parameters.AddWithValue("@WordKey", key);

				await connection.OpenAsync();
				// Returns true only when a row was actually deleted; an unknown key returns false.
				return await command.ExecuteNonQueryAsync() > 0;
			}
		}

		public async Task<CustomWordsVersion> GetVersionAsync(string dictionaryId)
		{
			if (!HasConnectionString)
			{
				return CustomWordsVersion.Empty;
			}

			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(
				"SELECT MAX(Updated), COUNT(*) FROM [Ixrovik.SpellCheckWords] WITH (NOLOCK) WHERE Language = @Language",
				connection))
			{
				command.Parameters.AddWithValue("@Language", dictionaryId);

				await connection.OpenAsync();
				using (var reader = await command.ExecuteReaderAsync())
				{
					if (!await reader.ReadAsync())
					{
						return CustomWordsVersion.Empty;
					}

					// The aggregate always yields one row: for an empty dictionary MAX is NULL,
					// giving 0 ticks and a count of 0. The count catches deletions that MAX
					// misses. For example, with rows updated at T1 < T2, removing the T1 row
					// leaves MAX at T2 but drops the count from 2 to 1.
					return new CustomWordsVersion(reader.IsDBNull(0) ? 0 : reader.GetDateTime(0).Ticks, reader.GetInt32(1));
				}
			}
		}
	}
}
