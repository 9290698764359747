namespace Ixrovik.Contentful;

using System.Net;
using System.Text.Json.Nodes;

using Microsoft.Extensions.Logging;

using Ixrovik.Content;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Preview;

public sealed partial class ContentfulItemProvider : IContentfulMediaUploadStatement, IContentfulPublishingStatement, IDisposable, IContentfulHierarchyReadStatement, IContentfulHierarchyWriteStatement, IContentfulCreationStatement, IContentfulLocalesStatement, IContentfulLayoutReadStatement, IContentfulLayoutWriteStatement, IContentfulCurrentEntries
{
  public ContentfulTypeThumbnails TypeThumbnails { get; }

  /// <summary>
  /// Adds the blocks the planned pages own to the set that will be deleted.
  /// A block already seen is skipped and an archived one is left out. A
  /// published block is kept and reported, since deleting it would take it
  /// off the published site. Any other block goes only when every entry that
  /// links to it is deleted as well; a block still used elsewhere is kept
  /// and reported. A block this store has not loaded is admitted first when
  /// that is allowed.
  /// </summary>
  private async Task PlanOwnedBlocksAsync(
    ContentfulSpaceSnapshot snapshot,
    List<ContentfulSubtreeEntry> planned,
    IReadOnlyList<(ContentfulSubtreeEntry Page, CmaEntryResource Block)> owned,
    HashSet<string> seen,
    ICmaChildEntryGateway children,
    CmaCallContext context,
    CancellationToken cancellationToken,
    bool admitUnloaded,
    ICollection<string> kept)
  {
    if (owned.Count == 0)
    {
      return;
    }

    // Each candidate carries its linking entries, fetched once here so the closing loop below
    // makes no further calls.
    var candidates = new List<(ContentfulSubtreeEntry Page, CmaEntryResource Block, IReadOnlyList<CmaEntryResource> Users)>();
    foreach (var (page, block) in owned)
    {
      // One plan per entry: a block reached through a second page is skipped.
      if (!seen.Add(block.Id))
      {
        continue;
      }

      // An archived block is left out of the plan.
      if (block.Entry.SysState?.ArchivedVersion is null)
      {
        // A published block is kept and reported rather than deleted.
        if (block.Entry.SysState?.PublishedVersion is not null)
        {
          kept?.Add("'" + EntryNameOf(snapshot, block) + "' belongs to '" + page.Name + "' but is published, so it was kept (deleting it would take it off the published site).");
          continue;
        }

        // Linking entries are fetched only for blocks that are neither archived nor published, so
        // only those can ever be planned.
        candidates.Add((page, block, await children.GetEntriesLinkingToAsync(block.Id, cancellationToken, context).ConfigureAwait(false)));
      }
    }

    // The deletion set is closed: a block with a user outside the set is
    // dropped from it, and dropping it may in turn keep another block it uses.
    var deleting = planned.Select(entry => entry.EntryId).Concat(candidates.Select(candidate => candidate.Block.Id)).ToHashSet(StringComparer.Ordinal);
    var closing = true;

    // Removing one block can leave another block whose only users included it, so the sweep
    // repeats until a full pass removes nothing. Example: A is used by B, and B by a page outside
    // the set; the first pass drops B, and a later pass drops A.
    while (closing)
    {
      closing = false;
      // ToList takes a copy, because the loop removes ids from the set that the Where filter
      // reads.
      foreach (var (_, block, users) in candidates.Where(candidate => deleting.Contains(candidate.Block.Id)).ToList())
      {
        // The block goes only when its last user goes.
        if (users.All(user => deleting.Contains(user.Id)))
        {
          continue;
        }

        deleting.Remove(block.Id);
        closing = true;
      }
    }

    if (kept is not null)
    {
      foreach (var (page, block, users) in candidates.Where(candidate => !deleting.Contains(candidate.Block.Id)))
      {
        // The fixpoint loop removed this block only because some user was outside the set, so
        // First never comes up empty here; ordering by id makes the reported user stable from run
        // to run.
        var other = users.Where(user => !deleting.Contains(user.Id)).OrderBy(user => user.Id, StringComparer.Ordinal).First();
        kept.Add("'" + EntryNameOf(snapshot, block) + "' belongs to '" + page.Name + "' but is also used by '" + EntryNameOf(snapshot, other) + "', so it was kept.");
      }
    }

    // Each block left in the set is planned; one this store has not loaded
    // is admitted first when that is allowed.
    foreach (var (page, block, _) in candidates.Where(candidate => deleting.Contains(candidate.Block.Id)))
    {
      // The limit is checked before each add, so a plan never grows past MaxSubtreeEntries; the
      // message counts one less than the limit, leaving out the root in planned[0].
      if (planned.Count >= MaxSubtreeEntries)
      {
        throw new ContentOperationRefusedException(
          ContentOperationRefusalReason.Unknown,
          "'" + planned[0].Name + "' and its own blocks are more than " + (MaxSubtreeEntries - 1) + " entries; delete them in smaller parts. Nothing was deleted.");
      }

      var itemId = ContentfulIds.Entry(block.Id);
      var typeId = TypeIdOf(block.Entry);
      var node = snapshot.GetNode(itemId);
      // A node without an EntrySysId counts as unloaded, the same test the admit methods use
      // before adding a node.
      var known = node is not null && node.EntrySysId is not null;
      // When admitting is not allowed, an unloaded block is still planned, under a name worked out
      // from its own fields.
      var hydrated = admitUnloaded && !known ? AdmitUnloadedBlock(snapshot, itemId, block.Id, typeId, block.Entry) : null;
      // Blocks sit one level below the page that owns them, and their Order is their position in
      // the plan.
      planned.Add(new ContentfulSubtreeEntry(itemId, block.Id, (known ? node : hydrated)?.Name ?? EntryNameOf(snapshot, typeId, block.Entry), page.Depth + 1, planned.Count, block.Entry, true));
    }
  }

  /// <summary>
  /// Takes in a block the links query reported but this store's projection
  /// does not hold. Refused when the block's content type is not one this
  /// editor binds, since it could not be backed up. The block is filed under
  /// its type's blocks folder.
  /// </summary>
  private ContentfulSpaceSnapshot.Node AdmitUnloadedBlock(ContentfulSpaceSnapshot snapshot, Guid itemId, string entryId, string typeId, CmaEntry pair)
  {
    if (string.IsNullOrEmpty(typeId) || snapshot.GetContentType(typeId) is not CdaContentType type)
    {
      throw new ContentOperationRefusedException(
        ContentOperationRefusalReason.Unknown,
        "A block of the page is of a content type this editor does not bind, so it cannot be backed up. Nothing was deleted.");
    }

    var name = EntryNameOf(snapshot, typeId, pair);
    MutateProjection(() =>
    {
      // The node is added only when none holding an entry exists yet; the entry's values are
      // applied either way, so a partial node is filled in rather than duplicated.
      if (snapshot.GetNode(itemId) is not { EntrySysId: not null })
      {
        snapshot.AddEntryNode(itemId, name, ContentfulIds.Template(typeId), snapshot.EnsureBlocksFolder(type).Id, entryId, pair.UpdatedAt);
      }

      // The fields are deep-cloned so the projection keeps no nodes that are shared with the
      // gateway's entry.
      snapshot.ApplyAcknowledgedEntry(itemId, pair, (JsonObject)pair.Fields.DeepClone());
    });

    // The node was added or already present inside MutateProjection just above, so the lookup is
    // expected to find it.
    return snapshot.GetNode(itemId)!;
  }

  /// <summary>
  /// Takes in a child of an entry being deleted that this store's projection
  /// does not hold, from the entry the children query returned. Refused when
  /// the entry is archived or its content type is not one this editor binds;
  /// otherwise it is added beneath the parent.
  /// </summary>
  private ContentfulSpaceSnapshot.Node AdmitUnloadedChild(ContentfulSpaceSnapshot snapshot, Guid itemId, string entryId, ContentfulSubtreeEntry parent, CmaEntry pair)
  {
    var typeId = TypeIdOf(pair);
    var name = EntryNameOf(snapshot, typeId, pair);

    // The archived version is read from the parsed sys state and, when that is absent, from the
    // raw sys document.
    if ((pair.SysState?.ArchivedVersion ?? ResourceValue<int?>(pair.SourceDocument?["sys"], "archivedVersion")) is not null)
    {
      throw new ContentOperationRefusedException(
        ContentOperationRefusalReason.Unknown,
        "'" + name + "' names '" + parent.Name + "' as its parent, but it is archived; unarchive or move it, then delete again. Nothing was deleted.");
    }

    if (string.IsNullOrEmpty(typeId) || snapshot.GetContentType(typeId) is null)
    {
      throw new ContentOperationRefusedException(
        ContentOperationRefusalReason.Unknown,
        "'" + name + "' names '" + parent.Name + "' as its parent, but its content type is not one this editor binds, so it cannot be backed up. Nothing was deleted.");
    }

    MutateProjection(() =>
    {
      if (snapshot.GetNode(itemId) is not { EntrySysId: not null })
      {
        snapshot.AddEntryNode(itemId, name, ContentfulIds.Template(typeId), parent.ItemId, entryId, pair.UpdatedAt);
      }

      snapshot.ApplyAcknowledgedEntry(itemId, pair, (JsonObject)pair.Fields.DeepClone());
    });

    this._logger.LogInformation("Contentful subtree delete: entry {Entry} below {Parent} was not in this store's projection yet; taken in from the children query's answer.", entryId, parent.EntryId);

    // A missing node at this point is refused instead of being handed back as null to the caller.
    return snapshot.GetNode(itemId) ?? throw new ContentOperationRefusedException(
      ContentOperationRefusalReason.Unknown,
      "'" + name + "' names '" + parent.Name + "' as its parent, but this editor could not take it in. Nothing was deleted.");
  }

  /// <summary>
  /// Whether any entry below the root has a draft-only capture, that is a
  /// draft with no published version. Without a gateway that can list
  /// children there is nothing to check.
  /// </summary>
  internal async Task<bool> SubtreeHasDraftOnlyCaptureAsync(
    ActingSubject actor,
    ContentfulSpaceSnapshot snapshot,
    ContentfulSpaceSnapshot.Node root,
    CmaEntry rootPair,
    CmaCallContext context,
    CancellationToken cancellationToken)
  {
    if (this._gateway is not ICmaChildEntryGateway children)
    {
      return false;
    }

    // The root is left out of this check; nothing is admitted and no partial results are reported,
    // so this check never changes the projection.
    var entries = await this.EnumerateSubtreeAsync(actor, snapshot, root, rootPair, children, context, cancellationToken, admitUnloaded: false, keptBlocks: null).ConfigureAwait(false);
    foreach (var unit in entries.Skip(1))
    {
      var type = TypeIdOf(unit.Pair);

      // The first draft-only capture ends the walk, so later entries are not captured.
      var capture = await ContentfulPublishedCapture.CaptureAsync(this._gateway, unit.EntryId, type, unit.Pair, context, cancellationToken).ConfigureAwait(false);
      if (capture.State == ContentfulRestoreState.DraftOnly)
      {
        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// Refuses the delete when an entry outside the planned set still links to
  /// a planned one, naming the first such entry.
  /// </summary>
  private void RefuseStillLinked(
    ContentfulSpaceSnapshot snapshot,
    IReadOnlyList<ContentfulSubtreeEntry> planned,
    IEnumerable<(ContentfulSubtreeEntry Page, CmaEntryResource Block)> users)
  {
    var deleting = planned.Select(entry => entry.EntryId).ToHashSet(StringComparer.Ordinal);
    var link = users
      .Where(use => !deleting.Contains(use.Block.Id))
      .OrderBy(use => use.Page.Order)
      .ThenBy(use => use.Block.Id, StringComparer.Ordinal)
      .FirstOrDefault();
    // FirstOrDefault on a value tuple returns default, whose Block is null, when no user lies
    // outside the set.
    if (link.Block is null)
    {
      return;
    }

    throw new ContentOperationRefusedException(
      ContentOperationRefusalReason.Unknown,
      "'" + link.Page.Name + "' is still linked by '" + EntryNameOf(snapshot, link.Block) + "'; deleting it would leave that entry linking content that no longer exists. Take it off the page (remove the component, which deletes the page's own block with it) or remove the link first. Nothing was deleted.");
  }

  /// <summary>
  /// Whether <paramref name="entry"/> links to <paramref name="targetEntryId"/>
  /// through any field other than its parent and owner fields.
  /// </summary>
  private bool UsesThroughContent(CmaEntry entry, string targetEntryId) => entry.Fields.Any(field =>
    !string.Equals(field.Key, this._options.ParentField, StringComparison.Ordinal)
      && !string.Equals(field.Key, this._options.OwnerField, StringComparison.Ordinal)
      && LinksEntry(field.Value, targetEntryId));

  /// <summary>
  /// Searches any depth of arrays and objects for an Entry link with the given id; a matching link
  /// object is not searched further.
  /// </summary>
  private static bool LinksEntry(JsonNode? node, string entryId) => node switch
  {
    JsonArray array => array.Any(item => LinksEntry(item, entryId)),
    JsonObject obj when obj["sys"] is JsonObject sys
      && string.Equals(ResourceValue<string>(sys, "type"), "Link", StringComparison.Ordinal)
      && string.Equals(ResourceValue<string>(sys, "linkType"), "Entry", StringComparison.Ordinal)
      && string.Equals(ResourceValue<string>(sys, "id"), entryId, StringComparison.Ordinal) => true,
    JsonObject obj => obj.Any(property => LinksEntry(property.Value, entryId)),
    _ => false
  };

  /// <summary>
  /// Results are sorted by id so children come out in a stable order.
  /// </summary>
  private IReadOnlyList<CmaEntryResource> ChildrenOf(IReadOnlyList<CmaEntryResource> linking, string parentEntryId, ISet<string> excluded) => linking
    .Where(resource => !excluded.Contains(resource.Id) && NamesParent(resource.Entry, parentEntryId))
    .OrderBy(resource => resource.Id, StringComparer.Ordinal)
    .ToArray();

  /// <summary>
  /// A child matches when the parent link in any locale points at the given entry.
  /// </summary>
  private bool NamesParent(CmaEntry entry, string parentEntryId) => entry.Fields[this._options.ParentField] is JsonObject parent && parent.Any(locale =>
    string.Equals(ResourceValue<string>(locale.Value, "sys", "id"), parentEntryId, StringComparison.Ordinal)
      && string.Equals(ResourceValue<string>(locale.Value, "sys", "linkType"), "Entry", StringComparison.Ordinal));

  /// <summary>
  /// Reads an entry, or null when it does not exist or, where linked user
  /// attribution is required, this token may not read it.
  /// </summary>
  private async Task<CmaEntry?> TryReadVisibleAsync(string entryId, CmaCallContext context, CancellationToken cancellationToken)
  {
    try
    {
      return await this._gateway.GetEntryAsync(entryId, cancellationToken, context).ConfigureAwait(false);
    }
    catch (HttpRequestException error) when (error.StatusCode == HttpStatusCode.NotFound)
    {
      return null;
    }
    catch (CmaForbiddenException) when (this._options.RequiresLinkedUserAttribution)
    {
      return null;
    }
  }

  private static void RequireSameIncarnation(CmaEntry backedUp, CmaEntry current)
  {
    // Any difference in incarnation between the backup and the current entry is treated as the
    // entry holding newer edits.
    if (!string.Equals(ContentfulRevision.Incarnation(backedUp), ContentfulRevision.Incarnation(current), StringComparison.Ordinal))
    {
      throw new ContentRevisionConflictException(null, ContentRevisionConflictKind.WouldDiscard, null);
    }
  }

  private static ContentEditCoordinate CoordinateOf(ContentEditCoordinate root, Guid itemId) =>
    itemId == root.Item.ItemId ? root : new ContentEditCoordinate(new ContentItemAddress(root.Item.StoreId, itemId), root.Locale, 0);

  /// <summary>
  /// An entry with no content type id yields an empty string, which callers treat as an unknown
  /// type.
  /// </summary>
  private static string TypeIdOf(CmaEntry pair) => ResourceValue<string>(pair.SourceDocument?["sys"], "contentType", "sys", "id") ?? "";

  private string EntryNameOf(ContentfulSpaceSnapshot snapshot, CmaEntryResource resource)
  {
    // A node this store holds carries the name to show.
    if (snapshot.GetNode(ContentfulIds.Entry(resource.Id)) is { EntrySysId: not null } known)
    {
      return known.Name;
    }

    return this.EntryNameOf(snapshot, resource.ContentTypeId, resource.Entry);
  }

  private string EntryNameOf(ContentfulSpaceSnapshot snapshot, string typeId, CmaEntry pair)
  {
    // The type's name fields, or the configured ones when the type is
    // unknown; the first non-blank value in the default locale names the entry.
    var type = string.IsNullOrEmpty(typeId) ? null : snapshot.GetContentTypeForTemplate(ContentfulIds.Template(typeId));
    // Hidden name fields are skipped when the type is known; when it is unknown, the configured
    // fields are used as they are.
    var fields = type is null ? this._options.NameFields : ContentfulNameRole.ReadFrom(type, this._options.NameFields).Where(field => !ContentfulNameRole.IsHidden(type, field));

    foreach (var field in fields)
    {
      if (pair.Fields[field] is JsonObject localized
        && ResourceValue<string>(localized, snapshot.DefaultLocale) is { Length: > 0 } name
        && !string.IsNullOrWhiteSpace(name))
      {
        return name;
      }
    }

    return "An untitled entry";
  }

  private static string Describe(Exception error) => error switch
  {
    CmaForbiddenException => "the Contentful role may not do this",
    CmaUnauthorizedException => "the Contentful credential was rejected",
    CmaRateLimitException => "Contentful's rate limit was reached",
    OperationCanceledException or TimeoutException => "the request was not answered; review it before acting on it",
    HttpRequestException { StatusCode: { } status } => "Contentful answered " + (int)status,
    _ => "the space did not complete it"
  };
}
