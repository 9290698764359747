/*
 * Carries feedback invalidations over the realtime channel as identity-only frames, and finds
 * which collections a feedback root item currently sits in. The payload names the main item by
 * store, id, language and version plus the feedback row id, and it exposes itself as its own
 * identity frame. FeedbackSubtree builds a single unversioned root, lets the membership service
 * expand it into collections, drops repeated collection ids, and resolves each one to a concrete
 * row whose version is then pinned in the result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;
using Ixrovik.Extensions.Comments;
using Ixrovik.Operations;
using Ixrovik.Realtime;
using Ixrovik.Services;
using Ixrovik.SuggestedEdits;
using Ixrovik.Users;

namespace Ixrovik.Reviews {
  /// <summary>Identity-only payload for a feedback invalidation. No
  /// comment text or author names ride this channel.</summary>
  [PreserveNames]
  public class FeedbackInvalidationPayload : IRealtimeIdentityFrame {
    public Guid MainItemId { get; set; }
    public string MainItemStore { get; set; }
    public string MainItemLanguage { get; set; }
    public int MainItemVersion { get; set; }
    /// <summary>The feedback row this payload concerns.</summary>
    public Guid FeedbackId { get; set; }

    /// <summary>
    /// The frame lists exactly one store, the main item's, even when that value is null.
    /// </summary>
    IEnumerable<string> IRealtimeIdentityFrame.FrameStores {
      get { return new[] { MainItemStore }; }
    }
    object IRealtimeIdentityFrame.IdentityFrame() { return this; }
  }

  /// <summary>Resolves the collections a feedback root currently belongs to.</summary>
  internal static class FeedbackSubtree {
    /// <summary>
    /// Subitems count as part of the root only in stores that do not list in pages.
    /// </summary>
    public static bool ListsSubitems(string store) {
      return !ContractBrowseTree.ListsInPages(store);
    }

    public static async Task<List<CollectionItem>> CurrentScopesAsync(
      CollectionMembershipService membership, string store, Guid rootItemId, string language) {
      var scopes = new List<CollectionItem>();
      // Null membership, an invalid store or language, or an empty root id yields an empty list,
      // not null.
      if (membership == null || !CommentIdentity.IsStore(store) || rootItemId == Guid.Empty
        || !CommentIdentity.IsLanguage(language)) {
        return scopes;
      }
      var root = new CollectionItem {
        Store = store, ItemId = rootItemId, Language = language, ItemVersion = null,
        IncludeSubitems = ListsSubitems(store)
      };
      var seen = new HashSet<Guid>();
      foreach (var collection in await membership.ExpandMembershipsAsync(new[] { root }, false)) {
        // Duplicates are tracked by ItemId alone, so a later collection with the same id in
        // another store or language is skipped.
        if (collection == null || !seen.Add(collection.ItemId)) { continue; }
        // A collection that does not resolve is dropped; one that does takes its store, locale and
        // version from the resolved row.
        var row = SuggestedEditIdentity.Resolve(
          collection.Store, collection.ItemId, collection.Language, null);
        if (row != null) {
          scopes.Add(new CollectionItem {
            Store = row.StoreId, ItemId = row.ItemId, Language = row.Locale,
            ItemVersion = row.Version });
        }
      }
      return scopes;
    }
  }
}
