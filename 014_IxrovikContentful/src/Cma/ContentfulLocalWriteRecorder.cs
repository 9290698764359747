using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Ixrovik.Contentful.Preview;
using Ixrovik.Contentful.ReadAuthority;
using Ixrovik.Content;
using Ixrovik.Contentful.Reader;
using Ixrovik.Contentful.Webhooks;
using Ixrovik.Extensions.Changes;
using Ixrovik.Integrations.Kit;

namespace Ixrovik.Contentful.Cma;

/// <summary>Journals the writes this Contentful connection makes while serving an edit.</summary>
/// <remarks>
/// A preview answers the editor from Contentful's own reads. When Contentful has not yet
/// caught up with the webhook that announced one of those writes, a save an editor just
/// made would read back as it was before they saved it. Laying those reads over the page
/// makes the editor's own changes answer back to them.
///
/// Only the owner of the page in a <see cref="CmaCallContext"/> journals its writes. An
/// unowned call has no page to answer, and has no write derivable from its arguments
/// alone. A save is not one call: the owner is in its first direct Contentful
/// request, and identifies the route-resolved content while later draft, cached-publish,
/// and target reads run. A revision can be journalled before that content is attributable
/// from this call alone; the content read resolves it with the path Contentful reported
/// when the read actually served the edit.
///
/// This journals only what Contentful confirmed it stored. A live answer or a Delivery-
/// only refresh names the version that had, and only where a preview has routed by one.
/// Everything else describes an unmoved draft as moved again, so a later revision past
/// its last version cannot strand its owner.
///
/// Ordinary content JSON writes publish the target and draft version delivered by the
/// webhook, and can derive changed-value deltas from the edited JSON. Asset publication
/// binary work, deletion, and content save orchestration still journal the
/// truth that Contentful persisted something, without a ChangeSet claim. Asset file
/// updates are Contentful draft host mutations; a draft asset response is not a published
/// render revision and can retain an unsaved locale while Delivery still serves the old
/// image. They therefore journal the version Contentful answered with, and no changed values.
///
/// Once Contentful has accepted a request, a response the client could not read does
/// not say nothing was written. Such an answer is journalled as an opaque write, which
/// marks everything beneath the numbers already known as past. The answer is why an
/// editor's next read could not be served; the lasting mark is that what was known before
/// it no longer speaks for that resource.
/// </remarks>
internal class ContentfulLocalWriteRecorder : ICmaGateway, IDisposable
{
   private readonly ICmaGateway _inner;
   private readonly ContentfulLocalWrites _journal;
   private readonly ContentfulPersonItems? _items;

   /// <summary>Writes this connection makes on an owned call, recorded for an editor's own tag to see.</summary>
   /// <remarks>
   /// The <see cref="ContentfulLocalWrites"/> is what Contentful is asked to say. This is what
   /// the editor's custom tag asks of its page, in Kit's own words.
   /// </remarks>
   private readonly JournalledWrites? _writes;

   /// <summary>The reads this connection serves a reviewer from Contentful's own origin.</summary>
   private ContentfulReviewGuestAccess? _guests;

   private ContentfulManagementClient? _guestReads;

   private protected ContentfulLocalWriteRecorder(
      ICmaGateway inner,
      ContentfulLocalWrites journal,
      ContentfulPersonItems? items = null,
      JournalledWrites? writes = null)
   {
      // Wrap validates these arguments too. These checks guard the subclasses, which reach this
      // constructor directly.
      _inner = inner ?? throw new ArgumentNullException(nameof(inner));
      _journal = journal ?? throw new ArgumentNullException(nameof(journal));
      _items = items;
      _writes = writes;
   }

   /// <summary>The journal this connection's builds write to, persisted the way the protocol's other journals are.</summary>
   /// <remarks>
   /// A straggling webhook accepted after this host's answer must be refused by whoever runs
   /// the next build. What this connection wrote is the journalled answer
   /// <see cref="Ixrovik.Extensions.Changes.ChangeLog"/> joins onto that delivery, which is
   /// what makes it reportable as a change rather than only as an answer past it. Only an
   /// owned call journals it, because only an owner builds; which keeps changes the editor is
   /// not watching out of everyone else's log. A write that may have happened without an
   /// answer has no <see cref="Ixrovik.Extensions.Changes.RevisionIdentity"/> to report and
   /// is left to the read, which journals it from what it served.
   /// </remarks>
   /// <remarks>
   /// Keyed on what this connection decided to keep, since an entry being stored does not mean
   /// building it was productive: one of its own builds may already have refused it. That
   /// finding is left alone, for the same reason the answer above is left alone. A record is a
   /// build's conclusion and is never edited afterwards, so a later build has to see it where
   /// it asks, or the refusal stops holding anywhere but here. Once refused, records of that
   /// tick are no longer journalled.
   /// </remarks>
   internal static JournalledWrites JournalFor(
      ILocalWriteJournal journal,
      Func<string> store,
      ILogger? logger = null) =>
      new(
         journal ?? throw new ArgumentNullException(nameof(journal)),
         store,
         "Contentful",
         error => !MayHavePersisted(error),
         logger);

   /// <summary>The connection that records, or returns the one that already does.</summary>
   internal static ICmaGateway Wrap(
      ICmaGateway inner,
      ContentfulLocalWrites journal,
      ContentfulPersonItems? items = null,
      JournalledWrites? writes = null)
   {
      ArgumentNullException.ThrowIfNull(inner);
      ArgumentNullException.ThrowIfNull(journal);

      // An existing recorder is returned as it is, so the journal, items and writes passed to this
      // call are not used. Wrapping twice would journal every write twice.
      if (inner is ContentfulLocalWriteRecorder)
         return inner;

      // The subclass is chosen so that the wrapper implements exactly the optional interfaces the
      // inner gateway implements. A caller testing the wrapper for a capability then gets the same
      // answer it would get from the inner gateway. The casts to these interfaces further down
      // rely on the chosen subclass having that capability.
      bool children = inner is ICmaChildEntryGateway;
      bool published = inner is ICmaPublishedEntryGateway;
      bool roots = inner is ICmaRootRestoreGateway;

      return (children, published, roots) switch
      {
         (true, true, true) => // All optional capabilities
            new WithChildrenPublishedRoots(inner, journal, items, writes),
         (true, true, false) =>
            new WithChildrenPublished(inner, journal, items, writes),
         (true, false, true) =>
            new WithChildrenRoots(inner, journal, items, writes),
         (false, true, true) =>
            new WithPublishedRoots(inner, journal, items, writes),
         (true, false, false) =>
            new WithChildren(inner, journal, items, writes),
         (false, true, false) =>
            new WithPublished(inner, journal, items, writes),
         (false, false, true) =>
            new WithRoots(inner, journal, items, writes),
         _ => new ContentfulLocalWriteRecorder(inner, journal, items, writes) // No optional capabilities
      };
   }

   internal ICmaGateway Inner => _inner;

   /// <summary>Give this connection the origin, and the only origin, its review guests' reads use be served from.</summary>
   /// <remarks>
   /// The knowledge base may stay empty, and Contentful Preview does not look at what
   /// it holds. The counterpart's own write filing is still recorded, since a guest
   /// asks to <a href="https://www.contentful.com/developers/docs/tutorials/editorial-workflows/revision-and-review/">leave a comment</a>,
   /// and the guest reading our previews is what routes Contentful's delivery at
   /// least to the content the review already holds.
   /// </remarks>
   internal void ServeReviewGuests(ContentfulReviewGuestAccess access, ContentfulOptions options)
   {
      ArgumentNullException.ThrowIfNull(access);
      ArgumentNullException.ThrowIfNull(options);

      // The guest client gets its credentials from GuestReadSelector. Any operation the access
      // gives no credential for fails before a request is made.
      _guestReads = new ContentfulManagementClient(
         options,
         tokenSelector: new GuestReadSelector(access));
      _guests = access;
   }

   /// <summary>
   /// The origin an editor's read is served from.
   /// </summary>
   private ICmaGateway Reads(CmaCallContext? context, out bool guest)
   {
      // A call counts as a guest call only when ServeReviewGuests has run and the access
      // recognises the subject. A null context passes a null subject. _guests is set in the same
      // method as _guestReads, so it is not null whenever _guestReads is not.
      guest = _guestReads is not null
              && _guests!.GuestFor(context?.Subject) is not null;

      // Only reads choose between origins here. Every write, and every member not routed through
      // Reads, always goes to _inner.
      return guest ? _guestReads! : _inner;
   }

   private ICmaGateway Reads(CmaCallContext? context) => Reads(context, out _);

   public async Task<CmaEntry> PutEntryAsync(
      string entryId,
      int version,
      JsonObject fields,
      CancellationToken ct = default,
      CmaCallContext? context = null)
   {
      string record = entryId;

      var answer = await JournalledEntryWrite(
                           entryId,
                           version,
                           () => _inner.PutEntryAsync(entryId, version, fields, ct, context),
                           ct)
                        .ConfigureAwait(false);
      // The journal records the entry under the id the caller passed, not one taken from the
      // answer.
      return Noted(record, answer, contentTypeId: null, context);
   }

   public async Task<CmaEntry> PatchEntryAsync(
      string entryId,
      int version,
      JsonArray operations,
      CancellationToken ct = default,
      CmaCallContext? context = null)
   {
      string record = entryId;

      var answer = await JournalledEntryWrite(
                           entryId,
                           version,
                           () => _inner.PatchEntryAsync(entryId, version, operations, ct, context),
                           ct)
                        .ConfigureAwait(false);
      return Noted(record, answer, contentTypeId: null, context);
   }

   public async Task<CmaEntry> CreateEntryAsync(
      string entryId,
      string contentTypeId,
      JsonObject fields,
      CancellationToken ct = default,
      CmaCallContext? context = null)
   {
      string record = entryId;

      // Creation goes through Written alone, without JournalledWrite. There is no base version to
      // differ from, so it yields no changed-value deltas.
      var answer = await Written(() =>
                                    _inner.CreateEntryAsync(entryId, contentTypeId, fields, ct, context))
                        .ConfigureAwait(false);
      return Noted(record, answer, contentTypeId, context);
   }

   public async Task DeleteEntryAsync(string entryId, CancellationToken ct = default, CmaCallContext? context = null)
   {
      await Written(() => _inner.DeleteEntryAsync(entryId, ct, context)).ConfigureAwait(false);
      // This line is reached only when the delete returned normally. A delete that threw has
      // already been noted as opaque if it may have persisted, and it is never recorded here as
      // deleted.
      _journal.NoteDeleted(entryId, context);
      _items?.NoteDeleted(ContentfulResourceKind.Entry, entryId, context);
   }

   public async Task DeleteEntryAsync(
      string entryId,
      int version,
      CancellationToken ct = default,
      CmaCallContext? context = null)
   {
      await Written(() => _inner.DeleteEntryAsync(entryId, version, ct, context)).ConfigureAwait(false);
      // This follows the same rule as the unversioned delete: the deletion is noted in the
      // journal, then in items, only after Contentful answered.
      _journal.NoteDeleted(entryId, context);
      _items?.NoteDeleted(ContentfulResourceKind.Entry, entryId, context);
   }

   public async Task<CmaEntry> UnpublishEntryAsync(
      string entryId,
      int version,
      CancellationToken ct = default,
      CmaCallContext? context = null)
   {
      string record = entryId;

      // Unpublishing leaves the draft in place, and a later edit moves it on from what was
      // returned here, so recording the target sends every read that could still serve the
      // published version back to the network for a draft that already wrote on.
      var answer = await Written(() => _inner.UnpublishEntryAsync(entryId, version, ct, context))
                        .ConfigureAwait(false);
      return Noted(record, answer, contentTypeId: null, context);
   }

   public async Task<CmaEntry> PublishEntryAsync(
      string entryId,
      int version,
      CancellationToken ct = default,
      CmaCallContext? context = null)
   {
      string record = entryId;

      var answer = await Written(() => _inner.PublishEntryAsync(entryId, version, ct, context))
                        .ConfigureAwait(false);
      return Noted(record, answer, contentTypeId: null, context);
   }

   public async Task<CmaEntry?> UnpublishEntryAsync(
      string entryId,
      CancellationToken ct = default,
      CmaCallContext? context = null)
   {
      var answer = await Written(() => _inner.UnpublishEntryAsync(entryId, ct, context))
                        .ConfigureAwait(false);
      // A null answer records nothing beyond what Written already did, which is forgetting the
      // read scope. No entry revision is noted.
      return answer is null ? null : Noted(entryId, answer, contentTypeId: null, context);
   }

   public async Task<CmaEntry> ArchiveEntryAsync(
      string entryId,
      int version,
      CancellationToken ct = default,
      CmaCallContext? context = null)
   {
      string record = entryId;

      var answer = await Written(() => _inner.ArchiveEntryAsync(entryId, version, ct, context))
                        .ConfigureAwait(false);
      return Noted(record, answer, contentTypeId: null, context);
   }

   public async Task<CmaEntry> UnarchiveEntryAsync(
      string entryId,
      int version,
      CancellationToken ct = default,
      CmaCallContext? context = null)
   {
      string record = entryId;

      var answer = await Written(() => _inner.UnarchiveEntryAsync(entryId, version, ct, context))
                        .ConfigureAwait(false);
      return Noted(record, answer, contentTypeId: null, context);
   }

   /// <summary>
   /// The journal's result is what the caller receives, not the raw answer. Items is told
   /// afterwards and only when present.
   /// </summary>
   private CmaEntry Noted(string entryId, CmaEntry answer, string? contentTypeId, CmaCallContext? context)
   {
      var result = _journal.NoteWritten(entryId, answer, contentTypeId, context);
      _items?.NoteWritten(context, entryId, answer);
      return result;
   }

   /// <summary>Runs a write, journalling it as completed whether or not its answer is in hand.</summary>
   private async Task<T> Written<T>(Func<Task<T>> write)
   {
      try
      {
         return await write().ConfigureAwait(false);
      }
      catch (Exception error) when (MayHavePersisted(error))
      {
         // Only a failure that may have persisted reaches this point. The when filter lets a
         // refusal propagate without entering the catch, so a refused write leaves the journal
         // untouched. The throw rethrows the original exception, so the caller still sees it.
         _journal.NoteOpaqueWrite();
         throw;
      }
      finally
      {
         // After the write returns, the published this call learned from Contentful describes a
         // draft that has moved on from it, so the next read wants the network again. ADR-0027.
         ContentfulCmaReadScope.ForgetCurrent();
      }
   }

   /// <summary>Runs a bodiless write, journalling it as completed even when it throws.</summary>
   private async Task Written(Func<Task> write)
   {
      try
      {
         await write().ConfigureAwait(false);
      }
      catch (Exception error) when (MayHavePersisted(error))
      {
         _journal.NoteOpaqueWrite();
         throw;
      }
      finally
      {
         // This runs whatever the outcome, so a refused bodiless write still drops the current
         // read scope.
         ContentfulCmaReadScope.ForgetCurrent();
      }
   }

   /// <summary>
   /// Runs a write that produces no revision a persisted webhook could refuse, recorded as
   /// past everything known before it whether or not the answer came back.
   /// </summary>
   private async Task<T> Opaque<T>(Func<Task<T>> write)
   {
      try
      {
         return await write().ConfigureAwait(false);
      }
      finally
      {
         // This runs in finally, so an opaque write is noted on success and on every failure,
         // refusals included. Written instead notes one only when MayHavePersisted holds. A
         // refused asset write therefore still marks what was known as past.
         _journal.NoteOpaqueWrite();
         ContentfulCmaReadScope.ForgetCurrent();
      }
   }

   private async Task Opaque(Func<Task> write)
   {
      try
      {
         await write().ConfigureAwait(false);
      }
      finally
      {
         _journal.NoteOpaqueWrite();
         ContentfulCmaReadScope.ForgetCurrent();
      }
   }

   /// <summary>Runs a write on an asset, journalled and taking the asset out of the observed set it belongs to.</summary>
   private async Task<T> Opaque<T>(string assetId, Func<Task<T>> write)
   {
      try
      {
         // The inner Opaque notes the opaque write and forgets the read scope first. The asset
         // leaves the observed set afterwards, and it leaves even when the write threw.
         return await Opaque(write).ConfigureAwait(false);
      }
      finally
      {
         _items?.NoteGone(ContentfulResourceKind.Asset, assetId);
      }
   }

   private async Task Opaque(string assetId, Func<Task> write)
   {
      try
      {
         // This keeps the same order as the generic overload: journal and scope first, then the
         // asset is dropped from the observed set in every case.
         await Opaque(write).ConfigureAwait(false);
      }
      finally
      {
         _items?.NoteGone(ContentfulResourceKind.Asset, assetId);
      }
   }

   /// <summary>Whether a write that failed may still have been accepted, and what it left behind.</summary>
   /// <remarks>
   /// Only an answer Contentful refused proves that nothing happened. Rejected
   /// content, a conflict, a forbidden, and a request over the limit all came with an HTTP
   /// status, so Contentful refused them, as it did any other client error status.
   /// Everything else, a timeout included, may have been persisted before the connection
   /// failed; silence afterwards behaves the same as the request having gone through.
   /// <para/>
   /// These are Contentful's answers seen by the client that sent them. A quota of a
   /// tenant's own, and a quota protecting the host itself, are downstream of this one and
   /// spoken for further up the chain: both only ever refuse before anything is accepted.
   /// </remarks>
   internal static bool MayHavePersisted(Exception error) =>
      error switch
      {
         CmaVersionConflictException
               or CmaForbiddenException or CmaUnauthorizedException
               or CmaRateLimitException
               or CmaValidationFailedException
               or ContentOperationRefusedException => false,
         HttpRequestException
         {
            // A status in 400 to 499 means Contentful refused the request, so nothing was stored.
            // A 503, or an HttpRequestException with no status at all such as a dropped
            // connection, falls through to true. For example 409 gives false, 503 gives true, and
            // a null status gives true.
            StatusCode: {} status
         } when (int) status is >= 400 and < 500 => false,
         _ => true
      };

   // Reads

   public async Task<CmaEntry> GetEntryAsync(string entryId, CancellationToken ct = default,
                                             CmaCallContext? context = null)
   {
      var entry = await Reads(context, out var guest).GetEntryAsync(entryId, ct, context)
                       .ConfigureAwait(false);

      // A guest sees only what its grant allows, which is not what the delivery rendered,
      // so letting its version stand as the answered revision would assert that the
      // rendering the editor is looking at shows a state it does not.
      if (!guest)
         await ObserveAsync("entry", entryId, entry.Version, entry.Fields, ct).ConfigureAwait(false);
      return entry;
   }

   /// <summary>
   /// An upload has no asset id yet, so only the opaque note and the scope reset apply, and no
   /// observed set changes.
   /// </summary>
   public Task<string> UploadBinaryAsync(
      Stream stream,
      long length,
      CancellationToken ct = default,
      CmaCallContext? context = null) =>
      Opaque(() => _inner.UploadBinaryAsync(stream, length, ct, context));

   /// <summary>
   /// Asset creation is never journalled with a revision. It is noted as opaque, and the asset
   /// leaves the observed set whatever the outcome.
   /// </summary>
   public Task<int> CreateAssetAsync(string assetId, string title, string fileName, string contentType,
                                     string uploadId, string? locale,
                                     CancellationToken ct = default, CmaCallContext? context = null) =>
      Opaque(assetId, () => _inner.CreateAssetAsync(
                assetId, title, fileName, contentType, uploadId, locale, ct, context));

   public Task ProcessAssetAsync(string assetId, string? locale, int version,
                                 CancellationToken ct = default, CmaCallContext? context = null) =>
      Opaque(assetId, () => _inner.ProcessAssetAsync(assetId, locale, version, ct, context));

   public Task<string?> TryGetAssetUrlAsync(string assetId, string? locale,
                                            CancellationToken ct = default, CmaCallContext? context = null) =>
      // The binary is what the URL points at, so a live check here is wasted either way.
      Reads(context).TryGetAssetUrlAsync(assetId, locale, ct, context);

   public Task<(string? Url, int? Version)> TryGetProcessedAssetAsync(
      string assetId,
      string? locale,
      CancellationToken ct = default,
      CmaCallContext? context = null) =>
      Reads(context).TryGetProcessedAssetAsync(assetId, locale, ct, context);

   public Task<int?> TryGetAssetVersionAsync(string assetId, CancellationToken ct = default,
                                             CmaCallContext? context = null) =>
      Reads(context).TryGetAssetVersionAsync(assetId, ct, context);

   public Task<CmaAsset> PublishAssetAsync(string assetId, int version,
                                           CancellationToken ct = default, CmaCallContext? context = null) =>
      Opaque(assetId, () => _inner.PublishAssetAsync(assetId, version, ct, context));

   public Task<CmaAsset> UnpublishAssetAsync(string assetId, int version,
                                             CancellationToken ct = default, CmaCallContext? context = null) =>
      Opaque(assetId, () => _inner.UnpublishAssetAsync(assetId, version, ct, context));

   public Task<CmaAsset> ArchiveAssetAsync(string assetId, int version,
                                           CancellationToken ct = default, CmaCallContext? context = null) =>
      Opaque(assetId, () => _inner.ArchiveAssetAsync(assetId, version, ct, context));

   public Task<CmaAsset> UnarchiveAssetAsync(string assetId, int version,
                                             CancellationToken ct = default, CmaCallContext? context = null) =>
      Opaque(assetId, () => _inner.UnarchiveAssetAsync(assetId, version, ct, context));

   public Task DeleteAssetAsync(string assetId, CancellationToken ct = default,
                                CmaCallContext? context = null) =>
      Opaque(assetId, () => _inner.DeleteAssetAsync(assetId, ct, context));

   public Task DeleteDraftAssetAsync(string assetId, int version,
                                     CancellationToken ct = default, CmaCallContext? context = null) =>
      Opaque(assetId, () => _inner.DeleteDraftAssetAsync(assetId, version, ct, context));

   public Task<int> UpdateAssetFileAsync(
      string assetId,
      string? title,
      string fileName,
      string contentType,
      string uploadId,
      string? locale,
      int version,
      CancellationToken ct = default,
      CmaCallContext? context = null) =>
      Opaque(assetId, () => JournalledWrite("asset", assetId, version,
             () => _inner.UpdateAssetFileAsync(
                assetId, title, fileName, contentType, uploadId, locale, version, ct, context),
             ack => new JournalledWriteAnswer(
                     ContentfulRevisions.OfDelivered(ack), null, null),
             ct));

   public Task<CmaSysState?> GetAssetStateAsync(string assetId, CancellationToken ct = default,
                                                CmaCallContext? context = null) =>
      Reads(context).GetAssetStateAsync(assetId, ct, context);

   /// <summary>
   /// Scheduled actions go straight to _inner. They are neither journalled nor routed to the guest
   /// origin.
   /// </summary>
   public Task<CmaScheduledAction> CreateScheduledActionAsync(string entryId, CmaScheduledActionKind action,
                                                              DateTimeOffset scheduledFor,
                                                              CancellationToken ct = default,
                                                              CmaCallContext? context = null) =>
      _inner.CreateScheduledActionAsync(entryId, action, scheduledFor, ct, context);

   public Task<IReadOnlyList<CmaScheduledAction>> GetScheduledActionsAsync(
      string entryId,
      CancellationToken ct = default,
      CmaCallContext? context = null) => _inner.GetScheduledActionsAsync(entryId, ct, context);

   public Task<CmaScheduledAction?> CancelScheduledActionAsync(string actionId,
                                                               CancellationToken ct = default,
                                                               CmaCallContext? context = null) =>
      _inner.CancelScheduledActionAsync(actionId, ct, context);

   public Task<IReadOnlyList<CmaEditorInterface>> GetEditorInterfacesAsync(
      CancellationToken ct = default,
      CmaCallContext? context = null) =>
      Reads(context).GetEditorInterfacesAsync(ct, context);

   public Task<JsonObject> ReadDocumentAsync(
      CmaDocumentRead read,
      CancellationToken ct = default,
      CmaCallContext? context = null) =>
         Reads(context).ReadDocumentAsync(read, ct, context);

   /// <summary>
   /// This always asks _inner, even for a guest call, so the answer reflects the connection's own
   /// credentials.
   /// </summary>
   public Task<bool?> SpaceAdministratorAsync(CancellationToken ct = default, CmaCallContext? context = null) =>
      _inner.SpaceAdministratorAsync(ct, context);

   public async Task<CmaAsset> GetAssetAsync(
      string assetId,
      CancellationToken ct = default,
      CmaCallContext? context = null)
   {
      var asset = await Reads(context, out var guest).GetAssetAsync(assetId, ct, context)
                       .ConfigureAwait(false);

      // Assets are content too, and a change made to one is journalled the same way.
      if (!guest)
         await ObserveAsync("asset", assetId, asset.Version, asset.Fields, ct).ConfigureAwait(false);
      return asset;
   }

   public Task<CmaAsset> PutAssetAsync(string assetId, int version, JsonObject fields,
                                       CancellationToken ct = default, CmaCallContext? context = null) =>
      Opaque(assetId, () => JournalledWrite("asset", assetId, version,
             () => _inner.PutAssetAsync(assetId, version, fields, ct, context),
             asset => Answer(assetId, version, asset.Version, asset.Fields), ct));

   public Task<bool> EnsureTagAsync(string tagId, string name, CancellationToken ct = default,
                                    CmaCallContext? context = null) =>
      _inner.EnsureTagAsync(tagId, name, ct, context);

   public Task<CmaAsset> PutAssetTagsAsync(string assetId, int version, JsonObject fields,
                                           IReadOnlyList<string> tagIds, CancellationToken ct = default,
                                           CmaCallContext? context = null) =>
      Opaque(assetId, () => JournalledWrite("asset", assetId, version,
             () => _inner.PutAssetTagsAsync(assetId, version, fields, tagIds, ct, context),
             asset => Answer(assetId, version, asset.Version, asset.Fields), ct));

   /// <summary>
   /// Comment calls pass straight through, so they neither journal nor forget the read scope.
   /// </summary>
   public Task<CmaCommentListing>
      GetEntryCommentsAsync(string entryId, CancellationToken ct = default, CmaCallContext? context = null) =>
      _inner.GetEntryCommentsAsync(entryId, ct, context);

   public Task<CmaCommentCreateResult> CreateEntryCommentAsync(
      CmaCommentCreate comment,
      CancellationToken ct = default,
      CmaCallContext? context = null) => _inner.CreateEntryCommentAsync(comment, ct, context);

   public Task<CmaCommentWriteResult> UpdateEntryCommentAsync(string entryId, string commentId, int version,
                                                              CmaCommentDocument body, CmaCommentStatus status,
                                                              CancellationToken ct = default,
                                                              CmaCallContext? context = null) =>
      _inner.UpdateEntryCommentAsync(entryId, commentId, version, body, status, ct, context);

   public Task<CmaCommentWriteResult> DeleteEntryCommentAsync(
      string entryId,
      string commentId,
      int version,
      CancellationToken ct = default,
      CmaCallContext? context = null) =>
      _inner.DeleteEntryCommentAsync(entryId, commentId, version, ct, context);

   public Task<CmaSpaceUserRead?> GetSpaceUserAsync(string userId, CancellationToken ct = default,
                                                    CmaCallContext? context = null) =>
      _inner.GetSpaceUserAsync(userId, ct, context);

   public Task<CmaEntrySnapshotPage> GetEntrySnapshotsAsync(
      string entryId,
      int skip,
      int limit,
      CancellationToken ct = default,
      CmaCallContext? context = null) => _inner.GetEntrySnapshotsAsync(entryId, skip, limit, ct, context);

   public Task<CmaEntrySnapshot> GetEntrySnapshotAsync(
      string entryId,
      string snapshotId,
      CancellationToken ct = default,
      CmaCallContext? context = null) =>
      _inner.GetEntrySnapshotAsync(entryId, snapshotId, ct, context);

   public Task<IReadOnlyList<CmaEntryResource>> GetEntriesLinkingToAsync(
      string entryId,
      CancellationToken ct = default,
      CmaCallContext? context = null) =>
      ((ICmaChildEntryGateway) Reads(context)).GetEntriesLinkingToAsync(entryId, ct, context);

   public Task<IReadOnlyList<CmaEntryResource>> GetEntriesLinkingToAssetAsync(
      string assetId,
      CancellationToken ct = default,
      CmaCallContext? context = null) =>
      ((ICmaChildEntryGateway) Reads(context)).GetEntriesLinkingToAssetAsync(assetId, ct, context);

   public Task<CmaPublishedEntry?> GetPublishedEntryAsync(string entryId, CancellationToken ct = default,
                                                          CmaCallContext? context = null) =>
      ((ICmaPublishedEntryGateway) Reads(context)).GetPublishedEntryAsync(entryId, ct, context);

   public async Task<CmaEntry> CreateRootAsync(
      string entryId,
      string contentTypeId,
      JsonObject resource,
      CancellationToken ct = default,
      CmaCallContext? context = null)
   {
      string record = entryId;

      var answer = await Written(() =>
                                    ((ICmaRootRestoreGateway) _inner).CreateRootAsync(
                                       entryId, contentTypeId, resource, ct, context))
                        .ConfigureAwait(false);
      return Noted(record, answer, contentTypeId, context);
   }

   public async Task<CmaEntry> PutRootAsync(
      string entryId,
      int version,
      JsonObject resource,
      CancellationToken ct = default,
      CmaCallContext? context = null)
   {
      string record = entryId;

      var answer = await JournalledEntryWrite(
                           entryId,
                           version,
                           () => ((ICmaRootRestoreGateway) _inner).PutRootAsync(
                              entryId, version, resource, ct, context),
                           ct)
                        .ConfigureAwait(false);
      return Noted(record, answer, contentTypeId: null, context);
   }

   private Task<CmaEntry> JournalledEntryWrite(
      string entryId,
      int baseVersion,
      Func<Task<CmaEntry>> write,
      CancellationToken ct) =>
      JournalledWrite("entry", entryId, baseVersion,
                      () => Written(write),
                      entry => Answer(entryId, baseVersion, entry.Version, entry.Fields),
                      ct);

   /// <summary>
   /// Runs <paramref name="write"/> and journals its durable answer when this is an owned call.
   /// </summary>
   /// <remarks>
   /// Only an owner builds, and only an owner's build keeps what it kept anywhere but in its
   /// own result, so a write without one has nowhere to go. Its delivery is then resolved
   /// from what the reads observe instead.
   /// </remarks>
   private Task<T> JournalledWrite<T>(
      string kind,
      string id,
      int baseVersion,
      Func<Task<T>> write,
      Func<T, JournalledWriteAnswer> answered,
      CancellationToken ct) =>
      _writes is null
         ? write()
         : _writes.RunAsync(kind, id,
                            () => ContentfulRevisions.OfDelivered(baseVersion),
                            write, answered, ct);

   /// <summary>
   /// What this connection wrote, in Kit's own words, for the change this connection's build
   /// makes of the item it wrote, or nothing where there is no asserted base to differ from.
   /// </summary>
   /// <remarks>
   /// What is derived is the change this answer was built to make: the keys its caller sent, and
   /// the values Contentful settled on for that same build. A response whose base has stopped
   /// describing the item yields no delta at all rather than a false one. Fields the knowledge
   /// base has no type for are still observed, with the value Contentful accepted.
   /// </remarks>
   private static JournalledWriteAnswer Answer(
      string id,
      int baseVersion,
      int version,
      JsonObject? fields) =>
      new(
         ContentfulRevisions.OfDelivered(version),
         // The remainder of the write, derived against what this connection believes the item
         // was at its base: that is what published by this answer, so nothing but the fields
         // that change is in it. Nothing is derived when that base is not asserted, or when the
         // answer names no values.
         Deltas(ContentfulWriteBase.Of(id, baseVersion), fields),
         // Observed with the values Contentful settled on for these fields, which is what this
         // build will run against, rather than with what its caller sent.
         fields is null ? null : ContentfulObservedValues.Of(fields));

   /// <summary>
   /// The changes between what this connection believes a write found and what it published,
   /// or nothing where either is unknown.
   /// </summary>
   internal static IReadOnlyList<LocalWriteDelta>? Deltas(
      JsonObject? writeBase,
      JsonObject? answer) =>
      writeBase is not null && answer is not null
         ? ContentfulObservedValues.Diff(writeBase, answer)
         : null;

   /// <summary>
   /// For a gateway that may or may not be recording: journal what a view served when it is,
   /// and do nothing when it is not, which is every gateway outside a preview.
   /// </summary>
   /// <remarks>
   /// The owned view reads through a plain client on purpose, and this is what keeps a view
   /// that serves a page from nothing from every read its call runs having to say so.
   /// </remarks>
   internal static Task ObserveViewAsync(
      ICmaGateway gateway,
      string kind,
      string id,
      int version,
      JsonObject? fields) =>
      gateway is ContentfulLocalWriteRecorder recorded
         ? recorded.ObserveAsync(kind, id, version, fields)
         : Task.CompletedTask;

   /// <summary>
   /// A read that came back without fields, or a recorder with no JournalledWrites, observes
   /// nothing. Version and fields are captured in lambdas, so nothing is built unless the journal
   /// asks for it.
   /// </summary>
   private Task ObserveAsync(string kind, string id, int version, JsonObject? fields,
                             CancellationToken ct = default) =>
      _writes is null || fields is null
         ? Task.CompletedTask
         : _writes.ObserveAsync(kind, id, () => ContentfulRevisions.OfDelivered(version),
                                () => ContentfulObservedValues.Of(fields), ct);

   public void Dispose()
   {
      // The recorder owns both clients: disposing it disposes the guest client and, when it is
      // disposable, the wrapped gateway. A gateway shared elsewhere should therefore not be
      // wrapped by something that is disposed.
      _guestReads?.Dispose();
      (_inner as IDisposable)?.Dispose();
   }

   private sealed class GuestReadSelector(ContentfulReviewGuestAccess access) : ICmaTokenSelector
   {
      public ValueTask<CmaCredential> SelectAsync(ActingSubject subject, CmaOperation operation,
                                                  CancellationToken ct) =>
         ValueTask.FromResult(
            access.CredentialFor(subject, operation)
            ?? throw new ContentOperationRefusedException(
               ContentOperationRefusalReason.NotPermitted,
               "A review guest only reads; this Contentful call is not a read."));
   }

   /// <summary>
   /// These subclasses add no behaviour. They exist only so that the type advertises the inner
   /// gateway's optional interfaces, whose members the base class already implements.
   /// </summary>
   private sealed class WithChildren
   (
      ICmaGateway inner,
      ContentfulLocalWrites journal,
      ContentfulPersonItems? items,
      JournalledWrites? writes
   ) : ContentfulLocalWriteRecorder(inner, journal, items, writes), ICmaChildEntryGateway;

   private sealed class WithPublished
   (
      ICmaGateway inner,
      ContentfulLocalWrites journal,
      ContentfulPersonItems? items,
      JournalledWrites? writes
   ) : ContentfulLocalWriteRecorder(inner, journal, items, writes), ICmaPublishedEntryGateway;

   private sealed class WithRoots
   (
      ICmaGateway inner,
      ContentfulLocalWrites journal,
      ContentfulPersonItems? items,
      JournalledWrites? writes
   ) : ContentfulLocalWriteRecorder(inner, journal, items, writes), ICmaRootRestoreGateway;

   private sealed class WithChildrenPublished
   (
      ICmaGateway inner,
      ContentfulLocalWrites journal,
      ContentfulPersonItems? items,
      JournalledWrites? writes
   ) : ContentfulLocalWriteRecorder(inner, journal, items, writes), ICmaChildEntryGateway,
       ICmaPublishedEntryGateway;

   private sealed class WithChildrenRoots(
      ICmaGateway inner,
      ContentfulLocalWrites journal,
      ContentfulPersonItems? items,
      JournalledWrites? writes
   ) : ContentfulLocalWriteRecorder(inner, journal, items, writes), ICmaChildEntryGateway,
       ICmaRootRestoreGateway;

   private sealed class WithPublishedRoots(
      ICmaGateway inner,
      ContentfulLocalWrites journal,
      ContentfulPersonItems? items,
      JournalledWrites? writes
   ) : ContentfulLocalWriteRecorder(inner, journal, items, writes), ICmaPublishedEntryGateway,
       ICmaRootRestoreGateway;

   private sealed class WithChildrenPublishedRoots(
      ICmaGateway inner,
      ContentfulLocalWrites journal,
      ContentfulPersonItems? items,
      JournalledWrites? writes
   ) : ContentfulLocalWriteRecorder(inner, journal, items, writes), ICmaChildEntryGateway,
       ICmaPublishedEntryGateway,
       ICmaRootRestoreGateway;
}
