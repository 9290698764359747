/*
 * Part of the agent repository that reads the outcome of an agent's latest turn from the message
 * and tool-call tables, and tells the task service when an agent's state may have changed. It also
 * holds a lease that releases a SQL Server application lock when disposed, and a small record
 * pairing an agent with its descendant cost.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Agents.Execution;
using Newtonsoft.Json;
using Ixrovik.DependencyInjection;
using Ixrovik.Models;
using Ixrovik.Tasks;

namespace Ixrovik.Agents;

public partial class AgentRepository : IAgentRepository
{
    /// <summary>
    /// Owns an open connection on which a session-scoped application lock was taken, so the lock is
    /// held until this object is disposed.
    /// </summary>
    private sealed class SqlAgentExecutionLease : IDisposable
    {
        private SqlConnection _connection;
        private readonly string _resource;

        public SqlAgentExecutionLease(SqlConnection connection, string resource)
        {
            _connection = connection;
            _resource = resource;
        }

        public void Dispose()
        {
            // Swapping the field to null makes Dispose idempotent: a second call sees null and
            // returns at once.
            var connection = Interlocked.Exchange(ref _connection, null);
            if (connection == null) return;
            // Failures of the release call are ignored, and the connection is disposed in the
            // finally block either way.
            try
            {
                using var release = new SqlCommand(@"
DECLARE @result int;
EXEC @result = sys.sp_releaseapplock
    @Resource = @Resource,
    @LockOwner = 'Session',
    @DbPrincipal = 'public';
SELECT @result;", connection);
                release.Parameters.AddWithValue("@Resource", _resource);
                release.ExecuteScalar();
            }
            catch { }
            finally
            {
                connection.Dispose();
            }
        }
    }

    /// <summary>
    /// The turn starts at the highest MessageIndex of a user message. For example, with a user
    /// message at 5, an assistant tool-call message at 6 and assistant text at 7, FinalAnswer is
    /// the text at 7, and CalledFunction is true if a tool call named functionName sits on any
    /// message after 5. NOLOCK lets these reads see uncommitted rows.
    /// </summary>
    public async Task<AgentTurnOutcome> GetLatestTurnOutcomeAsync(Guid agentId, string functionName)
    {
        using var connection = new SqlConnection(this._connectionString);
        using var cmd = new SqlCommand(@"
        DECLARE @TurnStart int;
        SELECT @TurnStart = MAX(u.MessageIndex)
        FROM [Ixrovik.Agents.Messages] u WITH (NOLOCK)
        WHERE u.AgentId = @AgentId AND u.Role = 'user';

        IF @TurnStart IS NOT NULL
        SELECT
            (SELECT TOP 1 t.Metadata
             FROM [Ixrovik.Agents.Messages] t WITH (NOLOCK)
             WHERE t.AgentId = @AgentId AND t.Role = 'user' AND t.MessageIndex = @TurnStart
             ORDER BY t.CreatedDate DESC) AS TriggerMetadata,
             (SELECT TOP 1 a.Content
             FROM [Ixrovik.Agents.Messages] a WITH (NOLOCK)
             WHERE a.AgentId = @AgentId AND a.Role = 'assistant' AND a.MessageIndex > @TurnStart
               AND NULLIF(LTRIM(RTRIM(a.Content)), '') IS NOT NULL
             ORDER BY a.MessageIndex DESC, a.CreatedDate DESC) AS FinalAnswer,
            CASE WHEN EXISTS
            (
                SELECT 1
                FROM [Ixrovik.Agents.ToolCalls] tc WITH (NOLOCK)
                INNER JOIN [Ixrovik.Agents.Messages] m WITH (NOLOCK) ON m.Id = tc.MessageId
                WHERE m.AgentId = @AgentId AND m.MessageIndex > @TurnStart AND tc.FunctionName = @FunctionName
            ) THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END AS CalledFunction,
            (SELECT MAX(l.MessageIndex)
             FROM [Ixrovik.Agents.Messages] l WITH (NOLOCK)
             WHERE l.AgentId = @AgentId) AS LastMessageIndex;",
            connection);

        cmd.Parameters.AddWithValue("@AgentId", agentId);
        cmd.Parameters.Add(new SqlParameter("@FunctionName", SqlDbType.NVarChar, 100)
        {
            Value = (object?)functionName ?? DBNull.Value
        });

        await connection.OpenAsync();
        using var reader = await cmd.ExecuteReaderAsync();
        // When the agent has no user message, the IF skips the SELECT, no row is read, and the
        // method returns null.
        if (!await reader.ReadAsync())
            return null;

        return new AgentTurnOutcome
        {
            TriggerMetadata = reader["TriggerMetadata"] as string,
            FinalAnswer = reader["FinalAnswer"] as string,
            CalledFunction = reader["CalledFunction"] is bool called && called,
            LastMessageIndex = reader["LastMessageIndex"] is int idx ? idx : -1,
        };
    }

    /// <summary>
    /// Does nothing unless the agent has both a project id and a task id. If no ITaskService is
    /// registered it also does nothing, and errors are logged as warnings rather than thrown, so
    /// the caller's own work continues.
    /// </summary>
    private async Task NotifyTaskStateMayHaveChangedAsync(
        Ixrovik.Models.Agent? agent,
        bool refreshProjectCapacityStates = false)
    {
        if (agent == null || !agent.ProjectId.HasValue || !agent.TaskId.HasValue) return;

        try
        {
            if (ServiceLocator.ServiceProvider.GetService(typeof(ITaskService)) is not ITaskService taskService) return;
            await taskService.NotifyTaskAgentStatusChangedAsync(
                agent.ProjectId.Value,
                agent.TaskId.Value,
                refreshProjectCapacityStates);
        }
        catch (Exception ex)
        {
            this._traceLog.Warn($"Failed to broadcast task state change for agent {agent.Id}: {ex.Message}");
        }
    }
}

internal sealed class DescendantCostChange
{
    public Guid AgentId { get; set; }
    public decimal DescendantCost { get; set; }
}
