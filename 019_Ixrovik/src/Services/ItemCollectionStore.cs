/*
 * Persists named item collections in SQL Server: one row per collection in Ixrovik.ItemCollections
 * and one row per (collection, item, language) member in Ixrovik.ItemCollectionItems, each member
 * carrying an IncludeSubitems flag. Every method opens its own connection from the stored
 * connection string and disposes it before returning. The multi-row methods reuse that one
 * connection for one command per member. AddItemsAsync merges into existing rows, RemoveItemsAsync
 * deletes matching ones, and ReplaceCollectionItemsAsync deletes all member rows before inserting
 * the new set.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Services
{
    public class ItemCollectionStore
    {
        /// <summary>
        /// Used as given for every connection; no connection is kept between calls.
        /// </summary>
        private readonly string _connectionString;

        public ItemCollectionStore(string connectionString)
        {
            _connectionString = connectionString;
        }

        public async Task<Guid> CreateCollectionAsync(string name, string createdBy)
        {
            // The ID is generated here rather than by the database, so it can be returned without
            // reading it back; CreatedAt comes from the server's UTC clock.
            var collectionId = Guid.NewGuid();
            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(@"
				INSERT INTO [Ixrovik.ItemCollections] (Id, Name, CreatedBy, CreatedAt)
				VALUES (@Id, @Name, @CreatedBy, SYSUTCDATETIME())", connection))
            {
                command.Parameters.AddWithValue("@Id", collectionId);
                // A null name or creator is stored as SQL NULL, since a C# null parameter value
                // would leave the parameter unsupplied.
                command.Parameters.AddWithValue("@Name", (object)name ?? DBNull.Value);
                command.Parameters.AddWithValue("@CreatedBy", (object)createdBy ?? DBNull.Value);
                await connection.OpenAsync();
                await command.ExecuteNonQueryAsync();
            }
            return collectionId;
        }

        public async Task AddItemsAsync(Guid collectionId, IEnumerable<CollectionItem> items)
        {
            // Null or empty input returns before any connection is opened.
            if (items == null || !items.Any()) return;

            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync();
                foreach (var item in items)
                {
                    // Rows are matched on collection, item and language, and a match is only
                    // updated when the new IncludeSubitems is true, so this method can raise the
                    // flag but never lowers it. Adding (item, en, false) to a row holding true
                    // leaves true; adding true to a row holding false sets true.
                    using (var command = new SqlCommand(@"
						MERGE INTO [Ixrovik.ItemCollectionItems] AS Target
						USING (SELECT @CollectionId AS CollectionId, @ItemId AS ItemId, @Language AS Language, @IncludeSubitems AS IncludeSubitems) AS Source
						ON Target.CollectionId = Source.CollectionId 
						   AND Target.ItemId = Source.ItemId 
						   AND Target.Language = Source.Language
						WHEN MATCHED AND Source.IncludeSubitems = 1 THEN
							UPDATE SET IncludeSubitems = 1
						WHEN NOT MATCHED THEN
							INSERT (CollectionId, ItemId, Language, IncludeSubitems)
							VALUES (Source.CollectionId, Source.ItemId, Source.Language, Source.IncludeSubitems);", connection))
                    {
                        command.Parameters.AddWithValue("@CollectionId", collectionId);
                        command.Parameters.AddWithValue("@ItemId", item.ItemId);
                        command.Parameters.AddWithValue("@Language", item.Language);
                        command.Parameters.AddWithValue("@IncludeSubitems", item.IncludeSubitems);
                        await command.ExecuteNonQueryAsync();
                    }
                }
            }
        }



        public async Task RemoveItemsAsync(Guid collectionId, IEnumerable<CollectionItem> items)
        {
            if (items == null || !items.Any()) return;

            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync();
                foreach (var item in items)
                {
                    // Deletes by collection, item and language only; the entry's IncludeSubitems
                    // value plays no part.
                    using (var command = new SqlCommand(@"
						DELETE FROM [Ixrovik.ItemCollectionItems]
						WHERE CollectionId = @CollectionId 
						  AND ItemId = @ItemId 
						  AND Language = @Language", connection))
                    {
                        command.Parameters.AddWithValue("@CollectionId", collectionId);
                        command.Parameters.AddWithValue("@ItemId", item.ItemId);
                        command.Parameters.AddWithValue("@Language", item.Language);
                        await command.ExecuteNonQueryAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty list when the collection has no members or does not exist.
        /// </summary>
        public async Task<IEnumerable<CollectionItem>> GetCollectionItemsAsync(Guid collectionId)
        {
            var items = new List<CollectionItem>();
            // NOLOCK lets the read skip shared locks, so rows from uncommitted writes can appear
            // in the result.
            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(@"
				SELECT ItemId, Language, IncludeSubitems
				FROM [Ixrovik.ItemCollectionItems] WITH (NOLOCK)
				WHERE CollectionId = @CollectionId", connection))
            {
                command.Parameters.AddWithValue("@CollectionId", collectionId);
                await connection.OpenAsync();
                using (var reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        items.Add(new CollectionItem
                        {
                            ItemId = reader.GetGuid(reader.GetOrdinal("ItemId")),
                            Language = reader.GetString(reader.GetOrdinal("Language")),
                            IncludeSubitems = reader.GetBoolean(reader.GetOrdinal("IncludeSubitems"))
                        });
                    }
                }
            }
            return items;
        }

		public async Task<string> GetCollectionNameAsync(Guid collectionId)
		{
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand("SELECT Name FROM [Ixrovik.ItemCollections] WITH (NOLOCK) WHERE Id = @Id", connection))
			{
				command.Parameters.AddWithValue("@Id", collectionId);
				await connection.OpenAsync();
				var result = await command.ExecuteScalarAsync();
				// Null both when no collection row exists and when its Name is NULL.
				return result is DBNull || result == null ? null : result.ToString();
			}
		}

		/// <summary>
		/// Updates only the collection display name.
		/// </summary>
		public async Task UpdateCollectionNameAsync(Guid collectionId, string name)
		{
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(@"UPDATE [Ixrovik.ItemCollections] SET Name = @Name WHERE Id = @Id", connection))
			{
				command.Parameters.AddWithValue("@Id", collectionId);
				// The name is trimmed before saving; a null name stores NULL, while an
				// all-whitespace name trims to an empty string.
				command.Parameters.AddWithValue("@Name", (object)name?.Trim() ?? DBNull.Value);
				await connection.OpenAsync();
				await command.ExecuteNonQueryAsync();
			}
		}

		/// <summary>
		/// Replaces the collection's item rows: clears all existing
		/// rows and inserts the new set.
		/// </summary>
		public async Task ReplaceCollectionItemsAsync(Guid collectionId, IEnumerable<CollectionItem> items)
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				await connection.OpenAsync();

				// The delete runs before any insert, so a null or empty items argument leaves the
				// collection with no members.
				using (var deleteCmd = new SqlCommand(@"
					DELETE FROM [Ixrovik.ItemCollectionItems] WHERE CollectionId = @CollectionId", connection))
				{
					deleteCmd.Parameters.AddWithValue("@CollectionId", collectionId);
					await deleteCmd.ExecuteNonQueryAsync();
				}

				var itemList = items?.ToList() ?? new List<CollectionItem>();
				if (itemList.Count > 0)
				{
					foreach (var item in itemList)
					{
						// One plain INSERT per entry in input order, unlike the MERGE in
						// AddItemsAsync, so entries are not combined with each other.
						using (var insertCmd = new SqlCommand(@"
							INSERT INTO [Ixrovik.ItemCollectionItems] (CollectionId, ItemId, Language, IncludeSubitems)
							VALUES (@CollectionId, @ItemId, @Language, @IncludeSubitems)", connection))
						{
							insertCmd.Parameters.AddWithValue("@CollectionId", collectionId);
							insertCmd.Parameters.AddWithValue("@ItemId", item.ItemId);
							insertCmd.Parameters.AddWithValue("@Language", item.Language);
							insertCmd.Parameters.AddWithValue("@IncludeSubitems", item.IncludeSubitems);
							await insertCmd.ExecuteNonQueryAsync();
						}
					}
				}
			}
		}

		public async Task DeleteCollectionAsync(Guid collectionId)
		{
			// Removes only the collection row; this method issues no delete against
			// Ixrovik.ItemCollectionItems.
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand("DELETE FROM [Ixrovik.ItemCollections] WHERE Id = @Id", connection))
			{
				command.Parameters.AddWithValue("@Id", collectionId);
				await connection.OpenAsync();
				await command.ExecuteNonQueryAsync();
			}
		}
    }
}
