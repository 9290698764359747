/*
 * Turns an authorized read of Contentful management documents into a content store registration.
 * Create checks that the view belongs to the given store, then Project runs. Project deserializes
 * and validates the content types, entries, assets and locales, strips references to targets that
 * are not allowed, builds a space snapshot and records publication state; Register then assembles
 * the registration from that snapshot. RegisterScoped skips projection and registers with scoped
 * per-person reads instead of a held snapshot. The optional collaborator properties are read at
 * call time, so they must be set before Create, Project or RegisterScoped. Every malformed dataset
 * fails with an InvalidOperationException.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Contracts;
using Ixrovik.Contentful.Reader;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Attribution;
using Ixrovik.Integrations.Kit;
using Ixrovik.Providers;

namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>Shallow internal contract between attributed Contentful Read Authority
/// evidence and the unchanged shared attribution, address, and transport assembly.</summary>
internal sealed class ContentfulAuthorizedContentRegistrationAdapter
{
    /// <summary>
    /// Optional collaborators handed through to Register. A null one leaves its face out of the
    /// registration. IssuedIds is also fed directly during Project.
    /// </summary>
    internal ContentfulIssuedIds? IssuedIds { get; set; }
    internal ContentfulAssetFiles? AssetFiles { get; set; }
    internal ContentfulTypeThumbnails? TypeThumbnails { get; set; }
    internal IProjectionAuthoringGate? Authoring { get; set; }
    internal IProjectionWritesExtension? Writes { get; set; }
    internal IContentAccess? MountAccess { get; set; }

    /// <summary>
    /// Builds a registration over a held snapshot. Store validation runs before any document is
    /// parsed, so a mismatched store fails without projection work. No withheld predicate is
    /// passed, so references are filtered only against the ids present in the view itself. Nothing
    /// is owned and no scoped reads are attached.
    /// </summary>
    internal ContentfulAuthorizedContentRegistration Create(
        ContentfulAuthorizedContentView view,
        ContentStore sourceStore,
        ContentfulAuthorizedContentProjectionOptions projectionOptions)
    {
        ArgumentNullException.ThrowIfNull(view); ArgumentNullException.ThrowIfNull(sourceStore); ArgumentNullException.ThrowIfNull(projectionOptions);
        ValidateSource(view.Mount, sourceStore);
        ContentfulPersonView projection = Project(view, projectionOptions);

        return Register(
            new ContentfulAuthorizedRegistrationProvenance(
                projection.Mount, projection.AccessMode, projection.Subject.SubjectId,
                projection.CredentialIdentity, projection.LinkedCredentialId),
            projection.Snapshot, projection.SnapshotOptions, projection.RootName,
            sourceStore, owned: null, IssuedIds, scoped: null, AssetFiles, TypeThumbnails,
            Authoring, Writes, MountAccess);
    }

    /// <summary>Projects without registering. Snapshot options are resolved from the
    /// projection options; <c>withheld</c> (Entry/Asset per identity) is an optional
    /// precheck predicate for references that must be dropped.</summary>
    internal ContentfulPersonView Project(
        ContentfulAuthorizedContentView view,
        ContentfulAuthorizedContentProjectionOptions projectionOptions,
        Func<ContentfulResourceKind, string, bool>? withheld = null)
    {
        ArgumentNullException.ThrowIfNull(view); ArgumentNullException.ThrowIfNull(projectionOptions);
        // Each resource's envelope must carry the matching sys.type and an id equal to the
        // resource's own Id, or the whole projection fails.
        List<CdaContentType> contentTypes = Deserialize<CdaContentType>(view.ContentTypes, "ContentType");
        List<CdaEntry> entries = Deserialize<CdaEntry>(view.Entries, "Entry");
        List<CdaAsset> assets = Deserialize<CdaAsset>(view.Assets, "Asset");
        List<CdaLocale> locales = DeserializeLocales(view.Locales);
        // Entries are validated after the content types because each entry must name a type from
        // this same read.
        ValidateContentTypes(contentTypes); ValidateEntries(entries, contentTypes); ValidateAssets(assets);
        ContentfulOptions snapshotOptions = projectionOptions.ToSnapshotOptions(view.Mount);
        // Page types are decided by the snapshot's own rule under the resolved options, so the
        // parent-field check below uses the same notion of a page as the snapshot.
        HashSet<string> pageTypes = contentTypes.Where(type => ContentfulSpaceSnapshot.IsPageType(type, snapshotOptions))
            .Select(type => type.Sys.Id).ToHashSet(StringComparer.Ordinal);
        // Captured before filtering: page entries that had a parent field as read. Filtering can
        // delete that field when its link target is withheld or absent, and the comparison
        // afterwards finds exactly those entries.
        List<CdaEntry> cmaEntries = entries.Where(entry => pageTypes.Contains(entry.Sys.ContentType.Sys.Id)
            && entry.Fields.ContainsKey(projectionOptions.ParentField)).ToList();
        RemoveFilteredReferences(entries, assets, contentTypes, withheld);
        // For example, a page entry whose single-locale parent link points at an entry missing
        // from the view loses the field in RemoveFilteredReferences. It lands here and is marked
        // parent-unavailable, not treated as a root.
        List<string> missingParents = cmaEntries.Where(entry => !entry.Fields.ContainsKey(projectionOptions.ParentField))
            .Select(entry => entry.Sys.Id).ToList();
        // Editor interfaces are attached to the types before Build, so the snapshot is built from
        // the enriched types.
        EditorInterfacesOf(view).AttachTo(contentTypes);
        // Origin records management values, and the sweep start time. A service-grant read is
        // scoped to the service; every other access mode is scoped to the person.
        ContentfulSpaceSnapshot snapshot = ContentfulSpaceSnapshot.Build(
            contentTypes, entries, assets, locales, snapshotOptions, null,
            new ContentfulSnapshotOrigin(
                ContentfulValueSource.Management,
                view.AccessMode == ContentfulReadAccessMode.ServiceGrant
                    ? ContentfulSnapshotScope.Service
                    : ContentfulSnapshotScope.Person,
                view.SweepStartedUtc));
        foreach (string entryId in missingParents) snapshot.MarkParentUnavailable(ContentfulIds.Entry(entryId));
        // Publication state comes from the raw documents, because the deserialized entries do not
        // carry the CMA version fields. Documents without a numeric sys.version get no state.
        foreach (ContentfulAuthorizedViewResource resource in view.Entries)
        {
            CmaSysState? publication = PublicationOf(resource.Document);
            if (publication is not null
                && resource.Document.TryGetProperty("sys", out JsonElement sys)
                && sys.TryGetProperty("id", out JsonElement ackId)
                && ackId.GetString() is { Length: > 0 } ackIdentity)
                snapshot.SetPublicationState(ContentfulIds.Entry(ackIdentity), publication);
        }
        foreach (ContentfulAuthorizedViewResource resource in view.Assets)
        {
            CmaSysState? publication = PublicationOf(resource.Document);
            if (publication is not null
                && resource.Document.TryGetProperty("sys", out JsonElement sys)
                && sys.TryGetProperty("id", out JsonElement ackId)
                && ackId.GetString() is { Length: > 0 } ackIdentity)
                snapshot.SetPublicationState(ContentfulIds.Asset(ackIdentity), publication);
        }
        // Ids the snapshot issued are registered under the mount's store id only when an issuer is
        // configured.
        IssuedIds?.IssueAll(view.Mount.StoreId, snapshot.IssuedIds());

        return new ContentfulPersonView(
            view.Mount, view.AccessMode, view.Subject, view.CredentialIdentity,
            view.LinkedCredentialId, snapshot, snapshotOptions, projectionOptions.RootName);
    }

    /// <summary>
    /// Registers without a projected snapshot (held is null), so reads go through the scoped
    /// per-person reader. The caller's disposables are handed to the registration as owned. A null
    /// owned array is not rejected here.
    /// </summary>
    internal ContentfulAuthorizedContentRegistration RegisterScoped(
        ContentfulReadSession session, ContentStore sourceStore,
        ContentfulAuthorizedContentProjectionOptions projectionOptions,
        ContentfulScopedPersonReads scoped, IDisposable[] owned)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(sourceStore);
        ArgumentNullException.ThrowIfNull(projectionOptions);
        ArgumentNullException.ThrowIfNull(scoped);
        ValidateSource(session.Mount, sourceStore);
        return Register(
            new ContentfulAuthorizedRegistrationProvenance(
                session.Mount, session.AccessMode, session.Subject.SubjectId,
                session.CredentialIdentity, session.LinkedCredentialId),
            held: null, projectionOptions.ToSnapshotOptions(session.Mount),
            projectionOptions.RootName, sourceStore, owned, IssuedIds, scoped, AssetFiles,
            TypeThumbnails, Authoring, Writes, MountAccess);
    }

    /// <summary>
    /// Shared assembly for both paths. The lifetime object is shared by the projection, the
    /// contract faces and the access face.
    /// </summary>
    private static ContentfulAuthorizedContentRegistration Register(
        ContentfulAuthorizedRegistrationProvenance provenance,
        ContentfulSpaceSnapshot? held,
        ContentfulOptions snapshotOptions,
        string? rootName,
        ContentStore sourceStore,
        IDisposable[]? owned,
        ContentfulIssuedIds? issuedIds = null,
        ContentfulScopedPersonReads? scoped = null,
        ContentfulAssetFiles? assetFiles = null,
        ContentfulTypeThumbnails? typeThumbnails = null,
        IProjectionAuthoringGate? authoring = null,
        IProjectionWritesExtension? writes = null,
        IContentAccess? mountAccess = null)
    {
        ContentfulAuthorizedContentLifetime lifetime = new();
        ContentfulAuthorizedProjection projection = new(
            provenance, lifetime, held, snapshotOptions, rootName, sourceStore.Name,
            scoped) { TypeThumbnails = typeThumbnails };
        // The exposed store copies identity and provider from the source, but is writable only
        // when a writes extension is supplied.
        ContentStore neutralStore = new(
            sourceStore.Id, sourceStore.Name, sourceStore.ProviderName,
            canWrite: writes is not null);
        ContentStoreRegistration registration;
        // Fixed faces come first. Optional faces follow: authoring when a gate is set; either the
        // writes extension or the read-only thumbnail addresses, never both; and mount access when
        // given.
        registration = new ContentStoreRegistration(
            neutralStore, [projection, .. ContentfulAuthorizedContractFaces.Create(projection, lifetime, issuedIds, assetFiles, typeThumbnails), new ContentfulAuthorizedEntryQuery(projection), new ContentfulAuthorizedIntegrationDescription(projection), ContentfulRenderedMarkers.For(provenance.Mount.StoreId, issuedIds), ContentfulPlaces.Instance, ContentfulNativeIdentity.For(snapshotOptions.Region), ContentfulAuthorizedReadComposition.Over(projection, sourceStore.Id), .. authoring is null ? [] : new object[] { new ProjectionAuthoringExtension(provenance.Neutral, authoring) }, .. writes is null ? [] : new object[] { writes }, .. writes is null ? new object[] { new ContentfulAuthorizedThumbnailAddresses(projection) } : [], .. mountAccess is null ? [] : new object[] { new ContentfulProjectionAccess(provenance, lifetime, mountAccess) }]);
        // Provenance is bound to the finished registration before it is returned, so it can refer
        // back to what it describes.
        provenance.Bind(registration);
        return new ContentfulAuthorizedContentRegistration(registration, provenance, lifetime, owned, scoped);
    }

    /// <summary>
    /// Both checks use ordinal comparison, so a store id differing only in case, or a provider
    /// named "Contentful", is rejected.
    /// </summary>
    internal static void ValidateSource(ContentfulMountIdentity mount, ContentStore sourceStore)
    {
        ArgumentNullException.ThrowIfNull(mount); ArgumentNullException.ThrowIfNull(sourceStore);
        if (!StringComparer.Ordinal.Equals(sourceStore.Id, mount.StoreId))
            throw new InvalidOperationException("The authorized Contentful view does not match the source store.");
        if (!StringComparer.Ordinal.Equals(sourceStore.ProviderName, "contentful"))
            throw new InvalidOperationException("The source store is not owned by Contentful.");
    }

    /// <summary>
    /// Deserializes with Web defaults, which read camelCase and match property names
    /// case-insensitively. A literal JSON null yields a null item and is treated as malformed. A
    /// JsonException is wrapped as the dataset's malformed error, keeping the original as the inner
    /// exception.
    /// </summary>
    private static List<T> Deserialize<T>(ImmutableArray<ContentfulAuthorizedViewResource> resources,
        string expectedType)
    {
        List<T> items = new(resources.Length);
        foreach (ContentfulAuthorizedViewResource resource in resources)
        {
            ValidateEnvelope(resource, expectedType);
            try { items.Add(JsonSerializer.Deserialize<T>(resource.Document.GetRawText(), Json) ?? throw Malformed(expectedType)); }
            catch (JsonException exception) { throw Malformed(expectedType, exception); }
        }
        return items;
    }

    /// <summary>
    /// A null collection means the credential read nothing, which is reported as not read rather
    /// than as an empty read. An empty collection yields a read with zero interfaces.
    /// </summary>
    private static CmaEditorInterfaceRead EditorInterfacesOf(ContentfulAuthorizedContentView view)
    {
        if (view.EditorInterfaces is not { } resources)
            // The credential read no editor interfaces.
            return CmaEditorInterfaceRead.NotRead("the person's credential read none");
        List<CmaEditorInterface> items = new(resources.Length);
        foreach (ContentfulAuthorizedViewResource resource in resources)
        {
            CmaEditorInterface item;
            try
            {
                // A document that does not parse to a JSON object becomes null here and is
                // rejected by the check below.
                item = JsonNode.Parse(resource.Document.GetRawText()) is JsonObject document
                    ? CmaEditorInterface.FromDocument(document)!
                    : null!;
            }
            catch (JsonException exception) { throw Malformed("EditorInterface", exception); }
            // Each interface must belong to the content type named by its resource id, compared
            // ordinally.
            if (item is null || !StringComparer.Ordinal.Equals(item.ContentTypeId, resource.Id))
                throw Malformed("EditorInterface");
            items.Add(item);
        }
        return CmaEditorInterfaceRead.Read(items);
    }

    private static List<CdaLocale> DeserializeLocales(
        ImmutableArray<ContentfulAuthorizedViewResource> resources)
    {
        List<CdaLocale> locales = Deserialize<CdaLocale>(resources, "Locale");
        // A valid locale set is non-empty, with non-blank codes that are unique under ordinal
        // comparison, and exactly one default. Two defaults, or none, fail.
        if (locales.Count == 0 || locales.Any(locale => string.IsNullOrWhiteSpace(locale.Code))
            || locales.Select(locale => locale.Code).Distinct(StringComparer.Ordinal).Count() != locales.Count
            || locales.Count(locale => locale.Default) != 1)
            throw Malformed("Locale");
        return locales;
    }

    private static void ValidateContentTypes(IReadOnlyList<CdaContentType> contentTypes)
    {
        foreach (CdaContentType type in contentTypes)
        {
            // Field ids must be unique ignoring case, so a type declaring both "title" and "Title"
            // is rejected even though the ordinal checks elsewhere would tell them apart.
            if (string.IsNullOrWhiteSpace(type.Sys.Id) || string.IsNullOrWhiteSpace(type.Name)
                || type.Fields is null || type.Fields.Any(field => string.IsNullOrWhiteSpace(field.Id))
                || type.Fields.Select(field => field.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != type.Fields.Count)
                throw Malformed("ContentType");
            foreach (CdaContentTypeField field in type.Fields)
            {
                // Only the listed field types are accepted; any other type string rejects the
                // whole content type set.
                if (field.Type is not ("Symbol" or "Number" or "Object" or "Text" or "Date" or "Link"
                    or "RichText" or "Location" or "Integer" or "Boolean" or "Array"))
                    throw Malformed("ContentType");
                // Link fields carry their target kind directly and have no items; the kind must be
                // Entry or Asset.
                if (StringComparer.Ordinal.Equals(field.Type, "Link"))
                {
                    if (field.Items is not null) throw Malformed("ContentType");
                    RequireReferenceKind(field.LinkType, "ContentType");
                }
                else if (StringComparer.Ordinal.Equals(field.Type, "Array"))
                {
                    // Arrays carry items and no link type of their own. Items are either links to
                    // Entry or Asset, or plain symbols with no link type.
                    if (field.LinkType is not null || field.Items is null) throw Malformed("ContentType");
                    if (StringComparer.Ordinal.Equals(field.Items.Type, "Link"))
                        RequireReferenceKind(field.Items.LinkType, "ContentType");
                    else if (!StringComparer.Ordinal.Equals(field.Items.Type, "Symbol") || field.Items.LinkType is not null)
                        throw Malformed("ContentType");
                }
                else if (field.LinkType is not null || field.Items is not null)
                    throw Malformed("ContentType");
            }
        }
    }

    private static void ValidateEntries(IReadOnlyList<CdaEntry> entries,
        IReadOnlyList<CdaContentType> contentTypes)
    {
        // A single bad entry fails the whole set: blank id, null fields, a content-type reference
        // that is not an ordinal Link to ContentType, or a type id absent from the read.
        HashSet<string> knownTypes = contentTypes.Select(type => type.Sys.Id).ToHashSet(StringComparer.Ordinal);
        if (entries.Any(entry => string.IsNullOrWhiteSpace(entry.Sys.Id) || entry.Fields is null
            || string.IsNullOrWhiteSpace(entry.Sys.ContentType?.Sys.Id)
            || !StringComparer.Ordinal.Equals(entry.Sys.ContentType.Sys.Type, "Link")
            || !StringComparer.Ordinal.Equals(entry.Sys.ContentType.Sys.LinkType, "ContentType")
            || !knownTypes.Contains(entry.Sys.ContentType.Sys.Id)))
            throw Malformed("Entry");
    }

    private static void ValidateAssets(IReadOnlyList<CdaAsset> assets)
    {
        // Assets need only a non-blank id and a non-null field map here.
        if (assets.Any(asset => string.IsNullOrWhiteSpace(asset.Sys.Id) || asset.Fields is null))
            throw Malformed("Asset");
    }

    // Drops every link, link array item and rich-text embed whose target is not allowed:
    // absent from the read set, or withheld by the predicate when one is given. Rich text
    // is walked recursively; nodes of an unrecognized nodeType survive as authored.
    private static void RemoveFilteredReferences(IReadOnlyList<CdaEntry> entries,
        IReadOnlyList<CdaAsset> assets, IReadOnlyList<CdaContentType> contentTypes,
        Func<ContentfulResourceKind, string, bool>? withheld = null)
    {
        // Id sets are used only when no predicate is given. With a predicate, it alone decides,
        // and read-set membership is not consulted.
        HashSet<string> entryIds = entries.Select(entry => entry.Sys.Id).ToHashSet(StringComparer.Ordinal);
        HashSet<string> assetIds = assets.Select(asset => asset.Sys.Id).ToHashSet(StringComparer.Ordinal);
        Func<ReferenceKind, string, bool> allowed = withheld is null
            ? (kind, id) => (kind == ReferenceKind.Asset ? assetIds : entryIds).Contains(id)
            : (kind, id) => !withheld(kind == ReferenceKind.Asset ? ContentfulResourceKind.Asset : ContentfulResourceKind.Entry, id);
        // Duplicate content type ids make ToDictionary throw an ArgumentException here rather than
        // the malformed-dataset error.
        Dictionary<string, CdaContentType> typesById = contentTypes.ToDictionary(type => type.Sys.Id, StringComparer.Ordinal);
        foreach (CdaEntry entry in entries)
        {
            CdaContentType type = typesById[entry.Sys.ContentType.Sys.Id];
            // Only fields declared on the entry's type are visited; fields the type does not
            // declare stay untouched.
            foreach (CdaContentTypeField field in type.Fields)
            {
                if (!entry.Fields.TryGetValue(field.Id, out Dictionary<string, JsonElement>? values)) continue;
                // The locale keys are copied first because locales are removed from the same
                // dictionary inside the loop.
                foreach (string locale in values.Keys.ToArray())
                {
                    JsonElement value = values[locale];
                    if (StringComparer.Ordinal.Equals(field.Type, "Link"))
                    {
                        // A null link value is dropped like a disallowed one rather than kept.
                        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) { values.Remove(locale); continue; }
                        ReferenceKind kind = RequireReferenceKind(field.LinkType, "ContentType");
                        string id = RequireLinkId(value, kind, "Entry");
                        if (!allowed(kind, id)) values.Remove(locale);
                        continue;
                    }
                    // The array is rebuilt even when every item survives, and an array emptied by
                    // filtering is kept as an empty array, so the locale itself stays.
                    if (StringComparer.Ordinal.Equals(field.Type, "Array") && StringComparer.Ordinal.Equals(field.Items?.Type, "Link"))
                    {
                        ReferenceKind kind = RequireReferenceKind(field.Items.LinkType, "ContentType");
                        // A link array stored as anything other than a JSON array, or holding an
                        // item that is not a well-formed link of the declared kind, fails the
                        // whole entry set.
                        if (value.ValueKind is not JsonValueKind.Array) throw Malformed("Entry");
                        JsonArray retained = new();
                        foreach (JsonElement element in value.EnumerateArray())
                        {
                            string id = RequireLinkId(element, kind, "Entry");
                            if (allowed(kind, id)) retained.Add(JsonNode.Parse(element.GetRawText()));
                        }
                        values[locale] = JsonSerializer.SerializeToElement(retained);
                        continue;
                    }
                    if (StringComparer.Ordinal.Equals(field.Type, "RichText"))
                    {
                        // Rich text must be a JSON object whose root nodeType is "document". The
                        // tree is filtered in place, then written back as a fresh element.
                        if (JsonNode.Parse(value.GetRawText()) is not JsonObject richText
                            || !StringComparer.Ordinal.Equals(ReadString(richText["nodeType"]), "document"))
                            throw Malformed("RichText");
                        KeepAuthorizedRichTextNode(richText, allowed);
                        values[locale] = JsonSerializer.SerializeToElement<JsonNode>(richText);
                    }
                }
                // A field left with no locales is removed entirely. The parent-field check in
                // Project relies on this.
                if (values.Count == 0) entry.Fields.Remove(field.Id);
            }
        }
    }

    /// <summary>
    /// Returns false when the caller should remove this node. Filtering happens in place on the
    /// mutable tree.
    /// </summary>
    private static bool KeepAuthorizedRichTextNode(JsonNode node,
        Func<ReferenceKind, string, bool> allowed)
    {
        switch (node)
        {
            case JsonObject obj:
                string? nodeType = ReadString(obj["nodeType"]);
                ReferenceKind? kind = nodeType switch
                {
                    "embedded-entry-block" or "embedded-entry-inline" or "entry-hyperlink" => ReferenceKind.Entry,
                    "embedded-asset-block" or "asset-hyperlink" => ReferenceKind.Asset,
                    _ => null
                };
                // A target counts as present only when data is a JSON object with a "target" key.
                bool hasTarget = obj["data"] is JsonObject data && data.ContainsKey("target");
                if (nodeType is "embedded-resource-block" or "embedded-resource-inline" or "resource-hyperlink")
                {
                    // Resource-link nodes must be well formed (a ResourceLink sys with a non-empty
                    // linkType and urn) and are then always removed. A malformed one fails the
                    // whole rich-text value rather than being dropped.
                    if (!hasTarget || obj["data"] is not JsonObject resourceData || resourceData["target"] is not JsonObject target
                        || target["sys"] is not JsonObject systemFields
                        || !StringComparer.Ordinal.Equals(ReadString(systemFields["type"]), "ResourceLink")
                        || string.IsNullOrEmpty(ReadString(systemFields["linkType"]))
                        || string.IsNullOrEmpty(ReadString(systemFields["urn"])))
                        throw Malformed("RichText");
                    return false; // resource links are never carried
                }
                // Entry and asset nodes need a target that is a valid link of the matching kind. A
                // disallowed target removes the whole node, children included.
                if (kind.HasValue)
                {
                    if (!hasTarget || obj["data"] is not JsonObject requiredData
                        || requiredData["target"] is not JsonObject requiredTarget) throw Malformed("RichText");
                    string id = RequireLinkObject(requiredTarget, kind.Value, "RichText");
                    if (!allowed(kind.Value, id)) return false;
                }
                else if (hasTarget) throw Malformed("RichText");
                // Properties are copied before removal. Every child object or array is visited,
                // including data, so nested nodes are filtered too.
                foreach (KeyValuePair<string, JsonNode?> child in obj.ToArray())
                    if (child.Value is not null && !KeepAuthorizedRichTextNode(child.Value, allowed))
                        obj.Remove(child.Key);
                return true;
            case JsonArray array:
                // The walk runs backwards so that RemoveAt does not shift elements that have not
                // been visited yet.
                for (int index = array.Count - 1; index >= 0; index--)
                    if (array[index] is { } child && !KeepAuthorizedRichTextNode(child, allowed))
                        array.RemoveAt(index);
                return true;
            // Strings, numbers and other leaf values are always kept.
            default:
                return true;
        }
    }

    /// <summary>
    /// Converts the element to a mutable node so the same link check serves field values and
    /// rich-text targets.
    /// </summary>
    private static string RequireLinkId(JsonElement value, ReferenceKind kind, string source)
    {
        if (value.ValueKind is not JsonValueKind.Object) throw Malformed(source);
        return RequireLinkObject(JsonNode.Parse(value.GetRawText()) as JsonObject ?? throw Malformed(source), kind, source);
    }

    private static string RequireLinkObject(JsonObject value, ReferenceKind kind, string source)
    {
        // The link type is compared with the enum name, so ReferenceKind's member names must stay
        // exactly "Entry" and "Asset".
        if (value["sys"] is not JsonObject sys
            || !StringComparer.Ordinal.Equals(ReadString(sys["type"]), "Link")
            || !StringComparer.Ordinal.Equals(ReadString(sys["linkType"]), kind.ToString())
            || ReadString(sys["id"]) is not { } id || string.IsNullOrWhiteSpace(id))
            throw Malformed(source);
        return id;
    }

    private static ReferenceKind RequireReferenceKind(string? linkType, string source)
        => linkType switch
        {
            "Entry" => ReferenceKind.Entry,
            "Asset" => ReferenceKind.Asset,
            _ => throw Malformed(source)
        };
    /// <summary>
    /// Yields text only for string values. Numbers, objects and a missing node all give null, which
    /// the callers treat as absent.
    /// </summary>
    private static string? ReadString(JsonNode? node) => node is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    private static void ValidateEnvelope(ContentfulAuthorizedViewResource resource,
        string expectedType)
    {
        // An id must be a JSON string equal to the resource's Id, and the type a JSON string equal
        // to the expected kind, such as "Entry". A numeric id fails.
        if (!resource.Document.TryGetProperty("sys", out JsonElement sys) || sys.ValueKind is not JsonValueKind.Object
            || !sys.TryGetProperty("id", out JsonElement id) || id.ValueKind is not JsonValueKind.String
            || !StringComparer.Ordinal.Equals(id.GetString(), resource.Id)
            || !sys.TryGetProperty("type", out JsonElement type) || type.ValueKind is not JsonValueKind.String
            || !StringComparer.Ordinal.Equals(type.GetString(), expectedType))
            throw Malformed(expectedType);
    }

    private static InvalidOperationException Malformed(string kind, Exception? inner = null)
        => new($"The authorized Contentful {kind} dataset is malformed or incomplete.", inner);

    /// <summary>
    /// Returns null when there is no numeric sys.version, so such documents get no publication
    /// state. An unparseable publishedAt becomes null instead of failing.
    /// </summary>
    private static CmaSysState? PublicationOf(JsonElement document)
    {
        if (document.ValueKind != JsonValueKind.Object || !document.TryGetProperty("sys", out JsonElement sys)
            || !sys.TryGetProperty("version", out JsonElement version) || version.ValueKind != JsonValueKind.Number)
            return null;
        DateTimeOffset? publishedAt = sys.TryGetProperty("publishedAt", out JsonElement p)
            && p.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(p.GetString(), out DateTimeOffset when) ? when : null;
        // GetInt32 throws when a version is numeric but not a whole number within Int32 range, for
        // example 1.5.
        return new CmaSysState(version.GetInt32(), ReadOptionalInt(sys, "publishedVersion"), publishedAt, ReadOptionalInt(sys, "archivedVersion"));
    }

    /// <summary>
    /// A missing or non-numeric property gives null, but a numeric value outside Int32 throws.
    /// </summary>
    internal static int? ReadOptionalInt(JsonElement sys, string name)
        => sys.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;

    /// <summary>
    /// Shared Web-default options, used for every typed deserialization in this class.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private enum ReferenceKind { Entry, Asset }
}
