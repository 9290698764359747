using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Providers;

namespace Ixrovik.Integrations.Kit;

/// <summary>
/// One mounted store's faces as the kit composes them: the store handle, each contract face the integration built,
/// its change feed and the extensions it commits to. A face the store has no spelling for is null, and the backend
/// and registration built from the faces leave that contract out.
/// </summary>
/// <param name="Store">The store every face serves.</param>
/// <param name="Editable">The editable face; it also declares the backend (its id, capabilities and locales).</param>
/// <param name="Access">The structural read face.</param>
/// <param name="Extensions">The integration's extensions, published after the faces.</param>
/// <param name="Changes">The store's one change feed.</param>
public sealed record StoreFaces(
    ContentStore Store,
    IEditableContent Editable,
    IContentAccess Access,
    IReadOnlyList<object> Extensions,
    ContentChangeFeed Changes,
    IContentBrowse? Browse = null,
    IContentTypes? Types = null,
    IContentUndo? Undo = null,
    IContentComposition? Composition = null,
    IContentMutations? Mutations = null,
    IContentPublishing? Publishing = null,
    IContentMedia? Media = null,
    IContentExport? Export = null)
{
    /// <summary>The backend the faces compose, passed through <paramref name="decorate"/> when given.</summary>
    public ContentBackend Backend(Func<ContentBackend, ContentBackend>? decorate = null)
    {
        var backend = ContentBackend.FromFaces(Store.Id, Editable, Access, Undo, Publishing, Composition, Browse, Types, Mutations, Export, Media);
        return decorate is null ? backend : decorate(backend);
    }

    /// <summary>
    /// The services <paramref name="backend"/> publishes: each face it carries, the change feed, then the
    /// extensions, bound through <paramref name="bindExtensions"/> when given.
    /// </summary>
    public IReadOnlyList<object> Published(ContentBackend backend, Func<IReadOnlyList<object>, IReadOnlyList<object>>? bindExtensions = null)
    {
        ArgumentNullException.ThrowIfNull(backend);
        var services = new List<object> { backend.Editable, backend.Access };
        if (backend.Undo is not null) services.Add(backend.Undo);
        if (backend.Publishing is not null) services.Add(backend.Publishing);
        if (backend.Browse is not null) services.Add(backend.Browse);
        if (backend.Composition is not null) services.Add(backend.Composition);
        if (backend.Types is not null) services.Add(backend.Types);
        if (backend.Mutations is not null) services.Add(backend.Mutations);
        if (backend.Export is not null) services.Add(backend.Export);
        if (backend.Media is not null) services.Add(backend.Media);
        if (backend.Validation is not null) services.Add(backend.Validation);
        // The change feed always rides the services: one feed per store.
        services.Add(Changes);
        services.AddRange(bindExtensions is null ? Extensions : bindExtensions(Extensions));
        return services;
    }

    /// <summary>The services of the undecorated backend.</summary>
    public IReadOnlyList<object> Services => Published(Backend());

    /// <summary>The registration the store contributes: its handle and its services.</summary>
    public ContentStoreRegistration Registration() => new(Store, Services);

    /// <summary>
    /// A registration of the faces themselves, the change feed and the extensions, with no backend
    /// composed: the editable face describes its capabilities from it, since the backend asks the
    /// editable face for them.
    /// </summary>
    public ContentStoreRegistration FacesRegistration() =>
        new(Store, new object?[] { Editable, Access, Undo, Publishing, Browse, Composition, Types, Mutations, Export, Media, Changes }.OfType<object>().Concat(Extensions));
}
