using Ixrovik.Content;
using Ixrovik.Contentful.Cma;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Users;

namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>
/// Decides whether the acting subject may read one mount, and with which credential: a person
/// reads with their own linked credential, or with the mount's service credential when a read
/// grant names them; a review guest reads with the guest's own key. The credential is proven by
/// the probe and the proof is kept per cache key for a short time, or renewed from a recent
/// answer the management API gave for the same credential.
/// </summary>
public sealed class ContentfulReadSessionAuthority
{
    /// <summary>How long one proof may stand in for asking the management API again.</summary>
    internal static readonly TimeSpan ProofLifetime = TimeSpan.FromSeconds(60);

    private readonly IActingSubjectAccessor _subjects;
    private readonly IContentfulLinkedReadCredentialSource _linkedCredentials;
    private readonly IContentfulServiceReadCredentialSource _serviceCredentials;
    private readonly IServiceReadGrants _serviceGrants;
    private readonly IContentfulReadAuthorityProbe _probe;
    private readonly PersonReadProofs<ContentfulReadCacheKey, ContentfulReadVerification> _proofs;
    private readonly ILinkedCmsTokenHealthSink? _tokenHealth;
    private readonly TimeProvider _time;
    private readonly ContentfulCmaAnswerLedger? _answers;
    private readonly Func<ActingSubject, ContentfulReadCredential?>? _reviewGuests;

    public ContentfulReadSessionAuthority(
        IActingSubjectAccessor subjects,
        IContentfulLinkedReadCredentialSource linkedCredentials,
        IContentfulServiceReadCredentialSource serviceCredentials,
        IServiceReadGrants serviceGrants,
        IContentfulReadAuthorityProbe probe,
        PersonReadProofs<ContentfulReadCacheKey, ContentfulReadVerification> proofs,
        ILinkedCmsTokenHealthSink? tokenHealth = null,
        TimeProvider? time = null,
        ContentfulCmaAnswerLedger? answers = null,
        Func<ActingSubject, ContentfulReadCredential?>? reviewGuests = null)
    {
        _subjects = subjects ?? throw new ArgumentNullException(nameof(subjects));
        _linkedCredentials = linkedCredentials ?? throw new ArgumentNullException(nameof(linkedCredentials));
        _serviceCredentials = serviceCredentials ?? throw new ArgumentNullException(nameof(serviceCredentials));
        _serviceGrants = serviceGrants ?? throw new ArgumentNullException(nameof(serviceGrants));
        _probe = probe ?? throw new ArgumentNullException(nameof(probe));
        _proofs = proofs ?? throw new ArgumentNullException(nameof(proofs));
        _tokenHealth = tokenHealth;
        _time = time ?? TimeProvider.System;
        _answers = answers;
        _reviewGuests = reviewGuests;
    }

    /// <summary>The proof cache one process shares: proofs are kept per read cache key and forgotten per subject.</summary>
    public static PersonReadProofs<ContentfulReadCacheKey, ContentfulReadVerification> NewProofCache(TimeProvider? time = null) =>
        new(key => key.SubjectId, time);

    /// <summary>
    /// Resolves the session the current subject reads the mount with, proving its credential; a
    /// refused resolution carries no session.
    /// </summary>
    public async ValueTask<ContentfulReadSessionResolution> ResolveAsync(
        ContentfulMountIdentity mount,
        ContentfulReadAccessMode accessMode,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mount);
        // The subject is read once, before any await, so the session never follows a later identity.
        ActingSubject? subject = _subjects.Current;
        if (subject is null || subject.Kind == ActingSubjectKind.Unknown || string.IsNullOrWhiteSpace(subject.SubjectId))
            return ContentfulReadSessionResolution.Refused(ContentfulReadSessionStatus.IdentityUnknown);
        subject = new ActingSubject(subject.Kind, subject.SubjectId, subject.UserName);

        // A review guest reads with the guest's own key; its admission is proven per read.
        if (_reviewGuests?.Invoke(subject) is { } guest)
            return ContentfulReadSessionResolution.Resolved(
                new ContentfulReadSession(mount, accessMode, subject, guest, KeyOf(mount, accessMode, subject, guest))
                {
                    Proof = ContentfulReadProof.ReviewGuest
                });

        ContentfulReadCredentialResolution resolution;
        if (accessMode == ContentfulReadAccessMode.LinkedUserLink)
        {
            if (subject.Kind != ActingSubjectKind.Person)
                return ContentfulReadSessionResolution.Refused(ContentfulReadSessionStatus.IdentityUnknown);
            resolution = _linkedCredentials.Resolve(mount, subject);
        }
        else
        {
            // The service credential serves a person only under a live read grant on this exact mount.
            if (subject.Kind == ActingSubjectKind.Person)
            {
                bool granted = await _serviceGrants.IsGrantedAsync(
                        GrantMountOf(mount), mount.StoreId, subject.SubjectId, cancellationToken)
                    .ConfigureAwait(false);
                if (!granted)
                    return ContentfulReadSessionResolution.Refused(ContentfulReadSessionStatus.GrantDenied);
            }
            else if (subject.Kind != ActingSubjectKind.System)
            {
                return ContentfulReadSessionResolution.Refused(ContentfulReadSessionStatus.IdentityUnknown);
            }

            resolution = _serviceCredentials.Resolve(mount);
        }

        if (resolution.Status == ContentfulReadCredentialStatus.NotLinked)
            return ContentfulReadSessionResolution.Refused(ContentfulReadSessionStatus.NotLinked);
        if (resolution.Status != ContentfulReadCredentialStatus.Active || resolution.Credential is not { } credential)
            return ContentfulReadSessionResolution.Refused(ContentfulReadSessionStatus.CredentialUnavailable);

        ContentfulReadCacheKey key = KeyOf(mount, accessMode, subject, credential);
        (ContentfulReadVerification verification, ContentfulReadProof proof) =
            await VerifyAsync(mount, credential, subject, key, cancellationToken).ConfigureAwait(false);
        if (verification != ContentfulReadVerification.Verified)
            return ContentfulReadSessionResolution.Refused(StatusOf(verification));

        return ContentfulReadSessionResolution.Resolved(
            new ContentfulReadSession(mount, accessMode, subject, credential, key) { Proof = proof });
    }

    /// <summary>
    /// Proves an open session again before a read is sent with it: a kept proof answers at once,
    /// an expired one is renewed or probed.
    /// </summary>
    public async ValueTask<ContentfulReadSessionResolution> ProveAsync(
        ContentfulReadSession session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (session.Proof == ContentfulReadProof.ReviewGuest)
            return ContentfulReadSessionResolution.Authorized(session);

        (ContentfulReadVerification verification, _) = await VerifyAsync(
                session.Mount, session.Credential, session.Subject, session.CacheKey, cancellationToken)
            .ConfigureAwait(false);
        return verification == ContentfulReadVerification.Verified
            ? ContentfulReadSessionResolution.Authorized(session)
            : ContentfulReadSessionResolution.Refused(StatusOf(verification));
    }

    private async ValueTask<(ContentfulReadVerification Verification, ContentfulReadProof Proof)> VerifyAsync(
        ContentfulMountIdentity mount,
        ContentfulReadCredential credential,
        ActingSubject subject,
        ContentfulReadCacheKey key,
        CancellationToken cancellationToken)
    {
        if (_proofs.TryGetKept(key, out ContentfulReadVerification kept))
            return (kept, ContentfulReadProof.Cached);

        // A recent answer of the management API to the same credential renews the proof without a probe.
        if (_answers is not null
            && _answers.Proves(credential.Token, mount.SpaceId, mount.EnvironmentId, _answers.Now, ProofLifetime))
        {
            ContentfulReadVerification renewed = await _proofs.ProveAsync(
                    key, ProofLifetime, _ => Task.FromResult(ContentfulReadVerification.Verified), Kept, cancellationToken)
                .ConfigureAwait(false);
            return (renewed, ContentfulReadProof.Renewed);
        }

        DateTimeOffset sentAt = _answers?.Now ?? _time.GetUtcNow();
        ContentfulReadVerification verification;
        try
        {
            verification = await _proofs.ProveAsync(
                    key,
                    ProofLifetime,
                    async token => await _probe.VerifyAsync(mount, credential, subject, token).ConfigureAwait(false),
                    Kept,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            // An unreachable management API gives no answer; it is not a denial.
            return (ContentfulReadVerification.Unknown, ContentfulReadProof.Probed);
        }

        switch (verification)
        {
            case ContentfulReadVerification.Verified:
                _answers?.Answered(credential.Token, mount.SpaceId, mount.EnvironmentId, sentAt);
                if (credential.LinkedCredentialId is { } validated && _tokenHealth is not null)
                    await _tokenHealth.MarkValidatedAsync(validated, cancellationToken).ConfigureAwait(false);
                break;
            case ContentfulReadVerification.Unauthorized401:
                _answers?.Refused(credential.Token, mount.SpaceId, mount.EnvironmentId);
                // Only a 401 says the stored credential itself no longer works; a 403 is a missing permission.
                if (credential.LinkedCredentialId is { } broken && _tokenHealth is not null)
                    await _tokenHealth.MarkBrokenAsync(broken, "Contentful refused the credential (401).", cancellationToken)
                        .ConfigureAwait(false);
                break;
            case ContentfulReadVerification.Forbidden403:
                _answers?.Refused(credential.Token, mount.SpaceId, mount.EnvironmentId);
                break;
        }

        return (verification, ContentfulReadProof.Probed);
    }

    private static bool Kept(ContentfulReadVerification verification) =>
        verification == ContentfulReadVerification.Verified;

    private static ContentfulReadSessionStatus StatusOf(ContentfulReadVerification verification) => verification switch
    {
        ContentfulReadVerification.Verified => ContentfulReadSessionStatus.Authorized,
        ContentfulReadVerification.Unauthorized401 => ContentfulReadSessionStatus.Unauthorized401,
        ContentfulReadVerification.Forbidden403 => ContentfulReadSessionStatus.Forbidden403,
        _ => ContentfulReadSessionStatus.AuthorityUnavailable,
    };

    private static ContentfulReadCacheKey KeyOf(
        ContentfulMountIdentity mount, ContentfulReadAccessMode accessMode, ActingSubject subject, ContentfulReadCredential credential) =>
        new(mount, accessMode, subject.SubjectId, credential.CacheIdentity);

    private static MountIdentity GrantMountOf(ContentfulMountIdentity mount) =>
        MountIdentity.TryParse(mount.StoreId, out MountIdentity identity) ? identity : MountIdentity.Of("contentful", mount.MountKey);
}
