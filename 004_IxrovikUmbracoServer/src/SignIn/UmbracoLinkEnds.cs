/*
 * Clears the per-person state that Umbraco components keep once a subject's link ends. Both
 * services are resolved at call time. First the subject's read proofs are dropped, then every
 * owner in the Umbraco mount collection is told to forget the subject for the scope. An absent
 * service is skipped. Any failure other than cancellation while walking the mounts is logged as a
 * warning and swallowed.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ixrovik.Integrations.Kit;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Umbraco.Management;
using Ixrovik.Umbraco.Server.Mounts;
using Ixrovik.Umbraco.Server.Reads;

namespace Ixrovik.Umbraco.Server.SignIn;

/// <summary>
/// Tells the kept Umbraco states that a subject's link has ended. The person's read proofs of the Umbraco
/// mount are forgotten when such proofs are registered, and every Umbraco mount forgets the subject for the
/// scope.
/// </summary>
internal sealed class UmbracoLinkEnds
{
    /// <summary>
    /// The provider is queried with GetService on each call, so neither the proof store nor the
    /// mount factory has to be registered.
    /// </summary>
    private readonly IServiceProvider services;
    private readonly ILogger<UmbracoLinkEnds> logger;

    public UmbracoLinkEnds(IServiceProvider services, ILogger<UmbracoLinkEnds> logger)
    {
        this.services = services;
        this.logger = logger;
    }

    public async Task ChangedAsync(string scope, Guid subjectId, CancellationToken cancellationToken)
    {
        // The "D" format gives the hyphenated lowercase form, such as
        // 3f2504e0-4f89-11d3-9a0c-0305e82c3301, and both the proofs and the mounts receive that
        // same string.
        string subject = subjectId.ToString("D");
        // Proofs are dropped by subject alone, with no scope, and before any mount is touched.
        services.GetService<PersonReadProofs<UmbracoReadProofKey, UmbracoCurrentUser>>()?.ForgetPerson(subject);

        MountOwnerCollectionFactory<UmbracoMountProvider>? factory =
            services.GetService<MountOwnerCollectionFactory<UmbracoMountProvider>>();
        if (factory is null)
        {
            return;
        }

        try
        {
            MountOwnerCollection<UmbracoMountProvider> collection =
                await factory.GetCollectionAsync(cancellationToken).ConfigureAwait(false);
            foreach (string mountKey in collection.MountKeys)
            {
                // A key whose owner cannot be found, or is null, is skipped rather than ending the
                // walk.
                if (!collection.TryGetOwner(mountKey, out UmbracoMountProvider? owner) || owner is null)
                {
                    continue;
                }

                owner.ForgetPerson(scope, subject);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Only the exception's type name is logged, and the method still returns normally; a
            // throw ends the walk at that point.
            logger.LogWarning(
                "The Umbraco mounts could not drop subject {SubjectId}'s kept state for {Scope} ({Error}).",
                subjectId,
                scope,
                exception.GetType().Name);
        }
    }
}
