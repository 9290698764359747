using System.Text.Json;
using Ixrovik.Settings.Cutover;
using Ixrovik.Settings.Sql;
using Microsoft.Extensions.DependencyInjection;

namespace Ixrovik.Server.SettingsImport;

/// <summary>
/// Operator-only settings-import control plane. The argument following
/// <c>--settings-import</c> is the subcommand; without one, <c>status</c> is run.
/// </summary>
public static class SettingsImportCommand
{
    public const string ArgumentName = "--settings-import";

    public static bool IsRequested(string[] args) => args is not null
        && args.Contains(ArgumentName, StringComparer.OrdinalIgnoreCase);

    public static int Run(IServiceProvider services, string[] args, TextWriter output)
    {
        // Only arguments after the first --settings-import belong to this command; anything before
        // it is host arguments and is dropped.
        var rest = (args ?? [])
            .SkipWhile(value => !value.Equals(ArgumentName, StringComparison.OrdinalIgnoreCase))
            .Skip(1)
            .ToList();
        // A missing verb runs status. Matching is case-insensitive because the verb is lowered
        // here before the switch.
        var verb = rest.FirstOrDefault()?.ToLowerInvariant() ?? "status";
        try
        {
            var store = services.GetRequiredService<SqlSettingsImportStore>();
            var cutover = services.GetRequiredService<SettingsBackendCutoverStateStore>();
            switch (verb)
            {
                case "status":
                    // Before any cutover state exists, a default state is printed so status always
                    // succeeds.
                    output.WriteLine(JsonSerializer.Serialize(cutover.Read() ?? new SettingsBackendCutoverState(), JsonOptions));
                    return 0;

                case "precheck":
                    var inventory = JsonSerializer.Deserialize<SettingsWriterInventory>(
                        File.ReadAllText(Path.GetFullPath(RequiredOption(rest, "--inventory"))), JsonOptions)
                        ?? throw new SettingsCutoverException("settings-inventory-empty", "The inventory document is empty.");
                    var currentPhase = services.GetRequiredService<ISettingsBackendState>();
                    var precheck = services.GetRequiredService<SettingsInventoryPrecheckService>();
                    var validation = precheck.Precheck(inventory, currentPhase.DefaultsChecksum, currentPhase.Floor);
                    foreach (var value in validation.Errors) output.WriteLine("ERROR " + value);
                    foreach (var value in validation.Warnings) output.WriteLine("WARN  " + value);
                    if (validation.IsValid) output.WriteLine("ok inventory " + validation.InventoryChecksum);
                    // Warnings alone do not fail the precheck; only errors make the exit code 1.
                    return validation.IsValid ? 0 : 1;

                case "dry-run":
                {
                    var preview = Resolve(services, rest, requireComplete: false);
                    foreach (var value in preview.Report()) output.WriteLine(value);
                    return preview.IsImportable ? 0 : 1;
                }

                case "import":
                {
                    // --overwrite and --skip record one decision against the active batch and
                    // return without staging. When both are given, --overwrite is the one applied.
                    var overwrite = Option(rest, "--overwrite");
                    if (overwrite is not null)
                    {
                        var target = ParseTarget(overwrite);
                        // The batch is looked up only when a decision is recorded; there must be
                        // both a state record and an active batch id.
                        var batch = cutover.Read() ?? throw NoBatch();
                        store.Resolve(batch.ActiveBatchId ?? throw NoBatch(), target.area, target.id, SettingsImportDecision.Overwrite);
                        output.WriteLine("overwrite " + overwrite);
                        return 0;
                    }
                    var skip = Option(rest, "--skip");
                    if (skip is not null)
                    {
                        var target = ParseTarget(skip);
                        var batch = cutover.Read() ?? throw NoBatch();
                        store.Resolve(batch.ActiveBatchId ?? throw NoBatch(), target.area, target.id, SettingsImportDecision.Skip);
                        output.WriteLine("skip " + skip);
                        return 0;
                    }

                    // A real import requires a complete snapshot and full shipped coverage;
                    // dry-run skips both checks so an incomplete source can still be previewed.
                    var preview = Resolve(services, rest, requireComplete: true);
                    var batchId = store.Stage(preview.Candidates);
                    foreach (var value in preview.Report()) output.WriteLine(value);
                    output.WriteLine("staged " + batchId.ToString("D"));
                    return 0;
                }

                case "verify":
                case "repair":
                case "diff":
                {
                    // verify and repair both call with repair set; only diff reads without
                    // repairing.
                    var result = store.Verify(advanceLifecycle: verb != "diff");
                    output.WriteLine($"batch {result.BatchId:D}: staged={result.Staged}, adopted={result.Adopted}, skipped={result.Skipped}, collisions={result.Collisions.Count}");
                    foreach (var value in result.Collisions) output.WriteLine("collision " + value);
                    return result.IsValid ? 0 : 1;
                }

                case "guard":
                    WriteState(output, store.Guard());
                    return 0;

                case "cutover":
                    // Without --complete this only promotes; --complete is the separate step that
                    // finishes the switch-over.
                    WriteState(output, rest.Contains("--complete", StringComparer.OrdinalIgnoreCase)
                        ? store.CompleteCutover()
                        : store.Promote(null, null));
                    return 0;

                case "finalize":
                    // A missing --confirm is passed as an empty string, leaving the store to
                    // decide whether to refuse it.
                    WriteState(output, store.Finalize(Option(rest, "--confirm") ?? string.Empty));
                    return 0;

                case "rollback":
                    WriteState(output, rest.Contains("--complete", StringComparer.OrdinalIgnoreCase)
                        ? store.CompleteRollback()
                        : store.Rollback());
                    return 0;

                case "reset":
                    WriteState(output, store.Reset());
                    return 0;

                default:
                    return Usage(output, $"unknown settings-import verb '{verb}'.");
            }
        }
        catch (SettingsCutoverException exception)
        {
            output.WriteLine(exception.Code + ": " + exception.Message);
            return 1;
        }
        catch (Exception exception)
        {
            output.WriteLine("settings-import-failed: " + exception.Message);
            return 1;
        }
    }

    private static IReadOnlyList<SettingsImportCandidate> ReadCandidates(string path) =>
        JsonSerializer.Deserialize<List<SettingsImportCandidate>>(
            File.ReadAllText(Path.GetFullPath(path)), JsonOptions)
        ?? throw new SettingsCutoverException("settings-import-source-empty", "The import source is empty.");

    private static SettingsImportPreview Resolve(IServiceProvider services, IReadOnlyList<string> rest, bool requireComplete)
    {
        var source = Option(rest, "--source");
        // An operator-supplied file is used exactly as given, bypassing the classifier and the
        // completeness checks even when requireComplete is set.
        if (source is not null)
        {
            return SettingsImportPreview.Verbatim("operator-supplied " + source, ReadCandidates(source));
        }
        var classifier = services.GetRequiredService<SettingsImportClassifier>();
        // GetService rather than GetRequiredService, so a host without item-backed settings gets a
        // specific error pointing at --source.
        var readSource = services.GetService<ISettingsItemSnapshotSource>()
            ?? throw new SettingsCutoverException(
                "settings-import-source-required",
                "This host has no item-backed settings; pass --source <file> with operator-supplied candidates.");
        var snapshot = readSource.Read();
        if (requireComplete) snapshot.EnsureComplete();
        var plan = classifier.Plan(snapshot.Documents, snapshot.Shipped);
        if (requireComplete) plan.EnsureShippedCoverage();
        return SettingsImportPreview.From(readSource.Description, snapshot, plan);
    }

    private static (string area, Guid id) ParseTarget(string value)
    {
        // Splits on the last slash, so the area may itself contain slashes: "a/b/<guid>" gives
        // area "a/b". A separator at index 0 (an empty area) or a suffix that is not a Guid is
        // rejected.
        var separator = value.LastIndexOf('/');
        if (separator < 1 || !Guid.TryParse(value[(separator + 1)..], out var id))
        {
            throw new SettingsCutoverException("settings-import-target", "Expected <area>/<id>.");
        }
        return (value[..separator], id);
    }

    private static void WriteState(TextWriter output, SettingsBackendCutoverState state) =>
        output.WriteLine($"{state.Phase} epoch {state.Epoch}");

    private static string RequiredOption(IReadOnlyList<string> args, string name) =>
        Option(args, name) ?? throw new SettingsCutoverException("settings-import-option", name + " is required.");

    private static string? Option(IReadOnlyList<string> args, string name)
    {
        // Stops one short of the end so a flag given as the last argument, with no value after it,
        // counts as absent. The first match wins when a flag is repeated.
        for (var index = 0; index + 1 < args.Count; index++)
        {
            if (args[index].Equals(name, StringComparison.OrdinalIgnoreCase)) return args[index + 1];
        }
        return null;
    }

    private static SettingsCutoverException NoBatch() =>
        new("settings-import-no-batch", "There is no active import batch.");

    private static int Usage(TextWriter output, string message)
    {
        output.WriteLine(message);
        output.WriteLine("usage: --settings-import {status|precheck --inventory file|dry-run [--source file]|import [--source file]|import --overwrite area/id|import --skip area/id|verify|diff|guard|cutover [--complete]|finalize --confirm finalize-settings-cutover|rollback [--complete]|reset}");
        // Exit code 2 separates a usage error from an operation failure, which returns 1.
        return 2;
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };
}
