/*
 * Generates one T-SQL script that applies the given migrations by hand, each in its own
 * transaction, and journals each one with the checksum of its unchanged source. Progress is
 * tracked through SESSION_CONTEXT latches. A run-wide key holds n (n migrations committed and
 * idle), -2-n (the next migration is in progress) or -1 (stopped). A per-migration key counts
 * acknowledged batches, or holds -1. Each source batch, split on GO lines, is guarded so that it
 * runs only after the previous step acknowledged. A verification batch follows each one and
 * poisons the run when the acknowledgement is missing. The commit is the only place that moves the
 * run latch forward, to the value the next migration's start guard expects.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixrovik.Services;

public static class MigrationManualScriptBuilder
{
    public const string JournalTableName = "Ixrovik.DbJournal";
    public const string ChecksumColumnName = "Checksum";

    /// <summary>
    /// Matches a line that holds only GO, in any case and with surrounding whitespace; a line such
    /// as "GO 5" is not a separator.
    /// </summary>
    private static readonly Regex BatchSeparator = new(
        @"^\s*GO\s*$",
        RegexOptions.Multiline | RegexOptions.IgnoreCase);

    public static string Build(
        IReadOnlyList<KeyValuePair<string, string>> migrations,
        DateTime generatedAt,
        string? legacyStore = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine("-- Ixrovik Database Migration Script");
        sb.AppendLine($"-- Generated: {generatedAt:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"-- Total migrations: {migrations.Count}");
        sb.AppendLine("-- Run the WHOLE file in one SSMS query window with no existing transaction.");
        sb.AppendLine("-- SQLCMD mode is not required. Do not execute selected subsets or alter generated guards.");
        sb.AppendLine("-- Each migration has a transaction and a fresh, explicitly reset completion latch.");
        sb.AppendLine("-- Missing batch acknowledgement (including compilation failure) rolls back that migration");
        sb.AppendLine("-- and gates all remaining bodies, journals, and later migrations in this file.");
        sb.AppendLine("-- Ordinary bodies retain session scope, including local #temp tables across GO.");
        sb.AppendLine("-- Checksums cover the unchanged shipped scripts, not the generated guards.");

        // A fresh key for each generated script keeps two scripts run in one session from reading
        // each other's latches.
        var runKey = "Ixrovik.ManualMigrationRun." + Guid.NewGuid().ToString("N");
        var activeMarker = $"TRY_CONVERT(int, SESSION_CONTEXT(N'{runKey}'))";
        // The latch is set to -1 before the refusal check. If a transaction is already open,
        // RETURN ends the batch before the latch reaches 0, and every later guard stays closed.
        SetMarker(sb, runKey, -1);
        AppendForeignTransactionRefusal(sb);
        SetMarker(sb, runKey, 0);
        sb.AppendLine("GO");
        // Counts commits at generation time; each migration's guards hard-code the run-latch value
        // they expect.
        var previousCommits = 0;

        foreach (var migration in migrations)
        {
            // The first migration uses -2 and the second -3. These never collide with commit
            // counts (0 and up) or with the failure value -1.
            var activeRun = -2 - previousCommits;
            // Single quotes are doubled so the name can be embedded in N'...' literals in the
            // guards, the journal insert and the messages.
            var safeName = migration.Key.Replace("'", "''");
            // A null script is treated as empty, so only the journal batches run for that
            // migration.
            var originalScript = migration.Value ?? string.Empty;
            // The checksum identifies the unchanged source script only, not the generated preamble or guards.
            var sourceChecksum = MigrationChecksum.Compute(originalScript);
            var key = "Ixrovik.ManualMigration." + Guid.NewGuid().ToString("N");
            var marker = $"TRY_CONVERT(int, SESSION_CONTEXT(N'{key}'))";
            sb.AppendLine();
            // Line breaks in the name are flattened so the header stays a single SQL comment line.
            sb.AppendLine($"-- Migration: {(migration.Key.Replace("\r", " ").Replace("\n", " "))}");
            // Declared in every start batch, because local variables do not survive GO.
            sb.AppendLine("DECLARE @IxrovikStartedTransaction bit = 0;");
            SetMarker(sb, key, -1);
            // Runs only when this migration is next in line. A transaction opened mid-file stops
            // the run here instead of being joined.
            sb.AppendLine($"IF {activeMarker} = {previousCommits} AND @@TRANCOUNT <> 0");
            sb.AppendLine("BEGIN");
            SetMarker(sb, runKey, -1);
            sb.AppendLine("    RAISERROR ('Manual migration requires no pre-existing transaction.', 16, 1);");
            sb.AppendLine("    RETURN;");
            sb.AppendLine("END;");
            // The start block turns on XACT_ABORT so that most runtime errors roll back the whole
            // transaction. It opens the transaction, then sets the run latch to activeRun and this
            // migration's latch to 0. If any earlier migration failed, the run latch differs and
            // nothing starts.
            sb.AppendLine($"IF {activeMarker} = {previousCommits}");
            sb.AppendLine("BEGIN TRY");
            sb.AppendLine("    SET XACT_ABORT ON;");
            sb.AppendLine("    BEGIN TRANSACTION;");
            sb.AppendLine("    SET @IxrovikStartedTransaction = 1;");
            SetMarker(sb, runKey, activeRun);
            SetMarker(sb, key, 0);
            sb.AppendLine("END TRY");
            sb.AppendLine("BEGIN CATCH");
            // Only a transaction this block opened is rolled back. Both latches are poisoned
            // before the error is re-thrown.
            sb.AppendLine("    IF @IxrovikStartedTransaction = 1 AND @@TRANCOUNT > 0 ROLLBACK TRANSACTION;");
            SetMarker(sb, key, -1);
            SetMarker(sb, runKey, -1);
            sb.AppendLine("    THROW;");
            sb.AppendLine("END CATCH;");
            sb.AppendLine("GO");

            var batchCount = 0;
            // Scripts that reference the legacy store get a generated preamble as batch 1. Their
            // own batches are then numbered from 2.
            if (originalScript.Contains("Ixrovik.History.LegacyStore"))
            {
                AppendGuardedBatch(sb, key, marker, runKey, activeMarker, activeRun, safeName, ++batchCount,
                    FieldLockLegacyStoreMigration.ManualPreamble(legacyStore));
            }
            foreach (var rawBatch in BatchSeparator.Split(originalScript))
            {
                // Blank pieces, such as text after a trailing GO, are skipped so step numbers
                // count only real batches.
                if (string.IsNullOrWhiteSpace(rawBatch)) continue;
                AppendGuardedBatch(sb, key, marker, runKey, activeMarker, activeRun, safeName, ++batchCount, rawBatch.TrimEnd());
            }

            // Adds the checksum column if the journal table lacks it, inside the same transaction
            // as the migration.
            AppendGuardedBatch(sb, key, marker, runKey, activeMarker, activeRun, safeName, ++batchCount,
"IF COL_LENGTH(N'[dbo].[Ixrovik.DbJournal]', N'Checksum') IS NULL\n" +
"    ALTER TABLE [dbo].[Ixrovik.DbJournal] ADD [Checksum] [nvarchar](64) NULL;");
            // Journals the migration only after all its batches are acknowledged; the checksum is
            // that of the unmodified source.
            AppendGuardedBatch(sb, key, marker, runKey, activeMarker, activeRun, safeName, ++batchCount,
$"INSERT INTO [dbo].[{JournalTableName}] ([ScriptName], [Applied], [{ChecksumColumnName}])\n" +
$"VALUES (N'{safeName}', GETDATE(), N'{sourceChecksum}');");
            // This predicate is the only promotion path. The run latch is not advanced until the commit
            // statement has completed.
            sb.AppendLine($"IF {activeMarker} = {activeRun} AND {marker} = {batchCount} AND @@TRANCOUNT = 1 AND XACT_STATE() = 1");
            sb.AppendLine("BEGIN TRY");
            sb.AppendLine("    COMMIT TRANSACTION;");
            // After the first commit the run latch becomes 1, which is exactly what the second
            // migration's start guard (previousCommits = 1) tests for.
            SetMarker(sb, runKey, ++previousCommits);
            sb.AppendLine($"    PRINT N'Applied {safeName}';");
            sb.AppendLine("END TRY");
            sb.AppendLine("BEGIN CATCH");
            sb.AppendLine("    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;");
            SetMarker(sb, key, -1);
            SetMarker(sb, runKey, -1);
            sb.AppendLine("    THROW;");
            sb.AppendLine("END CATCH;");
            sb.AppendLine("GO");
            // Cleared in a separate batch after the commit, so the per-migration key does not
            // remain in the session.
            sb.AppendLine($"EXEC sys.sp_set_session_context @key=N'{key}', @value=NULL;");
            sb.AppendLine("GO");
        }
        // Removes the run latch once the whole file has executed.
        sb.AppendLine($"EXEC sys.sp_set_session_context @key=N'{runKey}', @value=NULL;");
        sb.AppendLine("GO");
        return sb.ToString();
    }

    /// <summary>
    /// Emits one guarded body batch plus its verification batch. The body runs only when the run
    /// latch equals activeRun, the migration latch equals step - 1, and exactly one committable
    /// transaction is open. On success it records step. If the batch fails to compile, nothing in
    /// it runs, so the latch stays at step - 1 and the verification batch catches that.
    /// </summary>
    private static void AppendGuardedBatch(
        StringBuilder sb,
        string key,
        string marker,
        string runKey,
        string runMarker,
        int activeRun,
        string name,
        int step,
        string body)
    {
        sb.AppendLine($"-- Guarded migration batch {step}");
        sb.AppendLine($"IF {runMarker} = {activeRun} AND {marker} = {step - 1} AND @@TRANCOUNT = 1 AND XACT_STATE() = 1");
        sb.AppendLine("BEGIN TRY");
        // Definition statements must open their own batch, so they are run through EXEC with
        // quotes doubled. Other bodies are inlined as written.
        sb.AppendLine(RequiresDefinitionBatch(body)
            ? "EXEC(N'" + body.Replace("'", "''") + "');"
            : body);
        SetMarker(sb, key, step);
        sb.AppendLine("END TRY");
        sb.AppendLine("BEGIN CATCH");
        sb.AppendLine("    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;");
        SetMarker(sb, key, -1);
        SetMarker(sb, runKey, -1);
        sb.AppendLine("    THROW;");
        sb.AppendLine("END CATCH;");
        sb.AppendLine("GO");
        sb.AppendLine($"-- Verify completion of migration batch {step}, including compilation failures.");
        // Fails when the run latch is still at or above zero, meaning the start block never took
        // effect. It also fails when the migration is active but its latch, transaction count or
        // transaction state is off. A run latch of -1 from an earlier failure matches neither
        // condition, so later migrations are skipped without raising again.
        sb.AppendLine($"IF {runMarker} >= 0 OR ({runMarker} = {activeRun} AND ({marker} IS NULL OR {marker} <> {step} OR @@TRANCOUNT <> 1 OR XACT_STATE() <> 1))");
        sb.AppendLine("BEGIN");
        sb.AppendLine($"    IF {runMarker} = {activeRun} AND @@TRANCOUNT > 0 ROLLBACK TRANSACTION;");
        SetMarker(sb, key, -1);
        SetMarker(sb, runKey, -1);
        sb.AppendLine($"    RAISERROR (N'MIGRATION FAILED: {name}, batch {step} was not acknowledged; no journal commit is permitted.', 16, 1);");
        sb.AppendLine("END;");
        sb.AppendLine("GO");
    }

    private static void SetMarker(StringBuilder sb, string key, int value) => sb.AppendLine($"    EXEC sys.sp_set_session_context @key=N'{key}', @value={value};");

    private static void AppendForeignTransactionRefusal(StringBuilder sb)
    {
        sb.AppendLine("IF @@TRANCOUNT <> 0");
        sb.AppendLine("BEGIN");
        sb.AppendLine("    RAISERROR ('Manual migration requires no pre-existing transaction.', 16, 1);");
        sb.AppendLine("    RETURN;");
        sb.AppendLine("END;");
    }

    private static bool RequiresDefinitionBatch(string body)
    {
        var offset = 0;
        var first = NextWord(body, ref offset);
        if (first != "CREATE" && first != "ALTER") return false;
        var second = NextWord(body, ref offset);
        if (first == "CREATE" && second == "OR")
        {
            // CREATE OR followed by anything other than ALTER is not treated as a definition.
            if (NextWord(body, ref offset) != "ALTER") return false;
            second = NextWord(body, ref offset);
        }
        return second == "PROC" || second == "PROCEDURE" || second == "FUNCTION"
            || second == "VIEW" || second == "TRIGGER" || second == "SCHEMA"
            || second == "RULE" || second == "DEFAULT";
    }

    /// <summary>
    /// Advances past whitespace, byte-order marks, -- line comments and nested block comments, then
    /// returns the following run of letters in upper case. It returns an empty string if the next
    /// character is not a letter.
    /// </summary>
    private static string NextWord(string text, ref int offset)
    {
        while (offset < text.Length)
        {
            if (char.IsWhiteSpace(text[offset]) || text[offset] == '\uFEFF') offset++;
            else if (offset + 1 < text.Length && text[offset] == '-' && text[offset + 1] == '-')
            {
                offset += 2;
                while (offset < text.Length && text[offset] != '\n') offset++;
            }
            else if (offset + 1 < text.Length && text[offset] == '/' && text[offset + 1] == '*')
            {
                offset += 2;
                var depth = 1;
                while (offset + 1 < text.Length && depth > 0)
                {
                    if (text[offset] == '/' && text[offset + 1] == '*') { depth++; offset += 2; }
                    else if (text[offset] == '*' && text[offset + 1] == '/') { depth--; offset += 2; }
                    else offset++;
                }
                // An unterminated block comment yields no word, so the batch is not treated as a
                // definition.
                if (depth != 0) return string.Empty;
            }
            else break;
        }
        var start = offset;
        while (offset < text.Length && char.IsLetter(text[offset])) offset++;
        return text[start..offset].ToUpperInvariant();
    }
}
