/*
 * Reads the live state of a Contentful entry or asset so outside edits can be compared with what
 * was last seen, and removes a placed block through a conditional recycle delete. It also gathers
 * which candidate slugs are already taken next to a parent, and unpublishes an asset while
 * reporting its version numbers. The cached space snapshot, the CMA gateway and the provider
 * options are shared by these members, and each CMA call carries a call context naming the acting
 * subject.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Contracts;
using Ixrovik.Contentful.Preview;
using Ixrovik.Content;
using Ixrovik.Contentful.Reader;
using Ixrovik.Contentful.Webhooks;
using Ixrovik.Extensions.Changes;
using Ixrovik.Contentful.ReadAuthority;
using Ixrovik.Integrations.Kit;

namespace Ixrovik.Contentful;

public sealed partial class ContentfulItemProvider : IContentfulCreationStatement,
    IContentfulPublishingStatement, IContentfulHierarchyReadStatement,
    IContentfulHierarchyWriteStatement, IContentfulLayoutReadStatement,
    IContentfulLayoutWriteStatement, IContentfulLocalesStatement,
    IContentfulMediaUploadStatement, IContentfulCurrentEntries, IDisposable
{
    internal delegate int ContentfulPlannedUnlinks(string referrerEntryId, Guid block, JsonObject referrerFields);

    /// <inheritdoc/>
    public async Task<OutsideChangeDetails?> FetchCurrentAsync(
        ActingSubject? person, string resourceKind, string nativeId, CancellationToken cancellationToken)
    {
        // The field is read once, so the null check and the calls below use the same gateway.
        var gateway = _gateway;
        if (gateway is null || _disposed)
        {
            // With no gateway, or once disposed, the caller gets no details instead of an
            // exception.
            return null;
        }

        CmaCallContext? callContext = null;
        if (_options.RequiresLinkedUserAttribution)
        {
            // When attribution to a linked user is required, only a person may read; a null or
            // system actor gets null.
            if (person is not { Kind: ActingSubjectKind.Person })
            {
                return null;
            }

            callContext = CmaCallContext.PersonOnly(person);
        }
        else
        {
            // Without that requirement, a missing actor is replaced by a system subject labelled
            // "outside edits".
            callContext = new CmaCallContext(
                person ?? new ActingSubject(ActingSubjectKind.System, null, "outside edits"));
        }

        try
        {
            if (string.Equals(resourceKind, "entry", StringComparison.Ordinal))
            {
                var entry = await gateway.GetEntryAsync(nativeId, cancellationToken, callContext).ConfigureAwait(false);
                // An archived entry is reported as gone, the same as a 404.
                if (entry.SysState?.ArchivedVersion is not null)
                {
                    return OutsideChangeDetails.GoneResource;
                }

                // The content type id comes from the raw sys document; a missing step yields null,
                // and the lookup then finds no content type.
                var contentTypeNativeId = entry.SourceDocument?["sys"]?["contentType"]?["sys"]?["id"]?.GetValue<string>();
                var contentType = _snapshot?.GetContentType(contentTypeNativeId);
                var fieldNames = FieldsOf(contentType, contentTypeNativeId);
                var displayField = contentType?.DisplayField;
                var defaultLocale = _snapshot?.DefaultLocale;
                // This value is derived only when both the display field and the default locale
                // are non-empty; otherwise it stays null.
                var updatedBy = displayField is { Length: > 0 } && defaultLocale is { Length: > 0 }
                    ? ContentfulOwnSaves.Stored(entry.Fields, displayField, defaultLocale)
                    : null;

                return new OutsideChangeDetails(ContentfulRevisions.Of(entry.Version), UpdatedByOf(entry.SourceDocument), ContentfulObservedValues.Of(entry.Fields), fieldNames, updatedBy);
            }

            if (string.Equals(resourceKind, "asset", StringComparison.Ordinal))
            {
                var asset = await gateway.GetAssetAsync(nativeId, cancellationToken, callContext).ConfigureAwait(false);
                if (asset.SysState?.ArchivedVersion is not null)
                {
                    return OutsideChangeDetails.GoneResource;
                }

                // Assets carry no updater and no display value, and their field names come from
                // the fixed asset text type.
                return new OutsideChangeDetails(
                    ContentfulRevisions.Of(asset.Version), null,
                    ContentfulObservedValues.Of(asset.Fields),
                    FieldsOf(ContentfulAssetFields.TextType, "contentful:asset"),
                    null);
            }

            // Kinds are matched case-sensitively, so "Entry" or any other kind returns null.
            return null;
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
            // A 404 from either read counts as gone; other HTTP failures propagate to the caller.
            return OutsideChangeDetails.GoneResource;
        }
    }

    /// <summary>
    /// Deletes in recycle mode, conditioned on the block's known revision, and returns the root
    /// backup that the delete produced.
    /// </summary>
    internal async Task<ContentRootBackup> RemovePlacedBlockAsync(ContentfulPlacedBlock block, ActingSubject? actor, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(block);

        var receipt = await DeleteAsync(
            actor,
            new ContentConditionalDeleteRequest(block.Coordinate, block.Revision, ContentDeleteMode.Recycle, true),
            cancellationToken).ConfigureAwait(false);

        // A null receipt, an unconfirmed deletion or a missing backup are all reported as the same
        // unavailable-write error.
        if (receipt is null || !(receipt.WriteReceipt?.Deleted ?? false) || receipt.RootBackup is null)
        {
            throw new ContentWriteUnavailableException("The space did not confirm the removal of '" + block.Name + "'.", null);
        }

        return receipt.RootBackup;
    }

    /// <summary>
    /// Returns the candidate slugs already in use for the given locale, compared
    /// case-insensitively, using the snapshot and, when only part of the space is read, live
    /// queries.
    /// </summary>
    private async Task<HashSet<string>> CollectSiblingSlugsAsync(CdaContentType type, string slugField, ContentfulSpaceSnapshot snapshot, ContentfulSpaceSnapshot.Node parent, string locale, IReadOnlyList<string> candidates, ActingSubject? actor, CancellationToken cancellationToken)
    {
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The cache first: entries of the type and the parent's children.
        foreach (var id in snapshot.GetEntryIdsOfType(type.Sys.Id).Concat(parent.Children).Distinct())
        {
            // Only string values in the requested locale that match a candidate are recorded.
            if (snapshot.ValuesOf(id)?.Fields is { } indexed && indexed.TryGetValue(slugField, locale, out var value) &&
                value.ValueKind == JsonValueKind.String && value.GetString() is { } slug &&
                candidates.Contains(slug, StringComparer.OrdinalIgnoreCase))
            {
                taken.Add(slug);
            }
        }

        // A site that reads only part of the space also lists the siblings through its own reads;
        // a site reading the whole space keeps the cache's count.
        if (!HoldsWholeSpace && MountReads(actor, out var reads) is not null && reads is not null)
        {
            // The first query finds entries of the same type whose slug in this locale is any of
            // the candidates.
            var queries = new List<ContentfulQuery>
            {
                ContentfulQuery.Entries(type.Sys.Id) with
                {
                    Filters = ImmutableArray.Create(ContentfulFieldFilter.AnyOf(slugField, locale, candidates))
                }
            };

            // Every content type with a link or array field adds a query limited to children of
            // this parent, or to entries with no parent field when the parent has no entry id.
            foreach (var siblingType in snapshot.ContentTypes.Where(candidateType => candidateType.Fields.Any(field => string.Equals(field.Type, CdaFieldTypes.Link, StringComparison.Ordinal) || string.Equals(field.Type, CdaFieldTypes.Array, StringComparison.Ordinal))))
            {
                queries.Add(ContentfulQuery.Entries(siblingType.Sys.Id) with
                {
                    Filters = ImmutableArray.Create(
                        parent.EntrySysId is { } parentId
                            ? ContentfulFieldFilter.Link(_options.ParentField, snapshot.DefaultLocale, parentId)
                            : ContentfulFieldFilter.Absent(_options.ParentField, snapshot.DefaultLocale),
                        ContentfulFieldFilter.AnyOf(slugField, locale, candidates))
                });
            }

            foreach (var query in queries)
            {
                // Each query is listed through its own call, and the rows of all queries are
                // merged into the same set.
                var answer = await reads.ListAsync(_ => new[] { query }, ContentfulListingPaging.Offset, candidates.Count, null, 0, cancellationToken).ConfigureAwait(false);
                foreach (var row in answer.Rows)
                {
                    // The slug is read off the raw fields map in the requested locale.
                    if (row.Document["fields"]?[slugField]?[locale] is JsonValue { } candidate && candidate.TryGetValue<string>(out var slug))
                    {
                        // Rows are added without rechecking the candidates, because the AnyOf
                        // filter already limited them.
                        taken.Add(slug);
                    }
                }
            }
        }

        return taken;
    }

    /// <summary>
    /// Throws if the asset is gone, and returns the state with null versions if it is not
    /// published. Otherwise it unpublishes at the current version: with version 7, an unpublish
    /// answering 8 gives (state, 7, 8, 7).
    /// </summary>
    private async Task<(CmaSysState State, int? PreviousPublishedVersion, int? UnpublishedVersion, int? DraftVersion)> ArchiveAssetAsync(string sysId, CancellationToken ct, CmaCallContext context)
    {
        var state = await _gateway.GetAssetStateAsync(sysId, ct, context)
            ?? throw new InvalidOperationException("Contentful asset " + sysId + " no longer exists.");
        if (state.PublishedVersion is null)
        {
            return (state, null, null, null);
        }

        var unpublished = await _gateway.UnpublishAssetAsync(sysId, state.Version, ct, context);
        // When the answer has no sys state, a minimal one is built from its version alone.
        return (unpublished.SysState ?? new CmaSysState(unpublished.Version, null, null, null), unpublished.Version - 1, unpublished.Version, state.Version);
    }
}
