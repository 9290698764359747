/*
 * Runs a manual, lock-guarded lifecycle that retires five item-tree roots. MigrateFolders copies
 * folder items under the profile, tool and script roots into settings folders, realigns document
 * folder ids with the live tree and expands profile model picks that name model folders. Preflight
 * classifies every node under the roots and refuses on any unexpected node or leftover folder
 * pick. Otherwise it exports the candidates to a JSON manifest and records its SHA-256 and the
 * PreflightDone phase. Cleanup re-validates manifest and tree, then deletes deepest items first,
 * checkpointing each id so a rerun resumes. Restore replays the manifest parents first, and
 * ResetPhase rewinds the persisted phase.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Ixrovik.Settings;
using Ixrovik.Settings.Sql;

namespace Ixrovik.Server.ProjectionRetirement;

/// <summary>
/// Runs the multilist-folder migration and the projection-item retirement
/// lifecycle.
///
/// Folder migration is non-destructive: folder documents are created with the
/// projection item's identity (item GUID = document id). Document folder
/// placement is realigned through revision-checked patches, and profile model
/// selections that name retired model folders are expanded.
///
/// The destructive contract is preflight → checksum → explicit run → restore.
/// <see cref="Preflight"/> exports every candidate item, with its versions,
/// to a checksummed manifest BEFORE anything is deleted.
/// Cleanup deletes children first and refuses any item that moved, changed
/// identity, or appeared since preflight. Missing items are treated as already
/// retired (idempotent resume). Nothing here runs on a timer and nothing runs
/// automatically.
/// </summary>
public sealed class ProjectionRetirementService
{
    /// <summary>
    /// The five retired roots scoped for removal.
    /// </summary>
    public static readonly Guid ProjectionRootId = Guid.Parse("89e37e7d-73d4-48fb-b33e-24eafb365713");
    public static readonly Guid ModelsRootId = Guid.Parse("dcd3c57a-b822-4627-ae44-01e4598f40f3");
    public static readonly Guid ProfilesRootId = Guid.Parse("20001eda-ef2d-4939-a511-26f44feccfb0");
    public static readonly Guid ToolsRootId = Guid.Parse("082007a3-65ec-402c-8cd7-8061bc47006b");
    public static readonly Guid ScriptsRootId = Guid.Parse("ddacb09f-a4f2-4c4b-b752-4f82495eff18");

    /// <summary>
    /// Classify walks the roots in this order, so a root found inside an earlier root's subtree is
    /// not walked a second time. Preflight copies this list into the manifest's RootIds.
    /// </summary>
    public static readonly IReadOnlyList<Guid> RetiredRootIds = new[]
    {
        ProjectionRootId, ModelsRootId, ProfilesRootId, ToolsRootId, ScriptsRootId,
    };

    /// <summary>
    /// LooksLikeFolder treats this template as a folder, which decides folder import in
    /// MigrateFolders and which ids count as legacy model folders.
    /// </summary>
    internal static readonly Guid FolderTemplateId = Guid.Parse("a87a00b1-e6db-45ab-8b54-636fec3b5523");
    internal static readonly Guid ModelsFolderTemplateId = Guid.Parse("e5f6a7b8-9c0d-1e2f-3a4b-5c6d7e8f9a0b");
    internal static readonly Guid ChatModelTemplateId = Guid.Parse("d7f94803-3b8c-4fc8-a67f-87f785b7c994");

    /// <summary>
    /// MigrateLegacyModelSelections uses these templates to find model items that have no typed
    /// ai-models document, so it can report them as dropped from profile selections.
    /// </summary>
    internal static readonly HashSet<Guid> ModelTemplateIds = new()
    {
        ChatModelTemplateId,
        Guid.Parse("e3f4a5b6-5c6d-6e7f-cf1c-4f5a6b7c8d9e"),
        Guid.Parse("f4a5b6c7-6d7e-7f8a-df2d-5a6b7c8d9e0f"),
    };

    /// <summary>
    /// Classify marks a SQL-owned node with one of these templates as a Document even when no SQL
    /// document has its id. The set also holds the models folder template and all three model
    /// templates.
    /// </summary>
    private static readonly HashSet<Guid> RetiredEntityTemplateIds = new()
    {
        Guid.Parse("f48ba99b-5156-46bd-b158-50e64c55509f"),
        Guid.Parse("4298ab78-2aaa-4d5f-bb3a-0bd321b86063"),
        Guid.Parse("7e3f9d9d-8e84-4e57-b12e-6e9c99d4fd11"),
        Guid.Parse("9824e63b-b319-467b-be47-604b111f626f"),
        Guid.Parse("a2e8a0d9-7b1f-4d1a-a2d8-8f3ea6d6f0b1"),
        Guid.Parse("b1c2d3e4-5f6a-7b8c-9d0e-1f2a3b4c5d6e"),
        Guid.Parse("2e3c9b8f-4d5a-4a8a-9c1f-7b2d6a1c3e4f"),
        Guid.Parse("b7c4e9f2-6a8d-4d21-b5e7-3f8c9d2a1e4b"),
        Guid.Parse("8f2e4a6b-3c5d-4e7f-9a1b-2d3e4f5a6b7c"),
        Guid.Parse("9a1b2c3d-4e5f-6a7b-8c9d-0e1f2a3b4c5d"),
        ModelsFolderTemplateId,
        ChatModelTemplateId,
        Guid.Parse("e3f4a5b6-5c6d-6e7f-cf1c-4f5a6b7c8d9e"),
        Guid.Parse("f4a5b6c7-6d7e-7f8a-df2d-5a6b7c8d9e0f"),
    };

    /// <summary>
    /// Preflight writes this name inside the backup directory. ReadManifest, CleanupValidated and
    /// RestoreCore append it when they are given a directory instead of a file.
    /// </summary>
    public const string ManifestFileName = "projection-retirement-manifest.json";
    /// <summary>
    /// CleanupCore reads this key with GetValue&lt;bool&gt;, so an absent key or false leaves
    /// destructive cleanup refused.
    /// </summary>
    public const string EnabledSetting = "Ixrovik:ProjectionRetirement:Enabled";
    /// <summary>
    /// ResolveBackupDirectory falls back to App_Data/migration-backups under the application base
    /// directory when this key is unset or empty.
    /// </summary>
    private const string BackupPathSetting = "Ixrovik:MigrationBackupPath";

    /// <summary>
    /// The same options serialize and deserialize the manifest, so camelCase names round-trip. The
    /// checksum covers the exact indented bytes written to disk.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>
    /// Holds the persisted phase, manifest path, checksum and deleted-id checkpoint, and provides
    /// TryRunExclusive, which serializes every mutating entry point.
    /// </summary>
    private readonly ProjectionRetirementStateStore _stateStore;
    private readonly IProjectionItemGateway _items;
    private readonly ISettingsDocumentStore _documentStore;
    private readonly IAgentSettingsRepository _repository;
    private readonly IAgentSettingsDocumentService _documents;
    private readonly IConfiguration _configuration;
    private readonly ILogger<ProjectionRetirementService> _logger;

    public ProjectionRetirementService(
        ProjectionRetirementStateStore stateStore,
        IProjectionItemGateway items,
        ISettingsDocumentStore documentStore,
        IAgentSettingsRepository repository,
        IAgentSettingsDocumentService documents,
        IConfiguration configuration,
        ILogger<ProjectionRetirementService> logger)
    {
        // Every dependency is required, and a null argument fails construction at once rather than
        // at first use.
        _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        _items = items ?? throw new ArgumentNullException(nameof(items));
        _documentStore = documentStore ?? throw new ArgumentNullException(nameof(documentStore));
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _documents = documents ?? throw new ArgumentNullException(nameof(documents));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Builds a sibling service that shares every dependency except the document service, which is
    /// replaced by the one passed in.
    /// </summary>
    internal ProjectionRetirementService WithDocumentService(IAgentSettingsDocumentService documents)
        => new(_stateStore, _items, _documentStore, _repository, documents, _configuration, _logger);

    /// <summary>
    /// Rebuilds the phase from the store on each call; nothing is cached on this instance.
    /// </summary>
    public ProjectionRetirementState GetState()
    {
        // Without a configured store there is nothing to retire, so the phase reports NotRequired
        // instead of NotStarted.
        if (!_stateStore.IsConfigured)
        {
            return new ProjectionRetirementState { Phase = ProjectionRetirementPhase.NotRequired };
        }

        // An empty store means no lifecycle step has run yet, reported as NotStarted.
        return _stateStore.Read()
            ?? new ProjectionRetirementState { Phase = ProjectionRetirementPhase.NotStarted };
    }

    /// <summary>
    /// Delegates to the boot probe with this instance's store, item gateway and logger.
    /// </summary>
    public ProjectionRetirementState EnsureProbed()
        => ProjectionRetirementBootProbe.EnsureProbed(_stateStore, _items, _logger);

    /// <inheritdoc cref="ProjectionRetirementBootProbe.HasRetiredFootprint"/>
    public bool HasRetiredFootprint()
        => ProjectionRetirementBootProbe.HasRetiredFootprint(_items);

    // --- Classification -----------------------------------------------------

    public ProjectionRetirementReport Classify()
    {
        // With the item database unavailable the report has no candidates, since no node can be
        // read.
        var report = new ProjectionRetirementReport();
        if (!_items.IsAvailable)
        {
            return report;
        }

        // Ids of every profile, tool and ai-model document; a SQL-owned node with one of these ids
        // is a Document candidate.
        var sqlDocumentIds = new HashSet<Guid>(
            _repository.GetArea<AgentProfileConfig>(SettingsAreas.AgentProfiles).Select(state => state.Id)
            .Concat(_repository.GetArea<AgentToolConfig>(SettingsAreas.AgentTools).Select(state => state.Id))
            .Concat(_documentStore.GetArea(SettingsAreas.AiModels).Select(document => document.Id)));
        // Ids of settings folders already created; matching nodes are MigratedFolder candidates.
        var settingsFolderIds = new HashSet<Guid>(
            _repository.GetArea<SettingsFolderConfig>(SettingsAreas.AgentSettingsFolders).Select(state => state.Id));
        var legacyModelFolderIds = LegacyModelFolderIds();

        // Keyed by item id, so a node reached from two roots keeps one entry.
        var candidates = new Dictionary<Guid, ProjectionRetirementCandidate>();

        // Per-root descendant reads, deduplicated across roots: a retired root
        // nested under another is walked only once, and a node reachable from
        // two overlapping roots is described only once.
        var structuralRoots = new HashSet<Guid>();
        // Each root is described even when it was already met as a descendant, because the walk
        // below skips roots with continue.
        foreach (var rootId in RetiredRootIds)
        {
            var root = _items.Get(rootId);
            if (root is not null)
            {
                candidates[rootId] = Describe(root, ProjectionCandidateKind.StructuralRoot);
            }

            // Add returns false when an earlier walk already recorded this root as nested, and
            // that subtree was covered by the earlier root's descendants.
            if (!structuralRoots.Add(rootId))
            {
                continue;
            }

            foreach (var node in _items.Descendants(rootId))
            {
                // Nested roots are recorded here so their own iteration skips the walk; they are
                // described in that iteration, not as descendants.
                if (IsStructuralRoot(node.Id))
                {
                    structuralRoots.Add(node.Id);
                    continue;
                }

                if (candidates.ContainsKey(node.Id))
                {
                    continue;
                }

                // Checks run in this order: not SQL-owned is Unexpected; a profile, tool or
                // ai-model id is Document; a settings folder id is MigratedFolder; a retired
                // entity template is Document; a legacy model folder id is MigratedFolder;
                // anything else is Unexpected. A retired entity template is tested before the
                // model-folder check, so a folder with one of those templates becomes Document.
                var kind = !_items.IsSqlOwned(node.Id)
                    ? ProjectionCandidateKind.Unexpected
                    : sqlDocumentIds.Contains(node.Id)
                        ? ProjectionCandidateKind.Document
                        : settingsFolderIds.Contains(node.Id)
                            ? ProjectionCandidateKind.MigratedFolder
                            : RetiredEntityTemplateIds.Contains(node.TemplateId)
                                ? ProjectionCandidateKind.Document
                                : legacyModelFolderIds.Contains(node.Id)
                                    ? ProjectionCandidateKind.MigratedFolder
                                    : ProjectionCandidateKind.Unexpected;
                candidates[node.Id] = Describe(node, kind);
            }
        }

        // Depth counts how many ancestors are themselves candidates. A root whose parent is no
        // candidate gets 0, its child 1, its grandchild 2. The cap of 32 ends the walk on a parent
        // cycle.
        foreach (var candidate in candidates.Values)
        {
            var depth = 0;
            var parentId = candidate.ParentId;
            while (candidates.TryGetValue(parentId, out var parent) && depth < 32)
            {
                depth++;
                parentId = parent.ParentId;
            }

            candidate.Depth = depth;
        }

        // Sorted shallowest first; preflight exports in this order, and cleanup later reverses it
        // by depth.
        report.Candidates.AddRange(candidates.Values.OrderBy(candidate => candidate.Depth));
        return report;
    }

    /// <summary>
    /// Depth is copied from the node here, but Classify overwrites it with the candidate-relative
    /// depth. SqlOwned is queried again and not taken from the caller's kind decision.
    /// </summary>
    private ProjectionRetirementCandidate Describe(ProjectionItemNode node, ProjectionCandidateKind kind)
        => new()
        {
            Id = node.Id,
            Name = node.Name,
            Path = node.Path,
            TemplateId = node.TemplateId,
            ParentId = node.ParentId,
            Depth = node.Depth,
            SqlOwned = _items.IsSqlOwned(node.Id),
            Kind = kind,
        };

    // --- Folder migration (non-destructive) ---------------------------------

    public ProjectionMigrationResult MigrateFolders(AgentSettingsAuthorizationContext authorization)
    {
        // The lambda assigns result only if TryRunExclusive runs it. A false return is treated as
        // the lock being held elsewhere, and the refusal is flagged transient so a caller may
        // retry.
        ProjectionMigrationResult? result = null;
        if (!_stateStore.TryRunExclusive(() => result = MigrateFoldersCore(authorization)))
        {
            return ProjectionMigrationResult.Refused(
                "The projection-retirement lifecycle lock is held by another instance.", transient: true);
        }

        // Reached only when the body ran, so result was assigned.
        return result!;
    }

    private ProjectionMigrationResult MigrateFoldersCore(AgentSettingsAuthorizationContext authorization)
    {
        var result = new ProjectionMigrationResult();
        // Refused as non-transient because without the item tree no folder or ancestry can be
        // read.
        if (!_items.IsAvailable)
        {
            return ProjectionMigrationResult.Refused(
                "Folder migration requires an available item database; nothing was imported.", transient: false);
        }

        // Migration is allowed only before preflight, or in AbortedOrOther phases not listed here.
        // Changing folders after a manifest exists would make cleanup's manifest comparison fail.
        var phase = GetState().Phase;
        if (phase is ProjectionRetirementPhase.PreflightDone or ProjectionRetirementPhase.CleanupInProgress
            or ProjectionRetirementPhase.Completed or ProjectionRetirementPhase.Restored)
        {
            // Once preflight has certified or cleanup started, topology changes
            // require an explicit reset and a fresh manifest.
            return ProjectionMigrationResult.Refused(
                $"Folder migration is refused in phase {phase}; reset the phase and run a new preflight.",
                transient: false);
        }

        // Maps existing folder ids to their effective config; folders imported below are added to
        // it so later, deeper nodes can find their parents.
        var folders = _repository.GetArea<SettingsFolderConfig>(SettingsAreas.AgentSettingsFolders)
            .ToDictionary(state => state.Id, state => state.Effective);
        // Despite its name, this holds ids of existing profile and tool documents, so a document
        // item is never imported as a folder.
        var legacyModelFolderIds = new HashSet<Guid>(
            _repository.GetArea<AgentProfileConfig>(SettingsAreas.AgentProfiles).Select(state => state.Id)
            .Concat(_repository.GetArea<AgentToolConfig>(SettingsAreas.AgentTools).Select(state => state.Id)));

        // Scripts folders are owned by the AgentTools area, like tools folders.
        foreach (var (rootId, documentArea) in new[]
        {
            (ProfilesRootId, SettingsAreas.AgentProfiles),
            (ToolsRootId, SettingsAreas.AgentTools),
            (ScriptsRootId, SettingsAreas.AgentTools),
        })
        {
            // Documents and existing folders are skipped, so a rerun preserves
            // every existing document and imports only a folder whose document
            // is absent.
            foreach (var node in _items.Descendants(rootId).OrderBy(node => node.Depth))
            {
                // Skips roots, document items, already-present folders and nodes the SQL provider
                // does not own. This makes a rerun import only missing folders.
                if (IsStructuralRoot(node.Id) || legacyModelFolderIds.Contains(node.Id)
                    || folders.ContainsKey(node.Id) || !_items.IsSqlOwned(node.Id))
                {
                    continue;
                }

                // A node with children is imported whatever its template; a childless node only
                // when its template marks it as a folder.
                if (!_items.Descendants(node.Id).Any() && !LooksLikeFolder(node))
                {
                    continue;
                }

                // A parent that is a retired root becomes no parent, so top-level folders sit at
                // the area's root.
                var parentId = IsStructuralRoot(node.ParentId) ? null : (SettingsId?)new SettingsId(node.ParentId);
                // The parent link is kept only if that parent folder already exists. Walking by
                // ascending Depth is what lets a parent imported earlier in this loop be found.
                var folder = new SettingsFolderConfig
                {
                    Id = new SettingsId(node.Id),
                    OwnerArea = documentArea,
                    ParentId = parentId is not null && folders.ContainsKey(parentId.Value.Value) ? parentId : null,
                    Name = node.Name,
                    SortOrder = node.SortOrder,
                };

                // expectedAbsent plus a fresh mutation id asks the document service to create the
                // folder rather than overwrite one.
                _documents.CreateFolder(folder, expectedAbsent: true, Guid.NewGuid(), authorization);
                // Recording the new folder lets its children, visited later at greater depth,
                // attach to it.
                folders[node.Id] = folder;
                result.ImportedFolderIds.Add(node.Id);
            }
        }

        // A document whose folder already matches the nearest folder in its
        // live item ancestry is not rewritten. Only a disagreement receives
        // one patch checked against its exact current revision.
        foreach (var state in _repository.GetArea<AgentProfileConfig>(SettingsAreas.AgentProfiles))
        {
            // A null chain means the document's item is missing or does not reach a retired root
            // within 16 levels, so its folder is left alone.
            var chain = ProjectionFolderChain(state.Id);
            if (chain is null)
            {
                continue;
            }

            // The nearest existing folder in the chain wins. With chain [P, F] where only F is a
            // folder, expected is F; with no folder in the chain it is null, meaning the area
            // root.
            var expected = ResolveFolderId(chain, folders);
            var current = state.Effective.FolderId is { } id ? id.Value : (Guid?)null;
            if (expected != current)
            {
                // Only FolderId is patched, and ExpectedRevision makes the patch fail if the
                // document changed since it was read here.
                _documents.PatchProfile(new AgentProfilePatchRequest
                {
                    Id = state.Id,
                    MutationId = Guid.NewGuid(),
                    ExpectedRevision = state.Revision,
                    FolderId = expected,
                }, authorization);

                result.BackfilledDocumentIds.Add(state.Id);
            }
        }

        // Tools go through the same alignment as profiles, using the tool patch request.
        foreach (var state in _repository.GetArea<AgentToolConfig>(SettingsAreas.AgentTools))
        {
            var chain = ProjectionFolderChain(state.Id);
            if (chain is null)
            {
                continue;
            }

            var expected = ResolveFolderId(chain, folders);
            var current = state.Effective.FolderId is { } id ? id.Value : (Guid?)null;
            if (expected != current)
            {
                _documents.PatchTool(new AgentToolPatchRequest
                {
                    Id = state.Id,
                    MutationId = Guid.NewGuid(),
                    ExpectedRevision = state.Revision,
                    FolderId = expected,
                }, authorization);

                result.BackfilledDocumentIds.Add(state.Id);
            }
        }

        // Runs last, after folder alignment, inside the same lock.
        MigrateLegacyModelSelections(result, authorization);

        return result;
    }

    /// <summary>
    /// Re-expresses profile model picks that point at retired model
    /// projection folders: a folder selection is replaced by the ids of the
    /// typed model documents beneath it before the folders are retired. Runs
    /// inside MigrateFolders under the lifecycle lock, before preflight.
    /// Selections that are not retired model folders pass through untouched.
    /// </summary>
    private void MigrateLegacyModelSelections(
        ProjectionMigrationResult result,
        AgentSettingsAuthorizationContext authorization)
    {
        // Ids of typed ai-model documents; only these may replace a folder pick.
        var modelDocumentIds = _documentStore.GetArea(SettingsAreas.AiModels).Select(document => document.Id).ToHashSet();
        var legacyFolderIds = LegacyModelFolderIds();

        foreach (var state in _repository.GetArea<AgentProfileConfig>(SettingsAreas.AgentProfiles))
        {
            // Models is a multilist value; parsing drops blanks, braces and unparsable entries.
            var selected = ParseMultilist(state.Effective.GetField("Models"));
            var expanded = new List<Guid>();
            // Only profiles where at least one pick was a legacy folder are patched; others keep
            // their exact stored text.
            var expansionFound = false;

            foreach (var id in selected)
            {
                // Non-folder picks keep their position in the new value.
                if (!legacyFolderIds.Contains(id))
                {
                    expanded.Add(id);
                    continue;
                }

                expansionFound = true;
                // Descendants that are neither typed model documents nor model-template items are
                // not added to the new selection.
                foreach (var descendant in _items.Descendants(id))
                {
                    if (modelDocumentIds.Contains(descendant.Id))
                    {
                        // A folder selection meant every model under that
                        // subtree, so expanding preserves what was selected.
                        expanded.Add(descendant.Id);
                    }
                    else if (ModelTemplateIds.Contains(descendant.TemplateId))
                    {
                        // A model without a typed document cannot be selected;
                        // it is reported below and stays in the preflight
                        // manifest.
                        result.DroppedModelSelectionIds.Add(descendant.Id);
                    }
                }
            }

            // Without a legacy folder pick the profile is not rewritten, which keeps reruns from
            // issuing new patches.
            if (!expansionFound)
            {
                continue;
            }

            // Distinct removes a model picked both directly and through its folder, keeping first
            // occurrence order.
            var expanded2 = expanded.Distinct().ToList();
            // Revision-checked like the folder patches, so a concurrent edit to the profile makes
            // this patch fail instead of overwriting it.
            _documents.PatchProfile(new AgentProfilePatchRequest
            {
                Id = state.Id,
                MutationId = Guid.NewGuid(),
                ExpectedRevision = state.Revision,
                // Full replacement of the whole Models value.
                Fields = new Dictionary<string, string?> { ["Models"] = string.Join("|", expanded2.Select(FormatMultilistId)) },
            }, authorization);
            result.ExpandedModelSelectionProfileIds.Add(state.Id);
        }

        // Dropped ids are only logged and returned; the profiles are already patched without them.
        if (result.DroppedModelSelectionIds.Count > 0)
        {
            _logger.LogWarning(
                "[ProjectionRetirement] {Count} model item(s) under expanded folders have no typed ai-models document and were dropped from profile selections: {Ids}. They remain recoverable from the preflight manifest until cleanup.",
                result.DroppedModelSelectionIds.Count,
                string.Join(", ", result.DroppedModelSelectionIds.Select(id => id.ToString("D"))));
        }
    }

    /// <summary>
    /// Profiles whose Models selection still names a retired model-projection
    /// folder — the set the migrator must expand before preflight. Preflight
    /// refuses while any remain.
    /// </summary>
    private IReadOnlyList<Guid> ProfilesWithLegacyModelFolderSelections()
    {
        // Preflight calls this and refuses while the list is non-empty, so migrate must run first.
        var legacyFolderIds = LegacyModelFolderIds();
        return _repository.GetArea<AgentProfileConfig>(SettingsAreas.AgentProfiles)
            .Where(state => ParseMultilist(state.Effective.GetField("Models")).Any(legacyFolderIds.Contains))
            .Select(state => state.Id)
            .ToList();
    }

    private HashSet<Guid> LegacyModelFolderIds()
    {
        // The models root itself counts as a legacy folder, so a profile that picked the whole
        // root is expanded too.
        var result = new HashSet<Guid> { ModelsRootId };
        foreach (var node in _items.Descendants(ModelsRootId))
        {
            if (LooksLikeFolder(node))
            {
                result.Add(node.Id);
            }
        }

        return result;
    }

    private static IReadOnlyList<Guid> ParseMultilist(string? raw)
    {
        // Null, empty or whitespace input yields an empty list, so a profile with no Models field
        // has no picks.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<Guid>();
        }

        // Splits on CR, LF, pipe and comma, then strips whitespace and braces. For example
        // "{A}|{B}\n{A}" gives A, B: the repeat is removed by Distinct, and text that is not a
        // GUID becomes Guid.Empty and is filtered out.
        return raw.Split(new[] { '\r', '\n', '|', ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(value => value.Trim().Trim('{', '}'))
            .Select(value => Guid.TryParse(value, out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();
    }

    // Uppercase braced GUIDs, the format multilist fields persist.
    private static string FormatMultilistId(Guid id) => "{" + id.ToString("D").ToUpperInvariant() + "}";

    /// <summary>
    /// Documents whose effective folder chain disagrees with the folder chain
    /// derived from the live item tree.
    /// </summary>
    public IReadOnlyList<Guid> VerifyFolderParity()
    {
        // An unavailable item database yields an empty list, which does not by itself show that
        // folders agree.
        var parity = new List<Guid>();
        if (!_items.IsAvailable)
        {
            return parity;
        }

        // Folder configs keyed by id, used to walk each document's folder parents.
        var folders = _repository.GetArea<SettingsFolderConfig>(SettingsAreas.AgentSettingsFolders)
            .ToDictionary(state => state.Id, state => state.Effective);
        foreach (var (documentId, folder) in DocumentAncestors())
        {
            // Documents whose item is missing or not under a retired root are not checked.
            var expectedChain = ProjectionFolderChain(documentId);
            if (expectedChain is null)
            {
                continue;
            }

            // Builds the document's folder ancestry nearest first, stopping at a null parent or an
            // id that is not a known folder.
            var actualChain = new List<Guid>();
            var cursor = folder;
            while (cursor is not null && folders.TryGetValue(cursor.Value, out var folderState))
            {
                actualChain.Add(cursor.Value);
                cursor = folderState.ParentId is { } id ? id.Value : null;
            }

            // Compared as exact ordered sequences, so the expected item chain must consist of the
            // same ids as the folder chain in the same order.
            if (!actualChain.SequenceEqual(expectedChain))
            {
                parity.Add(documentId);
            }
        }

        return parity;
    }

    /// <summary>
    /// Profiles first, then tools, each paired with its effective folder id or null.
    /// </summary>
    private IEnumerable<(Guid DocumentId, Guid? FolderId)> DocumentAncestors()
        => _repository.GetArea<AgentProfileConfig>(SettingsAreas.AgentProfiles)
            .Select(state => (state.Id, state.Effective.FolderId is { } id ? (Guid?)id.Value : null))
            .Concat(_repository.GetArea<AgentToolConfig>(SettingsAreas.AgentTools)
                .Select(state => (state.Id, state.Effective.FolderId is { } id ? (Guid?)id.Value : null)));

    /// <summary>
    /// Ancestors between a document's item parent and the nearest retired
    /// root. <c>null</c> means the item is missing or its ancestry does not
    /// reach a retired root within 16 levels.
    /// </summary>
    private List<Guid>? ProjectionFolderChain(Guid documentId)
    {
        // A missing item gives null, which callers treat as out of scope.
        var item = _items.Get(documentId);
        if (item is null)
        {
            return null;
        }

        var chain = new List<Guid>();
        // The chain begins at the parent, so the document item itself is never part of it.
        var cursor = item.ParentId;
        // Guid.Empty ends the walk, as does the 16-step limit. For a document three levels under a
        // root, the chain holds its parent and grandparent.
        for (var depth = 0; cursor != Guid.Empty && depth < 16; depth++)
        {
            // Reaching a retired root ends the chain successfully, and the root itself is
            // excluded. A document directly under a root gets an empty chain.
            if (IsStructuralRoot(cursor))
            {
                return chain;
            }

            chain.Add(cursor);
            var parent = _items.Get(cursor);
            // A missing parent turns the cursor into Guid.Empty, so the walk ends with null rather
            // than a partial chain.
            cursor = parent?.ParentId ?? Guid.Empty;
        }

        return null;
    }

    /// <summary>
    /// Walks the chain nearest first and returns the first id that is an existing folder, or null
    /// when none is.
    /// </summary>
    private static Guid? ResolveFolderId(
        IReadOnlyList<Guid> chain,
        IReadOnlyDictionary<Guid, SettingsFolderConfig> folders)
    {
        foreach (var id in chain)
        {
            if (folders.ContainsKey(id))
            {
                return id;
            }
        }

        return null;
    }

    /// <summary>
    /// Linear scan over the five roots.
    /// </summary>
    private static bool IsStructuralRoot(Guid id) => RetiredRootIds.Contains(id);

    /// <summary>
    /// Four templates count as folders; two of them are also in RetiredEntityTemplateIds.
    /// </summary>
    private static bool LooksLikeFolder(ProjectionItemNode node)
        => node.TemplateId == FolderTemplateId
           || node.TemplateId == ModelsFolderTemplateId
           || node.TemplateId == Guid.Parse("4298ab78-2aaa-4d5f-bb3a-0bd321b86063")
           || node.TemplateId == Guid.Parse("7e3f9d9d-8e84-4e57-b12e-6e9c99d4fd11");

    // --- Preflight ----------------------------------------------------------

    public string ResolveBackupDirectory()
    {
        // A configured relative path is resolved by GetFullPath against the process's current
        // directory, not the base directory.
        var configured = _configuration[BackupPathSetting];
        return Path.GetFullPath(string.IsNullOrEmpty(configured)
            ? Path.Combine(AppContext.BaseDirectory, "App_Data", "migration-backups")
            : configured);
    }

    /// <summary>
    /// Same lock pattern as MigrateFolders; a false return is reported as Skipped.
    /// </summary>
    public ProjectionPreflightResult Preflight()
    {
        ProjectionPreflightResult? result = null;
        if (!_stateStore.TryRunExclusive(() => result = PreflightCore()))
        {
            return new ProjectionPreflightResult
            {
                Succeeded = false,
                Skipped = true,
                Message = "The projection-retirement lifecycle lock is held by another instance.",
            };
        }

        return result!;
    }

    private ProjectionPreflightResult PreflightCore()
    {
        // Preflight may repeat in PreflightDone, producing a fresh manifest and checksum that
        // replace the old ones.
        var phase = GetState().Phase;
        if (phase is not (ProjectionRetirementPhase.NotStarted or ProjectionRetirementPhase.PreflightDone))
        {
            return new ProjectionPreflightResult
            {
                Succeeded = false,
                Message = $"Preflight is refused in phase {phase}; reset the phase before preparing another cleanup.",
            };
        }

        // Runs a full reclassification, so the manifest reflects the tree at this moment.
        var report = Classify();
        // Any Unexpected candidate refuses the whole preflight before a manifest is written.
        var unexpected = report.Candidates.Where(candidate => candidate.Kind == ProjectionCandidateKind.Unexpected).ToList();
        if (unexpected.Count > 0)
        {
            return new ProjectionPreflightResult
            {
                Succeeded = false,
                Report = report,
                Message = $"{unexpected.Count} unexpected item(s) under the retired roots; resolve them before preflight.",
            };
        }

        // Exporting while folder picks remain would delete folders still referenced by profiles.
        var legacySelections = ProfilesWithLegacyModelFolderSelections();
        if (legacySelections.Count > 0)
        {
            return new ProjectionPreflightResult
            {
                Succeeded = false,
                Report = report,
                Message = $"{legacySelections.Count} profile(s) still select a retired model projection folder; run migrate before preflight. "
                    + string.Join(", ", legacySelections.Select(id => id.ToString("D"))),
            };
        }

        // InstanceId records the host that produced the manifest.
        var manifest = new ProjectionRetirementManifest
        {
            CreatedAtUtc = DateTimeOffset.UtcNow,
            InstanceId = Environment.MachineName,
            RootIds = RetiredRootIds.ToList(),
        };

        // Exported shallowest first, the order Restore replays.
        foreach (var candidate in report.Candidates.OrderBy(item => item.Depth))
        {
            // One failed export stops the run before the file is written, so a written manifest
            // contains every candidate.
            var export = _items.Export(candidate.Id);
            if (export is null)
            {
                return new ProjectionPreflightResult
                {
                    Succeeded = false,
                    Report = report,
                    Message = $"Candidate {candidate.Id:D} could not be exported; no item may be omitted from the recovery manifest.",
                };
            }

            // The candidate-relative depth is stored in the export, because cleanup and restore
            // order by it.
            export.Depth = candidate.Depth;
            manifest.Items.Add(export);
        }

        var directory = ResolveBackupDirectory();
        Directory.CreateDirectory(directory);
        var manifestPath = Path.Combine(directory, ManifestFileName);
        var text = JsonSerializer.Serialize(manifest, ManifestOptions);
        // Written as UTF-8 without a byte order mark, overwriting any earlier manifest; the
        // checksum is taken from the bytes on disk after the write.
        File.WriteAllText(manifestPath, text, new UTF8Encoding(false));
        var checksum = ComputeChecksum(manifestPath);

        // Only the fields below change; other persisted values carry over.
        var state = GetState().Clone();
        state.Phase = ProjectionRetirementPhase.PreflightDone;
        // The directory, not the file, is stored; CleanupValidated appends ManifestFileName when
        // the path is a directory.
        state.ManifestPath = directory;
        state.ManifestChecksum = checksum;
        // Clearing the checkpoint ties it to this new manifest, so ids deleted under an older
        // manifest do not count toward this one.
        state.DeletedItemIds.Clear();
        state.AbortReason = null;
        state.InstanceId = Environment.MachineName;
        _stateStore.Write(state);

        _logger.LogInformation(
            "[ProjectionRetirement] Preflight exported {Count} item(s) to {Path} ({Checksum}).",
            manifest.Items.Count, manifestPath, checksum);

        return new ProjectionPreflightResult
        {
            Succeeded = true,
            Report = report,
            ManifestPath = manifestPath,
            Checksum = checksum,
            ItemCount = manifest.Items.Count,
        };
    }

    /// <summary>
    /// Hashes the file's raw bytes with SHA-256 and returns 64 lowercase hex characters.
    /// </summary>
    public static string ComputeChecksum(string manifestPath)
    {
        using var stream = File.OpenRead(manifestPath);
        var hash = SHA256.HashData(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    // --- Manifest -----------------------------------------------------------

    /// <summary>
    /// Accepts either the manifest directory or the exact manifest file.
    /// </summary>
    public ProjectionRetirementManifest ReadManifest(string directoryOrFile)
    {
        // Chooses the file inside a directory, else treats the argument as the file path itself.
        var manifestPath = Directory.Exists(directoryOrFile)
            ? Path.Combine(directoryOrFile, ManifestFileName)
            : directoryOrFile;
        if (!File.Exists(manifestPath))
        {
            throw new FileNotFoundException("Projection-retirement manifest not found: " + manifestPath, manifestPath);
        }

        // A manifest holding the JSON literal null deserializes to null and raises
        // InvalidOperationException; malformed JSON raises JsonException.
        var text = File.ReadAllText(manifestPath);
        return JsonSerializer.Deserialize<ProjectionRetirementManifest>(text, ManifestOptions)
            ?? throw new InvalidOperationException("Projection-retirement manifest " + manifestPath + " is empty.");
    }

    // --- Destructive cleanup ------------------------------------------------

    public ProjectionCleanupResult Cleanup()
    {
        // Checked outside the lock, so an unconfigured store is refused without trying to acquire
        // it.
        if (!_stateStore.IsConfigured)
        {
            return ProjectionCleanupResult.Refused(
                "No settings store is configured; there is no projection footprint to clean up.", false);
        }

        ProjectionCleanupResult? result = null;
        if (!_stateStore.TryRunExclusive(() => result = CleanupCore()))
        {
            return ProjectionCleanupResult.Refused(
                "The projection-retirement lifecycle lock is held by another instance.", transient: true);
        }

        return result!;
    }

    private ProjectionCleanupResult CleanupCore()
    {
        // Checked inside the lock, after acquiring it, so the disabled case reports as a plain
        // refusal.
        if (!_configuration.GetValue<bool>(EnabledSetting))
        {
            return ProjectionCleanupResult.Refused(
                $"Destructive cleanup is disabled. Set {EnabledSetting}=true and invoke cleanup explicitly.", false);
        }

        // Refused without writing any abort reason, since the phase is not yet touched.
        if (!_items.IsAvailable)
        {
            // Refusing avoids treating every missing item as already retired.
            return ProjectionCleanupResult.Refused(
                "Destructive cleanup requires an available item database; no manifest entries were reconciled.", false);
        }

        // Only a prepared or interrupted cleanup can proceed; Completed, Restored and other phases
        // are refused.
        var state = GetState().Clone();
        if (state.Phase is not (ProjectionRetirementPhase.PreflightDone or ProjectionRetirementPhase.CleanupInProgress))
        {
            return ProjectionCleanupResult.Refused(
                $"Cleanup requires phase PreflightDone or CleanupInProgress; current phase is {state.Phase}.", false);
        }

        // Any exception from validation or deletion is turned into an abort with a persisted
        // reason, leaving the phase as it was so the run can resume.
        try
        {
            return CleanupValidated(state);
        }
        catch (Exception error)
        {
            _logger.LogError(error, "[ProjectionRetirement] Cleanup failed with an unhandled error.");
            return AbortCleanup(state, "Cleanup failed: " + error.Message + " Re-run cleanup to resume.");
        }
    }

    private ProjectionCleanupResult CleanupValidated(ProjectionRetirementState state)
    {
        // Both values come from preflight; either one being blank means no certified manifest
        // exists.
        if (string.IsNullOrWhiteSpace(state.ManifestPath) || string.IsNullOrWhiteSpace(state.ManifestChecksum))
        {
            return AbortCleanup(state, "The prepared lifecycle state has no manifest path or checksum.");
        }

        // The stored path may be the directory written by preflight or a file path, so both forms
        // are accepted.
        var manifestPath = Directory.Exists(state.ManifestPath)
            ? Path.Combine(state.ManifestPath, ManifestFileName)
            : state.ManifestPath;
        if (!File.Exists(manifestPath))
        {
            return AbortCleanup(state, "The prepared manifest does not exist: " + manifestPath);
        }

        // Compared case-insensitively, though ComputeChecksum returns lowercase hex.
        if (!string.Equals(ComputeChecksum(manifestPath), state.ManifestChecksum, StringComparison.OrdinalIgnoreCase))
        {
            return AbortCleanup(state, "The manifest checksum does not match the recorded preflight checksum.");
        }

        ProjectionRetirementManifest manifest;
        try
        {
            // Only JSON and empty-manifest errors become aborts here; other errors reach the outer
            // catch.
            manifest = ReadManifest(manifestPath);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException)
        {
            return AbortCleanup(state, "The prepared manifest cannot be read: " + error.Message);
        }

        // Checked before ToDictionary, which would otherwise throw on a repeated id.
        var duplicate = manifest.Items.GroupBy(item => item.Id).FirstOrDefault(group => group.Count() != 1);
        if (duplicate is not null)
        {
            return AbortCleanup(state, $"The manifest contains duplicate item {duplicate.Key:D}.");
        }

        var manifestById = manifest.Items.ToDictionary(item => item.Id);

        // Reclassify before deleting anything and accept only the candidate set
        // that existed when preflight was created: an older manifest can never
        // authorize a deletion beyond its own scope.
        var current = Classify();
        var candidateById = current.Candidates.ToDictionary(candidate => candidate.Id);
        foreach (var candidate in current.Candidates)
        {
            // A candidate absent from the manifest means the tree grew after preflight; nothing
            // has been deleted at this point.
            if (!manifestById.ContainsKey(candidate.Id))
            {
                return AbortCleanup(state,
                    $"Candidate {candidate.Id:D} appeared after preflight; no items were deleted. "
                    + "This also happens when a pre-W10 manifest predates the models-projection roots — run reset-phase, then migrate, then a fresh preflight.");
            }

            // Even a manifest item must still be an expected kind and SQL-owned to be deletable.
            if (candidate.Kind == ProjectionCandidateKind.Unexpected || !candidate.SqlOwned)
            {
                return AbortCleanup(state,
                    $"Candidate {candidate.Id:D} is unexpected or not SQL-owned; no items were deleted.");
            }
        }

        // Items already gone are not checked here; the delete loop treats them as retired.
        foreach (var expected in manifest.Items)
        {
            if (_items.Get(expected.Id) is not null)
            {
                // A present manifest item that is no longer a candidate has moved out from under
                // the retired roots.
                if (!candidateById.TryGetValue(expected.Id, out var currentCandidate) || !currentCandidate.SqlOwned)
                {
                    return AbortCleanup(state,
                        $"Manifest item {expected.Id:D} moved outside the eligible SQL-owned footprint.");
                }

                // Compares a fresh export with the preflight export; any difference aborts before
                // deletion begins.
                var current2 = _items.Export(expected.Id);
                if (current2 is null || !ManifestEntryMatches(expected, current2))
                {
                    return AbortCleanup(state,
                        $"Manifest item {expected.Id:D} changed after preflight; no items were deleted — run preflight again.");
                }
            }
        }

        // The phase is persisted before the first delete, so an interruption leaves
        // CleanupInProgress and allows a resume.
        state.Phase = ProjectionRetirementPhase.CleanupInProgress;
        state.AbortReason = null;
        state.InstanceId = Environment.MachineName;
        _stateStore.Write(state);

        var result = new ProjectionCleanupResult();
        // Seeded from the persisted ids, so a resumed run does not duplicate checkpoint entries.
        var checkpoint = state.DeletedItemIds.ToHashSet();
        // Deepest first so children go before parents; ordering by id within a depth makes the
        // sequence repeatable across runs.
        foreach (var expected in manifest.Items.OrderByDescending(item => item.Depth).ThenBy(item => item.Id))
        {
            // A missing item counts as already retired; the checkpoint is written only when it is
            // new.
            if (_items.Get(expected.Id) is null)
            {
                if (checkpoint.Add(expected.Id))
                {
                    state.DeletedItemIds.Add(expected.Id);
                    _stateStore.Write(state);
                }

                // Reported as reconciled rather than deleted, so callers can tell the two apart.
                result.ReconciledItemIds.Add(expected.Id);
                continue;
            }

            // A refused delete, or an item still present afterwards, must not
            // look deleted to the abort checkpoint.
            if (!_items.Delete(expected) || _items.Get(expected.Id) is not null)
            {
                // The partial result is passed in, so the caller sees which items this run deleted
                // before the refusal.
                return AbortCleanup(
                    state,
                    $"Atomic leaf deletion refused item {expected.Id:D}; its identity, revision, or children changed. " +
                    "Resolve the conflict and re-run cleanup to resume, or restore from the manifest backup.",
                    result);
            }

            // The state is written after each delete, so at most one item can be deleted without a
            // persisted checkpoint.
            result.DeletedItemIds.Add(expected.Id);
            if (checkpoint.Add(expected.Id))
            {
                state.DeletedItemIds.Add(expected.Id);
            }

            _stateStore.Write(state);
        }

        // Succeeds only if the boot probe finds no retired footprint and every manifest id is
        // checkpointed. Otherwise the phase stays CleanupInProgress for another run.
        if (HasRetiredFootprint() || !manifest.Items.All(item => checkpoint.Contains(item.Id)))
        {
            return AbortCleanup(
                state,
                "Cleanup did not remove the complete manifest footprint; the run remains resumable.",
                result);
        }

        // Completed blocks further cleanup, preflight and migration until ResetPhase is called.
        state.Phase = ProjectionRetirementPhase.Completed;
        state.AbortReason = null;
        _stateStore.Write(state);
        result.Succeeded = true;
        result.Message = $"Deleted or reconciled all {manifest.Items.Count} manifest item(s).";
        _logger.LogWarning("[ProjectionRetirement] Destructive cleanup completed for {Count} checksummed manifest item(s).", manifest.Items.Count);
        return result;
    }

    private ProjectionCleanupResult AbortCleanup(
        ProjectionRetirementState state,
        string message,
        ProjectionCleanupResult? result = null)
    {
        // The phase is not changed, so a run aborted during CleanupInProgress stays resumable and
        // an abort before that keeps PreflightDone.
        state.AbortReason = message;
        state.InstanceId = Environment.MachineName;
        // A failed state write is logged and swallowed so the caller still receives the abort
        // message.
        try
        {
            _stateStore.Write(state);
        }
        catch (Exception error)
        {
            _logger.LogError(error, "[ProjectionRetirement] Cleanup abort reason could not be persisted; the durable state may be stale.");
        }

        // Without a partial result a fresh one is created so the abort always carries a message.
        result ??= new ProjectionCleanupResult();
        result.Aborted = true;
        result.Message = message;
        _logger.LogError("[ProjectionRetirement] Cleanup aborted: {Reason}", message);
        return result;
    }

    /// <summary>
    /// Revision is compared case-insensitively; names, paths and field values are compared
    /// ordinally.
    /// </summary>
    private static bool ManifestEntryMatches(ProjectionItemExport expected, ProjectionItemExport current)
    {
        // Children are deliberately excluded: cleanup proceeds child-first,
        // so an already-deleted child must not conflict with its
        // still-present parent. Parent movement and any item identity,
        // content or schema change are unsafe.
        if (expected.Id != current.Id
            || expected.ParentId != current.ParentId
            || expected.TemplateId != current.TemplateId
            || expected.SortOrder != current.SortOrder
            || !string.Equals(expected.Name, current.Name, StringComparison.Ordinal)
            || !string.Equals(expected.Path, current.Path, StringComparison.Ordinal)
            || !string.Equals(expected.Revision, current.Revision, StringComparison.OrdinalIgnoreCase)
            || !DictionaryEqual(expected.SharedFields, current.SharedFields))
        {
            return false;
        }

        // Any version added, removed, or changed since preflight must abort
        // too, not only the item's own fields.
        var expectedVersions = expected.Versions
            .OrderBy(version => version.Language, StringComparer.Ordinal)
            .ThenBy(version => version.Version).ToList();
        // Both version lists are sorted by language, then version number, so order in the export
        // does not affect the comparison.
        var currentVersions = current.Versions
            .OrderBy(version => version.Language, StringComparer.Ordinal)
            .ThenBy(version => version.Version).ToList();
        // Count equality plus pairwise checks detects added, removed or edited versions.
        return expectedVersions.Count == currentVersions.Count
            && expectedVersions.Zip(currentVersions).All(pair =>
                pair.First.Version == pair.Second.Version
                && string.Equals(pair.First.Language, pair.Second.Language, StringComparison.Ordinal)
                && DictionaryEqual(pair.First.Fields, pair.Second.Fields));
    }

    /// <summary>
    /// With equal counts, every left key being found in right with an ordinally equal value means
    /// both hold the same key set.
    /// </summary>
    private static bool DictionaryEqual(IReadOnlyDictionary<string, string> left, IReadOnlyDictionary<string, string> right)
        => left.Count == right.Count
           && left.All(pair => right.TryGetValue(pair.Key, out var value)
                               && string.Equals(pair.Value, value, StringComparison.Ordinal));

    // --- Restore ------------------------------------------------------------

    /// <summary>
    /// Accepts either the manifest directory or the exact manifest file. When
    /// <paramref name="verifyChecksum"/> is set, the file must match the
    /// checksum recorded by preflight, if one is recorded.
    /// </summary>
    public ProjectionRestoreResult Restore(string directoryOrFile, bool verifyChecksum = true)
    {
        // Same lock pattern; a false return yields a Skipped result with no items restored.
        ProjectionRestoreResult? result = null;
        if (!_stateStore.TryRunExclusive(() => result = RestoreCore(directoryOrFile, verifyChecksum)))
        {
            return new ProjectionRestoreResult
            {
                Skipped = true,
                Message = "The projection-retirement lifecycle lock is held by another instance.",
            };
        }

        return result!;
    }

    private ProjectionRestoreResult RestoreCore(string directoryOrFile, bool verifyChecksum)
    {
        // The path is resolved here so the result reports the exact file and its checksum.
        var manifestPath = Directory.Exists(directoryOrFile)
            ? Path.Combine(directoryOrFile, ManifestFileName)
            : directoryOrFile;
        var manifest = ReadManifest(manifestPath);
        var result = new ProjectionRestoreResult { ManifestPath = manifestPath, ItemCount = manifest.Items.Count };

        if (verifyChecksum)
        {
            // With no recorded checksum, verification passes, so a manifest can be restored after
            // the state was cleared.
            var expected = GetState().ManifestChecksum;
            var actual = ComputeChecksum(manifestPath);
            result.Checksum = actual;
            if (!string.IsNullOrEmpty(expected) && !string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
            {
                result.Message = "The manifest checksum does not match the recorded preflight checksum.";
                return result;
            }
        }

        // Shallowest first so each parent exists before its children are restored.
        foreach (var expected in manifest.Items.OrderBy(item => item.Depth))
        {
            try
            {
                // Only InvalidOperationException and ArgumentException stop with a message; other
                // exceptions propagate out of the lock.
                _items.Restore(expected);
            }
            catch (Exception error) when (error is InvalidOperationException or ArgumentException)
            {
                result.Message = $"Restore stopped at item {expected.Id} ({expected.Path ?? expected.Name}): {error.Message}";
                return result;
            }

            // Template and parent are re-read after the restore to confirm the item landed where
            // the manifest says.
            var restored = _items.Get(expected.Id);
            if (restored is null || restored.TemplateId != expected.TemplateId || restored.ParentId != expected.ParentId)
            {
                result.Message = $"Item {expected.Id} did not match the manifest after restore.";
                return result;
            }

            // A restored item must be SQL-owned again, or the next cleanup's
            // ownership gate would permanently refuse it.
            if (!_items.IsSqlOwned(expected.Id))
            {
                result.Message = $"Item {expected.Id} was restored outside the SQL item provider and could never be cleaned up again.";
                return result;
            }

            // A stopped restore returns the ids restored so far, with Succeeded false and the
            // phase unchanged.
            result.RestoredItemIds.Add(expected.Id);
        }

        var state = GetState().Clone();
        // Restored refuses preflight and migration until ResetPhase; the recorded checksum is
        // kept.
        state.Phase = ProjectionRetirementPhase.Restored;
        state.DeletedItemIds.Clear();
        state.AbortReason = null;
        state.InstanceId = Environment.MachineName;
        _stateStore.Write(state);
        result.Succeeded = true;
        _logger.LogWarning("[ProjectionRetirement] Restored {Count} item(s) from {Path}; phase is now Restored (no automatic cleanup).", result.RestoredItemIds.Count, manifestPath);
        return result;
    }

    /// <summary>
    /// Returns the persisted state to <paramref name="phase"/> for an
    /// explicit rerun. Not an automatic retry: nothing is deleted, and the
    /// caller must have restored or otherwise reconciled the deleted items.
    /// </summary>
    public ProjectionResetResult ResetPhase(ProjectionRetirementPhase phase = ProjectionRetirementPhase.NotStarted)
    {
        ProjectionResetResult? result = null;
        // The body runs only under the lock; any phase may be written, and the deleted-id
        // checkpoint is always cleared.
        if (!_stateStore.TryRunExclusive(() =>
        {
            // The abort reason is cleared, while the manifest path and checksum carry over to the
            // new phase.
            var state = GetState().Clone();
            state.Phase = phase;
            state.AbortReason = null;
            state.DeletedItemIds.Clear();
            state.InstanceId = Environment.MachineName;
            _stateStore.Write(state);
            result = new ProjectionResetResult { Succeeded = true, State = state };
        }))
        {
            // The returned state is read outside the lock and may already be stale.
            return new ProjectionResetResult
            {
                Message = "The projection-retirement lifecycle lock is held by another instance.",
                Skipped = true,
                State = GetState(),
            };
        }

        return result!;
    }
}
