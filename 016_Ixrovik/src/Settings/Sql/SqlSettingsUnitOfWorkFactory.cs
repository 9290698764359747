using System;
using System.Data.Common;
using Ixrovik.Services;

namespace Ixrovik.Settings.Sql;

/// <summary>
/// One settings document as persisted in dbo.Ixrovik.Settings. A document is an open-ended JSON record —
/// workspaces, sidebars, tree indicators, and whatever other areas append — whose only guaranteed traits are its
/// area and its revision.
/// </summary>
public class SettingsDocument
{
    public Guid Id { get; set; }
    public string Area { get; set; } = string.Empty;
    public int Revision { get; set; }
    public string Json { get; set; } = string.Empty;
}

internal static class SettingsUnitOfWorkAccess
{
    /// <summary>
    /// This also accepts wrappers that expose an inner SQL unit of work; any other implementation
    /// is rejected, because journal and lock calls need its connection and transaction.
    /// </summary>
    public static SqlSettingsUnitOfWork RequireSql(ISettingsUnitOfWork unitOfWork, string parameterName = "unitOfWork")
    {
        if (unitOfWork is SqlSettingsUnitOfWork sql)
        {
            return sql;
        }

        if (unitOfWork is ISqlSettingsUnitOfWorkAccessor accessor)
        {
            return accessor.SqlUnitOfWork;
        }

        throw new ArgumentException(
            "The unit of work was not created by the SQL settings unit-of-work factory.",
            parameterName);
    }
}

/// <summary>
/// Opens a <see cref="SqlSettingsUnitOfWork"/> through the configured <see cref="Ixrovik.Services.IDbConnectionFactory"/>.
/// The factory itself carries no connection.
/// </summary>
public sealed class SqlSettingsUnitOfWorkFactory : ISettingsUnitOfWorkFactory
{
    private readonly IDbConnectionFactory? _connectionFactory;

    public SqlSettingsUnitOfWorkFactory(IDbConnectionFactory? connectionFactory) => _connectionFactory = connectionFactory;

    /// <summary>
    /// A blank connection string leaves the factory unconfigured. It fails later in Open instead of
    /// here, so a host can start without the database.
    /// </summary>
    public SqlSettingsUnitOfWorkFactory(string? connectionString)
        : this(string.IsNullOrWhiteSpace(connectionString) ? null : new ConnectionStringDbConnectionFactory(connectionString))
    {
    }

    public bool IsConfigured => _connectionFactory is not null;

    public ISettingsUnitOfWork Open()
    {
        if (_connectionFactory is null)
        {
            throw new SettingsStoreUnavailableException(
                "Ixrovik settings database is not configured — set the 'ixrovik' connection string (or "
                + "IXROVIK_CONNECTIONSTRING) and run POST ixrovik/run-migrations.");
        }

        // Each unit of work gets its own opened connection.
        try
        {
            DbConnection connection = _connectionFactory.CreateConnection();
            // If Open throws, the connection is not disposed here.
            connection.Open();
            return new SqlSettingsUnitOfWork(connection);
        }
        catch (DbException exception)
        {
            throw new SettingsStoreUnavailableException(
                $"Ixrovik settings database failed to open a mutation session: {exception.Message}",
                exception);
        }
    }
}
