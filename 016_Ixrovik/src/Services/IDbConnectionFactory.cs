using System.Data.Common;

namespace Ixrovik.Services;

/// <summary>Creates Ixrovik's own database connections.</summary>
public interface IDbConnectionFactory
{
    /// <summary>
    /// Creates one new database connection.
    /// </summary>
    DbConnection CreateConnection();
}
