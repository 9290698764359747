using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Extensions.Comments;
using Ixrovik.Users;

namespace Ixrovik.Contentful;

/// <summary>
/// The comment threads extension for Contentful, over the CMA comments endpoints
/// (<see cref="ICommentThreadsExtension"/>).
///
/// Comments are written, changed and deleted with the commenting person's own resolved credential
/// (<see cref="LinkedUserCredentialResolver"/>). A call that acts for no signed-in person, or whose
/// person resolves to no usable credential, is refused <b>before anything is sent</b>.
///
/// Reads run on a person's own credential when the store reads as each person
/// (<see cref="ContentfulOptions.RequiresLinkedUserAttribution"/>), otherwise on the mount's own
/// management credential; a review guest reads only the comments of entries its grant covers.
/// The only status Contentful carries is resolved or active.
/// </summary>
internal sealed class ContentfulCommentThreads : ICommentThreadsExtension
{
    /// <summary>The integration id of a Contentful space's account links.</summary>
    internal const string LinkProvider = "contentful";

    /// <summary>
    /// The message a field comment's refusal carries when the space takes no comments on a single
    /// field ("enhanced comments" are not enabled).
    /// </summary>
    internal const string FieldCommentsUnavailableMessage = "This Contentful space does not take comments on a single field (its \"enhanced comments\" are not enabled); write the comment on the entry instead.";

    internal static readonly string TextTooLongMessage = "A Contentful comment holds at most 512 characters of text (mentions do not count).";

    internal static readonly string TooManyNodesMessage = "A Contentful comment holds at most 100 parts (paragraphs, text runs and mentions).";

    /// <summary>
    /// The subject of a read with the mount's credential: it names no signed-in person.
    /// </summary>
    private static readonly ActingSubject MountReader = new(ActingSubjectKind.System, null, "contentful comment read (mount credential)");

    private readonly string _storeId;
    private readonly ContentfulItemProvider _provider;

    /// <summary>
    /// What was learned about this space's comments on a single field (<see cref="CommentThreadFacts.FieldComments"/>):
    /// Unknown (0) until a create names a field, then Supported or Unsupported
    /// (<see cref="LearnFieldSupport"/>). Volatile publication: the extension object is shared.
    /// </summary>
    private int _fieldComments; // FieldCommentSupport, atomically published

    internal ContentfulCommentThreads(string storeId, ContentfulItemProvider provider)
    {
        if (string.IsNullOrWhiteSpace(storeId))
        {
            throw new ArgumentException("A store id is required.", nameof(storeId));
        }

        _storeId = storeId;
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    }

    /// <summary>Contentful's caps, against what this space has learned about field comments.</summary>
    public CommentThreadFacts Facts
        => new(
            textLimit: 512,
            nodeLimit: 100,
            maxCommentsPerEntry: 100,
            fieldComments: (FieldCommentSupport)Volatile.Read(ref _fieldComments));

    private ContentfulOptions Options => _provider.Options;

    /// <summary>
    /// Whether this store reads comments with each person's own Contentful account (<see cref="ContentfulOptions.RequiresLinkedUserAttribution"/>).
    /// </summary>
    private bool ReadsAsEachPerson => Options.RequiresLinkedUserAttribution;

    /// <summary>
    /// The comments gateway. The extension is published only over a CMA gateway, so the throw states
    /// an instance mistake rather than a user's.
    /// </summary>
    private ICmaGateway Gateway => _provider.CmaGateway ?? throw new InvalidOperationException("A Contentful comment-threads extension is published only over a CMA gateway.");

    /// <inheritdoc/>
    public CommentWriteRefusal? WriteRefusalFor(ActingSubject subject)
    {
        ArgumentNullException.ThrowIfNull(subject);

        return PersonCredential(subject, out _);
    }

    /// <summary>
    /// The commenting person's resolved credential, or the refusal to send when the call acts for no
    /// signed-in person or the person resolves to no usable credential.
    /// </summary>
    private CommentWriteRefusal? PersonCredential(ActingSubject subject, out CmaCredential? credential)
    {
        credential = null;
        // A write is refused for any non-person subject or a person without a subject id before
        // any credential lookup.
        if (subject.Kind != ActingSubjectKind.Person || string.IsNullOrWhiteSpace(subject.SubjectId))
        {
            return new CommentWriteRefusal(
                CommentWriteRefusalReason.Unauthorized,
                "Contentful comments are written with the commenting person's own Contentful account; this call acts for no signed-in person.");
        }

        try
        {
            credential = LinkedUserCredentialResolver.Resolve(Options, _provider.LinkedTokens, subject, _provider.Logger);
            return null;
        }
        catch (ContentOperationRefusedException refused)
        {
            // Only a missing link and a forbidden resolution get their own reasons; every other
            // resolution failure reads as unavailable.
            var reason = refused.Reason switch
            {
                ContentOperationRefusalReason.IdentityNotLinked => CommentWriteRefusalReason.NotLinked,
                ContentOperationRefusalReason.NotPermitted => CommentWriteRefusalReason.Unauthorized,
                _ => CommentWriteRefusalReason.Unavailable,
            };

            return new CommentWriteRefusal(reason, refused.Message);
        }
    }

    /// <summary>
    /// The call context of a comments write, on the commenting person's own credential; the refusal
    /// instead (before anything is sent) when the person resolves to no usable credential.
    /// </summary>
    private CommentWriteRefusal? WriterContext(ActingSubject subject, out CmaCallContext context)
    {
        context = default;
        var refused = PersonCredential(subject, out var credential);
        if (refused is not null)
        {
            return refused;
        }

        // Reading as each person, the call resolves the person's own credential itself; otherwise
        // the resolved credential is pinned and only a person's credential may carry the write.
        context = ReadsAsEachPerson
            ? CmaCallContext.PersonOnly(subject)
            : new CmaCallContext(subject)
            {
                PinnedCredential = credential,
                PersonCredentialOnly = true,
            };
        return null;
    }

    /// <summary>
    /// Reads one entry's comments in one GET (<see cref="ICommentThreadsExtension.ListAsync"/>); every
    /// failure becomes a listing with a named reason.
    /// </summary>
    public async Task<CommentListing> ListAsync(ContentRef entry, CommentReadAuthority authority, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(authority);

        cancellationToken.ThrowIfCancellationRequested();

        // Only a person authority passes its person for admission; mount and guest reads are
        // admitted as the mount's actor.
        var target = Entry(entry, (authority as CommentReadAuthority.PersonAuthority)?.Person);
        if (target is null)
        {
            return new CommentListing.Unknown(CommentListingUnknownReason.NotFoundOrUnreadable, $"This Contentful store names no entry {entry.ItemId:D}.");
        }

        var readRefusal = ReaderContext(entry, authority, out var context);
        if (readRefusal is not null)
        {
            return readRefusal;
        }

        CmaCommentListing outcome;
        try
        {
            outcome = await Gateway.GetEntryCommentsAsync(target.SysId, cancellationToken, context).ConfigureAwait(false);
        }
        catch (ContentOperationRefusedException refused)
        {
            var reason = refused.Reason switch
            {
                ContentOperationRefusalReason.IdentityNotLinked => CommentListingUnknownReason.Unauthorized,
                ContentOperationRefusalReason.Unknown => CommentListingUnknownReason.Unavailable,
                _ => CommentListingUnknownReason.Refused,
            };

            return new CommentListing.Unknown(reason, refused.Message);
        }
        catch (Exception ex) when (ex is ObjectDisposedException or NotSupportedException)
        {
            return new CommentListing.Unknown(CommentListingUnknownReason.Unavailable, $"This Contentful store binding cannot read comments now ({ex.GetType().Name}).");
        }

        if (outcome is CmaCommentListing.Unknown unknown)
        {
            var reason = unknown.Failure switch
            {
                CmaCommentReadFailure.NotFoundOrUnreadable => CommentListingUnknownReason.NotFoundOrUnreadable,
                CmaCommentReadFailure.Unauthorized => CommentListingUnknownReason.Unauthorized,
                CmaCommentReadFailure.Refused => CommentListingUnknownReason.Refused,
                _ => CommentListingUnknownReason.Transient,
            };

            return new CommentListing.Unknown(reason, unknown.Reason);
        }

        // Every listing that is not Unknown is taken to be Complete; another kind would throw an
        // invalid cast here.
        var complete = (CmaCommentListing.Complete)outcome;
        var people = new CommentPeople(this, context, bestEffort: false);
        try
        {
            var comments = new List<NativeComment>(complete.Comments.Count);
            foreach (var comment in complete.Comments)
            {
                comments.Add(await NativeOf(comment, people, cancellationToken).ConfigureAwait(false));
            }

            return new CommentListing.Complete(comments);
        }
        catch (LinkStoreUnavailableException)
        {
            return new CommentListing.Unknown(CommentListingUnknownReason.Unavailable, "The account-link store cannot be read now, so the comments' authors cannot be named; nothing was assumed.");
        }
        catch (ArgumentException ex)
        {
            return new CommentListing.Unknown(CommentListingUnknownReason.Transient, $"Contentful answered comments that are not one entry's whole set of threads ({ex.Message}).");
        }
    }

    /// <summary>
    /// The call context a reader's comments GET rides on, or the listing's named reason when there is
    /// none: a person reads with the person's own credential when the store reads as each person,
    /// otherwise with the mount's; a mount read is refused when the store reads as each person; a
    /// review guest reads with the mount's credential, only for entries its grant covers.
    /// </summary>
    private CommentListing.Unknown? ReaderContext(ContentRef entry, CommentReadAuthority authority, out CmaCallContext context)
    {
        context = default;
        switch (authority)
        {
            case CommentReadAuthority.PersonAuthority person:
                if (ReadsAsEachPerson)
                {
                    // The person's own credential is this read's credential; no usable one is the
                    // listing's reason, never a fall-back to the mount's.
                    if (PersonCredential(person.Person, out _) is { } refused)
                    {
                        return new CommentListing.Unknown(
                            refused.Reason switch
                            {
                                CommentWriteRefusalReason.Unauthorized => CommentListingUnknownReason.Refused,
                                CommentWriteRefusalReason.NotLinked => CommentListingUnknownReason.Unauthorized,
                                _ => CommentListingUnknownReason.Unavailable,
                            },
                            refused.Message);
                    }

                    context = CmaCallContext.PersonOnly(person.Person);
                    return null;
                }

                return MountReaderContext(out context);

            case CommentReadAuthority.MountAuthority:
                // A mount read in a store that reads as each person is refused outright, even when
                // the mount holds its own credential.
                if (ReadsAsEachPerson)
                {
                    return new CommentListing.Unknown(
                        CommentListingUnknownReason.Refused,
                        "This Contentful store is read with each person's own account; it lists no comments with the mount's credential for background work.");
                }

                return MountReaderContext(out context);

            case CommentReadAuthority.ReviewGuestAuthority guest:
                // A guest reads with the mount's credential, so the grant check is the only thing
                // keeping it to the covered entries.
                if (!guest.Grant.Covers(entry))
                {
                    return new CommentListing.Unknown(CommentListingUnknownReason.Refused, "The review this guest reads does not cover this entry; its comments are not shared.");
                }

                return MountReaderContext(out context);
        }

        // Reached only for an authority kind none of the cases know; it is refused rather than
        // read.
        return new CommentListing.Unknown(CommentListingUnknownReason.Refused, $"This Contentful store does not know the read authority {authority.Kind}.");
    }

    /// <summary>
    /// The call context of a read with the mount's own management credential, or the listing's
    /// reason when the mount holds none.
    /// </summary>
    private CommentListing.Unknown? MountReaderContext(out CmaCallContext context)
    {
        context = default;
        if (!_provider.HasServiceManagementCredential)
        {
            return new CommentListing.Unknown(
                CommentListingUnknownReason.Unavailable,
                "This Contentful mount holds no management credential of its own, so its comments can be read only with a person's own linked account.");
        }

        context = MountRead;
        return null;
    }

    /// <summary>A read with the mount's credential alone.</summary>
    private static CmaCallContext MountRead => new(MountReader) { MountCredentialOnly = true };

    /// <inheritdoc/>
    public async Task<CommentCreateOutcome> CreateAsync(CommentCreateRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        cancellationToken.ThrowIfCancellationRequested();

        var refused = WriterContext(request.Author, out var context);
        if (refused is not null)
        {
            return new CommentCreateOutcome.NotCreated(refused);
        }

        var target = Entry(request.Entry, context.Subject);
        if (target is null)
        {
            return NotCreated(CommentWriteRefusalReason.NotFoundOrUnreadable, $"This Contentful store names no entry {request.Entry.ItemId:D}.");
        }

        CmaCommentFieldReference? field = null;
        if (request.Field is { } anchor)
        {
            // A reply's anchor is its parent's, so only a thread start is refused up front when this
            // space is known to take no field comments.
            if (request.ParentNativeId is null && Facts.FieldComments == FieldCommentSupport.Unavailable)
            {
                return NotCreated(CommentWriteRefusalReason.FieldCommentsUnavailable, FieldCommentsUnavailableMessage);
            }

            // The field is checked against the cached content type and locales before anything is
            // sent; a mismatch is reported as a stale comment.
            refused = FieldReference(target, anchor, out field);
            if (refused is not null)
            {
                return new CommentCreateOutcome.NotCreated(refused);
            }
        }

        var document = await DocumentOf(request.Body, cancellationToken).ConfigureAwait(false);
        if (document.Refusal is { } bodyRefusal)
        {
            return new CommentCreateOutcome.NotCreated(bodyRefusal);
        }

        CmaCommentCreateResult outcome;
        try
        {
            outcome = await Gateway.CreateEntryCommentAsync(new CmaCommentCreate(target.SysId, document.Document!, request.ParentNativeId, field), cancellationToken, context).ConfigureAwait(false);
        }
        catch (ContentOperationRefusedException refused2)
        {
            // The credential selection refused; nothing was sent.
            return new CommentCreateOutcome.NotCreated(SelectionRefusal(refused2));
        }
        catch (NotSupportedException)
        {
            return NotCreated(CommentWriteRefusalReason.Unavailable, "This Contentful store binding cannot write comments.");
        }
        catch (ObjectDisposedException)
        {
            return new CommentCreateOutcome.Uncertain("This Contentful store binding was retired while the comment was being written; it may exist.");
        }

        switch (outcome)
        {
            case CmaCommentCreateResult.Created created:
                // A field comment was accepted: this space takes them.
                if (field is not null)
                {
                    LearnFieldSupport(FieldCommentSupport.Available);
                }

                // The answer is converted with a best-effort people lookup and no cancellation,
                // since the comment already exists and a late failure or cancel must not hide that
                // it was created.
                return new CommentCreateOutcome.Created(await NativeOf(created.Comment, new CommentPeople(this, context, bestEffort: true), CancellationToken.None).ConfigureAwait(false));

            case CmaCommentCreateResult.NotCreated notCreated:
                // The server's rejection shows this space takes no field comments.
                if (notCreated.Refusal.Kind == CmaCommentRefusalKind.FieldCommentsUnavailable)
                {
                    LearnFieldSupport(FieldCommentSupport.Unavailable);
                }

                // The server's refusal kind maps to a reason with its own message, the server's
                // wording appended in parentheses.
                return new CommentCreateOutcome.NotCreated(RefusalOf(notCreated.Refusal));

            case CmaCommentCreateResult.Uncertain uncertain:
                return new CommentCreateOutcome.Uncertain(uncertain.Reason);

            default:
                return new CommentCreateOutcome.Uncertain("Contentful answered the create in a way this store does not know.");
        }
    }

    /// <inheritdoc/>
    public async Task<CommentChangeOutcome> UpdateAsync(CommentUpdateRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        cancellationToken.ThrowIfCancellationRequested();

        var refused = WriterContext(request.Subject, out var context);
        if (refused is not null)
        {
            return new CommentChangeOutcome.Refused(refused);
        }

        var target = Entry(request.Entry, context.Subject);
        if (target is null)
        {
            return Refused(CommentWriteRefusalReason.NotFoundOrUnreadable, $"This Contentful store names no entry {request.Entry.ItemId:D}.");
        }

        // ExpectedVersion is wider than int, and the gateway takes an int; a larger value can
        // match no Contentful comment and is refused as stale, so the cast below never overflows.
        if (request.ExpectedVersion > int.MaxValue)
        {
            // Contentful stamps no version beyond an int; the wire cannot send one.
            return Refused(CommentWriteRefusalReason.CommentNotFound, $"Contentful holds no comment version {request.ExpectedVersion}.");
        }

        var document = await DocumentOf(request.Body, cancellationToken).ConfigureAwait(false);
        if (document.Refusal is { } bodyRefusal)
        {
            return new CommentChangeOutcome.Refused(bodyRefusal);
        }

        CmaCommentWriteResult answer;
        try
        {
            answer = await Gateway.UpdateEntryCommentAsync(
                target.SysId,
                request.NativeId,
                (int)request.ExpectedVersion,
                document.Document!,
                request.Status == CommentStatus.Resolved ? CmaCommentStatus.Resolved : CmaCommentStatus.Active,
                cancellationToken,
                context).ConfigureAwait(false);
        }
        catch (ContentOperationRefusedException refused2)
        {
            // The credential selection refused; nothing was sent.
            return new CommentChangeOutcome.Refused(SelectionRefusal(refused2));
        }
        catch (NotSupportedException)
        {
            return Refused(CommentWriteRefusalReason.Unavailable, "This Contentful store binding cannot write comments.");
        }
        catch (ObjectDisposedException)
        {
            return new CommentChangeOutcome.Uncertain("This Contentful store binding was retired while the comment was being changed; the change may have landed.");
        }

        return await ChangeOutcomeOf(answer, context).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public async Task<CommentChangeOutcome> DeleteAsync(CommentDeleteRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        cancellationToken.ThrowIfCancellationRequested();

        var refused = WriterContext(request.Subject, out var context);
        if (refused is not null)
        {
            return new CommentChangeOutcome.Refused(refused);
        }

        var target = Entry(request.Entry, context.Subject);
        if (target is null)
        {
            return Refused(CommentWriteRefusalReason.NotFoundOrUnreadable, $"This Contentful store names no entry {request.Entry.ItemId:D}.");
        }

        // Same bound as an update: the cast to int below relies on this check.
        if (request.ExpectedVersion > int.MaxValue)
        {
            return Refused(CommentWriteRefusalReason.CommentNotFound, $"Contentful holds no comment version {request.ExpectedVersion}.");
        }

        CmaCommentWriteResult answer;
        try
        {
            answer = await Gateway.DeleteEntryCommentAsync(target.SysId, request.NativeId, (int)request.ExpectedVersion, cancellationToken, context).ConfigureAwait(false);
        }
        catch (ContentOperationRefusedException refused2)
        {
            return new CommentChangeOutcome.Refused(SelectionRefusal(refused2));
        }
        catch (NotSupportedException)
        {
            return Refused(CommentWriteRefusalReason.Unavailable, "This Contentful store binding cannot write comments.");
        }
        catch (ObjectDisposedException)
        {
            return new CommentChangeOutcome.Uncertain("This Contentful store binding was retired while the comment was being deleted; the delete may have landed.");
        }

        return await ChangeOutcomeOf(answer, context).ConfigureAwait(false);
    }

    private async Task<CommentChangeOutcome> ChangeOutcomeOf(CmaCommentWriteResult answer, CmaCallContext context)
    {
        switch (answer)
        {
            // A done that carries the comment reports it and its version; otherwise only the version.
            case CmaCommentWriteResult.Done { Comment: { } comment }:
                // As after a create, the write has landed, so naming people is best-effort and not
                // cancellable.
                var native = await NativeOf(comment, new CommentPeople(this, context, bestEffort: true), CancellationToken.None).ConfigureAwait(false);
                return new CommentChangeOutcome.Done(native.Version, native);

            case CmaCommentWriteResult.Done done:
                return new CommentChangeOutcome.Done(done.Version, null);

            case CmaCommentWriteResult.Refused refused:
                return new CommentChangeOutcome.Refused(RefusalOf(refused.Refusal));

            // A version mismatch changed nothing, so reloading and trying again is safe.
            case CmaCommentWriteResult.Conflict:
                return new CommentChangeOutcome.Conflict("Contentful holds a newer version of this comment than the one named; nothing was changed. Reload it first.");

            case CmaCommentWriteResult.Uncertain uncertain:
                return new CommentChangeOutcome.Uncertain(uncertain.Reason);

            default:
                return new CommentChangeOutcome.Uncertain("Contentful answered the change in a way this store does not know.");
        }
    }

    /// <summary>
    /// The entry a reference names in this store: admitted for the person (else the mount's actor),
    /// then looked up in the cached space snapshot; null when the entry is not admitted, or the store
    /// or the snapshot names none.
    /// </summary>
    private EntryTarget? Entry(ContentRef entry, ActingSubject? person)
    {
        if (!string.Equals(entry.StoreId, _storeId, StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            // A person is admitted as themselves; any other subject, including a null one from a
            // mount or guest read, is admitted as the mount's actor.
            _provider.EnsureAdmitted(person is { Kind: ActingSubjectKind.Person } ? person : _provider.MountActor, entry.ItemId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }

        var snapshot = _provider.Snapshot;
        var node = snapshot?.GetNode(entry.ItemId);
        // An entry needs both a snapshot and a node carrying a Contentful sys id; a node with
        // none, such as a non-entry node, gives null.
        var sysId = snapshot is not null ? node?.EntrySysId : null;
        return sysId is not null ? new EntryTarget(sysId, snapshot!.GetContentTypeForTemplate(node!.TemplateId), snapshot.Locales) : null;
    }

    /// <summary>
    /// A field anchor checked against the entry: a field of its content type, a locale the space
    /// declares, and neither holding a '.'.
    /// </summary>
    private static CommentWriteRefusal? FieldReference(EntryTarget target, CommentFieldReference anchor, out CmaCommentFieldReference? field)
    {
        field = null;
        var contentType = target.ContentType;
        if (contentType is null || !contentType.Fields.Any(candidate => string.Equals(candidate.Id, anchor.FieldKey, StringComparison.Ordinal)))
        {
            return new CommentWriteRefusal(CommentWriteRefusalReason.CommentNotFound, $"Contentful entry {target.SysId} has no field '{anchor.FieldKey}'; a field comment names the field by its API id.");
        }

        // Locales compare case-insensitively, field ids ordinally; "en-us" matches a declared
        // "en-US".
        if (!target.Locales.Any(locale => string.Equals(locale, anchor.Locale, StringComparison.OrdinalIgnoreCase)))
        {
            return new CommentWriteRefusal(CommentWriteRefusalReason.CommentNotFound, $"This Contentful space declares no locale '{anchor.Locale}'.");
        }

        // This check runs after the field and locale checks, so a '.' in a field id the content
        // type declares still reaches this refusal.
        if (anchor.FieldKey.Contains('.') || anchor.Locale.Contains('.'))
        {
            return new CommentWriteRefusal(CommentWriteRefusalReason.CommentNotFound, "A Contentful field reference names a field and a locale without '.'.");
        }

        field = new CmaCommentFieldReference(anchor.FieldKey, anchor.Locale);
        return null;
    }

    /// <summary>Publishes what a create answer showed about field comments.</summary>
    private void LearnFieldSupport(FieldCommentSupport support) => Volatile.Write(ref _fieldComments, (int)support);

    private static CommentCreateOutcome NotCreated(CommentWriteRefusalReason reason, string message) => new CommentCreateOutcome.NotCreated(new CommentWriteRefusal(reason, message));

    private static CommentChangeOutcome Refused(CommentWriteRefusalReason reason, string message) => new CommentChangeOutcome.Refused(new CommentWriteRefusal(reason, message));

    /// <summary>
    /// A credential-selection refusal carried into the contract's reasons, with its message.
    /// </summary>
    private static CommentWriteRefusal SelectionRefusal(ContentOperationRefusedException refused) => new(
        refused.Reason switch
        {
            ContentOperationRefusalReason.IdentityNotLinked => CommentWriteRefusalReason.NotLinked,
            ContentOperationRefusalReason.NotPermitted => CommentWriteRefusalReason.Unauthorized,
            _ => CommentWriteRefusalReason.Unavailable,
        },
        refused.Message);

    /// <summary>
    /// Contentful's refusal kinds mapped onto the contract's reasons, each with its own message and
    /// the server's reason appended.
    /// </summary>
    private static CommentWriteRefusal RefusalOf(CmaCommentRefusal refusal)
    {
        var (reason, message) = refusal.Kind switch
        {
            CmaCommentRefusalKind.NotSent => (CommentWriteRefusalReason.NotSent, "Contentful could not be reached; nothing was sent, so trying again is safe."),
            CmaCommentRefusalKind.Unauthorized => (CommentWriteRefusalReason.Unauthorized, "Contentful rejected your linked account (it was revoked or has expired); connect it under Settings → Personal → Connected Accounts."),
            CmaCommentRefusalKind.Forbidden => (CommentWriteRefusalReason.NotPermitted, "Contentful does not let you do this; only a comment's author or a space admin may change or delete it."),
            CmaCommentRefusalKind.FieldCommentsUnavailable => (CommentWriteRefusalReason.FieldCommentsUnavailable, FieldCommentsUnavailableMessage),
            CmaCommentRefusalKind.NotFoundOrUnreadable => (CommentWriteRefusalReason.NotFoundOrUnreadable, "Contentful does not show you this entry or comment (it is missing, or your account may not read it)."),
            CmaCommentRefusalKind.TextTooLong => (CommentWriteRefusalReason.TextTooLong, TextTooLongMessage),
            CmaCommentRefusalKind.TooManyNodes => (CommentWriteRefusalReason.TooManyNodes, TooManyNodesMessage),
            CmaCommentRefusalKind.ReplyDepth => (CommentWriteRefusalReason.ReplyDepth, "Contentful threads are one level deep; reply to the thread's first comment."),
            CmaCommentRefusalKind.HasReplies => (CommentWriteRefusalReason.RootHasReplies, "Contentful deletes a comment with replies only after its replies."),
            CmaCommentRefusalKind.EntryCommentLimit => (CommentWriteRefusalReason.EntryCommentLimit, "This entry already holds Contentful's maximum of 100 comments; delete resolved threads in Contentful or here."),
            CmaCommentRefusalKind.RateLimited => (CommentWriteRefusalReason.RateLimited, "Contentful asked to slow down; nothing was written. Try again in a moment."),
            _ => (CommentWriteRefusalReason.CommentNotFound, "Contentful refused the comment."),
        };

        return new CommentWriteRefusal(reason, $"{message} ({refusal.Reason})");
    }

    /// <summary>
    /// Names a read's comment authors and mentioned users: a person only through an attributed account
    /// link (<see cref="ILinkedCmsTokenSource.PeopleLinkedToAsync"/>), else the Contentful user by name.
    /// Each user is resolved once per read.
    /// </summary>
    private sealed class CommentPeople
    {
        private readonly ContentfulCommentThreads _owner;
        private readonly CmaCallContext _context;
        private readonly bool _bestEffort;
        private readonly Dictionary<string, (ActingSubject? Person, string? CmsName)> _users = new(StringComparer.Ordinal);

        public CommentPeople(ContentfulCommentThreads owner, CmaCallContext context, bool bestEffort)
        {
            _owner = owner;
            _context = context;
            _bestEffort = bestEffort;
        }

        /// <summary>A comment's author: the linked person where one exists, else the named Contentful user.</summary>
        public async Task<CommentAuthor> AuthorAsync(string cmsUserId, CancellationToken cancellationToken)
        {
            var (person, cmsName) = await UserAsync(cmsUserId, cancellationToken).ConfigureAwait(false);
            return person is not null
                ? CommentAuthor.LinkedPerson(person, cmsUserId)
                : CommentAuthor.CmsUser(cmsUserId, cmsName);
        }

        /// <summary>A body mention resolves to a linked Ixrovik person where one exists, else a named Contentful user.</summary>
        public async Task<CommentBodyPart> MentionAsync(string cmsUserId, CancellationToken cancellationToken)
        {
            var (person, cmsName) = await UserAsync(cmsUserId, cancellationToken).ConfigureAwait(false);
            return person is not null
                ? new CommentBodyPart.PersonMention(person)
                : new CommentBodyPart.CmsUserMention(cmsUserId, cmsName);
        }

        private async Task<(ActingSubject? Person, string? CmsName)> UserAsync(string cmsUserId, CancellationToken cancellationToken)
        {
            // The cache holds both the person and the Contentful name per user id for this read
            // only, so a user who authors many comments and is mentioned often costs one lookup.
            if (_users.TryGetValue(cmsUserId, out var cached))
            {
                return cached;
            }

            ActingSubject? person = null;
            if (_owner._provider.LinkedTokens is { } links)
            {
                var match = await links.PeopleLinkedToAsync(LinkProvider, ContentfulLinkScope.Of(_owner.Options.SpaceId, _owner.Options.Environment), cmsUserId, cancellationToken).ConfigureAwait(false);
                // Only a full listing throws here; a best-effort read after a write treats an
                // unanswered lookup as no link and goes on to read the Contentful name.
                if (match.Status == LinkedPeopleStatus.Unavailable && !_bestEffort)
                {
                    // A full read does not show linked authors as unlinked; a best-effort read names
                    // them instead.
                    throw new LinkStoreUnavailableException();
                }

                person = match.Person;
            }

            // The Contentful name is read only for a user who links no person.
            string? cmsName = person is null ? await NameAsync(cmsUserId, cancellationToken).ConfigureAwait(false) : null;
            var resolved = (person, cmsName);
            _users[cmsUserId] = resolved;
            return resolved;
        }

        /// <summary>
        /// A Contentful user's display name, or null when the space user cannot be read or the read
        /// is refused.
        /// </summary>
        private async Task<string?> NameAsync(string cmsUserId, CancellationToken cancellationToken)
        {
            try
            {
                // The name read rides on the same call context as the listing or write, so it uses
                // the same credential that fetched the comments.
                var read = await _owner.Gateway.GetSpaceUserAsync(cmsUserId, cancellationToken, _context).ConfigureAwait(false);
                return read is CmaSpaceUserRead.Found found ? found.User.DisplayName : null;
            }
            catch (Exception ex) when (ex is ContentOperationRefusedException or NotSupportedException or ObjectDisposedException)
            {
                // A refused or failed name read leaves the user unnamed rather than failing the
                // listing.
                return null;
            }
        }
    }

    private sealed record BodyDocument(CmaCommentDocument? Document, CommentWriteRefusal? Refusal);

    /// <summary>The entry a comment targets: its Contentful id, its content type (when known) and the space's locales.</summary>
    private sealed record EntryTarget(string SysId, CdaContentType? ContentType, IReadOnlyList<string> Locales);

    /// <summary>
    /// What a comment's body becomes on the wire: each line a paragraph, each text run a text node, a
    /// person mention its linked Contentful user's mention node (an unlinked person is written as
    /// '@' and the name), a Contentful user mention its node. Other parts are not written. A body
    /// over Contentful's limits is refused.
    /// </summary>
    private async Task<BodyDocument> DocumentOf(IReadOnlyList<CommentBodyPart> body, CancellationToken cancellationToken)
    {
        // The document starts with one empty paragraph so text and mentions before any newline
        // have a paragraph to land in; an empty body yields one empty paragraph, which is then
        // checked against the limits like any other.
        var paragraphs = new List<List<CmaCommentInline>> { new() };
        foreach (var part in CommentBody.Normalize(body))
        {
            switch (part)
            {
                case CommentBodyPart.Text text:
                    // A text run split on '\n' opens a new paragraph per extra line: "a\nb" gives
                    // two paragraphs with one text node each; "a\n\nb" gives three, the middle one
                    // empty, since empty lines add no text node but still count as paragraphs.
                    foreach (var (line, index) in text.Value.Split('\n').Select((line, index) => (line, index)))
                    {
                        if (index > 0)
                        {
                            paragraphs.Add(new List<CmaCommentInline>());
                        }

                        if (line.Length > 0)
                        {
                            paragraphs[^1].Add(new CmaCommentText(line));
                        }
                    }

                    break;

                case CommentBodyPart.PersonMention mention:
                    // Each person mention costs up to two account-link lookups; one that cannot
                    // answer refuses the whole body rather than writing the person as plain text.
                    var cmsUser = await LinkedCmsUserAsync(mention.Person, cancellationToken).ConfigureAwait(false);
                    if (cmsUser.Unavailable)
                    {
                        // The account-link store cannot answer: refuse, naming why (nothing was sent).
                        return new BodyDocument(null, new CommentWriteRefusal(CommentWriteRefusalReason.Unavailable, $"The account-link store cannot be read now, so the mention of {NameOf(mention.Person)} cannot be written; nothing was sent."));
                    }

                    if (cmsUser.CmsUserId is { } linked)
                    {
                        paragraphs[^1].Add(new CmaCommentMention(CmaCommentMentionKind.User, linked));
                    }
                    else
                    {
                        // A mention node must name a space user, so an unlinked person is written as text.
                        paragraphs[^1].Add(new CmaCommentText($"@{NameOf(mention.Person)}"));
                    }

                    break;

                case CommentBodyPart.CmsUserMention mention:
                    paragraphs[^1].Add(new CmaCommentMention(CmaCommentMentionKind.User, mention.CmsUserId));
                    break;
            }
        }

        var document = new CmaCommentDocument(paragraphs.Select(content => new CmaCommentParagraph(content)));
        // The limits are checked on the built document, after mentions were resolved, so a person
        // mention written as '@' and a name counts as text toward the 512 characters while a
        // mention node does not.
        return CmaCommentLimits.Exceeded(document) switch
        {
            CmaCommentRefusalKind.TextTooLong => new BodyDocument(null, new CommentWriteRefusal(CommentWriteRefusalReason.TextTooLong, $"{TextTooLongMessage} This one has {CmaCommentLimits.TextCharacters(document)}.")),
            CmaCommentRefusalKind.TooManyNodes => new BodyDocument(null, new CommentWriteRefusal(CommentWriteRefusalReason.TooManyNodes, $"{TooManyNodesMessage} This one has {CmaCommentLimits.Nodes(document)}.")),
            _ => new BodyDocument(document, null),
        };
    }

    /// <summary>The body's own words for a person's name — the degradation of an unlinked person mention.</summary>
    private static string NameOf(ActingSubject person) => person.UserName ?? person.SubjectId ?? "someone";

    /// <summary>
    /// The Contentful user a person links, counted only when that user links back to the same
    /// person. <see cref="LinkedCmsUser.Unavailable"/> is set when the account-link store cannot answer.
    /// </summary>
    private async Task<LinkedCmsUser> LinkedCmsUserAsync(ActingSubject person, CancellationToken cancellationToken)
    {
        var links = _provider.LinkedTokens;
        if (links is null)
        {
            return new LinkedCmsUser(null, Unavailable: false);
        }

        var link = await links.CmsUserOfAsync(LinkProvider, ContentfulLinkScope.Of(Options.SpaceId, Options.Environment), person, cancellationToken).ConfigureAwait(false);
        if (link.Status == LinkedTokenStatus.Unavailable)
        {
            return new LinkedCmsUser(null, Unavailable: true);
        }

        var cmsUserId = link.CmsUserId;
        if (cmsUserId is null)
        {
            return new LinkedCmsUser(null, Unavailable: false);
        }

        // A second lookup, from the Contentful user back to a person, confirms the reverse link;
        // its failure to answer is reported as unavailable, never as unlinked.
        var linkedPerson = await links.PeopleLinkedToAsync(LinkProvider, ContentfulLinkScope.Of(Options.SpaceId, Options.Environment), cmsUserId, cancellationToken).ConfigureAwait(false);
        if (linkedPerson.Status == LinkedPeopleStatus.Unavailable)
        {
            return new LinkedCmsUser(null, Unavailable: true);
        }

        // The link must hold both ways: the person's Contentful user has to link back to this same
        // person, compared by subject id; a one-sided link writes the mention as text instead.
        return new LinkedCmsUser(linkedPerson.Person is { } linked && string.Equals(linked.SubjectId, person.SubjectId, StringComparison.Ordinal) ? cmsUserId : null, Unavailable: false);
    }

    /// <summary>A linked person's Contentful user id (null when the person does not link Contentful) and whether the account-link store could not answer.</summary>
    private sealed record LinkedCmsUser(string? CmsUserId, bool Unavailable);

    /// <summary>The account-link store could not answer during a full read.</summary>
    private sealed class LinkStoreUnavailableException : Exception
    {
        public LinkStoreUnavailableException()
            : base("The account-link store cannot be read now.")
        {
        }
    }

    /// <summary>
    /// A Contentful comment as the contract's comment, its authors resolved through the read's people.
    /// </summary>
    private static async Task<NativeComment> NativeOf(CmaComment comment, CommentPeople people, CancellationToken cancellationToken)
    {
        var body = await BodyOf(comment.Body, people, cancellationToken).ConfigureAwait(false);
        var resolved = comment.Status == CmaCommentStatus.Resolved;
        // ResolvedBy is read only on a resolved comment; an active comment never reports a
        // resolver, even if one is carried.
        var resolvedBy = resolved && comment.ResolvedBy is { } resolver
            ? await people.AuthorAsync(resolver, cancellationToken).ConfigureAwait(false)
            : null;
        var author = await people.AuthorAsync(comment.CreatedBy, cancellationToken).ConfigureAwait(false);

        // A comment never changed after its creation is updated when it was created.
        var updatedAt = comment.UpdatedAt is { } changed && changed > comment.CreatedAt ? changed : comment.CreatedAt;
        return new NativeComment(
            comment.Id,
            comment.ParentId,
            comment.Field is { } field ? new CommentFieldReference(field.FieldId, field.Locale) : null,
            body,
            resolved ? CommentStatus.Resolved : CommentStatus.Active,
            resolvedBy,
            author,
            comment.CreatedAt,
            updatedAt,
            comment.Version);
    }

    /// <summary>
    /// The comment's body as ordered parts: each paragraph's inline content in order, paragraphs
    /// joined by newlines, a user mention resolved through the read's people, any other mention
    /// written as "@team".
    /// </summary>
    private static async Task<IReadOnlyList<CommentBodyPart>> BodyOf(CmaCommentDocument document, CommentPeople people, CancellationToken cancellationToken)
    {
        var parts = new List<CommentBodyPart>();
        for (var index = 0; index < document.Paragraphs.Count; index++)
        {
            if (index > 0)
            {
                // Each paragraph after the first is preceded by a "\n" text part, matching how the
                // body writer splits lines into paragraphs.
                parts.Add(new CommentBodyPart.Text("\n"));
            }

            foreach (var inline in document.Paragraphs[index].Content)
            {
                switch (inline)
                {
                    case CmaCommentText text:
                        parts.Add(new CommentBodyPart.Text(text.Value));
                        break;

                    case CmaCommentMention { Kind: CmaCommentMentionKind.User } mention:
                        parts.Add(await people.MentionAsync(mention.Id, cancellationToken).ConfigureAwait(false));
                        break;

                    // Mentions other than user mentions become plain text "@team"; a read then
                    // write turns them into text.
                    case CmaCommentMention:
                        parts.Add(new CommentBodyPart.Text("@team"));
                        break;
                }
            }
        }

        // The parts are normalized, as the writer normalizes its input, so newline runs and
        // adjacent text come out in the same form on both sides.
        return CommentBody.Normalize(parts);
    }
}
