/*
 * Reads and writes suggested edits in SQL Server through ADO.NET. It offers an upsert by Id,
 * lookups by id, by main item version (optionally limited to edits made since a review began) and
 * by recency, a delete, and suggestion counts over a review's collection items. Every row read
 * goes through ReadSuggestedEdit, which mirrors the write side: some NULL text columns come back
 * as empty strings, others as null. The two count methods work in a fixed order: a query builder
 * inlines item ids as reparsed GUID strings and fills a language-to-parameter-name dictionary, and
 * the caller then binds every entry of that dictionary on the command before executing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.SuggestedEdits
{
    /// <summary>
    /// Persists suggested edits in the [Ixrovik.SuggestedEdits] table. Every method opens and
    /// disposes its own connection, so one instance can be shared across concurrent calls.
    /// </summary>
    public class SuggestedEditsStore
    {
        /// <summary>
        /// Each method builds a fresh SqlConnection from this value, so no connection state is kept
        /// between calls.
        /// </summary>
        private readonly string _connectionString;

        public SuggestedEditsStore(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Used for columns written as empty text rather than NULL. A plain null given to
        /// AddWithValue leaves the parameter without a value, and SqlClient then rejects the
        /// command as missing that parameter.
        /// </summary>
        private static object RequiredString(string value)
        {
            return value ?? string.Empty;
        }

        /// <summary>
        /// Used for columns that may hold SQL NULL. The cast to object gives the ?? operator a
        /// common type for string and DBNull.
        /// </summary>
        private static object NullableString(string value)
        {
            return value ?? (object)DBNull.Value;
        }

        /// <summary>
        /// A single MERGE keyed on Id: if a row exists, every other column is overwritten, Created
        /// included; otherwise a new row is inserted. Callers must therefore pass a fully populated
        /// edit, because any field left at its default replaces the stored value.
        /// </summary>
        public async Task CreateOrUpdateSuggestedEditAsync(SuggestedEdit edit)
        {
            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(@"
MERGE INTO [Ixrovik.SuggestedEdits] AS Target
USING (SELECT @Id AS Id) AS Source
ON Target.Id = Source.Id
WHEN MATCHED THEN
    UPDATE SET 
        MainItemId = @MainItemId,
        MainItemLanguage = @MainItemLanguage,
        MainItemVersion = @MainItemVersion,
        ItemId = @ItemId,
        FieldId = @FieldId,
        OldValue = @OldValue,
        NewValue = @NewValue,
        Author = @Author,
		AuthorDisplayName = @AuthorDisplayName,
        Created = @Created,
        Status = @Status,
        UpdatedBy = @UpdatedBy,
        Updated = @Updated,
        Comments = @Comments,
        Type = @Type
WHEN NOT MATCHED THEN
    INSERT (Id, MainItemId, MainItemLanguage, MainItemVersion, ItemId, FieldId, OldValue, NewValue, Author, AuthorDisplayName, Created, Status, UpdatedBy, Updated, Comments, Type)
    VALUES (@Id, @MainItemId, @MainItemLanguage, @MainItemVersion, @ItemId, @FieldId, @OldValue, @NewValue, @Author, @AuthorDisplayName, @Created, @Status, @UpdatedBy, @Updated, @Comments, @Type);", connection))
            {
                // Guids, the version and the dates are bound as they are. Language, OldValue,
                // NewValue, Status, UpdatedBy and Type go through RequiredString, while Author,
                // AuthorDisplayName and Comments go through NullableString, matching how
                // ReadSuggestedEdit maps NULL back.
                command.Parameters.AddWithValue("@Id", edit.Id);
                command.Parameters.AddWithValue("@MainItemId", edit.MainItemId);
                command.Parameters.AddWithValue("@MainItemLanguage", RequiredString(edit.MainItemLanguage));
                command.Parameters.AddWithValue("@MainItemVersion", edit.MainItemVersion);
                command.Parameters.AddWithValue("@ItemId", edit.ItemId);
                command.Parameters.AddWithValue("@FieldId", edit.FieldId);
                command.Parameters.AddWithValue("@OldValue", RequiredString(edit.OldValue));
                command.Parameters.AddWithValue("@NewValue", RequiredString(edit.NewValue));
                command.Parameters.AddWithValue("@Author", NullableString(edit.Author));
                command.Parameters.AddWithValue("@AuthorDisplayName", NullableString(edit.AuthorDisplayName));
                command.Parameters.AddWithValue("@Created", edit.Created);
                command.Parameters.AddWithValue("@Status", RequiredString(edit.Status));
                command.Parameters.AddWithValue("@UpdatedBy", RequiredString(edit.UpdatedBy));
                command.Parameters.AddWithValue("@Updated", edit.Updated);
                command.Parameters.AddWithValue("@Comments", NullableString(edit.Comments));
                command.Parameters.AddWithValue("@Type", RequiredString(edit.Type));

                // The connection is opened only after every parameter is in place, and both using
                // blocks dispose it even if execution throws.
                await connection.OpenAsync();
                await command.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Returns the mapped edit, or null when no row has this Id. NOLOCK lets the read see rows
        /// that are not yet committed.
        /// </summary>
        public async Task<SuggestedEdit> GetSuggestedEditByIdAsync(Guid id)
        {
            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(@"
SELECT Id, MainItemId, MainItemLanguage, MainItemVersion, ItemId, FieldId, OldValue, NewValue, Author, AuthorDisplayName, Created, Status, UpdatedBy, Updated, Comments, Type
FROM [Ixrovik.SuggestedEdits] WITH (NOLOCK)
WHERE Id = @Id", connection))
            {
                command.Parameters.AddWithValue("@Id", id);

                await connection.OpenAsync();
                using (var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow))
                {
                    if (await reader.ReadAsync())
                    {
                        var edit = ReadSuggestedEdit(reader);
                        return edit;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// With reviewId, the join condition only looks at the review row, so the join acts as a
        /// filter: it keeps edits created at or after that review's CreatedAt, and it returns
        /// nothing if no review has that id. Without reviewId, every edit of the item version is
        /// returned. Both queries sort newest first.
        /// </summary>
        public async Task<IEnumerable<SuggestedEdit>> GetSuggestedEditsByMainItemAsync(Guid mainItemId, string mainItemLanguage, int mainItemVersion, Guid? reviewId = null)
        {
            string query;
            
            if (reviewId.HasValue)
            {
                query = @"
SELECT s.Id, s.MainItemId, s.MainItemLanguage, s.MainItemVersion, s.ItemId, s.FieldId, s.OldValue, s.NewValue, s.Author, s.AuthorDisplayName, s.Created, s.Status, s.UpdatedBy, s.Updated, s.Comments, s.Type
FROM [Ixrovik.SuggestedEdits] s WITH (NOLOCK)
INNER JOIN [Ixrovik.Reviews] r WITH (NOLOCK) ON r.ReviewId = @ReviewId
WHERE s.MainItemId = @MainItemId AND s.MainItemLanguage = @MainItemLanguage AND s.MainItemVersion = @MainItemVersion
  AND s.Created >= r.CreatedAt
ORDER BY s.Created DESC";
            }
            else
            {
                query = @"
SELECT Id, MainItemId, MainItemLanguage, MainItemVersion, ItemId, FieldId, OldValue, NewValue, Author, AuthorDisplayName, Created, Status, UpdatedBy, Updated, Comments, Type
FROM [Ixrovik.SuggestedEdits] WITH (NOLOCK)
WHERE MainItemId = @MainItemId AND MainItemLanguage = @MainItemLanguage AND MainItemVersion = @MainItemVersion
ORDER BY Created DESC";
            }

            var edits = new List<SuggestedEdit>();

            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(query, connection))
            {
                command.Parameters.AddWithValue("@MainItemId", mainItemId);
                command.Parameters.AddWithValue("@MainItemLanguage", mainItemLanguage);
                command.Parameters.AddWithValue("@MainItemVersion", mainItemVersion);
                
                // @ReviewId is bound only in the branch whose SQL text refers to it.
                if (reviewId.HasValue)
                {
                    command.Parameters.AddWithValue("@ReviewId", reviewId.Value);
                }

                await connection.OpenAsync();
                using (var reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var edit = ReadSuggestedEdit(reader);
                        edits.Add(edit);
                    }
                }
            }

            // The list is filled completely before the connection closes, and it is empty rather
            // than null when no rows match.
            return edits;
        }

        /// <summary>
        /// Returns at most take edits with Created at or after since, newest first. A take of 0
        /// yields an empty list, and SQL Server rejects a negative TOP value.
        /// </summary>
        public async Task<IEnumerable<SuggestedEdit>> GetLatestSuggestedEditsAsync(DateTime since, int take)
        {
            var edits = new List<SuggestedEdit>();
            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(@"
SELECT TOP (@Take)
       Id, MainItemId, MainItemLanguage, MainItemVersion, ItemId, FieldId, OldValue, NewValue,
       Author, AuthorDisplayName, Created, Status, UpdatedBy, Updated, Comments, Type
FROM [Ixrovik.SuggestedEdits] WITH (NOLOCK)
WHERE Created >= @Since
ORDER BY Created DESC", connection))
            {
                command.Parameters.AddWithValue("@Since", since);
                command.Parameters.AddWithValue("@Take", take);

                await connection.OpenAsync();
                using (var reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var edit = ReadSuggestedEdit(reader);
                        edits.Add(edit);
                    }
                }
            }
            return edits;
        }

        /// <summary>
        /// Deleting an Id that does not exist affects no rows and raises no error.
        /// </summary>
        public async Task DeleteSuggestedEditAsync(Guid id)
        {
            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(@"
DELETE FROM [Ixrovik.SuggestedEdits]
WHERE Id = @Id", connection))
            {
                command.Parameters.AddWithValue("@Id", id);

                await connection.OpenAsync();
                await command.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Columns are looked up by name, so their order in a SELECT does not matter, but every
        /// query passed here must return all sixteen columns. Ids, version, language and dates are
        /// read without an IsDBNull check, so a NULL in any of them makes the typed getter throw.
        /// </summary>
        private static SuggestedEdit ReadSuggestedEdit(SqlDataReader reader)
        {
            var edit = new SuggestedEdit
            {
                Id = reader.GetGuid(reader.GetOrdinal("Id")),
                MainItemId = reader.GetGuid(reader.GetOrdinal("MainItemId")),
                MainItemLanguage = reader.GetString(reader.GetOrdinal("MainItemLanguage")),
                MainItemVersion = reader.GetInt32(reader.GetOrdinal("MainItemVersion")),
                ItemId = reader.GetGuid(reader.GetOrdinal("ItemId")),
                FieldId = reader.GetGuid(reader.GetOrdinal("FieldId")),
                OldValue = reader.IsDBNull(reader.GetOrdinal("OldValue")) ? string.Empty : reader.GetString(reader.GetOrdinal("OldValue")),
                NewValue = reader.IsDBNull(reader.GetOrdinal("NewValue")) ? string.Empty : reader.GetString(reader.GetOrdinal("NewValue")),
                Author = reader.IsDBNull(reader.GetOrdinal("Author")) ? null : reader.GetString(reader.GetOrdinal("Author")),
				AuthorDisplayName = reader.IsDBNull(reader.GetOrdinal("AuthorDisplayName")) ? null : reader.GetString(reader.GetOrdinal("AuthorDisplayName")),
                Created = reader.GetDateTime(reader.GetOrdinal("Created")),
                Status = reader.IsDBNull(reader.GetOrdinal("Status")) ? string.Empty : reader.GetString(reader.GetOrdinal("Status")),
                UpdatedBy = reader.IsDBNull(reader.GetOrdinal("UpdatedBy")) ? string.Empty : reader.GetString(reader.GetOrdinal("UpdatedBy")),
                Updated = reader.GetDateTime(reader.GetOrdinal("Updated")),
                Comments = reader.IsDBNull(reader.GetOrdinal("Comments")) ? null : reader.GetString(reader.GetOrdinal("Comments")),
                Type = reader.IsDBNull(reader.GetOrdinal("Type")) ? string.Empty : reader.GetString(reader.GetOrdinal("Type"))
            };
            return edit;
        }

        /// <summary>
        /// Returns 0 for a null or empty item collection without touching the database, and
        /// otherwise returns one COUNT(DISTINCT) over every matching edit.
        /// </summary>
        public async Task<int> GetSuggestedEditCountForReviewItemsAsync(IEnumerable<Services.CollectionItem> collectionItems, List<string> languages, DateTime? reviewCreatedAt = null)
        {
            if (collectionItems == null || !collectionItems.Any())
                return 0;

            var itemsList = collectionItems.ToList();
            if (!itemsList.Any())
                return 0;

            // The builder fills this map from language text to parameter name; only after that can
            // the names be bound below.
            var languageParameters = new Dictionary<string, string>();
            var query = BuildSuggestedEditCountQuery(itemsList, languages, reviewCreatedAt.HasValue, languageParameters);

            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(query, connection))
            {
                if (reviewCreatedAt.HasValue)
                {
                    command.Parameters.AddWithValue("@ReviewCreatedAt", reviewCreatedAt.Value);
                }
                foreach (var parameter in languageParameters)
                {
                    // The key is the language text and the value is its parameter name, so the two
                    // are swapped when bound.
                    command.Parameters.AddWithValue(parameter.Value, parameter.Key);
                }

                await connection.OpenAsync();
                var result = await command.ExecuteScalarAsync();
                // COUNT always yields one row, but a null or DBNull scalar is still mapped to 0 so
                // the caller always gets an integer.
                return result != null && result != DBNull.Value ? Convert.ToInt32(result) : 0;
            }
        }

        /// <summary>
        /// Returns one count per collection item and language pair, including pairs that have no
        /// suggestions, keyed by item id and language. A null or empty collection returns an empty
        /// dictionary.
        /// </summary>
        public async Task<Dictionary<string, int>> GetSuggestedEditCountsPerItemAsync(IEnumerable<Services.CollectionItem> collectionItems, List<string> languages, DateTime? reviewCreatedAt = null)
        {
            var result = new Dictionary<string, int>();
            
            if (collectionItems == null || !collectionItems.Any())
                return result;

            var itemsList = collectionItems.ToList();
            if (!itemsList.Any())
                return result;

            var languageParameters = new Dictionary<string, string>();
            var query = BuildSuggestedEditCountPerItemQuery(itemsList, languages, reviewCreatedAt.HasValue, languageParameters);

            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(query, connection))
            {
                if (reviewCreatedAt.HasValue)
                {
                    command.Parameters.AddWithValue("@ReviewCreatedAt", reviewCreatedAt.Value);
                }
                foreach (var parameter in languageParameters)
                {
                    command.Parameters.AddWithValue(parameter.Value, parameter.Key);
                }

                await connection.OpenAsync();
                using (var reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // In both query shapes the ItemId column is typed uniqueidentifier, which
                        // GetGuid requires.
                        var itemId = reader.GetGuid(reader.GetOrdinal("ItemId"));
                        var language = reader.GetString(reader.GetOrdinal("Language"));
                        var count = reader.GetInt32(reader.GetOrdinal("SuggestionCount"));
                        // A Guid formats as lowercase "D" text, so an item
                        // 11111111-2222-3333-4444-555555555555 in "en" gives the key
                        // "11111111-2222-3333-4444-555555555555-en". GROUP BY makes each pair
                        // unique, so no key is overwritten.
                        var key = $"{itemId}-{language}";
                        
                        result[key] = count;
                    }
                }
            }

            return result;
        }

        private static string LanguageParameter(Dictionary<string, string> languageParameters, string language)
        {
            string name;
            if (!languageParameters.TryGetValue(language, out name))
            {
                name = "@Lang" + languageParameters.Count;
                languageParameters[language] = name;
            }
            return name;
        }

        /// <summary>
        /// Convert.ToString turns a null value into an empty string, which Guid.Parse rejects with
        /// a FormatException. Any accepted form, braced or uppercase, comes back as lowercase "D"
        /// text of hex digits and hyphens, which is what gets placed inside the quoted SQL literal.
        /// </summary>
        private static string SafeGuid(object value)
        {
            return Guid.Parse(Convert.ToString(value)).ToString();
        }

        private string BuildSuggestedEditCountQuery(List<Services.CollectionItem> items, List<string> languages, bool filterByReviewDate, Dictionary<string, string> languageParameters)
        {
            var directItems = items.Where(i => !i.IncludeSubitems).ToList();
            var descendantItems = items.Where(i => i.IncludeSubitems).ToList();
            
            var languageFilter = "";
            if (languages != null && languages.Any() && !languages.Contains("*"))
            {
                var languageList = string.Join(",", languages.Select(l => LanguageParameter(languageParameters, l)));
                languageFilter = $"AND se.MainItemLanguage IN ({languageList})";
            }
            
            var dateFilter = filterByReviewDate ? "AND se.Created >= @ReviewCreatedAt" : "";
            
            // ReviewItems unions the direct pairs with each descendant of a subitem root, found
            // through the Descendants table's Ancestor and Descendant columns. UNION drops
            // duplicate pairs, and COUNT(DISTINCT se.Id) counts an edit once even if its item is
            // reached twice.
            if (descendantItems.Any())
            {
                // When we have descendants, use a UNION with values clause
                var directItemsValues = directItems.Any() 
                    ? string.Join(",", directItems.Select(i => $"('{SafeGuid(i.ItemId)}', {LanguageParameter(languageParameters, i.Language)})"))
                    : "('00000000-0000-0000-0000-000000000000', '')"; // Dummy value when no direct items
                var descendantItemsValues = string.Join(",", descendantItems.Select(i => $"('{SafeGuid(i.ItemId)}', {LanguageParameter(languageParameters, i.Language)})"));
                
                // With no direct items, WHERE 1=0 makes this branch return no rows while still
                // giving the UNION a first SELECT with matching ItemId and Language columns.
                var directItemsCte = directItems.Any()
                    ? $"SELECT CAST(ItemId AS uniqueidentifier) AS ItemId, Language\n    FROM (VALUES {directItemsValues}) AS DirectItems(ItemId, Language)"
                    : "SELECT CAST('00000000-0000-0000-0000-000000000000' AS uniqueidentifier) AS ItemId, '' AS Language WHERE 1=0";
                
                return $@"
WITH ReviewItems AS (
    -- Direct items without descendants
    {directItemsCte}
    
    UNION
    
    -- Items with descendants
    SELECT d.Descendant AS ItemId, ci.Language
    FROM (VALUES {descendantItemsValues}) AS CollectionItems(ItemId, Language)
    CROSS APPLY (
        SELECT Descendant FROM Descendants WHERE Ancestor = CAST(CollectionItems.ItemId AS uniqueidentifier)
    ) d
    CROSS APPLY (SELECT Language FROM (VALUES (CollectionItems.Language)) AS L(Language)) ci
)
SELECT COUNT(DISTINCT se.Id) AS SuggestionCount
FROM ReviewItems
INNER JOIN [Ixrovik.SuggestedEdits] se ON se.MainItemId = ReviewItems.ItemId AND se.MainItemLanguage = ReviewItems.Language
WHERE ReviewItems.ItemId != CAST('00000000-0000-0000-0000-000000000000' AS uniqueidentifier) {languageFilter} {dateFilter}";
            }
            else
            {
                // Only direct items - use simpler VALUES clause
                if (!directItems.Any())
                    return "SELECT 0 AS SuggestionCount";
                    
                var directItemsValues = string.Join(",", directItems.Select(i => $"('{SafeGuid(i.ItemId)}', {LanguageParameter(languageParameters, i.Language)})"));
                
                // VALUES carries the ids as text, so they are cast in the join. WHERE 1=1 lets the
                // optional filters be appended with a leading AND.
                return $@"
SELECT COUNT(DISTINCT se.Id) AS SuggestionCount
FROM (VALUES {directItemsValues}) AS ReviewItems(ItemId, Language)
INNER JOIN [Ixrovik.SuggestedEdits] se ON se.MainItemId = CAST(ReviewItems.ItemId AS uniqueidentifier) AND se.MainItemLanguage = ReviewItems.Language
WHERE 1=1 {languageFilter} {dateFilter}";
            }
        }

        /// <summary>
        /// Produces the same item set as the total-count query, but as one row per item and
        /// language with its own count. An empty item list produces a typed query that returns no
        /// rows, so the reader loop adds nothing.
        /// </summary>
        private string BuildSuggestedEditCountPerItemQuery(List<Services.CollectionItem> items, List<string> languages, bool filterByReviewDate, Dictionary<string, string> languageParameters)
        {
            var directItems = items.Where(i => !i.IncludeSubitems).ToList();
            var descendantItems = items.Where(i => i.IncludeSubitems).ToList();
            
            var languageFilter = "";
            if (languages != null && languages.Any() && !languages.Contains("*"))
            {
                var languageList = string.Join(",", languages.Select(l => LanguageParameter(languageParameters, l)));
                languageFilter = $"AND se.MainItemLanguage IN ({languageList})";
            }
            
            var dateFilter = filterByReviewDate ? "AND se.Created >= @ReviewCreatedAt" : "";
            
            if (descendantItems.Any())
            {
                // When we have descendants, use a UNION with values clause
                var directItemsValues = directItems.Any() 
                    ? string.Join(",", directItems.Select(i => $"('{SafeGuid(i.ItemId)}', {LanguageParameter(languageParameters, i.Language)})"))
                    : "('00000000-0000-0000-0000-000000000000', '')"; // Dummy value when no direct items
                var descendantItemsValues = string.Join(",", descendantItems.Select(i => $"('{SafeGuid(i.ItemId)}', {LanguageParameter(languageParameters, i.Language)})"));
                
                var directItemsCte = directItems.Any()
                    ? $"SELECT CAST(ItemId AS uniqueidentifier) AS ItemId, Language\n    FROM (VALUES {directItemsValues}) AS DirectItems(ItemId, Language)"
                    : "SELECT CAST('00000000-0000-0000-0000-000000000000' AS uniqueidentifier) AS ItemId, '' AS Language WHERE 1=0";
                
                // The language and date filters sit in the LEFT JOIN's ON clause rather than in
                // WHERE. That way an item with no qualifying edit still appears, with
                // COUNT(DISTINCT se.Id) equal to 0, instead of being dropped.
                return $@"
WITH ReviewItems AS (
    -- Direct items without descendants
    {directItemsCte}
    
    UNION
    
    -- Items with descendants
    SELECT d.Descendant AS ItemId, ci.Language
    FROM (VALUES {descendantItemsValues}) AS CollectionItems(ItemId, Language)
    CROSS APPLY (
        SELECT Descendant FROM Descendants WHERE Ancestor = CAST(CollectionItems.ItemId AS uniqueidentifier)
    ) d
    CROSS APPLY (SELECT Language FROM (VALUES (CollectionItems.Language)) AS L(Language)) ci
)
SELECT ReviewItems.ItemId, ReviewItems.Language, COUNT(DISTINCT se.Id) AS SuggestionCount
FROM ReviewItems
LEFT JOIN [Ixrovik.SuggestedEdits] se ON se.MainItemId = ReviewItems.ItemId AND se.MainItemLanguage = ReviewItems.Language {languageFilter} {dateFilter}
WHERE ReviewItems.ItemId != CAST('00000000-0000-0000-0000-000000000000' AS uniqueidentifier)
GROUP BY ReviewItems.ItemId, ReviewItems.Language";
            }
            else
            {
                // Only direct items - use simpler VALUES clause
                if (!directItems.Any())
                    return "SELECT CAST('00000000-0000-0000-0000-000000000000' AS uniqueidentifier) AS ItemId, '' AS Language, 0 AS SuggestionCount WHERE 1=0";
                    
                var directItemsValues = string.Join(",", directItems.Select(i => $"('{SafeGuid(i.ItemId)}', {LanguageParameter(languageParameters, i.Language)})"));
                
                // The SELECT casts ItemId because the VALUES column is text, and the reader reads
                // this column with GetGuid.
                return $@"
SELECT CAST(ReviewItems.ItemId AS uniqueidentifier) AS ItemId, ReviewItems.Language, COUNT(DISTINCT se.Id) AS SuggestionCount
FROM (VALUES {directItemsValues}) AS ReviewItems(ItemId, Language)
LEFT JOIN [Ixrovik.SuggestedEdits] se ON se.MainItemId = CAST(ReviewItems.ItemId AS uniqueidentifier) AND se.MainItemLanguage = ReviewItems.Language {languageFilter} {dateFilter}
GROUP BY ReviewItems.ItemId, ReviewItems.Language";
            }
        }
    }
}
