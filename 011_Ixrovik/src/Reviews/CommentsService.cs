using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Security;
using Ixrovik.Extensions;
using Ixrovik.Extensions.Comments;
using Ixrovik.Notifications;
using Ixrovik.Operations;
using Ixrovik.Security;
using Ixrovik.Services;
using Ixrovik.Users;
using Ixrovik.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Reviews
{
    /// <summary>
    /// The host-side comment service. A comment on a target whose store offers comment threads is
    /// NATIVE and is kept in that store; everything else is LOCAL and kept by the host. Reads and
    /// writes are admitted per the reader's rights on the comment's own entry, editors of the affected
    /// pages are told about every change, and subscribers and mentioned users are notified.
    /// </summary>
    public class CommentsService
    {
        private readonly CommentsStore _commentsStore;
        private readonly EventBroadcaster _eventBroadcaster;
        private readonly INotificationService _notificationService;         // Optional — no-op if null
        private readonly Ixrovik.ITraceLog _traceLog;

        private readonly CommentMirror _mirror;

        /// <summary>The default number of comments read for a whole subtree.</summary>
        public const int SubtreeFeedbackTake = 2000;

        /// <summary>The native write behavior, or null when there is no comments store.</summary>
        private NativeCommentWrites _native;

        internal const int SweepTake = 5;

        public CommentsService(
            CommentsStore commentsStore,
            EventBroadcaster eventBroadcaster,
            IxrovikSettings ixrovikSettings,
            Ixrovik.ITraceLog traceLog,
            INotificationService notificationService = null)
            : this(commentsStore, eventBroadcaster, traceLog, notificationService, commentsStore == null
                ? null
                : new CommentMirror(commentsStore, eventBroadcaster, traceLog))
        {
        }

        internal CommentsService(CommentsStore commentsStore, EventBroadcaster eventBroadcaster, Ixrovik.ITraceLog traceLog, INotificationService notificationService, CommentMirror mirror)
        {
            _commentsStore = commentsStore;
            _eventBroadcaster = eventBroadcaster;
            _traceLog = traceLog;
            _notificationService = notificationService;
            _mirror = mirror;
            InitializeNative(mirror);
        }

        /// <summary>Native admission: an unconfirmed row is visible to its author only; a confirmed row
        /// to whoever may read its entry.</summary>
        internal static bool NativeRowVisible(Comment comment, string viewerUserName, bool isAdministrator)
        {
            // Passing a local row is a caller error, not a hidden row; local rows are admitted by
            // LocalTargetAdmitted and the page checks.
            if (!CommentIdentity.IsNative(comment)) throw new ArgumentException("Only a native row is admitted by the native rule.", nameof(comment));

            // A row the content store has not confirmed yet is shown to its author only.
            if (!CommentIdentity.IsConfirmedNative(comment)) return CommentIdentity.IsAuthor(comment, viewerUserName);

            // A confirmed row is admitted by its own entry's readers.
            return CommentEntryAdmission.ReaderMayRead(comment.MainItemStore, comment.MainItemId, comment.Language, 0, isAdministrator);
        }

        /// <summary>Whether a LOCAL row's content target is readable; non-content targets and targets on
        /// stores without comment threads always pass.</summary>
        internal static bool LocalTargetAdmitted(Comment comment, bool isAdministrator)
        {
            // A null or native row never passes the local rule; native rows must go through
            // NativeRowVisible.
            if (comment == null || CommentIdentity.IsNative(comment)) return false;
            if (comment.TargetKind != "content") return true;
            // When neither the target store nor the main store offers threads, the main-page
            // checks the callers already made are enough.
            if (!CommentThreads.Offers(comment.TargetStore) && !CommentThreads.Offers(comment.MainItemStore)) return true;
            // An administrator passes without a per-entry check only when the store does not
            // answer per person.
            if (isAdministrator && !CommentEntryAdmission.AnswersPerPerson(comment.TargetStore)) return true;
            // A content target without an item id or version is refused instead of being read as
            // version 0.
            return comment.ItemId.HasValue && comment.TargetVersion.HasValue && CommentEntryAdmission.ReaderMayRead(comment.TargetStore, comment.ItemId.Value, comment.TargetLanguage, comment.TargetVersion.Value, isAdministrator);
        }

        /// <summary>The announcement's wire shape.</summary>
        private static ItemDescriptor ToBroadcastDescriptor(ContractRow item) =>
            item.ToWireDescriptor();

        private static ContractRow Load(string store, Guid id, string language, int version)
        {
            // Bad input yields null rather than an exception, so callers handle an unusable id,
            // language or negative version exactly like a row that could not be found.
            if (!CommentIdentity.IsStore(store) || id == Guid.Empty || !CommentIdentity.IsLanguage(language) || version < 0) return null;
            var row = ContractRowReads.Describe(store, id, language, version);
            // The returned row must match all four coordinates; a store answering with another
            // version or language counts as not found.
            return row != null && row.Is(store, id, language, version) ? row : null;
        }

        private bool Can(ContractRow item, ContentAccessRight right) =>
            item != null && CommentIdentity.IsStore(item.StoreId) && StoreDecides(
                item.StoreId, item.ItemId, item.Locale, item.Version, right);

        /// <summary>The same question for an explicit store, id, locale and version.</summary>
        internal static bool AmbientCan(string store, Guid id, string locale, int version, ContentAccessRight right) =>
            CommentIdentity.IsStore(store) && id != Guid.Empty && CommentIdentity.IsLanguage(locale) &&
            StoreDecides(store, id, locale, version, right);

        /// <summary>
        /// Only an explicit true from the store grants a right; a null "unknown" answer is treated
        /// as a denial.
        /// </summary>
        private static bool StoreDecides(string store, Guid id, string locale, int version, ContentAccessRight right) => right switch
        {
            ContentAccessRight.Read => ContractAccess.MayReadAt(store, id, locale, version) == true,
            ContentAccessRight.Write => ContractAccess.MayEdit(store, id, locale, version) == true,
            // Feedback only ever asks Read and Write.
            _ => throw new ArgumentOutOfRangeException(nameof(right), right, "Feedback asks Read and Write only."),
        };

        #region Write operations

        /// <summary>
        /// Creates or updates a local comment on the given main page, which must own the comment.
        /// </summary>
        public Task<bool> CreateOrUpdateCommentAsync(string mainItemStore, Guid mainItemId, string languageName, int versionNumber, Comment comment, string actor = null, bool canOverrideOwnership = false)
            => CreateOrUpdateCommentCoreAsync(RequireMainItem(mainItemStore, mainItemId, languageName, versionNumber), comment, actor, canOverrideOwnership);

        internal Task<bool> CreateOrUpdateWithReviewGrantAsync(string store, Guid itemId, string language, int version, Comment comment, string actor, bool canOverrideOwnership, CommentReviewGrant grant)
            => CreateOrUpdateCommentCoreAsync(RequireMainItem(store, itemId, language, version), comment, actor, canOverrideOwnership, grant);

        public Task DeleteCommentAsync(string mainItemStore, Guid mainItemId, string languageName, int versionNumber, Guid commentId)
            => DeleteCommentCoreAsync(RequireMainItem(mainItemStore, mainItemId, languageName, versionNumber), commentId);

        private ContractRow RequireMainItem(string mainItemStore, Guid mainItemId, string languageName, int versionNumber)
            => Load(mainItemStore, mainItemId, languageName, versionNumber)
               ?? throw new InvalidOperationException($"Main item {mainItemId} ({languageName}, version {versionNumber}) could not be resolved.");

        /// <summary>Validates and stores a local comment, then tells the page's editors and queues the
        /// notifications. Ownership can only be overridden by someone who may write the main page.</summary>
        private async Task<bool> CreateOrUpdateCommentCoreAsync(ContractRow mainItem, Comment comment, string actor, bool canOverrideOwnership, CommentReviewGrant grant = null)
        {
            // The writable check runs before anything else, so a row that may not be written never
            // reaches validation or storage.
            CommentIdentity.RequireWritable(comment);
            ValidateWriteScope(mainItem, comment, grant);
            // Ownership override is kept only for someone who may write the main page; a caller
            // passing true without that right writes as an ordinary author.
            canOverrideOwnership = canOverrideOwnership && Can(mainItem, ContentAccessRight.Write);
            // Every related content link must be readable in the store it names; one unreadable
            // link refuses the whole write before anything is stored.
            foreach (var reference in CommentsStore.QualifiedReferences(comment.RelatedItems))
                if (reference.ReferenceKind == "content")
                {
                    var related = ContractRowReads.Describe(reference.Store, reference.ItemId);
                    // A row read from another store than the link declares is refused, so a link
                    // cannot borrow read rights from a different store.
                    if (related?.StoreId != reference.Store || !Can(related, ContentAccessRight.Read))
                        throw new UnauthorizedAccessException("A related content item is not readable in its declared store.");
                }

            // The saved row is read before storage so that mentions can be compared with the old
            // body; a new comment with an empty id has no previous body.
            var existing = comment == null || comment.Id == Guid.Empty
                ? null
                : await PersonReadPrefetch.StoredAsync(await _commentsStore.GetCommentByIdAsync(comment.Id));

            // Recipients are told only about the mentions that were not in the saved body.
            var newlyMentionedUsers = ResolveNewMentionRecipients(mainItem, existing?.Text, comment?.Text, comment?.Author);

            // Derive the standard `tags` string from the linked setting tags before storage.
            NormalizeConfiguredTagLabels(mainItem, comment);

            // When the store declines, no editor message or notification goes out.
            if (!await _commentsStore.CreateOrUpdateCommentAsync(comment, actor, canOverrideOwnership))
                return false;

            // Display names are filled in after storage, for the returned object only.
            foreach (var relatedItem in comment.RelatedItems ?? new List<CommentRelatedItem>())
                PopulateRelatedItemInfo(relatedItem);

            AddNamesToComment(comment);

            // The main item's descriptor plus the feedback invalidation.
            _eventBroadcaster.SendMessageToPageEditors(ToBroadcastDescriptor(mainItem), new Message
            {
                Type = "comment-updated",
                Payload = CreateFeedbackInvalidation(mainItem, comment.Id)
            });

            if (_notificationService != null)
            {
                // The person acting now is left out of subscriber notices about their own change.
                var excludeUserId = ContentSubjects.DescribeAmbient()?.UserName;
                // The background task works from a small copy, so later changes to the caller's
                // comment object cannot alter what is sent.
                var notificationComment = CreateNotificationSnapshot(comment);
                // The recipient check is built now, while the comment is at hand, and goes to the
                // background task with it.
                var admitRecipient = CommentEntryAdmission.RecipientAdmissionFor(comment);
                // Notification runs in the background; the save returns true whether or not it
                // later succeeds.
                QueueItemNotification(mainItem, item => NotifyCommentUpdatedAsync(item, notificationComment, newlyMentionedUsers, excludeUserId, admitRecipient: admitRecipient));
            }

            return true;
        }

        /// <summary>
        /// The main page must own the comment and be readable (or covered by the review grant); a content
        /// target must be readable (or covered by the grant), and a named field must belong to it.</summary>
        internal void ValidateWriteScope(ContractRow mainItem, Comment comment, CommentReviewGrant grant)
        {
            CommentIdentity.RequireWritable(comment);

            // The main page must match the comment on store, id, language and version, so a
            // comment cannot be saved through a page it does not belong to.
            if (!mainItem.Is(comment.MainItemStore, comment.MainItemId, comment.Language, comment.Version))
                throw new ArgumentException("The supplied main page does not own this comment.");

            // The review grant stands in for read rights only when it matches this comment's main
            // page.
            if (!Can(mainItem, ContentAccessRight.Read) && grant?.MatchesMain(comment) != true)
                throw new UnauthorizedAccessException("Comment page is not readable.");

            if (comment.TargetKind == "content")
            {
                // A content target is assumed to carry an item id and version; if either is
                // missing, Value throws.
                var target = Load(comment.TargetStore, comment.ItemId.Value, comment.TargetLanguage, comment.TargetVersion.Value);
                if (target == null ||
                    (!Can(target, ContentAccessRight.Read) && grant?.CoversTarget(comment) != true))
                    throw new UnauthorizedAccessException("Comment target is not readable.");
                // A field id that the target's content type does not declare is refused, not
                // stored.
                if (comment.FieldId.HasValue && TargetField(target, comment.FieldId.Value) == null)
                    throw new ArgumentException("Comment field is not part of the selected content target.");
            }
        }

        private static Comment CreateNotificationSnapshot(Comment comment) => new()
        {
            // The action uses Id/Author/IsResolved; still copy the small display fields if useful.
            Id = comment.Id,
            Author = comment.Author,
            AuthorDisplayName = comment.AuthorDisplayName,
            IsResolved = comment.IsResolved,
            Version = comment.Version,
        };

        private void QueueItemNotification(ContractRow mainItem, Func<ContractRow, Task> notification)
        {
            // Only plain values are captured, so the background task reloads the page itself
            // instead of keeping the caller's row alive.
            var itemId = mainItem.ItemId;
            var storeId = mainItem.StoreId;
            var languageName = mainItem.Locale;
            var versionNumber = mainItem.Version;
            var task = async () =>
            {
                try
                {
                    // The page is reloaded inside the task, so a page that became unreadable or
                    // was removed in the meantime is skipped with a warning.
                    var current = Load(storeId, itemId, languageName, versionNumber);
                    if (current == null)
                    {
                        _traceLog.Warn<CommentsService>($"Could not reload item {itemId} ({languageName}, version {versionNumber}) for comment notification fan-out");
                        return;
                    }

                    await notification(current).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    // Any failure in the background task is logged and swallowed; it never reaches
                    // the caller of the write.
                    _traceLog.Warn<CommentsService>($"Queued comment notification fan-out failed for item {itemId}: {exception.Message}");
                }
            };

            try
            {
                // The returned task is not awaited; the fan-out is fire-and-forget, and only a
                // failure to queue it is caught here.
                Task.Run(task);
            }
            catch (Exception exception)
            {
                _traceLog.Warn<CommentsService>($"Could not queue comment notification fan-out for item {itemId}: {exception.Message}");
            }
        }

        /// <summary>
        /// Notifies the main item's subscribers about the comment, then the newly mentioned users that
        /// pass the recipient admission.</summary>
        private async Task NotifyCommentUpdatedAsync(ContractRow mainItem, Comment comment, IReadOnlyCollection<string> newlyMentionedUsers, string excludeUserId, bool nativeRule = false, Func<string, Task<bool>> admitRecipient = null)
        {
            try
            {
                // The subject depends only on the resolved flag, so a comment resolved through an
                // edit is announced as resolved.
                var subject = comment.IsResolved ? "Comment resolved" : "Comment updated";

                await _notificationService.NotifyItemSubscribersAsync(
                    storeId: mainItem.StoreId,
                    itemId: mainItem.ItemId,
                    locale: mainItem.Locale,
                    version: mainItem.Version,
                    type: "feedback",
                    title: $"{subject}: {mainItem.Name}",
                    message: $"{comment.AuthorDisplayName ?? comment.Author ?? "Someone"} updated feedback on {mainItem.Place ?? mainItem.Name}",
                    context: new ItemFeedbackCommentNotificationContext
                    {
                        TargetType = "item",
                        ContextStoreId = mainItem.StoreId,
                        TargetId = mainItem.ItemId.ToString(),
                        ItemId = mainItem.ItemId.ToString(),
                        ItemPath = mainItem.Place,
                        Language = mainItem.Locale,
                        Version = comment.Version,
                        FeedbackType = "comment",
                        CommentId = comment.Id.ToString(),
                    },
                    excludeUserId: excludeUserId,
                    priority: "normal",
                    deduplicationKey: $"feedback:comment:{comment.Id}",
                    // For a native row the originating author is not excluded; a local row excludes its author.
                    feedbackAuthor: nativeRule ? null : comment.Author,
                    admitRecipient: admitRecipient);

                // A @mention goes to the mentioned user as well, even if that user is not a subscriber.
                await NotifyMentionedUsersAsync(mainItem, comment, await AdmittedAsync(newlyMentionedUsers, admitRecipient));
            }
            catch (Exception exception)
            {
                _traceLog.Warn<CommentsService>($"Comment notification fan-out failed for {comment?.Id}: {exception.Message}");
            }
        }

        /// <summary>Filters the mention recipients through the admission check, when the caller carries one.</summary>
        private static async Task<IReadOnlyCollection<string>> AdmittedAsync(IReadOnlyCollection<string> userNames, Func<string, Task<bool>> admitRecipient)
        {
            // With no check, or with no users, the input collection is returned as is.
            if (admitRecipient == null || userNames == null || userNames.Count == 0) return userNames;
            var admitted = new List<string>();
            foreach (var userName in userNames)
                if (await admitRecipient(userName).ConfigureAwait(false)) admitted.Add(userName);
            return admitted;
        }

        /// <summary>
        /// Parses the comment's @mention candidates, keeps the ones newly added relative to the previous
        /// body, resolves them to a user database account, and drops any account that may not read the
        /// host item. Exclusions applied in order: unresolvable user, the comment author
        /// themselves, and users without read access to the item.
        /// </summary>
        private IReadOnlyList<string> ResolveNewMentionRecipients(ContractRow mainItem, string previousText, string nextText, string authorUserId)
        {
            // An empty new body mentions nobody, so no user lookup is done at all.
            if (mainItem == null || string.IsNullOrWhiteSpace(nextText))
                return Array.Empty<string>();

            // Fall back to the ambient user only if the caller did not supply a user id.
            var authorUser = string.IsNullOrWhiteSpace(authorUserId)
                ? ContentSubjects.DescribeAmbient()?.UserName
                : authorUserId;

            var candidates = CommentMentionParser.ExtractMentionCandidates(nextText);
            _traceLog.Info<CommentsService>($"Mention candidates in text: [{string.Join(", ", candidates)}]");

            // Resolve each candidate against the account directory before comparing with the previous body.
            var newMentions = CommentMentionParser.GetNewMentions(previousText, nextText, ResolveExistingUserName);
            _traceLog.Info<CommentsService>($"Resolved new mentions after user lookup: [{string.Join(", ", newMentions)}], excluding author '{authorUser}'");

            var excludingAuthor = CommentMentionParser.ExcludeUser(newMentions, authorUser).ToList();
            _traceLog.Info<CommentsService>($"Mention recipients after author exclusion: [{string.Join(", ", excludingAuthor)}]");

            // A mentioned user who may not read the page is dropped, so a mention cannot reveal
            // the page to that user.
            var readableRecipients = excludingAuthor
                .Where(userName => CanReadItem(mainItem, userName))
                .ToList();
            _traceLog.Info<CommentsService>($"Mention recipients after CanReadItem filter: [{string.Join(", ", readableRecipients)}]");

            return readableRecipients;
        }

        private string ResolveExistingUserName(string candidate)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(candidate)) return null;

                // Only an explicit true counts as an existing account; an unknown answer drops the
                // mention.
                if (ContentSubjects.ExistsAccount(candidate) != true)
                {
                    _traceLog.Info<CommentsService>($"Mention candidate '{candidate}' not found in the user directory");
                    return null;
                }

                var found = ContentSubjects.DescribeAccount(candidate);
                // When the directory returns no user name, the trimmed candidate text is used
                // instead.
                var resolved = string.IsNullOrWhiteSpace(found?.UserName) ? candidate.Trim() : found.UserName;
                _traceLog.Info<CommentsService>($"Mention candidate '{candidate}' resolved to '{resolved}'");
                return resolved;
            }
            catch (Exception exception)
            {
                _traceLog.Warn<CommentsService>($"Exception resolving mention candidate '{candidate}': {exception.Message}");
                return null;
            }
        }

        private bool CanReadItem(ContractRow item, string userName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(userName))
                {
                    _traceLog.Warn<CommentsService>($"CanReadItem: could not load user '{userName}'");
                    return false;
                }

                // Only an explicit true from the store counts as readable, and any exception below
                // counts as not readable.
                var result = ContractAccess.MayReadItemAs(item.StoreId, item.ItemId, item.Locale, item.Version, userName) == true;
                _traceLog.Info<CommentsService>($"CanReadItem: '{userName}' on '{item?.Place ?? (item != null ? Ixrovik.Utils.ContentIdFormat.Braced(item.ItemId) : null)}' → {result}");
                return result;
            }
            catch (Exception exception)
            {
                _traceLog.Warn<CommentsService>($"CanReadItem: exception for '{userName}': {exception.Message}");
                return false;
            }
        }

        private async Task NotifyMentionedUsersAsync(ContractRow mainItem, Comment comment, IReadOnlyCollection<string> mentionedUsers)
        {
            // Without a notification service, mentions are skipped with a warning instead of an
            // error.
            if (_notificationService == null)
            {
                _traceLog.Warn<CommentsService>("NotifyMentionedUsersAsync: _notificationService is null — INotificationService was not injected, mention notifications disabled");
                return;
            }

            if (mainItem == null || comment == null || mentionedUsers == null || mentionedUsers.Count == 0)
                return;

            _traceLog.Info<CommentsService>($"NotifyMentionedUsersAsync: sending mention notifications to {mentionedUsers.Count} user(s): [{string.Join(", ", mentionedUsers)}]");

            // Each user is sent a notice separately, so a failure for one user does not stop the
            // rest.
            foreach (var userName in mentionedUsers)
            {
                try
                {
                    await _notificationService.NotifyAsync(
                        type: "mention",
                        title: "Mentioned you in feedback",
                        message: $"{comment.AuthorDisplayName ?? comment.Author ?? "Someone"} mentioned you in feedback on {mainItem.Place ?? mainItem.Name}.",
                        context: new ItemFeedbackCommentNotificationContext
                        {
                            TargetType = "item",
                            ContextStoreId = mainItem.StoreId,
                            TargetId = mainItem.ItemId.ToString(),
                            ItemId = mainItem.ItemId.ToString(),
                            ItemPath = mainItem.Place,
                            Language = mainItem.Locale,
                            Version = comment.Version,
                            FeedbackType = "comment",
                            CommentId = comment.Id.ToString(),
                        },
                        recipientUserIds: new[] { userName },
                        priority: "high",
                        deduplicationKey: CommentMentionParser.GetStableDeduplicationKey(comment.Id, userName));
                    _traceLog.Info<CommentsService>($"NotifyMentionedUsersAsync: successfully notified '{userName}'");
                }
                catch (Exception exception)
                {
                    _traceLog.Warn<CommentsService>($"NotifyMentionedUsersAsync: failed to notify '{userName}': {exception.Message}");
                }
            }
        }

        /// <summary>
        /// Fills in the display names of the main page, the content target and its field, each only
        /// when the current user may read it.
        /// </summary>
        private void AddNamesToComment(Comment comment)
        {
            // A comment that is not fully qualified gets no names, since its page coordinates
            // cannot be loaded.
            if (!CommentIdentity.IsFullyQualified(comment)) return;

            var mainItem = Load(comment.MainItemStore, comment.MainItemId, comment.Language, comment.Version);
            // A name is filled in only when the current reader may read that item; otherwise it
            // stays as it was.
            if (Can(mainItem, ContentAccessRight.Read))
            {
                comment.MainItemName = mainItem.Name;
            }

            if (comment.TargetKind != "content") return;

            var target = Load(comment.TargetStore, comment.ItemId.Value, comment.TargetLanguage, comment.TargetVersion.Value);
            if (!Can(target, ContentAccessRight.Read)) return;

            comment.ItemName = target.Name;
            if (comment.FieldId.HasValue)
                comment.FieldName = TargetField(target, comment.FieldId.Value)?.Name;
        }

        /// <summary>The target's field by id, as declared by its content type. A null target has no field.</summary>
        private static ContentTypeFieldView TargetField(ContractRow target, Guid fieldId)
        {
            // The field must be declared by the target's own content type; a field id of any other
            // type returns null.
            return target == null ? null : ContractGuardReads.ContentFieldOfType(ContractRowReads.Stores, target.Stub.Reference, fieldId);
        }

        /// <summary>
        /// Resolves a reference's kind-specific identity to its display name (content item or setting
        /// tag). Runs on reads only — it never mutates the stored comment.
        /// </summary>
        private void PopulateRelatedItemInfo(CommentRelatedItem reference)
        {
            if (!CommentIdentity.IsQualifiedReference(reference))
                return;

            if (reference.ReferenceKind == "setting-tag")
            {
                // A setting tag is looked up among the configured tags by id; an unknown id leaves
                // the name null.
                reference.ItemName = CommentTags().FirstOrDefault(tag => tag.Id.Value == reference.ItemId)?.EffectiveLabel;
                return;
            }

            var item = ContractRowReads.Describe(reference.Store, reference.ItemId);
            // A link that resolves in another store, or that the reader may not read, keeps no
            // name, path or type.
            if (item?.StoreId != reference.Store || !Can(item, ContentAccessRight.Read)) return;
            reference.ItemName = item.Name;
            reference.ItemPath = item.Place;
            reference.TemplateName = item.TypeName;
        }

        /// <summary>
        /// When the comment carries no <c>tags</c> string, derives it from the labels of the configured
        /// tags the comment links to.
        /// </summary>
        private void NormalizeConfiguredTagLabels(ContractRow mainItem, Comment comment)
        {
            // A tags string the caller already set is kept as is; derivation runs only when it is
            // blank and links exist.
            if (mainItem == null || comment == null || !string.IsNullOrWhiteSpace(comment.Tags) || comment.RelatedItems == null || !comment.RelatedItems.Any())
                return;

            var linkedTagIds = new HashSet<Guid>(comment.RelatedItems
                .Where(item => item.ReferenceKind == "setting-tag" && item.Store == null)
                .Select(item => item.ItemId));

            var matchedTags = new List<string>();
            foreach (var tag in CommentTags())
            {
                if (!linkedTagIds.Contains(tag.Id.Value))
                    continue;
                var label = tag.EffectiveLabel;
                if (string.IsNullOrWhiteSpace(label))
                    continue;
                // Labels are added in configured tag order, not in link order, and blank labels
                // are skipped.
                matchedTags.Add(label.Trim());
            }

            if (matchedTags.Count > 0)
                comment.Tags = string.Join(",", matchedTags.Distinct(StringComparer.OrdinalIgnoreCase));
        }

        #endregion

        #region Read operations

        /// <summary>
        /// Reads the main item's local comments together with the native comments of the entries the
        /// page names, newest first.
        /// </summary>
        public Task<List<Comment>> GetCommentsForMainItemAsync(string mainItemStore, Guid mainItemId, string languageName, int? versionNumber, Guid? reviewId = null, bool shareCommentsAndSuggestions = false)
        {
            // A limited preview user reads with no person, which leaves the authority null and
            // keeps the mirror from listing native entries for that user.
            var person = AmbientUserContext.Effective?.IsLimitedPreviewUser == true ? null : ContentSubjects.DescribeAmbient()?.Acting();
            Func<CommentEntry, IReadOnlyList<CommentEntry>, CommentReadAuthority> authorityFor = person == null ? null : (entry, all) => CommentReadAuthority.ForPerson(person);
            return LoadForMainItemAsync(mainItemStore, mainItemId, languageName, versionNumber, reviewId, shareCommentsAndSuggestions, authorityFor, person, _ => { });
        }

        /// <summary>The shared read. <paramref name="pageRead"/> receives the mirror page just read.</summary>
        private async Task<List<Comment>> LoadForMainItemAsync(string mainItemStore, Guid mainItemId, string languageName, int? versionNumber, Guid? reviewId, bool shareCommentsAndSuggestions, Func<CommentEntry, IReadOnlyList<CommentEntry>, CommentReadAuthority> authorityFor, ActingSubject person, Action<CommentMirrorPage> pageRead)
        {
            var comments = await PersonReadPrefetch.StoredAsync((await _commentsStore.GetCommentsByMainItemIdAndLanguageWithRelatedItemsAsync(
                mainItemStore, mainItemId, languageName, versionNumber, reviewId, shareCommentsAndSuggestions)).ToList());

            // The native entries the main page names, refreshed in the mirror.
            var page = _mirror == null
                ? CommentMirrorPage.None
                : await _mirror.RefreshForPageAsync(mainItemStore, mainItemId, languageName, versionNumber, authorityFor, default,
                    authorityFor != null && person != null ? "person:" + person.SubjectId : null);
            pageRead(page);

            // With no native entries on the page, the local rows keep the store's own order and
            // are not re-sorted.
            if (page.Entries.Count > 0)
            {
                // The sweep runs first so rows it settles are read in the same pass.
                if (person != null)
                    await SweepOwnIntentsAsync(person, person.UserName, page.Entries);

                comments.AddRange(await PersonReadPrefetch.StoredAsync(await _commentsStore.GetNativeCommentsForEntriesAsync(page.Entries, languageName)));
                // Local and native rows come from two reads, so they are merged by creation time,
                // newest first; equal times keep no guaranteed relative order.
                comments = comments.OrderByDescending(comment => comment.Created).ToList();
            }

            foreach (var comment in comments)
            {
                AddNamesToComment(comment);
                foreach (var relatedItem in comment.RelatedItems)
                    PopulateRelatedItemInfo(relatedItem);
            }

            return comments;
        }

        /// <summary>
        /// The newest comments since a point in time that the current user may see, newest first.
        /// Native rows are admitted by their own entry; local rows by their main page and target.
        /// </summary>
        /// <param name="since">Lower bound passed to the store.</param>
        /// <param name="take">Maximum number of comments to return after readability filtering.</param>
        /// <param name="language">Only comments of this language (or entry-wide ones); null, empty or "*" for all.</param>
        public async Task<List<Comment>> GetLatestCommentsAsync(DateTime since, int take, string language = null)
        {
            // Over-fetch, then readability-filter.
            var comments = await PersonReadPrefetch.StoredAsync((await _commentsStore.GetLatestCommentsAsync(since, take * 3)).ToList());
            var result = new List<Comment>();
            var user = ContentSubjects.DescribeAmbient();
            var userName = user?.UserName;
            foreach (var comment in comments)
            {
                // Entry-wide rows carry no language and qualify for any language.
                if (!string.IsNullOrWhiteSpace(language) && language != "*" &&
                    !CommentIdentity.IsEntryWide(comment) && !string.Equals(comment.Language, language, StringComparison.Ordinal))
                    continue;
                if (CommentIdentity.IsNative(comment))
                {
                    // A native row is shown only to a person who may read its own entry.
                    if (user == null || !NativeRowVisible(comment, userName, user.IsAdministrator)) continue;
                    AddNamesToComment(comment);
                    result.Add(comment);
                    // The count is checked after each admitted row, so the loop stops as soon as
                    // take rows are kept and never returns more than take.
                    if (result.Count >= take) break;
                    continue;
                }
                // A row that is neither native nor fully qualified is a legacy audit row, shown only to
                // whoever may read it as such.
                if (!CommentIdentity.IsFullyQualified(comment))
                {
                    // A legacy audit row skips the main-page and target checks; only the audit
                    // rule decides, and an anonymous reader is passed as a non-administrator.
                    if (CommentIdentity.CanReadLegacyAudit(comment, userName, user?.IsAdministrator == true))
                        result.Add(comment);
                    if (result.Count >= take) break;
                    continue;
                }
                var main = Load(comment.MainItemStore, comment.MainItemId, comment.Language, comment.Version);
                if (main == null || user == null) continue;
                // A local comment needs a readable main page (or an administrator), feedback visibility
                // and an admitted target.
                if (!user.IsAdministrator && Can(main, ContentAccessRight.Read) == false) continue;
                // Whether the reader may write the main page is passed so the visibility policy
                // can weigh editors apart from authors.
                var targetVisible = FeedbackVisibilityPolicy.IsVisible(user.IsAdministrator, Can(main, ContentAccessRight.Write), false, comment.Author, userName);
                if (!targetVisible) continue;
                // The target check runs last and needs the reader's administrator flag, since an
                // administrator passes without a per-entry read on stores that do not answer per
                // person.
                if (!LocalTargetAdmitted(comment, user.IsAdministrator)) continue;
                AddNamesToComment(comment);
                result.Add(comment);
                if (result.Count >= take) break;
            }
            return result;
        }

        /// <summary>
        /// Comments for the subtrees behind the given scopes, read in one store call. Native rows are
        /// admitted by their own entry; local rows by their main page and target.
        /// </summary>
        public async Task<List<Comment>> GetCommentsForSubtreeAsync(IReadOnlyList<CollectionItem> scopes, int take = SubtreeFeedbackTake)
        {
            var result = new List<Comment>();
            var user = ContentSubjects.DescribeAmbient();
            if (user == null || scopes == null || scopes.Count == 0) return result;
            var userName = user.UserName;

            // Every scope's rows in one bounded read rather than one per scope.
            var comments = await PersonReadPrefetch.StoredAsync((await _commentsStore.GetCommentsForScopesAsync(scopes, take)).ToList());

            var mainLookup = new Dictionary<string, ContractRow>(StringComparer.Ordinal);

            foreach (var comment in comments)
            {
                // In a subtree read a row that is not fully qualified is dropped outright, whereas
                // the latest-comments read still admits it as a legacy audit row.
                if (!CommentIdentity.IsFullyQualified(comment)) continue;

                // A native row is admitted by its own entry's readers.
                if (CommentIdentity.IsNative(comment))
                {
                    if (NativeRowVisible(comment, userName, user.IsAdministrator))
                    {
                        AddNamesToComment(comment);
                        result.Add(comment);
                    }
                    continue;
                }

                // Rows of the same main page, language and version share one load; the key joins
                // store, id in "D" form, language and version, for example "web|0f8f…|en|3".
                var mainKey = comment.MainItemStore + "|" + comment.MainItemId.ToString("D") + "|" + comment.Language + "|" + comment.Version.ToString();
                if (!mainLookup.TryGetValue(mainKey, out var main))
                {
                    main = Load(comment.MainItemStore, comment.MainItemId, comment.Language, comment.Version);
                    // A page that failed to load is cached as null too, so its other rows are
                    // skipped without loading it again.
                    mainLookup[mainKey] = main;
                }
                // An administrator skips only the main-page read check; feedback visibility and
                // the target check still apply.
                if (main == null || (!user.IsAdministrator && Can(main, ContentAccessRight.Read) == false)) continue;
                var targetVisible = FeedbackVisibilityPolicy.IsVisible(user.IsAdministrator, Can(main, ContentAccessRight.Write), false, comment.Author, userName);
                if (!targetVisible) continue;
                if (!LocalTargetAdmitted(comment, user.IsAdministrator)) continue;

                AddNamesToComment(comment);
                result.Add(comment);
            }

            return result;
        }

        /// <summary>The comment's own stored row.</summary>
        public async Task<Comment> GetCommentByIdAsync(Guid commentId)
            => await PersonReadPrefetch.StoredAsync(await _commentsStore.GetCommentByIdAsync(commentId));

        /// <summary>
        /// Deletes a local comment owned by the given main page.
        /// </summary>
        private async Task DeleteCommentCoreAsync(ContractRow mainItem, Guid commentId)
        {
            var comment = await PersonReadPrefetch.StoredAsync(await _commentsStore.GetCommentByIdAsync(commentId));
            CommentIdentity.RequireWritable(comment);
            // Ownership is checked after the writable check and before anything is deleted, so a
            // wrong page never removes a row.
            if (mainItem.StoreId != comment.MainItemStore || mainItem.ItemId != comment.MainItemId ||
                mainItem.Locale != comment.Language || mainItem.Version != comment.Version)
                throw new ArgumentException("The supplied main page does not own this comment.");

            await _commentsStore.DeleteCommentAsync(comment);

            _eventBroadcaster.SendMessageToPageEditors(ToBroadcastDescriptor(mainItem), new Message
            {
                Type = "comment-deleted",
                Payload = CreateFeedbackInvalidation(mainItem, commentId)
            });

            // The stored row is kept for its author, so that author can be left out of the
            // deletion notice as well.
            if (_notificationService != null && comment != null)
            {
                var excludeUserId = ContentSubjects.DescribeAmbient()?.UserName;
                QueueItemNotification(mainItem, item => NotifyCommentDeletedAsync(item, commentId, excludeUserId, comment.Author, CommentEntryAdmission.RecipientAdmissionFor(comment)));
            }
        }

        private async Task NotifyCommentDeletedAsync(ContractRow mainItem, Guid commentId, string excludeUserId, string feedbackAuthor, Func<string, Task<bool>> admitRecipient = null)
        {
            try
            {
                await _notificationService.NotifyItemSubscribersAsync(
                    storeId: mainItem.StoreId,
                    itemId: mainItem.ItemId,
                    locale: mainItem.Locale,
                    version: mainItem.Version,
                    type: "feedback",
                    title: $"Comment removed: {mainItem.Name}",
                    message: $"Feedback was removed from {mainItem.Place ?? mainItem.Name}",
                    context: new ItemFeedbackCommentNotificationContext
                    {
                        TargetType = "item",
                        ContextStoreId = mainItem.StoreId,
                        TargetId = mainItem.ItemId.ToString(),
                        ItemId = mainItem.ItemId.ToString(),
                        ItemPath = mainItem.Place,
                        Language = mainItem.Locale,
                        FeedbackType = "comment",
                        CommentId = commentId.ToString(),
                    },
                    excludeUserId: excludeUserId,
                    priority: "normal",
                    deduplicationKey: $"feedback:comment:{commentId}",
                    feedbackAuthor: feedbackAuthor,
                    admitRecipient: admitRecipient);
            }
            catch (Exception exception)
            {
                _traceLog.Warn<CommentsService>($"Comment deletion notification fan-out failed for {commentId}: {exception.Message}");
            }
        }

        /// <summary>
        /// Gets all available tags (label + color) from configured settings.
        /// </summary>
        public IEnumerable<CommentTag> GetAvailableTags()
        {
            return CommentTags()
                .Select(t => new CommentTag { Label = t.EffectiveLabel, Color = string.IsNullOrEmpty(t.Color) ? "#6b7280" : t.Color })
                .ToList();
        }

        /// <summary>The configured tags.</summary>
        internal static IReadOnlyList<Ixrovik.Settings.CommentTagConfig> CommentTags() =>
            (DependencyInjection.ServiceLocator.ServiceProvider.GetService(typeof(Ixrovik.Settings.ICommentTagStore)) as Ixrovik.Settings.ICommentTagStore)?.GetAll()
                ?? new List<Ixrovik.Settings.CommentTagConfig>();

        /// <summary>
        /// The comments related to a content item.
        /// </summary>
        public async Task<List<Comment>> GetCommentsByRelatedItemAsync(string store, Guid itemId)
        {
            var comments = await PersonReadPrefetch.StoredAsync(await _commentsStore.GetCommentsByRelatedItemAsync(store, itemId));
            foreach (var comment in comments)
            {
                AddNamesToComment(comment);
                foreach (var relatedItem in comment.RelatedItems)
                    PopulateRelatedItemInfo(relatedItem);
            }

            return comments;
        }

        /// <summary>Adds a related item to a comment.</summary>
        public async Task AddRelatedItemToCommentAsync(Guid commentId, string store, Guid itemId, string createdBy)
        {
            var comment = await PersonReadPrefetch.StoredAsync(await _commentsStore.GetCommentByIdAsync(commentId));
            if (comment == null)
                return;
            CommentIdentity.RequireWritable(comment);
            if (!CommentIdentity.IsStore(store)) throw new ArgumentException("An explicit related content store is required.");

            var relatedItems = await PersonReadPrefetch.StoredAsync(await _commentsStore.GetCommentRelatedItemsAsync(commentId));
            comment.RelatedItems = relatedItems;

            // Don't add if already exists
            if (comment.RelatedItems.Any(ri => ri.ReferenceKind == "content" && ri.Store == store && ri.ItemId == itemId))
                return;

            var newRelatedItem = new CommentRelatedItem
            {
                ItemId = itemId,
                ReferenceKind = "content",
                Store = store,
                Created = DateTime.UtcNow,
                CreatedBy = createdBy
            };

            comment.RelatedItems.Add(newRelatedItem);
            // The creator of the new link is written as the updater of the list.
            await _commentsStore.UpdateCommentRelatedItemsAsync(commentId, comment.RelatedItems, createdBy);

            PopulateRelatedItemInfo(newRelatedItem);

            // Best effort: send message to editors about updated relations.
            var mainItem = Load(comment.MainItemStore, comment.MainItemId, comment.Language, comment.Version);
            if (mainItem != null)
            {
                _eventBroadcaster.SendMessageToPageEditors(ToBroadcastDescriptor(mainItem), new Message
                {
                    Type = "comment-updated",
                    Payload = CreateFeedbackInvalidation(mainItem, comment.Id)
                });
            }
        }

        /// <summary>Removes a related item from a comment.</summary>
        public async Task RemoveRelatedItemFromCommentAsync(Guid commentId, string store, Guid itemId)
        {
            var comment = await PersonReadPrefetch.StoredAsync(await _commentsStore.GetCommentByIdAsync(commentId));
            if (comment == null)
                return;
            CommentIdentity.RequireWritable(comment);
            if (!CommentIdentity.IsStore(store)) throw new ArgumentException("An explicit related content store is required.");

            var relatedItems = await PersonReadPrefetch.StoredAsync(await _commentsStore.GetCommentRelatedItemsAsync(commentId));
            comment.RelatedItems = relatedItems;

            comment.RelatedItems = comment.RelatedItems
                .Where(ri => ri.ReferenceKind != "content" || ri.Store != store || ri.ItemId != itemId)
                .ToList();

            // The removal is written as the comment's author, not the caller, since no caller name
            // is passed.
            await _commentsStore.UpdateCommentRelatedItemsAsync(commentId, comment.RelatedItems, comment.Author);

            var mainItem = Load(comment.MainItemStore, comment.MainItemId, comment.Language, comment.Version);
            if (mainItem != null)
            {
                _eventBroadcaster.SendMessageToPageEditors(ToBroadcastDescriptor(mainItem), new Message
                {
                    Type = "comment-updated",
                    Payload = CreateFeedbackInvalidation(mainItem, comment.Id),
                });
            }
        }

        private static FeedbackInvalidationPayload CreateFeedbackInvalidation(ContractRow mainItem, Guid feedbackId)
        {
            return new FeedbackInvalidationPayload
            {
                MainItemStore = mainItem.StoreId,
                MainItemId = mainItem.ItemId,
                MainItemLanguage = mainItem.Locale,
                MainItemVersion = mainItem.Version,
                FeedbackId = feedbackId,
            };
        }

        #endregion

        /// <summary>The eligibility answer for a prospective write: whether the comment would be native,
        /// its residence, and the refusal a write would get, if any.</summary>
        internal static CommentEligibilityResponse EligibilityOf(Comment probe, Comment parent, CommentWriter writer)
        {
            if (probe == null) throw new ArgumentNullException(nameof(probe));
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            var nativeParent = parent != null && CommentIdentity.IsNative(parent);
            // A probe on no comment store and with no native parent gets the default answer, which
            // describes a local comment.
            if (!OnCommentStore(probe) && !nativeParent)
                return new CommentEligibilityResponse();

            // A reply is described by its native parent, since a reply lives wherever its parent
            // lives.
            var residencyComment = nativeParent ? parent : probe;
            var threads = ThreadsFor(residencyComment);
            var answer = new CommentEligibilityResponse
            {
                NativeComments = threads != null,
                Store = threads == null ? null : StoreOf(residencyComment),
                Facts = threads == null ? null : CommentLimitFacts.Of(threads.Facts),
            };

            // A reply inherits its native parent's residence; a new root on a content target whose store
            // offers comments is native; everything else is local.
            answer.Residence = nativeParent || (parent == null && !writer.IsShareLinkGuest && !probe.SuggestedEditId.HasValue && probe.TargetKind == "content" && CommentThreads.Offers(probe.TargetStore))
                ? "native"
                : "local";

            // The refusal the write would get, so the client need not find out by writing.
            CommentWriteDenial refusal;
            // Checks run in a fixed order: a guest reply to a native parent first, then an
            // unconfirmed parent, then the store's own refusal.
            if (nativeParent && writer.IsShareLinkGuest) refusal = GuestReplyNative();
            else if (nativeParent && !CommentIdentity.IsConfirmedNative(parent)) refusal = Unconfirmed();
            else refusal = WriteRefusal(residencyComment, writer);
            if (refusal != null)
            {
                answer.MayComment = false;
                answer.Refusal = refusal.ToResponse(null);
                // A refusal that names a store tells the client which store to connect to.
                if (refusal.ConnectStore != null) answer.Connect = new CommentConnectInfo { Store = refusal.ConnectStore };
            }
            return answer;
        }

        /// <summary>The native write behavior.</summary>
        internal NativeCommentWrites NativeWrites => _native;

        /// <summary>Wires native comments. Without the store there is no native path at all.</summary>
        private void InitializeNative(CommentMirror mirror)
        {
            // Without a store or mirror, _native stays null, so native writes are unavailable and
            // the intent checks return false.
            if (_commentsStore == null || mirror == null) return;
            _native = new NativeCommentWrites(_commentsStore, mirror, _traceLog);
            // Rows the mirror sees for the first time are announced.
            mirror.Seen = AnnounceSeenAsync;
        }

        /// <summary>Whether the comment's target or main item belongs to a store that offers comments.</summary>
        internal static bool OnCommentStore(Comment comment) =>
            comment != null && (CommentThreads.Offers(comment.TargetStore) || CommentThreads.Offers(comment.MainItemStore));

        /// <summary>The store whose threads a comment's identity belongs to.</summary>
        internal static Ixrovik.Extensions.Comments.ICommentThreadsExtension ThreadsFor(Comment comment)
            => CommentThreads.For(comment.TargetKind == "content" ? comment.TargetStore : comment.MainItemStore)
               ?? CommentThreads.For(comment.MainItemStore) ?? CommentThreads.For(comment.TargetStore);

        /// <summary>The store a refused write speaks for: the target's if it offers comments, else the main item's.</summary>
        private static string StoreOf(Comment comment) => CommentThreads.Offers(comment.TargetStore) ? comment.TargetStore : comment.MainItemStore;

        /// <summary>The store's own refusal of the writer, if any. A share-link guest is never refused here.</summary>
        internal static CommentWriteDenial WriteRefusal(Comment comment, CommentWriter writer)
        {
            // A guest is not refused by the store here; guest rules are applied by the callers
            // before this check.
            if (writer.IsShareLinkGuest) return null;
            var threads = ThreadsFor(comment);
            if (threads == null) return null;

            var refusal = threads.WriteRefusalFor(writer.StoreSubject);
            return refusal == null ? null : CommentWriteDenial.From(refusal, StoreOf(comment));
        }

        /// <summary>A native reply asked by a share-link guest.</summary>
        private static CommentWriteDenial GuestReplyNative() => new(System.Net.HttpStatusCode.Forbidden, "guest-reply-native", "This conversation is kept in the content store, where share-link reviewers cannot write — start a new comment instead.");

        /// <summary>Editing, settling or deleting a native comment as a share-link guest.</summary>
        private static CommentWriteDenial GuestNativeWrite() => new(System.Net.HttpStatusCode.Forbidden, "guest-native-write", "This comment is kept in the content store, where share-link reviewers cannot write.");

        /// <summary>A write on a comment the content store has not yet confirmed — retryable, so 409.</summary>
        private static CommentWriteDenial Unconfirmed() => new(System.Net.HttpStatusCode.Conflict, "unconfirmed", "The comment is not confirmed by the content store yet; reply once it is.");

        /// <summary>A native row the caller may not read.</summary>
        private static CommentWriteDenial NotReadable() => new(System.Net.HttpStatusCode.Forbidden, "not-permitted", "You may not see this comment.");

        /// <summary>One comment write, end to end: an edit of a native row, a native reply, a native root,
        /// or a local write.</summary>
        internal async Task<CommentWriteOutcome> SaveOnCommentStoreAsync(ContractRow page, Comment comment, Comment existing, Comment parent, CommentWriter writer, bool canOverrideOwnership, CommentReviewGrant grant)
        {
            // An existing native row is an edit.
            if (existing != null && CommentIdentity.IsNative(existing)) return await UpdateNativeAsync(page, comment, existing, writer).ConfigureAwait(false);

            // A share-link guest may not reply to a native comment.
            var nativeParent = parent != null && CommentIdentity.IsNative(parent);
            if (nativeParent && writer.IsShareLinkGuest) return CommentWriteOutcome.Refused(GuestReplyNative());

            // A new root comment on a component attaches to the entry the component renders.
            if (existing == null && parent == null) comment = await OnComponentEntryAsync(page, comment, writer).ConfigureAwait(false);

            // The store's refusal is checked on the comment after retargeting, so it answers for
            // the entry the comment now targets.
            var refusal = WriteRefusal(comment, writer);
            if (refusal != null) return CommentWriteOutcome.Refused(refusal);

            // A reply inherits its parent's residence.
            if (nativeParent) return await CreateNativeReplyAsync(page, comment, parent, writer).ConfigureAwait(false);

            // Edits, guest writes, local replies, suggestions and targets on stores without comments stay local.
            if (existing != null || writer.IsShareLinkGuest || parent != null || comment.SuggestedEditId.HasValue ||
                comment.TargetKind != "content" || !CommentThreads.Offers(comment.TargetStore))
            {
                return CommentWriteOutcome.Local(await CreateOrUpdateCommentCoreAsync(page, comment, writer.UserName, canOverrideOwnership, grant).ConfigureAwait(false), comment);
            }

            return await CreateNativeRootAsync(page, comment, writer, grant).ConfigureAwait(false);
        }

        /// <summary>A comment write on behalf of an agent.</summary>
        internal Task<CommentWriteOutcome> SaveForAgentAsync(string mainItemStore, Guid mainItemId, string languageName, int versionNumber, Comment comment, Comment parent, CommentWriter writer)
            => SaveOnCommentStoreAsync(RequireMainItem(mainItemStore, mainItemId, languageName, versionNumber), comment, null, parent, writer, false, null);

        private async Task<CommentWriteOutcome> CreateNativeRootAsync(ContractRow page, Comment comment, CommentWriter writer, CommentReviewGrant grant)
        {
            // Scope, links and tags are checked against the comment as given, before the draft is
            // rebuilt on the entry.
            ValidateWriteScope(page, comment, grant);
            RequireReadableReferences(comment);
            NormalizeConfiguredTagLabels(page, comment);

            var threads = CommentThreads.For(comment.TargetStore);
            var store = comment.TargetStore; var itemId = comment.ItemId!.Value;
            // The entry's own source language is the store's default locale.
            var locale = NativeCommentWrites.EntryLocale(store);
            // A store with no default locale cannot keep entry-scoped comments, so the write is
            // refused as unreachable with a 503.
            if (string.IsNullOrWhiteSpace(locale))
                return CommentWriteOutcome.Refused(new CommentWriteDenial(System.Net.HttpStatusCode.ServiceUnavailable, "store-unreachable", "The content store declares no default locale; its comments cannot be kept."));
            var target = new Ixrovik.Content.Contracts.ContentRef(store, itemId, comment.TargetLanguage, Ixrovik.Content.Contracts.VersionSelector.Current);
            // A comment on a field is keyed by the field's position on the target.
            var fieldKey = comment.FieldId.HasValue ? CommentFieldKeys.KeyOf(target, comment.FieldId.Value) : null;
            var locale2 = fieldKey == null ? null : new Ixrovik.Extensions.Comments.CommentFieldReference(fieldKey, comment.TargetLanguage);
            // A field conversation keeps the target's language; an entry-scoped one the source locale.
            var rowLocale = locale2 != null ? comment.TargetLanguage : locale;
            // The row is stamped with the entry's current version in that locale, or 0 when it
            // cannot be read.
            var targetVersion = ContractRowReads.Describe(store, itemId, rowLocale)?.Version ?? 0;

            var draft = new Comment
            {
                Id = comment.Id == Guid.Empty ? Guid.NewGuid() : comment.Id,
                MainItemStore = store, MainItemId = itemId, Language = rowLocale, Version = targetVersion,
                TargetKind = "content", TargetStore = store, ItemId = itemId,
                TargetLanguage = rowLocale, TargetVersion = targetVersion,
                FieldId = comment.FieldId, FieldValue = comment.FieldValue, RangeStart = comment.RangeStart, RangeEnd = comment.RangeEnd,
                Author = writer.UserName, AuthorDisplayName = comment.AuthorDisplayName ?? writer.DisplayName,
                Created = DateTime.UtcNow, Text = comment.Text ?? string.Empty, Tags = comment.Tags, RelatedItems = comment.RelatedItems,
                LocaleScope = locale2 != null ? "field" : "entry", NativeFieldKey = locale2?.FieldKey,
                // The page the comment was written on, kept as its fixed context.
                ContextMainStore = page.StoreId, ContextMainId = page.ItemId,
                ContextMainLanguage = page.Locale, ContextMainVersion = page.Version,
            };

            var request = new Ixrovik.Extensions.Comments.CommentCreateRequest(new Ixrovik.Content.Contracts.ContentRef(store, itemId, rowLocale, Ixrovik.Content.Contracts.VersionSelector.Current),
                null, locale2, BodyOf(draft.Text), writer.Subject);
            var result = await _native.CreateAsync(threads, draft, request).ConfigureAwait(false);
            return await AfterNativeCreateAsync(page, result, null).ConfigureAwait(false);
        }

        private async Task<CommentWriteOutcome> CreateNativeReplyAsync(ContractRow page, Comment comment, Comment parent, CommentWriter writer)
        {
            // Only a confirmed parent can be replied to, since the store needs its native id.
            if (!CommentIdentity.IsConfirmedNative(parent)) return CommentWriteOutcome.Refused(Unconfirmed());
            // A reply to a reply attaches to the thread's root.
            var top = parent;
            if (parent.ParentCommentId != null)
            {
                // If the parent's parent cannot be found, the reply goes under the direct parent.
                top = (await _commentsStore.GetCommentByIdAsync(parent.ParentCommentId.Value).ConfigureAwait(false)) ?? parent;
            }
            // The root must be confirmed and carry a native id; otherwise the reply is refused as
            // not yet confirmed.
            if (!CommentIdentity.IsConfirmedNative(top) || top.NativeId == null)
                return CommentWriteOutcome.Refused(Unconfirmed());
            // Only a reader of the thread may reply to it.
            if (!NativeRowVisible(top, writer.UserName, writer.IsAdministrator))
                return CommentWriteOutcome.Refused(NotReadable());
            RequireReadableReferences(comment);
            NormalizeConfiguredTagLabels(page, comment);

            var threads = CommentThreads.For(top.MainItemStore);
            var draft = new Comment
            {
                Id = comment.Id == Guid.Empty ? Guid.NewGuid() : comment.Id,
                MainItemStore = top.MainItemStore, MainItemId = top.MainItemId, Language = top.Language, Version = top.Version,
                // A reply carries its thread's placement.
                TargetKind = top.TargetKind, TargetStore = top.TargetStore, ItemId = top.ItemId,
                TargetLanguage = top.TargetLanguage, TargetVersion = top.TargetVersion,
                FieldId = top.FieldId, NativeFieldKey = top.NativeFieldKey, LocaleScope = top.LocaleScope, FieldValue = comment.FieldValue,
                RangeStart = comment.RangeStart, RangeEnd = comment.RangeEnd,
                ParentCommentId = top.Id, NativeParentId = top.NativeId, QuoteParentComment = comment.QuoteParentComment,
                Author = writer.UserName, AuthorDisplayName = comment.AuthorDisplayName ?? writer.DisplayName,
                Created = DateTime.UtcNow, Text = comment.Text ?? string.Empty, Tags = comment.Tags, RelatedItems = comment.RelatedItems,
                // The page the reply was written on, kept as its fixed context.
                ContextMainStore = page.StoreId, ContextMainId = page.ItemId,
                ContextMainLanguage = page.Locale, ContextMainVersion = page.Version,
            };
            // A field thread's reply is sent with the same field reference as its root, so it
            // stays in the field's thread.
            var request = new Ixrovik.Extensions.Comments.CommentCreateRequest(NativeCommentWrites.EntryOf(top), top.NativeId, FieldReferenceOf(top), BodyOf(draft.Text), writer.Subject);
            var result = await _native.CreateAsync(threads, draft, request).ConfigureAwait(false);
            return await AfterNativeCreateAsync(page, result, null).ConfigureAwait(false);
        }

        private static Ixrovik.Extensions.Comments.CommentFieldReference FieldReferenceOf(Comment root)
            => root.LocaleScope == "field" && !string.IsNullOrWhiteSpace(root.NativeFieldKey) && !string.IsNullOrWhiteSpace(root.Language)
                ? new(root.NativeFieldKey, root.Language) : null;

        /// <summary>A new root comment on a component is retargeted to the content entry the component
        /// renders on the page, when that entry can be resolved. Otherwise the comment is returned unchanged.</summary>
        internal async Task<Comment> OnComponentEntryAsync(ContractRow page, Comment comment, CommentWriter writer)
        {
            if (comment == null || page == null || writer == null || writer.IsShareLinkGuest) return comment;
            // Suggestions, replies, non-component targets and components without an item id are
            // left as they are.
            if (comment.SuggestedEditId != null || comment.ParentCommentId != null ||
                comment.TargetKind != "component" || comment.ItemId == null) return comment;

            var entry = await CommentPlacementEntries.CommentEntryOfAsync(page, comment.ItemId.Value, System.Threading.CancellationToken.None).ConfigureAwait(false);
            if (entry == null) return comment;

            // The entry's own language wins; the page's is the fallback.
            var locale = string.IsNullOrWhiteSpace(entry.Locale) ? page.Locale : entry.Locale;
            var resolved = ContractRowReads.Describe(entry.StoreId, entry.ItemId, locale);
            if (resolved == null) return comment;
            // The new comment keeps only the listed fields; range, field and other data of the
            // original are not copied.
            return new Comment
            {
                Id = comment.Id, Text = comment.Text, Tags = comment.Tags, RelatedItems = comment.RelatedItems,
                Author = comment.Author, AuthorDisplayName = comment.AuthorDisplayName, Created = comment.Created,
                MainItemStore = comment.MainItemStore, MainItemId = comment.MainItemId, Language = comment.Language, Version = comment.Version,
                TargetKind = "content", TargetStore = resolved.StoreId, ItemId = resolved.ItemId,
                TargetLanguage = resolved.Locale, TargetVersion = resolved.Version
            };
        }

        /// <summary>The native edit: the text goes to the content store when it changed; tags and links
        /// are kept locally.</summary>
        private async Task<CommentWriteOutcome> UpdateNativeAsync(ContractRow page, Comment comment, Comment existing, CommentWriter writer)
        {
            // Guests are refused before any check or store call.
            if (writer.IsShareLinkGuest)
                return CommentWriteOutcome.Refused(GuestNativeWrite());

            var refusal = WriteRefusal(existing, writer);
            if (refusal != null) return CommentWriteOutcome.Refused(refusal);

            // A reader who may not read the entry may not edit it either.
            if (!NativeRowVisible(existing, writer.UserName, writer.IsAdministrator)) return CommentWriteOutcome.Refused(NotReadable());
            if (!CommentIdentity.IsConfirmedNative(existing)) return CommentWriteOutcome.Refused(Unconfirmed());

            RequireReadableReferences(comment);
            var threads = CommentThreads.For(existing.MainItemStore);
            // Text is compared with ordinal case-sensitive matching and null counted as empty; an
            // unchanged text is not sent to the store.
            var result = string.Equals(comment.Text ?? string.Empty, existing.Text ?? string.Empty, StringComparison.Ordinal)
                ? NativeWriteResult.Done(existing)
                : await _native.UpdateTextAsync(threads, existing, comment.Text ?? string.Empty, NativeCommentBodies.ToBody(comment.Text, PersonNamed), writer.Subject).ConfigureAwait(false);
            if (result.IsRefused) return CommentWriteOutcome.Of(result);

            // Tags and links are local facts of the native row.
            NormalizeConfiguredTagLabels(page, comment);
            // Tags and links are stored locally even when the text did not change.
            await _commentsStore.UpdateNativeLocalFactsAsync(existing.Id, comment.Tags, comment.RelatedItems, writer.UserName).ConfigureAwait(false);
            var refreshed = await _commentsStore.GetCommentByIdAsync(existing.Id).ConfigureAwait(false);
            // The saved old text is passed on, so only mentions newly added by this edit are
            // notified.
            return await AfterNativeCreateAsync(page, NativeWriteResult.Done(refreshed), existing.Text).ConfigureAwait(false);
        }

        /// <summary>After a native row is written: link names, the push to open editors, and the
        /// notification when the outcome is certain.</summary>
        private async Task<CommentWriteOutcome> AfterNativeCreateAsync(ContractRow page, NativeWriteResult result, string previousText)
        {
            // A refused write, or one that returned no row, gets no broadcast and no notification.
            if (result.IsRefused || result.Comment == null) return CommentWriteOutcome.Of(result);

            var comment = result.Comment;
            // A row read back without links gets them from the store, so the loop below never sees
            // null.
            if (comment.RelatedItems == null) comment.RelatedItems = await _commentsStore.GetCommentRelatedItemsAsync(comment.Id).ConfigureAwait(false);
            foreach (var relatedItem in comment.RelatedItems) PopulateRelatedItemInfo(relatedItem);
            AddNamesToComment(comment);

            BroadcastNativeChange(page, comment);
            // An uncertain outcome is still broadcast but not notified, so no notice goes out for
            // a comment the store may not keep.
            if (!result.Uncertain) QueueNativeNotification(comment, previousText);
            return CommentWriteOutcome.Of(result.Uncertain
                ? NativeWriteResult.Accepted(comment, result.Message ?? "")
                : NativeWriteResult.Done(comment));
        }

        /// <summary>Tells the editors of the page the write named and of the comment's own main item.</summary>
        private void BroadcastNativeChange(ContractRow page, Comment comment)
        {
            if (_eventBroadcaster == null) return;

            var targets = new List<ContractRow>();
            if (page != null) targets.Add(page);
            var referenced = Load(comment.MainItemStore, comment.MainItemId, comment.Language, comment.Version);
            // The row's own main item is added only when it differs from the page, so the same
            // editors are not told twice.
            if (referenced != null && (page == null || !page.Is(referenced.StoreId, referenced.ItemId, referenced.Locale, referenced.Version)))
                targets.Add(referenced);
            foreach (var target in targets)
                _eventBroadcaster.SendMessageToPageEditors(ToBroadcastDescriptor(target), new Message
                {
                    Type = "comment-updated",
                    Payload = CreateFeedbackInvalidation(target, comment.Id)
                });
        }

        /// <summary>Queues the notifications a native row gets: its main item's subscribers and the
        /// newly mentioned users.</summary>
        private void QueueNativeNotification(Comment comment, string previousText)
        {
            if (_notificationService == null) return;
            // The subscriptions live on the main item.
            var notified = Load(comment.MainItemStore, comment.MainItemId, comment.Language, comment.Version);
            if (notified == null) return;
            // A null old text treats every mention as new, which is what the adopted rows get.
            var mentioned = ResolveNewMentionRecipients(notified, previousText, comment.Text, comment.Author);
            var snapshot = CreateNotificationSnapshot(comment);
            // The author is excluded by user id here, while the originating-user exclusion is
            // switched off for native rows.
            var exclude = comment.Author;
            Func<string, Task<bool>> admitRecipient = CommentEntryAdmission.RecipientAdmissionFor(comment);

            QueueItemNotification(notified, item => NotifyCommentUpdatedAsync(item, snapshot, mentioned, exclude, nativeRule: true, admitRecipient: admitRecipient));
        }

        /// <summary>Announces rows the mirror has seen for the first time, and notifies about rows it
        /// adopted. No-op without a notification service.</summary>
        private async Task AnnounceSeenAsync(CommentEntry entry, CommentMirrorSeen seen)
        {
            if (_notificationService == null) return;
            // Each first-seen row is reloaded; rows that have vanished or whose page cannot be
            // loaded are skipped.
            foreach (var id in seen.FirstSeen)
            {
                var comment = await _commentsStore.GetCommentByIdAsync(id).ConfigureAwait(false);
                if (comment == null) continue;
                var main = Load(comment.MainItemStore, comment.MainItemId, comment.Language, comment.Version);
                if (main == null) continue;
                var author = comment.AuthorDisplayName ?? comment.Author;
                Func<string, Task<bool>> admitRecipient = CommentEntryAdmission.RecipientAdmissionFor(comment);
                QueueItemNotification(main, item => NotifyFirstSeenAsync(item, comment, author, admitRecipient));
            }

            foreach (var id in seen.Adopted)
            {
                var comment = await _commentsStore.GetCommentByIdAsync(id).ConfigureAwait(false);
                // Adopted rows get the normal native notification, with all their mentions counted
                // as new.
                if (comment != null) QueueNativeNotification(comment, null);
            }
        }

        private async Task NotifyFirstSeenAsync(ContractRow entry, Comment comment, string author, Func<string, Task<bool>> admitRecipient)
        {
            try
            {
                await _notificationService.NotifyItemSubscribersAsync(
                    storeId: entry.StoreId, itemId: entry.ItemId, locale: entry.Locale, version: entry.Version,
                    type: "feedback",
                    title: $"New comment: {entry.Name}",
                    message: $"{author ?? "Someone"} commented on {entry.Place ?? entry.Name} in the content store",
                    context: new ItemFeedbackCommentNotificationContext
                    {
                        TargetType = "item", ContextStoreId = entry.StoreId, TargetId = entry.ItemId.ToString(), ItemId = entry.ItemId.ToString(),
                        ItemPath = entry.Place, Language = entry.Locale, Version = comment.Version, FeedbackType = "comment", CommentId = comment.Id.ToString(),
                    },
                    excludeUserId: comment.Author, priority: "normal", deduplicationKey: $"feedback:comment:{comment.Id}",
                    feedbackAuthor: null, admitRecipient: admitRecipient).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _traceLog.Warn<CommentsService>($"First-seen comment notification failed for {comment.Id}: {exception.Message}");
            }
        }

        /// <summary>The native body of a comment's text, with mentions resolved to persons.</summary>
        internal static IReadOnlyList<CommentBodyPart> BodyOf(string text) => NativeCommentBodies.ToBody(text, PersonNamed);

        private static ActingSubject PersonNamed(string userName)
        {
            // A missing account or any lookup error yields null, so that mention is written as
            // plain text.
            try { return ContentSubjects.ExistsAccount(userName) != true ? null : ContentSubjects.DescribeAccount(userName)?.Acting(); }
            catch (Exception) { return null; }
        }

        private void RequireReadableReferences(Comment comment)
        {
            foreach (var reference in CommentsStore.QualifiedReferences(comment.RelatedItems))
                if (reference.ReferenceKind == "content")
                {
                    var related = ContractRowReads.Describe(reference.Store, reference.ItemId);
                    if (related?.StoreId != reference.Store || !Can(related, ContentAccessRight.Read))
                        throw new UnauthorizedAccessException("A related content item is not readable in its declared store.");
                }
        }

        /// <summary>Resolve/reopen of a native comment. A local comment only gets the store's refusal
        /// check and otherwise null.</summary>
        internal async Task<CommentWriteOutcome> SetStatusOnCommentStoreAsync(Comment comment, bool resolve, CommentWriter writer)
        {
            // For a local comment, null means the caller should go on with its local path.
            if (!CommentIdentity.IsNative(comment))
            {
                var refusal = WriteRefusal(comment, writer);
                return refusal == null ? null : CommentWriteOutcome.Refused(refusal);
            }

            // A share-link guest may not settle a native comment; the store is not called.
            if (writer.IsShareLinkGuest) return CommentWriteOutcome.Refused(GuestNativeWrite());
            var shareGuardedWrite = WriteRefusal(comment, writer);
            if (shareGuardedWrite != null) return CommentWriteOutcome.Refused(shareGuardedWrite);

            // A caller who may not read the entry is refused before the store is called.
            if (!NativeRowVisible(comment, writer.UserName, writer.IsAdministrator)) return CommentWriteOutcome.Refused(NotReadable());
            var result = await _native.SetStatusAsync(CommentThreads.For(comment.MainItemStore), comment, resolve, writer.Subject).ConfigureAwait(false);
            // When the store returns no row, the old one is broadcast, so open editors still
            // refresh.
            var refreshed = result.Comment ?? comment;
            AddNamesToComment(refreshed);
            BroadcastNativeChange(ContextPage(comment), refreshed);
            // Notify only after a change that was not refused.
            if (!result.IsRefused) QueueNativeNotification(refreshed, refreshed.Text);
            return CommentWriteOutcome.Of(result);
        }

        /// <summary>The native delete: a confirmed row is deleted in the store, an unconfirmed one
        /// discarded. A local comment only gets the store's refusal check and otherwise null.</summary>
        internal async Task<CommentWriteOutcome> DeleteOnCommentStoreAsync(Comment comment, CommentWriter writer)
        {
            if (!CommentIdentity.IsNative(comment))
            {
                var refusal = WriteRefusal(comment, writer);
                return refusal == null ? null : CommentWriteOutcome.Refused(refusal);
            }

            // A share-link guest may not delete a native comment; the store is not called.
            if (writer.IsShareLinkGuest) return CommentWriteOutcome.Refused(GuestNativeWrite());
            var shareGuardedWrite = WriteRefusal(comment, writer);
            if (shareGuardedWrite != null) return CommentWriteOutcome.Refused(shareGuardedWrite);

            if (!NativeRowVisible(comment, writer.UserName, writer.IsAdministrator)) return CommentWriteOutcome.Refused(NotReadable());

            // An unconfirmed row is discarded locally, since the store holds no copy of it.
            var result = CommentIdentity.IsConfirmedNative(comment)
                ? await _native.DeleteAsync(CommentThreads.For(comment.MainItemStore), comment, writer.Subject).ConfigureAwait(false)
                : await _native.DiscardAsync(comment).ConfigureAwait(false);
            if (_eventBroadcaster != null)
            {
                // The comment's context page and its own main item.
                var pages = new[] { ContextPage(comment), Load(comment.MainItemStore, comment.MainItemId, comment.Language, comment.Version) };
                // Distinct on rows drops only repeated references, so the same page reached two
                // ways may still be sent to twice.
                foreach (var page in pages.Where(p => p != null).Distinct())
                    _eventBroadcaster.SendMessageToPageEditors(ToBroadcastDescriptor(page), new Message
                    {
                        Type = result.IsRefused ? "comment-updated" : "comment-deleted",
                        Payload = CreateFeedbackInvalidation(page, comment.Id),
                    });
            }

            return CommentWriteOutcome.Of(result);
        }

        /// <summary>The candidates the author may choose from for their own unconfirmed comment.</summary>
        internal async Task<NativeCommentCandidatesResponse> CandidatesAsync(Comment comment, CommentWriter writer)
        {
            if (!IsOwnIntentRow(comment, writer)) return null;
            return await _native.CandidatesAsync(CommentThreads.For(comment.MainItemStore), comment, writer.Subject).ConfigureAwait(false);
        }

        /// <summary>Resolving an unconfirmed comment: link one of the candidates, post the text again, or
        /// discard the row.</summary>
        internal async Task<CommentWriteOutcome> ResolveUncertainAsync(Comment comment, string action, string nativeId, CommentWriter writer)
        {
            if (!IsOwnIntentRow(comment, writer)) return CommentWriteOutcome.Refused(new CommentWriteDenial(System.Net.HttpStatusCode.Forbidden, "not-your-comment", "Only the author decides about their unconfirmed comment."));
            // The refusal gate first: a candidate may never be adopted through a refusal.
            var refusal = WriteRefusal(comment, writer);
            if (refusal != null) return CommentWriteOutcome.Refused(refusal);

            var threads = CommentThreads.For(comment.MainItemStore);
            // A link without a named candidate is a bad request; any other unknown action throws.
            if (action == "link" && string.IsNullOrWhiteSpace(nativeId))
                return CommentWriteOutcome.Refused(new CommentWriteDenial(System.Net.HttpStatusCode.BadRequest, "not-a-candidate", "Name the comment to link."));
            var result = action switch
            {
                "link" => await _native.LinkAsync(threads, comment, nativeId, writer.Subject).ConfigureAwait(false),
                "post-again" => await _native.PostAgainAsync(threads, comment, writer.Subject).ConfigureAwait(false),
                "discard" => await _native.DiscardAsync(comment).ConfigureAwait(false),
                _ => throw new ArgumentException("Unknown choice.", nameof(action)),
            };
            var page = ContextPage(comment);
            // When a row comes back, it goes through the normal after-write path with its notice.
            if (result.Comment != null) return await AfterNativeCreateAsync(page, result, null).ConfigureAwait(false);
            // A discarded row must disappear from open editors too.
            if (page != null) BroadcastNativeChange(page, comment);
            return CommentWriteOutcome.Of(result);
        }

        private bool IsOwnIntentRow(Comment comment, CommentWriter writer)
            => _native != null && CommentIdentity.IsNative(comment) && string.Equals(comment.Origin, "ixrovik", StringComparison.Ordinal) &&
               !writer.IsShareLinkGuest && writer.Subject != null && CommentIdentity.IsAuthor(comment, writer.UserName) && CommentThreads.For(comment.MainItemStore) != null;

        /// <summary>The page the comment names as its fixed context, or null when it carries none.</summary>
        private static ContractRow ContextPage(Comment comment)
        {
            // All four context coordinates are needed; a partial context gives no page.
            if (comment.ContextMainId == null || comment.ContextMainStore == null || comment.ContextMainLanguage == null || comment.ContextMainVersion == null)
                return null;
            return Load(comment.ContextMainStore, comment.ContextMainId.Value, comment.ContextMainLanguage, comment.ContextMainVersion.Value);
        }

        /// <summary>Reconciles the author's own open comment intents on entries the current read did not
        /// already list, a bounded number of entries at a time.</summary>
        internal async Task SweepOwnIntentsAsync(ActingSubject person, string userName, IReadOnlyCollection<CommentEntry> listedNow)
        {
            if (_mirror == null || person == null || string.IsNullOrWhiteSpace(userName)) return;
            List<CommentIntentRecord> open;
            // At most 50 open intents are read per sweep; a failed read skips the sweep and leaves
            // the page read to go on without it.
            try { open = await _commentsStore.ReadOpenIntentsOfAuthorAsync(userName, 50).ConfigureAwait(false); }
            catch (Exception exception) { _traceLog.Warn<CommentsService>("Reading open comment intents failed: " + exception.Message); return; }

            // A `posting` row younger than a minute belongs to a request still running and is skipped.
            var entries = open.Select(record => record.Row).Where(row => row.NativeState != "posting" || row.Created <= DateTime.UtcNow.AddMinutes(-1))
                .Select(row => new CommentEntry(row.MainItemStore, row.MainItemId)).Distinct()
                .Where(entry => listedNow == null || !listedNow.Contains(entry)).Take(5).ToList();
            foreach (var entry in entries)
            {
                try
                {
                    // An entry store with no default locale falls back to "en" here; each entry is
                    // refreshed alone and a failure is only logged, so one bad entry does not stop
                    // the others.
                    await _mirror.RefreshEntryAsync(new Ixrovik.Content.Contracts.ContentRef(entry.Store, entry.ItemId, NativeCommentWrites.EntryLocale(entry.Store) ?? "en", Ixrovik.Content.Contracts.VersionSelector.Current), CommentReadAuthority.ForPerson(person), true).ConfigureAwait(false);
                }
                catch (Exception exception) { _traceLog.Warn<CommentsService>("Reconciling comment intents of " + entry + " failed: " + exception.Message); }
            }
        }

        /// <summary>
        /// Reads the main item's comments together with a word on how far the native comments were
        /// covered. A share-link guest reads native comments only through a matching review that shares
        /// comments; anyone else through their own person.
        /// </summary>
        internal async Task<KeyValuePair<List<Comment>, string>> GetCommentsForMainItemWithStateAsync(string mainItemStore, Guid mainItemId, string languageName, int? versionNumber, Guid? reviewId, bool shareCommentsAndSuggestions, bool isShareLinkGuest, ReviewGuestCheck guest)
        {
            var page = CommentMirrorPage.None;
            Func<CommentEntry, IReadOnlyList<CommentEntry>, CommentReadAuthority> authorityFor = null;
            ActingSubject person = null;
            if (isShareLinkGuest)
            {
                // No matching review or no comment sharing means no native comments are shown.
                if (guest != null && guest.ReviewMatched && guest.SharesComments)
                    authorityFor = (entry, all) => ReviewGuestCommentGrants.AuthorityFor(guest, entry, all);
            }
            else
            {
                person = ContentSubjects.DescribeAmbient()?.Acting();
                if (person != null) authorityFor = (entry, all) => CommentReadAuthority.ForPerson(person);
            }

            var comments = await LoadForMainItemAsync(mainItemStore, mainItemId, languageName, versionNumber, reviewId, shareCommentsAndSuggestions, authorityFor, person, p => page = p).ConfigureAwait(false);
            // Coverage is "none" without native entries, "not-listed" without an authority,
            // "unknown; reason=…" when the page refresh could not tell, and otherwise "listed".
            var coverage = page.Entries.Count == 0 ? "none" : authorityFor == null ? "not-listed" : page.PageRefresh?.Kind == CommentMirrorRefreshKind.Unknown ? "unknown; reason=" + page.PageRefresh.Reason : "listed";
            return new KeyValuePair<List<Comment>, string>(comments, coverage);
        }
        public class CommentTag
        {
            public string Label { get; set; }
            public string Color { get; set; }
        }
    }
}
