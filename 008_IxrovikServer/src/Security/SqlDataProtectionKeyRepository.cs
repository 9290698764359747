/*
 * Reads and appends data protection key XML in one SQL table, one row per key element. Each read
 * or write opens its own connection.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace Ixrovik.Server.Security;

// SQL store for the ASP.NET Core data protection key ring.
internal sealed class SqlDataProtectionKeyRepository : IXmlRepository
{
    private readonly string _connectionString;
    private readonly ILogger<SqlDataProtectionKeyRepository> _logger;

    public SqlDataProtectionKeyRepository(string connectionString, ILogger<SqlDataProtectionKeyRepository> logger)
    {
        _connectionString = connectionString;
        _logger = logger;
    }

    public IReadOnlyCollection<XElement> GetAllElements()
    {
        // Any failure, including a single malformed row, is logged and gives an empty collection,
        // dropping rows already read.
        try
        {
            using var connection = new SqlConnection(_connectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT [Xml] FROM [dbo].[Ixrovik.DataProtectionKeys]";
            using var reader = command.ExecuteReader();
            var elements = new List<XElement>();
            while (reader.Read())
                elements.Add(XElement.Parse(reader.GetString(0)));
            return elements;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read the Data Protection key ring from SQL; starting with an empty ring.");
            return Array.Empty<XElement>();
        }
    }

    public void StoreElement(XElement element, string friendlyName)
    {
        using var connection = new SqlConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // Rows are only inserted; nothing here updates or removes existing keys, and failures
        // propagate to the caller.
        command.CommandText = """
            INSERT INTO [dbo].[Ixrovik.DataProtectionKeys] ([FriendlyName], [Xml])
            VALUES (@FriendlyName, @Xml);
            """;
        // A null friendly name is stored as SQL NULL.
        command.Parameters.AddWithValue("@FriendlyName", (object?)friendlyName ?? DBNull.Value);
        // The XML is stored unformatted, without indentation or line breaks.
        command.Parameters.AddWithValue("@Xml", element.ToString(SaveOptions.DisableFormatting));
        command.ExecuteNonQuery();
    }
}
