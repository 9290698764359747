/*
 * Persists media upload saga state as one row per item, provider and store in a SQL Server table,
 * so that a saga's state outlives any single call. Upsert writes the whole state through a MERGE.
 * Get and Load read rows back through the shared column list and Read. Remove deletes a row. Each
 * public method opens its own connection and disposes it before it returns, so no connection or
 * transaction is shared between calls. Empty Guids and missing optional values are written as SQL
 * NULL and mapped back to defaults when they are read.
 */
namespace Ixrovik.Content;

using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using Ixrovik.Media;
using Ixrovik.Services;

public sealed class SqlContentMediaSagaJournal : IContentMediaSagaJournal
{
    private readonly IDbConnectionFactory _connections;

    /// <summary>
    /// This column order is the ordinal contract for Read, which reads by position (ProviderName is
    /// 0, UpdatedUtc is 24), so adding or moving a column here requires shifting every ordinal in
    /// Read.
    /// </summary>
    private const string SelectColumns = @"
SELECT [ProviderName],[Store],[ItemId],[BlobId],[TemplateId],[AssetId],[Name],
       [Extension],[MimeType],[Size],[AltText],[Width],[Height],[SpoolPath],[Phase],
       [UploadId],[AssetVersion],[IsReplace],[PreviousBlobId],[ProcessingRequested],[SubjectKind],[SubjectId],
       [SubjectUserName],[LastError],[UpdatedUtc] ";

    public SqlContentMediaSagaJournal(IDbConnectionFactory connections)
    {
        _connections = connections;
    }

    public void Upsert(MediaUploadSagaState state)
    {
        // The timestamp is set on the caller's own object, so after the call the caller holds the
        // same UpdatedUtc that was stored and that Load sorts by.
        state.UpdatedUtc = DateTime.UtcNow;
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The match uses ItemId, ProviderName and Store, the same three keys that Get and Remove
        // filter on; a second Upsert for the same triple overwrites every column rather than
        // adding a row.
        command.CommandText = @"
MERGE [dbo].[Ixrovik.MediaUploadSagas] AS target
USING (SELECT @item AS [ItemId], @provider AS [ProviderName], @store AS [Store]) AS source
ON target.[ItemId] = source.[ItemId]
AND target.[ProviderName] = source.[ProviderName]
AND target.[Store] = source.[Store]
WHEN MATCHED THEN UPDATE SET
    [Phase]=@phase, [UploadId]=@upload, [AssetVersion]=@version,
    [IsReplace]=@isReplace, [PreviousBlobId]=@previousBlob,
    [ProcessingRequested]=@processing, [SpoolPath]=@spool, [BlobId]=@blob,
    [TemplateId]=@template, [AssetId]=@asset, [Name]=@name,
    [Extension]=@extension, [MimeType]=@mime, [Size]=@size, [AltText]=@alt,
    [Width]=@width, [Height]=@height, [SubjectKind]=@subjectKind,
    [SubjectId]=@subjectId, [SubjectUserName]=@subjectUser, [LastError]=@error,
    [UpdatedUtc]=@updated
WHEN NOT MATCHED THEN INSERT
    ([ItemId],[ProviderName],[Store],[Phase],[UploadId],[AssetVersion],
     [IsReplace],[PreviousBlobId],
     [ProcessingRequested],[SpoolPath],[BlobId],[TemplateId],[AssetId],[Name],
     [Extension],[MimeType],[Size],[AltText],[Width],[Height],[SubjectKind],
     [SubjectId],[SubjectUserName],[LastError],[UpdatedUtc])
VALUES
    (@item,@provider,@store,@phase,@upload,@version,@isReplace,@previousBlob,@processing,@spool,@blob,
     @template,@asset,@name,@extension,@mime,@size,@alt,@width,@height,@subjectKind,
     @subjectId,@subjectUser,@error,@updated);";
        // AddState supplies all 25 parameters that both branches of the MERGE use, and the
        // statement fails if any of them is missing.
        AddState(command, state);
        command.ExecuteNonQuery();
    }

    public MediaUploadSagaState? Get(string providerName, string store, Guid itemId)
    {
        using var connection = Open();
        using var command = SelectCommand(connection, providerName, store, itemId);
        using var reader = command.ExecuteReader();
        // Only the first row is read, which is enough because the filter covers the full MERGE
        // key; when no row matches, null is returned.
        return reader.Read() ? Read(reader) : null;
    }

    public IReadOnlyList<MediaUploadSagaState> Load(string providerName, string store)
    {
        var result = new List<MediaUploadSagaState>();
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Ordering by UpdatedUtc and then ItemId keeps the order stable when two sagas share a
        // timestamp; an unknown provider or store yields an empty list.
        command.CommandText = SelectColumns + @"
FROM [dbo].[Ixrovik.MediaUploadSagas]
WHERE [ProviderName]=@provider AND [Store]=@store
ORDER BY [UpdatedUtc], [ItemId];";
        Add(command, "@provider", DbType.String, providerName);
        Add(command, "@store", DbType.String, store);
        using var reader = command.ExecuteReader();
        while (reader.Read()) result.Add(Read(reader));
        return result;
    }

    public void Remove(string providerName, string store, Guid itemId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Deleting a row that does not exist affects zero rows and raises no error, because the
        // affected count is ignored.
        command.CommandText = @"DELETE FROM [dbo].[Ixrovik.MediaUploadSagas]
WHERE [ProviderName]=@provider AND [Store]=@store AND [ItemId]=@item;";
        Add(command, "@provider", DbType.String, providerName);
        Add(command, "@store", DbType.String, store);
        Add(command, "@item", DbType.Guid, itemId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The returned command belongs to the caller, which must dispose it, as Get does with its
    /// using declaration.
    /// </summary>
    private static DbCommand SelectCommand(DbConnection connection, string providerName, string store, Guid itemId)
    {
        var command = connection.CreateCommand();
        command.CommandText = SelectColumns + @"
FROM [dbo].[Ixrovik.MediaUploadSagas]
WHERE [ProviderName]=@provider AND [Store]=@store AND [ItemId]=@item;";
        Add(command, "@provider", DbType.String, providerName);
        Add(command, "@store", DbType.String, store);
        Add(command, "@item", DbType.Guid, itemId);
        return command;
    }

    /// <summary>
    /// Optional columns fall back to defaults: a null BlobId or TemplateId becomes Guid.Empty, a
    /// null text column becomes an empty string, a null MimeType becomes application/octet-stream
    /// and a null Size becomes 0. Phase is parsed from its stored name, so renaming an enum member
    /// makes older rows throw here, while SubjectKind is cast from an integer with no range check.
    /// </summary>
    private static MediaUploadSagaState Read(DbDataReader reader) => new()
    {
        ProviderName = reader.GetString(0),
        Store = reader.GetString(1),
        ItemId = reader.GetGuid(2),
        BlobId = NullableGuid(reader, 3),
        TemplateId = NullableGuid(reader, 4),
        AssetId = NullableString(reader, 5) ?? string.Empty,
        Name = NullableString(reader, 6) ?? string.Empty,
        Extension = NullableString(reader, 7) ?? string.Empty,
        MimeType = NullableString(reader, 8) ?? "application/octet-stream",
        Size = reader.IsDBNull(9) ? 0 : reader.GetInt64(9),
        AltText = NullableString(reader, 10),
        Width = reader.IsDBNull(11) ? null : reader.GetInt32(11),
        Height = reader.IsDBNull(12) ? null : reader.GetInt32(12),
        SpoolPath = NullableString(reader, 13) ?? string.Empty,
        Phase = (MediaUploadSagaPhase)Enum.Parse(typeof(MediaUploadSagaPhase), reader.GetString(14)),
        UploadId = NullableString(reader, 15),
        AssetVersion = reader.IsDBNull(16) ? null : reader.GetInt32(16),
        IsReplace = reader.GetBoolean(17),
        PreviousBlobId = reader.IsDBNull(18) ? null : reader.GetGuid(18),
        ProcessingRequested = reader.GetBoolean(19),
        SubjectKind = (ActingSubjectKind)reader.GetInt32(20),
        SubjectId = NullableString(reader, 21),
        SubjectUserName = NullableString(reader, 22),
        LastError = NullableString(reader, 23),
        UpdatedUtc = reader.GetDateTime(24)
    };

    private static void AddState(DbCommand command, MediaUploadSagaState state)
    {
        Add(command, "@item", DbType.Guid, state.ItemId);
        Add(command, "@provider", DbType.String, state.ProviderName);
        Add(command, "@store", DbType.String, state.Store);
        // Phase is stored as its enum name, not its number, to match the Enum.Parse in Read.
        Add(command, "@phase", DbType.String, state.Phase.ToString());
        Add(command, "@upload", DbType.String, state.UploadId);
        Add(command, "@version", DbType.Int32, state.AssetVersion);
        Add(command, "@isReplace", DbType.Boolean, state.IsReplace);
        Add(command, "@previousBlob", DbType.Guid, state.PreviousBlobId);
        Add(command, "@processing", DbType.Boolean, state.ProcessingRequested);
        Add(command, "@spool", DbType.String, state.SpoolPath);
        // Guid.Empty is written as NULL, and Read turns NULL back into Guid.Empty, so an unset
        // blob or template round-trips as Guid.Empty.
        Add(command, "@blob", DbType.Guid, state.BlobId == Guid.Empty ? null : state.BlobId);
        Add(command, "@template", DbType.Guid, state.TemplateId == Guid.Empty ? null : state.TemplateId);
        Add(command, "@asset", DbType.String, state.AssetId);
        Add(command, "@name", DbType.String, state.Name);
        Add(command, "@extension", DbType.String, state.Extension);
        Add(command, "@mime", DbType.String, state.MimeType);
        Add(command, "@size", DbType.Int64, state.Size);
        Add(command, "@alt", DbType.String, state.AltText);
        Add(command, "@width", DbType.Int32, state.Width);
        Add(command, "@height", DbType.Int32, state.Height);
        // SubjectKind is stored as its integer value, so renumbering the enum changes what
        // existing rows mean.
        Add(command, "@subjectKind", DbType.Int32, (int)state.SubjectKind);
        Add(command, "@subjectId", DbType.String, state.SubjectId);
        Add(command, "@subjectUser", DbType.String, state.SubjectUserName);
        Add(command, "@error", DbType.String, state.LastError);
        // DateTime2 keeps the full precision of DateTime.UtcNow, which the SQL datetime type would
        // round to about 3 ms.
        Add(command, "@updated", DbType.DateTime2, state.UpdatedUtc);
    }

    /// <summary>
    /// The connection is returned already open and belongs to the caller, which disposes it with a
    /// using declaration.
    /// </summary>
    private DbConnection Open()
    {
        var connection = _connections.CreateConnection();
        connection.Open();
        return connection;
    }

    private static Guid NullableGuid(DbDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? Guid.Empty : reader.GetGuid(ordinal);

    private static string? NullableString(DbDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    private static void Add(DbCommand command, string name, DbType type, object? value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.DbType = type;
        // Null values, including nullable members with no value such as AssetVersion, Width or
        // PreviousBlobId, are sent as DBNull.Value, because the provider treats DBNull.Value, not
        // a CLR null, as SQL NULL.
        parameter.Value = value ?? DBNull.Value;
        command.Parameters.Add(parameter);
    }
}
