using Microsoft.Extensions.Logging;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Integrations.Kit.Preview;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Magnolia.Changes;
using Ixrovik.Magnolia.Http;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Writes;
using Ixrovik.Preview.Protocol.ReviewScopes;
using PersonLinkRedemption = Ixrovik.Typo3.Protocol.Answers.PersonLinkRedemption;
using ReconcileAnswer = Ixrovik.Typo3.Protocol.Answers.ReconcileAnswer;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// A Magnolia mount.
/// </summary>
public sealed class MagnoliaMount
{
    private readonly Func<ReviewScopeSigningKey>? _reviewScopeKey;
    private readonly SubjectRefusals _subjectRefusals;
    private MagnoliaChangeFollowing? _following;

    public MagnoliaMount(MagnoliaStoreSetup setup)
    {
        ArgumentNullException.ThrowIfNull(setup);

        Mount = setup.Mount ?? throw new ArgumentException("A mount is required.", nameof(setup));
        Installation = setup.Installation ?? throw new ArgumentException("A connection test's answer is required.", nameof(setup));
        // A blank or whitespace-only name falls back to the store id; any other name is kept
        // trimmed, so " News " becomes "News".
        Name = string.IsNullOrWhiteSpace(setup.Name) ? Mount.StoreId : setup.Name.Trim();
        BaseUri = setup.Client.BaseUri;
        // Links shown to people use the public address when one is configured; requests to
        // Magnolia always go to the client's own base address.
        PublicBaseUri = setup.PublicBaseUri ?? BaseUri;
        Time = setup.Time ?? TimeProvider.System;
        Schema = new MagnoliaSchema(Installation.Schema);
        // The store is built before the identities and the read path because both are keyed by its
        // id.
        Store = MagnoliaContractRegistration.StoreOf(Mount, Name, Writes);
        Identities = MagnoliaItemIds.IdentitiesOf(
            Store.Id,
            setup.IssuedIds ?? throw new ArgumentException("Issued-id rows are required.", nameof(setup)));
        // The read path gets the same issued-id rows and identity table as the mount, so ids
        // resolved by a read match those the mount reports in its conflicts.
        Reads = new(Store.Id, Schema, setup.Client, Identities, new(Store.Id, setup.IssuedIds, Identities), Time);
        // The change feed is keyed by the backend id derived from the store id, not by the raw
        // store id.
        Changes = new(MagnoliaItemIds.BackendIdFor(Store.Id));
        PersonLinks = setup.PersonLinks;
        WritePath = new(
            new MutationSender<Ixrovik.Magnolia.Protocol.Answers.MutationAnswer>(setup.Client, MagnoliaConnector.Sending, Time),
            new MagnoliaWriteJournal(setup.WriteJournal, Store.Id, setup.Logger),
            Time);
        Jobs = new(setup.Client, WritePath, Time);
        // Without a durable store for positions, the change log's position is lost on restart and
        // following starts over from the in-memory default.
        ChangeLogPositions = setup.ChangeLogPositions ?? new InMemoryChangeLogPositions();
        // The change log reads through the read path's client, so it shares that client's base
        // address and sending.
        ChangeLog = new(Reads.Client, MagnoliaChangeLog.SourceOf(this), Time);
        _subjectRefusals = new(Time);
        // A blank review user is stored as null, so callers only need to test for null.
        ReviewUser = string.IsNullOrWhiteSpace(setup.ReviewUser) ? null : setup.ReviewUser.Trim();
        _reviewScopeKey = setup.ReviewScopeKey;
    }

    /// <summary>
    /// The Magnolia user the mount reviews as, from configuration; null when none is configured.
    /// </summary>
    public string? ReviewUser { get; }

    /// <summary>
    /// The approval signing key in force now, looked up on every call.
    /// </summary>
    internal ReviewScopeSigningKey? ReviewScopeKey() => ReviewGuestScopes.CurrentKey(_reviewScopeKey);

    /// <summary>
    /// Writes are the path: operations sent to Magnolia and journaled.
    /// </summary>
    public bool Writes => true;

    /// <summary>
    /// The write path: the operations sender, the journal and the publish jobs.
    /// </summary>
    internal MagnoliaWrites WritePath { get; }

    /// <summary>The publish jobs surface.</summary>
    internal MagnoliaPublishJobs Jobs { get; }
    public ContentStore Store { get; }
    public MountIdentity Mount { get; }
    public string StoreId => Store.Id;
    public string Name { get; }
    public MagnoliaInstallation Installation { get; }

    /// <summary>
    /// The per-server namespace carried by Magnolia references, from the installation check.
    /// </summary>
    public string LinkScope => Installation.LinkScope;
    public Uri BaseUri { get; }

    /// <summary>
    /// The configured public CMS base address; falls back to <see cref="BaseUri"/> when none is configured.
    /// </summary>
    public Uri PublicBaseUri { get; }

    public string Origin => BaseUri.GetLeftPart(UriPartial.Authority);

    /// <summary>
    /// The committed change effects of this store, for its subscribers.
    /// </summary>
    public ContentChangeFeed Changes { get; }

    /// <summary>Row pairs whose durable identity differs. A non-empty list is a failed release gate.</summary>
    internal IReadOnlyCollection<IssuedIdentityConflict<NodeAddress>> IdentityConflicts => Identities.Conflicts;

    /// <summary>Content type bodies actually installed in this Magnolia.</summary>
    internal MagnoliaSchema Schema { get; }

    /// <summary>The read path over the replicated tables and the per-user reads.</summary>
    internal MagnoliaStoreReads Reads { get; }

    /// <summary>Issued identity rows.</summary>
    internal IssuedIdentities<NodeAddress> Identities { get; }

    /// <summary>
    /// The links between this author's accounts and the mount's: from the connection settings.
    /// Null answers every person <see cref="MountPersonLink.Unavailable"/>.
    /// </summary>
    internal IMountPersonLinks? PersonLinks { get; }

    internal TimeProvider Time { get; }

    /// <summary>
    /// The durable place of this mount's all-change feed's position; in memory when the setup gives none.
    /// </summary>
    internal IChangeLogPositions ChangeLogPositions { get; }

    /// <summary>
    /// The link between a person and their Magnolia account on this mount.
    /// </summary>
    /// <returns><see cref="MountPersonLink.Unavailable"/> when there are no links or the lookup fails.</returns>
    public MountPersonLink PersonLinkOf(ActingSubject person)
    {
        ArgumentNullException.ThrowIfNull(person);

        // Read once into a local so the null test and the call use the same value.
        var links = PersonLinks;

        if (links is null)
        {
            return MountPersonLink.Unavailable;
        }

        try
        {
            return links.LinkOf(LinkScope, person);
        }
        // A lookup that fails must not lock the author out of its sign-in page; treat it as unavailable.
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is not caught here and still propagates to the caller.
            return MountPersonLink.Unavailable;
        }
    }

    /// <summary>The link's refusal, with a remembered subject refusal of a <see cref="MountPersonLinkState.Linked"/> person added.</summary>
    internal string? PersonLinkRefusalFor(ActingSubject person)
    {
        var link = PersonLinkOf(person);

        // A remembered subject refusal counts only for a linked person with both an incarnation
        // and a user, and only for the same incarnation; a relink with a new incarnation is not
        // refused by an older one.
        return link is { State: MountPersonLinkState.Linked, Incarnation: { } incarnation, User: { } user }
            && person.SubjectId is { } subjectId
            && SubjectRefusalOf(subjectId, incarnation) is { } refusal
            ? MagnoliaPersonLinkRefusals.SubjectRefused(person, user, refusal, Origin, Mount.Key.Value)
            : MagnoliaPersonLinkRefusals.For(link, person, Origin, Mount.Key.Value);
    }

    // Only refusals about the subject itself are remembered: a transient Magnolia answer must not end a working pair for good.
    public static bool IsSubjectRefusal(string refusal) =>
        refusal is "subject-unknown" or "subject-disabled" or "subject-privileged" or "subject-not-enabled";

    /// <summary>
    /// Remembers that Magnolia refused this linked subject's write, for the recorded incarnation.
    /// Ignored for a refusal that is not about the subject.
    /// </summary>
    public void RefuseSubject(string subjectId, long incarnation, string refusal)
    {
        // Any other refusal is dropped, so it never blocks later writes from this subject.
        if (IsSubjectRefusal(refusal))
        {
            _subjectRefusals.Refuse(subjectId, incarnation, refusal);
        }
    }

    /// <summary>The refusal remembered for this subject and incarnation, or null.</summary>
    public string? SubjectRefusalOf(string subjectId, long incarnation) =>
        _subjectRefusals.Of(subjectId, incarnation);

    /// <summary>Signing-in: what Magnolia says this user is, by the service user's reach.</summary>
    public Task<ConnectorWhoAmI> WhoAmIAsync(string username, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(username);
        // The user name is passed separately from the path, and the call is made with the service
        // user's reach.
        return Reads.Client.GetAsync<ConnectorWhoAmI>("whoami", username, cancellationToken);
    }

    /// <summary>
    /// The page the person follows in their browser to redeem a link.
    /// </summary>
    public Uri SignInPage(string attempt)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(attempt);

        // Only letters, digits, '-' and '_' pass, so the attempt cannot add path segments, a query
        // or a fragment to the page address.
        if (!attempt.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
        {
            throw new ArgumentException("An attempt is base64url characters only.", nameof(attempt));
        }

        // The relative path has no leading '/', so it is resolved against BaseUri's path; if
        // BaseUri lacks a trailing '/', its last segment is replaced.
        return new Uri(BaseUri, ".magnolia/ixrovik/link/" + attempt);
    }

    /// <summary>
    /// Redeeming a link: Magnolia files the pair for the attempt's code.
    /// </summary>
    /// <returns>The redemption; null when Magnolia refuses the code as invalid.</returns>
    public async Task<PersonLinkRedemption?> RedeemPersonLinkAsync(
        string code, string attempt, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        ArgumentException.ThrowIfNullOrWhiteSpace(attempt);

        try
        {
            // No acting user is passed; the code and attempt alone identify the pair.
            return await Reads.Client.PostAsync<PersonLinkRedemption>(
                "person-link/redeem", new { code, attempt }, null, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ConnectorRefusedException exception) when (exception.Refusal == "link-code-invalid")
        {
            // Only the invalid-code refusal becomes null; any other refusal or failure still
            // throws.
            return null;
        }
    }

    /// <summary>
    /// Drops the read path's readers held for this subject, so a signed-out person's reads do not outlive the session.
    /// </summary>
    public void ForgetPerson(string subjectId)
    {
        // A blank subject is ignored, so it never builds a prefix that could match other subjects'
        // readers.
        if (string.IsNullOrWhiteSpace(subjectId))
        {
            return;
        }

        var prefix = MountReader.KeyPrefixOf(subjectId);
        // Reader keys are matched by the subject's prefix with ordinal comparison, so every reader
        // held for that subject is dropped.
        Reads.ForgetReaders(key => key.StartsWith(prefix, StringComparison.Ordinal));
    }

    /// <summary>
    /// Drops the read path's held readers, the remembered subject refusals and the identity conflicts when
    /// committed invalidations of this store arrive.
    /// </summary>
    public IDisposable FollowStoreInvalidations(Action<string>? alsoForget = null) =>
        StoreInvalidationFollower.Follow(Changes, StoreId, _ =>
        {
            // Any committed invalidation of the store drops every held reader, not just the
            // changed subject's.
            Reads.ForgetReaders(_ => true);
            // Clearing refusals lets a subject refused earlier be tried again once the store has
            // changed.
            _subjectRefusals.Clear();
            Identities.ForgetConflicts();
            alsoForget?.Invoke(StoreId);
        });

    /// <summary>The change tail follower, started lazily.</summary>
    internal MagnoliaChangeFollowing Following =>
        LazyInitializer.EnsureInitialized(ref _following, () => new(this));

    /// <summary>
    /// This mount's all-change feed: its change log, mapped.
    /// </summary>
    internal MountChangeLog<ChangeEntry> ChangeLog { get; }

    /// <summary>
    /// Keeps this mount's change log followed in the background. Stop it by disposing the result.
    /// </summary>
    /// <param name="interval">The poll pace; null for the feed's default.</param>
    /// <param name="time">The wait's clock; null for the feed's default.</param>
    /// <param name="logger">For poll failures.</param>
    public IDisposable FollowChanges(TimeSpan? interval = null, TimeProvider? time = null, ILogger? logger = null) =>
        ChangeLog.Follow(MagnoliaChangeLog.Of(this, logger), interval, time, logger);

    /// <summary>Wakes the feed follower.</summary>
    internal void WakeFollower() => ChangeLog.Wake();

    /// <summary>
    /// Asks Magnolia to reconcile each workspace's changes, then wakes the feed follower.
    /// </summary>
    /// <returns>How many changes were recorded this pass.</returns>
    public async Task<long> ReconcileAsync(CancellationToken cancellationToken)
    {
        long recorded = 0;

        // Workspaces are reconciled one at a time; a failure throws out of the loop, the follower
        // is not woken, and counts from earlier workspaces are lost.
        foreach (var workspace in Schema.Workspaces)
        {
            var query = $"ws={Uri.EscapeDataString(workspace)}";
            var answer = await Reads.Client.PostQueryAsync<ReconcileAnswer>("reconcile", query, cancellationToken)
                .ConfigureAwait(false);
            recorded += answer.Recorded;
        }

        // The follower is woken only after all workspaces finish, so it sees every change recorded
        // in this pass in a single poll.
        WakeFollower();

        return recorded;
    }
}
