/*
 * Turns agent log events into stored rows and reads recent rows back, with storage supplied as
 * delegates. LogAsync drops events that name no agent, project or task, checks the enabled switch,
 * and passes the result of BuildEntry to the writer. The read methods return an empty list for
 * Guid.Empty and otherwise call the agent or project reader. All three public methods catch
 * storage failures and log a warning, and the read methods then return an empty list. Static
 * helpers trim and cap text, serialize payloads to JSON and mask credential-like values before
 * anything is written.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Ixrovik.Agents
{
    public class AgentPersistentLogService : IAgentPersistentLogService
    {
        private readonly Func<AgentPersistentLogEntry, Task> _writer;
        private readonly Func<Guid, Guid?, int, Task<List<AgentPersistentLogEntry>>> _reader;
        private readonly Func<Guid, Guid?, int, Task<List<AgentPersistentLogEntry>>> _projectReader;
        /// <summary>
        /// Checked on each LogAsync call, so logging can be switched on or off without recreating
        /// the service.
        /// </summary>
        private readonly Func<bool> _isLoggingEnabled;
        private readonly ITraceLog _traceLog;

        internal const int MaxPreviewLength = 2000;
        /// <summary>
        /// camelCase names, omitted nulls and UTC dates give payload and metadata previews a stable
        /// JSON shape.
        /// </summary>
        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc
        };

        public AgentPersistentLogService(
            Func<AgentPersistentLogEntry, Task> writer,
            Func<Guid, Guid?, int, Task<List<AgentPersistentLogEntry>>> reader,
            ITraceLog traceLog,
            Func<Guid, Guid?, int, Task<List<AgentPersistentLogEntry>>> projectReader = null,
            Func<bool> isLoggingEnabled = null)
        {
            _writer = writer ?? throw new ArgumentNullException(nameof(writer));
            _reader = reader ?? throw new ArgumentNullException(nameof(reader));
            // Without a project reader, project queries return an empty list instead of failing.
            _projectReader = projectReader ?? ((_, __, ___) => Task.FromResult(new List<AgentPersistentLogEntry>()));
            _isLoggingEnabled = isLoggingEnabled ?? (() => true);
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
        }

        public async Task LogAsync(AgentPersistentLogEvent logEvent)
        {
            if (logEvent == null)
            {
                return;
            }

            var normalizedAgentId = NormalizeGuid(logEvent.AgentId);
            var normalizedProjectId = NormalizeGuid(logEvent.ProjectId);
            var normalizedTaskId = NormalizeGuid(logEvent.TaskId);

            // An event tied to no agent, project or task is dropped without a write.
            if (normalizedAgentId == null && normalizedProjectId == null && normalizedTaskId == null)
            {
                return;
            }

            try
            {
                // The switch is read inside the try, so an exception it throws is logged like a
                // write failure.
                if (!_isLoggingEnabled())
                {
                    return;
                }

                await _writer(BuildEntry(logEvent));
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentPersistentLogService>(
                    $"Failed to persist agent log (agent={normalizedAgentId}, project={normalizedProjectId}, task={normalizedTaskId}): {ex.Message}");
            }
        }

        public async Task<List<AgentPersistentLogEntry>> GetRecentLogsAsync(Guid agentId, Guid? runId = null, int limit = 200)
        {
            // Guid.Empty counts as no agent and returns an empty list without calling the reader.
            if (agentId == Guid.Empty)
            {
                return new List<AgentPersistentLogEntry>();
            }

            try
            {
                return await _reader(agentId, runId, limit);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentPersistentLogService>($"Failed to load agent logs for agent {agentId}: {ex.Message}");
                return new List<AgentPersistentLogEntry>();
            }
        }

        public async Task<List<AgentPersistentLogEntry>> GetRecentProjectLogsAsync(Guid projectId, Guid? taskId = null, int limit = 200)
        {
            if (projectId == Guid.Empty)
            {
                return new List<AgentPersistentLogEntry>();
            }

            try
            {
                // An empty task id is passed on as null.
                return await _projectReader(projectId, NormalizeGuid(taskId), limit);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentPersistentLogService>($"Failed to load persistent logs for project {projectId}: {ex.Message}");
                return new List<AgentPersistentLogEntry>();
            }
        }

        internal static AgentPersistentLogEntry BuildEntry(AgentPersistentLogEvent logEvent)
        {
            // Builds a new row with a fresh LogId. Empty Guids become null, and text fields are
            // trimmed and capped at 100 to 1000 characters depending on the field. A blank
            // EventType becomes "unknown", and Error is capped at 2000 characters and then
            // redacted.
            return new AgentPersistentLogEntry
            {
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

        internal static Guid? NormalizeGuid(Guid? value)
        {
            // Null and Guid.Empty both map to null.
            return value.HasValue && value.Value != Guid.Empty ? (Guid?)value.Value : null;
        }

        internal static string SerializePreview(object value)
        {
            // Normalize runs again on text that is already cut. A 2003-character result is cut to
            // its first 2000 characters plus "...", which leaves it unchanged.
            return Normalize(SerializeValue(value, MaxPreviewLength), MaxPreviewLength);
        }

        internal static string SerializeMetadata(object value)
        {
            // Metadata gets a larger cap of 8000 characters.
            return Normalize(SerializeValue(value, 8000), 8000);
        }

        private static string SerializeValue(object value, int maxLength)
        {
            if (value == null)
            {
                return null;
            }

            string serialized;
            // Strings are not serialized again, so a JSON string payload is stored as given rather
            // than quoted a second time.
            if (value is string text)
            {
                serialized = text;
            }
            else
            {
                try
                {
                    serialized = JsonConvert.SerializeObject(value, SerializerSettings);
                }
                catch
                {
                    // If JSON serialization throws, the value's ToString text is used instead.
                    serialized = value.ToString();
                }
            }

            // Redaction runs on the full text before truncation, so a secret is masked even where
            // the cap would split it.
            serialized = RedactSecrets(serialized);

            if (string.IsNullOrWhiteSpace(serialized))
            {
                return null;
            }

            // With a cap of 2000, a 2500-character string keeps its first 2000 characters plus
            // "...", giving 2003 characters.
            return serialized.Length <= maxLength
                ? serialized
                : serialized.Substring(0, maxLength) + "...";
        }

        internal static string Normalize(string value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            // Whitespace is trimmed before measuring, so surrounding spaces do not count toward
            // the cap.
            var trimmed = value.Trim();
            return trimmed.Length <= maxLength
                ? trimmed
                : trimmed.Substring(0, maxLength) + "...";
        }

        internal static string RedactSecrets(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            var redacted = value;
            // First pass, case-insensitive: for a quoted value after a key such as "token": "abc",
            // the key and quotes stay and the content becomes [redacted].
            redacted = System.Text.RegularExpressions.Regex.Replace(
                redacted,
                "(?i)(\\\"?(api[_-]?key|token|secret|password|authorization)\\\"?\\s*[:=]\\s*\\\")([^\\\"]+)(\\\")",
                "$1[redacted]$4");
            // Second pass: an unquoted key=value or key: value is masked up to the next semicolon
            // or line end, so password=hunter2;x=1 becomes password=[redacted];x=1.
            redacted = System.Text.RegularExpressions.Regex.Replace(
                redacted,
                "(?i)(\\b(api[_-]?key|token|secret|password|authorization)\\b\\s*[:=]\\s*)([^;\\r\\n]+)",
                "$1[redacted]");
            return redacted;
        }
    }
}
