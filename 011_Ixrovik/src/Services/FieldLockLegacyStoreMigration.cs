using System;
using System.Data;
using System.Data.Common;

namespace Ixrovik.Services
{
    /// <summary>
    /// Names the historical store for the legacy-store migration through the SQL Server
    /// session context.
    /// </summary>
    public static class FieldLockLegacyStoreMigration
    {
        public const string SettingName = "Ixrovik:History:LegacyStore";
        public const string ContextName = "Ixrovik.History.LegacyStore";

        /// <summary>Fails loudly for empty, padded, too-long or NUL-bearing values; never normalizes or truncates.</summary>
        public static string Validate(string store)
        {
            // Null passes through unchanged and means clear; 450 matches the parameter size used
            // by SetContext, so a longer value is refused rather than cut.
            if (store != null && (string.IsNullOrWhiteSpace(store) || store.Length > 450 || store != store.Trim() || store.IndexOf('\0') >= 0))
            {
                // Padding is rejected rather than trimmed so the named store is exactly what was
                // configured.
                throw new ArgumentException("LegacyStore must explicitly name one historical store, without whitespace normalization or truncation.", nameof(store));
            }
            return store;
        }

        /// <summary>
        /// The preamble to run when the migration is applied manually; SetContext is its
        /// parameterized equivalent.
        /// </summary>
        public static string ManualPreamble(string store)
        {
            store = Validate(store);
            // Single quotes are doubled to keep the literal intact; the value has already been
            // validated, so no NUL or oversize text reaches the string.
            return "EXEC sys.sp_set_session_context @key=N'" + ContextName + "', @value=" + (store == null ? "NULL" : "N'" + store.Replace("'", "''") + "'") + ";";
        }

        /// <summary>
        /// Sets the session context to the given store before the migration runs; a null
        /// store clears it.
        /// </summary>
        public static void SetContext(DbConnection connection, DbTransaction transaction, string store)
        {
            store = Validate(store);
            // NULL is always set: clearing avoids a stale value on a reused session.
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "EXEC sys.sp_set_session_context @key=N'" + ContextName + "', @value=@LegacyStore;";
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = "@LegacyStore";
                parameter.DbType = DbType.String;
                parameter.Size = 450;
                // Null maps to DBNull so the call clears the key instead of leaving the previous
                // session's value.
                parameter.Value = (object)store ?? DBNull.Value;
                command.Parameters.Add(parameter);
                command.ExecuteNonQuery();
            }
        }
    }
}
