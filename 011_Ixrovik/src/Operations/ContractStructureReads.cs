using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;
using Ixrovik.Media;
using Ixrovik.Utils;

namespace Ixrovik.Operations
{
  /// <summary>Factual reads of content structure for read paths that need no workflow.</summary>
  public static class ContractStructureReads
  {
    /// <summary>
    /// Each reading class holds its own located catalogue, so setting Stores here does not change
    /// the catalogue other reading classes use.
    /// </summary>
    static readonly LocatedOnce<IContentStores> Registry = new();

    /// <summary>The supplied current store catalogue.</summary>
    public static IContentStores Stores
    {
      // Every read goes through PersonReadRoute.InScope, so a caller never sees the raw registry
      // value.
      get { return PersonReadRoute.InScope(Registry.Value); }
      set { Registry.Value = value; }
    }

    /// <summary>Default catalogued locale, or null where unpublished or unreadable.</summary>
    public static string DefaultLocaleOf(string storeId)
    {
      if (string.IsNullOrWhiteSpace(storeId))
        return null;

      // A blank default locale counts the same as a missing store: both give null, never an empty
      // string.
      string defaultLocale = Stores?.Resolve(storeId)?.DefaultLocale;
      if (!string.IsNullOrWhiteSpace(defaultLocale))
        return defaultLocale;

      return null;
    }

    /// <summary>Published locale codes in explicit order, or null where unavailable.</summary>
    public static IReadOnlyList<string> DeclaredLocaleCodes(string storeId)
    {
      if (string.IsNullOrWhiteSpace(storeId))
        return null;

      // An empty locale list gives null, not an empty list, so callers test a single null case.
      IReadOnlyList<ContentStoreLocale> locales = Stores?.Resolve(storeId)?.Locales;
      if (locales == null || locales.Count == 0)
        return null;

      List<string> codes = new List<string>(locales.Count);
      foreach (ContentStoreLocale locale in locales)
        codes.Add(locale.Code);
      return codes;
    }

    /// <summary>Resolves one public URL path to a bound reference, or null where unanswered.</summary>
    public static ContentRef ResolvePath(string storeId, string path, string locale = null)
      => ResolvePathAnswer(storeId, path, locale).Reference;

    /// <summary>Resolves one public URL with its remote refusal distinct from not found.</summary>
    public static ContentPathAnswer ResolvePathAnswer(string storeId, string path, string locale = null)
    {
      // A blank store or path gives an empty answer with no reason, which is different from a
      // refusal the backend reports.
      if (string.IsNullOrWhiteSpace(storeId) || string.IsNullOrWhiteSpace(path))
        return ContentPathAnswer.None(null);

      ContentBackend backend = Stores?.Resolve(storeId);
      IContentBrowse browse = backend?.Browse;
      if (browse == null)
        return ContentPathAnswer.None(null);

      // A blank locale falls back to the store's default locale; if that is blank too, nothing is
      // asked of the backend.
      string language = string.IsNullOrWhiteSpace(locale) ? backend.DefaultLocale : locale;
      if (string.IsNullOrWhiteSpace(language))
        return ContentPathAnswer.None(null);

      return browse.ResolvePath(storeId, path, language);
    }

    #region Item Reads

    /// <summary>Current view of one item, or null where it is not readable.</summary>
    public static ContentStub Describe(string storeId, Guid itemId, string locale)
    {
      IContentBrowse browse;
      ContentRef reference = ReferenceFor(storeId, itemId, locale, out browse);
      if (reference == null || browse == null)
        return null;

      return browse.Describe(reference);
    }

    /// <summary>Direct children in the store's current order, or null where unreadable.</summary>
    public static async Task<IReadOnlyList<ContentStub>> ChildrenAsync(string storeId, Guid itemId, string locale, System.Threading.CancellationToken cancellationToken = default)
    {
      IContentBrowse browse;
      ContentRef reference = ReferenceFor(storeId, itemId, locale, out browse);
      if (reference == null || browse == null)
        return null;

      // Listing stops at 10000 children; Whole decides how a listing that was cut short is
      // reported.
      return ContractPublishReads.Whole(await ContentListings.ChildrenBoundedAsync(browse, reference, 10000, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>Whether an item has any child, using the bound current read.</summary>
    public static async Task<bool?> HasAnyChildAsync(string storeId, Guid itemId, string locale, System.Threading.CancellationToken cancellationToken = default)
    {
      IContentBrowse browse;
      ContentRef reference = ReferenceFor(storeId, itemId, locale, out browse);
      if (reference == null || browse == null)
        return null;

      // One row is enough to answer: a page with no rows but HasMore set still counts as having a
      // child.
      ContentPage<ContentStub> page = await browse.ChildrenAsync(reference, ContentPageRequest.FirstOf(1), cancellationToken).ConfigureAwait(false);
      if (page == null)
        return null;

      return page.Rows.Count > 0 || page.HasMore;
    }

    /// <summary>Direct child identities in the store's current order, or null where unreadable.</summary>
    public static async Task<IReadOnlyList<Guid>> ChildIdsAsync(string storeId, Guid itemId, string locale = null)
    {
      // This read alone falls back to the default locale; ChildrenAsync itself returns null for a
      // blank locale.
      IReadOnlyList<ContentStub> children = await ChildrenAsync(storeId, itemId, string.IsNullOrWhiteSpace(locale) ? DefaultLocaleOf(storeId) : locale).ConfigureAwait(false);
      if (children == null)
        return null;

      var ids = new List<Guid>(children.Count);
      foreach (ContentStub child in children)
        ids.Add(child.Reference.ItemId);
      return ids;
    }

    /// <summary>The supplied item, then its declared ancestors nearest first, duplicate-free.</summary>
    public static IReadOnlyList<Guid> SelfThenAncestorIds(string storeId, Guid itemId, string locale)
    {
      IContentBrowse browse;
      // A blank locale falls back to the store default, so a store with no default locale gives
      // null.
      ContentRef reference = ReferenceFor(storeId, itemId, string.IsNullOrWhiteSpace(locale) ? DefaultLocaleOf(storeId) : locale, out browse);
      if (reference == null || browse == null)
        return null;

      IReadOnlyList<ContentStub> ancestors = browse.Ancestors(reference);
      if (ancestors == null)
        return null;

      // The item itself always comes first, even when it also appears among its ancestors.
      var ids = new List<Guid>(ancestors.Count + 1) { itemId };
      // Ancestors are read from the end of the list, so the nearest ancestor is expected last,
      // with the root first. For [root, section, page] the result is [item, page, section, root].
      for (int index = ancestors.Count - 1; index >= 0; index--)
      {
        Guid ancestor = ancestors[index].Reference.ItemId;
        // List.Contains makes this quadratic, which is fine for ancestor chains of ordinary depth.
        if (!ids.Contains(ancestor))
          ids.Add(ancestor);
      }

      return ids;
    }

    /// <summary>One field by its content name, or null where it is not readable or declared.</summary>
    public static FieldValue FieldValueOf(string storeId, Guid itemId, string locale, string fieldName)
    {
      if (string.IsNullOrWhiteSpace(fieldName))
        return null;

      IContentBrowse browse;
      ContentRef reference = ReferenceFor(storeId, itemId, locale, out browse);
      if (reference == null || browse == null)
        return null;
      return browse.FieldValueOf(reference, fieldName);
    }

    /// <summary>Every declared field in the store's own order, or null where unreadable.</summary>
    public static IReadOnlyList<FieldValue> FieldsOf(string storeId, Guid itemId, string locale)
    {
      IContentBrowse browse;
      ContentRef reference = ReferenceFor(storeId, itemId, locale, out browse);
      if (reference == null || browse == null)
        return null;
      return browse.FieldsOf(reference);
    }

    /// <summary>
    /// Named fields from one complete versioned item.
    /// </summary>
    public static IReadOnlyList<FieldValue> FieldsOf(ContentRef reference, ContentFieldListing listing)
    {
      if (reference == null || listing == null)
        return null;
      // Any backend exception is turned into null, so a failure looks the same as an unreadable
      // item.
      try
      {
        return Stores?.Resolve(reference)?.Browse?.FieldsOf(reference, listing);
      }
      catch (Exception)
      {
        return null;
      }
    }

    /// <summary>Renderings and placeholder keys, or null where unreadable.</summary>
    public static ContentPresentation PresentationOf(string storeId, Guid itemId, string locale)
    {
      IContentBrowse browse;
      ContentRef reference = ReferenceFor(storeId, itemId, locale, out browse);
      if (reference == null || browse == null)
        return null;

      return browse.PresentationOf(reference);
    }

    /// <summary>Insert options under the store's own rules, or null where unreadable.</summary>
    public static IReadOnlyList<ContentBrowseInsertOption> InsertOptionsOf(string storeId, Guid itemId, string locale)
    {
      IContentBrowse browse;
      ContentRef reference = ReferenceFor(storeId, itemId, locale, out browse);
      if (reference == null || browse == null)
        return null;

      return browse.InsertOptionsOf(reference);
    }

    /// <summary>Durable portable type key for one store-local type ID.</summary>
    public static string TypeKeyOf(string storeId, Guid nativeTypeId)
    {
      if (string.IsNullOrWhiteSpace(storeId) || nativeTypeId == Guid.Empty)
        return null;
      return Stores?.Resolve(storeId)?.Types?.TypeKeyOf(storeId, nativeTypeId);
    }

    /// <summary>Store-published type of one bound current item.</summary>
    public static ContentTypeView TypeOf(string storeId, Guid itemId, string locale)
    {
      if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty)
        return null;
      // A blank locale falls back to the store default; without one there is nothing to address.
      string effectiveLocale = string.IsNullOrWhiteSpace(locale) ? DefaultLocaleOf(storeId) : locale;
      if (string.IsNullOrWhiteSpace(effectiveLocale))
        return null;
      try
      {
        // Always reads the current version; any exception from the type service gives null.
        return Stores?.Resolve(storeId)?.Types?.DescribeTypeOf(new ContentRef(storeId, itemId, effectiveLocale, VersionSelector.Current));
      }
      catch (Exception)
      {
        return null;
      }
    }
    #endregion

    #region Appearance
    public static string AppearanceIconUrl(string token, bool large = false)
      =>IconCatalogAccess.EnsureIconUrlIsAccessible(Helper.ResolveItemIconUrl(token, large));

    /// <summary>Current resized server media URL, or null where unavailable.</summary>
    public static string AppearanceThumbnailUrl(string storeId, string token, int? maxWidth = null, int? maxHeight = null)
    {
      // A blank token gives null, but an unresolved media URL gives an empty string, so callers
      // must check for both.
      if (string.IsNullOrWhiteSpace(token))
        return null;
      Guid? mediaId = StoreMediaFields.ThumbnailMediumOf(storeId, token);
      if (!mediaId.HasValue || mediaId.Value == Guid.Empty)
        return null;
      // The media item must be readable in the store's default locale before a URL is built.
      if (Describe(storeId, mediaId.Value, DefaultLocaleOf(storeId)) == null)
        return null;
      return MediaUrl.Resolve(mediaId.Value, new MediaUrlOptions { MaxWidth = maxWidth, MaxHeight = maxHeight, IncludeServerUrl = true, ProtectUrl = true }, Helper.GetRequestOrigin()) ?? string.Empty;
    }

    #endregion

    /// <summary>
    /// browse is set to null first, so every early return leaves it null together with the
    /// reference.
    /// </summary>
    static ContentRef ReferenceFor(string storeId, Guid itemId, string locale, out IContentBrowse browse)
    {
      browse = null;
      // A blank locale is refused here; only the public readers above fall back to the default
      // locale.
      if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty || string.IsNullOrWhiteSpace(locale))
        return null;

      browse = Stores?.Resolve(storeId)?.Browse;
      if (browse == null)
        return null;

      return new ContentRef(storeId, itemId, locale, VersionSelector.Current);
    }
  }
}
