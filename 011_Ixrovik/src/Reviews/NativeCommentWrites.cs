/*
 * Posts new comments to an external content store's native comment threads and keeps the local
 * comment rows in step with what that store holds. Creating one first stores an intent row with
 * the serialized request and the native ids already at the entry, then posts. Depending on the
 * answer, the intent is confirmed, marked uncertain, removed, or rewritten once as an entry
 * comment and posted again. Edits, status changes and deletes need an already confirmed native
 * row; they list the entry, send versioned requests and write each landed result through. An
 * answer that is lost is settled by listing the entry again. An uncertain row is later linked to a
 * candidate, posted again or discarded by the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Comments;
using Ixrovik.Operations;

namespace Ixrovik.Reviews
{
  /// <summary>
  /// Native comment writes. The store is written before the content store is asked, so an
  /// answer that never arrives leaves an uncertain row the user links, posts again or discards.
  /// </summary>
  public sealed class NativeCommentWrites
  {
    /// <summary>
    /// Local comment and intent rows; every write path reads the pending row from here and records
    /// what the content store answered.
    /// </summary>
    private readonly CommentsStore _store;
    /// <summary>
    /// Used only to refresh an entry's mirrored comments: after a conflict or a vanished comment,
    /// and before candidates are built.
    /// </summary>
    private readonly CommentMirror _mirror;
    private readonly ITraceLog _traceLog;

    public NativeCommentWrites(CommentsStore store, CommentMirror mirror, ITraceLog traceLog)
    {
      _store = store ?? throw new ArgumentNullException(nameof(store));
      _mirror = mirror ?? throw new ArgumentNullException(nameof(mirror));
      // The trace log is not null-checked, unlike the other two; every use is written
      // _traceLog?.Warn, so a null log only drops warnings.
      _traceLog = traceLog;
    }

    /// <summary>Test seam: runs after the store agreed and before the answer is written, so a test
    /// can let a re-sync overwrite the pending row in between.</summary>
    internal Func<Task> BeforeConfirm { get; set; }

    /// <summary>
    /// Steps run in a fixed order: local limit check, optional move to an entry comment, listing of
    /// the entry, intent insert, then posting. Any refusal before the insert returns without
    /// writing anything locally.
    /// </summary>
    public async Task<NativeWriteResult> CreateAsync(ICommentThreadsExtension threads, Comment row, CommentCreateRequest request, CancellationToken cancellationToken = default)
    {
      if (threads == null) throw new ArgumentNullException(nameof(threads));
      if (row == null) throw new ArgumentNullException(nameof(row));
      if (request == null) throw new ArgumentNullException(nameof(request));

      // Checked before any network call, so a comment that is empty, too long or has too many
      // parts never reaches the content store.
      var limitDenial = LimitDenial(threads.Facts, request.Body);
      if (limitDenial != null)
        return NativeWriteResult.Refused(limitDenial);

      // A store that keeps field comments per language gets a new top level comment at the
      // entry instead of the field.
      var fieldRefused = false;
      // Only a top-level field comment is moved; a reply keeps its field. Both the request and the
      // row are rewritten, and fieldRefused is stored in the request record, so a later post-again
      // sends the same entry-level shape.
      if (request.Field != null && request.ParentNativeId == null
        && threads.Facts.FieldComments == FieldCommentSupport.ByLanguage)
      {
        request = request.WithoutField();
        fieldRefused = true;
        AsEntryComment(row);
      }

      // Lists the entry under the author's authority. This also enforces the per-entry maximum and
      // yields the JSON array of native ids present before this post, which is stored with the
      // intent.
      var before = await BeforeSetAsync(threads, request.Entry, request.Author, cancellationToken)
        .ConfigureAwait(false);
      if (before.Denial != null)
        return NativeWriteResult.Refused(before.Denial);

      try
      {
        // The intent is written before the content store is asked. If the post then never answers,
        // a row already exists to mark uncertain.
        await _store.InsertNativeIntentAsync(row,
          NativeCommentRequestRecord.From(request, fieldRefused).ToJson(), before.Json)
          .ConfigureAwait(false);
      }
      catch (CommentPostingBusyException busy)
      {
        // Another posting for this row holds the intent, so nothing is sent. The caller gets a
        // retryable 409; any other insert exception propagates unchanged.
        return NativeWriteResult.Refused(new CommentWriteDenial(HttpStatusCode.Conflict,
          "posting-in-progress", busy.Message, null, retryable: true));
      }
      return await PostAsync(threads, row, request, fieldRefused, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Posts the stored request and writes the answer through. A refused field is posted once
    /// more as an entry comment; any other refusal, and a cancelled posting, remove the posting's
    /// row, so the comment that was composed is the comment the user sees.
    /// </summary>
    private async Task<NativeWriteResult> PostAsync(ICommentThreadsExtension threads, Comment row,
      CommentCreateRequest request, bool fieldRefused, CancellationToken cancellationToken)
    {
      // Captured once. AsEntryComment changes the row's locale, version and field key but not
      // MainItemStore, so the value stays valid across the retry.
      var store = row.MainItemStore;
      // Counts field-refusal reposts. The retry condition requires attempt == 0, so the loop posts
      // at most twice.
      var attempt = 0;
      while (true)
      {
        CommentCreateOutcome outcome;
        try
        {
          outcome = await threads.CreateAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
          // A cancelled post removes the intent with the "posting" state argument and rethrows, so
          // cancellation leaves no pending row. DiscardAsync makes the same call with "uncertain".
          await _store.RemoveIntentAsync(row.Id, store, row.MainItemId, "posting")
            .ConfigureAwait(false);
          throw;
        }
        catch (Exception exception)
        {
          // Any other failure may have happened after the comment reached the content store. The
          // row is therefore marked uncertain rather than removed, and the caller gets Accepted
          // with a message.
          _traceLog?.Warn<NativeCommentWrites>($"Native comment create failed unexpectedly: {exception.Message}");
          return await UncertainAsync(row,
            "The comment store failed while posting; the comment may or may not exist.").ConfigureAwait(false);
        }

        switch (outcome)
        {
          case CommentCreateOutcome.Created created:
            return await ConfirmAsync(row, created.Comment).ConfigureAwait(false);

          case CommentCreateOutcome.NotCreated notCreated:
            // The content store refused a field comment. If this is the first attempt and the
            // comment is top level, the request is retried as an entry comment. A reply or a
            // second refusal falls through to removal.
            if (notCreated.Refusal.Reason == CommentWriteRefusalReason.FieldCommentsUnavailable
              && request.Field != null && request.ParentNativeId == null && attempt == 0)
            {
              // The content store refused the field: the comment is posted once more at the
              // entry. One attempt only.
              request = request.WithoutField();
              fieldRefused = true;
              AsEntryComment(row);
              // Rewrites the stored request and the row's new locale and version. False means the
              // intent changed meanwhile, such as through a re-sync. In that case a 409
              // "unconfirmed" is returned and nothing more is posted.
              var rewritten = await _store.RewriteIntentRequestAsync(row.Id, store, row.MainItemId,
                NativeCommentRequestRecord.From(request, fieldRefused).ToJson(),
                row.LocaleScope, row.Language, row.Version).ConfigureAwait(false);
              if (rewritten)
                attempt += 1;
              else
                return NativeWriteResult.Refused(new CommentWriteDenial(HttpStatusCode.Conflict,
                  "unconfirmed", "The comment changed while it was being posted; nothing more was sent."));
              // Leaves only the switch; the while loop then posts the entry-level request.
              break;
            }
            // For every other refusal the intent is removed, so the user never sees a comment that
            // does not exist. The denial is built from the store's refusal.
            await _store.RemoveIntentAsync(row.Id, store, row.MainItemId, "posting").ConfigureAwait(false);
            return NativeWriteResult.Refused(CommentWriteDenial.From(notCreated.Refusal, store));

          case CommentCreateOutcome.Uncertain uncertain:
            return await UncertainAsync(row, uncertain.Message).ConfigureAwait(false);

          default:
            // A new outcome type has to be handled here; otherwise the post ends with this
            // exception after the intent was written.
            throw new InvalidOperationException("An unknown create outcome.");
        }
      }
    }

    /// <summary>
    /// Writes the created comment's facts over the pending row, with the row's own Text as the
    /// local text. The row is re-read afterwards to return it.
    /// </summary>
    private async Task<NativeWriteResult> ConfirmAsync(Comment row, NativeComment created)
    {
      CommentIntentConfirmation confirmation;
      try
      {
        // The seam runs inside the try, so an exception from it is handled the same way as a
        // failed confirm.
        if (BeforeConfirm != null)
          await BeforeConfirm().ConfigureAwait(false);
        confirmation = await _store.ConfirmIntentAsync(row.Id, row.MainItemStore, row.MainItemId,
          FactsOf(created, row, row.Text)).ConfigureAwait(false);
      }
      catch (Exception exception)
      {
        // The comment now exists in the content store, but the local answer was not stored. The
        // row is marked uncertain instead of removed, so it can still be linked.
        _traceLog?.Warn<NativeCommentWrites>($"Storing a created native comment failed: {exception.Message}");
        return await UncertainAsync(row,
          "The comment was posted, but Ixrovik could not store the answer; it will be matched up.")
          .ConfigureAwait(false);
      }

      var updated = await _store.GetCommentByIdAsync(row.Id).ConfigureAwait(false);
      // The row was discarded while posting, either reported by the confirm or no longer readable.
      // The comment stays in the content store and surfaces there as a comment written in the CMS.
      if (confirmation == CommentIntentConfirmation.Gone || updated == null)
        return NativeWriteResult.Refused(new CommentWriteDenial(HttpStatusCode.Conflict, "comment-gone",
          "The comment was posted after its Ixrovik copy was discarded; it shows as a comment written in the CMS."));
      return NativeWriteResult.Done(updated);
    }

    /// <summary>
    /// Never throws because of the store. Marking and re-reading are each caught, and when the
    /// re-read fails or finds nothing the caller's in-memory row is returned.
    /// </summary>
    private async Task<NativeWriteResult> UncertainAsync(Comment row, string message)
    {
      try
      {
        await _store.MarkIntentUncertainAsync(row.Id, row.MainItemStore, row.MainItemId)
          .ConfigureAwait(false);
      }
      catch (Exception exception)
      {
        _traceLog?.Warn<NativeCommentWrites>($"Marking a native comment uncertain failed: {exception.Message}");
      }
      Comment updated = null;
      try { updated = await _store.GetCommentByIdAsync(row.Id).ConfigureAwait(false); }
      catch (Exception) { updated = null; }
      return NativeWriteResult.Accepted(updated ?? row, message);
    }

    /// <summary>
    /// Any listing that is not Unknown is cast to Complete. An unreachable or unauthorized store
    /// yields a denial and nothing else.
    /// </summary>
    private static async Task<BeforeSet> BeforeSetAsync(ICommentThreadsExtension threads, ContentRef entry,
      ActingSubject author, CancellationToken cancellationToken)
    {
      var listing = await threads.ListAsync(entry, CommentReadAuthority.ForPerson(author), cancellationToken).ConfigureAwait(false);
      if (listing is CommentListing.Unknown unknown)
        return new BeforeSet { Denial = Unreachable(unknown, entry.StoreId) };
      var items = ((CommentListing.Complete)listing).Items;
      // Every listed item counts, replies included. With a maximum of 100, an entry holding 100
      // items refuses the post, while 99 items lets the new comment become the 100th.
      if (items.Count >= threads.Facts.MaxCommentsPerEntry)
        return new BeforeSet
        {
          Denial = new CommentWriteDenial(HttpStatusCode.Conflict, "entry-comment-limit",
            $"This entry already holds the maximum of {threads.Facts.MaxCommentsPerEntry} comments the content store keeps per entry; delete resolved threads there or here.",
            CommentWriteRefusalReason.EntryCommentLimit.ToString())
        };
      return new BeforeSet
      {
        Json = JsonConvert.SerializeObject(items.Select(item => item.NativeId).ToArray()),
        Items = items
      };
    }

    private static CommentWriteDenial Unreachable(CommentListing.Unknown unknown, string store)
    {
      // Unauthorized maps to a 403 that names the store in connectStore, so the caller can offer
      // to connect an account. Every other reason is a retryable 503.
      if (unknown.Reason == CommentListingUnknownReason.Unauthorized)
        return new CommentWriteDenial(HttpStatusCode.Forbidden, "connect-account", unknown.Message,
          unknown.Reason.ToString(), connectStore: store);
      return new CommentWriteDenial(HttpStatusCode.ServiceUnavailable, "store-unreachable",
        "The content store can't be reached for this entry right now; nothing was posted. (" + unknown.Message + ")",
        unknown.Reason.ToString(), retryable: true);
    }

    /// <summary>
    /// What the store will hold of the comment, checked before anything is sent: a comment
    /// without text, with too long a text or with too many parts is refused here.
    /// </summary>
    internal static CommentWriteDenial LimitDenial(CommentThreadFacts facts, IReadOnlyList<CommentBodyPart> body)
    {
      // A null or empty body is a 400, not the 422 used for limits.
      if (body == null || body.Count == 0)
        return new CommentWriteDenial(HttpStatusCode.BadRequest, "not-created", "A comment needs a text.");
      var textLength = CommentBody.TextLength(body);
      // Text is checked before parts, so a body over both limits reports only text-too-long. With
      // a limit of 2000, a text of 2001 characters is refused.
      if (textLength > facts.TextLimit)
        return new CommentWriteDenial(HttpStatusCode.UnprocessableEntity, "text-too-long",
          $"A comment on this content holds at most {facts.TextLimit} characters; this one has {textLength}.",
          CommentWriteRefusalReason.TextTooLong.ToString());
      var nodes = CommentBody.NodeCount(body);
      if (nodes > facts.NodeLimit)
        return new CommentWriteDenial(HttpStatusCode.UnprocessableEntity, "too-many-nodes",
          $"A comment on this content holds at most {facts.NodeLimit} parts (lines, mentions); this one has {nodes}.",
          CommentWriteRefusalReason.TooManyNodes.ToString());
      return null;
    }

    /// <summary>
    /// Moves a comment whose field is not taken to an entry comment, in the store's own shape:
    /// its default locale and that locale's version.
    /// </summary>
    private static void AsEntryComment(Comment row)
    {
      // Uses the store's default locale when it resolves, else keeps the row's language. The
      // version comes from that locale's described row, else stays the row's. The row is changed
      // in place.
      var language = EntryLocale(row.MainItemStore) ?? row.Language;
      var version = ContractRowReads.Describe(row.MainItemStore, row.MainItemId, language)?.Version
        ?? row.Version;
      row.LocaleScope = "entry";
      row.Language = language;
      row.TargetLanguage = language;
      row.Version = version;
      row.TargetVersion = version;
      // The field key is cleared, so FactsOf later writes an entry-level row.
      row.NativeFieldKey = null;
    }

    internal static string EntryLocale(string store)
    {
      // Any missing resolver, unknown store or exception yields null, so the caller falls back to
      // the row's own language.
      try { return ContractRowReads.Stores?.Resolve(store)?.DefaultLocale; }
      catch (Exception) { return null; }
    }

    public async Task<NativeWriteResult> UpdateTextAsync(ICommentThreadsExtension threads,
      Comment existing, string text, IReadOnlyList<CommentBodyPart> body, ActingSubject subject,
      CancellationToken cancellationToken = default)
    {
      // Only a confirmed native row with a native id and version can be edited. A pending or
      // uncertain row is refused before anything is sent.
      if (!CommentIdentity.IsConfirmedNative(existing) || existing.NativeId == null || !existing.NativeVersion.HasValue)
        return NativeWriteResult.Refused(Unconfirmed());
      var limitDenial = LimitDenial(threads.Facts, body);
      if (limitDenial != null)
        return NativeWriteResult.Refused(limitDenial);

      var entry = EntryOf(existing);
      // The current resolved state is sent back unchanged, so a text edit neither resolves nor
      // reopens the comment.
      var status = existing.IsResolved ? CommentStatus.Resolved : CommentStatus.Active;
      var outcome = await threads.UpdateAsync(new CommentUpdateRequest(entry, existing.NativeId,
        existing.NativeVersion.Value, body, status, subject), cancellationToken).ConfigureAwait(false);

      NativeComment landed = null;
      switch (outcome)
      {
        case CommentChangeOutcome.Done done:
          // When Done carries no comment, the entry is listed again. If that finds nothing, landed
          // stays null, the write-through is skipped, and the result is still Done.
          landed = done.Comment ?? (await ReReadAsync(threads, entry, existing.NativeId, subject,
            cancellationToken).ConfigureAwait(false)).Item;
          break;
        case CommentChangeOutcome.Refused refused:
          return NativeWriteResult.Refused(CommentWriteDenial.From(refused.Refusal, existing.MainItemStore));
        case CommentChangeOutcome.Conflict conflict:
          // The mirror is refreshed before the 409, so a reload shows the other edit. A refresh
          // failure is only logged.
          await RefreshQuietlyAsync(entry, subject).ConfigureAwait(false);
          return NativeWriteResult.Refused(ConflictDenial(conflict.Message));
        case CommentChangeOutcome.Uncertain uncertain:
          // The answer was lost, so the comment is re-read. With a known version of 4: version 4
          // means not applied and retryable. Version 5 with the sent body and status counts as
          // landed. Any other version, body or status is reported as a conflict.
          var reRead = await ReReadAsync(threads, entry, existing.NativeId, subject,
            cancellationToken).ConfigureAwait(false);
          if (reRead.Unknown)
            return NativeWriteResult.Refused(ChangeUncertain(uncertain.Message));
          if (reRead.Item == null)
            return NativeWriteResult.Refused(Gone());
          if (reRead.Item.Version == existing.NativeVersion.Value)
            return NativeWriteResult.Refused(NotApplied());
          if (reRead.Item.Version != existing.NativeVersion.Value + 1
            || !NativeCommentBodies.SameAsSent(body, reRead.Item.Body)
            || reRead.Item.Status != status)
            return NativeWriteResult.Refused(ConflictDenial(
              "The comment was changed in the content store meanwhile."));
          landed = reRead.Item;
          break;
      }

      // Local text is the caller's text, restored over the store's body text by FactsOf. Nothing
      // is written when no landed item is known.
      if (landed != null)
        await _store.WriteThroughAsync(existing.MainItemStore, existing.MainItemId,
          FactsOf(landed, existing, text)).ConfigureAwait(false);
      // Returns the stored row as it now stands.
      return NativeWriteResult.Done(await _store.GetCommentByIdAsync(existing.Id).ConfigureAwait(false));
    }

    /// <summary>
    /// Resolving a top-level comment also resolves its unresolved direct replies, target first.
    /// Reopening touches only the target.
    /// </summary>
    public async Task<NativeWriteResult> SetStatusAsync(ICommentThreadsExtension threads, Comment comment,
      bool resolve, ActingSubject subject, CancellationToken cancellationToken = default)
    {
      if (!CommentIdentity.IsConfirmedNative(comment) || comment.NativeId == null)
        return NativeWriteResult.Refused(Unconfirmed());

      var entry = EntryOf(comment);
      var listing = await threads.ListAsync(entry, CommentReadAuthority.ForPerson(subject), cancellationToken).ConfigureAwait(false);
      if (listing is CommentListing.Unknown unknown)
        return NativeWriteResult.Refused(Unreachable(unknown, comment.MainItemStore));
      var items = ((CommentListing.Complete)listing).Items;
      // The target is looked up in a fresh listing, so the version sent is the one the content
      // store holds now, not the local NativeVersion.
      var target = items.FirstOrDefault(item => item.NativeId == comment.NativeId);
      if (target == null)
      {
        // The comment vanished in the content store. The mirror is refreshed so the local row
        // follows, then the action is refused with not found.
        await RefreshQuietlyAsync(entry, subject).ConfigureAwait(false);
        return NativeWriteResult.Refused(Gone());
      }

      var wanted = resolve ? CommentStatus.Resolved : CommentStatus.Active;
      var steps = new List<NativeComment> { target };
      if (resolve && !target.IsReply)
        steps.AddRange(items.Where(item => item.ParentNativeId == target.NativeId && item.Status != CommentStatus.Resolved));

      // Local rows by native id, so a write-through can update the matching row and a step can
      // name its local comment id.
      var rows = await RowsOfAsync(comment).ConfigureAwait(false);
      var done = new List<CommentWriteStep>();
      var complete = true;
      foreach (var item in steps)
      {
        // A reply without a local row leaves row null. Its step then has no CommentId, and its
        // landed state is not written through.
        rows.TryGetValue(item.NativeId, out var row);
        var step = new CommentWriteStep
        {
          CommentId = row?.Id,
          NativeId = item.NativeId,
          Action = resolve ? "resolve" : "reopen"
        };
        done.Add(step);
        // An item already in the wanted state counts as done without a request.
        if (item.Status == wanted)
        {
          step.Outcome = "done";
          continue;
        }
        // The listed body is sent back unchanged, so only the status changes.
        var outcome = await threads.UpdateAsync(new CommentUpdateRequest(entry, item.NativeId,
          item.Version, item.Body, wanted, subject), cancellationToken).ConfigureAwait(false);
        var landed = await LandedAsync(threads, entry, item, outcome,
          candidate => candidate.Status == wanted && candidate.Version == item.Version + 1,
          subject, step, cancellationToken).ConfigureAwait(false);
        if (landed != null && row != null)
          await _store.WriteThroughAsync(comment.MainItemStore, comment.MainItemId,
            FactsOf(landed, row, row.Text)).ConfigureAwait(false);
        // A failure on the target stops the loop, since its replies are not attempted. A failed
        // reply is recorded, and the remaining replies are still tried.
        if (step.Outcome != "done")
        {
          complete = false;
          if (item == target) break;
        }
        row = null;
      }

      var updated = await _store.GetCommentByIdAsync(comment.Id).ConfigureAwait(false);
      // Done only when every step reached the wanted state. Otherwise a partial denial carries the
      // per-step outcomes and the current row.
      if (complete) return NativeWriteResult.Done(updated);
      return NativeWriteResult.Refused(PartialDenial(
        resolve ? "Resolving the thread stopped part-way." : "Reopening stopped.", done,
        comment.MainItemStore), updated);
    }

    public async Task<NativeWriteResult> DeleteAsync(ICommentThreadsExtension threads, Comment comment,
      ActingSubject subject, CancellationToken cancellationToken = default)
    {
      if (!CommentIdentity.IsConfirmedNative(comment) || comment.NativeId == null)
        return NativeWriteResult.Refused(Unconfirmed());

      var entry = EntryOf(comment);
      var listing = await threads.ListAsync(entry, CommentReadAuthority.ForPerson(subject), cancellationToken).ConfigureAwait(false);
      if (listing is CommentListing.Unknown unknown)
        return NativeWriteResult.Refused(Unreachable(unknown, comment.MainItemStore));
      var items = ((CommentListing.Complete)listing).Items;
      var target = items.FirstOrDefault(item => item.NativeId == comment.NativeId);
      // Already deleted in the content store, so the local rows are updated to match and the
      // delete reports success.
      if (target == null)
      {
        // Already gone in the content store: converge here too.
        await _store.RecordNativeDeletionAsync(comment.MainItemStore, comment.MainItemId, new[] { comment.NativeId })
          .ConfigureAwait(false);
        return NativeWriteResult.Done(null);
      }

      // The replies are deleted before the comment they answer.
      var order = items.Where(item => item.ParentNativeId == target.NativeId).ToList();
      order.Add(target);

      var rows = await RowsOfAsync(comment).ConfigureAwait(false);
      var steps = new List<CommentWriteStep>();
      foreach (var item in order)
      {
        rows.TryGetValue(item.NativeId, out var row);
        var step = new CommentWriteStep { CommentId = row?.Id, NativeId = item.NativeId, Action = "delete" };
        steps.Add(step);
        var outcome = await threads.DeleteAsync(new CommentDeleteRequest(entry, item.NativeId,
          item.Version, subject), cancellationToken).ConfigureAwait(false);
        var removed = await DeletedAsync(threads, entry, item, outcome, subject, step,
          cancellationToken).ConfigureAwait(false);
        // Each confirmed removal is recorded at once. If a later step fails, the local rows
        // already match what is gone.
        if (removed)
        {
          await _store.RecordNativeDeletionAsync(comment.MainItemStore, comment.MainItemId, new[] { item.NativeId })
            .ConfigureAwait(false);
          continue;
        }
        var updated = await _store.GetCommentByIdAsync(comment.Id).ConfigureAwait(false);
        // Stops at the first failure. With 3 replies where the third fails, steps.Count is 3 and
        // the message reads "2 of 3 replies". With no replies, or a first reply that fails, the
        // single step gives "The comment was not deleted."
        return NativeWriteResult.Refused(PartialDenial(
          steps.Count == 1
            ? "The comment was not deleted."
            : $"Deleting the thread stopped part-way: {steps.Count - 1} of {order.Count - 1} replies were deleted, the rest of the thread stays.",
          steps, comment.MainItemStore), updated);
      }
      // Null, because the row no longer exists locally.
      return NativeWriteResult.Done(null);
    }

    public async Task<NativeCommentCandidatesResponse> CandidatesAsync(ICommentThreadsExtension threads,
      Comment intent, ActingSubject subject, CancellationToken cancellationToken = default)
    {
      var entry = EntryOf(intent);
      // The refresh runs before the intent is read, so the returned row and state reflect the
      // refreshed mirror.
      var refresh = await _mirror.RefreshEntryAsync(entry, CommentReadAuthority.ForPerson(subject), cancellationToken: cancellationToken).ConfigureAwait(false);
      var @record = await _store.ReadIntentAsync(intent.Id).ConfigureAwait(false);
      var response = new NativeCommentCandidatesResponse
      {
        Comment = @record?.Row,
        NativeState = @record?.Row?.NativeState
      };
      // The listing could not be read, so no candidates are returned and the reason and message
      // are passed on.
      if (refresh.Kind == CommentMirrorRefreshKind.Unknown)
      {
        response.Listing = "unknown";
        response.ListingReason = refresh.Reason?.ToString();
        response.Message = refresh.Message;
        return response;
      }
      // The refresh gave no listing, so the refresh kind's name is reported as the reason.
      if (refresh.Listing == null)
      {
        response.Listing = "unknown";
        response.ListingReason = refresh.Kind.ToString();
        return response;
      }
      var open = @record == null ? null : OpenCommentIntent.Of(@record);
      // Candidates are built only for an open intent that is still uncertain; otherwise the row
      // and its state are returned alone.
      if (open == null || @record.Row.NativeState != "uncertain")
        return response;
      // Native ids already tied to a local row in this store are passed along so the
      // reconciliation can exclude them.
      var known = await _store.KnownNativeIdsAsync(intent.MainItemStore,
        refresh.Listing.Select(item => item.NativeId)).ConfigureAwait(false);
      foreach (var candidate in CommentIntentReconciliation.CandidatesOf(open, refresh.Listing, known))
        response.Candidates.Add(new NativeCommentCandidate
        {
          NativeId = candidate.NativeId,
          Text = candidate.BodyText,
          Created = candidate.CreatedAt.UtcDateTime,
          Updated = candidate.UpdatedAt.UtcDateTime,
          Version = candidate.Version,
          IsResolved = candidate.Status == CommentStatus.Resolved,
          BodyMatches = NativeCommentBodies.SameAsSent(open.Request.BodyParts, candidate.Body)
        });
      return response;
    }

    public async Task<NativeWriteResult> LinkAsync(ICommentThreadsExtension threads, Comment intent,
      string nativeId, ActingSubject subject, CancellationToken cancellationToken = default)
    {
      // Linking reruns the candidate search, so a candidate chosen from an older list must still
      // qualify now.
      var candidates = await CandidatesAsync(threads, intent, subject, cancellationToken).ConfigureAwait(false);
      // Linking twice to the same id succeeds without a change.
      if (candidates.NativeState == "native" && candidates.Comment?.NativeId == nativeId)
        return NativeWriteResult.Done(candidates.Comment);
      if (candidates.NativeState != "uncertain")
        return NativeWriteResult.Refused(NotUncertain());
      if (candidates.Listing != "complete")
        return NativeWriteResult.Refused(new CommentWriteDenial(HttpStatusCode.ServiceUnavailable,
          "store-unreachable", "The content store can't be reached for this entry right now.",
          candidates.ListingReason, retryable: true));
      if (!candidates.Candidates.Any(candidate => candidate.NativeId == nativeId))
        return NativeWriteResult.Refused(new CommentWriteDenial(HttpStatusCode.Conflict, "not-a-candidate",
          "That comment is not one this comment could be: it is already known, or its author, reply or field differ."));

      var entry = EntryOf(intent);
      // Listed once more to get the full current item, since a candidate carries only selected
      // fields.
      var listing = await threads.ListAsync(entry, CommentReadAuthority.ForPerson(subject), cancellationToken).ConfigureAwait(false);
      if (listing is CommentListing.Unknown unknown)
        return NativeWriteResult.Refused(Unreachable(unknown, intent.MainItemStore));
      var item = ((CommentListing.Complete)listing).Items.FirstOrDefault(current => current.NativeId == nativeId);
      if (item == null)
        return NativeWriteResult.Refused(Gone());
      // Prefers the freshly read row over the caller's argument.
      var row = candidates.Comment ?? intent;
      // False means the intent was adopted by another comment meanwhile, so this link is refused
      // rather than overwriting it.
      if (!await _store.AdoptIntentAsync(intent.Id, intent.MainItemStore, intent.MainItemId,
        FactsOf(item, row, NativeCommentBodies.Restore(item.BodyText, row.Text))).ConfigureAwait(false))
        return NativeWriteResult.Refused(new CommentWriteDenial(HttpStatusCode.Conflict, "not-a-candidate",
          "That comment was matched up with another one meanwhile."));
      return NativeWriteResult.Done(await _store.GetCommentByIdAsync(intent.Id).ConfigureAwait(false));
    }

    public async Task<NativeWriteResult> PostAgainAsync(ICommentThreadsExtension threads, Comment intent,
      ActingSubject subject, CancellationToken cancellationToken = default)
    {
      var @record = await _store.ReadIntentAsync(intent.Id).ConfigureAwait(false);
      var open = @record == null ? null : OpenCommentIntent.Of(@record);
      // Only an uncertain open intent can be posted again. The stored request, not the caller's
      // row, is what gets sent.
      if (open == null || @record.Row.NativeState != "uncertain")
        return NativeWriteResult.Refused(NotUncertain());
      var request = open.Request.ToRequest();
      // The entry limit and reachability are checked again, and a fresh snapshot of the native ids
      // present is taken. LimitDenial is not rerun.
      var before = await BeforeSetAsync(threads, request.Entry, request.Author, cancellationToken).ConfigureAwait(false);
      if (before.Denial != null)
        return NativeWriteResult.Refused(before.Denial);
      try
      {
        // False means the intent is no longer uncertain, for example because it was already linked
        // or discarded.
        if (!await _store.RestartIntentAsync(intent.Id, intent.MainItemStore, intent.MainItemId, before.Json).ConfigureAwait(false))
          return NativeWriteResult.Refused(NotUncertain());
      }
      catch (CommentPostingBusyException busy)
      {
        return NativeWriteResult.Refused(new CommentWriteDenial(HttpStatusCode.Conflict,
          "posting-in-progress", busy.Message, null, retryable: true));
      }
      // If the stored request was already moved to the entry, its field is null, so PostAsync will
      // not retry it as a field comment again.
      return await PostAsync(threads, @record.Row, request, open.Request.FieldRefused, cancellationToken).ConfigureAwait(false);
    }

    public async Task<NativeWriteResult> DiscardAsync(Comment intent)
    {
      // Removes the row only in the uncertain state. False is reported as not waiting for a
      // decision.
      if (!await _store.RemoveIntentAsync(intent.Id, intent.MainItemStore, intent.MainItemId, "uncertain").ConfigureAwait(false))
        return NativeWriteResult.Refused(NotUncertain());
      return NativeWriteResult.Done(null);
    }

    private static async Task<ReRead> ReReadAsync(ICommentThreadsExtension threads, ContentRef entry,
      string nativeId, ActingSubject subject, CancellationToken cancellationToken)
    {
      var listing = await threads.ListAsync(entry, CommentReadAuthority.ForPerson(subject), cancellationToken).ConfigureAwait(false);
      // Keeps an unreadable listing apart from a comment that is missing, so a caller cannot
      // report it gone when the store was simply unreachable.
      if (listing is CommentListing.Unknown)
        return new ReRead { Unknown = true };
      var item = ((CommentListing.Complete)listing).Items.FirstOrDefault(current => current.NativeId == nativeId);
      return new ReRead { Item = item };
    }

    /// <summary>
    /// The item as it now stands where the answer was lost, or nothing when it has not landed:
    /// the re-read item counts as the landed change only when it satisfies the check, so a
    /// concurrent edit by someone else is not reported done.
    /// </summary>
    private static async Task<NativeComment> LandedAsync(ICommentThreadsExtension threads,
      ContentRef entry, NativeComment before, CommentChangeOutcome outcome,
      Func<NativeComment, bool> landedAs, ActingSubject subject, CommentWriteStep step,
      CancellationToken cancellationToken)
    {
      switch (outcome)
      {
        case CommentChangeOutcome.Done done:
          step.Outcome = "done";
          // When Done carries no comment, the item is re-read; null then means it is no longer
          // listed.
          return done.Comment ?? (await ReReadAsync(threads, entry, before.NativeId, subject,
            cancellationToken).ConfigureAwait(false)).Item;
        case CommentChangeOutcome.Refused refused:
          step.Outcome = "refused";
          step.Reason = refused.Refusal.Reason.ToString();
          step.Message = refused.Refusal.Message;
          return null;
        case CommentChangeOutcome.Conflict conflict:
          step.Outcome = "conflict";
          step.Message = conflict.Message;
          return null;
        case CommentChangeOutcome.Uncertain uncertain:
          var reRead = await ReReadAsync(threads, entry, before.NativeId, subject, cancellationToken).ConfigureAwait(false);
          if (reRead.Item != null && landedAs(reRead.Item))
          {
            step.Outcome = "done";
            return reRead.Item;
          }
          // An unchanged version is reported as not-applied. Any other state, including an
          // unreadable listing, is reported as uncertain.
          step.Outcome = reRead.Item != null && reRead.Item.Version == before.Version ? "not-applied" : "uncertain";
          step.Message = uncertain.Message;
          return null;
        default:
          throw new InvalidOperationException("An unknown change outcome.");
      }
    }

    private static async Task<bool> DeletedAsync(ICommentThreadsExtension threads, ContentRef entry,
      NativeComment before, CommentChangeOutcome outcome, ActingSubject subject, CommentWriteStep step,
      CancellationToken cancellationToken)
    {
      switch (outcome)
      {
        case CommentChangeOutcome.Done _:
          step.Outcome = "done";
          return true;
        case CommentChangeOutcome.Refused refused:
          step.Outcome = "refused";
          step.Reason = refused.Refusal.Reason.ToString();
          step.Message = refused.Refusal.Message;
          return false;
        case CommentChangeOutcome.Conflict conflict:
          step.Outcome = "conflict";
          step.Message = conflict.Message;
          return false;
        case CommentChangeOutcome.Uncertain uncertain:
          var reRead = await ReReadAsync(threads, entry, before.NativeId, subject, cancellationToken).ConfigureAwait(false);
          // A lost delete counts as done only when the listing was read and the item is absent. An
          // unreadable listing never counts as deleted.
          if (!reRead.Unknown && reRead.Item == null)
          {
            step.Outcome = "done";
            return true;
          }
          // An unchanged version means the delete did not happen. Anything else stays uncertain.
          step.Outcome = reRead.Item != null && reRead.Item.Version == before.Version ? "not-applied" : "uncertain";
          step.Message = uncertain.Message;
          return false;
        default:
          throw new InvalidOperationException("An unknown change outcome.");
      }
    }

    private async Task<Dictionary<string, Comment>> RowsOfAsync(Comment comment)
    {
      var rows = await _store.GetNativeCommentsForEntriesAsync(
        new[] { new CommentEntry(comment.MainItemStore, comment.MainItemId) }, "*").ConfigureAwait(false);
      // Rows without a native id are dropped, and duplicates of one native id keep the first row.
      // Keys compare ordinally.
      return rows.Where(row => row.NativeId != null)
        .GroupBy(row => row.NativeId, StringComparer.Ordinal)
        .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
    }

    private async Task RefreshQuietlyAsync(ContentRef entry, ActingSubject subject)
    {
      // Failures are only logged, so a refresh problem never replaces the denial the caller is
      // about to return.
      try { await _mirror.RefreshEntryAsync(entry, CommentReadAuthority.ForPerson(subject)).ConfigureAwait(false); }
      catch (Exception exception) { _traceLog?.Warn<NativeCommentWrites>($"Refreshing a comment entry failed: {exception.Message}"); }
    }

    internal static ContentRef EntryOf(Comment row)
      => new ContentRef(row.MainItemStore, row.MainItemId, row.Language, VersionSelector.Current);

    /// <summary>
    /// The mirror row for a native comment, carrying the reply and field links and the version
    /// the content store confirmed.
    /// </summary>
    internal static NativeMirrorRow FactsOf(NativeComment item, Comment row, string ixrovikText)
    {
      // The resolved date is taken from the item's UpdatedAt. The author and creation time come
      // from the local row, with Created falling back to the item's time only when unset.
      var resolved = item.Status == CommentStatus.Resolved;
      return new NativeMirrorRow
      {
        NativeId = item.NativeId,
        NativeParentId = item.ParentNativeId,
        NativeFieldKey = row.NativeFieldKey,
        FieldId = row.FieldId,
        LocaleScope = row.LocaleScope ?? "entry",
        Language = row.Language,
        Version = row.Version,
        Text = ixrovikText == null ? item.BodyText : NativeCommentBodies.Restore(item.BodyText, ixrovikText),
        IsResolved = resolved,
        ResolvedBy = resolved ? ResolverName(item.ResolvedBy) : null,
        ResolvedDate = resolved ? item.UpdatedAt.UtcDateTime : (DateTime?)null,
        Author = row.Author,
        AuthorDisplayName = row.AuthorDisplayName,
        CmsAuthorId = item.CreatedBy.CmsUserId,
        Created = row.Created == default ? item.CreatedAt.UtcDateTime : row.Created,
        NativeVersion = item.Version
      };
    }

    /// <summary>
    /// The name a store gives a person, trimmed to the stored column: the login name, else the
    /// display name, else the CMS user id, and null where it gave none.
    /// </summary>
    private static string ResolverName(CommentAuthor author)
    {
      // Prefers the login name, then the display name, then the CMS user id. A 300-character name
      // keeps its first 255.
      var name = author?.Person?.UserName ?? author?.DisplayName ?? author?.CmsUserId;
      return name != null && name.Length > 255 ? name.Substring(0, 255) : name;
    }

    private static CommentWriteDenial Unconfirmed()
      => new CommentWriteDenial(HttpStatusCode.Conflict, "unconfirmed",
        "This comment is not confirmed by the content store yet; resolve its state first.");

    private static CommentWriteDenial NotUncertain()
      => new CommentWriteDenial(HttpStatusCode.Conflict, "not-uncertain",
        "This comment is not waiting for a decision.");

    private static CommentWriteDenial Gone()
      => new CommentWriteDenial(HttpStatusCode.NotFound, "comment-gone",
        "This comment no longer exists in the content store.");

    private static CommentWriteDenial NotApplied()
      => new CommentWriteDenial(HttpStatusCode.ServiceUnavailable, "not-applied",
        "The change did not reach the content store; nothing changed. Try again.", retryable: true);

    private static CommentWriteDenial ChangeUncertain(string message)
      => new CommentWriteDenial(HttpStatusCode.ServiceUnavailable, "change-uncertain",
        $"The content store's answer was lost and the comment could not be re-read; reload to see whether the change landed. ({message})");

    private static CommentWriteDenial ConflictDenial(string message)
      => new CommentWriteDenial(HttpStatusCode.Conflict, "conflict",
        $"This comment was changed in the content store since you read it; reload and try again. ({message})");

    private static CommentWriteDenial PartialDenial(string summary, List<CommentWriteStep> steps,
      string store = null)
    {
      // Picks the first step that did not finish.
      var failed = steps.FirstOrDefault(step => step.Outcome != "done");
      // When no step finished, the denial takes the shape of that single failure. A refused step
      // whose reason no longer parses falls to change-uncertain.
      if (failed != null && !steps.Any(step => step.Outcome == "done"))
      {
        var stateful = failed.Outcome switch
        {
          "refused" when Enum.TryParse<CommentWriteRefusalReason>(failed.Reason, out var reason) => CommentWriteDenial.From(
            new CommentWriteRefusal(reason, failed.Message ?? summary), store ?? string.Empty),
          "conflict" => ConflictDenial(failed.Message ?? summary),
          "not-applied" => NotApplied(),
          _ => ChangeUncertain(failed.Message ?? summary)
        };
        // Copies the chosen denial and attaches the steps list.
        return new CommentWriteDenial(stateful.Status, stateful.Code, stateful.Summary,
          stateful.Reason, stateful.Retryable, stateful.ConnectStore, steps);
      }
      // Some steps finished. The result is a 409 "partial" whose message appends the failed step's
      // message, for example "Reopening stopped. <message>".
      var message = failed?.Message == null ? summary : summary + " " + failed.Message;
      return new CommentWriteDenial(HttpStatusCode.Conflict, "partial", message,
        failed?.Reason, steps: steps);
    }

    /// <summary>
    /// Either Denial is set and the rest stay at their defaults, or Json and Items are filled and
    /// Denial is null.
    /// </summary>
    private sealed class BeforeSet
    {
      /// <summary>
      /// JSON array of the native ids listed before a post.
      /// </summary>
      public string Json;
      public CommentWriteDenial Denial;
      /// <summary>What the store held at the entry before the posting.</summary>
      public IReadOnlyList<NativeComment> Items = Array.Empty<NativeComment>();
    }

    /// <summary>
    /// One comment as the content store holds it right after a write where the answer was lost:
    /// an item only when it came back, and the listing's own unavailability kept apart from
    /// "gone", so the two are never reported alike.
    /// </summary>
    private sealed class ReRead
    {
      /// <summary>
      /// True when the listing could not be read; Item is then always null.
      /// </summary>
      public bool Unknown;
      public NativeComment Item;
    }
  }
}
