/*
 * Turns agent log events into bounded, redacted log entries and reads them back, with storage left
 * to injected functions. LogAsync drops events that have no agent, project or task id, checks the
 * enabled switch, builds an entry with BuildEntry and passes it to the writer; the read methods
 * reject an empty id and return an empty list on any failure. BuildEntry trims and caps each text
 * field and serializes payload, result and metadata into capped previews; those previews and the
 * error text go through RedactSecrets. AgentPersistentLogSqlMapper binds an entry to SQL command
 * parameters, sending nulls as DBNull, and maps a data record back into an entry.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace Ixrovik.Agents {
    public class AgentPersistentLogService : IAgentPersistentLogService {
        /// <summary>
        /// Cap for payload and result previews and for error text; longer values are cut to this
        /// length and "..." is appended.
        /// </summary>
        internal const int MaxPreviewLength = 2000;
        /// <summary>
        /// Preview JSON uses camelCase names, leaves out null members and writes dates as UTC.
        /// </summary>
        private static readonly JsonSerializerSettings SerializerSettings = new() {
            ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc
        };
        private readonly Func<AgentPersistentLogEntry, Task> _writer;
        /// <summary>
        /// Takes an agent id, an optional run id and a row limit.
        /// </summary>
        private readonly Func<Guid, Guid?, int, Task<List<AgentPersistentLogEntry>>> _reader;
        /// <summary>
        /// Takes a project id, an optional task id and a row limit.
        /// </summary>
        private readonly Func<Guid, Guid?, int, Task<List<AgentPersistentLogEntry>>> _projectReader;
        /// <summary>
        /// Called on each LogAsync, so logging can be switched on or off without rebuilding the
        /// service.
        /// </summary>
        private readonly Func<bool> _isLoggingEnabled;
        private readonly ITraceLog _traceLog;

        public AgentPersistentLogService(
            Func<AgentPersistentLogEntry, Task> writer,
            Func<Guid, Guid?, int, Task<List<AgentPersistentLogEntry>>> reader,
            ITraceLog traceLog,
            Func<Guid, Guid?, int, Task<List<AgentPersistentLogEntry>>> projectReader = null,
            Func<bool> isLoggingEnabled = null) {
            _writer = writer ?? throw new ArgumentNullException(nameof(writer));
            _reader = reader ?? throw new ArgumentNullException(nameof(reader));
            // Without a project reader, project queries return an empty list instead of failing.
            _projectReader = projectReader ?? ((_, _, _) => Task.FromResult(new List<AgentPersistentLogEntry>()));
            // Without a switch, logging is always on.
            _isLoggingEnabled = isLoggingEnabled ?? (() => true);
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
        }

        public async Task LogAsync(AgentPersistentLogEvent logEvent) {
            if (logEvent == null) {
                return;
            }

            var normalizedAgentId = NormalizeGuid(logEvent.AgentId);
            var normalizedProjectId = NormalizeGuid(logEvent.ProjectId);
            var normalizedTaskId = NormalizeGuid(logEvent.TaskId);
            // Guid.Empty counts as absent here because NormalizeGuid turns it into null.
            if (!normalizedAgentId.HasValue && !normalizedProjectId.HasValue && !normalizedTaskId.HasValue) {
                return;
            }

            // Both the switch and the writer sit inside the try, so a failure in either becomes a
            // warning and LogAsync never throws to its caller.
            try {
                if (!_isLoggingEnabled()) {
                    return;
                }

                await _writer(BuildEntry(logEvent));
            }
            catch (Exception ex) {
                _traceLog.Warn<AgentPersistentLogService>($"Failed to persist agent log (agent={normalizedAgentId}, project={normalizedProjectId}, task={normalizedTaskId}): {ex.Message}");
            }
        }

        /// <summary>
        /// An empty agent id returns an empty list without calling the reader; a read error is
        /// logged and also yields an empty list, so the caller sees the same result as for an agent
        /// with no logs.
        /// </summary>
        public async Task<List<AgentPersistentLogEntry>> GetRecentLogsAsync(Guid agentId, Guid? runId = null, int limit = 200) {
            if (agentId == Guid.Empty) {
                return new List<AgentPersistentLogEntry>();
            }

            try {
                return await _reader(agentId, runId, limit);
            }
            catch (Exception ex) {
                _traceLog.Warn<AgentPersistentLogService>($"Failed to load agent logs for agent {agentId}: {ex.Message}");
                return new List<AgentPersistentLogEntry>();
            }
        }

        public async Task<List<AgentPersistentLogEntry>> GetRecentProjectLogsAsync(Guid projectId, Guid? taskId = null, int limit = 200) {
            if (projectId == Guid.Empty) {
                return new List<AgentPersistentLogEntry>();
            }

            try {
                // The task id is normalized, so Guid.Empty reaches the reader as null.
                return await _projectReader(projectId, NormalizeGuid(taskId), limit);
            }
            catch (Exception ex) {
                _traceLog.Warn<AgentPersistentLogService>($"Failed to load persistent logs for project {projectId}: {ex.Message}");
                return new List<AgentPersistentLogEntry>();
            }
        }

        /// <summary>
        /// Each call creates a new LogId. Caps: 255 characters for UserId, ToolCallId and Source,
        /// 100 for EventType, Stage and Status, 1000 for Summary, 2000 for Error. A blank EventType
        /// becomes "unknown" and a missing CreatedAt becomes the current UTC time.
        /// </summary>
        internal static AgentPersistentLogEntry BuildEntry(AgentPersistentLogEvent logEvent) {
            return new AgentPersistentLogEntry {
                LogId = Guid.NewGuid(),
                AgentId = NormalizeGuid(logEvent.AgentId),
                ProjectId = NormalizeGuid(logEvent.ProjectId),
                TaskId = NormalizeGuid(logEvent.TaskId),
                RunId = NormalizeGuid(logEvent.RunId),
                SessionId = NormalizeGuid(logEvent.SessionId),
                UserId = Normalize(logEvent.UserId, 255),
                ParentAgentId = NormalizeGuid(logEvent.ParentAgentId),
                MessageId = NormalizeGuid(logEvent.MessageId),
                ToolCallId = Normalize(logEvent.ToolCallId, 255),
                EventType = Normalize(logEvent.EventType, 100) ?? "unknown",
                Stage = Normalize(logEvent.Stage, 100),
                Status = Normalize(logEvent.Status, 100),
                Source = Normalize(logEvent.Source, 255),
                Seq = logEvent.Seq,
                Summary = Normalize(logEvent.Summary, 1000),
                PayloadPreview = SerializePreview(logEvent.Payload),
                ResultPreview = SerializePreview(logEvent.Result),
                MetadataJson = SerializeMetadata(logEvent.Metadata),
                DurationMs = logEvent.DurationMs,
                Success = logEvent.Success,
                Error = RedactSecrets(Normalize(logEvent.Error, MaxPreviewLength)),
                CreatedAt = logEvent.CreatedAt ?? DateTime.UtcNow
            };
        }

        /// <summary>
        /// Guid.Empty and null both become null, so an absent id is stored as a database null.
        /// </summary>
        internal static Guid? NormalizeGuid(Guid? value) {
            return value.HasValue && value.Value != Guid.Empty ? value.Value : null;
        }

        /// <summary>
        /// A 2500-character serialized value comes out as its first 2000 characters followed by
        /// "...", 2003 in all; the Normalize pass that follows trims it and applies the same cap.
        /// </summary>
        internal static string SerializePreview(object value) {
            return Normalize(SerializeValue(value, MaxPreviewLength), MaxPreviewLength);
        }

        /// <summary>
        /// Same handling as previews, with an 8000-character cap.
        /// </summary>
        internal static string SerializeMetadata(object value) {
            return Normalize(SerializeValue(value, 8000), 8000);
        }

        private static string SerializeValue(object value, int maxLength) {
            if (value == null) {
                return null;
            }

            string raw;
            // Strings are used as they are, without JSON quoting.
            if (value is string message) {
                raw = message;
            }
            else {
                try {
                    raw = JsonConvert.SerializeObject(value, SerializerSettings);
                }
                catch {
                    // If JSON serialization throws, the object's ToString text is used.
                    raw = value.ToString();
                }
            }

            // Redaction runs on the full text before any cut, so a secret that crosses the length
            // limit is still matched whole.
            raw = RedactSecrets(raw);

            // A value that is blank after redaction is stored as null.
            if (string.IsNullOrWhiteSpace(raw)) {
                return null;
            }

            return raw.Length <= maxLength
                ? raw
                : raw.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// Blank input gives null. Longer text is cut to maxLength and gets "...", so the result
        /// can run three characters past maxLength.
        /// </summary>
        internal static string Normalize(string value, int maxLength) {
            if (string.IsNullOrWhiteSpace(value)) {
                return null;
            }

            var trimmed = value.Trim();
            if (trimmed.Length <= maxLength) {
                return trimmed;
            }

            return trimmed.Substring(0, maxLength) + "...";
        }

        internal static string RedactSecrets(string value) {
            if (string.IsNullOrWhiteSpace(value)) {
                return value;
            }

            // Quoted values after a key such as password or token, as in JSON: "password":"abc"
            // becomes "password":"[redacted]".
            var sanitized = Regex.Replace(
                value,
                "(?i)(\"?(api[_-]?key|token|secret|password|authorization)\"?\\s*[:=]\\s*\")([^\"]+)(\")",
                "$1[redacted]$4"
            );

            // Unquoted key=value or key: value text, replacing the value up to a semicolon or the
            // end of the line: token=abc;x=1 becomes token=[redacted];x=1.
            sanitized = Regex.Replace(
                sanitized,
                "(?i)(\\b(api[_-]?key|token|secret|password|authorization)\\b\\s*[:=]\\s*)([^;\\r\\n]+)",
                "$1[redacted]"
            );

            // Query-string parameters whose value runs to an ampersand, whitespace or a quote:
            // code=xyz&state=1 becomes code=[redacted]&state=1.
            sanitized = Regex.Replace(
                sanitized,
                "(?i)\\b(access_token|refresh_token|client_secret|code_verifier|code|consent_token|request_state|requeststate)=([^&\\s\"]+)",
                "$1=[redacted]"
            );

            // JSON string values of the same OAuth field names, keeping the surrounding quotes.
            sanitized = Regex.Replace(
                sanitized,
                "(?i)(\"(access_token|refresh_token|client_secret|code_verifier|code|requestState)\"\\s*:\\s*\")([^\"]+)(\")",
                "$1[redacted]$4"
            );

            return sanitized;
        }
    }

    /// <summary>
    /// Binds each entry field to a parameter of the same name and reads rows back into entries,
    /// with database nulls on one side and C# nulls on the other.
    /// </summary>
    internal static class AgentPersistentLogSqlMapper {
        public static void AddParameters(SqlCommand command, AgentPersistentLogEntry logEntry) {
            if (command == null) {
                throw new ArgumentNullException(nameof(command));
            }

            if (logEntry == null) {
                throw new ArgumentNullException(nameof(logEntry));
            }

            // An empty LogId is replaced with a new one, so every row gets an id.
            command.Parameters.AddWithValue("@LogId", logEntry.LogId == Guid.Empty ? Guid.NewGuid() : logEntry.LogId);
            // The cast to object lets ?? pick DBNull when the nullable value is empty.
            command.Parameters.AddWithValue("@AgentId", (object)logEntry.AgentId ?? DBNull.Value);
            command.Parameters.AddWithValue("@ProjectId", (object)logEntry.ProjectId ?? DBNull.Value);
            command.Parameters.AddWithValue("@TaskId", (object)logEntry.TaskId ?? DBNull.Value);
            command.Parameters.AddWithValue("@RunId", (object)logEntry.RunId ?? DBNull.Value);
            command.Parameters.AddWithValue("@SessionId", (object)logEntry.SessionId ?? DBNull.Value);
            command.Parameters.AddWithValue("@UserId", (object)logEntry.UserId ?? DBNull.Value);
            command.Parameters.AddWithValue("@ParentAgentId", (object)logEntry.ParentAgentId ?? DBNull.Value);
            command.Parameters.AddWithValue("@MessageId", (object)logEntry.MessageId ?? DBNull.Value);
            command.Parameters.AddWithValue("@ToolCallId", (object)logEntry.ToolCallId ?? DBNull.Value);
            // A null EventType is stored as "unknown", as in BuildEntry.
            command.Parameters.AddWithValue("@EventType", logEntry.EventType ?? "unknown");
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
            // A default CreatedAt is replaced with the current UTC time.
            command.Parameters.AddWithValue("@CreatedAt", logEntry.CreatedAt == default ? DateTime.UtcNow : logEntry.CreatedAt);
        }

        /// <summary>
        /// LogId and CreatedAt are cast directly, so a database null in either column makes the
        /// cast throw; every other column maps a database null to null.
        /// </summary>
        public static AgentPersistentLogEntry Map(IDataRecord record) {
            if (record == null) {
                throw new ArgumentNullException(nameof(record));
            }

            return new AgentPersistentLogEntry {
                LogId = (Guid)record["LogId"],
                AgentId = record["AgentId"] == DBNull.Value ? null : (Guid?)record["AgentId"],
                ProjectId = record["ProjectId"] == DBNull.Value ? null : (Guid?)record["ProjectId"],
                TaskId = record["TaskId"] == DBNull.Value ? null : (Guid?)record["TaskId"],
                RunId = record["RunId"] == DBNull.Value ? null : (Guid?)record["RunId"],
                SessionId = record["SessionId"] == DBNull.Value ? null : (Guid?)record["SessionId"],
                UserId = record["UserId"] == DBNull.Value ? null : (string)record["UserId"],
                ParentAgentId = record["ParentAgentId"] == DBNull.Value ? null : (Guid?)record["ParentAgentId"],
                MessageId = record["MessageId"] == DBNull.Value ? null : (Guid?)record["MessageId"],
                ToolCallId = record["ToolCallId"] == DBNull.Value ? null : (string)record["ToolCallId"],
                EventType = record["EventType"] == DBNull.Value ? null : (string)record["EventType"],
                Stage = record["Stage"] == DBNull.Value ? null : (string)record["Stage"],
                Status = record["Status"] == DBNull.Value ? null : (string)record["Status"],
                Source = record["Source"] == DBNull.Value ? null : (string)record["Source"],
                Seq = record["Seq"] == DBNull.Value ? null : (int?)record["Seq"],
                Summary = record["Summary"] == DBNull.Value ? null : (string)record["Summary"],
                PayloadPreview = record["PayloadPreview"] == DBNull.Value ? null : (string)record["PayloadPreview"],
                ResultPreview = record["ResultPreview"] == DBNull.Value ? null : (string)record["ResultPreview"],
                MetadataJson = record["MetadataJson"] == DBNull.Value ? null : (string)record["MetadataJson"],
                DurationMs = record["DurationMs"] == DBNull.Value ? null : (int?)record["DurationMs"],
                Success = record["Success"] == DBNull.Value ? null : (bool?)record["Success"],
                Error = record["Error"] == DBNull.Value ? null : (string)record["Error"],
                CreatedAt = (DateTime)record["CreatedAt"]
            };
        }
    }
}
