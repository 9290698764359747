using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Providers;
using Ixrovik.Server.Content;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Security;
using Ixrovik.Users;
using Ixrovik.Server.Web;

namespace Ixrovik.Server.ContentMounts;

/// <summary>
/// A per-request projector over a leased installable owner family — the generic READER
/// EXTENSION per-request projection shape the data adapters and any future reader extension
/// hang off (ADR-0036 DD-3/DD-9 neutralized, ADR-0037 DD-12 P9 — retiring the configured
/// session-projection concrete). The caller leases one owner (which PINS its generation, pausing
/// rotation for the projection); the owner chooses its one current generation; the extension's
/// model-bound caller leases the generation's source surface and asks for the requesting
/// subject's projection; the projection owns the lease and the generation for the request's
/// lifetime, so a publish/rotation mid-request never touches the bindings being read. The class
/// supplies only the owner-agnostic outer frame (owner selection, grant ordering, request
/// lifetime); the generation's OWN subject binding and generation access gates are the
/// data-adapter contract (the Sitecore-shaped one — the concrete's Sitecore coupling is the
/// CMS's sole Sitecore coupling, the module boundary is the Ixrovik domain contracts at
/// the edge; ADR-0028/0029/0030 `not cmp`). A projection question
/// answers over the grant the owner's OWN binding mints for the subject, ordered per the owner's
/// ADR-0036 DD-8 posture: the result is bound to the same single generation at both ordered
/// stages (grant → preview response), and appears only after the generation-integrity
/// pre-publish gate has authored (Starting/Stopping anywhere, a shared preview template,
/// bounded-read refusal/ambiguity, changed preimages — all fail closed).
/// </summary>
public abstract class LeasedPersonProjector<TOwner, TGeneration> : IRequestContentStoreProjector
    where TOwner : class, IMountOwner
    where TGeneration : class
{
    private readonly string _providerName;
    private readonly string _cmsName;
    private readonly MountOwnerCollectionFactory<TOwner> _mounts;
    private readonly IActingSubjectAccessor _subjects;

    // TryLeaseRead: the extension's own owner-bound read-lease hook (reader-side presence/readiness
    // preconditions before the owner holds the generation lease).
    protected abstract bool TryLeaseRead(TOwner owner, ContentStoreRegistration registration, out MountGenerationLease<TGeneration>? lease);

    protected abstract MountGenerationLeases LeasesOf(TGeneration generation);

    protected abstract Task<ContentStoreRegistration?> ProjectionForAsync(TGeneration generation, PersonFaceBinding binding, ActingSubject person, CancellationToken cancellationToken);

    protected LeasedPersonProjector(
        string providerName,
        string cmsName,
        MountOwnerCollectionFactory<TOwner> mounts,
        IActingSubjectAccessor subjects)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerName);
        ArgumentException.ThrowIfNullOrWhiteSpace(cmsName);
        _providerName = providerName;
        _cmsName = cmsName;
        _mounts = mounts ?? throw new ArgumentNullException(nameof(mounts));
        _subjects = subjects ?? throw new ArgumentNullException(nameof(subjects));
    }

    public bool CanProject(ContentStoreRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registration);
        // The provider name is matched case-insensitively, while the registration duplicate check
        // in AddMountIntegration is ordinal.
        return string.Equals(registration.Store.ProviderName, _providerName, StringComparison.OrdinalIgnoreCase);
    }

    // The overload without an actor projects for the ambient subject.
    public ValueTask<RequestContentStoreProjection> ProjectAsync(
        ContentStoreRegistration registration, CancellationToken cancellationToken = default)
        => ProjectAsync(registration, _subjects.Current, cancellationToken);

    public async ValueTask<RequestContentStoreProjection> ProjectAsync(
        ContentStoreRegistration registration, ActingSubject actor, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(registration);
        ArgumentNullException.ThrowIfNull(actor);
        if (!CanProject(registration))
        {
            // This is reached only when the registration belongs to another provider; the caller
            // should have checked CanProject first.
            throw new ArgumentException($"The registration is not one of the {_cmsName} mounts'.", nameof(registration));
        }

        var collection = await _mounts.GetCollectionAsync(cancellationToken).ConfigureAwait(false);
        // The anonymous delegate is needed because a lambda cannot declare an out parameter
        // without listing its types; registration is captured for the hook.
        if (!collection.TryLease(
                delegate(TOwner owner, out MountGenerationLease<TGeneration>? held) { return TryLeaseRead(owner, registration, out held); },
                out var lease))
        {
            // Even a failed lease attempt may hand back a lease, so it is disposed before the
            // projection is omitted.
            lease?.Dispose();
            return RequestContentStoreProjection.Omit();
        }

        // The leased owner's current generation anchors the projection — and, with the capability
        // answer the request stage asks through IHostAdmission, THE GRANT SURFACE: anonymity
        // is the absence of a bound actor grant; the projection asks only the signed-in Person
        // boundary for the grant the owner's binding mints for that subject (ADR-0035 slice 21).
        var generation = lease?.Generation;
        // Either no generation or no leases set means no projection; the lease is released here so
        // rotation is not held up.
        if (generation is null || LeasesOf(generation) is not { } leases)
        {
            lease?.Dispose();
            return RequestContentStoreProjection.Omit();
        }

        try
        {
            // Only a Person with a non-blank subject id is projected. Any other kind, such as an
            // anonymous subject, gets Omit, and the subject is copied before it reaches the
            // extension.
            var person = actor.Kind == ActingSubjectKind.Person && !string.IsNullOrWhiteSpace(actor.SubjectId)
                ? new ActingSubject(actor.Kind, actor.SubjectId, actor.UserName)
                : null;
            if (person is null)
            {
                lease.Dispose();
                return RequestContentStoreProjection.Omit();
            }

            var projection = await ProjectionForAsync(generation, new PersonFaceBinding(leases.AdmittingPersons), person, cancellationToken).ConfigureAwait(false);
            if (projection is null)
            {
                lease.Dispose();
                return RequestContentStoreProjection.Omit();
            }

            // Clearing the local before returning hands ownership to LeaseLifetime, so the catch
            // below cannot dispose a lease the request now owns.
            var activeLease = lease;
            lease = null;
            return RequestContentStoreProjection.Include(projection, new LeaseLifetime(activeLease));
        }
        catch
        {
            lease?.Dispose();
            throw;
        }
    }

    // The projection's lease disposal handle: no finalizer, no hidden retention — the generation
    // is reachable exactly as long as the request owns the lease (MountOwnership's
    // ADR-0036 DD-3/DD-8 lease inversion, request-scoped).
    private sealed class LeaseLifetime : IAsyncDisposable
    {
        private MountGenerationLease<TGeneration>? _lease;

        public LeaseLifetime(MountGenerationLease<TGeneration> lease) { _lease = lease; }

        public ValueTask DisposeAsync()
        {
            // Decrement the request-held lease once.
            (Interlocked.Exchange(ref _lease, null) as IDisposable)?.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
