using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;
using Ixrovik.Extensions.Comments;

namespace Ixrovik.Reviews {
  /// <summary>Read model for an intent and its JSON columns.</summary>
  [UsedImplicitly]
  public sealed class CommentIntentRecord {
    [UsedImplicitly] public Comment Row { get; set; }
    [UsedImplicitly] public string RequestJson { get; set; }
    [UsedImplicitly] public string BeforeSetJson { get; set; }
  }

  /// <summary>Raised when another comment by the same author on the same entry
  /// is still being posted.</summary>
  public sealed class CommentPostingBusyException : Exception {
    public CommentPostingBusyException(Exception inner) : base(
      "Another comment of yours on this entry is still being posted; try again in a moment.",
      inner) { }
  }

  /// <summary>A belated backend identity found for an open intent.</summary>
  public sealed class CommentIntentAdoption {
    public Guid IntentId { get; set; }
    public NativeMirrorRow Facts { get; set; }
  }

  /// <summary>A backend comment as the mirror sees it: facts only.</summary>
  public sealed class NativeMirrorRow {
    public string NativeId { get; set; }
    public string NativeParentId { get; set; }
    public string NativeFieldKey { get; set; }
    public Guid? FieldId { get; set; }
    public string LocaleScope { get; set; }
    public string Language { get; set; }
    public int Version { get; set; }
    public string Text { get; set; }
    public bool IsResolved { get; set; }
    public string ResolvedBy { get; set; }
    public DateTime? ResolvedDate { get; set; }
    public string Author { get; set; }
    public string AuthorDisplayName { get; set; }
    public string CmsAuthorId { get; set; }
    public DateTime Created { get; set; }
    public long NativeVersion { get; set; }
  }

  /// <summary>A returned-state fact, tagged with the list that produced it.</summary>
  public sealed class CommentMirrorState {
    public CommentMirrorState(long generation, bool listedRecently, bool listedEver = false) {
      Generation = generation; ListedRecently = listedRecently; ListedEver = listedEver;
    }
    public long Generation { get; }
    public bool ListedRecently { get; }
    public bool ListedEver { get; }
  }

  /// <summary>What applying a page did (<see cref="Stale"/> when it did
  /// nothing), and which new rows it found.</summary>
  public sealed class CommentMirrorApply {
    public CommentMirrorApply(bool applied, int inserted, int updated, int removed) : this(
      applied, inserted, updated, removed, 0, null) { }
    public CommentMirrorApply(bool applied, int inserted, int updated, int removed,
      int adopted, [CanBeNull] IReadOnlyList<KeyValuePair<Guid, string>> insertedRows) {
      Applied = applied; Inserted = inserted; Updated = updated; Removed = removed;
      // A null list becomes empty, so InsertedRows is never null and callers can enumerate it
      // without a check.
      Adopted = adopted; InsertedRows = insertedRows ?? Array.Empty<KeyValuePair<Guid, string>>();
    }
    public bool Applied { get; }
    public int Inserted { get; }
    public int Updated { get; }
    public int Removed { get; }
    public int Adopted { get; }
    /// <summary>(comment id, field key) of each new row.</summary>
    public IReadOnlyList<KeyValuePair<Guid, string>> InsertedRows { get; }
    /// <summary>
    /// Applied is not counted: a page can be applied and still change nothing, and then Changed is
    /// false.
    /// </summary>
    public bool Changed { get { return (Inserted + Updated + Removed + Adopted) > 0; } }
    /// <summary>
    /// Shared instance for a page that applied nothing; all counts are zero, so Changed is false.
    /// </summary>
    public static readonly CommentMirrorApply Stale = new CommentMirrorApply(false, 0, 0, 0);
  }

  /// <summary>One entry's identity — the store and the item together.</summary>
  public sealed class CommentEntry : IEquatable<CommentEntry> {
    public CommentEntry(string store, Guid itemId) {
      // Both parts are required, so an entry can never match on the item id alone across two
      // stores.
      if (!CommentIdentity.IsStore(store) || itemId == Guid.Empty) {
        throw new ArgumentException("An explicit store and entry are required.");
      }
      Store = store; ItemId = itemId;
    }
    public string Store { get; }
    public Guid ItemId { get; }
    public bool Equals(CommentEntry other) {
      // Store ids compare ordinally and case-sensitively, so "A" and "a" are different entries.
      return other != null && string.Equals(Store, other.Store, StringComparison.Ordinal)
        && ItemId == other.ItemId;
    }
    public override bool Equals(object obj) { return Equals(obj as CommentEntry); }
    public override int GetHashCode() {
      // Consistent with Equals: the same ordinal store and item id always give the same hash.
      return (StringComparer.Ordinal.GetHashCode(Store) * 397) ^ ItemId.GetHashCode();
    }
    /// <summary>
    /// The id is formatted with "D" (hyphenated, no braces), so equal entries always print the
    /// same.
    /// </summary>
    public override string ToString() { return Store + "|" + ItemId.ToString("D"); }
  }

  /// <summary>
  /// The seam between the mirror and the backend. A store that does not
  /// offer <see cref="ICommentThreadsExtension"/> yields no adapter.
  /// Reached through the content module's extension registry.
  /// </summary>
  public static class CommentThreads {
    public static IContentExtensions Extensions {
      get { return Registry.Value; }
      set { Registry.Value = value; }
    }

    /// <summary>
    /// Null when the store id is blank, when no registry is set, or when the lookup throws; callers
    /// treat every failure as "no adapter".
    /// </summary>
    [CanBeNull]
    public static ICommentThreadsExtension For(string storeId) {
      if (string.IsNullOrWhiteSpace(storeId)) { return null; }
      try {
        return Extensions?.Of<ICommentThreadsExtension>(storeId);
      } catch (Exception) {
        return null;
      }
    }

    public static bool Offers(string storeId) { return For(storeId) != null; }

    public static bool AnyOffers([CanBeNull] IContentStores stores) {
      // With no registry set, no store can offer the extension, so the stores are not walked.
      if (stores == null || Extensions == null) { return false; }
      try {
        foreach (var store in stores.Stores) {
          if (store != null && Offers(store.Id)) { return true; }
        }
      } catch (Exception) {
        return false;
      }
      return false;
    }

    private static readonly LocatedOnce<IContentExtensions> Registry = new LocatedOnce<IContentExtensions>();
  }

}
