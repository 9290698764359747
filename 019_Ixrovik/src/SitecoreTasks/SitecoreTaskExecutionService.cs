/*
 * Starts Sitecore command and schedule items found under /sitecore/system/tasks as background
 * Sitecore jobs and tracks each run in memory. StartAsync builds the job, registers a record keyed
 * by the job handle's string form, starts the job and launches a polling loop. The loop calls
 * RefreshRecord every second until the job is complete, then fires a "sitecore-task-completed"
 * trigger once. The job itself calls back into ExecuteTaskItemJob, which resolves the item again
 * and runs it. Records live in a shared dictionary guarded per record by SyncRoot, and completed
 * ones are dropped an hour after completion, on a later StartAsync or GetStatus call.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Ixrovik.Triggers;
using Sitecore;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Jobs;
using Sitecore.Tasks;

namespace Ixrovik.SitecoreTasks
{
    public class SitecoreTaskExecutionService : ISitecoreTaskExecutionService
    {
        private const string TaskRootPath = "/sitecore/system/tasks";

        /// <summary>
        /// One hour serves both as the job's AfterLife and as the age at which
        /// PruneExpiredExecutions drops a completed record.
        /// </summary>
        private static readonly TimeSpan CompletedExecutionTtl = TimeSpan.FromHours(1);
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

        private readonly IAgentTriggerService _triggerService;
        private readonly ITraceLog _traceLog;
        /// <summary>
        /// The keys are job handle strings compared case-insensitively, so GetStatus accepts the id
        /// in any casing.
        /// </summary>
        private readonly ConcurrentDictionary<string, ExecutionRecord> _executions = new ConcurrentDictionary<string, ExecutionRecord>(StringComparer.OrdinalIgnoreCase);

        public SitecoreTaskExecutionService(IAgentTriggerService triggerService, ITraceLog traceLog)
        {
            _triggerService = triggerService ?? throw new ArgumentNullException(nameof(triggerService));
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
        }

        /// <summary>
        /// Order matters here. beforeStart receives the execution id before the record exists and
        /// before the job starts, so if it throws, nothing is tracked and no job runs. The record
        /// is stored before JobManager.Start, so the monitor and GetStatus can find it at once. If
        /// Start throws, the record is removed and the exception rethrown.
        /// </summary>
        public async Task<SitecoreTaskExecutionSnapshot> StartAsync(string taskIdOrPath, string databaseName, string initiatedByUser, Func<string, Task> beforeStart = null)
        {
            PruneExpiredExecutions();

            var database = ResolveDatabase(databaseName);
            var taskItem = ResolveTaskItem(database, taskIdOrPath);
            var taskKind = GetTaskKind(taskItem);
            if (taskKind == null)
            {
                throw new InvalidOperationException("Only Sitecore command and schedule task items are supported.");
            }

            var jobName = BuildJobName(taskItem, taskKind);
            var siteName = Context.Site?.Name ?? "shell";

            // Only the database name and task id strings are passed, so the job resolves the item
            // again on its own thread. Sitecore invokes the method named here on this instance.
            var options = new DefaultJobOptions(
                jobName,
                "Ixrovik.SitecoreTasks",
                siteName,
                this,
                nameof(ExecuteTaskItemJob),
                new object[] { database.Name, taskItem.ID.ToString() })
            {
                // The job runs as the calling user with security on, so item access follows that
                // user's rights.
                EnableSecurity = true,
                ContextUser = Context.User,
                AfterLife = CompletedExecutionTtl,
                WriteToLog = false
            };

            var job = new DefaultJob(options);
            // The handle string is the execution id. RefreshRecord parses it back with
            // Handle.Parse to find the job.
            var executionId = job.Handle.ToString();

            if (beforeStart != null)
            {
                await beforeStart(executionId);
            }

            var record = new ExecutionRecord
            {
                ExecutionId = executionId,
                JobName = job.Name,
                TaskId = taskItem.ID.ToString(),
                TaskPath = taskItem.Paths.Path,
                TaskName = taskItem.DisplayName,
                TaskKind = taskKind,
                Database = database.Name,
                InitiatedByUser = initiatedByUser,
                CreatedAtUtc = DateTime.UtcNow,
                StartedAtUtc = DateTime.UtcNow,
                Status = "Queued",
                JobState = JobState.NotStarted.ToString(),
                Message = "Queued"
            };

            _executions[executionId] = record;

            try
            {
                JobManager.Start(job);
                // Refreshing right after Start makes the returned snapshot show the job's state
                // instead of the initial "Queued".
                RefreshRecord(record);
                // The monitor is started without being awaited. Its completion trigger fires
                // later, independent of this call.
                _ = MonitorExecutionAsync(executionId);
                return record.ToSnapshot();
            }
            catch
            {
                _executions.TryRemove(executionId, out _);
                throw;
            }
        }

        /// <summary>
        /// Returns null for a blank id, an unknown id, or a record already pruned an hour after it
        /// completed.
        /// </summary>
        public SitecoreTaskExecutionSnapshot GetStatus(string executionId)
        {
            PruneExpiredExecutions();

            if (string.IsNullOrWhiteSpace(executionId) || !_executions.TryGetValue(executionId, out var record))
            {
                return null;
            }

            RefreshRecord(record);
            return record.ToSnapshot();
        }

        /// <summary>
        /// Runs inside the job. It re-checks the task kind, because the item may have changed since
        /// StartAsync. A missing, moved or no-longer-supported item throws here, on the job thread.
        /// </summary>
        public void ExecuteTaskItemJob(string databaseName, string taskId)
        {
            var database = ResolveDatabase(databaseName);
            var taskItem = ResolveTaskItem(database, taskId);

            Context.Job?.Status?.AddMessage($"Executing Sitecore task '{taskItem.Paths.Path}'.");

            switch (GetTaskKind(taskItem))
            {
                case "Schedule":
                    var scheduleItem = new ScheduleItem(taskItem);
                    var scheduledCommand = scheduleItem.CommandItem;
                    if (scheduledCommand == null)
                    {
                        throw new InvalidOperationException($"Schedule '{taskItem.Paths.Path}' does not reference a command item.");
                    }

                    // When the schedule has no items, an empty array is passed instead of null.
                    scheduledCommand.Execute(scheduleItem.Items ?? Array.Empty<Item>(), scheduleItem);
                    break;
                case "Command":
                    var commandItem = new CommandItem(taskItem);
                    // A command item run directly gets no items and no schedule.
                    commandItem.Execute(Array.Empty<Item>(), null);
                    break;
                default:
                    throw new InvalidOperationException($"Item '{taskItem.Paths.Path}' is not a supported Sitecore task item.");
            }
        }

        /// <summary>
        /// Polls once per second. The loop ends when the record is complete or no longer in the
        /// dictionary. A record that stays incomplete keeps the loop polling.
        /// </summary>
        private async Task MonitorExecutionAsync(string executionId)
        {
            while (true)
            {
                if (!_executions.TryGetValue(executionId, out var record))
                {
                    return;
                }

                RefreshRecord(record);
                if (record.IsComplete)
                {
                    await PublishCompletionAsync(record);
                    return;
                }

                await Task.Delay(PollInterval);
            }
        }

        /// <summary>
        /// The flag is checked and set under the record's lock, so the trigger fires at most once
        /// per record even if two callers race. Because it is set before firing, a failed
        /// FireTriggerAsync is only logged as a warning and is not retried.
        /// </summary>
        private async Task PublishCompletionAsync(ExecutionRecord record)
        {
            lock (record.SyncRoot)
            {
                if (record.CompletionTriggerPublished)
                {
                    return;
                }

                record.CompletionTriggerPublished = true;
            }

            try
            {
                await _triggerService.FireTriggerAsync(
                    "sitecore-task-completed",
                    new TriggerEventData
                    {
                        Source = nameof(SitecoreTaskExecutionService),
                        UserId = record.InitiatedByUser,
                        Metadata =
                        {
                            ["executionId"] = record.ExecutionId,
                            ["taskId"] = record.TaskId,
                            ["taskPath"] = record.TaskPath,
                            ["taskName"] = record.TaskName,
                            ["taskKind"] = record.TaskKind,
                            ["status"] = record.Status,
                            ["jobState"] = record.JobState,
                            ["initiatedByUser"] = record.InitiatedByUser ?? string.Empty,
                            ["jobName"] = record.JobName ?? string.Empty,
                            ["error"] = record.Error ?? string.Empty
                        }
                    });
            }
            catch (Exception ex)
            {
                _traceLog.Warn<SitecoreTaskExecutionService>($"Failed to fire sitecore-task-completed for {record.ExecutionId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Holds the record's lock for the whole update, so ToSnapshot never sees half-written
        /// fields. A record that is already complete is frozen and not looked up again.
        /// </summary>
        private void RefreshRecord(ExecutionRecord record)
        {
            if (record == null)
            {
                return;
            }

            lock (record.SyncRoot)
            {
                if (record.IsComplete)
                {
                    return;
                }

                Sitecore.Abstractions.BaseJob job = null;
                try
                {
                    job = JobManager.GetJob(Handle.Parse(record.ExecutionId));
                }
                catch (Exception ex)
                {
                    _traceLog.Debug<SitecoreTaskExecutionService>($"Could not resolve Sitecore task job {record.ExecutionId}: {ex.Message}");
                }

                // A job that cannot be found, because GetJob threw or returned null, marks the
                // record "Unknown" and leaves IsComplete false. A record that already has a
                // completion time is kept as it is.
                if (job == null)
                {
                    if (record.CompletedAtUtc.HasValue)
                    {
                        return;
                    }

                    record.Status = "Unknown";
                    record.Message = "Job is no longer available in memory.";
                    return;
                }

                record.JobName = job.Name;
                record.JobState = job.Status?.State.ToString() ?? JobState.Unknown.ToString();
                // The message is computed before Status is reassigned, so a job without Status
                // falls back to the previous status text.
                record.Message = GetStatusMessage(job, record.Status);
                var failed = job.Status?.Failed ?? false;

                // Mapping: NotStarted and Queued become "Queued", Running and Initializing become
                // "Running", Aborted becomes "Failed" and complete, and Finished becomes
                // "Completed" or "Failed" according to Status.Failed. Any other state, including a
                // null Status, is decided by job.IsDone.
                switch (job.Status?.State)
                {
                    case JobState.NotStarted:
                    case JobState.Queued:
                        record.Status = "Queued";
                        break;
                    case JobState.Running:
                    case JobState.Initializing:
                        record.Status = "Running";
                        break;
                    case JobState.Aborted:
                        record.Status = "Failed";
                        record.IsComplete = true;
                        record.CompletedAtUtc = record.CompletedAtUtc ?? DateTime.UtcNow;
                        record.Error = "Job was aborted.";
                        break;
                    case JobState.Finished:
                        record.Status = failed ? "Failed" : "Completed";
                        record.IsComplete = true;
                        record.CompletedAtUtc = record.CompletedAtUtc ?? DateTime.UtcNow;
                        record.Error = failed ? GetFailureMessage(job) : null;
                        break;
                    default:
                        // For example, if the state is unmatched, IsDone is true and Failed is
                        // false, the record becomes "Completed" and complete. If IsDone is false,
                        // it becomes "Unknown" and stays open.
                        record.Status = job.IsDone ? (failed ? "Failed" : "Completed") : "Unknown";
                        record.IsComplete = job.IsDone;
                        if (record.IsComplete)
                        {
                            record.CompletedAtUtc = record.CompletedAtUtc ?? DateTime.UtcNow;
                        }

                        if (failed)
                        {
                            record.Error = GetFailureMessage(job);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Prefers the job's result text. With a null result and state Running, this returns
        /// "Running".
        /// </summary>
        private static string GetStatusMessage(Sitecore.Abstractions.BaseJob job, string currentStatus)
        {
            if (job?.Status == null)
            {
                return currentStatus;
            }

            var result = job.Status.Result?.ToString();
            return string.IsNullOrWhiteSpace(result) ? job.Status.State.ToString() : result;
        }

        /// <summary>
        /// Uses the job's result text as the error when it is present, and the fixed fallback
        /// message otherwise.
        /// </summary>
        private static string GetFailureMessage(Sitecore.Abstractions.BaseJob job)
        {
            if (job?.Status == null)
            {
                return "Sitecore task failed.";
            }

            var result = job.Status.Result?.ToString();
            return string.IsNullOrWhiteSpace(result) ? "Sitecore task failed." : result;
        }

        /// <summary>
        /// Iterates over a copy so removal is safe during the loop. Only records with a completion
        /// time are dropped. A run that completed 61 minutes ago is removed, one that completed 59
        /// minutes ago is kept, and incomplete records are never pruned here.
        /// </summary>
        private void PruneExpiredExecutions()
        {
            var cutoff = DateTime.UtcNow - CompletedExecutionTtl;
            foreach (var pair in _executions.ToArray())
            {
                var record = pair.Value;
                if (record != null && record.CompletedAtUtc.HasValue && record.CompletedAtUtc.Value < cutoff)
                {
                    _executions.TryRemove(pair.Key, out _);
                }
            }
        }

        private static Database ResolveDatabase(string databaseName)
        {
            // A blank name falls back to "master", and other names are trimmed, so " web "
            // resolves to "web".
            var resolvedDatabaseName = string.IsNullOrWhiteSpace(databaseName)
                ? "master"
                : databaseName.Trim();
            var database = Factory.GetDatabase(resolvedDatabaseName);
            if (database == null)
            {
                throw new InvalidOperationException($"Database '{resolvedDatabaseName}' was not found.");
            }

            return database;
        }

        private static Item ResolveTaskItem(Database database, string taskIdOrPath)
        {
            if (database == null)
            {
                throw new ArgumentNullException(nameof(database));
            }

            if (string.IsNullOrWhiteSpace(taskIdOrPath))
            {
                throw new ArgumentException("taskIdOrPath is required.");
            }

            var value = taskIdOrPath.Trim();
            // A value that parses as a Sitecore ID is looked up by ID. Anything else, such as
            // "/sitecore/system/tasks/commands/x", is looked up as a path.
            var item = ID.TryParse(value, out var taskId)
                ? database.GetItem(taskId)
                : database.GetItem(value);

            if (item == null)
            {
                throw new InvalidOperationException($"Sitecore task item was not found: {taskIdOrPath}");
            }

            // The prefix check is case-insensitive and is applied to the resolved item's path. An
            // item reached by ID must still sit under the task root.
            if (!item.Paths.Path.StartsWith(TaskRootPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Item '{item.Paths.Path}' is not under {TaskRootPath}.");
            }

            return item;
        }

        /// <summary>
        /// A non-blank "Command" field makes the item a schedule, since a schedule points at a
        /// command. Otherwise a "Type" or "Method" field makes it a command. The "Command" check
        /// must come first, and anything else returns null, which StartAsync rejects.
        /// </summary>
        private static string GetTaskKind(Item taskItem)
        {
            if (taskItem == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(taskItem["Command"]))
            {
                return "Schedule";
            }

            if (!string.IsNullOrWhiteSpace(taskItem["Type"]) || !string.IsNullOrWhiteSpace(taskItem["Method"]))
            {
                return "Command";
            }

            return null;
        }

        /// <summary>
        /// For item "Clean|Up" of kind Schedule, this gives
        /// "ixrovik-sitecore-task:Schedule:Clean-Up:" followed by 32 hex digits. The GUID keeps
        /// names distinct across repeated runs of the same task.
        /// </summary>
        private static string BuildJobName(Item taskItem, string taskKind)
        {
            var rawName = taskItem?.Name ?? "sitecore-task";
            var safeName = rawName.Replace('|', '-');
            return $"ixrovik-sitecore-task:{taskKind}:{safeName}:{Guid.NewGuid():N}";
        }

        /// <summary>
        /// A mutable per-run record. Every field that RefreshRecord, PublishCompletionAsync and
        /// ToSnapshot touch is read or written under SyncRoot.
        /// </summary>
        private sealed class ExecutionRecord
        {
            public object SyncRoot { get; } = new object();
            public string ExecutionId { get; set; }
            public string JobName { get; set; }
            public string TaskId { get; set; }
            public string TaskPath { get; set; }
            public string TaskName { get; set; }
            public string TaskKind { get; set; }
            public string Database { get; set; }
            public string Status { get; set; }
            public string JobState { get; set; }
            public string Message { get; set; }
            public string Error { get; set; }
            public bool IsComplete { get; set; }
            public DateTime CreatedAtUtc { get; set; }
            /// <summary>
            /// Set to the queue time in StartAsync, not to the moment the job actually begins
            /// running.
            /// </summary>
            public DateTime? StartedAtUtc { get; set; }
            public DateTime? CompletedAtUtc { get; set; }
            public string InitiatedByUser { get; set; }
            /// <summary>
            /// Once this is true, PublishCompletionAsync returns without firing.
            /// </summary>
            public bool CompletionTriggerPublished { get; set; }

            /// <summary>
            /// Copies every public field under the lock, so callers get a consistent view that
            /// later refreshes do not change.
            /// </summary>
            public SitecoreTaskExecutionSnapshot ToSnapshot()
            {
                lock (SyncRoot)
                {
                    return new SitecoreTaskExecutionSnapshot
                    {
                        ExecutionId = ExecutionId,
                        JobName = JobName,
                        TaskId = TaskId,
                        TaskPath = TaskPath,
                        TaskName = TaskName,
                        TaskKind = TaskKind,
                        Database = Database,
                        Status = Status,
                        JobState = JobState,
                        Message = Message,
                        Error = Error,
                        IsComplete = IsComplete,
                        CreatedAtUtc = CreatedAtUtc,
                        StartedAtUtc = StartedAtUtc,
                        CompletedAtUtc = CompletedAtUtc,
                        InitiatedByUser = InitiatedByUser
                    };
                }
            }
        }
    }
}
