using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Attribution;
using Ixrovik.Extensions.Preview;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Contracts;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Server.Mounts;
using Ixrovik.Providers;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.Content;

namespace Ixrovik.Magnolia.Server.Reads;

/// <summary>
/// Materialises the per-person Magnolia store for the request: a review guest is
/// served through the mount's reviewer user, a linked person through their own
/// verified username, each proven against the connector before a contract is
/// registered.
/// </summary>
internal sealed class MagnoliaRequestContentStoreProjector
    : LeasedPersonProjector<MagnoliaMountProvider, MagnoliaMountGeneration>
{
    /// <summary>
    /// The read proofs the projector remembers, keyed per subject.
    /// </summary>
    internal static PersonReadProofs<MagnoliaReadProofKey, ConnectorWhoAmI> NewProofs(TimeProvider? time = null) =>
        new(key => key.Subject, time);

    /// <summary>
    /// How long one proof's answer may stand in for the connector being asked.
    /// </summary>
    internal static readonly TimeSpan ProofLifetime = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Never assigned in the shown code; it is passed as is to each person contract.
    /// </summary>
    private IProjectionAuthoringGate _authoring;
    private readonly PersonReadProofs<MagnoliaReadProofKey, ConnectorWhoAmI> _proofs;
    private readonly ILogger _logger;
    // A review guest's proof is keyed without an incarnation: it is proven for the
    // mount's reviewer user, not for a link of the guest's own.
    private const long GuestProofIncarnation = 0L;

    public MagnoliaRequestContentStoreProjector(
        MountOwnerCollectionFactory<MagnoliaMountProvider> mounts,
        Ixrovik.Users.IActingSubjectAccessor subjects,
        PersonReadProofs<MagnoliaReadProofKey, ConnectorWhoAmI> proofs,
        ILogger<MagnoliaRequestContentStoreProjector> logger)
        : base("magnolia", MagnoliaMountProvider.LifecycleTexts.CmsName, mounts, subjects)
    {
        _proofs = proofs ?? throw new ArgumentNullException(nameof(proofs));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Reads go through a lease taken from the owner, so a generation is held while the request
    /// projects from it.
    /// </summary>
    protected override bool TryLeaseRead(
        MagnoliaMountProvider owner,
        ContentStoreRegistration registration,
        out MountGenerationLease<MagnoliaMountGeneration> lease) =>
        owner.TryAcquireReadLease(registration, out lease);

    protected override MountGenerationLeases LeasesOf(MagnoliaMountGeneration generation) =>
        generation.Leases;

    protected override async Task<ContentStoreRegistration?> ProjectionForAsync(
        MagnoliaMountGeneration generation,
        PersonFaceBinding binding,
        Ixrovik.Content.ActingSubject person,
        CancellationToken cancellationToken)
    {
        MagnoliaMount mount = generation.Mount;

        // A review guest is checked first: a guest never reaches the person-link path, even if a
        // link exists for the subject.
        if (ReviewGuestReading.For(person, mount.StoreId) is { } guest)
        {
            return await GuestProjectionAsync(
                mount, binding, person, guest.ReviewId, cancellationToken).ConfigureAwait(false);
        }

        // The person's own name, as the CMS knows it: served only through a verified
        // link that the connector has not refused under the same incarnation.
        if (mount.PersonLinkOf(person) is
            { State: MountPersonLinkState.Linked, Incarnation: { } incarnation, User: { } username }
                && mount.SubjectRefusalOf(person.SubjectId, incarnation) is null)
        {
            // The read proof runs on the linked name, remembered per name and
            // incarnation. A no only keeps the mount out of this request rather
            // than turning the request into a fault.
            try
            {
                // The predicate decides whether an answer is remembered; the answer is still
                // checked below because a cached or unremembered answer may be returned either
                // way.
                ConnectorWhoAmI answer = await _proofs.ProveAsync(
                    new MagnoliaReadProofKey(mount.StoreId, person.SubjectId, incarnation, username),
                    ProofLifetime,
                    ct => mount.WhoAmIAsync(username, ct),
                    answer => answer.Enabled
                        && string.Equals(answer.User, username, StringComparison.Ordinal),
                    cancellationToken).ConfigureAwait(false);
                // A disabled user, or a connector answering under another name, keeps the mount
                // out of this request; nothing is recorded against the subject.
                if (!answer.Enabled || !string.Equals(answer.User, username, StringComparison.Ordinal))
                {
                    return null;
                }
            }
            catch (ArgumentException)
            {
                // A name a proof cannot be asked for, never a fault.
                _logger.LogWarning(
                    "Magnolia mount {MountKey}: subject {SubjectId} is linked to a username the connector cannot be asked for; left out.",
                    mount.Mount.Key.Value, person.SubjectId);
                return null;
            }
            catch (Ixrovik.Integrations.Kit.Connectors.ConnectorRefusedException refusal)
                when (MagnoliaMount.IsSubjectRefusal(refusal.Refusal))
            {
                // The connector's verdict on this subject, not a transport defect:
                // remembered against the incarnation it was returned for.
                mount.ForgetPerson(person.SubjectId);
                // The refusal is tied to this incarnation, so the link check above skips the proof
                // while it stands; a new incarnation is asked again.
                mount.RefuseSubject(person.SubjectId, incarnation, refusal.Refusal);
                _logger.LogInformation(
                    "Magnolia mount {MountKey}: subject {SubjectId} is left out of their view ({Refusal}).",
                    mount.Mount.Key.Value, person.SubjectId, refusal.Refusal);
                return null;
            }
            catch (Exception ex) when (ex is HttpRequestException
                or ConnectorRefusedException
                || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning(
                    "Magnolia mount {MountKey}: the read proof of subject {SubjectId} was not answered ({Error}); left out.",
                    mount.Mount.Key.Value, person.SubjectId, ex.GetType().Name);
                return null;
            }

            // Reached only when the proof confirmed the same enabled username, so the contract is
            // registered for the name just proven.
            return MagnoliaContractRegistration.ForPerson(
                mount, person, incarnation, username, _authoring,
                binding.Bind, binding.BindExtensions);
        }

        // No verified link yet, or a subject the connector refused: nothing is declared.
        return null;
    }

    /// <summary>
    /// A review guest at a mount, served through the mount's reviewer user once the
    /// connector has proven that user enabled and answering under its own name.
    /// </summary>
    private async Task<ContentStoreRegistration?> GuestProjectionAsync(
        MagnoliaMount mount,
        PersonFaceBinding binding,
        Ixrovik.Content.ActingSubject guest,
        Guid reviewId,
        CancellationToken cancellationToken)
    {
        // A mount without a reviewer user cannot serve guests at all.
        string? reviewer = mount.ReviewUser;
        if (reviewer is null)
        {
            return null;
        }

        try
        {
            // Keyed by the guest's subject with a fixed incarnation and the reviewer name, so each
            // guest holds its own proof of the shared reviewer user.
            ConnectorWhoAmI answer = await _proofs.ProveAsync(
                new MagnoliaReadProofKey(mount.StoreId, guest.SubjectId, GuestProofIncarnation, reviewer),
                ProofLifetime,
                ct => mount.WhoAmIAsync(reviewer, ct),
                answer => answer.Enabled
                    && string.Equals(answer.User, reviewer, StringComparison.Ordinal),
                cancellationToken).ConfigureAwait(false);
            // Same check as the predicate, applied to whatever answer is returned.
            if (!answer.Enabled || !string.Equals(answer.User, reviewer, StringComparison.Ordinal))
            {
                return null;
            }
        }
        catch (Exception ex) when (ex is ArgumentException
            or HttpRequestException
            or ConnectorRefusedException
            || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // The reviewer user was not proven: the guest's mount is left out rather
            // than served through a name no proof stands for.
            _logger.LogWarning(
                "Magnolia mount {MountKey}: the reviewer user of review guest {SubjectId} was not proven ({Error}); left out.",
                mount.Mount.Key.Value, guest.SubjectId, ex.GetType().Name);
            return null;
        }

        return MagnoliaContractRegistration.ForReviewGuest(
            mount, guest, reviewId, reviewer, binding.Bind, binding.BindExtensions);
    }
}

internal static class MagnoliaRequestViews
{
    /// <summary>
    /// Registers the projector's read proofs and the projector itself.
    /// </summary>
    internal static IServiceCollection AddMagnoliaRequestViews(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // TryAdd keeps a proofs instance registered earlier, such as one built with a test time
        // provider.
        services.TryAddSingleton(_ => MagnoliaRequestContentStoreProjector.NewProofs());
        // TryAddEnumerable adds the projector once, alongside any other projectors, even when this
        // is called repeatedly.
        services.TryAddEnumerable(
            ServiceDescriptor.Singleton<IRequestContentStoreProjector, MagnoliaRequestContentStoreProjector>());
        return services;
    }
}
