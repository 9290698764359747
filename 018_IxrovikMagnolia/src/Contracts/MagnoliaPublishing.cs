using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Protocol.Requests;
using Ixrovik.Magnolia.Writes;
using RefusalAnswer = Ixrovik.Typo3.Protocol.Answers.RefusalAnswer;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// Publish, unpublish and the publication state of a Magnolia item, run as Magnolia's
/// own activation job (<see cref="MagnoliaPublishJobs"/>): the job is started, its
/// report read, and the answer written from that report.
/// <para>
/// <b>State and target.</b> Magnolia publishes every language of an item at once and
/// has one place per workspace to publish to, so the target is the single
/// <see cref="Site"/>. <see cref="StateOf"/> is read off the item's activation record.
/// </para>
/// <para>
/// <b>Archive, restrictions and schedules.</b> Magnolia has no archive and keeps no
/// publishing restrictions, and this integration books no publication for later: those
/// requests are refused and change nothing.
/// </para>
/// </summary>
internal sealed class MagnoliaPublishing : IContentPublishing
{
    /// <summary>Why a publication's receipt offers no undo.</summary>
    internal const string NoReplayReason =
        "Publication is reversed by unpublishing (or publishing again), not by replaying this receipt.";

    /// <summary>
    /// What an unversioned publish cost: the operation named no revision to hold the
    /// item to, so Magnolia published the item as it holds it now.
    /// </summary>
    internal const string UnfencedWarning =
        "This publish named no revision you saw, so Magnolia published the item as it holds it now, without comparing it with what you saw.";

    /// <summary>What a refused publish says changed — the "no".</summary>
    private const string NothingPublished = "Nothing was published.";

    /// <summary>What a refused unpublish says changed — the "no".</summary>
    private const string NothingUnpublished = "Nothing was unpublished.";

    internal const string ArchiveUnsupportedReason =
        "Magnolia has no archive: an item is unpublished, or deleted (a delete is undone from its receipt). Nothing was changed.";

    internal const string RestrictionsUnsupportedReason =
        "Magnolia CE keeps no publishing restrictions: no never-publish flag, no version to hide and no validity window. Nothing was written.";

    internal const string ScheduleUnsupportedReason =
        "Ixrovik does not book Magnolia publications for later: scheduled publishing is not part of this integration yet. Nothing was booked.";

    private readonly MagnoliaStoreReads _reads;
    private readonly MountReader _reader;
    private readonly MagnoliaWrites _writes;
    private readonly MagnoliaPublishJobs _jobs;
    private readonly ContentChangeFeed? _changes;
    private readonly int? _retention;

    internal MagnoliaPublishing(MagnoliaStoreReads reads, MountReader reader, MagnoliaWrites writes,
        MagnoliaPublishJobs jobs, ContentChangeFeed? changes, int? versionRetention)
    {
        _reads = reads ?? throw new ArgumentNullException(nameof(reads));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _writes = writes ?? throw new ArgumentNullException(nameof(writes));
        _jobs = jobs ?? throw new ArgumentNullException(nameof(jobs));
        _changes = changes;
        _retention = versionRetention;
    }

    /// <summary>
    /// The account may publish now only — Magnolia's job publishes at once and books
    /// nothing for a time ahead.
    /// </summary>
    public PublicationScheduleScopes PublishScopes => PublicationScheduleScopes.None;

    /// <summary>What the publish target says about how Magnolia publishes.</summary>
    internal string Note
    {
        get
        {
            // Retention is mentioned only for a positive count. For example, a retention of 5
            // gives "(it keeps 5 versions of an item, and the published one besides)." Null or
            // zero ends the sentence with a plain period.
            var keeps = _retention is > 0
                ? $" (it keeps {_retention.Value} versions of an item, and the published one besides)."
                : ".";
            return $"Magnolia publishes every language of this item at once and keeps a version of what it publishes{keeps}";
        }
    }

    /// <summary>
    /// Magnolia publishes to one place per workspace, so the whole target list is this
    /// site — offered only for a supported item the linked user reads, and refused with
    /// the reasons the item's own record gives when it may not be published.
    /// </summary>
    public IReadOnlyList<ContentPublishTarget> TargetsFor(ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // Unsupported references, users who cannot read, roots, folders and unreadable items all
        // get an empty list, not a refused target.
        if (!Serves(reference) || !_reader.Reads || Item(reference.ItemId, nameof(TargetsFor)) is not { } node)
            return [];
        // A target is refused only when the record explicitly denies publishing. A missing access
        // record still offers the site.
        var publish = node.Record.Access?.Publish;
        return publish is { Allowed: false }
            ? [new ContentPublishTarget(Site.Key, Site.DisplayName, false, RefusedBecause(publish.Reasons), null)]
            : [new ContentPublishTarget(Site.Key, Site.DisplayName, true, null, Note)];
    }

    /// <summary>
    /// Whether the item is live, and whether the edits saved since are — from
    /// <c>mgnl:activation</c>. A component's live state is its page's.
    /// </summary>
    public ContentPublishState StateOf(ContentRef reference, ContentPublishTarget target)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(target);
        // The workspace root and foreign or mis-tagged references report Unknown rather than
        // failing.
        if (!Serves(reference) || !Site.Equals(target) || !_reader.Reads || _reads.Roots.IsRoot(reference.ItemId))
            return ContentPublishState.Unknown;
        var node = _reads.PointItem(_reader, reference.ItemId, reference.Locale, nameof(StateOf));
        if (node is null)
            return ContentPublishState.Unknown;
        // A part is read through its owner, and a component is read through its page, because
        // those carry the activation record. If no owner is found, the component's own record is
        // used.
        if (node.Part is { Owner: var owner })
            node = owner;
        if (node.Kind == MagnoliaNodeKind.Component)
            node = _reads.OwnerOf(_reader, node) ?? node;
        // Activation codes map as follows: 0 is not published, 1 is published with changes since,
        // and 2 is published. Any other code, or no record at all, is Unknown.
        return node.Record.Activation?.Code switch
        {
            0 => ContentPublishState.Draft,
            1 => ContentPublishState.Changed,
            2 => ContentPublishState.Published,
            _ => ContentPublishState.Unknown,
        };
    }

    public async Task<MutationOutcome> PublishAsync(
        ContentPublishRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var reference = request.Reference;
        if (Refusal(reference, request.Target, "publish", NothingPublished) is { } refusal)
            return refusal;

        var (node, item) = await ItemAsync(reference, "publish", NothingPublished, cancellationToken).ConfigureAwait(false);
        if (item is { } lost)
            return lost;

        MagnoliaItemRevision? fence = null;
        if (request.ExpectedRevision is { } expected)
        {
            // A token that does not name this item, or names it as another kind of
            // node, names no revision of it.
            if (!MagnoliaItemRevision.TryParse(expected, out fence) || !fence.Names(node.Address)
                || (fence.Composition is null) == (node.Kind == MagnoliaNodeKind.Page))
                return new MutationOutcome.Conflict(currentRevision: null, ContentRevisionConflictKind.NotIssuedForItem);
        }

        // The item's own record is checked before any job is started, so a publish that is known
        // to be denied never reaches Magnolia.
        var access = node.Record.Access?.Publish;
        if (access is { Allowed: false })
            return MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                RefusedBecause(access.Reasons) + " " + NothingPublished);

        var exact = Exact(reference, node);
        var outcome = await RunJobAsync(node, "published", request.IncludeDescendants, () =>
            _jobs.RunAsync(node.Address, "publish",
                new PublishRequest(node.Workspace, node.Address.Uuid,
                    request.IncludeDescendants, fence is null ? null : [fence.Item.ToString()]),
                _reader.User, cancellationToken)).ConfigureAwait(false);
        return await AnswerAsync(outcome, node, exact, ContentOperation.Publish,
            unfenced: fence is null, cancellationToken).ConfigureAwait(false);
    }

    public async Task<MutationOutcome> UnpublishAsync(
        ContentPublishRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var reference = request.Reference;
        // Unpublish names no version: one live copy either way.
        if (Refusal(reference, request.Target, "unpublish", NothingUnpublished) is { } refusal)
            return refusal;

        var (node, item) = await ItemAsync(reference, "unpublish", NothingUnpublished, cancellationToken).ConfigureAwait(false);
        if (item is { } lost)
            return lost;

        var access = node.Record.Access?.Publish;
        if (access is { Allowed: false })
            return MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                RefusedBecause(access.Reasons) + " " + NothingUnpublished);

        var exact = Exact(reference, node);
        // Unpublish always passes below as true, because Magnolia takes the pages below the item
        // off the site along with it.
        var outcome = await RunJobAsync(node, "unpublished",
                below: true, () =>
                _jobs.RunAsync(node.Address, "unpublish",
                    new UnpublishRequest(node.Workspace, node.Address.Uuid),
                    _reader.User, cancellationToken)).ConfigureAwait(false);
        return await AnswerAsync(outcome, node, exact, ContentOperation.Unpublish,
            unfenced: false, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one activation job under a noted activation record, and withdraws the record
    /// if the job did not end done or partial. The record is noted before the job starts.
    /// </summary>
    private async Task<MagnoliaJobOutcome> RunJobAsync(
        MagnoliaNode node, string action, bool below, Func<Task<MagnoliaJobOutcome>> job)
    {
        // The record is noted before the job starts, so it is already in place by the time the job
        // can change anything.
        var note = _writes.NoteOwnActivation(node.Address, node.Path, action, below);
        // Starts as null so that if the job throws or is cancelled, the finally block sees no
        // ended outcome and withdraws the noted record.
        MagnoliaJobOutcome? outcome = null;
        try
        {
            outcome = await job().ConfigureAwait(false);
            return outcome;
        }
        finally
        {
            // A record is kept only when the job ended "done" or "partial". Refused, not started
            // and unknown outcomes, and any exception from the job, all withdraw it.
            var ended = outcome is MagnoliaJobOutcome.Ended ended2 && ended2.Job is
            {
                State: "done" or "partial",
            };
            if (!ended)
                _writes.WithdrawOwnActivation(node.Address, action, note);
        }
    }

    /// <summary>
    /// One job to one answer: a job that was refused or could not start is a refusal, a
    /// job whose end could not be read is <see cref="MutationOutcome.Uncertain"/>, a
    /// finished job is <see cref="MutationOutcome.Succeeded"/> — or
    /// <see cref="MutationOutcome.Partial"/> when a publish stopped short, saying both
    /// what it published and what it did not.
    /// <para>
    /// The nodes the job reports are bound to their identities, so the answer names
    /// every item it touched.
    /// </para>
    /// </summary>
    private async Task<MutationOutcome> AnswerAsync(MagnoliaJobOutcome outcome, MagnoliaNode node,
        ContentRef exact, ContentOperation operation, bool unfenced, CancellationToken cancellationToken)
    {
        var publish = operation == ContentOperation.Publish;
        var nothing = publish ? NothingPublished : NothingUnpublished;
        switch (outcome)
        {
            case MagnoliaJobOutcome.Refused refused:
                return RefusedOutcome(refused.Refusal, node, publish, nothing);
            case MagnoliaJobOutcome.NotStarted notStarted:
                // The record is withdrawn by RunJobAsync.
                return MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                    notStarted.Reason + " " + nothing);
            case MagnoliaJobOutcome.Unknown unknown:
                // Forgotten, so a next read asks Magnolia again.
                _reads.ForgetSubtrees([node.Id]);
                // The probe handle lets a caller ask later how this mutation ended. Its text is
                // the prefix followed by the mutation id in "D" format, for example
                // "mg1-mutation:" and then a hyphenated guid.
                return new MutationOutcome.Uncertain(new MutationReceipt(operation,
                        exact, new UndoAvailability.Unavailable(
                            "Magnolia never confirmed how this " + (publish ? "publish" : "unpublish")
                            + " ended: " + unknown.Reason),
                        null, null, isConfirmed: false, [unknown.Reason]),
                    MutationProbeHandle.From("mg1-mutation:" + unknown.MutationId.ToString("D")));
            case MagnoliaJobOutcome.Ended ended:
                var job = ended.Job!;
                // Job nodes are named by uuid alone and are always taken to lie in the item's own
                // workspace. A uuid that does not parse into an address is dropped here, not
                // failed.
                var addresses = (job.Nodes ?? [])
                    .Select(n => node.Workspace + ":" + n.Uuid)
                    .Select(full => NodeAddress.TryParse(full, out var address) ? address : null)
                    .OfType<NodeAddress>()
                    .ToList();
                // The item itself is always bound and named first, even when the job's report
                // leaves it out.
                if (!addresses.Contains(node.Address))
                    addresses.Insert(0, node.Address);
                IReadOnlyDictionary<NodeAddress, Guid> ids;
                try
                {
                    // Binding is not cancelled by the caller's token. The job has already run, so
                    // the answer should still name what it touched.
                    ids = await _reads.Identities.BindAsync(addresses, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // If binding fails, the answer falls back to the item alone, and the other
                    // touched nodes go unnamed rather than the answer being lost.
                    ids = new Dictionary<NodeAddress, Guid> { [node.Address] = node.Id };
                }
                // Forget before the answer leaves, so the first read after is current.
                _reads.ForgetSubtrees([node.Id]);
                _reads.ForgetNodes(ids.Values.ToArray());

                var messages = new List<string>();
                if (ended.Recovered)
                    messages.Add($"Magnolia's answer to this {(publish ? "publish" : "unpublish")} was lost on the way; "
                        + "Ixrovik asked Magnolia and read how its job ended.");
                if (publish)
                {
                    messages.Add("Magnolia published every language of the item at once.");
                    if (unfenced)
                        messages.Add(UnfencedWarning);
                }
                else if (node.TreeChildren(_reads.Schema).Count > 0)
                {
                    messages.Add("Magnolia took every page below this one off the public site with it.");
                }

                switch (job.State)
                {
                    case "done":
                        var touched = Touched(job, node, exact, ids, activatedOnly: false);
                        Report(touched, publish);
                        return new MutationOutcome.Succeeded(new MutationReceipt(operation,
                            touched, new UndoAvailability.Unavailable(NoReplayReason), null, null,
                            isConfirmed: true, messages, null));

                    // Only a publish is split into done and left steps. A partial unpublish falls
                    // through to the failure handling below.
                    case "partial" when publish:
                        // A subtree publish that stopped short still published some of it:
                        // a node counts as published when no failure names it and its last
                        // activated version is its current one.
                        var done = new List<MutationStep>();
                        var left = new List<MutationStep>();
                        foreach (var jobNode in job.Nodes ?? [])
                        {
                            var coordinate = CoordinateOf(jobNode.Uuid, node, exact, ids);
                            var stop = (job.Failures ?? [])
                                .FirstOrDefault(f => string.Equals(f.Uuid, jobNode.Uuid, StringComparison.OrdinalIgnoreCase));
                            // A node counts as done only if three things hold: no failure names it
                            // (uuids compared ignoring case), its last activated version equals
                            // its current version exactly, and it resolves to a coordinate.
                            if (stop is null
                                && string.Equals(jobNode.Activation?.LastActivatedVersion, jobNode.Version, StringComparison.Ordinal)
                                && coordinate is not null)
                                done.Add(new MutationStep($"'{coordinate.NativeId ?? jobNode.Uuid}' published at its version "
                                    + jobNode.Version, new MutationReceipt(operation, coordinate,
                                    new UndoAvailability.Unavailable(NoReplayReason), null, null,
                                    isConfirmed: true, messages, null)));
                            else
                                left.Add(new MutationStep(
                                    $"'{coordinate?.NativeId ?? node.Workspace + ":" + jobNode.Uuid}': not published ({Describe(stop)}).", null));
                        }

                        // A Partial answer needs at least one step on each side. If every node is
                        // done, or every node is left, the code falls through and answers from the
                        // first failure.
                        if (done.Count > 0 && left.Count > 0)
                        {
                            // Only the nodes that went out are reported to the change feed as
                            // published.
                            Report(done.Select(s => s.Receipt.Touched[0]).ToList(), publish: true);
                            return new MutationOutcome.Partial(done, left);
                        }

                        break;
                }

                // Only the first failure shapes the answer. Any later failures are not described.
                var failure = (job.Failures ?? []).FirstOrDefault();
                if (failure?.Refusal == "Changed")
                {
                    // The revision Magnolia holds now is offered only for an item that carries one.
                    var current = node.Kind != MagnoliaNodeKind.Folder
                        && MagnoliaItemRevision.TryParse(failure.Current, out var now)
                        && now.Composition is null
                            ? now.ToToken() : null;
                    return new MutationOutcome.Conflict(current, ContentRevisionConflictKind.Changed);
                }

                if (failure?.Refusal == "publish-denied")
                    return MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                        RefusedBecause(failure.Reasons) + " " + nothing);
                return MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                    $"Magnolia's {(publish ? "publish" : "unpublish")} job {ended.JobId} ended "
                    + $"{job.State} ({Describe(failure)}). {nothing}");
        }
        // Every outcome kind handled above returns, so this line is reached only if a new outcome
        // kind is added.
        throw new InvalidOperationException("Unreachable job outcome");
    }

    private static MutationOutcome RefusedOutcome(ConnectorRefusedException refused,
        MagnoliaNode node, bool publish, string nothing)
    {
        if (refused.Is("publish-denied"))
            return MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                RefusedBecause(refused.BodyAs<RefusalAnswer>()?.Reasons) + " " + nothing);
        if (refused.Is("type-not-allowed"))
            return MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                $"Magnolia does not {(publish ? "publish" : "unpublish")} this node on its own "
                + "(type-not-allowed). " + nothing);
        return MagnoliaWriteAnswers.Refused(refused, "item", node.Kind != MagnoliaNodeKind.Folder);
    }

    /// <summary>
    /// The null case matches only when there is no failure at all. A failure with a null refusal
    /// also lands here. Any unmapped refusal is shown as its raw text.
    /// </summary>
    private static string Describe(JobFailure? failure) => failure?.Refusal switch
    {
        "version-pruned" => "the version Magnolia made for this publish was pruned before it went out; publish again",
        "unresolved" => $"Magnolia could not tell which version this publish had made" +
                        (failure.Reason is { } reason ? " (" + reason + ")" : "") + "; read the item and publish again",
        "not-activated" => "Magnolia did not report it published",
        "not-deactivated" => "Magnolia did not report it withdrawn",
        "activation-failed" => "Magnolia's publication failed" +
                               (failure.Message is { } message ? ": " + message : ""),
        "locked" => "another change of it was being saved; try again in a moment",
        "lock-lost" => "Magnolia could not hold it for the whole publish; try again in a moment",
        "not-found" => "it no longer exists, or your Magnolia user may no longer read it",
        null when failure is null => "no reason given",
        var other => other,
    };

    /// <summary>
    /// The refusal Magnolia gave, in words the account can act on: Magnolia's own closed
    /// reasons mapped, the rest left as Magnolia named them.
    /// </summary>
    internal static string RefusedBecause(IReadOnlyList<string>? reasons)
    {
        // Unknown reasons pass through as Magnolia named them. An empty or null list gives the
        // general sentence with no reasons.
        var because = (reasons ?? [])
            .Select(reason => reason switch
            {
                "app-access" => "your Magnolia user may not open the app that publishes it",
                "action-access" => "your Magnolia user's roles do not include the app's publish action",
                "write-permission" => "your Magnolia user may not write it",
                "deleted" => "it is marked deleted in Magnolia",
                "publish-action-missing" => "no Magnolia app offers to publish it",
                _ => reason,
            })
            .ToList();
        return because.Count == 0
            ? $"Magnolia does not let your user publish this item."
            : "Magnolia does not let your user publish this item: " + string.Join("; ", because) + ".";
    }

    /// <summary>
    /// What a finished job reports changing, as coordinates — the root for the item
    /// itself, and each other node of the report that resolves to one.
    /// <paramref name="activatedOnly"/> keeps only the nodes whose own report says they
    /// are activated.
    /// </summary>
    private IReadOnlyList<ContentRef> Touched(JobAnswer job, MagnoliaNode node,
        ContentRef exact, IReadOnlyDictionary<NodeAddress, Guid> ids, bool activatedOnly)
    {
        var touched = new List<ContentRef> { exact };
        foreach (var jobNode in job.Nodes ?? [])
        {
            // Nodes that do not resolve are skipped, and so is the item itself, which is already
            // first in the list. This means the item is never listed twice.
            if (CoordinateOf(jobNode.Uuid, node, exact, ids) is not { ItemId: var id } other || id == exact.ItemId)
                continue;
            // With activatedOnly, only nodes whose own activation code is 2 are kept.
            if (activatedOnly && jobNode.Activation?.Code != 2)
                continue;
            touched.Add(other);
        }

        return touched;
    }

    /// <summary>
    /// The job addresses a node by its uuid inside the same workspace; the identity map
    /// turns the rest of the set into provider coordinates. Null when the address does
    /// not parse or has no identity.
    /// </summary>
    private ContentRef? CoordinateOf(string uuid, MagnoliaNode node, ContentRef exact,
        IReadOnlyDictionary<NodeAddress, Guid> ids)
    {
        // The job's uuid is placed in the item's workspace. Only the item itself maps back to the
        // caller's exact reference. Any other node needs a bound identity, and otherwise yields
        // null.
        if (!NodeAddress.TryParse(node.Workspace + ":" + uuid, out var address))
            return null;
        if (address.Equals(node.Address))
            return exact;
        if (!ids.TryGetValue(address, out var identity))
            return null;
        // Other nodes take the caller's locale and no version selector, since there is one live
        // copy.
        return new ContentRef(_reads.StoreId, identity, exact.Locale, VersionSelector.Unversioned)
            .WithNativeId(address.ToString());
    }

    private void Report(IReadOnlyList<ContentRef> touched, bool publish)
    {
        // A feed that is null is passed through as is, so reporting happens only when a change
        // feed was given.
        foreach (var reference in touched)
            ContentChangeFeed.Report(_changes, _changes?.Notice(
                reference, publish ? ContentChangeKind.Published : ContentChangeKind.Unpublished));
    }

    /// <summary>
    /// The reference names this store for a language it declares; a foreign store's or a
    /// mis-tagged coordinate serves nothing — never a refusal, as the contract has it.
    /// </summary>
    private bool Serves(ContentRef reference)
        => ContentRefGate.Serves(_reads.StoreId, reference)
            && _reads.Schema.Declares(reference.Locale);

    /// <summary>An item of the site, or null for the workspace root or one that cannot be read.</summary>
    private MagnoliaNode? Item(Guid id, string member)
    {
        // The workspace root is never treated as an item.
        if (_reads.Roots.IsRoot(id))
            return null;
        var node = _reads.Point(_reader, id, member);
        // Only tree items that are not folders count as items.
        return node is { IsTreeItem: true, Kind: not MagnoliaNodeKind.Folder } ? node : null;
    }

    /// <summary>
    /// Why a publish request cannot run at all, or null — what the bridge can settle
    /// from the request's own words. Every refusal names that nothing was published.
    /// </summary>
    private MutationOutcome.Rejected? Refusal(ContentRef reference, ContentPublishTarget target, string verb, string nothing)
    {
        // The shared checks run first, covering store, target and locale. Root and linked-user
        // checks come after them.
        if (PublishRequestChecks.Refusal(_reads.StoreId, "Magnolia", Site, reference, target, verb, nothing, _reads.Schema.Declares) is { } refusal)
            return refusal;
        // The root refusal is a provider failure. A user who cannot read gets a Refused answer.
        return _reads.Roots.IsRoot(reference.ItemId)
                   ? MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                       $"A workspace of the Magnolia site is not published on its own. {nothing}")
               : _reader.Reads
                   ? null
                   : MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                       "Magnolia is edited only as your own linked Magnolia user; open this item in your own view. " + nothing);
    }

    /// <summary>
    /// The item of an item-or-folder operation, answered honestly about everything else:
    /// a component is published with its own page, and a missing item is said to.
    /// </summary>
    private async Task<(MagnoliaNode Node, MutationOutcome? Outcome)> ItemAsync(
        ContentRef reference, string verb, string nothing, CancellationToken cancellationToken)
    {
        var node = await _reads.NodeAsync(_reader, reference.ItemId, cancellationToken).ConfigureAwait(false);
        if (node is null)
            return (null!, MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                "This item no longer exists in Magnolia, or your Magnolia user may not read it. " + nothing));
        // A component is caught before the general tree-item check, so it gets the more specific
        // advice to publish its page.
        if (node.Kind == MagnoliaNodeKind.Component)
            return (null!, MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                $"A component is published with its page: {verb} the page that holds it. {nothing}"));
        if (!node.IsTreeItem || node.Kind == MagnoliaNodeKind.Folder)
            return (null!, MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                $"Magnolia does not {verb} this node on its own. {nothing}"));
        return (node, null);
    }

    /// <summary>
    /// The reference, exactly what the one read named: no selector (one live copy) and
    /// Magnolia's uuid-bearing address in the native position.
    /// </summary>
    private static ContentRef Exact(ContentRef reference, MagnoliaNode node)
        => reference.WithVersion(VersionSelector.Unversioned).WithNativeId(node.Address.ToString());

    public Task<MutationOutcome> ArchiveAsync(ContentRef item, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        return PublishRequestChecks.Unsupported(ArchiveUnsupportedReason);
    }

    public Task<MutationOutcome> UnarchiveAsync(ContentRef item, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        return PublishRequestChecks.Unsupported(ArchiveUnsupportedReason);
    }

    /// <summary>
    /// Magnolia keeps no publishing restrictions, so every change is refused: the answer
    /// names what was asked for, changes nothing, and records nothing.
    /// </summary>
    public Task<MutationOutcome> SetPublishingRestrictionsAsync(
        ContentPublishingRestrictionsChange request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return PublishRequestChecks.Unsupported(
            RestrictionsUnsupportedReason + " (Named: " + request.Changed + ".)");
    }

    /// <summary>
    /// Magnolia books no publication for later through this integration — its publish
    /// is a job that starts now — so the request is refused and nothing is written.
    /// </summary>
    public Task<MutationOutcome> SchedulePublicationAsync(
        ContentPublicationScheduleRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return PublishRequestChecks.Unsupported(ScheduleUnsupportedReason);
    }

    /// <summary>
    /// Answered without reading: this integration books no publication for later, so
    /// there is no schedule to read.
    /// </summary>
    public Task<ContentPublicationSchedules> PublicationSchedulesOfAsync(
        ContentRef item, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        return Task.FromResult(ContentPublicationSchedules.Refused(ScheduleUnsupportedReason));
    }

    public Task<MutationOutcome> CancelPublicationScheduleAsync(
        ContentRef item, string scheduleKey, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        return PublishRequestChecks.Unsupported(ScheduleUnsupportedReason);
    }

    /// <summary>What this provider's publishing responsibility carries onto the provider matrix.</summary>
    internal static IReadOnlyList<StoreOperationCapability> Declared { get; } =
    [
        new StoreOperationCapability(ContentOperation.Publish, OperationGuarantee.Atomic),
        new StoreOperationCapability(ContentOperation.ReadPublishState, OperationGuarantee.Atomic),
        new StoreOperationCapability(ContentOperation.Unpublish, OperationGuarantee.Atomic),
        new StoreOperationCapability(ContentOperation.SchedulePublication, OperationGuarantee.Atomic),
    ];

    /// <summary>The account's one publish target.</summary>
    public static ContentPublishTarget Site { get; } = new("magnolia:public", "Magnolia public site", true, null, null);
}
