using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.ComponentProviders;
using Ixrovik.ComponentProviders.SchemaProviders;
using Ixrovik.Contentful.Mapping;
using Ixrovik.Providers;

namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>
/// Read-only page composition and schema over an authorized Contentful projection.
/// </summary>
internal sealed class ContentfulAuthorizedReadComposition : IContentComposition, ISchemaProvider
{
    /// <summary>
    /// Shared by every refused mutation and by the view itself, so callers see one consistent
    /// read-only message.
    /// </summary>
    internal const string ReadOnlyReason =
        "An authorized read view cannot change a page's composition. Open a separate authoring operation.";

    private readonly ContentfulAuthorizedProjection _provider;
    private readonly string _storeId;

    private ContentfulAuthorizedReadComposition(ContentfulAuthorizedProjection provider, string storeId)
    {
        _provider = provider;
        _storeId = storeId;
    }

    /// <summary>Serves exactly this authorized copy of a store's components.</summary>
    internal static ContentfulAuthorizedReadComposition Over(ContentfulAuthorizedProjection projection, string storeId)
    {
        ArgumentNullException.ThrowIfNull(projection);
        // A blank store id would make every RequireOwnStore comparison meaningless, so it is
        // rejected at construction.
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        return new ContentfulAuthorizedReadComposition(projection, storeId);
    }

    /// <summary>
    /// Returns this face only when the registration still names this provenance/state pair and this exact provider's
    /// capability. A store-id match alone could attach the old sibling to a new subject.
    /// </summary>
    internal static ContentfulAuthorizedReadComposition? TryCreate(ContentStoreRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registration);
        // Every link is checked by reference: the provenance service must hold this projection,
        // the projection's provenance must be the service's, and the registered composition must
        // wrap this same projection under this store id. Any mismatch yields null instead of a
        // face bound to stale state.
        if(registration.GetCapability<IContentfulProjectionProvenanceExtension>() is not ContentfulProjectionProvenanceService
               { Projection: { } projection } provenance ||
           !ReferenceEquals(provenance.Provenance, projection.Provenance) ||
           !projection.Provenance.MatchesRegistration(registration) ||
           !string.Equals(projection.Provenance.Mount.StoreId, registration.Store.Id, StringComparison.Ordinal) ||
           registration.GetCapability<IContentComposition>() is not ContentfulAuthorizedReadComposition composition ||
           !ReferenceEquals(composition._provider, projection) ||
           !string.Equals(composition._storeId, registration.Store.Id, StringComparison.Ordinal))
            return null;

        // Entering and leaving a read confirms the projection can still be read before the face is
        // handed out.
        using var read = projection.EnterRead();
        return composition;
    }

    /// <inheritdoc />
    public Task<CompositionView?> LoadCompositionAsync(ContentRef reference, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // A reference to another store throws instead of returning null, since it signals a wiring
        // error and not a missing page.
        this.RequireOwnStore(reference);
        using var _ = this._provider.EnterRead();
        // Only unversioned or moving selectors are served; a pinned version returns null because
        // this view holds only the latest authorized state.
        if(!reference.Version.IsUnversioned && !reference.Version.IsMoving)
            return Task.FromResult<CompositionView?>(null);
        var snapshot = this._provider.CoveredSnapshot(reference.ItemId);
        CdaContentType? layoutType;
        // Null unless the page is covered, has the requested locale, backs an actual entry,
        // resolves to a page type and that type composes slots.
        if(snapshot is null || !snapshot.Locales.Contains(reference.Locale, StringComparer.Ordinal) ||
           snapshot.GetNode(reference.ItemId)?.EntrySysId is null ||
           (layoutType = ContentfulComposedPage.PageType(reference.ItemId, snapshot)) is null ||
           !SlotModel.Composes(layoutType, this._provider.ProjectionOptions))
            return Task.FromResult<CompositionView?>(null);

        // Serve the authorized latest behind the unversioned selector.
        var target = new ContentRef(this._storeId, reference.ItemId, reference.Locale,
                                    VersionSelector.Unversioned);
        var slots = new ContentfulPageSlots(target, layoutType, snapshot, this._provider.ProjectionOptions,
                                            itemId => ContentfulAuthorizedProjection.HeaderIn(snapshot, itemId),
                                            (itemId, language, version) =>
                                                ContentfulAuthorizedProjection.ItemDataIn(snapshot, itemId, language, version),
                                            this._provider.TypeThumbnailAddresses);
        // The composed view carries ReadOnlyReason so the editor shows the page as locked instead
        // of offering edits.
        var composition = slots.Compose(null, null, true);
        return Task.FromResult<CompositionView?>(
            new CompositionView(target, composition, null, ReadOnlyReason, null));
    }

    /// <inheritdoc />
    public Task<MutationOutcome> AddComponentAsync(CompositionAdd request, CancellationToken cancellationToken = default)
    {
        return this.Refused(request);
    }

    /// <inheritdoc />
    public Task<MutationOutcome> RemoveComponentsAsync(CompositionRemove request, CancellationToken cancellationToken = default)
    {
        return this.Refused(request);
    }

    /// <inheritdoc />
    public Task<MutationOutcome> MoveComponentAsync(CompositionMove request, CancellationToken cancellationToken = default)
    {
        return this.Refused(request);
    }

    /// <inheritdoc />
    public Task<MutationOutcome> RestoreCompositionAsync(CompositionRestore request, CancellationToken cancellationToken = default)
    {
        return this.Refused(request);
    }

    /// <inheritdoc />
    public Task<MutationOutcome> CreateCompoundComponentAsync(CompositionCompoundCreate request, CancellationToken cancellationToken = default)
    {
        return this.Refused(request);
    }

    /// <inheritdoc />
    public Task<MutationOutcome> PasteComponentsAsync(CompositionPaste request, CancellationToken cancellationToken = default)
    {
        return this.Refused(request);
    }

    /// <inheritdoc />
    /// <remarks>
    /// This view writes nothing, so the preparation is refused by throwing.
    /// </remarks>
    public Task<CompositionContentPlan> PrepareCompoundContentAsync(CompositionContentPreparation request,
                                                                    CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Unlike the other mutations, this one has no rejection result to return, so refusal is a
        // throw.
        throw new ContentWriteUnavailableException(ReadOnlyReason);
    }

    private Task<MutationOutcome> Refused(CompositionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The store check still runs on refusal, so a request for a foreign store throws rather
        // than being quietly rejected.
        this.RequireOwnStore(request.Page);
        return Task.FromResult<MutationOutcome>(new MutationOutcome.Rejected(
            MutationOutcome.RejectionKind.Authorization, ReadOnlyReason, null));
    }

    private void RequireOwnStore(ContentRef reference)
    {
        if(!string.Equals(reference.StoreId, this._storeId, StringComparison.Ordinal))
            throw new ArgumentException(
                $"This view reads {this._storeId} and was handed {reference.StoreId}.", nameof(reference));
    }

    private ContentfulSpaceSnapshot? PointOf(ContentItemReference reference)
    {
        return this._provider.PointSnapshot([reference.Id]);
    }

    private bool IsContext(ContentItemReference reference, ContentfulSpaceSnapshot snapshot)
    {
        // Only version 0 is accepted as context, matching the unversioned-only reads of this view.
        // An empty TemplateId matches any node's template.
        if(reference is null || reference.Id == Guid.Empty || reference.Version is not 0 ||
           !string.Equals(reference.StoreId, this._storeId, StringComparison.Ordinal) ||
           !snapshot.Locales.Contains(reference.Language, StringComparer.Ordinal))
            return false;
        var node = snapshot.GetNode(reference.Id);
        return node?.EntrySysId is not null &&
               (reference.TemplateId == Guid.Empty || reference.TemplateId == node.TemplateId);
    }

    /// <inheritdoc />
    public bool CanHandle(ContentItemReference parentItem, Guid templateId)
    {
        using var _ = this._provider.EnterRead();
        if(parentItem is null || parentItem.Id == Guid.Empty)
            return false;
        var snapshot = this.PointOf(parentItem);
        // IsContext runs first; if PointOf returned null, IsContext is handed null and its locale
        // check would throw rather than return false.
        return this.IsContext(parentItem, snapshot!) && snapshot!.GetContentTypeForTemplate(templateId) is not null;
    }

    private (CdaContentType Type, ContentfulSpaceSnapshot Snapshot) RequireType(ContentItemReference? context,
                                                                                 Guid templateId)
    {
        // An empty context id never reaches the snapshot lookup; a missing snapshot or type both
        // end in the same InvalidOperationException.
        var snapshot = context is not null && context.Id != Guid.Empty ? this.PointOf(context) : null;
        var type = snapshot is not null && this.IsContext(context!, snapshot)
                       ? snapshot.GetContentTypeForTemplate(templateId)
                       : null;
        return type is null
                   ? throw new InvalidOperationException(
                         "The context or type is not in this authorized Contentful read view.")
                   : (type, snapshot!);
    }

    /// <inheritdoc />
    public List<SchemaField> GetSchemaFields(ContentItemReference contextItem, Guid templateId, SchemaItemModel schemaItem)
    {
        using var _ = this._provider.EnterRead();
        return this.Fields(this.RequireType(contextItem, templateId).Type, schemaItem);
    }

    /// <inheritdoc />
    public List<SchemaPlaceholder> GetAllPlaceholdersForPageTemplate(ContentItemReference parentItem, Guid pageTemplateId, SchemaItemModel schemaItem)
    {
        using var _ = this._provider.EnterRead();
        var (type, snapshot) = this.RequireType(parentItem, pageTemplateId);
        return this.Placeholders(snapshot, type, schemaItem,
                                 new(StringComparer.Ordinal));
    }

    /// <inheritdoc />
    public PageSchema GetSchemaForPageTemplate(ContentItemReference parentItem, Guid pageTemplateId, SchemaItemModel schemaItem)
    {
        using var _ = this._provider.EnterRead();
        var (type, snapshot) = this.RequireType(parentItem, pageTemplateId);
        return new()
        {
            PageFields = this.Fields(type, schemaItem),
            Placeholders = this.Placeholders(snapshot, type, schemaItem,
                                             new(StringComparer.Ordinal))
        };
    }

    private List<SchemaField> Fields(CdaContentType type, SchemaItemModel? schemaItem)
    {
        var slots = SlotModel.GetSlotFields(type, this._provider.ProjectionOptions).Select(field => field.Id)
                                   .ToHashSet(StringComparer.Ordinal);
        // Slot fields and omitted fields are dropped. Fields whose id starts with "_" stay hidden
        // unless the schema item adds them by template-field id. Any field the schema item removes
        // is excluded last.
        return type.Fields.Where(field => !field.Omitted && !slots.Contains(field.Id))
                       .Where(field => !field.Id.StartsWith("_", StringComparison.Ordinal) ||
                                       (schemaItem?.AddFieldIds.Contains(
                                            ContentfulIds.TemplateField(type.Sys.Id, field.Id)) ?? false))
                       .Where(field => schemaItem?.RemoveFieldIds.Contains(
                                           ContentfulIds.TemplateField(type.Sys.Id, field.Id)) != true)
                       .Select(field => new SchemaField
                       {
                           Id = ContentfulIds.Format(ContentfulIds.TemplateField(type.Sys.Id, field.Id)),
                           Name = field.Id,
                           Type = FieldMapper.MapType(field)
                       }).ToList();
    }

    private List<SchemaPlaceholder> Placeholders(ContentfulSpaceSnapshot snapshot, CdaContentType type,
                                                 SchemaItemModel? schemaItem, HashSet<string> visited)
    {
        // Two guards: a type already on the current path stops a cycle, and more than 8 nested
        // levels are cut off. For example, A → B → A returns empty at the second A.
        if(visited.Count >= 8 || !visited.Add(type.Sys.Id))
            return [];
        try
        {
            return SlotModel.GetSlotFields(type, this._provider.ProjectionOptions).Select(slot =>
            {
                var allowed = SlotModel.LinkContentTypes(slot, StringComparer.Ordinal);
                // Page types are never offered as components of a slot.
                var components = snapshot.ContentTypes.Where(candidate => !ContentfulSpaceSnapshot
                                                                               .IsPageType(candidate,
                                                                                   this
                                                                                 ._provider.ProjectionOptions))
                .Where(candidate => allowed is not null && allowed.Count > 0
                                        ? allowed.Contains(candidate.Sys.Id)
                                        : candidate.Sys.Id != type.Sys.Id)
                .Where(candidate => schemaItem?.ComponentTypeIds.Count is not > 0 ||
                                    schemaItem.ComponentTypeIds.Contains(ContentfulIds.Template(candidate.Sys.Id)))
                .Select(candidate => new SchemaComponent
                 {
                     Type = candidate.Name,
                     TypeId = ContentfulIds.Format(ContentfulIds.Template(candidate.Sys.Id)),
                     Fields = this.Fields(candidate, schemaItem),
                     Placeholders = this.Placeholders(snapshot, candidate, schemaItem, visited)
                 }).ToList();
                return new SchemaPlaceholder
                       {
                           Name = SlotModel.PlaceholderKeyFor(slot, this._provider.ProjectionOptions),
                           Components = components
                       };
            }).ToList();
        }
        finally { visited.Remove(type.Sys.Id); }
    }
}
