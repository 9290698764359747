/*
 * Moves AgentPersistentLogEntry values between SQL and objects. AddParameters binds every field of
 * an entry as a named SqlCommand parameter, and Map builds an entry from one data record by column
 * name. Nulls become DBNull.Value on the way in, and DBNull.Value becomes null on the way out, so
 * the two methods mirror each other field for field.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Ixrovik.Agents
{
    internal static class AgentPersistentLogSqlMapper
    {
        /// <summary>
        /// Adds 23 parameters, and the command's SQL must use these exact names.
        /// </summary>
        public static void AddParameters(SqlCommand command, AgentPersistentLogEntry logEntry)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            if (logEntry == null) throw new ArgumentNullException(nameof(logEntry));

            // An entry built outside BuildEntry may carry Guid.Empty, so a fresh id is generated
            // and the row never stores the empty Guid.
            command.Parameters.AddWithValue("@LogId", logEntry.LogId == Guid.Empty ? Guid.NewGuid() : logEntry.LogId);
            // The cast to object lets ?? fall back to DBNull.Value, which is how ADO.NET sends SQL
            // NULL. A parameter whose value is plain null is treated as not supplied.
            command.Parameters.AddWithValue("@AgentId", (object)logEntry.AgentId ?? DBNull.Value);
            command.Parameters.AddWithValue("@ProjectId", (object)logEntry.ProjectId ?? DBNull.Value);
            command.Parameters.AddWithValue("@TaskId", (object)logEntry.TaskId ?? DBNull.Value);
            command.Parameters.AddWithValue("@RunId", (object)logEntry.RunId ?? DBNull.Value);
            command.Parameters.AddWithValue("@SessionId", (object)logEntry.SessionId ?? DBNull.Value);
            // AddWithValue infers the SQL type from the .NET value, so strings are sent as
            // nvarchar.
            command.Parameters.AddWithValue("@UserId", (object)logEntry.UserId ?? DBNull.Value);
            command.Parameters.AddWithValue("@ParentAgentId", (object)logEntry.ParentAgentId ?? DBNull.Value);
            command.Parameters.AddWithValue("@MessageId", (object)logEntry.MessageId ?? DBNull.Value);
            command.Parameters.AddWithValue("@ToolCallId", (object)logEntry.ToolCallId ?? DBNull.Value);
            // Mirrors BuildEntry's fallback so the column gets "unknown" rather than NULL.
            command.Parameters.AddWithValue("@EventType", (object)logEntry.EventType ?? "unknown");
            command.Parameters.AddWithValue("@Stage", (object)logEntry.Stage ?? DBNull.Value);
            command.Parameters.AddWithValue("@Status", (object)logEntry.Status ?? DBNull.Value);
            command.Parameters.AddWithValue("@Source", (object)logEntry.Source ?? DBNull.Value);
            command.Parameters.AddWithValue("@Seq", (object)logEntry.Seq ?? DBNull.Value);
            command.Parameters.AddWithValue("@Summary", (object)logEntry.Summary ?? DBNull.Value);
            command.Parameters.AddWithValue("@PayloadPreview", (object)logEntry.PayloadPreview ?? DBNull.Value);
            command.Parameters.AddWithValue("@ResultPreview", (object)logEntry.ResultPreview ?? DBNull.Value);
            command.Parameters.AddWithValue("@MetadataJson", (object)logEntry.MetadataJson ?? DBNull.Value);
            command.Parameters.AddWithValue("@DurationMs", (object)logEntry.DurationMs ?? DBNull.Value);
            command.Parameters.AddWithValue("@Success", (object)logEntry.Success ?? DBNull.Value);
            command.Parameters.AddWithValue("@Error", (object)logEntry.Error ?? DBNull.Value);
            // An unset CreatedAt, which is default(DateTime), is replaced with the current UTC
            // time.
            command.Parameters.AddWithValue("@CreatedAt", logEntry.CreatedAt == default ? DateTime.UtcNow : logEntry.CreatedAt);
        }

        /// <summary>
        /// Reads columns by name, so every column named here must be present in the result set or
        /// the indexer throws.
        /// </summary>
        public static AgentPersistentLogEntry Map(IDataRecord record)
        {
            if (record == null) throw new ArgumentNullException(nameof(record));

            // The direct casts need matching column types: uniqueidentifier for ids, int for Seq
            // and DurationMs, bit for Success and string types for text. LogId and CreatedAt are
            // cast without a DBNull check, so a NULL in either throws InvalidCastException.
            return new AgentPersistentLogEntry
            {
                LogId = (Guid)record["LogId"],
                AgentId = record["AgentId"] == DBNull.Value ? (Guid?)null : (Guid)record["AgentId"],
                ProjectId = record["ProjectId"] == DBNull.Value ? (Guid?)null : (Guid)record["ProjectId"],
                TaskId = record["TaskId"] == DBNull.Value ? (Guid?)null : (Guid)record["TaskId"],
                RunId = record["RunId"] == DBNull.Value ? (Guid?)null : (Guid)record["RunId"],
                SessionId = record["SessionId"] == DBNull.Value ? (Guid?)null : (Guid)record["SessionId"],
                UserId = record["UserId"] == DBNull.Value ? null : (string)record["UserId"],
                ParentAgentId = record["ParentAgentId"] == DBNull.Value ? (Guid?)null : (Guid)record["ParentAgentId"],
                MessageId = record["MessageId"] == DBNull.Value ? (Guid?)null : (Guid)record["MessageId"],
                ToolCallId = record["ToolCallId"] == DBNull.Value ? null : (string)record["ToolCallId"],
                EventType = record["EventType"] == DBNull.Value ? null : (string)record["EventType"],
                Stage = record["Stage"] == DBNull.Value ? null : (string)record["Stage"],
                Status = record["Status"] == DBNull.Value ? null : (string)record["Status"],
                Source = record["Source"] == DBNull.Value ? null : (string)record["Source"],
                Seq = record["Seq"] == DBNull.Value ? (int?)null : (int)record["Seq"],
                Summary = record["Summary"] == DBNull.Value ? null : (string)record["Summary"],
                PayloadPreview = record["PayloadPreview"] == DBNull.Value ? null : (string)record["PayloadPreview"],
                ResultPreview = record["ResultPreview"] == DBNull.Value ? null : (string)record["ResultPreview"],
                MetadataJson = record["MetadataJson"] == DBNull.Value ? null : (string)record["MetadataJson"],
                DurationMs = record["DurationMs"] == DBNull.Value ? (int?)null : (int)record["DurationMs"],
                Success = record["Success"] == DBNull.Value ? (bool?)null : (bool)record["Success"],
                Error = record["Error"] == DBNull.Value ? null : (string)record["Error"],
                CreatedAt = (DateTime)record["CreatedAt"]
            };
        }
    }
}
