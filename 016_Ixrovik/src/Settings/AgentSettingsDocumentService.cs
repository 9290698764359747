/*
 * Serves agent profiles, tools and skills, and the folders that group them, on top of a repository
 * that stores documents by area name and id. Reads other than the catalog calls and GetFolders go
 * through the authorizer first. Writes follow one order: authorize, validate where a validator
 * exists, open a TypedWriteScope for the area and id, call the repository, publish a change event
 * unless the repository reports a replay, and (except for deletes) map the stored state to a DTO.
 * Patches apply their changes to a clone inside a callback handed to the repository and validate
 * the merged result there. Folder writes are authorized twice, once generically and once for the
 * folder's owner area, and some of their events list the documents under the touched folder
 * subtree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Ixrovik.Models;

namespace Ixrovik.Settings;

/// <summary>
/// Keeps no document state of its own; every call reads or writes through _repository, so two calls
/// share only the injected collaborators below.
/// </summary>
public sealed class AgentSettingsDocumentService : IAgentSettingsDocumentService
{
    private readonly IAgentSettingsRepository _repository;
    private readonly IAgentSettingsAuthorizer _authorizer;
    /// <summary>
    /// A list taken once at construction; Publish walks it in this order on every change event.
    /// </summary>
    private readonly IReadOnlyList<ISettingsChangeObserver> _observers;
    /// <summary>
    /// Optional; when null, observer exceptions are swallowed without being reported anywhere.
    /// </summary>
    private readonly ISettingsChangeObserverErrorSink? _observerErrors;

    public AgentSettingsDocumentService(
        IAgentSettingsRepository repository,
        IAgentSettingsAuthorizer authorizer,
        IEnumerable<ISettingsChangeObserver> observers,
        ISettingsChangeObserverErrorSink? observerErrors = null)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _authorizer = authorizer ?? throw new ArgumentNullException(nameof(authorizer));
        // A null sequence becomes an empty list, and ToList copies the observers so later changes
        // to the source sequence do not affect publication.
        _observers = (observers ?? Enumerable.Empty<ISettingsChangeObserver>()).ToList();
        _observerErrors = observerErrors;
    }

    public IReadOnlyList<AgentSettingsDocumentSummaryDto> GetProfiles(AgentSettingsAuthorizationContext? authorization)
    {
        // Action turns this into the authorizer action "profiles:read"; a null context throws
        // "forbidden" without consulting the authorizer.
        Authorize(authorization, "agent-profiles", "read");
        return _repository.GetArea<AgentProfileConfig>("agent-profiles")
            .Select(MapSummary).ToList();
    }

    public IReadOnlyList<AgentSettingsDocumentSummaryDto> GetTools(AgentSettingsAuthorizationContext? authorization)
    {
        Authorize(authorization, "agent-tools", "read");
        return _repository.GetArea<AgentToolConfig>("agent-tools")
            .Select(MapSummary).ToList();
    }

    public IReadOnlyList<AgentSettingsDocumentSummaryDto> GetSkills(AgentSettingsAuthorizationContext? authorization)
    {
        Authorize(authorization, "agent-skills", "read");
        return _repository.GetArea<AgentSkillConfig>("agent-skills")
            .Select(MapSummary).ToList();
    }

    /// <summary>
    /// Returns the same summaries as GetProfiles, except that SafeCatalog clears CanEdit, CanReset
    /// and CanDelete on each one and sets ReadOnlyReason to "catalog-only".
    /// </summary>
    public IReadOnlyList<AgentSettingsDocumentSummaryDto> GetProfileCatalog()
    {
        // Catalog-only requests intentionally bypass authorization and are limited to safe fields.
        return _repository.GetArea<AgentProfileConfig>("agent-profiles")
            .Select(MapSummary).Select(SafeCatalog).ToList();
    }

    public IReadOnlyList<AgentSettingsDocumentSummaryDto> GetToolCatalog()
    {
        // Catalog-only requests intentionally bypass authorization and are limited to safe fields.
        return _repository.GetArea<AgentToolConfig>("agent-tools")
            .Select(MapSummary).Select(SafeCatalog).ToList();
    }

    public IReadOnlyList<AgentSettingsDocumentSummaryDto> GetSkillCatalog()
    {
        // Catalog-only requests intentionally bypass authorization and are limited to safe fields.
        return _repository.GetArea<AgentSkillConfig>("agent-skills")
            .Select(MapSummary).Select(SafeCatalog).ToList();
    }

    public AgentProfileDocumentDto GetProfile(Guid id, AgentSettingsAuthorizationContext? authorization)
    {
        Authorize(authorization, "agent-profiles", "read");
        // RequireState turns a missing id, reported by the repository as null, into a "not-found"
        // operation exception.
        return MapProfile(RequireState(_repository.GetState<AgentProfileConfig>("agent-profiles", id)));
    }

    public AgentToolDocumentDto GetTool(Guid id, AgentSettingsAuthorizationContext? authorization)
    {
        Authorize(authorization, "agent-tools", "read");
        return MapTool(RequireState(_repository.GetState<AgentToolConfig>("agent-tools", id)));
    }

    public AgentSkillDocumentDto GetSkill(Guid id, AgentSettingsAuthorizationContext? authorization)
    {
        Authorize(authorization, "agent-skills", "read");
        return MapSkill(RequireState(_repository.GetState<AgentSkillConfig>("agent-skills", id)));
    }

    public AgentProfileDocumentDto CreateProfile(AgentProfileConfig document, bool expectedAbsent, Guid mutationId, AgentSettingsAuthorizationContext? authorization)
    {
        Authorize(authorization, "agent-profiles", "create");
        // Runs before document.Id is read: a null document fails the key check inside
        // ValidateProfile and throws a validation error, so the dereference below never sees null.
        ValidateProfile(document);
        // The scope stays open until the method returns, so PublishIfNew and then Publish, which
        // reads TypedWriteScope.Active, run while it is still open.
        using var _ = TypedWriteScope.Enter("agent-profiles", document.Id.Value);
        // expectedAbsent and mutationId go to the repository unchanged; only the result's Replayed
        // flag decides below whether observers hear about this create.
        var mutation = _repository.Create("agent-profiles", document.Id.Value, document, expectedAbsent, mutationId);
        this.PublishIfNew(mutation, "agent-profiles", AgentSettingsChangeAction.Created);
        // The caller's mutationId is echoed back on the DTO, including when the repository replays
        // a prior result.
        return MapProfile(RequireState(mutation.State), mutationId);
    }

    public AgentToolDocumentDto CreateTool(AgentToolConfig document, bool expectedAbsent, Guid mutationId, AgentSettingsAuthorizationContext? authorization)
    {
        Authorize(authorization, "agent-tools", "create");
        // Same ordering as CreateProfile: a null document throws a validation error before
        // document.Id is touched; ValidateTool also demands a non-empty TemplateId and parseable
        // JSON in both schema fields.
        ValidateTool(document);
        using var _ = TypedWriteScope.Enter("agent-tools", document.Id.Value);
        var mutation = _repository.Create("agent-tools", document.Id.Value, document, expectedAbsent, mutationId);
        this.PublishIfNew(mutation, "agent-tools", AgentSettingsChangeAction.Created);
        return MapTool(RequireState(mutation.State), mutationId);
    }

    public AgentSkillDocumentDto CreateSkill(AgentSkillConfig document, bool expectedAbsent, Guid mutationId, AgentSettingsAuthorizationContext? authorization)
    {
        Authorize(authorization, "agent-skills", "create");
        // A null document fails the key check and throws before document.Id is read on the next
        // lines.
        ValidateSkill(document);
        using var _ = TypedWriteScope.Enter("agent-skills", document.Id.Value);
        var mutation = _repository.Create("agent-skills", document.Id.Value, document, expectedAbsent, mutationId);
        this.PublishIfNew(mutation, "agent-skills", AgentSettingsChangeAction.Created);
        return MapSkill(RequireState(mutation.State), mutationId);
    }

    public AgentProfileDocumentDto PatchProfile(AgentProfilePatchRequest patch, AgentSettingsAuthorizationContext? authorization)
    {
        // Checked before authorization, so a null patch yields ArgumentNullException rather than
        // "forbidden".
        if (patch is null) throw new ArgumentNullException(nameof(patch));
        Authorize(authorization, "agent-profiles", "update");
        using var _ = TypedWriteScope.Enter("agent-profiles", patch.Id);
        // The lambda receives the repository's current document; the fingerprint carries the patch
        // and its set Specified flags to the repository with the mutation id.
        var result = _repository.Patch<AgentProfileConfig>("agent-profiles", patch.Id, patch.ExpectedRevision, patch.MutationId,
            RequestFingerprint(patch), patch.FolderIdSpecified, current =>
        {
            var next = current.Clone();
            if (patch.Key is not null) next.Key = patch.Key;
            if (patch.Fields is not null)
                foreach (var field in patch.Fields) next.Fields[field.Key] = field.Value;
            if (patch.Prompts is not null)
                next.Prompts = patch.Prompts.Select(prompt => prompt.Clone()).ToList();
            if (patch.PreconfiguredTodos is not null)
                next.PreconfiguredTodos = patch.PreconfiguredTodos.Select(todo => todo.Clone()).ToList();
            if (patch.FolderIdSpecified) next.FolderId = patch.FolderId.HasValue ? new SettingsId(patch.FolderId.Value) : null;
            // Validation runs on the merged document, so duplicate prompt ids fail here even when
            // the patch never touched Key, and a blank stored Key fails even if the patch sent
            // only Prompts.
            ValidateProfile(next);
            return next;
        });
        this.PublishIfNew(result, "agent-profiles", AgentSettingsChangeAction.Updated);
        return MapProfile(RequireState(result.State), patch.MutationId);
    }

    public AgentToolDocumentDto PatchTool(AgentToolPatchRequest patch, AgentSettingsAuthorizationContext? authorization)
    {
        if (patch is null) throw new ArgumentNullException(nameof(patch));
        Authorize(authorization, "agent-tools", "update");
        using var _ = TypedWriteScope.Enter("agent-tools", patch.Id);
        var result = _repository.Patch<AgentToolConfig>("agent-tools", patch.Id, patch.ExpectedRevision, patch.MutationId,
            RequestFingerprint(patch), patch.FolderIdSpecified, current =>
        {
            var next = current.Clone();
            // Tool patches are driven by Specified flags. A specified null falls back to a
            // default: Key becomes "" and TemplateId Guid.Empty, both then rejected by
            // ValidateTool; booleans become false; id lists become empty.
            if (patch.KeySpecified) next.Key = patch.Key ?? string.Empty;
            if (patch.TemplateIdSpecified) next.TemplateId = patch.TemplateId ?? Guid.Empty;
            if (patch.FolderIdSpecified) next.FolderId = patch.FolderId.HasValue ? new SettingsId(patch.FolderId.Value) : null;
            // For plain nullable fields like this one, a specified null is copied through as null.
            if (patch.FunctionNameSpecified) next.FunctionName = patch.FunctionName;
            if (patch.LabelSpecified) next.Label = patch.Label;
            if (patch.DescriptionSpecified) next.Description = patch.Description;
            if (patch.HiddenFromMcpSpecified) next.HiddenFromMcp = patch.HiddenFromMcp ?? false;
            if (patch.ScriptSpecified) next.Script = patch.Script;
            if (patch.SchemaJsonSpecified) next.SchemaJson = patch.SchemaJson;
            if (patch.ApprovalScriptSpecified) next.ApprovalScript = patch.ApprovalScript;
            if (patch.AllowedAgentProfileIdsSpecified) next.AllowedAgentProfileIds = patch.AllowedAgentProfileIds ?? new();
            if (patch.AutoApproveSpawnSpecified) next.AutoApproveSpawn = patch.AutoApproveSpawn ?? false;
            if (patch.ModelIdSpecified) next.ModelId = patch.ModelId;
            if (patch.LinkedServerIdSpecified) next.LinkedServerId = patch.LinkedServerId;
            if (patch.McpSchemaJsonSpecified) next.McpSchemaJson = patch.McpSchemaJson;
            if (patch.AvailableSizesSpecified) next.AvailableSizes = patch.AvailableSizes;
            if (patch.AvailableQualityOptionsSpecified) next.AvailableQualityOptions = patch.AvailableQualityOptions;
            if (patch.AvailableModerationOptionsSpecified) next.AvailableModerationOptions = patch.AvailableModerationOptions;
            if (patch.CreateUserFoldersSpecified) next.CreateUserFolders = patch.CreateUserFolders ?? false;
            if (patch.DefaultMediaFolderIdSpecified) next.DefaultMediaFolderId = patch.DefaultMediaFolderId;
            // ExtraFields merge key by key, and only when both specified and non-null; a specified
            // null leaves the existing extra fields untouched.
            if (patch.ExtraFieldsSpecified && patch.ExtraFields is not null)
                foreach (var field in patch.ExtraFields) next.ExtraFields[field.Key] = field.Value;
            // Also reparses SchemaJson and McpSchemaJson, so a patch that changes only Label still
            // fails if a stored schema is not valid JSON.
            ValidateTool(next);
            return next;
        });
        this.PublishIfNew(result, "agent-tools", AgentSettingsChangeAction.Updated);
        return MapTool(RequireState(result.State), patch.MutationId);
    }

    public AgentSkillDocumentDto PatchSkill(AgentSkillPatchRequest patch, AgentSettingsAuthorizationContext? authorization)
    {
        if (patch is null) throw new ArgumentNullException(nameof(patch));
        Authorize(authorization, "agent-skills", "update");
        using var _ = TypedWriteScope.Enter("agent-skills", patch.Id);
        var result = _repository.Patch<AgentSkillConfig>("agent-skills", patch.Id, patch.ExpectedRevision, patch.MutationId,
            RequestFingerprint(patch), patch.FolderIdSpecified, current =>
        {
            var next = current.Clone();
            // As with tools, KeySpecified with a null Key sets "" and ValidateSkill then reports
            // the key as required.
            if (patch.KeySpecified) next.Key = patch.Key ?? string.Empty;
            if (patch.FolderIdSpecified) next.FolderId = patch.FolderId.HasValue ? new SettingsId(patch.FolderId.Value) : null;
            if (patch.DisabledSpecified) next.Disabled = patch.Disabled ?? false;
            if (patch.DescriptionSpecified) next.Description = patch.Description;
            if (patch.InstructionsSpecified) next.Instructions = patch.Instructions;
            // Specified nulls for the id lists become empty lists rather than null.
            if (patch.AllowedAgentProfileIdsSpecified) next.AllowedAgentProfileIds = patch.AllowedAgentProfileIds ?? new();
            if (patch.AdditionalAllowedToolIdsSpecified) next.AdditionalAllowedToolIds = patch.AdditionalAllowedToolIds ?? new();
            if (patch.ContentAllowancesRawSpecified) next.ContentAllowancesRaw = patch.ContentAllowancesRaw;
            if (patch.FilesystemAllowancesRawSpecified) next.FilesystemAllowancesRaw = patch.FilesystemAllowancesRaw;
            if (patch.ProvidersRawSpecified) next.ProvidersRaw = patch.ProvidersRaw;
            if (patch.RequiredCapabilitiesRawSpecified) next.RequiredCapabilitiesRaw = patch.RequiredCapabilitiesRaw;
            ValidateSkill(next);
            return next;
        });
        this.PublishIfNew(result, "agent-skills", AgentSettingsChangeAction.Updated);
        return MapSkill(RequireState(result.State), patch.MutationId);
    }

    /// <summary>
    /// Uses reflection on the runtime type, so subclass properties count: it keeps public,
    /// non-indexed bool properties whose names end in "Specified" and whose value is true, sorted
    /// ordinally. A tool patch with LabelSpecified and KeySpecified true yields ["KeySpecified",
    /// "LabelSpecified"], whatever order the properties are declared in.
    /// </summary>
    private static object RequestFingerprint(AgentSettingsMutationRequest request)
    {
        var specified = request.GetType().GetProperties()
            .Where(property => property.PropertyType == typeof(bool)
                && property.Name.EndsWith("Specified", StringComparison.Ordinal)
                && property.GetIndexParameters().Length == 0
                && Equals(property.GetValue(request), true))
            .Select(property => property.Name)
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToList();
        // Pairs the request itself with those names; the repository receives the pair only as an
        // object.
        return new MutationRequestFingerprint { Request = request, Specified = specified };
    }

    /// <summary>
    /// Private holder built only by RequestFingerprint; Request is always set there, so the null!
    /// initializer never reaches the repository.
    /// </summary>
    private sealed class MutationRequestFingerprint
    {
        public object Request { get; set; } = null!;
        public List<string> Specified { get; set; } = new();
    }

    /// <summary>
    /// All three delete wrappers defer to Delete&lt;T&gt; with their area name and return nothing.
    /// </summary>
    public void DeleteProfile(Guid id, string expectedRevision, Guid mutationId, AgentSettingsAuthorizationContext? authorization)
    {
        Delete<AgentProfileConfig>("agent-profiles", id, expectedRevision, mutationId, authorization);
    }

    public void DeleteTool(Guid id, string expectedRevision, Guid mutationId, AgentSettingsAuthorizationContext? authorization)
    {
        Delete<AgentToolConfig>("agent-tools", id, expectedRevision, mutationId, authorization);
    }

    public void DeleteSkill(Guid id, string expectedRevision, Guid mutationId, AgentSettingsAuthorizationContext? authorization)
    {
        Delete<AgentSkillConfig>("agent-skills", id, expectedRevision, mutationId, authorization);
    }

    /// <summary>
    /// Reset&lt;T&gt; returns the state after the reset; the wrappers map it and echo the caller's
    /// mutationId.
    /// </summary>
    public AgentProfileDocumentDto ResetProfile(Guid id, string expectedRevision, Guid mutationId, AgentSettingsAuthorizationContext? authorization)
    {
        return MapProfile(Reset<AgentProfileConfig>("agent-profiles", id, expectedRevision, mutationId, authorization), mutationId);
    }

    public AgentToolDocumentDto ResetTool(Guid id, string expectedRevision, Guid mutationId, AgentSettingsAuthorizationContext? authorization)
    {
        return MapTool(Reset<AgentToolConfig>("agent-tools", id, expectedRevision, mutationId, authorization), mutationId);
    }

    public AgentSkillDocumentDto ResetSkill(Guid id, string expectedRevision, Guid mutationId, AgentSettingsAuthorizationContext? authorization)
    {
        return MapSkill(Reset<AgentSkillConfig>("agent-skills", id, expectedRevision, mutationId, authorization), mutationId);
    }

    /// <summary>
    /// No authorization context is taken here; ValidateOwnerArea rejects any area other than the
    /// three document areas, and the filter matches OwnerArea exactly with ordinal comparison.
    /// </summary>
    public IReadOnlyList<AgentSettingsFolderDocumentDto> GetFolders(string ownerArea)
    {
        ValidateOwnerArea(ownerArea);
        return _repository.GetArea<SettingsFolderConfig>("agent-settings-folders")
            .Where(state => string.Equals(state.Effective.OwnerArea, ownerArea, StringComparison.Ordinal))
            .Select(state => MapFolder(state, null)).ToList();
    }

    /// <summary>
    /// A null folder throws before any check. Otherwise the steps are: generic folder permission,
    /// then owner-area validation, then the per-area permission.
    /// </summary>
    public AgentSettingsFolderDocumentDto CreateFolder(SettingsFolderConfig folder, bool expectedAbsent, Guid mutationId, AgentSettingsAuthorizationContext? authorization)
    {
        if (folder is null) throw new ArgumentNullException(nameof(folder));
        // Builds the area-less action "folders:create".
        AuthorizeFolders(authorization, "create");
        // Runs before the second Authorize so that only one of the three known areas is ever
        // turned into an action string, e.g. "agent-tools" gives "tools:folders:create".
        ValidateOwnerArea(folder.OwnerArea);
        // Authorize again with the concrete owner area.
        Authorize(authorization, folder.OwnerArea, "folders:create");
        using var _ = TypedWriteScope.Enter("agent-settings-folders", folder.Id.Value);
        var result = _repository.Create("agent-settings-folders", folder.Id.Value, folder, expectedAbsent, mutationId);
        // The create event carries an empty affected-document list.
        PublishFolderIfNew(result, folder.OwnerArea, AgentSettingsChangeAction.Created, new());
        return MapFolder(RequireState(result.State), mutationId);
    }

    public AgentSettingsFolderDocumentDto PatchFolder(AgentSettingsFolderPatchRequest patch, AgentSettingsAuthorizationContext? authorization)
    {
        if (patch is null) throw new ArgumentNullException(nameof(patch));
        AuthorizeFolders(authorization, "update");
        // The folder is read before patching to get its stored owner area, which drives the
        // per-area check and the event; a missing folder throws "not-found" before any write.
        var current = RequireState(_repository.GetState<SettingsFolderConfig>("agent-settings-folders", patch.Id));
        Authorize(authorization, current.Effective.OwnerArea, "folders:update");
        var ownerArea = current.Effective.OwnerArea;
        using var _ = TypedWriteScope.Enter("agent-settings-folders", patch.Id);
        var result = _repository.Patch<SettingsFolderConfig>("agent-settings-folders", patch.Id, patch.ExpectedRevision, patch.MutationId,
            RequestFingerprint(patch), true, live =>
        {
            // Compared against the live document passed into the callback, not the copy read
            // above; resending the same owner area is allowed.
            if (patch.OwnerAreaSpecified && !string.Equals(patch.OwnerArea, live.OwnerArea, StringComparison.Ordinal))
                throw new AgentSettingsOperationException("validation",
                    "A folder cannot move between owner areas.");
            var next = live.Clone();
            if (patch.ParentIdSpecified) next.ParentId = patch.ParentId.HasValue ? new SettingsId(patch.ParentId.Value) : null;
            if (patch.NameSpecified) next.Name = patch.Name ?? string.Empty;
            // A specified null SortOrder becomes 0, and a specified null Name becomes "".
            if (patch.SortOrderSpecified) next.SortOrder = patch.SortOrder ?? 0;
            return next;
        });
        // Affected ids are gathered after the patch, so they reflect the folder tree as it now
        // stands, and only when the result is not a replay, whose event would be dropped anyway.
        // ownerArea from before the patch is still correct because the callback forbids changing
        // it.
        var affectedIds = result.Replayed ? new List<Guid>() : GetAffectedDocumentIds(ownerArea, patch.Id);
        PublishFolderIfNew(result, ownerArea, AgentSettingsChangeAction.Updated, affectedIds);
        return MapFolder(RequireState(result.State), patch.MutationId);
    }

    /// <summary>
    /// The folder is read first for its owner area; deletion then passes id as the deleted id so
    /// the event still names the folder when the result carries no state.
    /// </summary>
    public void DeleteFolder(Guid id, string expectedRevision, Guid mutationId, AgentSettingsAuthorizationContext? authorization)
    {
        AuthorizeFolders(authorization, "delete");
        var current = RequireState(_repository.GetState<SettingsFolderConfig>("agent-settings-folders", id));
        Authorize(authorization, current.Effective.OwnerArea, "folders:delete");
        using var _ = TypedWriteScope.Enter("agent-settings-folders", id);
        var result = _repository.Delete<SettingsFolderConfig>("agent-settings-folders", id, expectedRevision, mutationId);
        PublishFolderIfNew(result, current.Effective.OwnerArea, AgentSettingsChangeAction.Deleted, new(), id);
    }

    /// <summary>
    /// Reset follows PatchFolder: the owner area from the pre-read drives the permission check, and
    /// affected documents are listed only for a non-replayed result.
    /// </summary>
    public AgentSettingsFolderDocumentDto ResetFolder(Guid id, string expectedRevision, Guid mutationId, AgentSettingsAuthorizationContext? authorization)
    {
        AuthorizeFolders(authorization, "reset");
        var current = RequireState(_repository.GetState<SettingsFolderConfig>("agent-settings-folders", id));
        Authorize(authorization, current.Effective.OwnerArea, "folders:reset");
        using var _ = TypedWriteScope.Enter("agent-settings-folders", id);
        var result = _repository.Reset<SettingsFolderConfig>("agent-settings-folders", id, expectedRevision, mutationId);
        var affectedIds = result.Replayed ? new List<Guid>() : GetAffectedDocumentIds(current.Effective.OwnerArea, id);
        PublishFolderIfNew(result, current.Effective.OwnerArea, AgentSettingsChangeAction.Reset, affectedIds);
        return MapFolder(RequireState(result.State), mutationId);
    }

    /// <summary>
    /// Checks the area-less action "folders:&lt;verb&gt;", e.g. "folders:reset"; a null context is
    /// refused without calling the authorizer, leaving reason null.
    /// </summary>
    private void AuthorizeFolders(AgentSettingsAuthorizationContext? authorization, string verb)
    {
        string? reason = null;
        if (authorization is null || !_authorizer.CanManage(authorization, $"folders:{verb}", out reason))
            throw new AgentSettingsOperationException("forbidden",
                "You are not permitted to manage agent settings.", detail: reason);
    }

    /// <summary>
    /// Shared by the three document deletes; the area yields actions like "skills:delete", and the
    /// id is passed on so the Deleted event names the removed document.
    /// </summary>
    private void Delete<T>(string area, Guid id, string expectedRevision, Guid mutationId, AgentSettingsAuthorizationContext? authorization)
    {
        Authorize(authorization, area, "delete");
        using var _ = TypedWriteScope.Enter(area, id);
        var result = _repository.Delete<T>(area, id, expectedRevision, mutationId);
        this.PublishIfNew(result, area, AgentSettingsChangeAction.Deleted, id);
    }

    /// <summary>
    /// Shared by the three document resets; the repository's state after reset must exist, or
    /// RequireState throws "not-found" after the event has already been published.
    /// </summary>
    private AgentSettingsRepositoryState<T> Reset<T>(string area, Guid id, string expectedRevision, Guid mutationId, AgentSettingsAuthorizationContext? authorization)
    {
        Authorize(authorization, area, "reset");
        using var _ = TypedWriteScope.Enter(area, id);
        var result = _repository.Reset<T>(area, id, expectedRevision, mutationId);
        this.PublishIfNew(result, area, AgentSettingsChangeAction.Reset);
        return RequireState(result.State);
    }

    /// <summary>
    /// The event id comes from the result's state, then deletedId, then Guid.Empty, and the
    /// revision is null for a deletion. Example: a delete whose result has no state publishes Id =
    /// deletedId and Revision = null.
    /// </summary>
    private void PublishIfNew<T>(AgentSettingsRepositoryMutationResult<T> result, string area, AgentSettingsChangeAction action, Guid? deletedId = null)
    {
        // A cached mutation replay is delivered without publication side effects.
        if (result.Replayed) return;
        Publish(new AgentSettingsChangedEvent
        {
            Area = area,
            Id = result.State?.Id ?? deletedId ?? Guid.Empty,
            Action = action,
            Revision = result.Deleted ? null : result.State?.Revision,
            MutationId = result.MutationId
        });
    }

    /// <summary>
    /// Same rules as PublishIfNew, with the fixed folder area name plus the owner area and the list
    /// of affected documents.
    /// </summary>
    private void PublishFolderIfNew(AgentSettingsRepositoryMutationResult<SettingsFolderConfig> result, string ownerArea,
        AgentSettingsChangeAction action, List<Guid> affectedDocumentIds, Guid? deletedId = null)
    {
        if (result.Replayed) return;
        Publish(new AgentSettingsChangedEvent
        {
            Area = "agent-settings-folders", OwnerArea = ownerArea,
            Id = result.State?.Id ?? deletedId ?? Guid.Empty, Action = action,
            Revision = result.Deleted ? null : result.State?.Revision, MutationId = result.MutationId,
            AffectedDocumentIds = affectedDocumentIds
        });
    }

    private void Publish(AgentSettingsChangedEvent change)
    {
        // Every caller publishes while its TypedWriteScope is still open, and the fingerprints it
        // holds are read at this point.
        var emitted = TypedWriteScope.Active?.SnapshotFingerprints();
        // Copied into a new list only when there is at least one; otherwise
        // EmittedEventFingerprints keeps its initial value.
        if (emitted is not null && emitted.Count > 0) change.EmittedEventFingerprints = emitted.ToList();
        // Observers run synchronously, in the order they were passed in, all receiving the same
        // event object.
        foreach (var observer in _observers)
        {
            try { observer.OnChanged(change); }
            catch (Exception ex)
            {
                // A fault in one observer must not stop the others.
                try { _observerErrors?.Report(observer, change, ex); } catch { }
            }
        }
    }

    // Collects the documents that live in the given folder or in any of its descendants.
    private List<Guid> GetAffectedDocumentIds(string ownerArea, Guid folderId)
    {
        // Only folders of the same owner area can be descendants, so other areas' folders are
        // never walked.
        var folders = _repository.GetArea<SettingsFolderConfig>("agent-settings-folders")
            .Where(state => string.Equals(state.Effective.OwnerArea, ownerArea, StringComparison.Ordinal)).ToList();
        // Seeded with the folder itself, so documents directly in it count too.
        var affectedFolders = new HashSet<Guid> { folderId };
        var changed = true;
        // Repeats full passes until one adds nothing, because a child may be listed before its
        // parent. With A as the start, B under A and C under B, listed C, B: pass one adds B but
        // not C, pass two adds C, pass three adds nothing. Add returns false for known ids, so
        // parent cycles cannot loop forever.
        while (changed) { changed = false; foreach (var folder in folders) if (folder.Effective.ParentId is { } parent && affectedFolders.Contains(parent.Value)) changed |= affectedFolders.Add(folder.Id); }
        // Any owner area other than profiles or skills falls through to the tools query; documents
        // with no FolderId are never counted.
        if (ownerArea == "agent-profiles")
            return _repository.GetArea<AgentProfileConfig>(ownerArea)
                .Where(state => state.Effective.FolderId is { } id && affectedFolders.Contains(id.Value))
                .Select(state => state.Id).ToList();
        if (ownerArea == "agent-skills")
            return _repository.GetArea<AgentSkillConfig>(ownerArea)
                .Where(state => state.Effective.FolderId is { } id && affectedFolders.Contains(id.Value))
                .Select(state => state.Id).ToList();
        return _repository.GetArea<AgentToolConfig>(ownerArea)
            .Where(state => state.Effective.FolderId is { } id && affectedFolders.Contains(id.Value))
            .Select(state => state.Id).ToList();
    }

    /// <summary>
    /// Document-level check; the action comes from Action, e.g. ("agent-skills", "update") gives
    /// "skills:update".
    /// </summary>
    private void Authorize(AgentSettingsAuthorizationContext? authorization, string area, string verb)
    {
        string? reason = null;
        if (authorization is null || !_authorizer.CanManage(authorization, Action(area, verb), out reason))
            throw new AgentSettingsOperationException("forbidden",
                "You are not permitted to manage agent settings.", detail: reason);
    }

    /// <summary>
    /// Strips a leading "agent-" only; an area without that prefix is used whole, so ("custom",
    /// "read") gives "custom:read".
    /// </summary>
    private static string Action(string area, string verb)
    {
        var resource = area.StartsWith("agent-", StringComparison.Ordinal) ? area["agent-".Length..] : area;
        return string.Concat(resource, ":", verb);
    }

    /// <summary>
    /// Converts a null state into the "not-found" operation exception that all lookups and write
    /// results share.
    /// </summary>
    private static AgentSettingsRepositoryState<T> RequireState<T>(AgentSettingsRepositoryState<T>? state)
    {
        return state ?? throw new AgentSettingsOperationException("not-found",
            "The settings document was not found.");
    }

    /// <summary>
    /// Collects every error before throwing, so the caller sees all failing fields at once. A null
    /// document yields only the key error, because the child checks are skipped.
    /// </summary>
    private static void ValidateProfile(AgentProfileConfig document)
    {
        var errors = new List<AgentSettingsFieldErrorDto>();
        Required(errors, "key", document?.Key);
        if (document is not null)
        {
            DuplicateIds(errors, "prompts", document.Prompts.Select(prompt => prompt.Id.Value));
            DuplicateIds(errors, "preconfiguredTodos", document.PreconfiguredTodos.Select(todo => todo.Id.Value));
        }
        ThrowValidation(errors);
    }

    private static void ValidateTool(AgentToolConfig document)
    {
        var errors = new List<AgentSettingsFieldErrorDto>();
        Required(errors, "key", document?.Key);
        // A null document adds both the key error and this templateId error.
        if (document is null || document.TemplateId == Guid.Empty) errors.Add(Error("templateId", "A tool templateId is required."));
        ValidateJson(errors, "schemaJson", document?.SchemaJson);
        ValidateJson(errors, "mcpSchemaJson", document?.McpSchemaJson);
        ThrowValidation(errors);
    }

    private static void ValidateSkill(AgentSkillConfig document)
    {
        var errors = new List<AgentSettingsFieldErrorDto>();
        Required(errors, "key", document?.Key);
        ThrowValidation(errors);
    }

    private static void Required(List<AgentSettingsFieldErrorDto> errors, string path, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) errors.Add(Error(path, "This value is required."));
    }

    /// <summary>
    /// Blank values are allowed and skipped; only JsonException counts as invalid, and the parsed
    /// document is disposed right away.
    /// </summary>
    private static void ValidateJson(List<AgentSettingsFieldErrorDto> errors, string path, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        try { using var _ = JsonDocument.Parse(value); }
        catch (JsonException) { errors.Add(Error(path, "Enter valid JSON.")); }
    }

    /// <summary>
    /// Can add two errors for one path: ids [x, x, Empty] fail both checks, and [Empty, Empty] also
    /// fails both because the two empties are equal.
    /// </summary>
    private static void DuplicateIds(List<AgentSettingsFieldErrorDto> errors, string path, IEnumerable<Guid> ids)
    {
        var list = ids.ToList();
        if (list.Any(id => id == Guid.Empty)) errors.Add(Error(path, "Every child requires a stable id."));
        if (list.Distinct().Count() != list.Count) errors.Add(Error(path, "Child ids must be unique."));
    }

    /// <summary>
    /// Empty lists pass silently; otherwise one "validation" exception carries every collected
    /// field error.
    /// </summary>
    private static void ThrowValidation(List<AgentSettingsFieldErrorDto> errors)
    {
        if (errors.Count > 0)
            throw new AgentSettingsOperationException("validation", "The settings request is invalid.", fieldErrors: errors);
    }

    private static AgentSettingsFieldErrorDto Error(string path, string message) => new() { Path = path, Message = message };

    /// <summary>
    /// Exact, case-sensitive match; null, "" or "Agent-Tools" all throw "validation".
    /// </summary>
    private static void ValidateOwnerArea(string ownerArea)
    {
        if (ownerArea != "agent-profiles"
            && ownerArea != "agent-tools"
            && ownerArea != "agent-skills")
        {
            throw new AgentSettingsOperationException("validation",
                "The folder owner area is invalid.");
        }
    }

    /// <summary>
    /// The display name comes from the profile's Fields via DisplayName, falling back to Key.
    /// </summary>
    private static AgentSettingsDocumentSummaryDto MapSummary(AgentSettingsRepositoryState<AgentProfileConfig> state)
    {
        return Summary(state, state.Effective.Key, DisplayName(state.Effective.Fields, state.Effective.Key),
            state.Effective.FolderId?.Value);
    }

    /// <summary>
    /// Label is used unless it is null, so an empty Label still shows as empty; only tools put a
    /// TemplateId on the summary.
    /// </summary>
    private static AgentSettingsDocumentSummaryDto MapSummary(AgentSettingsRepositoryState<AgentToolConfig> state)
    {
        return Summary(state, state.Effective.Key, state.Effective.Label ?? state.Effective.Key,
            state.Effective.FolderId?.Value, state.Effective.TemplateId);
    }

    /// <summary>
    /// Skills show Key as their name and are the only summaries that carry Disabled.
    /// </summary>
    private static AgentSettingsDocumentSummaryDto MapSummary(AgentSettingsRepositoryState<AgentSkillConfig> state)
    {
        return Summary(state, state.Effective.Key, state.Effective.Key, state.Effective.FolderId?.Value,
            disabled: state.Effective.Disabled);
    }

    /// <summary>
    /// Derives the permission flags from state: CanEdit is always true, CanReset equals
    /// HasOverride, and CanDelete is true only for Custom origin.
    /// </summary>
    private static AgentSettingsDocumentSummaryDto Summary<T>(AgentSettingsRepositoryState<T> state,
        string key, string displayName, Guid? folderId, Guid? templateId = null, bool disabled = false)
    {
        return new()
        {
            Id = state.Id, Key = key, DisplayName = displayName, Origin = state.Origin,
            HasOverride = state.HasOverride, CanEdit = true, CanReset = state.HasOverride,
            CanDelete = state.Origin == AgentSettingsOrigin.Custom, ItemId = state.ItemId,
            Revision = state.Revision, RecoveryPending = state.RecoveryPending,
            FolderId = folderId, TemplateId = templateId, Disabled = disabled
        };
    }

    /// <summary>
    /// Changes the summary passed in and returns that same object; the callers hand it fresh
    /// summaries from MapSummary.
    /// </summary>
    private static AgentSettingsDocumentSummaryDto SafeCatalog(AgentSettingsDocumentSummaryDto source)
    {
        source.CanEdit = false; source.CanReset = false; source.CanDelete = false;
        source.ReadOnlyReason = "catalog-only";
        return source;
    }

    private static AgentProfileDocumentDto MapProfile(AgentSettingsRepositoryState<AgentProfileConfig> state, Guid? mutationId = null)
    {
        return CopySummary(MapSummary(state), new AgentProfileDocumentDto
        {
            Fields = new(state.Effective.Fields, StringComparer.OrdinalIgnoreCase),
            Prompts = state.Effective.Prompts.Select(prompt => prompt.Clone()).ToList(),
            PreconfiguredTodos = state.Effective.PreconfiguredTodos.Select(todo => todo.Clone()).ToList(),
            MutationId = mutationId
        });
    }

    /// <summary>
    /// The id list and ExtraFields are copied into new collections; the other members, including
    /// the option lists, are assigned as they are.
    /// </summary>
    private static AgentToolDocumentDto MapTool(AgentSettingsRepositoryState<AgentToolConfig> state, Guid? mutationId = null)
    {
        var document = state.Effective;
        return CopySummary(MapSummary(state), new AgentToolDocumentDto
        {
            FunctionName = document.FunctionName, Label = document.Label, Description = document.Description,
            HiddenFromMcp = document.HiddenFromMcp, Script = document.Script, SchemaJson = document.SchemaJson,
            ApprovalScript = document.ApprovalScript, AllowedAgentProfileIds = new(document.AllowedAgentProfileIds),
            AutoApproveSpawn = document.AutoApproveSpawn, ModelId = document.ModelId,
            LinkedServerId = document.LinkedServerId, McpSchemaJson = document.McpSchemaJson,
            AvailableSizes = document.AvailableSizes, AvailableQualityOptions = document.AvailableQualityOptions,
            AvailableModerationOptions = document.AvailableModerationOptions,
            CreateUserFolders = document.CreateUserFolders, DefaultMediaFolderId = document.DefaultMediaFolderId,
            ExtraFields = new(document.ExtraFields), MutationId = mutationId
        });
    }

    private static AgentSkillDocumentDto MapSkill(AgentSettingsRepositoryState<AgentSkillConfig> state, Guid? mutationId = null)
    {
        var document = state.Effective;
        return CopySummary(MapSummary(state), new AgentSkillDocumentDto
        {
            Description = document.Description, Instructions = document.Instructions,
            AllowedAgentProfileIds = new(document.AllowedAgentProfileIds),
            AdditionalAllowedToolIds = new(document.AdditionalAllowedToolIds),
            ContentAllowancesRaw = document.ContentAllowancesRaw,
            FilesystemAllowancesRaw = document.FilesystemAllowancesRaw,
            ProvidersRaw = document.ProvidersRaw, RequiredCapabilitiesRaw = document.RequiredCapabilitiesRaw,
            MutationId = mutationId
        });
    }

    /// <summary>
    /// Copies every summary property onto the document DTO, so the document and the list views
    /// report the same flags, revision and folder.
    /// </summary>
    private static T CopySummary<T>(AgentSettingsDocumentSummaryDto source, T target) where T : AgentSettingsDocumentSummaryDto
    {
        target.Id = source.Id; target.Key = source.Key; target.DisplayName = source.DisplayName;
        target.Origin = source.Origin; target.HasOverride = source.HasOverride; target.CanEdit = source.CanEdit;
        target.CanReset = source.CanReset; target.CanDelete = source.CanDelete;
        target.ReadOnlyReason = source.ReadOnlyReason; target.ItemId = source.ItemId;
        target.Revision = source.Revision; target.RecoveryPending = source.RecoveryPending;
        target.FolderId = source.FolderId; target.TemplateId = source.TemplateId; target.Disabled = source.Disabled;
        return target;
    }

    /// <summary>
    /// Uses the same permission rules as Summary, built directly because folders have no summary
    /// DTO; GetFolders passes a null mutationId.
    /// </summary>
    private static AgentSettingsFolderDocumentDto MapFolder(AgentSettingsRepositoryState<SettingsFolderConfig> state, Guid? mutationId)
    {
        var document = state.Effective;
        return new AgentSettingsFolderDocumentDto
        {
            Id = state.Id, OwnerArea = document.OwnerArea, ParentId = document.ParentId?.Value,
            Name = document.Name, SortOrder = document.SortOrder, Origin = state.Origin,
            HasOverride = state.HasOverride, CanEdit = true, CanReset = state.HasOverride,
            CanDelete = state.Origin == AgentSettingsOrigin.Custom, ItemId = state.ItemId,
            Revision = state.Revision, RecoveryPending = state.RecoveryPending, MutationId = mutationId
        };
    }

    /// <summary>
    /// Picks the first non-blank value in this order: Fields {"Title": "Reviewer", "Name": "rev"}
    /// gives "Reviewer", and a whitespace "Display Title" is skipped; with no match the Key is
    /// returned.
    /// </summary>
    private static string DisplayName(Dictionary<string, string> fields, string fallback)
    {
        foreach (var preferred in new[] { "Display Title", "Display Name", "Title", "Name" })
            if (fields.TryGetValue(preferred, out var value) && !string.IsNullOrWhiteSpace(value)) return value;
        return fallback;
    }
}
