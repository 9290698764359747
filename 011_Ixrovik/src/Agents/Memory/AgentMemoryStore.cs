/*
 * Reads and writes agent memory rows in one SQL Server table, in two kinds: personal rows tied to
 * a user and profile with no scope, and shared rows with no user or profile that live under a
 * scope id inside a named scope store. Each query method opens its own connection through
 * OpenConnection, binds parameters, and maps rows back to entries with ReadEntry. Shared-scope
 * queries build their SQL from SharedScopePredicate and must bind @ScopeStore through
 * AddScopeStore, which also validates the store name. When the connection string is blank, every
 * data method returns an empty list, zero, null or false without touching the database.
 * GetMissingTables checks that the expected tables and columns exist.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Ixrovik.Services;

namespace Ixrovik.Agents.Memory
{
    /// <summary>
    /// Stores agent memories in the database.
    /// </summary>
    public class AgentMemoryStore
    {
        /// <summary>
        /// Column list shared by every SELECT; ReadEntry looks columns up by name, so its order
        /// only needs to match itself, but the INSERT and the schema check list the same twelve
        /// names and should be kept in step.
        /// </summary>
        private const string Columns = "Id, UserId, ProfileId, ScopeId, ScopeStore, Languages, LoadMode, Title, Content, CreatedBy, CreatedDate, UpdatedDate";
        /// <summary>
        /// Selects rows owned by one user and profile that carry no scope at all, so shared rows
        /// never leak into personal results.
        /// </summary>
        private const string PersonalScopePredicate = "UserId = @UserId AND ProfileId = @ProfileId AND ScopeId IS NULL AND ScopeStore IS NULL";
        private const string SharedScopePredicate = "UserId IS NULL AND ProfileId IS NULL AND ScopeStore = @ScopeStore AND ScopeId";

        private readonly string _connectionString;

        public AgentMemoryStore(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Guard used at the top of every data method so that a store built with an empty or
        /// whitespace connection string returns empty results instead of throwing.
        /// </summary>
        private bool HasConnectionString => !string.IsNullOrWhiteSpace(_connectionString);

        /// <summary>
        /// Returns one user's personal memories for one profile, most recently updated first;
        /// NOLOCK means reads do not wait on locks and may see uncommitted rows.
        /// </summary>
        public List<AgentMemoryEntry> GetEntries(string userId, Guid profileId)
        {
            var entries = new List<AgentMemoryEntry>();
            if (!HasConnectionString) return entries;

            using (var conn = new SqlConnection(_connectionString))
            {
                OpenConnection(conn);
                var cmd = new SqlCommand(@"
					SELECT " + Columns + @"
					FROM [dbo].[Ixrovik.AgentMemories] WITH (NOLOCK)
					WHERE " + PersonalScopePredicate + @"
					ORDER BY UpdatedDate DESC", conn);
                cmd.Parameters.AddWithValue("@UserId", userId);
                cmd.Parameters.AddWithValue("@ProfileId", profileId);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        entries.Add(ReadEntry(reader));
                    }
                }
            }

            return entries;
        }

        /// <summary>
        /// Pages through a user's personal memories across all of their profiles, newest first;
        /// OFFSET/FETCH needs the ORDER BY above it.
        /// </summary>
        public List<AgentMemoryEntry> GetPersonalEntries(string userId, int skip, int take)
        {
            var entries = new List<AgentMemoryEntry>();
            if (!HasConnectionString) return entries;

            using (var conn = new SqlConnection(_connectionString))
            {
                OpenConnection(conn);
                var cmd = new SqlCommand(@"
					SELECT " + Columns + @"
					FROM [dbo].[Ixrovik.AgentMemories] WITH (NOLOCK)
					WHERE UserId = @UserId AND ProfileId IS NOT NULL AND ScopeId IS NULL AND ScopeStore IS NULL
					ORDER BY UpdatedDate DESC
					OFFSET @Skip ROWS FETCH NEXT @Take ROWS ONLY", conn);
                cmd.Parameters.AddWithValue("@UserId", userId);
                // Bad paging input is clamped rather than rejected: skip -5 and take 0 become
                // offset 0 and fetch 1.
                cmd.Parameters.AddWithValue("@Skip", Math.Max(0, skip));
                cmd.Parameters.AddWithValue("@Take", Math.Max(1, take));
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read()) entries.Add(ReadEntry(reader));
                }
            }

            return entries;
        }

        /// <summary>
        /// Uses exactly the same filter as GetPersonalEntries so the total matches the rows
        /// available for paging.
        /// </summary>
        public int CountPersonalEntries(string userId)
        {
            if (!HasConnectionString) return 0;
            using (var conn = new SqlConnection(_connectionString))
            {
                OpenConnection(conn);
                var cmd = new SqlCommand(@"
					SELECT COUNT(*)
					FROM [dbo].[Ixrovik.AgentMemories] WITH (NOLOCK)
					WHERE UserId = @UserId AND ProfileId IS NOT NULL AND ScopeId IS NULL AND ScopeStore IS NULL", conn);
                cmd.Parameters.AddWithValue("@UserId", userId);
                // COUNT(*) comes back as a SQL int, so the direct cast to int holds.
                return (int)cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Looks up a single personal memory by id, limited to the given user but not to a profile;
        /// returns null when no row matches.
        /// </summary>
        public AgentMemoryEntry GetEntry(Guid id, string userId)
        {
            if (!HasConnectionString) return null;

            using (var conn = new SqlConnection(_connectionString))
            {
                OpenConnection(conn);
                var cmd = new SqlCommand(@"
					SELECT " + Columns + @"
					FROM [dbo].[Ixrovik.AgentMemories] WITH (NOLOCK)
					WHERE Id = @Id AND UserId = @UserId AND ScopeId IS NULL AND ScopeStore IS NULL", conn);
                cmd.Parameters.AddWithValue("@Id", id);
                cmd.Parameters.AddWithValue("@UserId", userId);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return ReadEntry(reader);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Looks up any memory by id with no owner or scope filter at all, so it can return
        /// personal and shared rows alike.
        /// </summary>
        internal virtual AgentMemoryEntry GetEntryById(Guid id)
        {
            if (!HasConnectionString) return null;

            using (var conn = new SqlConnection(_connectionString))
            {
                OpenConnection(conn);
                var cmd = new SqlCommand(@"
					SELECT " + Columns + @"
					FROM [dbo].[Ixrovik.AgentMemories] WITH (NOLOCK)
					WHERE Id = @Id", conn);
                cmd.Parameters.AddWithValue("@Id", id);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return ReadEntry(reader);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Counts with the same conditions as PersonalScopePredicate, so the result matches the row
        /// count of GetEntries for the same user and profile.
        /// </summary>
        public int CountEntries(string userId, Guid profileId)
        {
            if (!HasConnectionString) return 0;

            using (var conn = new SqlConnection(_connectionString))
            {
                OpenConnection(conn);
                var cmd = new SqlCommand(@"
					SELECT COUNT(*)
					FROM [dbo].[Ixrovik.AgentMemories] WITH (NOLOCK)
					WHERE UserId = @UserId AND ProfileId = @ProfileId AND ScopeId IS NULL AND ScopeStore IS NULL", conn);
                cmd.Parameters.AddWithValue("@UserId", userId);
                cmd.Parameters.AddWithValue("@ProfileId", profileId);
                return (int)cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Returns shared memories for every scope id in the given set that belong to one scope
        /// store, by joining a table-valued parameter instead of building an IN list.
        /// </summary>
        public virtual List<AgentMemoryEntry> GetSubtreeEntries(string scopeStore, IEnumerable<Guid> scopeIds)
        {
            var entries = new List<AgentMemoryEntry>();
            if (!HasConnectionString) return entries;

            var ids = SqlGuidList.Normalize(scopeIds);
            // An empty id set returns at once with no query, so the table-valued parameter is
            // never sent empty.
            if (ids.Count == 0) return entries;

            using (var conn = new SqlConnection(_connectionString))
            {
                using (var cmd = new SqlCommand(@"
				SELECT " + Columns + @"
				FROM [dbo].[Ixrovik.AgentMemories] m WITH (NOLOCK)
				INNER JOIN @ScopeIds ids ON m.ScopeId = ids.Value
				WHERE m.UserId IS NULL AND m.ProfileId IS NULL AND m.ScopeStore = @ScopeStore
				ORDER BY m.UpdatedDate DESC, m.CreatedDate DESC, m.Id", conn))
                {
                    // The table-valued parameter needs the [dbo].[Ixrovik.GuidList] type to exist
                    // in the database.
                    cmd.Parameters.Add(new SqlParameter("@ScopeIds", SqlDbType.Structured)
                    {
                        TypeName = "[dbo].[Ixrovik.GuidList]",
                        Value = SqlGuidList.ToTable(ids)
                    });
                    // AddScopeStore can throw for a malformed store name; it runs before the
                    // connection is opened, so that failure costs no round trip.
                    AddScopeStore(cmd, scopeStore);
                    OpenConnection(conn);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read()) entries.Add(ReadEntry(reader));
                    }
                }
            }

            return entries;
        }

        /// <summary>
        /// Returns the shared memories of one scope id in one store; Guid.Empty is treated as no
        /// scope and yields an empty list without querying.
        /// </summary>
        public List<AgentMemoryEntry> GetEntriesByScopeId(string scopeStore, Guid scopeId)
        {
            var entries = new List<AgentMemoryEntry>();
            if (!HasConnectionString || scopeId == Guid.Empty) return entries;

            using (var conn = new SqlConnection(_connectionString))
            {
                OpenConnection(conn);
                var cmd = new SqlCommand(@"
					SELECT " + Columns + @"
					FROM [dbo].[Ixrovik.AgentMemories] WITH (NOLOCK)
					WHERE " + SharedScopePredicate + @" = @ScopeId
					ORDER BY UpdatedDate DESC, CreatedDate DESC, Id", conn);
                cmd.Parameters.AddWithValue("@ScopeId", scopeId);
                // A null store binds as NULL, and with ANSI_NULLS ON (set in OpenConnection)
                // "ScopeStore = NULL" matches no rows, so the list comes back empty.
                AddScopeStore(cmd, scopeStore);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read()) entries.Add(ReadEntry(reader));
                }
            }

            return entries;
        }

        /// <summary>
        /// Counts with the same filter as GetEntriesByScopeId, so the two stay consistent.
        /// </summary>
        public virtual int CountSubtreeEntries(string scopeStore, Guid scopeId)
        {
            if (!HasConnectionString || scopeId == Guid.Empty) return 0;
            using (var conn = new SqlConnection(_connectionString))
            {
                OpenConnection(conn);
                var cmd = new SqlCommand(@"
					SELECT COUNT(*)
					FROM [dbo].[Ixrovik.AgentMemories] WITH (NOLOCK)
					WHERE " + SharedScopePredicate + " = @ScopeId", conn);
                cmd.Parameters.AddWithValue("@ScopeId", scopeId);
                AddScopeStore(cmd, scopeStore);
                return (int)cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Lists each scope id in the store that has shared memories, ordered by its most recently
        /// updated memory, so the most active scope comes first.
        /// </summary>
        public List<Guid> GetSubtreeScopeIds(string scopeStore)
        {
            var ids = new List<Guid>();
            if (!HasConnectionString) return ids;

            using (var conn = new SqlConnection(_connectionString))
            {
                OpenConnection(conn);
                var cmd = new SqlCommand(@"
					SELECT ScopeId, MAX(UpdatedDate) AS LastUpdated
					FROM [dbo].[Ixrovik.AgentMemories] WITH (NOLOCK)
					WHERE " + SharedScopePredicate + @" IS NOT NULL
					GROUP BY ScopeId
					ORDER BY LastUpdated DESC", conn);
                AddScopeStore(cmd, scopeStore);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read()) ids.Add(reader.GetGuid(0));
                }
            }

            return ids;
        }

        /// <summary>
        /// Reports whether another shared memory in the same scope already has the same title and
        /// language set, used to detect duplicates.
        /// </summary>
        public virtual bool SubtreeTitleExists(string scopeStore, Guid scopeId, string normalizedTitle, string normalizedLanguages, Guid? excludeEntryId)
        {
            // A blank title never counts as a duplicate, and an empty scope id is treated as no
            // scope.
            if (!HasConnectionString || scopeId == Guid.Empty || string.IsNullOrWhiteSpace(normalizedTitle)) return false;
            using (var conn = new SqlConnection(_connectionString))
            {
                OpenConnection(conn);
                var cmd = new SqlCommand(@"
					SELECT COUNT(*)
					FROM [dbo].[Ixrovik.AgentMemories] WITH (NOLOCK)
					WHERE " + SharedScopePredicate + @" = @ScopeId
					  AND LTRIM(RTRIM(LOWER(ISNULL(Title, '')))) = @Title
					  AND ((@Languages IS NULL AND (Languages IS NULL OR Languages = N''))
					       OR LTRIM(RTRIM(LOWER(ISNULL(Languages, '')))) = @Languages)
					  AND (@ExcludeId IS NULL OR Id <> @ExcludeId)", conn);
                cmd.Parameters.AddWithValue("@ScopeId", scopeId);
                AddScopeStore(cmd, scopeStore);
                cmd.Parameters.AddWithValue("@Title", normalizedTitle);
                cmd.Parameters.AddWithValue("@Languages", (object)normalizedLanguages ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@ExcludeId", (object)excludeEntryId ?? DBNull.Value);
                return (int)cmd.ExecuteScalar() > 0;
            }
        }

        /// <summary>
        /// Inserts one memory row and returns true when a row was written.
        /// </summary>
        public virtual bool AddEntry(AgentMemoryEntry entry)
        {
            // Since && binds tighter than ||, this rejects a null entry, or a scoped entry whose
            // scope store is blank.
            if (entry == null || entry.ScopeId.HasValue && string.IsNullOrWhiteSpace(entry.ScopeStore)) return false;
            if (!HasConnectionString) return false;

            using (var conn = new SqlConnection(_connectionString))
            {
                OpenConnection(conn);
                var cmd = new SqlCommand(@"
					INSERT INTO [dbo].[Ixrovik.AgentMemories]
						(Id, UserId, ProfileId, ScopeId, ScopeStore, Languages, LoadMode, Title, Content, CreatedBy, CreatedDate, UpdatedDate)
					VALUES
						(@Id, @UserId, @ProfileId, @ScopeId, @ScopeStore, @Languages, @LoadMode, @Title, @Content, @CreatedBy, @CreatedDate, @UpdatedDate)", conn);
                cmd.Parameters.AddWithValue("@Id", entry.Id);
                cmd.Parameters.AddWithValue("@UserId", (object)entry.UserId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@ProfileId", (object)entry.ProfileId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@ScopeId", (object)entry.ScopeId ?? DBNull.Value);
                // The store is written only for scoped entries; a personal entry always gets a
                // NULL store even if ScopeStore is set, keeping it inside PersonalScopePredicate.
                AddScopeStore(cmd, entry.ScopeId.HasValue ? entry.ScopeStore : null);
                // Languages and load mode are normalized by AgentMemoryRules before storage; a
                // null normalized languages value is stored as NULL.
                cmd.Parameters.AddWithValue("@Languages", (object)AgentMemoryRules.NormalizeLanguages(entry.Languages) ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@LoadMode", AgentMemoryRules.NormalizeLoadMode(entry.LoadMode));
                cmd.Parameters.AddWithValue("@Title", (object)entry.Title ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@Content", entry.Content);
                cmd.Parameters.AddWithValue("@CreatedBy", (object)entry.CreatedBy ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@CreatedDate", entry.CreatedDate);
                cmd.Parameters.AddWithValue("@UpdatedDate", entry.UpdatedDate);

                return cmd.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Updates title, content and load mode of a personal memory owned by the user; languages
        /// and profile are left unchanged.
        /// </summary>
        public bool UpdateEntry(Guid id, string userId, string title, string content, string loadMode, DateTime updatedDate)
        {
            return UpdateEntryCore(id, title, content, loadMode, updatedDate, "AND UserId = @UserId AND ScopeId IS NULL AND ScopeStore IS NULL", userId);
        }

        /// <summary>
        /// Edits a shared memory and can optionally move it to a new scope id and store; the row is
        /// changed only if it still sits under the original scope id and store.
        /// </summary>
        public virtual bool UpdateSubtreeEntry(Guid id, string scopeStore, Guid originalScopeId, string title, string content, string languages, string loadMode, DateTime updatedDate, Guid? newScopeId = null, string newScopeStore = null)
        {
            // Bad input returns false rather than throwing: a blank original store, an empty
            // original scope, or, when moving, an empty new scope id or a new store that is blank,
            // longer than 450 characters, or padded with whitespace.
            if (!HasConnectionString || string.IsNullOrWhiteSpace(scopeStore) || originalScopeId == Guid.Empty
                || newScopeId != null && (newScopeId == Guid.Empty || string.IsNullOrWhiteSpace(newScopeStore)
                    || newScopeStore.Length > 450 || newScopeStore != newScopeStore.Trim())) return false;
            // The move is added to the SET clause only when a new scope id is given; without one,
            // scope and store stay as they are.
            var scopeUpdate = newScopeId != null ? ", ScopeId = @NewScopeId, ScopeStore = @NewScopeStore" : "";
            using (var conn = new SqlConnection(_connectionString))
            {
                OpenConnection(conn);
                var cmd = new SqlCommand(@"
					UPDATE [dbo].[Ixrovik.AgentMemories]
					SET Title = @Title, Content = @Content, Languages = @Languages, LoadMode = @LoadMode, UpdatedDate = @UpdatedDate" + scopeUpdate + @"
					WHERE Id = @Id AND UserId IS NULL AND ProfileId IS NULL AND ScopeId = @OriginalScopeId AND ScopeStore = @ScopeStore", conn);
                cmd.Parameters.AddWithValue("@Id", id);
                cmd.Parameters.AddWithValue("@Title", (object)title ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@Content", content);
                cmd.Parameters.AddWithValue("@Languages", (object)AgentMemoryRules.NormalizeLanguages(languages) ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@LoadMode", AgentMemoryRules.NormalizeLoadMode(loadMode));
                cmd.Parameters.AddWithValue("@UpdatedDate", updatedDate);
                if (newScopeId != null)
                {
                    cmd.Parameters.AddWithValue("@NewScopeId", newScopeId.Value);
                    cmd.Parameters.Add("@NewScopeStore", SqlDbType.NVarChar, 450).Value = (object)newScopeStore ?? DBNull.Value;
                }
                cmd.Parameters.AddWithValue("@OriginalScopeId", originalScopeId);
                // The original store is bound through AddScopeStore, so a padded or over-long
                // original store throws ArgumentException instead of returning false.
                AddScopeStore(cmd, scopeStore);
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        private bool UpdateEntryCore(Guid id, string title, string content, string loadMode, DateTime updatedDate, string scopePredicate, string userId)
        {
            if (!HasConnectionString) return false;

            using (var conn = new SqlConnection(_connectionString))
            {
                OpenConnection(conn);
                var cmd = new SqlCommand(@"
					UPDATE [dbo].[Ixrovik.AgentMemories]
					SET Title = @Title, Content = @Content, LoadMode = @LoadMode, UpdatedDate = @UpdatedDate
					WHERE Id = @Id " + scopePredicate, conn);
                cmd.Parameters.AddWithValue("@Id", id);
                cmd.Parameters.AddWithValue("@Title", (object)title ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@Content", content);
                cmd.Parameters.AddWithValue("@LoadMode", AgentMemoryRules.NormalizeLoadMode(loadMode));
                cmd.Parameters.AddWithValue("@UpdatedDate", updatedDate);
                // @UserId is bound only when a user id is given, so a predicate naming @UserId
                // needs a non-null userId to run.
                if (userId != null)
                    cmd.Parameters.AddWithValue("@UserId", userId);

                // Returns false when no row matched the id together with the predicate, for
                // example when the entry belongs to another user.
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Deletes a personal memory only when it belongs to the user and has no scope.
        /// </summary>
        public bool DeleteEntry(Guid id, string userId)
        {
            return DeleteEntryCore(id, "AND UserId = @UserId AND ScopeId IS NULL AND ScopeStore IS NULL", userId);
        }

        /// <summary>
        /// Deletes a shared memory only when it still sits under the given scope id and store.
        /// </summary>
        public virtual bool DeleteSubtreeEntry(Guid id, string scopeStore, Guid originalScopeId)
        {
            return DeleteEntryCore(id, "AND UserId IS NULL AND ProfileId IS NULL AND ScopeId = @OriginalScopeId AND ScopeStore = @ScopeStore", null, scopeStore, originalScopeId);
        }

        /// <summary>
        /// Shared by both delete paths; the scope store and original scope id are bound together,
        /// and only when a scope id is given, which the shared-scope predicate needs.
        /// </summary>
        private bool DeleteEntryCore(Guid id, string scopePredicate, string userId, string scopeStore = null, Guid? originalScopeId = null)
        {
            if (!HasConnectionString) return false;

            using (var conn = new SqlConnection(_connectionString))
            {
                OpenConnection(conn);
                var cmd = new SqlCommand(@"
					DELETE FROM [dbo].[Ixrovik.AgentMemories]
					WHERE Id = @Id " + scopePredicate, conn);
                cmd.Parameters.AddWithValue("@Id", id);
                if (originalScopeId.HasValue)
                {
                    cmd.Parameters.AddWithValue("@OriginalScopeId", originalScopeId.Value);
                    // A null store binds as NULL, so the shared predicate then matches nothing and
                    // the delete returns false.
                    AddScopeStore(cmd, scopeStore);
                }
                if (userId != null)
                    cmd.Parameters.AddWithValue("@UserId", userId);

                return cmd.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Returns readable messages for each expected table or column that is absent; an empty
        /// list means everything was found, or that there is no connection string.
        /// </summary>
        public List<string> GetMissingTables()
        {
            var missingTables = new List<string>();
            if (!HasConnectionString) return missingTables;

            using (var conn = new SqlConnection(_connectionString))
            {
                // Opens directly without the session settings of OpenConnection, since only
                // INFORMATION_SCHEMA is queried here.
                conn.Open();
                CheckTable(conn, missingTables, "Ixrovik.AgentMemories", new[] { "Id", "UserId", "ProfileId", "ScopeId", "ScopeStore", "Languages", "LoadMode", "Title", "Content", "CreatedBy", "CreatedDate", "UpdatedDate" });
                CheckTable(conn, missingTables, "Ixrovik.Agents.LoadedMemories", new[] { "Id", "AgentId", "MemoryId", "LoadedBy", "Reason", "LoadedDate" });
            }

            return missingTables;
        }

        /// <summary>
        /// Adds at most one message per table: either that the table is missing, or a single line
        /// naming all of its missing columns.
        /// </summary>
        private static void CheckTable(SqlConnection connection, List<string> missingTables, string tableName, IReadOnlyList<string> requiredColumns)
        {
            bool tableExists;
            // Matches on TABLE_NAME only, so a table of that name in any schema counts as present.
            using (var cmd = new SqlCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @TableName", connection))
            {
                cmd.Parameters.AddWithValue("@TableName", tableName);
                tableExists = (int)cmd.ExecuteScalar() > 0;
            }
            if (!tableExists)
            {
                missingTables.Add("Table missing: " + tableName);
                // When the table is absent its columns are not checked, giving one message instead
                // of one per column.
                return;
            }

            var missingColumns = new List<string>();
            foreach (var column in requiredColumns)
            {
                // Runs one query per required column; for example, a table lacking Reason and
                // LoadedDate yields "Table ... missing columns: Reason, LoadedDate".
                using (var cmd = new SqlCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @TableName AND COLUMN_NAME = @ColumnName", connection))
                {
                    cmd.Parameters.AddWithValue("@TableName", tableName);
                    cmd.Parameters.AddWithValue("@ColumnName", column);
                    if ((int)cmd.ExecuteScalar() == 0) missingColumns.Add(column);
                }
            }
            if (missingColumns.Count > 0)
                missingTables.Add("Table " + tableName + " missing columns: " + string.Join(", ", missingColumns));
        }

        /// <summary>
        /// Maps the current reader row to an entry by column name, so it works with both the plain
        /// Columns select and the aliased join in GetSubtreeEntries.
        /// </summary>
        private static AgentMemoryEntry ReadEntry(SqlDataReader reader)
        {
            int userIdOrdinal = reader.GetOrdinal("UserId");
            int profileIdOrdinal = reader.GetOrdinal("ProfileId");
            int scopeIdOrdinal = reader.GetOrdinal("ScopeId");
            int languagesOrdinal = reader.GetOrdinal("Languages");
            int loadModeOrdinal = reader.GetOrdinal("LoadMode");
            int titleOrdinal = reader.GetOrdinal("Title");
            int createdByOrdinal = reader.GetOrdinal("CreatedBy");

            // Id, Content, CreatedDate and UpdatedDate are read with no null check, so rows must
            // hold values there; the other columns map NULL to null.
            return new AgentMemoryEntry
            {
                Id = reader.GetGuid(reader.GetOrdinal("Id")),
                UserId = reader.IsDBNull(userIdOrdinal) ? null : reader.GetString(userIdOrdinal),
                ProfileId = reader.IsDBNull(profileIdOrdinal) ? (Guid?)null : reader.GetGuid(profileIdOrdinal),
                ScopeId = reader.IsDBNull(scopeIdOrdinal) ? null : (Guid?)reader.GetGuid(scopeIdOrdinal),
                ScopeStore = reader.IsDBNull(reader.GetOrdinal("ScopeStore")) ? null : reader.GetString(reader.GetOrdinal("ScopeStore")),
                Languages = reader.IsDBNull(languagesOrdinal) ? null : reader.GetString(languagesOrdinal),
                LoadMode = reader.IsDBNull(loadModeOrdinal) ? null : reader.GetString(loadModeOrdinal),
                Title = reader.IsDBNull(titleOrdinal) ? null : reader.GetString(titleOrdinal),
                Content = reader.GetString(reader.GetOrdinal("Content")),
                CreatedBy = reader.IsDBNull(createdByOrdinal) ? null : reader.GetString(createdByOrdinal),
                CreatedDate = reader.GetDateTime(reader.GetOrdinal("CreatedDate")),
                UpdatedDate = reader.GetDateTime(reader.GetOrdinal("UpdatedDate"))
            };
        }

        private static void AddScopeStore(SqlCommand command, string scopeStore)
        {
            if (scopeStore != null && (string.IsNullOrWhiteSpace(scopeStore) || scopeStore.Length > 450 || scopeStore != scopeStore.Trim()))
                throw new ArgumentException("A concrete scope store of at most 450 characters is required.", nameof(scopeStore));
            command.Parameters.Add("@ScopeStore", SqlDbType.NVarChar, 450).Value = (object)scopeStore ?? DBNull.Value;
        }

        /// <summary>
        /// Opens the connection and sets the session options every query here runs under; with
        /// ANSI_NULLS ON, comparisons against NULL never match.
        /// </summary>
        private static void OpenConnection(SqlConnection connection)
        {
            connection.Open();
            // These seven settings are the ones SQL Server requires for statements that touch
            // indexed views or indexes on computed columns.
            using (var compatibility = new SqlCommand("SET ANSI_NULLS ON; SET QUOTED_IDENTIFIER ON; SET ANSI_PADDING ON; SET ANSI_WARNINGS ON; SET ARITHABORT ON; SET CONCAT_NULL_YIELDS_NULL ON; SET NUMERIC_ROUNDABORT OFF;", connection))
                compatibility.ExecuteNonQuery();
        }
    }
}
