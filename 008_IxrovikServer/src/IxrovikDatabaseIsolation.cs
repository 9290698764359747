using System.Data.Common;

namespace Ixrovik.Server;

/// <summary>
/// Reads whether the Ixrovik database runs READ_COMMITTED_SNAPSHOT and words the operator
/// warning when it does not. The host only reads this setting, never writes it.
/// </summary>
internal static class IxrovikDatabaseIsolation
{
    /// <summary>The snapshot flag and the name of the database the connection selects, in one
    /// query so name and flag cannot disagree.</summary>
    internal const string ProbeSql =
        "SELECT CAST(is_read_committed_snapshot_on AS int), DB_NAME() FROM sys.databases WHERE database_id = DB_ID();";

    /// <summary>
    /// Runs the probe; a missing row or a null column yields null for the flag or the name.
    /// </summary>
    internal static (bool? Value, string? Database) Probe(DbConnection connection)
    {
        // A null connection is rejected at the start, before any command is created.
        ArgumentNullException.ThrowIfNull(connection);

        using var command = connection.CreateCommand();
        command.CommandText = ProbeSql;
        // The connection must already be open; this method neither opens nor closes it.
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return (null, null);
        }

        // The flag is cast to int in the SQL, so 1 means on and any other integer means off.
        var value = reader.IsDBNull(0) ? default(bool?) : reader.GetInt32(0) == 1;
        return (value, reader.IsDBNull(1) ? null : reader.GetString(1));
    }

    /// <summary>
    /// The single message the operator reads, naming both the consequence and the remedy.
    /// Null when the flag is on.
    /// </summary>
    internal static string? Warning(bool? readCommittedSnapshot, string? database)
    {
        if (readCommittedSnapshot == true)
        {
            return null;
        }

        // An unknown database name is written as a generic phrase, and the ALTER statement then
        // contains a placeholder in place of the name.
        var target = string.IsNullOrWhiteSpace(database) ? "the Ixrovik database" : $"'{database}'";
        // A null flag is reported as unreadable, not as off, and still produces the warning; only
        // a confirmed true suppresses it.
        var flag = readCommittedSnapshot == false ? "is OFF" : "could not be read";
        return
            $"[Database] READ_COMMITTED_SNAPSHOT {flag} for {target}. The session registry's licensing and routing reads "
            + "then block behind every heartbeat (and the heartbeat behind them) under concurrent editors. Deployment step: "
            + $"ALTER DATABASE [{database ?? "<ixrovik database>"}] SET READ_COMMITTED_SNAPSHOT ON; while no host is connected "
            + "(docs/installation.md, \"Database isolation\").";
    }
}
