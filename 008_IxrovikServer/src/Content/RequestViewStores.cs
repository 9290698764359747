using System.Collections.Generic;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using IxrovikContentStore = Ixrovik.Content.ContentStore;

namespace Ixrovik.Server.Content;

/// <summary>
/// A content stores view for one captured person's read: every backend it
/// resolves is routed through <see cref="PersonReadRoute"/> against that
/// person. The registered per-request stores are wrapped but not copied —
/// their subject scoping already rides on the registered backends beneath —
/// and the issuers named here must be the backends the exact-mount stores
/// resolve (the same instances), so issued references keep resolving to the
/// routed ones.
/// </summary>
internal sealed class RequestViewStores : IContentStores
{
    private readonly IContentStores _registered;
    private readonly Func<string, Providers.ContentStoreRegistration> _findRegistration;
    private readonly ActingSubject _person;

    /// <summary>
    /// This is only built through Over, which has already proven the subject is an authenticated
    /// user with a non-blank id.
    /// </summary>
    private RequestViewStores(
        IContentStores registered,
        Func<string, Providers.ContentStoreRegistration> findRegistration,
        ActingSubject person)
    {
        _registered = registered;
        _findRegistration = findRegistration;
        _person = person;
    }

    /// <summary>
    /// Wraps an exact-mount stores view in its captured person's view; with
    /// no authenticated subject the registered stores are returned as-is.
    /// </summary>
    internal static IContentStores Over(
        IContentStores registered,
        Func<string, Providers.ContentStoreRegistration> findRegistration,
        ActingSubject subject)
    {
        ArgumentNullException.ThrowIfNull(registered);
        ArgumentNullException.ThrowIfNull(findRegistration);

        // Anonymous, non-user or id-less subjects get no wrapper, so their reads see the
        // registered backends unrouted.
        if (subject is null
            || subject.Kind != ActingSubjectKind.Person
            || string.IsNullOrWhiteSpace(subject.SubjectId))
        {
            return registered;
        }

        // The subject is copied into a fresh instance, so this view holds its own person and does
        // not share the caller's reference.
        return new RequestViewStores(registered, findRegistration, new ActingSubject(subject.Kind, subject.SubjectId, subject.UserName));
    }

    /// <inheritdoc />
    public IReadOnlyList<IxrovikContentStore> Stores => _registered.Stores;

    /// <inheritdoc />
    public StoreOperationCapabilities CapabilitiesOf(string storeId)
        => _registered.CapabilitiesOf(storeId);

    /// <inheritdoc />
    public ContentBackend? Resolve(ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // All three lookups (by reference, by store id, by issuer) go through Route, so no
        // resolution path hands out an unrouted backend.
        return Route(_registered.Resolve(reference));
    }

    /// <inheritdoc />
    public ContentBackend? Resolve(string storeId) => Route(_registered.Resolve(storeId));

    /// <inheritdoc />
    public IxrovikContentStore? StoreNamed(string name) => _registered.StoreNamed(name);

    /// <inheritdoc />
    public ContentBackend? FindIssuer(string backendId) => Route(_registered.FindIssuer(backendId));

    /// <inheritdoc />
    public ContentStoreRegistrationToken RegistrationOf(string storeId)
        => _registered.RegistrationOf(storeId);

    /// <inheritdoc />
    public IContentChanges? ChangesOf(string storeId) => _registered.ChangesOf(storeId);

    /// <inheritdoc />
    public event Action? StoresChanged
    {
        // The event is forwarded rather than re-raised, so subscribers attach to the registered
        // stores and still hear changes after this view is gone.
        add => _registered.StoresChanged += value;
        remove => _registered.StoresChanged -= value;
    }

    /// <summary>
    /// Routes a registered backend through its store's restriction for this
    /// view's person; stores without a restriction answer with the
    /// registered backend unwrapped.
    /// </summary>
    private ContentBackend? Route(ContentBackend? registered)
    {
        if (registered is null)
        {
            return null;
        }

        var registration = _findRegistration(registered.StoreId);
        // A missing registration returns the backend unwrapped, the same as a store with no
        // restriction.
        if (registration is null || !RequestProjections.RequiresProof(registration))
        {
            return registered;
        }

        var provenance = RequestProjections.ProvenanceOf(registration);
        // Faces are read only when provenance is present. Otherwise ForPerson receives null faces.
        var faces = provenance is null ? null : RequestProjections.FacesOf(registration);
        return faces is null ? null : PersonReadRoute.Compose(registered, faces, _person, PersonReadRoute.ProjectionWriteRefusal(registered.StoreId, _person));
    }
}
