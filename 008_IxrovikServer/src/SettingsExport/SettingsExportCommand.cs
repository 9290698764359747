/*
 * Parses the arguments that follow the command flag, builds one exporter from services with
 * optional store and codec registry, and dispatches on the verb. Exporting verbs write each file
 * through a temp-file-then-move step. Each output path comes either flat from --out or from a
 * search of the checkout for the owning project's Defaults folder. Prune is gated on persisted
 * cutover state and a writer-inventory check unless single-host mode is asserted. The exit code is
 * 0 on success, 1 on failure or mismatch, and 2 on usage errors.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Cluster;
using Ixrovik.Settings;
using Ixrovik.Settings.Codecs;
using Ixrovik.Settings.Cutover;
using Ixrovik.Settings.Export;
using Ixrovik.Settings.Sql;

namespace Ixrovik.Server.SettingsExport;

/// <summary>
/// <c>--settings-export export|verify|rehash|retire|prune</c>: keeps the shipped
/// default settings JSON files in line with the embedded resources they are
/// generated from. <c>verify</c> compares the files against the resources and
/// writes nothing; <c>export</c> regenerates the files from the resources;
/// <c>rehash</c> rewrites the files from the exporter's rehash of each resource.
/// <c>retire</c> writes one retirement control and re-exports its area;
/// <c>prune</c> applies the exporter's prune actions and reports conflicts.
/// </summary>
public static class SettingsExportCommand
{
    /// <summary>
    /// This flag is matched case-insensitively both when detecting the command and when slicing off
    /// the arguments that follow it.
    /// </summary>
    public const string ArgumentName = "--settings-export";

    /// <summary>True when the arguments ask for the export command.</summary>
    public static bool IsRequested(string[] args)
        => args?.Any(argument => string.Equals(
            argument, ArgumentName, StringComparison.OrdinalIgnoreCase)) == true;

    /// <summary>
    /// Runs the requested verb; returns the process exit code. Diagnostics go
    /// to <paramref name="output"/>: a <c>verify</c> FAIL names the offending
    /// key, and <c>export</c> writes a warning line for every artifact that
    /// carries one.
    /// </summary>
    public static int Run(IServiceProvider services, string[] args, TextWriter output)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(output);

        // Only arguments after the first occurrence of the flag count; e.g. `--x --settings-export
        // export --areas a` yields [export, --areas, a], and an absent flag yields an empty list.
        var arguments = (args ?? []).SkipWhile(
            argument => !string.Equals(argument, ArgumentName, StringComparison.OrdinalIgnoreCase))
            .Skip(1).ToList();
        // A missing verb means verify, which writes nothing; an option given first, such as
        // --areas, is taken as the verb and ends in the unknown-verb usage.
        var verb = arguments.FirstOrDefault()?.ToLowerInvariant() ?? "verify";
        try
        {
            var defaults = services.GetRequiredService<SettingsDefaultsProvider>();
            // The document store is optional here and may be null; the codec registry falls back
            // to the default set.
            var store = services.GetService<ISettingsDocumentStore>();
            var registry = services.GetService<SettingsAreaCodecRegistry>() ?? SettingsAreaCodecs.Default;
            var exporter = new ShippedDefaultsExporter(defaults, store, registry);
            // Null means no --areas filter was given.
            var areas = ReadAreas(arguments);
            // The root is located before dispatch, so every verb, even verify or one given --out,
            // fails with settings-export-repository-not-found outside a checkout.
            var repositoryRoot = FindRepositoryRoot();
            switch (verb)
            {
                case "export":
                    var exportOut = Option(arguments, "--out");
                    foreach (var artifact in exporter.Export(areas))
                    {
                        var path = ResolveArtifactPath(repositoryRoot, exportOut, artifact);
                        // Files already written stay in place if a later artifact throws.
                        WriteAtomically(path, artifact.Utf8Bytes);
                        output.WriteLine($"wrote {artifact.Key}: {path}");
                        if (!string.IsNullOrWhiteSpace(artifact.Warning))
                            output.WriteLine($"warning: {artifact.Warning}");
                    }
                    return 0;
                case "verify":
                    var failures = 0;
                    var verifyDir = Option(arguments, "--dir");
                    foreach (var result in exporter.Verify(areas))
                    {
                        if (!result.Matches)
                        {
                            failures++;
                            output.WriteLine($"FAIL {result.Key}: {result.Diagnostic}");
                        }
                        else
                            output.WriteLine($"ok   {result.Key}");
                    }
                    // With --dir, the files on disk are also compared byte-for-byte with the
                    // embedded resources after line-ending normalization.
                    if (!string.IsNullOrWhiteSpace(verifyDir))
                    {
                        foreach (var resource in ResolveResources(defaults, areas))
                        {
                            var file = Path.Combine(Path.GetFullPath(verifyDir), $"{resource.Key}.json");
                            // A missing file counts as a failure just like differing content.
                            if (!File.Exists(file)
                                || !SettingsDefaultsResource.NormalizeLineEndings(File.ReadAllBytes(file)).SequenceEqual(resource.Utf8Bytes))
                            {
                                failures++;
                                output.WriteLine(
                                    $"FAIL {resource.Key}: '{file}' differs from the embedded resource.");
                            }
                        }
                    }
                    // Every FAIL line, from the exporter or the --dir check, adds to this count.
                    return failures == 0 ? 0 : 1;
                case "rehash":
                    var outputDirectory = Option(arguments, "--out");
                    foreach (var resource in ResolveResources(defaults, areas))
                    {
                        // Resources come from ResolveResources, so only allowlisted areas,
                        // optionally narrowed by --areas, are rehashed.
                        var artifact = exporter.Rehash(resource.Key);
                        var path = ResolveArtifactPath(repositoryRoot, outputDirectory, artifact);
                        WriteAtomically(path, artifact.Utf8Bytes);
                        output.WriteLine($"rehashed {artifact.Key}: {path}");
                    }
                    return 0;
                case "retire":
                    // The target is the first argument after the verb that does not start with
                    // "--", so it must come before any option value such as the --out directory.
                    if (!TryParseTarget(arguments.Skip(1).FirstOrDefault(argument => !argument.StartsWith("--", StringComparison.Ordinal)), out var area, out var id))
                    {
                        return Usage(output, "retire requires <area>/<id>.");
                    }

                    var retired = exporter.Retire(area, id, arguments.Contains("--reset-override", StringComparer.OrdinalIgnoreCase));
                    // A second exporter is built with the retirement control so that the
                    // re-exported area reflects the retirement.
                    var retireExporter = new ShippedDefaultsExporter(defaults, store, registry, retired);
                    var retireOut = Option(arguments, "--out");
                    // Only the retired target's area is re-exported, regardless of --areas.
                    foreach (var artifact in retireExporter.Export(new[] { area }))
                    {
                        var path = ResolveArtifactPath(repositoryRoot, retireOut, artifact);
                        WriteAtomically(path, artifact.Utf8Bytes);
                    }
                    // The retirement control goes next to the exported files when --out is given,
                    // else into Ixrovik.Core's Defaults folder.
                    var retiredPath = !string.IsNullOrWhiteSpace(retireOut)
                        ? Path.Combine(Path.GetFullPath(retireOut), "retired.json")
                        : Path.Combine(FindProjectDirectory(repositoryRoot, "Ixrovik.Core") ?? Path.Combine(repositoryRoot, "backend", "Ixrovik.Core"), "Settings", "Defaults", "retired.json");
                    // The control is written after the area files, so a failure while exporting
                    // leaves it unwritten.
                    WriteAtomically(retiredPath, retired.ToUtf8Bytes());
                    output.WriteLine($"retired {area}/{id:D}: {retiredPath}");
                    return 0;
                case "prune":
                    // Without --assume-single-host, prune must pass the persisted cutover record
                    // and writer-inventory validation first.
                    if (!arguments.Contains("--assume-single-host", StringComparer.OrdinalIgnoreCase))
                    {
                        var cutover = services.GetService<SettingsBackendCutoverStateStore>()?.Read();
                        var cutoverState = services.GetService<ISettingsBackendState>();
                        // Prune is refused when there is no cutover record or inventory checksum,
                        // when every expected node is decommissioned (an empty node list also
                        // counts), or when no defaults checksum is recorded.
                        if (cutover is null
                            || string.IsNullOrWhiteSpace(cutover.InventoryChecksum)
                            || cutover.ExpectedNodes.All(node => node.Decommissioned)
                            || string.IsNullOrWhiteSpace(cutoverState?.DefaultsChecksum))
                        {
                            throw new SettingsExportException(
                                "settings-prune-inventory-required",
                                "Prune requires a successful persisted W8.5 writer-inventory precheck; use --assume-single-host only for development.");
                        }
                        var clusterRegistry = services.GetService<IClusterRegistryStore>()
                            ?? throw new SettingsExportException(
                                "settings-prune-inventory-required",
                                "Prune cannot verify the writer inventory without the cluster registry; use --assume-single-host only for development.");
                        // The expected nodes are checked against the cluster's registered
                        // instances, the defaults checksum and the floor; any error aborts before
                        // anything is pruned.
                        var inventory = new SettingsWriterInventory { Nodes = cutover.ExpectedNodes.ToList() };
                        var inventoryResult = SettingsInventoryValidator.Validate(
                            inventory,
                            clusterRegistry.GetRegisteredInstances(),
                            cutoverState.DefaultsChecksum!,
                            cutoverState.Floor);
                        if (inventoryResult.Errors.Count > 0)
                        {
                            throw new SettingsExportException(
                                "settings-prune-inventory-mismatch",
                                $"Prune refused: {string.Join(", ", inventoryResult.Errors)}.");
                        }
                    }
                    // Without --areas, every allowlisted area is pruned.
                    var pruneAreas = areas ?? ShippedDefaultsExporter.AllowlistedAreas;
                    var pruneResult = exporter.Prune(pruneAreas);
                    foreach (var action in pruneResult.Applied)
                        output.WriteLine($"{action.Kind.ToString().ToLowerInvariant()} {action.Area}/{action.Id:D} revision {action.ExpectedRevision}");
                    foreach (var conflict in pruneResult.Conflicts)
                        output.WriteLine($"conflict {conflict.Area}/{conflict.Id:D} revision {conflict.ExpectedRevision}");
                    // Applied actions still count as success; only conflicts make the exit code 1.
                    return pruneResult.Conflicts.Count == 0 ? 0 : 1;
                default:
                    // Usage errors return 2, which keeps them apart from failures (1).
                    return Usage(output, $"unknown settings-export verb '{verb}'.");
            }
        }
        catch (SettingsExportException exception)
        {
            // Known export errors print their own code; any other exception is reported as
            // settings-export-failed. Both return 1.
            output.WriteLine($"{exception.Code}: {exception.Message}");
            return 1;
        }
        catch (Exception exception)
        {
            output.WriteLine($"settings-export-failed: {exception.Message}");
            return 1;
        }
    }

    private static IReadOnlyList<string>? ReadAreas(IReadOnlyList<string> args)
    {
        // For example "a, b;;c" gives [a, b, c]; a missing or blank value gives null, meaning no
        // filter.
        var value = Option(args, "--areas");
        return string.IsNullOrWhiteSpace(value)
            ? null
            : value.Split(',', ';').Select(item => item.Trim()).Where(item => item.Length > 0).ToList();
    }

    private static string? Option(IReadOnlyList<string> args, string name)
    {
        // The loop stops one short of the end, so a trailing option with no value yields null; the
        // first occurrence wins.
        for (var index = 0; index < args.Count - 1; index++)
        {
            if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase))
                return args[index + 1];
        }
        return null;
    }

    private static bool TryParseTarget(string? value, out string area, out Guid id)
    {
        area = string.Empty;
        id = Guid.Empty;
        // The split is at the last '/', so "x/y/<guid>" gives area "x/y"; a leading or trailing
        // slash, or a missing one, fails.
        var separator = value?.LastIndexOf('/') ?? -1;
        return separator > 0
            && separator < value!.Length - 1
            && (area = value[..separator]).Length > 0
            && Guid.TryParse(value[(separator + 1)..], out id);
    }

    private static IReadOnlyList<SettingsDefaultsResource> ResolveResources(
        SettingsDefaultsProvider defaults, IReadOnlyList<string>? areas)
    {
        // Only allowlisted areas are considered; the --areas filter then matches either a
        // resource's area or its key.
        IEnumerable<SettingsDefaultsResource> selected = defaults.GetResources()
            .Where(resource => ShippedDefaultsExporter.AllowlistedAreas
                .Contains(resource.Area, StringComparer.OrdinalIgnoreCase));
        if (areas is not null)
        {
            selected = selected.Where(resource =>
                areas.Contains(resource.Area, StringComparer.OrdinalIgnoreCase)
                || areas.Contains(resource.Key, StringComparer.OrdinalIgnoreCase));
        }
        // Ordering by assembly and then key gives every run the same sequence.
        return selected.OrderBy(resource => resource.AssemblyName, StringComparer.Ordinal)
            .ThenBy(resource => resource.Key, StringComparer.Ordinal)
            .ToList();
    }

    private static string ResolveArtifactPath(
        string repositoryRoot, string? outputDirectory, SettingsExportArtifact artifact)
    {
        // With --out, every file lands flat in that directory, named by its key.
        if (!string.IsNullOrWhiteSpace(outputDirectory))
            return Path.Combine(Path.GetFullPath(outputDirectory), $"{artifact.Key}.json");

        // The owning project's Defaults folder is located by the assembly
        // named in the artifact.
        var project = FindProjectDirectory(repositoryRoot, artifact.AssemblyName)
            ?? throw new SettingsExportException(
                "settings-export-owner-path-unknown",
                $"No project '{artifact.AssemblyName}.csproj' builds defaults owner '{artifact.AssemblyName}' in this checkout; pass --out explicitly.");
        // Exactly one "<key>.json" whose parent directory is named Defaults must exist under the
        // project; zero or several matches throw.
        var files = SourceFiles(project, $"{artifact.Key}.json")
            .Where(path => string.Equals(Path.GetFileName(Path.GetDirectoryName(path)), "Defaults", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (files.Count == 1)
            return files[0];
        throw new SettingsExportException(
            "settings-export-owner-path-unknown",
            $"Defaults owner '{artifact.AssemblyName}' has {files.Count} source files named '{artifact.Key}.json' in a Defaults folder under '{project}'; pass --out explicitly.");
    }

    /// <summary>
    /// The first .csproj found in SourceFiles' traversal order wins; null when none exists.
    /// </summary>
    private static string? FindProjectDirectory(string repositoryRoot, string assemblyName)
        => SourceFiles(repositoryRoot, $"{assemblyName}.csproj")
            .Select(Path.GetDirectoryName).FirstOrDefault();

    private static IEnumerable<string> SourceFiles(string root, string fileName)
    {
        // The traversal is an iterative depth-first walk over a stack, yielding lazily; with LIFO
        // popping, a directory's last-enumerated child is searched first.
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            var candidate = Path.Combine(directory, fileName);
            if (File.Exists(candidate))
                yield return candidate;
            foreach (var child in Directory.EnumerateDirectories(directory))
            {
                var name = Path.GetFileName(child);
                // Build, package and tooling folders are skipped, and reparse points are skipped
                // so that linked directories are not followed.
                if (SkippedDirectories.Contains(name, StringComparer.OrdinalIgnoreCase)
                    || (new DirectoryInfo(child).Attributes & FileAttributes.ReparsePoint) != 0)
                    continue;
                pending.Push(child);
            }
        }
    }

    private static readonly string[] SkippedDirectories = ["bin", "obj", "node_modules", ".git", ".vs"];

    /// <summary>
    /// The working directory is tried before the binary's location; the root is the first ancestor
    /// holding backend/Ixrovik.Core.
    /// </summary>
    private static string FindRepositoryRoot()
    {
        // The ancestors of the working directory are searched fully before those of the binary; a
        // directory qualifies by holding backend/Ixrovik.Core or 016_Ixrovik/Ixrovik.Core.csproj.
        foreach (var start in new[] { Environment.CurrentDirectory, AppContext.BaseDirectory })
        {
            for (var directory = new DirectoryInfo(Path.GetFullPath(start)); directory is not null; directory = directory.Parent)
            {
                if (Directory.Exists(Path.Combine(directory.FullName, "backend", "Ixrovik.Core")) || File.Exists(Path.Combine(directory.FullName, "016_Ixrovik", "Ixrovik.Core.csproj")))
                    return directory.FullName;
            }
        }
        throw new SettingsExportException(
            "settings-export-repository-not-found",
            "Could not locate the Ixrovik repository; pass --out (or run the command from the checkout).");
    }

    private static void WriteAtomically(string path, byte[] bytes)
    {
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // The temp file sits beside the target, so the target is only replaced after the whole
        // content has been written.
        var temporary = fullPath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, fullPath, overwrite: true);
        }
        finally
        {
            // This removes the temp file when the write or the move threw; after a successful move
            // it no longer exists.
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    private static int Usage(TextWriter output, string message)
    {
        output.WriteLine(message);
        // The usage line lists every verb with its options.
        output.WriteLine("usage: --settings-export {export [--areas a,b] [--out dir]|verify [--areas a,b] [--dir dir]|rehash [--areas a,b] [--out dir]|retire <area>/<id> [--reset-override] [--out dir]|prune [--areas a,b] --assume-single-host}");
        return 2;
    }
}
