/*
 * Stores named collections of items in SQL Server, each member keyed by collection, store, item id
 * and language and carrying an optional version and a subitems flag. Every method opens its own
 * connection. Writes pass through ValidateItems before any SQL runs, so one bad entry rejects the
 * whole batch. Adds merge one statement per item, removes delete exact matches, and replace swaps
 * the whole membership inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Services
{
	public class ItemCollectionStore
	{
		private readonly string _connectionString;

		public ItemCollectionStore(string connectionString)
		{
			_connectionString = connectionString;
		}

		public async Task<Guid> CreateCollectionAsync(string name, string? createdBy)
		{
			// The id is generated client-side so the caller gets it back without reading from the
			// database.
			var collectionId = Guid.NewGuid();
			
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"
				INSERT INTO [Ixrovik.ItemCollections] (Id, Name, CreatedBy, CreatedAt)
				VALUES (@Id, @Name, @CreatedBy, SYSUTCDATETIME())", connection))
			{
				command.Parameters.AddWithValue("@Id", collectionId);
				// Null values are bound as DBNull so the columns receive SQL NULL.
				command.Parameters.AddWithValue("@Name", (object?)name ?? DBNull.Value);
				command.Parameters.AddWithValue("@CreatedBy", (object?)createdBy ?? DBNull.Value);

				await connection.OpenAsync();
				await command.ExecuteNonQueryAsync();
			}

			return collectionId;
		}

		public async Task AddItemsAsync(Guid collectionId, IEnumerable<CollectionItem> items)
		{
			var itemList = ValidateItems(items);
			
			// Validation runs before the empty check, so invalid input throws even when nothing
			// would be written; an empty or null list returns without opening a connection.
			if (itemList.Count == 0) return;

			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();
				
				// Each item runs as its own statement outside any transaction, so a failure
				// partway leaves earlier items already merged.
				foreach (var item in itemList)
				{
					// Matching ignores ItemVersion, so one row exists per store, item and
					// language. On a match the subitems flag is ORed (stored 1, new 0 stays 1) and
					// the version is replaced by the new one, even when that is null.
					using (var command = new SqlCommand(@"
				MERGE INTO [Ixrovik.ItemCollectionItems] AS Target
				USING (SELECT @CollectionId AS CollectionId, @Store AS Store, @ItemId AS ItemId, @Language AS Language, @ItemVersion AS ItemVersion, @IncludeSubitems AS IncludeSubitems) AS Source
				ON Target.CollectionId = Source.CollectionId 
				   AND Target.Store = Source.Store
				   AND Target.ItemId = Source.ItemId 
				   AND Target.Language = Source.Language
				WHEN MATCHED THEN
					UPDATE SET IncludeSubitems = CASE WHEN Target.IncludeSubitems = 1 OR Source.IncludeSubitems = 1 THEN 1 ELSE 0 END,
						ItemVersion = Source.ItemVersion
				WHEN NOT MATCHED THEN
					INSERT (CollectionId, Store, ItemId, Language, ItemVersion, IncludeSubitems)
					VALUES (Source.CollectionId, Source.Store, Source.ItemId, Source.Language, Source.ItemVersion, Source.IncludeSubitems);", connection))
					{
						command.Parameters.AddWithValue("@CollectionId", collectionId);
						// Store is typed as NVARCHAR(450) to fit the length ValidateItems allows;
						// ItemVersion is typed as INT so a DBNull still carries a known type.
						command.Parameters.Add("@Store", SqlDbType.NVarChar, 450).Value = (object?)item.Store ?? DBNull.Value;
						command.Parameters.AddWithValue("@ItemId", item.ItemId);
						command.Parameters.AddWithValue("@Language", item.Language);
						command.Parameters.Add("@ItemVersion", SqlDbType.Int).Value = (object?)item.ItemVersion ?? DBNull.Value;
						command.Parameters.AddWithValue("@IncludeSubitems", item.IncludeSubitems);

						await command.ExecuteNonQueryAsync();
					}
				}
			}
		}

		public async Task RemoveItemsAsync(Guid collectionId, IEnumerable<CollectionItem> items)
		{
			var itemList = ValidateItems(items);
			
			if (itemList.Count == 0) return;

			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();
				
				foreach (var item in itemList)
				{
					// Unlike the merge, deletion also matches the version, treating two nulls as
					// equal; a request with version 2 leaves a stored row with version 3 in place.
					using (var command = new SqlCommand(@"
				DELETE FROM [Ixrovik.ItemCollectionItems]
				WHERE CollectionId = @CollectionId 
				  AND Store = @Store
				  AND ItemId = @ItemId 
				  AND Language = @Language
				  AND (ItemVersion = @ItemVersion OR (ItemVersion IS NULL AND @ItemVersion IS NULL))", connection))
					{
						command.Parameters.AddWithValue("@CollectionId", collectionId);
						command.Parameters.Add("@Store", SqlDbType.NVarChar, 450).Value = (object?)item.Store ?? DBNull.Value;
						command.Parameters.AddWithValue("@ItemId", item.ItemId);
						command.Parameters.AddWithValue("@Language", item.Language);
						command.Parameters.Add("@ItemVersion", SqlDbType.Int).Value = (object?)item.ItemVersion ?? DBNull.Value;

						await command.ExecuteNonQueryAsync();
					}
				}
			}
		}

		public async Task<IEnumerable<CollectionItem>> GetCollectionItemsAsync(Guid collectionId)
		{
			// An unknown or empty collection yields an empty list rather than null.
			var items = new List<CollectionItem>();
			
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"
				SELECT Store, ItemId, Language, ItemVersion, IncludeSubitems
				FROM [Ixrovik.ItemCollectionItems]
				WHERE CollectionId = @CollectionId", connection))
			{
				command.Parameters.AddWithValue("@CollectionId", collectionId);
				
				await connection.OpenAsync();
				using (var reader = await command.ExecuteReaderAsync())
				{
					while (await reader.ReadAsync())
					{
						// Store and ItemVersion are checked for DBNull, while ItemId, Language and
						// IncludeSubitems use typed getters that require non-null column values.
						items.Add(new CollectionItem
						{
							Store = reader["Store"] == DBNull.Value ? null : reader["Store"].ToString(),
							ItemId = reader.GetGuid(reader.GetOrdinal("ItemId")),
							Language = reader.GetString(reader.GetOrdinal("Language")),
							ItemVersion = reader.IsDBNull(reader.GetOrdinal("ItemVersion")) ? (int?)null : reader.GetInt32(reader.GetOrdinal("ItemVersion")),
							IncludeSubitems = reader.GetBoolean(reader.GetOrdinal("IncludeSubitems"))
						});
					}
				}
			}

			return items;
		}

		public async Task<Dictionary<Guid, List<CollectionItem>>> GetCollectionItemsForCollectionsAsync(IEnumerable<Guid> collectionIds)
		{
			var ids = SqlGuidList.Normalize(collectionIds);
			// Every requested id gets an entry up front, so ids with no members map to empty
			// lists; the indexer lookup below relies on each returned CollectionId being one of
			// these keys.
			var itemsByCollection = ids.ToDictionary(id => id, _ => new List<CollectionItem>());
			if (ids.Count == 0)
			{
				return itemsByCollection;
			}

			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"
				SELECT items.CollectionId, items.Store, items.ItemId, items.Language, items.ItemVersion, items.IncludeSubitems
				FROM [Ixrovik.ItemCollectionItems] items
				INNER JOIN @CollectionIds ids ON items.CollectionId = ids.Value", connection))
			{
				// The ids travel as one table-valued parameter of the Ixrovik.GuidList table type,
				// built by SqlGuidList.ToTable, so any number of collections is read in a single
				// query.
				command.Parameters.Add(new SqlParameter("@CollectionIds", SqlDbType.Structured)
				{
					TypeName = "[dbo].[Ixrovik.GuidList]",
					Value = SqlGuidList.ToTable(ids)
				});

				await connection.OpenAsync();
				using (var reader = await command.ExecuteReaderAsync())
				{
					while (await reader.ReadAsync())
					{
						var collectionId = reader.GetGuid(reader.GetOrdinal("CollectionId"));
						itemsByCollection[collectionId].Add(new CollectionItem
						{
							Store = reader["Store"] == DBNull.Value ? null : reader["Store"].ToString(),
							ItemId = reader.GetGuid(reader.GetOrdinal("ItemId")),
							Language = reader.GetString(reader.GetOrdinal("Language")),
							ItemVersion = reader.IsDBNull(reader.GetOrdinal("ItemVersion")) ? (int?)null : reader.GetInt32(reader.GetOrdinal("ItemVersion")),
							IncludeSubitems = reader.GetBoolean(reader.GetOrdinal("IncludeSubitems"))
						});
					}
				}
			}

			return itemsByCollection;
		}

		public async Task<string?> GetCollectionNameAsync(Guid collectionId)
		{
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand("SELECT Name FROM [Ixrovik.ItemCollections] WHERE Id = @Id", connection))
			{
				command.Parameters.AddWithValue("@Id", collectionId);
				await connection.OpenAsync();
				var result = await command.ExecuteScalarAsync();
				// ExecuteScalar gives null when no row matches and DBNull when the column is NULL;
				// both become null, so a missing collection and an unnamed one look the same.
				return result == null || result is DBNull ? null : result.ToString();
			}
		}

		public async Task<string?> GetCollectionCreatedByAsync(Guid collectionId)
		{
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand("SELECT CreatedBy FROM [Ixrovik.ItemCollections] WHERE Id = @Id", connection))
			{
				command.Parameters.AddWithValue("@Id", collectionId);
				await connection.OpenAsync();
				var result = await command.ExecuteScalarAsync();
				return result == null || result is DBNull ? null : result.ToString();
			}
		}

		public async Task UpdateCollectionNameAsync(Guid collectionId, string name)
		{
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand("UPDATE [Ixrovik.ItemCollections] SET Name = @Name WHERE Id = @Id", connection))
			{
				command.Parameters.AddWithValue("@Id", collectionId);
				// The name is trimmed before storage and a null name clears the column; an unknown
				// id updates nothing and raises no error.
				command.Parameters.AddWithValue("@Name", name?.Trim() ?? (object)DBNull.Value);
				await connection.OpenAsync();
				await command.ExecuteNonQueryAsync();
			}
		}

		public async Task ReplaceCollectionItemsAsync(Guid collectionId, IEnumerable<CollectionItem> items)
		{
			// Here an empty list is allowed and simply leaves the collection with no members.
			var itemList = ValidateItems(items);

			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();

				// The delete and all inserts run on this transaction so they commit together; if
				// any step throws before Commit, disposing the uncommitted transaction rolls them
				// back.
				using (var transaction = connection.BeginTransaction())
				{
					// READCOMMITTEDLOCK makes this delete use locking read-committed behaviour
					// even when the database reads through row versioning.
					SqlCommand deleteCmd = new SqlCommand(@"DELETE FROM [Ixrovik.ItemCollectionItems] WITH (READCOMMITTEDLOCK) WHERE CollectionId = @CollectionId", connection, transaction);
					try
					{
						deleteCmd.Parameters.AddWithValue("@CollectionId", collectionId);
						await deleteCmd.ExecuteNonQueryAsync();
					}
					finally
					{
						if (deleteCmd is IDisposable disposable) disposable.Dispose();
					}

					if (itemList.Count > 0)
					{
						foreach (var item in itemList)
						{
							deleteCmd = new SqlCommand(@"
						INSERT INTO [Ixrovik.ItemCollectionItems] (CollectionId, Store, ItemId, Language, ItemVersion, IncludeSubitems)
						VALUES (@CollectionId, @Store, @ItemId, @Language, @ItemVersion, @IncludeSubitems)", connection, transaction);
							try
							{
								deleteCmd.Parameters.AddWithValue("@CollectionId", collectionId);
								deleteCmd.Parameters.Add("@Store", SqlDbType.NVarChar, 450).Value = (object?)item.Store ?? DBNull.Value;
								deleteCmd.Parameters.AddWithValue("@ItemId", item.ItemId);
								deleteCmd.Parameters.AddWithValue("@Language", item.Language);
								deleteCmd.Parameters.Add("@ItemVersion", SqlDbType.Int).Value = (object?)item.ItemVersion ?? DBNull.Value;
								deleteCmd.Parameters.AddWithValue("@IncludeSubitems", item.IncludeSubitems);
								await deleteCmd.ExecuteNonQueryAsync();
							}
							finally
							{
								if (deleteCmd is IDisposable disposable) disposable.Dispose();
							}
						}
					}

					transaction.Commit();
				}
			}
		}

		/// <summary>
		/// Copies the input to a list and throws ArgumentException at the first invalid entry. An
		/// entry is invalid if it is null, has a blank, padded, over-long or NUL-containing store
		/// or language, has an empty item id, or has a negative version. A null input gives an
		/// empty list.
		/// </summary>
		internal static List<CollectionItem> ValidateItems(IEnumerable<CollectionItem?>? items)
		{
			var result = (items ?? Enumerable.Empty<CollectionItem?>()).ToList();
			foreach (var item in result)
			{
				// For example, Store " web" fails the Trim check and ItemVersion -1 fails the last
				// test, while a null ItemVersion passes.
				if (item != null
					&& !string.IsNullOrWhiteSpace(item.Store)
					&& item.Store.Length <= 450
					&& item.Store == item.Store.Trim()
					&& item.Store.IndexOf('\0') < 0
					&& item.ItemId != Guid.Empty
					&& !string.IsNullOrWhiteSpace(item.Language)
					&& item.Language.Length <= 50
					&& item.Language == item.Language.Trim()
					&& item.Language.IndexOf('\0') < 0
					&& (item.ItemVersion == null || item.ItemVersion >= 0))
				{
					continue;
				}

				throw new ArgumentException("Collection membership requires an explicit store, item and locale coordinate.", nameof(items));
			}

			return result!;
		}

		public async Task DeleteCollectionAsync(Guid collectionId)
		{
			// This statement targets only the ItemCollections row; no member rows are deleted
			// here.
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand("DELETE FROM [Ixrovik.ItemCollections] WHERE Id = @Id", connection))
			{
				command.Parameters.AddWithValue("@Id", collectionId);
				await connection.OpenAsync();
				await command.ExecuteNonQueryAsync();
			}
		}
	}

	/// <summary>
	/// One membership entry: Store, ItemId and Language form its key within a collection,
	/// ItemVersion is optional, and IncludeSubitems is a flag that merges by OR.
	/// </summary>
	public class CollectionItem
	{
		public string? Store { get; set; }
		public Guid ItemId { get; set; }
		/// <summary>
		/// The null! initializer only silences the nullable warning; ValidateItems rejects a
		/// missing language before any write.
		/// </summary>
		public string Language { get; set; } = null!;
		public int? ItemVersion { get; set; }
		public bool IncludeSubitems { get; set; }
	}
}
