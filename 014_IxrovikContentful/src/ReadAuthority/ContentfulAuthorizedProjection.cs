namespace Ixrovik.Contentful.ReadAuthority;

using Ixrovik.Content;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Contracts;
using Ixrovik.Contentful.Reader;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations;
using Ixrovik.Thumbnails;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

  /// <summary>
 /// One person's linked Contentful authority, rendered as a read-only
 /// projection over either a handed-in snapshot or the request's scoped reads.
 /// </summary>
 internal sealed class ContentfulAuthorizedProjection :
  IContentfulHierarchyReadStatement,
  IContentfulLocalesStatement,
  IContentfulLayoutReadStatement
 {
  private readonly ContentfulAuthorizedContentLifetime _lifetime;

  /// <summary>
  /// The compiled snapshot, when this projection reads handed-in documents.
  /// </summary>
  /// <remarks>
  /// Exactly one of this and <see cref="Scoped"/> is held.
  /// </remarks>
  private readonly ContentfulSpaceSnapshot _held;
  private readonly string _rootName;
  private readonly string _displayName;

  /// <summary>
  /// The compiled snapshot a handed-in projection reads — or NULL when it
  /// does not hold one.
  /// </summary>
  internal ContentfulSpaceSnapshot HeldSnapshot => _held;

  /// <summary>
  /// The request's scoped reads — or NULL when this projection reads handed-in
  /// documents.
  /// </summary>
  internal ContentfulScopedPersonReads Scoped
  {
   get;
  }

  /// <summary>
  /// The compiled snapshot that holds the given items: the held snapshot, or
  /// the scoped reads' view after they were ensured.
  /// </summary>
  internal ContentfulSpaceSnapshot PointSnapshot(System.Collections.Generic.IReadOnlyCollection<System.Guid> itemIds)
  {
   var held = _held;

   if (held != null)
   {
    return held;
   }

   Scoped.Ensure(itemIds);

   return Scoped.View().Snapshot;
  }

  /// <summary>
  /// The compiled snapshot that covers the given page: the held snapshot, or
  /// the scoped reads' view after they were widened to cover it.
  /// </summary>
  internal ContentfulSpaceSnapshot CoveredSnapshot(System.Guid pageId)
  {
   var held = _held;

   if (held != null)
   {
    return held;
   }

   Scoped.EnsureCovered(pageId);

   return Scoped.View().Snapshot;
  }

  internal ContentfulOptions ProjectionOptions
  {
   get;
  }

  internal IDisposable EnterRead()
  {
   return _lifetime.Enter();
  }

  /// <summary>
  /// The space's structure-view thumbnails — or NULL when none are wired.
  /// </summary>
  internal ContentfulTypeThumbnails TypeThumbnails
  {
   get;
   init;
  }

  /// <summary>
  /// The structure-view thumbnail ADDRESSES of the named content types.
  /// </summary>
  /// <remarks>
  /// A type without a thumbnail is left OUT of the result.
  /// </remarks>
  internal IReadOnlyDictionary<string, string> TypeThumbnailAddresses(IReadOnlyCollection<string> contentTypeIds)
  {
   var thumbnails = TypeThumbnails;

   if (thumbnails == null || contentTypeIds.Count == 0)
   {
    return new Dictionary<string, string>(StringComparer.Ordinal);
   }

   var records = thumbnails.Find(contentTypeIds);

   // The pictures a record names are read through the scope when there is one.
   var mediaIds = ContentfulTypeThumbnails.MediaOf(records);

   if (mediaIds.Count == 0)
   {
    return new Dictionary<string, string>(StringComparer.Ordinal);
   }

   var held = _held;

   if (held != null)
   {
    return ContentfulTypeThumbnails.AddressesIn(records, held, 512);
   }

   // A reader-scoped projection: the pictures are named, then read.
   Scoped.NameAssets(mediaIds);

   var referenced = mediaIds.Select(assetId => new ContentfulPrefetchTarget(ContentfulIds.Asset(assetId), null, false, false)).ToList();

   Task.Run(() => Scoped.EnsureAsync(referenced)).GetAwaiter().GetResult();

   return ContentfulTypeThumbnails.AddressesIn(records, Scoped.View().Snapshot, 512);
  }

  /// <summary>
  /// Resolves an issued type-thumbnail token to the sized image address — or
  /// NULL when the token is not legible, its asset is absent, or it names no file.
  /// </summary>
  internal string? ThumbnailAddressOf(string thumbnailToken)
  {
   var assetId = ContentfulIds.TryParse(thumbnailToken);

   if (assetId is not Guid resolved)
   {
    return null;
   }

   using var _ = EnterRead();

   var snapshot = _held ?? Scoped?.View().Snapshot;

   var address = snapshot?.AssetFileUrl(resolved, snapshot.DefaultLocale);

   return string.IsNullOrWhiteSpace(address) ? null : ContentfulImageAddress.Sized(address, 512, 512);
  }

  internal ContentfulAuthorizedProjection(
   ContentfulAuthorizedRegistrationProvenance provenance,
   ContentfulAuthorizedContentLifetime lifetime,
   ContentfulSpaceSnapshot? held,
   ContentfulOptions projectionOptions,
   string rootName,
   string displayName,
   ContentfulScopedPersonReads? scoped)
  {
   Provenance = provenance ?? throw new ArgumentNullException(nameof(provenance));
   _lifetime = lifetime ?? throw new ArgumentNullException(nameof(lifetime));

   if ((held == null) == (scoped == null))
   {
    throw new ArgumentException($"A projection reads exactly one of handed-in documents or a request's scoped reads.", nameof(held));
   }

   _held = held/* INV: a handed-in snapshot; a reader-scoped projection holds none */;
   Scoped = scoped/* INV: never null when no snapshot is held, by the check above */;
   ProjectionOptions = projectionOptions ?? throw new ArgumentNullException(nameof(projectionOptions));
   _rootName = rootName ?? throw new ArgumentNullException(nameof(rootName));
   _displayName = displayName ?? throw new ArgumentNullException(nameof(displayName));
  }

  public ContentfulAuthorizedRegistrationProvenance Provenance
  {
   get;
  }

  internal bool HoldsItem(Guid itemId)
  {
   // A request lens reads its scoped reads' view; a handed-in projection
   // answers from its own held snapshot.
   using var _ = _lifetime.Enter();

   return PointSnapshot([itemId]).GetNode(itemId) != null;
  }

  internal bool ServesListing(Guid scopeId)
  {
   using var _ = _lifetime.Enter();

   if (scopeId == ContentfulIds.MediaRoot)
   {
    return true;
   }

   if (Scoped != null)
   {
    if (scopeId == ContentfulIds.Root)
    {
     return true;
    }

    // A model id is served when one of the view's content types has it as
    // its blocks folder; any other scope when the view holds it.
    var view = PointSnapshot([scopeId]);

    if (Scoped.IsModelId(scopeId))
    {
     return view.ContentTypes.Any(type => ContentfulIds.BlocksFolder(type.Sys.Id) == scopeId);
    }

    return view.GetNode(scopeId) != null;
   }

   return _held.GetNode(scopeId) != null;
  }

  /// <summary>
  /// Whether this projection lists paths — only a handed-in projection does.
  /// </summary>
  internal bool ListsPaths => Scoped == null;
  internal Task<ContentQueryResult> QueryEntriesAsync(ContentQueryRequest request, CancellationToken cancellationToken)
  {
   ArgumentNullException.ThrowIfNull(request, nameof(request));

   if (Scoped == null)
   {
    // A held snapshot lists synchronously.
    return Task.FromResult(QueryEntries(request));
   }

   // A reader-scoped projection lists through its scoped reads.
   using (_lifetime.Enter())
   {
   }

   return ContentfulPersonEntryListing.QueryAsync(this, Scoped, request, cancellationToken);
  }

  internal static ContentItemHeader? HeaderIn(ContentfulSpaceSnapshot snapshot, Guid itemId)
  {
   return snapshot.GetNode(itemId)?.Header;
  }

  internal static ContentItemData? ItemDataIn(ContentfulSpaceSnapshot snapshot, Guid itemId, string languageName, int version)
  {
   if (string.IsNullOrWhiteSpace(languageName) || version < 0 || version > 1)
   {
    return null;
   }

   var node = snapshot.GetNode(itemId);

   if (node == null)
   {
    return null;
   }

   var values = snapshot.DisplayValuesOf(itemId, languageName);

   if (values == null)
   {
    return null;
   }

   return new ContentItemData(node.Header, languageName, 0, new Dictionary<Guid, string>(values));
  }

  /// <summary>
  /// Lists the entries of the held snapshot.
  /// </summary>
  /// <remarks>
  /// A reader-scoped projection lists through <see cref="QueryEntriesAsync"/>.
  /// </remarks>
  internal ContentQueryResult QueryEntries(ContentQueryRequest request)
  {
   using var _ = _lifetime.Enter();

   ArgumentNullException.ThrowIfNull(request, nameof(request));

   var held = _held ?? throw new InvalidOperationException($"A request's projection lists through its scoped reads.");

   return ContentfulHeldListing.Query(held, request);
  }

  /// <summary>
  /// The entry types listed under one scope.
  /// </summary>
  internal ContentQueryTypesResult EntryTypes(Guid? scopeId)
  {
   using var _ = _lifetime.Enter();

   if (scopeId == ContentfulIds.MediaRoot)
   {
    return ContentfulAssetListing.Kinds();
   }

   if (scopeId is Guid nonmediaScope && nonmediaScope != ContentfulIds.Root)
   {
    return new ContentQueryTypesResult([], false);
   }

   return new ContentQueryTypesResult(
    PointSnapshot([]).ContentTypes
     .OrderBy(type => type.Name, StringComparer.OrdinalIgnoreCase)
     .ThenBy(type => type.Sys.Id, StringComparer.OrdinalIgnoreCase)
     .Select(type => new ContentQueryType(type.Sys.Id, type.Name, null))
     .ToArray(),
    false);
  }

  internal ContentIntegrationDescriptor DescribeProjection()
  {
   using var _ = _lifetime.Enter();

   return new ContentIntegrationDescriptor
   {
    Id = $"contentful-mount:{Provenance.Mount.MountKey}",
    Name = _displayName,
    Kind = "cms",
    Description = "Request-scoped Contentful content filtered by the active user authority.",
    CanWrite = false,
    Health = ContentIntegrationHealth.Ready,
    Databases =
    {
     Provenance.Mount.StoreId
    },
    Capabilities =
    {
     "items",
     "read-only",
     "collection query"
    },
    Details =
    {
     new ContentIntegrationDetail("Mount", Provenance.Mount.MountKey),
     new ContentIntegrationDetail("Generation", Provenance.Mount.Generation.ToString(System.Globalization.CultureInfo.InvariantCulture))
    },
    Roots =
    {
     new ContentIntegrationRoot(
      ContentfulIds.Format(ContentfulIds.Root),
      ContentfulSpaceSnapshot.ContentRootPath(new ContentfulOptions
      {
       RootName = _rootName
      }),
      Provenance.Mount.StoreId,
      "content",
      _rootName,
      "collections")
    }
   };
  }
 }
