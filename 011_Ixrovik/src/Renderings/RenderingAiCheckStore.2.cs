/*
 * Stores AI check results and administrator overrides for renderings in two SQL Server tables,
 * keyed by approval hash. GetAsync and SaveAsync read and upsert one check row per approval hash
 * and the current RenderingAiCheckProtocol.PromptVersion. A new prompt version therefore leaves
 * older rows unread, and a fresh check is saved beside them. AddOverrideAsync appends override
 * rows, and GetOverridesAsync returns the latest few for a hash. Each call opens and disposes its
 * own connection, and Clip cuts text fields to fixed lengths before they are written.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Ixrovik.Renderings
{
    public class RenderingAiCheckStore
    {
        /// <summary>
        /// Cap on the override rows returned; it is written straight into the TOP clause of
        /// GetOverridesAsync.
        /// </summary>
        private const int MaxOverridesRead = 5;
        private static string ConnectionString => Ixrovik.Services.IxrovikConnectionStringResolver.GetConnectionString();

        public virtual async Task<StoredRenderingAiCheck> GetAsync(string approvalHash)
        {
            using (var connection = new SqlConnection(ConnectionString))
            {
                await connection.OpenAsync();
                using (var command = new SqlCommand(@"
				SELECT RenderingId, ModelName, Summary, Findings, InputTokens, OutputTokens, Cost, DurationMs, CheckedBy, CheckedAtUtc
				FROM [Ixrovik.RenderingAiChecks]
				WHERE ApprovalHash = @ApprovalHash AND PromptVersion = @PromptVersion", connection))
                {
                    command.Parameters.Add(new SqlParameter("@ApprovalHash", SqlDbType.VarChar, 64) { Value = approvalHash });
                    command.Parameters.Add(new SqlParameter("@PromptVersion", SqlDbType.NVarChar, 32) { Value = RenderingAiCheckProtocol.PromptVersion });
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        // If no row exists for this hash under the current prompt version, the
                        // result is null.
                        if (!await reader.ReadAsync())
                        {
                            return null;
                        }
                        // Findings is read as JSON text; a stored JSON null deserializes to null
                        // and is replaced by an empty list. The datetime comes back with
                        // Unspecified kind, so it is marked Utc. The stored HighCount column is
                        // not read back here.
                        return new StoredRenderingAiCheck
                        {
                            ApprovalHash = approvalHash,
                            RenderingId = reader.GetGuid(0),
                            ModelName = reader.IsDBNull(1) ? null : reader.GetString(1),
                            Report = new RenderingAiCheckReport
                            {
                                Summary = reader.IsDBNull(2) ? null : reader.GetString(2),
                                Findings = JsonConvert.DeserializeObject<List<RenderingAiCheckFinding>>(reader.GetString(3)) ?? new List<RenderingAiCheckFinding>()
                            },
                            InputTokens = reader.IsDBNull(4) ? null : (int?)reader.GetInt32(4),
                            OutputTokens = reader.IsDBNull(5) ? null : (int?)reader.GetInt32(5),
                            Cost = reader.IsDBNull(6) ? null : (decimal?)reader.GetDecimal(6),
                            DurationMs = reader.IsDBNull(7) ? null : (int?)reader.GetInt32(7),
                            CheckedBy = reader.GetString(8),
                            CheckedAtUtc = DateTime.SpecifyKind(reader.GetDateTime(9), DateTimeKind.Utc)
                        };
                    }
                }
            }
        }

        public virtual async Task SaveAsync(StoredRenderingAiCheck check)
        {
            using (var connection = new SqlConnection(ConnectionString))
            {
                await connection.OpenAsync();
                // Update-then-insert upsert: the INSERT runs only when the UPDATE matched no row
                // for this hash and prompt version.
                using (var command = new SqlCommand(@"
				UPDATE [Ixrovik.RenderingAiChecks]
				SET RenderingId = @RenderingId, ModelName = @ModelName, Summary = @Summary, Findings = @Findings, HighCount = @HighCount,
					InputTokens = @InputTokens, OutputTokens = @OutputTokens, Cost = @Cost, DurationMs = @DurationMs,
					CheckedBy = @CheckedBy, CheckedAtUtc = @CheckedAtUtc
				WHERE ApprovalHash = @ApprovalHash AND PromptVersion = @PromptVersion;
				IF @@ROWCOUNT = 0
					INSERT INTO [Ixrovik.RenderingAiChecks]
						(ApprovalHash, PromptVersion, RenderingId, ModelName, Summary, Findings, HighCount,
						 InputTokens, OutputTokens, Cost, DurationMs, CheckedBy, CheckedAtUtc)
					VALUES
						(@ApprovalHash, @PromptVersion, @RenderingId, @ModelName, @Summary, @Findings, @HighCount,
						 @InputTokens, @OutputTokens, @Cost, @DurationMs, @CheckedBy, @CheckedAtUtc);", connection))
                {
                    command.Parameters.Add(new SqlParameter("@ApprovalHash", SqlDbType.VarChar, 64) { Value = check.ApprovalHash });
                    command.Parameters.Add(new SqlParameter("@PromptVersion", SqlDbType.NVarChar, 32) { Value = RenderingAiCheckProtocol.PromptVersion });
                    command.Parameters.AddWithValue("@RenderingId", check.RenderingId);
                    // Example: a 300-character model name is stored as its first 256 characters,
                    // and a null one is stored as NULL.
                    command.Parameters.AddWithValue("@ModelName", Clip(check.ModelName, 256) ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@Summary", Clip(check.Report != null ? check.Report.Summary : null, 2000) ?? (object)DBNull.Value);
                    // Size -1 maps to nvarchar(max). A missing report or findings list is stored
                    // as "[]", so GetAsync always has JSON text to deserialize.
                    command.Parameters.Add(new SqlParameter("@Findings", SqlDbType.NVarChar, -1) { Value = JsonConvert.SerializeObject(check.Report != null && check.Report.Findings != null ? check.Report.Findings : new List<RenderingAiCheckFinding>()) });
                    // HighCount comes from the report, or 0 when there is no report.
                    command.Parameters.AddWithValue("@HighCount", check.Report != null ? check.Report.HighCount : 0);
                    command.Parameters.AddWithValue("@InputTokens", (object)check.InputTokens ?? DBNull.Value);
                    command.Parameters.AddWithValue("@OutputTokens", (object)check.OutputTokens ?? DBNull.Value);
                    // Precision 18 and scale 6 are set explicitly, so the parameter is not sized
                    // from the value the way AddWithValue sizes it.
                    command.Parameters.Add(new SqlParameter("@Cost", SqlDbType.Decimal) { Precision = 18, Scale = 6, Value = (object)check.Cost ?? DBNull.Value });
                    command.Parameters.AddWithValue("@DurationMs", (object)check.DurationMs ?? DBNull.Value);
                    // A missing CheckedBy becomes an empty string rather than NULL, which suits
                    // GetAsync reading it with GetString.
                    command.Parameters.AddWithValue("@CheckedBy", Clip(check.CheckedBy, 256) ?? string.Empty);
                    command.Parameters.Add(new SqlParameter("@CheckedAtUtc", SqlDbType.DateTime2) { Value = check.CheckedAtUtc });
                    // SQL Server errors 2627 and 2601 are unique-key violations. If another save
                    // inserts the same key between this UPDATE and INSERT, the error is swallowed
                    // and the other writer's row stays.
                    try
                    {
                        await command.ExecuteNonQueryAsync();
                    }
                    catch (SqlException ex) when (ex.Number == 2627 || ex.Number == 2601)
                    {
                    }
                }
            }
        }

        public virtual async Task AddOverrideAsync(string approvalHash, Guid renderingId, string userName, string reason, IReadOnlyList<RenderingAiCheckFinding> findings)
        {
            using (var connection = new SqlConnection(ConnectionString))
            {
                await connection.OpenAsync();
                // The override time comes from the database server's UTC clock through
                // SYSUTCDATETIME, not from the caller.
                using (var command = new SqlCommand(@"
				INSERT INTO [Ixrovik.RenderingAiCheckOverrides]
					(Id, ApprovalHash, PromptVersion, RenderingId, OverriddenBy, OverriddenAtUtc, Reason, Findings)
				VALUES
					(@Id, @ApprovalHash, @PromptVersion, @RenderingId, @OverriddenBy, SYSUTCDATETIME(), @Reason, @Findings)", connection))
                {
                    // Each override gets a new row id, so repeated overrides for one hash pile up
                    // rather than replace each other.
                    command.Parameters.AddWithValue("@Id", Guid.NewGuid());
                    command.Parameters.Add(new SqlParameter("@ApprovalHash", SqlDbType.VarChar, 64) { Value = approvalHash });
                    command.Parameters.Add(new SqlParameter("@PromptVersion", SqlDbType.NVarChar, 32) { Value = RenderingAiCheckProtocol.PromptVersion });
                    command.Parameters.AddWithValue("@RenderingId", renderingId);
                    command.Parameters.AddWithValue("@OverriddenBy", Clip(userName, 256) ?? string.Empty);
                    command.Parameters.AddWithValue("@Reason", Clip(reason, 2000) ?? string.Empty);
                    // A null findings list is stored as "[]".
                    command.Parameters.Add(new SqlParameter("@Findings", SqlDbType.NVarChar, -1) { Value = JsonConvert.SerializeObject(findings ?? Array.Empty<RenderingAiCheckFinding>()) });
                    await command.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// The administrators who acknowledged this hash, newest first.
        /// </summary>
        public virtual async Task<List<RenderingAiCheckOverride>> GetOverridesAsync(string approvalHash)
        {
            // The match is on the hash alone, so overrides saved under any prompt version are
            // returned, at most MaxOverridesRead of them, newest first.
            string sql = $@"
				SELECT TOP ({MaxOverridesRead}) OverriddenBy, OverriddenAtUtc, Reason
				FROM [Ixrovik.RenderingAiCheckOverrides]
				WHERE ApprovalHash = @ApprovalHash
				ORDER BY OverriddenAtUtc DESC";
            var result = new List<RenderingAiCheckOverride>();
            using (var connection = new SqlConnection(ConnectionString))
            {
                await connection.OpenAsync();
                using (var command = new SqlCommand(sql, connection))
                {
                    command.Parameters.Add(new SqlParameter("@ApprovalHash", SqlDbType.VarChar, 64) { Value = approvalHash });
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // OverriddenAtUtc was written by SYSUTCDATETIME, so the Unspecified
                            // value read back is marked Utc.
                            result.Add(new RenderingAiCheckOverride
                            {
                                OverriddenBy = reader.GetString(0),
                                OverriddenAtUtc = DateTime.SpecifyKind(reader.GetDateTime(1), DateTimeKind.Utc),
                                Reason = reader.GetString(2)
                            });
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Strings longer than max are cut to their first max characters; shorter strings and null
        /// pass through unchanged. Example: Clip("abcdef", 4) gives "abcd".
        /// </summary>
        private static string Clip(string value, int max) => value != null && value.Length > max ? value.Substring(0, max) : value;
    }
}
