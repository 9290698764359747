/*
 * Stores suggested edits in one SQL Server table and reads them back, opening a new connection for
 * every call. Create, update and delete all bind their values through AddEditParameters, which
 * first runs SuggestedEditIdentity.RequireWritable on the edit. Update and delete only touch a row
 * whose identity columns all match the edit, and update also requires the expected status, Updated
 * stamp and authorship, so a stale caller gets false instead of overwriting. Reads map rows
 * through ReadSuggestedEdit. Scoped reads and counts send their scopes as a JSON array that
 * OPENJSON unpacks, after RequireReadScope has checked each scope.
 */
using System.Data.SqlClient;
using System.Linq;
using Newtonsoft.Json;
using Ixrovik.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace Ixrovik.SuggestedEdits
{
  public class SuggestedEditsStore
  {
    /// <summary>
    /// Each method opens and disposes its own connection from this string, so no connection or
    /// transaction spans two calls.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Optional; when null, ExpandCountItemsAsync uses its own checks and rejects subtree items
    /// instead of expanding them.
    /// </summary>
    private readonly CollectionMembershipService _membership;

    public SuggestedEditsStore(string connectionString, CollectionMembershipService membership = null)
    {
      _connectionString = connectionString;
      _membership = membership;
    }
    /// <summary>
    /// Turns null into an empty string, so these columns receive '' rather than SQL NULL; for
    /// example, a null Status is written as ''.
    /// </summary>
    private static object RequiredString(string value) => value ?? string.Empty;
    /// <summary>
    /// Turns null into DBNull.Value, because ADO.NET treats a parameter whose Value is a C# null as
    /// not supplied rather than as SQL NULL.
    /// </summary>
    private static object NullableString(string value) => value == null ? (object)DBNull.Value : value;

    // Optimistic-CAS update: a row only changes while it still shows what the caller
    // last saw (Updated == expectedUpdated) and still carries the expected status.
    // Unless ownership may be overridden, only the edit's author can change it.
    public virtual async Task<bool> TryUpdateSuggestedEditAsync(SuggestedEdit edit, DateTime expectedUpdated, string expectedStatus, string actor, bool canOverrideOwnership)
    {
      // The WHERE clause reuses the SET parameters for the identity columns, so an update cannot
      // move an edit to another store, item, language, version, field or type: such a call matches
      // nothing. ItemVersion needs the explicit IS NULL pair because NULL = NULL is not true in
      // SQL. Languages and Type compare with a binary collation, so case matters, while Status and
      // Author compare case-insensitively through LOWER. Without the override, a row with a NULL
      // Author can never be updated.
      const string sql = @"
UPDATE [Ixrovik.SuggestedEdits]
SET MainItemId = @MainItemId,
    MainItemLanguage = @MainItemLanguage,
    MainItemVersion = @MainItemVersion,
    ItemId = @ItemId,
    ItemLanguage = @ItemLanguage,
    ItemVersion = @ItemVersion,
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
WHERE Id = @Id
  AND MainItemStore = @MainItemStore AND TargetStore = @TargetStore
  AND MainItemId = @MainItemId AND MainItemLanguage = @MainItemLanguage COLLATE Latin1_General_100_BIN2 AND MainItemVersion = @MainItemVersion
  AND ItemId = @ItemId AND ItemLanguage = @ItemLanguage COLLATE Latin1_General_100_BIN2
  AND (ItemVersion = @ItemVersion OR (ItemVersion IS NULL AND @ItemVersion IS NULL))
  AND FieldId = @FieldId AND Type = @Type COLLATE Latin1_General_100_BIN2
  AND LOWER(Status) = LOWER(@ExpectedStatus)
  AND Updated = @ExpectedUpdated
  AND (@CanOverrideOwnership = 1 OR
       (Author IS NOT NULL AND @Actor IS NOT NULL AND LOWER(Author) = LOWER(@Actor)));";

      using (SqlConnection connection = new SqlConnection(this._connectionString))
      using (SqlCommand command = new SqlCommand(sql, connection))
      {
        // Binding the edit first means RequireWritable can throw before any connection is opened.
        AddEditParameters(command, edit);
        // Compared with exact equality to the stored Updated value, so the caller must pass the
        // stamp exactly as it was read.
        command.Parameters.AddWithValue("@ExpectedUpdated", expectedUpdated);
        command.Parameters.AddWithValue("@ExpectedStatus", RequiredString(expectedStatus));
        command.Parameters.AddWithValue("@Actor", NullableString(actor));
        // A bool binds as a SQL bit, which is what the "= 1" test in the query expects.
        command.Parameters.AddWithValue("@CanOverrideOwnership", canOverrideOwnership);

        await connection.OpenAsync();
        // Returns true only when exactly one row changed. Zero rows covers every failure case: the
        // row was deleted, Updated moved on, the status differs, or the actor is not the author.
        return await command.ExecuteNonQueryAsync() == 1;
      }
    }

    public virtual async Task<bool> TryCreateSuggestedEditAsync(SuggestedEdit edit)
    {
      // HOLDLOCK keeps the key-range lock from the match check through the insert, so two
      // concurrent creates with the same Id cannot both see "not matched".
      const string sql = @"
MERGE INTO [Ixrovik.SuggestedEdits] WITH (HOLDLOCK) AS Target
USING (SELECT @Id AS Id) AS Source
ON Target.Id = Source.Id
WHEN NOT MATCHED THEN
    INSERT (Id, MainItemStore, TargetStore, MainItemId, MainItemLanguage, MainItemVersion, ItemId, ItemLanguage, ItemVersion, FieldId, OldValue, NewValue, Author, AuthorDisplayName, Created, Status, UpdatedBy, Updated, Comments, Type)
    VALUES (@Id, @MainItemStore, @TargetStore, @MainItemId, @MainItemLanguage, @MainItemVersion, @ItemId, @ItemLanguage, @ItemVersion, @FieldId, @OldValue, @NewValue, @Author, @AuthorDisplayName, @Created, @Status, @UpdatedBy, @Updated, @Comments, @Type);";

      using (SqlConnection connection = new SqlConnection(this._connectionString))
      using (SqlCommand command = new SqlCommand(sql, connection))
      {
        AddEditParameters(command, edit);
        await connection.OpenAsync();
        // Returns false when a row with this Id already exists; that row is left unchanged.
        return await command.ExecuteNonQueryAsync() == 1;
      }
    }

    /// <summary>
    /// Shared by create, update and delete, so every one of their SQL texts can use the same
    /// parameter names. A new column needs a parameter here and a matching read in
    /// ReadSuggestedEdit.
    /// </summary>
    internal static void AddEditParameters(SqlCommand command, SuggestedEdit edit)
    {
      SuggestedEditIdentity.RequireWritable(edit);
      // The store columns are bound with an explicit NVarChar(450) type instead of AddWithValue
      // inference.
      _ = command.Parameters.Add("@MainItemStore", SqlDbType.NVarChar, 450).Value = edit.MainItemStore;
      _ = command.Parameters.Add("@TargetStore", SqlDbType.NVarChar, 450).Value = edit.TargetStore;
      command.Parameters.AddWithValue("@Id", edit.Id);
      command.Parameters.AddWithValue("@MainItemId", edit.MainItemId);
      command.Parameters.AddWithValue("@MainItemLanguage", RequiredString(edit.MainItemLanguage));
      command.Parameters.AddWithValue("@MainItemVersion", edit.MainItemVersion);
      command.Parameters.AddWithValue("@ItemId", edit.ItemId);
      command.Parameters.AddWithValue("@ItemLanguage", NullableString(edit.ItemLanguage));
      // Typed as Int so that DBNull still carries a SQL type; a null ItemVersion becomes DBNull
      // and meets the "IS NULL" branch of the update and delete filters.
      _ = command.Parameters.Add("@ItemVersion", SqlDbType.Int).Value = edit.ItemVersion ?? (object)DBNull.Value;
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
    }

    /// <summary>
    /// Looks up a single edit by Id, with no scope check, and returns null when no row has that Id.
    /// </summary>
    public virtual async Task<SuggestedEdit> GetSuggestedEditByIdAsync(Guid id)
    {
      const string sql = @"
SELECT Id, MainItemStore, TargetStore, MainItemId, MainItemLanguage, MainItemVersion, ItemId, ItemLanguage, ItemVersion, FieldId, OldValue, NewValue, Author, AuthorDisplayName, Created, Status, UpdatedBy, Updated, Comments, Type
FROM [Ixrovik.SuggestedEdits]
WHERE Id = @Id";

      using (SqlConnection connection = new SqlConnection(this._connectionString))
      using (SqlCommand command = new SqlCommand(sql, connection))
      {
        command.Parameters.AddWithValue("@Id", id);

        await connection.OpenAsync();
        // SingleRow tells the provider that at most one row is expected.
        using (SqlDataReader reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow))
        {
          if (await reader.ReadAsync())
          {
            return ReadSuggestedEdit(reader);
          }
        }
      }

      return null;
    }

    /// <summary>
    /// RequireReadScope runs before any SQL is sent. In the query, a language of "*" matches every
    /// language and a null version matches every version. Rows with a NULL TargetStore are never
    /// returned, and results are ordered newest first.
    /// </summary>
    public virtual async Task<IEnumerable<SuggestedEdit>> GetSuggestedEditsByMainItemAsync(string mainItemStore, Guid mainItemId, string mainItemLanguage, int? mainItemVersion, Guid? reviewId = null)
    {
      Ixrovik.Reviews.CommentsStore.RequireReadScope(mainItemStore, mainItemId, mainItemLanguage, mainItemVersion);

      const string sql = @"
SELECT Id, MainItemStore, TargetStore, MainItemId, MainItemLanguage, MainItemVersion, ItemId, ItemLanguage, ItemVersion, FieldId, OldValue, NewValue, Author, AuthorDisplayName, Created, Status, UpdatedBy, Updated, Comments, Type
FROM [Ixrovik.SuggestedEdits]
WHERE MainItemStore = @MainItemStore AND MainItemId = @MainItemId AND (@MainItemLanguage = N'*' OR MainItemLanguage = @MainItemLanguage COLLATE Latin1_General_100_BIN2) AND (@MainItemVersion IS NULL OR MainItemVersion = @MainItemVersion) AND TargetStore IS NOT NULL
ORDER BY Created DESC";

      // The inner join to the review only supplies r.CreatedAt for the date filter. If no review
      // has this ReviewId, the join yields nothing and the list comes back empty.
      const string reviewScopedSql = @"
SELECT s.Id, s.MainItemStore, s.TargetStore, s.MainItemId, s.MainItemLanguage, s.MainItemVersion, s.ItemId, s.ItemLanguage, s.ItemVersion, s.FieldId, s.OldValue, s.NewValue, s.Author, s.AuthorDisplayName, s.Created, s.Status, s.UpdatedBy, s.Updated, s.Comments, s.Type
FROM [Ixrovik.SuggestedEdits] s
INNER JOIN [Ixrovik.Reviews] r ON r.ReviewId = @ReviewId
WHERE s.MainItemStore = @MainItemStore AND s.MainItemId = @MainItemId AND (@MainItemLanguage = N'*' OR s.MainItemLanguage = @MainItemLanguage COLLATE Latin1_General_100_BIN2) AND (@MainItemVersion IS NULL OR s.MainItemVersion = @MainItemVersion) AND s.TargetStore IS NOT NULL
  AND s.Created >= r.CreatedAt
ORDER BY s.Created DESC";

      List<SuggestedEdit> edits = new List<SuggestedEdit>();

      // Inside a review only suggestions created since the review's CreatedAt are returned.
      using (SqlConnection connection = new SqlConnection(this._connectionString))
      using (SqlCommand command = new SqlCommand(reviewId != null ? reviewScopedSql : sql, connection))
      {
        _ = command.Parameters.Add("@MainItemStore", SqlDbType.NVarChar, 450).Value = mainItemStore;
        command.Parameters.AddWithValue("@MainItemId", mainItemId);
        command.Parameters.AddWithValue("@MainItemLanguage", mainItemLanguage);
        // Typed as Int so that a null version reaches SQL as a typed NULL, which the
        // "@MainItemVersion IS NULL" test needs in order to drop the version filter.
        _ = command.Parameters.Add("@MainItemVersion", SqlDbType.Int).Value = mainItemVersion ?? (object)DBNull.Value;
        // @ReviewId is added only when the review-scoped text is chosen, because the plain query
        // has no such parameter.
        if (reviewId != null) command.Parameters.AddWithValue("@ReviewId", reviewId.Value);

        await connection.OpenAsync();
        using (SqlDataReader reader = await command.ExecuteReaderAsync())
        {
          while (await reader.ReadAsync())
          {
            SuggestedEdit edit = ReadSuggestedEdit(reader);
            edits.Add(edit);
          }
        }
      }

      return edits;
    }

    /// <summary>
    /// Returns, across all stores, up to take edits created at or after since, newest first. No
    /// read-scope check or TargetStore filter runs here.
    /// </summary>
    public virtual async Task<IEnumerable<SuggestedEdit>> GetLatestSuggestedEditsAsync(DateTime since, int take)
    {
      List<SuggestedEdit> edits = new List<SuggestedEdit>();

      const string sql = @"
SELECT TOP (@Take)
       Id, MainItemStore, TargetStore, MainItemId, MainItemLanguage, MainItemVersion, ItemId, ItemLanguage, ItemVersion, FieldId, OldValue, NewValue,
       Author, AuthorDisplayName, Created, Status, UpdatedBy, Updated, Comments, Type
FROM [Ixrovik.SuggestedEdits]
WHERE Created >= @Since
ORDER BY Created DESC";

      using (SqlConnection connection = new SqlConnection(_connectionString))
      using (SqlCommand command = new SqlCommand(sql, connection))
      {
        command.Parameters.AddWithValue("@Since", since);
        // TOP (@Take) caps the number of rows on the server side; a take of zero returns an empty
        // list.
        command.Parameters.AddWithValue("@Take", take);

        await connection.OpenAsync();
        using (SqlDataReader reader = await command.ExecuteReaderAsync())
        {
          while (await reader.ReadAsync())
          {
            SuggestedEdit edit = ReadSuggestedEdit(reader);
            edits.Add(edit);
          }
        }
      }

      return edits;
    }

    /// <summary>
    /// Unlike GetSuggestedEditsByMainItemAsync, this method needs exact coordinates for every
    /// scope. A null or empty list, or a take of zero or less, returns an empty list without
    /// querying. If any scope has a "*" language or a null version, it throws ArgumentException
    /// before any SQL runs.
    /// </summary>
    public async Task<IEnumerable<SuggestedEdit>> GetSuggestedEditsForScopesAsync(IReadOnlyList<CollectionItem> scopes, int take)
    {
      var edits = new List<SuggestedEdit>();
      if (scopes == null || scopes.Count == 0 || take <= 0) return edits;
      foreach (var scope in scopes)
      {
        Ixrovik.Reviews.CommentsStore.RequireReadScope(scope.Store, scope.ItemId, scope.Language, scope.ItemVersion);
        if (scope.Language == "*" || scope.ItemVersion == null) throw new ArgumentException("Subtree feedback requires resolved current coordinates.");
      }
      // Each scope row joins on store, item id, language and version exactly, and only rows with
      // both TargetStore and ItemLanguage set are kept. NOLOCK reads without shared locks, so
      // uncommitted rows can show up. If the same scope appears twice, its edits are returned once
      // per copy.
      const string sql = @"
WITH Scopes AS (
 SELECT * FROM OPENJSON(@Scopes) WITH (Store nvarchar(450), ItemId uniqueidentifier, Language nvarchar(50), ItemVersion int))
SELECT TOP (@Take)
       se.Id, se.MainItemStore, se.TargetStore, se.MainItemId, se.MainItemLanguage, se.MainItemVersion, se.ItemId, se.ItemLanguage, se.ItemVersion,
       se.FieldId, se.OldValue, se.NewValue, se.Author, se.AuthorDisplayName, se.Created, se.Status, se.UpdatedBy, se.Updated, se.Comments, se.Type
FROM Scopes r JOIN [Ixrovik.SuggestedEdits] se WITH (NOLOCK)
  ON se.MainItemStore = r.Store COLLATE Latin1_General_100_BIN2 AND se.MainItemId = r.ItemId
 AND se.MainItemLanguage = r.Language COLLATE Latin1_General_100_BIN2 AND se.MainItemVersion = r.ItemVersion
WHERE se.TargetStore IS NOT NULL AND se.ItemLanguage IS NOT NULL
ORDER BY se.Created DESC";
      using (var connection = new SqlConnection(_connectionString))
      using (var command = new SqlCommand(sql, connection))
      {
        // Size -1 binds the parameter as nvarchar(max). The anonymous member names become the JSON
        // property names that the OPENJSON WITH clause maps by name, so renaming one turns that
        // column to NULL and the scope matches nothing.
        _ = command.Parameters.Add("@Scopes", SqlDbType.NVarChar, -1).Value = JsonConvert.SerializeObject(scopes.Select(scope => new
        {
          scope.Store, scope.ItemId, scope.Language, scope.ItemVersion
        }));
        command.Parameters.AddWithValue("@Take", take);
        await connection.OpenAsync();
        using (var reader = await command.ExecuteReaderAsync()) while (await reader.ReadAsync()) edits.Add(ReadSuggestedEdit(reader));
      }
      return edits;
    }
    /// <summary>
    /// Matches on Id plus every identity column, just as the update does. The affected-row count is
    /// ignored, so deleting a row that is missing or no longer matches completes without any
    /// signal.
    /// </summary>
    public virtual async Task DeleteSuggestedEditAsync(SuggestedEdit edit)
    {
      const string sql = @"
DELETE FROM [Ixrovik.SuggestedEdits]
WHERE Id = @Id AND MainItemStore = @MainItemStore AND TargetStore = @TargetStore
 AND MainItemId = @MainItemId AND MainItemLanguage = @MainItemLanguage COLLATE Latin1_General_100_BIN2 AND MainItemVersion = @MainItemVersion
 AND ItemId = @ItemId AND ItemLanguage = @ItemLanguage COLLATE Latin1_General_100_BIN2
 AND (ItemVersion = @ItemVersion OR (ItemVersion IS NULL AND @ItemVersion IS NULL))";

      using (SqlConnection connection = new SqlConnection(this._connectionString))
      using (SqlCommand command = new SqlCommand(sql, connection))
      {
        AddEditParameters(command, edit);

        await connection.OpenAsync();
        await command.ExecuteNonQueryAsync();
      }
    }

    /// <summary>
    /// Columns are looked up by name, so the order of the SELECT list does not matter, but each
    /// name must be present. NULL OldValue, NewValue, Status, UpdatedBy and Type become "",
    /// mirroring RequiredString. NULL store, language, author and comment columns stay null. The
    /// Guid, MainItemVersion, Created and Updated columns are read without a NULL check.
    /// </summary>
    private static SuggestedEdit ReadSuggestedEdit(SqlDataReader reader)
    {
      var edit = new SuggestedEdit
      {
        Id = reader.GetGuid(reader.GetOrdinal("Id")),
        MainItemId = reader.GetGuid(reader.GetOrdinal("MainItemId"))
      };
      edit.MainItemStore = reader.IsDBNull(reader.GetOrdinal("MainItemStore")) ? null : reader.GetString(reader.GetOrdinal("MainItemStore"));
      edit.TargetStore = reader.IsDBNull(reader.GetOrdinal("TargetStore")) ? null : reader.GetString(reader.GetOrdinal("TargetStore"));
      edit.MainItemLanguage = reader.GetString(reader.GetOrdinal("MainItemLanguage"));
      edit.MainItemVersion = reader.GetInt32(reader.GetOrdinal("MainItemVersion"));
      edit.ItemId = reader.GetGuid(reader.GetOrdinal("ItemId"));
      edit.ItemLanguage = reader.IsDBNull(reader.GetOrdinal("ItemLanguage")) ? null : reader.GetString(reader.GetOrdinal("ItemLanguage"));
      edit.ItemVersion = reader.IsDBNull(reader.GetOrdinal("ItemVersion")) ? (int?)null : reader.GetInt32(reader.GetOrdinal("ItemVersion"));
      edit.FieldId = reader.GetGuid(reader.GetOrdinal("FieldId"));
      edit.OldValue = reader.IsDBNull(reader.GetOrdinal("OldValue")) ? string.Empty : reader.GetString(reader.GetOrdinal("OldValue"));
      edit.NewValue = reader.IsDBNull(reader.GetOrdinal("NewValue")) ? string.Empty : reader.GetString(reader.GetOrdinal("NewValue"));
      edit.Author = reader.IsDBNull(reader.GetOrdinal("Author")) ? null : reader.GetString(reader.GetOrdinal("Author"));
      edit.AuthorDisplayName = reader.IsDBNull(reader.GetOrdinal("AuthorDisplayName")) ? null : reader.GetString(reader.GetOrdinal("AuthorDisplayName"));
      edit.Created = reader.GetDateTime(reader.GetOrdinal("Created"));
      edit.Status = reader.IsDBNull(reader.GetOrdinal("Status")) ? string.Empty : reader.GetString(reader.GetOrdinal("Status"));
      edit.UpdatedBy = reader.IsDBNull(reader.GetOrdinal("UpdatedBy")) ? string.Empty : reader.GetString(reader.GetOrdinal("UpdatedBy"));
      edit.Updated = reader.GetDateTime(reader.GetOrdinal("Updated"));
      edit.Comments = reader.IsDBNull(reader.GetOrdinal("Comments")) ? null : reader.GetString(reader.GetOrdinal("Comments"));
      edit.Type = reader.IsDBNull(reader.GetOrdinal("Type")) ? string.Empty : reader.GetString(reader.GetOrdinal("Type"));
      return edit;
    }

    /// <summary>
    /// Returns one total across all expanded items, or 0 without querying when expansion leaves
    /// nothing. COUNT(DISTINCT c.Id) ensures an edit matched by two overlapping scopes is counted
    /// once.
    /// </summary>
    public virtual async Task<int> GetSuggestedEditCountForReviewItemsAsync(IEnumerable<CollectionItem> collectionItems, List<string> languages, DateTime? reviewCreatedAt = null)
    {
      var items = await this.ExpandCountItemsAsync(collectionItems); if (items.Count == 0) return 0;

      using var connection = new SqlConnection(_connectionString);
      using var command = BuildCountCommand(connection, items, languages, reviewCreatedAt, perItem: false);
      await connection.OpenAsync();
      return Convert.ToInt32(await command.ExecuteScalarAsync());
    }

    /// <summary>
    /// Suggested-edit counts for a batch of collection items, in one round-trip.
    /// Keys are <see cref="Ixrovik.Reviews.CommentCountKey"/>.
    /// </summary>
    public virtual async Task<Dictionary<string, int>> GetSuggestedEditCountsPerItemAsync(IEnumerable<CollectionItem> collectionItems, List<string> languages, DateTime? reviewCreatedAt = null)
    {
      // Ordinal key comparison matches the exact-string keys that CommentCountKey.For produces.
      var result = new Dictionary<string, int>(StringComparer.Ordinal);
      var items = await this.ExpandCountItemsAsync(collectionItems); if (items.Count == 0) return result;

      using var connection = new SqlConnection(_connectionString);
      using var command = BuildCountCommand(connection, items, languages, reviewCreatedAt, perItem: true);
      await connection.OpenAsync();
      using var reader = await command.ExecuteReaderAsync();
      while (await reader.ReadAsync())
        result[Ixrovik.Reviews.CommentCountKey.For(items[reader.GetInt32(0)])] = reader.GetInt32(1);
      return result;
    }
    /// <summary>
    /// Null items are dropped, and a null source becomes an empty list. With a membership service,
    /// expansion is delegated to it. Without one, any IncludeSubitems item throws and each
    /// remaining item goes through RequireReadScope. BuildCountCommand checks read scope again
    /// either way.
    /// </summary>
    private async Task<IReadOnlyList<CollectionItem>> ExpandCountItemsAsync(IEnumerable<CollectionItem> source)
    { var items = source?.Where(item => item != null).ToList() ?? new List<CollectionItem>(); if (_membership != null) return await _membership.ExpandMembershipsAsync(items, true); if (items.Any(item => item.IncludeSubitems)) throw new InvalidOperationException("Subtree suggestion counts require the declared catalog hierarchy."); foreach (var item in items) Ixrovik.Reviews.CommentsStore.RequireReadScope(item.Store, item.ItemId, item.Language, item.ItemVersion); return items; }

    internal static SqlCommand BuildCountCommand(SqlConnection connection, IReadOnlyList<CollectionItem> items, IReadOnlyList<string> languages, DateTime? since, bool perItem)
    {
      var command = new SqlCommand { Connection = connection };
      foreach (var item in items) Ixrovik.Reviews.CommentsStore.RequireReadScope(item.Store, item.ItemId, item.Language, item.ItemVersion);
      // Ordinal = index is what lets the per-item reader map result rows back to items; the
      // Version name must match the WITH clause below.
      _ = command.Parameters.Add("@Scopes", SqlDbType.NVarChar, -1).Value = JsonConvert.SerializeObject(items.Select((item, index) => new { Ordinal = index, item.Store, item.ItemId, item.Language, Version = item.ItemVersion }));
      var localeClause = "";
      // The filter applies only when the list is non-empty and contains no "*". For example,
      // ["en","de","en"] becomes @FilterLocale0 and @FilterLocale1 with the clause "IN
      // (@FilterLocale0,@FilterLocale1)". Only the generated placeholder names enter the SQL text;
      // each locale is first checked with IsLanguage and then bound as a parameter.
      if (languages != null && languages.Count > 0 && !languages.Contains("*"))
      {
        var placeholders = new List<string>();
        foreach (var locale in languages.Distinct(StringComparer.Ordinal))
        {
          if (!Ixrovik.Reviews.CommentIdentity.IsLanguage(locale)) throw new ArgumentException("Invalid suggestion count locale.");
          var p = "@FilterLocale" + placeholders.Count; placeholders.Add(p);
          _ = command.Parameters.Add(p, SqlDbType.NVarChar, 50).Value = locale;
        }
        localeClause = " AND c.MainItemLanguage COLLATE Latin1_General_100_BIN2 IN (" + string.Join(",", placeholders) + ")";
      }
      // A null since becomes DBNull, which makes "@Since IS NULL" true and drops the date filter.
      _ = command.Parameters.Add("@Since", SqlDbType.DateTime).Value = since ?? (object)DBNull.Value;
      var select = perItem ? "r.Ordinal, COUNT(DISTINCT c.Id)" : "COUNT(DISTINCT c.Id)";
      // All the match conditions sit in the ON clause rather than a WHERE clause, so the per-item
      // LEFT JOIN keeps every scope row. A scope with no matches then gets COUNT(DISTINCT c.Id) =
      // 0 instead of dropping out of the result.
      command.CommandText = $@"SELECT {select}
FROM OPENJSON(@Scopes) WITH (Ordinal int, Store nvarchar(450), ItemId uniqueidentifier, Language nvarchar(50), Version int) r
{(perItem ? "LEFT" : "INNER")} JOIN [Ixrovik.SuggestedEdits] c
 ON c.MainItemStore = r.Store COLLATE Latin1_General_100_BIN2 AND c.MainItemId = r.ItemId
 AND (r.Language = N'*' OR c.MainItemLanguage = r.Language COLLATE Latin1_General_100_BIN2)
 AND (r.Version IS NULL OR c.MainItemVersion = r.Version)
 AND (@Since IS NULL OR c.Created >= @Since)
 AND c.TargetStore IS NOT NULL AND c.ItemLanguage IS NOT NULL
 {localeClause}
{(perItem ? "GROUP BY r.Ordinal" : "")}";
      // The caller owns the returned command and must dispose it; both callers do so with using
      // declarations.
      return command;
    }
  }
}
