using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Attribution;
using Ixrovik.Providers;

namespace Ixrovik.Integrations.Kit;

/// <summary>
/// Builds a federated mount's <see cref="ContentStoreRegistration"/> from its store and faces.
/// </summary>
public static class ProjectionRegistrations
{
    /// <summary>
    /// The mount's store with its writability set to <paramref name="writes"/> and
    /// <see cref="ContentStore.IsDefaultEditable"/> always off.
    /// </summary>
    public static ContentStore StoreOf(ContentStore mountStore, bool writes)
    {
        ArgumentNullException.ThrowIfNull(mountStore);
        // The store's id, name and provider are kept; a mount is never the default store for editing.
        return new(mountStore.Id, mountStore.Name, mountStore.ProviderName, writes, isDefaultEditable: false);
    }

    /// <summary>The faces' published extensions over their (optionally decorated) backend.</summary>
    public static IReadOnlyList<object> Published(
        StoreFaces faces,
        Func<ContentBackend, ContentBackend>? decorate = null,
        Func<IReadOnlyList<object>, IReadOnlyList<object>>? bindExtensions = null)
    {
        ArgumentNullException.ThrowIfNull(faces);
        return faces.Published(faces.Backend(decorate), bindExtensions);
    }

    /// <summary>
    /// The mount's registration: <paramref name="compose"/> builds the faces over the
    /// rewritten store with <paramref name="provenance"/> as its one extra value; the
    /// registration carries the faces' published extensions, then the authoring extension
    /// when <paramref name="authoring"/> is given, then <see cref="ProjectionWrites"/> when
    /// the mount writes. The provenance is bound to the registration before it is returned.
    /// </summary>
    public static ContentStoreRegistration Build(
        ContentStore mountStore,
        bool writes,
        BoundProjectionProvenance provenance,
        Func<ContentStore, IReadOnlyList<object>, StoreFaces> compose,
        IProjectionAuthoringGate? authoring = null,
        Func<ContentBackend, ContentBackend>? decorate = null,
        Func<IReadOnlyList<object>, IReadOnlyList<object>>? bindExtensions = null)
    {
        ArgumentNullException.ThrowIfNull(provenance);
        ArgumentNullException.ThrowIfNull(compose);

        var store = StoreOf(mountStore, writes);
        // The faces are built over the rewritten store so their backend sees the mount's
        // writability.
        var faces = compose(store, [provenance]);
        // One backend is shared by the published extensions and the writes extension so both go
        // through the same decoration.
        var backend = faces.Backend(decorate);
        List<object> pair = [.. faces.Published(backend, bindExtensions)];
        if (authoring is not null)
        {
            pair.Add(new ProjectionAuthoringExtension(provenance, authoring));
        }

        if (writes)
        {
            pair.Add(new ProjectionWrites(backend));
        }

        var registration = new ContentStoreRegistration(store, pair);
        // Binding comes last so the provenance's registration already holds every extension when
        // the authoring extension starts answering.
        provenance.Bind(registration);
        return registration;
    }
}
