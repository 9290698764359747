using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using JetBrains.Annotations;

namespace Ixrovik.Reviews {
  /// <summary>
  /// An intent a posting attempt left open: the row plus the exact request it
  /// was told to create, and the set of backend ids seen before posting.
  /// </summary>
  public sealed class OpenCommentIntent {
    public OpenCommentIntent(Comment row, NativeCommentRequestRecord request,
        IEnumerable<string> beforeSet) {
      Row = row ?? throw new ArgumentNullException("row");
      Request = request ?? throw new ArgumentNullException("request");
      // Backend ids compare ordinally; a null before-set becomes an empty set.
      BeforeSet = new HashSet<string>(beforeSet ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
    }
    public Comment Row { get; }
    public NativeCommentRequestRecord Request { get; }
    public HashSet<string> BeforeSet { get; }
    public Guid Id { get { return Row.Id; } }

    /// <summary>Null for an intent without a row, with an unreadable request or
    /// before-set, or whose request does not name its author.</summary>
    public static OpenCommentIntent Of(CommentIntentRecord record) {
      var request = NativeCommentRequestRecord.Parse(record?.RequestJson);
      // An intent whose request has no author subject id cannot be reconciled, so it yields null.
      if (record?.Row == null || request == null || string.IsNullOrWhiteSpace(request.AuthorSubjectId)) { return null; }
      string[] before;
      // A null before-set column is read as an empty array, but malformed JSON, or a literal null,
      // rejects the intent.
      try { before = JsonConvert.DeserializeObject<string[]>(record.BeforeSetJson ?? "[]"); }
      catch (JsonException) { before = null; }
      return before == null ? null : new OpenCommentIntent(record.Row, request, before);
    }
  }

  /// <summary>What reconciliation found for one entry: a belated backend identity
  /// per row that committed while this server was gone, and the keys withheld.</summary>
  public sealed class CommentReconciliation {
    /// <summary>
    /// Shared empty result; it must not be changed, since the same instance is handed to every
    /// caller.
    /// </summary>
    public static readonly CommentReconciliation None = new CommentReconciliation(
      new Dictionary<Guid, Ixrovik.Extensions.Comments.NativeComment>(),
      new HashSet<string>(StringComparer.Ordinal));

    public CommentReconciliation(
        IReadOnlyDictionary<Guid, Ixrovik.Extensions.Comments.NativeComment> adoptions,
        ISet<string> withheld) {
      Adoptions = adoptions;
      Withheld = withheld;
    }

    public IReadOnlyDictionary<Guid, Ixrovik.Extensions.Comments.NativeComment> Adoptions { get; }
    public ISet<string> Withheld { get; }
  }
}
