using Microsoft.Extensions.Logging;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Integrations.Kit.Preview;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Preview.Protocol.ReviewScopes;
using Ixrovik.Typo3.Changes;
using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Protocol.Answers;
using Ixrovik.Typo3.Protocol.Requests;
using Ixrovik.Typo3.Writes;

namespace Ixrovik.Typo3.Contracts;

/// <summary>
/// A mounted window onto ONE connected TYPO3 backend.
/// </summary>
public sealed class Typo3Mount
{
    /// <summary>The most slices one reconcile pass requests.</summary>
    public const int MaxReconcileSlices = 10000;

    private readonly SubjectRefusals _subjectRefusals;
    private readonly Func<ReviewScopeSigningKey>? _reviewScopeKey;
    private Typo3ChangeFollowing? _following;

    /// <summary>A mount over a tested connection.</summary>
    public Typo3Mount(Typo3StoreSetup setup)
    {
        ArgumentNullException.ThrowIfNull(setup);

        Mount = setup.Mount ?? throw new ArgumentException("A mount is required.", nameof(setup));
        Installation = setup.Installation
            ?? throw new ArgumentException("A connection test's answer is required.", nameof(setup));
        Name = string.IsNullOrWhiteSpace(setup.Name) ? Mount.StoreId : setup.Name.Trim();
        BaseUri = setup.Client.BaseUri;
        Time = setup.Time ?? TimeProvider.System;
        Schema = new Typo3Schema(Installation.Schema);

        // Writes is read here before the other properties are set, so it must stay a constant that
        // needs no mount state.
        Store = Typo3ContractRegistration.StoreOf(Mount, Name, Writes);

        // Ids derive from the INSTALLATION and the WORKSPACE, never the store id alone.
        var installation = Installation.Identity.ToString("D");

        // Record and folder identities share the same issued-id rows and store id; the kind byte
        // keeps the two sets apart.
        Identities = new IssuedIdentities<RecordAddress>(
            Store.Id,
            setup.IssuedIds
                ?? throw new ArgumentException("Issued-id rows are required.", nameof(setup)),
            address => Typo3ItemIds.Of(installation, Installation.Workspace, address),
            address => Typo3ItemIds.KindOf(address.Table),
            spelled => RecordAddress.TryParse(spelled, out var address) ? address : null);

        // Folders are issued ids too.
        Folders = new IssuedIdentities<Typo3Folder>(
            Store.Id,
            setup.IssuedIds,
            folder => Typo3ItemIds.Folder(installation, Installation.Workspace, folder),
            _ => Typo3ItemIds.FolderKind,
            spelled => Typo3Folder.TryParse(spelled, out var folder) ? folder : null);

        Reads = new Typo3StoreReads(Store.Id, Schema, setup.Client, Identities, Folders, installation, Installation.Workspace, Time);
        Changes = new ContentChangeFeed(Typo3ItemIds.BackendIdFor(Store.Id));

        // Wired by the runtime at load; positions stay in memory when none are given.
        PersonLinks = setup.PersonLinks;
        // With in-memory positions, the change log starts over after each restart.
        ChangeLogPositions = setup.ChangeLogPositions ?? new InMemoryChangeLogPositions();
        ChangeLogInbox = setup.ChangeLogInbox;

        WritePath = new Typo3Writes(setup.Client, setup.WriteJournal, Store.Id, Time, setup.Logger);

        ChangeLog = new MountChangeLog<ChangeEntry>(Reads.Client, Typo3ChangeLog.SourceOf(this), Time);

        _subjectRefusals = new SubjectRefusals(Time);
        ReviewUser = string.IsNullOrWhiteSpace(setup.ReviewUser) ? null : setup.ReviewUser.Trim();
        _reviewScopeKey = setup.ReviewScopeKey;
    }

    /// <summary>The connection's retained change positions.</summary>
    internal IChangeLogPositions ChangeLogPositions { get; }

    /// <summary>The connection's retained delivery inbox, if wired.</summary>
    internal IChangeLogInbox? ChangeLogInbox { get; }

    public bool Writes => true;

    public ContentStore Store { get; }

    public MountIdentity Mount { get; }

    public string StoreId => Store.Id;

    public string Name { get; }

    /// <summary>The connected backend's installation.</summary>
    public Typo3Installation Installation { get; }

    /// <summary>The scope person links are read under.</summary>
    public string LinkScope => Installation.LinkScope;

    /// <summary>The backend's base address.</summary>
    public Uri BaseUri { get; }

    public string Origin => BaseUri.GetLeftPart(UriPartial.Authority);

    /// <summary>The mount's content changes.</summary>
    public ContentChangeFeed Changes { get; }

    /// <summary>The identity conflicts the issued record ids hold.</summary>
    internal IReadOnlyCollection<IssuedIdentityConflict<RecordAddress>> IdentityConflicts => Identities.Conflicts;

    internal Typo3Schema Schema { get; }

    internal Typo3StoreReads Reads { get; }

    internal IssuedIdentities<RecordAddress> Identities { get; }

    internal IssuedIdentities<Typo3Folder> Folders { get; }

    /// <summary>The person links source (null = not configured).</summary>
    internal IMountPersonLinks? PersonLinks { get; }

    /// <summary>The write path's handler.</summary>
    internal Typo3Writes WritePath { get; }

    /// <summary>This connector's review user, or null.</summary>
    public string? ReviewUser { get; }

    /// <summary>The current review-scope signing key.</summary>
    internal Ixrovik.Preview.Protocol.ReviewScopes.ReviewScopeSigningKey ReviewScopeKey() => ReviewGuestScopes.CurrentKey(_reviewScopeKey);

    internal TimeProvider Time { get; }

    /// <summary>The person's link on this connection.</summary>
    public MountPersonLink PersonLinkOf(ActingSubject person)
    {
        ArgumentNullException.ThrowIfNull(person);

        var links = PersonLinks;

        if (links is null)
        {
            return MountPersonLink.Unavailable;
        }

        try
        {
            var link = links.LinkOf(LinkScope, person);

            // A linked answer whose user is not a backend user uid counts as not linked.
            return link is not null && link.State == MountPersonLinkState.Linked && link.User is { } user
                   && !Typo3LinkScope.IsBackendUser(user)
                ? MountPersonLink.NotLinked
                : link;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // An undecidable link is not "not linked".
            return MountPersonLink.Unavailable;
        }
    }

    /// <summary>Why the person is refused on this connection (null = permitted).</summary>
    internal string? PersonLinkRefusalFor(ActingSubject person)
    {
        var link = PersonLinkOf(person);

        // A remembered refusal belongs to the link's incarnation.
        if (link is not null && link.State == MountPersonLinkState.Linked && link.Incarnation is { } incarnation
                                                      && link.User is { } user
                                                      && person.SubjectId is { } subjectId
                                                      && SubjectRefusalOf(subjectId, incarnation) is { } remembered)
        {
            return Typo3PersonLinkRefusals.SubjectRefused(person, user, remembered, Origin, Mount.Key.Value);
        }

        return Typo3PersonLinkRefusals.For(link, person, Origin, Mount.Key.Value);
    }

    /// <summary>Remembers a subject's refusal, when the refusal is a subject refusal.</summary>
    public void RefuseSubject(string subjectId, long incarnation, string refusal)
    {
        // Refusals that are not subject refusals are not remembered, so they are asked again on
        // the next request.
        if (ConnectorRefusals.IsSubjectRefusal(refusal))
        {
            _subjectRefusals.Refuse(subjectId, incarnation, refusal);
        }
    }

    /// <summary>The remembered refusal for a subject+incarnation, or null.</summary>
    public string? SubjectRefusalOf(string subjectId, long incarnation)
    {
        return _subjectRefusals.Of(subjectId, incarnation);
    }

    /// <summary>
    /// Asks the backend which user this is - a plain read over the mount's backend client.
    /// </summary>
    public Task<ConnectorWhoAmI> WhoAmIAsync(string user, CancellationToken cancellationToken)
    {
        // The uid check runs before any request, so a malformed subject never reaches the backend.
        if (!Typo3LinkScope.IsBackendUser(user))
        {
            throw new ArgumentException("A TYPO3 subject is a be_users uid in decimal.", nameof(user));
        }

        return Reads.Client.GetAsync<ConnectorWhoAmI>(
            "whoami", user, cancellationToken);
    }

    /// <summary>The backend page a person signs in on to link, carrying the workspace and the attempt.</summary>
    public Uri SignInPage(string attempt) =>
        new(BaseUri, "/typo3/ixrovik/link".TrimStart('/') + "?" + ConnectorPaths.SignInQuery(Installation.Workspace, attempt));

    /// <summary>
    /// Redeems a link code for an attempt on the backend. Null when the backend refuses the code as invalid.
    /// </summary>
    public async Task<PersonLinkRedemption?> RedeemPersonLinkAsync(
        string code, string attempt, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        ArgumentException.ThrowIfNullOrWhiteSpace(attempt);

        try
        {
            return await Reads.Client.PostAsync<PersonLinkRedemption>(
                "person-link/redeem",
                new PersonLinkRedeemRequest(code, attempt),
                cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ConnectorRefusedException refused) when (refused.Refusal == "link-code-invalid")
        {
            return null;
        }
    }

    /// <summary>Forgets the cached readers of one person.</summary>
    public void ForgetPerson(string subjectId)
    {
        if (string.IsNullOrWhiteSpace(subjectId))
        {
            return;
        }

        // Reader keys are matched by ordinal prefix, so only this subject's readers are dropped.
        var prefix = MountReader.KeyPrefixOf(subjectId);
        Reads.ForgetReaders(key => key.StartsWith(prefix, StringComparison.Ordinal));
    }

    /// <summary>On a store invalidation, forgets the readers, the refusals and the identity conflicts.</summary>
    public IDisposable FollowStoreInvalidations(Action<string>? alsoForget = null) =>
        StoreInvalidationFollower.Follow(Changes, StoreId, invalidation =>
        {
            // An invalidation drops every reader, all remembered refusals and both sets of
            // identity conflicts, since any of them may describe the old store.
            Reads.ForgetReaders(_ => true);
            _subjectRefusals.Clear();
            Identities.ForgetConflicts();
            Folders.ForgetConflicts();
            alsoForget?.Invoke(StoreId);
        });

    /// <summary>
    /// The following object is built on first use; under a race one instance is kept and extra ones
    /// are discarded.
    /// </summary>
    internal Typo3ChangeFollowing Following =>
        LazyInitializer.EnsureInitialized(ref _following, () => new Typo3ChangeFollowing(this));

    internal MountChangeLog<ChangeEntry> ChangeLog { get; }

    /// <summary>Follows the backend's change log.</summary>
    public IDisposable FollowChanges(TimeSpan? interval = null, TimeProvider? time = null, ILogger? logger = null) =>
        ChangeLog.Follow(Typo3ChangeLog.Of(this), interval, time, logger);

    internal void WakeFollower() => ChangeLog.Wake();

    /// <summary>Asks the backend to reconcile, slice by slice; the count of recorded and deleted rows.</summary>
    public async Task<long> ReconcileAsync(CancellationToken cancellationToken)
    {
        long recorded = 0;
        string? continuation = null;

        // The slice cap bounds the loop when the backend keeps returning a continuation; past
        // 10000 slices the pass stops early and still returns its count.
        for (var slice = 0; slice < MaxReconcileSlices; slice++)
        {
            var answer = await Reads.Client.PostAsync<ReconcileAnswer>(
                "reconcile",
                new ReconcileRequest(continuation, null),
                cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // Recorded and deleted rows are summed, so a pass of 3 recorded and 2 deleted counts
            // 5.
            recorded += answer.Recorded + answer.Deleted;

            if (string.IsNullOrEmpty(answer.Continuation))
            {
                break;
            }

            continuation = answer.Continuation;
        }

        // The follower is woken only after a pass finishes without throwing, so it reads the
        // reconciled changes at once instead of at its next interval.
        WakeFollower();
        return recorded;
    }
}
