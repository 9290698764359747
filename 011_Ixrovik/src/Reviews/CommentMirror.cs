using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Comments;
using Ixrovik.Operations;
using Ixrovik.Security;

namespace Ixrovik.Reviews
{
    /// <summary>
    /// Brings one entry's native comment thread into the mirror.
    ///
    /// The mirror is a <b>cache of the native thread</b> for one entry. Whether a listing may be
    /// written is decided by the store's generation check, never by this class looking at a
    /// timestamp.
    ///
    /// Above the store sits one short reuse window. Two page loads an instant apart need not
    /// list twice, and an error-shaped listing (<see cref="CommentListing.Unknown"/>) never
    /// counts as a listing in the first place.
    /// </summary>
    public class CommentMirror
    {
        /// <summary>How long a confirmed listing needs no second trip.</summary>
        public static readonly TimeSpan ReuseWindow = TimeSpan.FromSeconds(20);

        /// <summary>Prefix that keys a native author who has no account name.</summary>
        public const string CmsUserAuthorPrefix = "cms-user:";

        // Flights are process-wide, so every mirror instance over the same store shares them.
        private static readonly ConcurrentDictionary<string, Lazy<Task<CommentMirrorRefresh>>> InFlight =
            new ConcurrentDictionary<string, Lazy<Task<CommentMirrorRefresh>>>(StringComparer.Ordinal);

        private static readonly ConcurrentDictionary<string, Lazy<Task<CommentMirrorPage>>> PageFlights =
            new ConcurrentDictionary<string, Lazy<Task<CommentMirrorPage>>>(StringComparer.Ordinal);

        private readonly CommentsStore _store;
        private readonly Action<ContractRow, Guid> _changed;
        private readonly ITraceLog _traceLog;

        public CommentMirror(CommentsStore store, EventBroadcaster eventBroadcaster = null, ITraceLog traceLog = null)
            : this(store, eventBroadcaster == null ? (Action<ContractRow, Guid>)null : Broadcast(eventBroadcaster), traceLog)
        { }

        internal CommentMirror(CommentsStore store, Action<ContractRow, Guid> changed, ITraceLog traceLog)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _changed = changed;
            _traceLog = traceLog;
        }

        /// <summary>
        /// Brings the entry's native thread into the mirror, under an authority saying who may
        /// read it.
        ///
        /// A reuse returns <see cref="CommentMirrorRefresh.Reused"/>, which reads as nothing
        /// changed.
        ///
        /// Concurrent calls for one (entry, authority) share a single native listing.
        /// </summary>
        public async Task<CommentMirrorRefresh> RefreshEntryAsync(
            ContentRef entry,
            CommentReadAuthority authority,
            bool reuseRecent = true,
            CancellationToken cancellationToken = default)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            if (authority == null) throw new ArgumentNullException(nameof(authority));
            // A flight can only be shared with callers asking for the same proof.
            var key = reuseRecent ? FlightKey(entry, authority) : null;
            // The store's identity scopes a flight, so two stores in one process never share one.
            if (key != null) key = _store.MirrorIdentity + "|" + key;
            // With reuse off there is no key, and the call runs alone with the caller's own
            // cancellation token. A forced refresh never joins or feeds a shared flight.
            if (key == null) return await RefreshEntryCoreAsync(entry, authority, reuseRecent, cancellationToken).ConfigureAwait(false);

            // Lazy makes sure only one FlyAsync runs per key, even when GetOrAdd calls its factory
            // for several racing callers. Every caller awaits the same task, so a failure in the
            // shared listing reaches all of them.
            var flight = InFlight.GetOrAdd(key, _ => new Lazy<Task<CommentMirrorRefresh>>(() => FlyAsync(key, entry, authority)));
            return await flight.Value.ConfigureAwait(false);
        }

        private async Task<CommentMirrorRefresh> FlyAsync(string key, ContentRef entry, CommentReadAuthority authority)
        {
            try
            {
                // Yielding first makes the flight run off the caller's thread, so the Lazy's
                // factory returns promptly and other callers can take the same task before any
                // listing work starts.
                await Task.Yield();
                // A shared flight's outcome belongs to every caller; one caller's cancellation
                // must not abort it for the others.
                return await RefreshEntryCoreAsync(entry, authority, reuseRecent: true, CancellationToken.None).ConfigureAwait(false);
            }
            finally { InFlight.TryRemove(key, out _); }
        }

        /// <summary>One flight per proof: identical readers pool, differing ones stay apart.</summary>
        private static string FlightKey(ContentRef entry, CommentReadAuthority authority) =>
            authority switch
            {
                CommentReadAuthority.PersonAuthority person => entry.StoreId + "|" + entry.ItemId.ToString("N") + "|person:" + person.Person.SubjectId,
                CommentReadAuthority.MountAuthority => entry.StoreId + "|" + entry.ItemId.ToString("N") + "|mount",
                CommentReadAuthority.ReviewGuestAuthority guest => entry.StoreId + "|" + entry.ItemId.ToString("N")
                    + "|guest:" + guest.Grant.ReviewedPage.StoreId + "|" + guest.Grant.ReviewedPage.ItemId.ToString("N"),
                // Any other authority gets no key and is not pooled.
                _ => null
            };

        private async Task<CommentMirrorRefresh> RefreshEntryCoreAsync(
            ContentRef entry,
            CommentReadAuthority authority,
            bool reuseRecent,
            CancellationToken cancellationToken)
        {
            var threads = CommentThreads.For(entry.StoreId);
            if (threads == null) return CommentMirrorRefresh.NotAvailable;

            var backend = Backend(entry.StoreId);
            var defaultLocale = backend?.DefaultLocale;
            if (string.IsNullOrWhiteSpace(defaultLocale))
            {
                _traceLog?.Warn<CommentMirror>($"Comment mirror: store '{entry.StoreId}' declares no default locale; its comments are not mirrored.");
                return CommentMirrorRefresh.NotAvailable;
            }

            int dropped = 0;

            // One retry for a write that lost the race. Returning Changed after a lost race
            // would be wrong — this call may have written nothing.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // The generation read here is what ApplyListingAsync checks against. If another
                // writer moved the mirror after this read, the apply fails and this attempt's
                // listing is thrown away.
                var state = await _store.ReadMirrorStateAsync(entry.StoreId, entry.ItemId, ReuseWindow).ConfigureAwait(false);

                // The first attempt may be satisfied by a recent confirmed listing. A retried
                // attempt never is: it exists precisely because a write just won the race.
                if (reuseRecent && attempt == 0 && state.ListedRecently)
                    return CommentMirrorRefresh.Reused;

                var listing = await threads.ListAsync(entry, authority, cancellationToken).ConfigureAwait(false);

                // An error-shaped listing ends the call without writing anything, so a failed
                // native read never clears or replaces mirrored rows. The dropped count so far is
                // reported with it.
                if (listing is CommentListing.Unknown unknown)
                    return CommentMirrorRefresh.Unknown(unknown.Reason, unknown.Message, dropped);

                // Any listing that is not Unknown is taken to be Complete; a different listing
                // shape throws an invalid cast here.
                var items = ((CommentListing.Complete)listing).Items;

                // Adoption is planned before the store applies the listing, so the rows and their
                // adoptions are written together.
                var rows = Rows(entry, items, defaultLocale);
                // The plan reads the stored rows and open intents before the apply. Both happen
                // inside the same attempt, so a retry plans again against the newer state.
                var plan = await PrepareAsync(entry, items, rows).ConfigureAwait(false);

                var applied = await _store.ApplyListingAsync(
                    entry.StoreId, entry.ItemId, state.Generation, rows,
                    plan.Adoptions, plan.Withheld).ConfigureAwait(false);

                if (applied.Applied)
                {
                    // Announcements run only after a successful apply, and they use the pre-write
                    // state to tell a first listing apart from a later one.
                    await AnnounceAsync(entry, state, applied, plan).ConfigureAwait(false);
                    return CommentMirrorRefresh.Applied(applied.Changed, dropped, items);
                }

                // The mirror moved between the read and the write, so its state is not what this
                // listing describes; discard it rather than guess.
                dropped++;
            }

            // Reached only when both attempts lost the race, so the dropped count is 2 and nothing
            // from this call was written.
            return CommentMirrorRefresh.Dropped(dropped);
        }

        /// <summary>
        /// Who is announced that something new arrived for an entry. A failure to deliver loses a
        /// refresh, not a comment: the mirror already holds it.
        /// </summary>
        internal Func<CommentEntry, CommentMirrorSeen, Task> Seen { get; set; }

        private async Task<Prepared> PrepareAsync(ContentRef entry, IReadOnlyList<NativeComment> items, IReadOnlyList<NativeMirrorRow> rows)
        {
            var prepared = new Prepared();
            if (items.Count == 0) return prepared;

            // Comments written from here keep the text their native body cannot carry.
            var stored = await _store.GetNativeCommentsForEntriesAsync(new[] { new CommentEntry(entry.StoreId, entry.ItemId) }, "*").ConfigureAwait(false);
            // Only rows written from here (origin "ixrovik") give back text. If several stored
            // rows share one native id, the first one's text wins.
            var ownTexts = stored
                .Where(row => row.NativeId != null && string.Equals(row.Origin, "ixrovik", StringComparison.Ordinal))
                .GroupBy(row => row.NativeId, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First().Text, StringComparer.Ordinal);
            foreach (var row in rows)
            {
                // Rows whose native id was never written from here keep the native body text
                // unchanged.
                if (ownTexts.TryGetValue(row.NativeId, out var ownText))
                    row.Text = NativeCommentBodies.Restore(row.Text, ownText);
            }

            var records = await _store.ReadOpenIntentsAsync(entry.StoreId, entry.ItemId).ConfigureAwait(false);
            var intents = records
                .Select(record => OpenCommentIntent.Of(record))
                .Where(intent => intent != null)
                .ToList();
            // With no open intents, the plan holds no adoptions and no withheld ids, and the store
            // applies plain rows.
            if (intents.Count == 0) return prepared;

            var known = await _store.KnownNativeIdsAsync(entry.StoreId, items.Select(item => item.NativeId)).ConfigureAwait(false);
            var reconciliation = CommentIntentReconciliation.Plan(intents, items, known);
            var rowsByNativeId = rows.ToDictionary(row => row.NativeId, StringComparer.Ordinal);

            var adoptions = new List<CommentIntentAdoption>();
            foreach (var pair in reconciliation.Adoptions)
            {
                // First() assumes the planner only returns keys taken from these intents. An
                // unknown id would throw here.
                var intent = intents.First(candidate => candidate.Id == pair.Key);
                // An adoption whose native comment has no row in this listing is skipped rather
                // than written.
                if (rowsByNativeId.TryGetValue(pair.Value.NativeId, out var row))
                    adoptions.Add(new CommentIntentAdoption { IntentId = pair.Key, Facts = Adopted(row, intent.Row.Text) });
            }

            prepared.Adoptions = adoptions;
            prepared.Withheld = reconciliation.Withheld.ToList();
            return prepared;
        }

        /// <summary>
        /// Copies every field of the candidate and changes only the text, so the adopted row keeps
        /// its native scope, version and author.
        /// </summary>
        internal static NativeMirrorRow Adopted(NativeMirrorRow candidate, string ixrovikText)
        {
            return new NativeMirrorRow
            {
                NativeId = candidate.NativeId,
                NativeParentId = candidate.NativeParentId,
                NativeFieldKey = candidate.NativeFieldKey,
                FieldId = candidate.FieldId,
                LocaleScope = candidate.LocaleScope,
                Language = candidate.Language,
                Version = candidate.Version,
                Text = NativeCommentBodies.Restore(candidate.Text, ixrovikText),
                IsResolved = candidate.IsResolved,
                ResolvedBy = candidate.ResolvedBy,
                ResolvedDate = candidate.ResolvedDate,
                Author = candidate.Author,
                AuthorDisplayName = candidate.AuthorDisplayName,
                CmsAuthorId = candidate.CmsAuthorId,
                Created = candidate.Created,
                NativeVersion = candidate.NativeVersion,
            };
        }

        private async Task AnnounceAsync(ContentRef entry, CommentMirrorState state, CommentMirrorApply applied, Prepared plan)
        {
            // Ids are only announced when the mirror had a thread before this listing. On the
            // first listing nothing was already drawn, so the subscriber is not handed every id.
            var newComments = state.ListedEver
                ? applied.InsertedRows.Select(row => row.Key).ToList()
                : new List<Guid>();
            // Announcing adoptions depends only on whether the store adopted any. If so, every
            // planned adoption id is reported, not just the ones the store counted.
            var adoptions = applied.Adopted > 0 ? plan.Adoptions.Select(adoption => adoption.IntentId).ToList() : new List<Guid>();
            if (newComments.Count == 0 && adoptions.Count == 0) return;

            // Read once into a local, so a concurrent change to Seen between the null check and
            // the call cannot leave the call with null.
            var callback = Seen;
            if (callback == null) return;
            try
            {
                await callback(new CommentEntry(entry.StoreId, entry.ItemId), new CommentMirrorSeen(newComments, adoptions)).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // A failed announcement is only logged. The apply has already happened, and
                // throwing here would report a written listing as failed.
                _traceLog?.Warn<CommentMirror>($"Comment mirror: announcing new comments failed: {exception.Message}");
            }
        }

        /// <summary>
        /// Brings every entry bound to <paramref name="pageStore"/>/<paramref name="pageId"/>
        /// into the mirror as the given person and says which entries were consulted. Anyone who
        /// is not a signed-in person refreshes nothing.
        ///
        /// Concurrent calls for the same page and person share one pass.
        /// </summary>
        public Task<CommentMirrorPage> RefreshForPageAsync(
            string pageStore, Guid pageId, string locale, int? version, ActingSubject person, CancellationToken cancellationToken = default)
        {
            // Only a signed-in person with a subject id gets an authority. Anyone else takes the
            // path that refreshes nothing and returns the entries alone.
            var authority = person != null && person.Kind == ActingSubjectKind.Person && !string.IsNullOrWhiteSpace(person.SubjectId)
                ? CommentReadAuthority.ForPerson(person) : null;
            return RefreshForPageAsync(pageStore, pageId, locale, version,
                authority == null ? null : (Func<CommentEntry, IReadOnlyList<CommentEntry>, CommentReadAuthority>)((_, __) => authority),
                cancellationToken,
                sharedAs: authority == null ? null : "person:" + person.SubjectId);
        }

        /// <summary>
        /// Brings every entry bound to the page into the mirror; calls sharing one
        /// <paramref name="sharedAs"/> share one pass.
        /// </summary>
        /// <param name="authorityFor">
        /// Who the given entry's threads may be shown to, given how the page binds them. Null
        /// refreshes nothing and returns the entries alone.
        /// </param>
        public async Task<CommentMirrorPage> RefreshForPageAsync(
            string pageStore, Guid pageId, string locale, int? version,
            Func<CommentEntry, IReadOnlyList<CommentEntry>, CommentReadAuthority> authorityFor,
            CancellationToken cancellationToken = default, string sharedAs = null)
        {
            // Passes with no authority function or no sharing name run unshared. Without a sharing
            // name, callers with different authorities could receive each other's results.
            if (authorityFor == null || sharedAs == null)
                return await RefreshForPageCoreAsync(pageStore, pageId, locale, version, authorityFor, cancellationToken).ConfigureAwait(false);

            // The result's version is part of what is shared: two versions of one page list
            // different entries and must not ride each other's pass.
            var key = _store.MirrorIdentity + "|page|" + pageStore + "|" + pageId.ToString("N") + "|" + locale + "|"
                + (version?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-") + "|" + sharedAs;
            var flight = PageFlights.GetOrAdd(key, _ => new Lazy<Task<CommentMirrorPage>>(() => FlyPageAsync(key, pageStore, pageId, locale, version, authorityFor)));
            return await flight.Value.ConfigureAwait(false);
        }

        private async Task<CommentMirrorPage> FlyPageAsync(string key, string pageStore, Guid pageId, string locale, int? version,
            Func<CommentEntry, IReadOnlyList<CommentEntry>, CommentReadAuthority> authorityFor)
        {
            try
            {
                await Task.Yield();
                // The shared page pass ignores the caller's cancellation for the same reason the
                // entry flight does: other callers are waiting on it.
                return await RefreshForPageCoreAsync(pageStore, pageId, locale, version, authorityFor, CancellationToken.None).ConfigureAwait(false);
            }
            finally { PageFlights.TryRemove(key, out _); }
        }

        private async Task<CommentMirrorPage> RefreshForPageCoreAsync(
            string pageStore, Guid pageId, string locale, int? version,
            Func<CommentEntry, IReadOnlyList<CommentEntry>, CommentReadAuthority> authorityFor,
            CancellationToken cancellationToken)
        {
            var contentStores = Operations.ContractRowReads.Stores;
            // An unknown page store, an empty page id, or no store offering threads all give None
            // without reading the page.
            if (!CommentIdentity.IsStore(pageStore) || pageId == Guid.Empty || !CommentThreads.AnyOffers(contentStores)) return CommentMirrorPage.None;

            var backend = Backend(pageStore);
            // "*" means every locale, not a language a page can be viewed in; fall back to the
            // store's default locale for it as for a missing one.
            var pageLocale = string.IsNullOrWhiteSpace(locale) || locale == "*"
                ? backend?.DefaultLocale
                : locale;
            // With no usable locale, the page is not described. The placement entries are then
            // read for a null page.
            var page = string.IsNullOrWhiteSpace(pageLocale)
                ? null
                : Operations.ContractRowReads.Describe(pageStore, pageId, pageLocale, version);

            var entries = new List<CommentEntry>();
            if (CommentThreads.Offers(pageStore)) entries.Add(new CommentEntry(pageStore, pageId));
            foreach (var entry in await BuiltFromAsync(backend, page, cancellationToken).ConfigureAwait(false))
            {
                // Duplicates are skipped, so the page's own entry is never refreshed twice when it
                // also shows up among its placements.
                if (!entries.Contains(entry) && CommentThreads.Offers(entry.Store)) entries.Add(entry);
            }
            if (entries.Count == 0) return CommentMirrorPage.None;

            if (authorityFor == null)
                return new CommentMirrorPage(entries, null, Task.CompletedTask);

            CommentMirrorRefresh primary = null;
            var others = entries;
            // The page's own entry is always first when present, because it was added before the
            // placements. It is refreshed inline, so the caller sees its outcome directly.
            if (entries[0].Store == pageStore && entries[0].ItemId == pageId)
            {
                var primaryAuthority = authorityFor(entries[0], entries);
                if (primaryAuthority != null)
                {
                    primary = await RefreshQuietlyAsync(Reference(entries[0], pageLocale), primaryAuthority, cancellationToken).ConfigureAwait(false);
                    // The page's own change signal carries the page id. The background pass below
                    // signals with Guid.Empty.
                    if (primary.Changed && page != null) _changed?.Invoke(page, pageId);
                }
                // The page entry is left out of the background pass even when its authority was
                // null, so it is never refreshed there.
                others = entries.Skip(1).ToList();
            }

            var listed = others
                .Select(entry => new KeyValuePair<CommentEntry, CommentReadAuthority>(entry, authorityFor(entry, entries)))
                .Where(pair => pair.Value != null)
                .ToList();

            // The other entries are refreshed on a task of their own, handed back with the page.
            var refreshAll = listed.Count > 0
                ? Task.Run(() => RefreshBuiltFromAsync(listed, page), CancellationToken.None)
                : Task.CompletedTask;

            return new CommentMirrorPage(entries, primary, refreshAll);
        }

        private async Task RefreshBuiltFromAsync(IReadOnlyList<KeyValuePair<CommentEntry, CommentReadAuthority>> entries, ContractRow page)
        {
            // Sequential on purpose: each refresh writes, and one change signal follows them all.
            var changed = false;
            foreach (var pair in entries)
            {
                // Placement entries are referenced in their own store's default locale, not the
                // page's locale. A store without one gives a null reference, which counts as
                // NotAvailable.
                var refresh = await RefreshQuietlyAsync(Reference(pair.Key, Backend(pair.Key.Store)?.DefaultLocale), pair.Value, CancellationToken.None).ConfigureAwait(false);
                changed |= refresh.Changed;
            }
            if (!changed || page == null) return;
            try
            {
                // One signal for the whole batch, sent only when at least one entry actually
                // changed.
                _changed?.Invoke(page, Guid.Empty);
            }
            catch (Exception exception)
            {
                _traceLog?.Warn<CommentMirror>($"Comment mirror: the change signal failed: {exception.Message}");
            }
        }

        private async Task<CommentMirrorRefresh> RefreshQuietlyAsync(ContentRef entry, CommentReadAuthority authority, CancellationToken cancellationToken)
        {
            if (entry == null) return CommentMirrorRefresh.NotAvailable;
            try
            {
                return await RefreshEntryAsync(entry, authority, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception)
            {
                _traceLog?.Warn<CommentMirror>($"Comment mirror: refreshing {entry.StoreId}|{entry.ItemId} failed: {exception.Message}");
                return CommentMirrorRefresh.NotAvailable;
            }
        }

        private static async Task<IReadOnlyList<CommentEntry>> BuiltFromAsync(ContentBackend backend, ContractRow page, CancellationToken cancellationToken)
        {
            var result = new List<CommentEntry>();
            foreach (var placement in await CommentPlacementEntries.ReadAsync(backend, page, cancellationToken).ConfigureAwait(false))
            {
                var entry = new CommentEntry(placement.Value.StoreId, placement.Value.ItemId);
                if (!result.Contains(entry)) result.Add(entry);
            }
            return result;
        }

        /// <summary>
        /// Flattens native threads into mirror rows. A thread on a field is scoped to that field
        /// and its locale; any other thread is scoped to the entry and filed under the store's
        /// default locale. Every row carries the item's version in its language, and replies take
        /// their parent's scope.
        /// </summary>
        internal static IReadOnlyList<NativeMirrorRow> Rows(ContentRef entry, IReadOnlyList<NativeComment> items, string defaultLocale)
        {
            var versions = new Dictionary<string, int>(StringComparer.Ordinal);
            int versionOf(string locale)
            {
                if (!versions.TryGetValue(locale, out var version))
                    versions[locale] = version = Operations.ContractRowReads.Describe(entry.StoreId, entry.ItemId, locale)?.Version ?? 0;
                return version;
            }

            var byNativeId = new Dictionary<string, NativeMirrorRow>(StringComparer.Ordinal);
            var rows = new List<NativeMirrorRow>();

            // Top-level comments are placed first, so every reply's parent row already exists when
            // the replies are handled.
            foreach (var item in items.Where(item => !item.IsReply))
            {
                var row = Row(item);

                if (item.Field != null)
                {
                    // A field's thread is scoped to that field and to the field's locale.
                    row.LocaleScope = "field";
                    row.Language = item.Field.Locale;
                    row.NativeFieldKey = item.Field.FieldKey;
                    row.FieldId = CommentFieldKeys.FieldIdOf(entry, item.Field.FieldKey);
                }
                else
                {
                    row.LocaleScope = "entry";
                    row.Language = defaultLocale;
                }

                row.Version = versionOf(row.Language);

                byNativeId[item.NativeId] = row;
                rows.Add(row);
            }

            // Replies take their parent's scope — and its field and language — because a thread's
            // visibility is the thread's, not any one comment's.
            foreach (var item in items.Where(item => item.IsReply))
            {
                // A reply whose parent is not in this listing throws KeyNotFoundException, which
                // aborts the whole listing.
                var parent = byNativeId[item.ParentNativeId];
                var row = Row(item);
                row.NativeParentId = item.ParentNativeId;
                row.LocaleScope = parent.LocaleScope;
                row.Language = parent.Language;
                row.Version = parent.Version;
                row.NativeFieldKey = parent.NativeFieldKey;
                row.FieldId = parent.FieldId;
                rows.Add(row);
            }

            return rows;
        }

        private static NativeMirrorRow Row(NativeComment item)
        {
            // Only Approved counts as resolved. For any other status the resolver and the resolved
            // date are cleared.
            var resolved = item.Status == CommentStatus.Resolved;
            return new NativeMirrorRow
            {
                NativeId = item.NativeId,
                Text = item.BodyText,
                IsResolved = resolved,
                ResolvedBy = resolved ? Clip(Name(item.ResolvedBy)) : null,
                ResolvedDate = resolved ? item.UpdatedAt.UtcDateTime : (DateTime?)null,

                Author = Clip(AuthorKey(item.CreatedBy)),
                AuthorDisplayName = Clip(DisplayName(item.CreatedBy)),
                CmsAuthorId = item.CreatedBy.CmsUserId,
                Created = item.CreatedAt.UtcDateTime,
                NativeVersion = item.Version,
            };
        }

        /// <summary>
        /// How a native author is keyed in mirror rows: the account name, or, for a user without
        /// one, <see cref="CmsUserAuthorPrefix"/> followed by the CMS user id.
        /// </summary>
        internal static string AuthorKey(CommentAuthor author) =>
            string.IsNullOrEmpty(author.Person?.UserName) ? CmsUserAuthorPrefix + author.CmsUserId : author.Person!.UserName;

        /// <summary>
        /// Name prefers the account name, then the display name, then the CMS id, and gives null
        /// only when all three are missing.
        /// </summary>
        private static string Name(CommentAuthor author) => author?.Person?.UserName ?? author?.DisplayName ?? author?.CmsUserId;

        private static string DisplayName(CommentAuthor author)
        {
            if (!string.IsNullOrEmpty(author.Person?.UserName))
            {
                try
                {
                    var subject = ContentSubjects.DescribeAccount(author.Person!.UserName);
                    if (!string.IsNullOrWhiteSpace(subject?.DisplayName)) return subject!.DisplayName!;
                }
                catch (Exception)
                {
                    // The account lookup failed; fall back to the account name rather than failing the comment.
                }
                return author.Person!.UserName;
            }

            return author.DisplayName;
        }

        /// <summary>Truncates to 255 characters.</summary>
        private static string Clip(string value) => value == null || value.Length <= 255 ? value : value.Substring(0, 255);

        private static ContentBackend Backend(string storeId)
        {
            try
            {
                // A store that cannot be resolved, including one whose lookup throws, gives null.
                // Callers treat that as having no default locale.
                return ContractRowReads.Stores?.Resolve(storeId);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A reference to the entry's current version in the given locale, or null when there is
        /// no locale.
        /// </summary>
        private static ContentRef Reference(CommentEntry entry, string locale) =>
            string.IsNullOrWhiteSpace(locale)
                ? null
                : new ContentRef(entry.Store, entry.ItemId, locale, VersionSelector.Current);

        private static Action<ContractRow, Guid> Broadcast(EventBroadcaster broadcaster)
        {
            // The feedback id is either the page id or Guid.Empty, depending on which pass sent
            // the signal.
            return (page, feedbackId) => broadcaster.SendMessageToPageEditors(
                page.ToWireDescriptor(),
                new Message
                {
                    Type = "comment-updated",
                    Payload = new FeedbackInvalidationPayload
                    {
                        MainItemStore = page.StoreId,
                        MainItemId = page.ItemId,
                        MainItemLanguage = page.Locale,
                        MainItemVersion = page.Version,
                        FeedbackId = feedbackId,
                    },
                });
        }

        /// <summary>The adoptions and withheld ids planned for one listing.</summary>
        private sealed class Prepared
        {
            public IReadOnlyList<CommentIntentAdoption> Adoptions = Array.Empty<CommentIntentAdoption>();
            public IReadOnlyCollection<string> Withheld = Array.Empty<string>();
        }
    }
}
