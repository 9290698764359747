using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.ComponentProviders;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;
using Ixrovik.Extensions.Attribution;

namespace Ixrovik.Content;

/// <summary>
/// Routes content reads through the acting person's <see cref="PersonReadScope"/> where a
/// store is read as a person (<see cref="IReadAttributionExtension.ReadsAsPerson"/>): such a
/// store answers from the person's own view, or refuses with the store's own words; every other
/// store answers from its registered backend unchanged.
/// </summary>
public static class PersonReadRoute
{
    /// <summary>The scope the current flow reads in; null outside any.</summary>
    private static readonly AsyncLocal<PersonReadScope?> Ambient = new();

    /// <summary>The person a detached worker serves, captured on the request that started it.</summary>
    private static readonly AsyncLocal<ActingSubject?> Captured = new();

    private static readonly LocatedOnce<IContentExtensions> ExtensionRegistry = new();

    private static readonly LocatedOnce<IPersonContentViewFactory> Views = new();

    /// <summary>The content extensions the route asks a store's read attribution of.</summary>
    public static IContentExtensions Extensions { get => ExtensionRegistry.Value; set => ExtensionRegistry.Value = value; }

    /// <summary>The scope the current flow reads in, or null outside any (or once it is released).</summary>
    public static PersonReadScope? Current
    {
        get
        {
            PersonReadScope? scope = Ambient.Value;
            return scope is { IsReleased: false } ? scope : null;
        }
    }

    /// <summary>Enters <paramref name="scope"/> for the current flow until the returned handle is
    /// disposed, holding one lease on it meanwhile. A scope already released is not entered.</summary>
    internal static IDisposable Enter(PersonReadScope scope)
    {
        if (scope is null) throw new ArgumentNullException(nameof(scope));
        if (!scope.TryLease()) return new Entered(null, null, false);

        PersonReadScope? previous = Ambient.Value;
        Ambient.Value = scope;
        return new Entered(scope, previous, true);
    }

    /// <summary>Whether the store is read as a person rather than as its owner.</summary>
    public static bool ReadsAsPerson(string? storeId)
    {
        if (string.IsNullOrWhiteSpace(storeId)) return false;
        try
        {
            return Extensions?.Of<IReadAttributionExtension>(storeId!)?.ReadsAsPerson ?? false;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>The store's extension of kind <typeparamref name="T"/> from
    /// <paramref name="extensions"/>, or from <see cref="Extensions"/> when none is given.</summary>
    public static T? ExtensionFor<T>(IContentExtensions? extensions, string? storeId) where T : class, IContentExtension
    {
        if (string.IsNullOrWhiteSpace(storeId)) return null;
        return (extensions ?? Extensions)?.Of<T>(storeId!);
    }

    /// <summary>Why <paramref name="person"/> may not read the store, in the store's own words;
    /// null where the store is not read as a person or admits them.</summary>
    public static string? StoreRefusalFor(string? storeId, ActingSubject? person)
    {
        if (string.IsNullOrWhiteSpace(storeId)) return null;
        IReadAttributionExtension? attribution = ExtensionFor<IReadAttributionExtension>(null, storeId);
        if (attribution is null || !attribution.ReadsAsPerson) return null;
        if (person is null)
            return "The content store '" + storeId + "' is read only in a person's own view, and no person is acting.";
        return attribution.ReadRefusalFor(person);
    }

    /// <summary>Whether the store stands in <paramref name="person"/>'s view: every store not read
    /// as a person does, a store read as a person where it admits them.</summary>
    public static bool InView(IContentStores? stores, string? storeId, ActingSubject? person)
    {
        if (string.IsNullOrWhiteSpace(storeId)) return false;
        return !ReadsAsPerson(storeId) || StoreRefusalFor(storeId, person) is null;
    }

    /// <summary>The person the current flow serves: the scope's person, else the one captured
    /// for a detached worker.</summary>
    public static ActingSubject? ServingPerson() => Current?.Person ?? Captured.Value;

    /// <summary>Records, for the current (detached) flow, the person captured on the request
    /// that started it.</summary>
    public static void CaptureServingPerson(ActingSubject? person) => Captured.Value = person;

    /// <summary>The refusals the current scope declared for the named stores; empty outside a scope.</summary>
    public static IReadOnlyList<string> RefusalsConcerning(IEnumerable<string>? storeIds)
    {
        PersonReadScope? scope = Current;
        if (scope is null) return Array.Empty<string>();
        var named = new HashSet<string>(storeIds ?? Array.Empty<string>(), StringComparer.Ordinal);
        return scope.RefusalsOf(named.Contains);
    }

    /// <summary>Whether a store read as a person takes its components from the person's view;
    /// then <paramref name="routed"/> is that view's factory (null where it has none).</summary>
    public static bool ComponentsFor(string? storeId, out IReferenceComponentProviderFactory? routed)
    {
        routed = null;
        PersonReadScope? scope = Current;
        if (scope is null || !ReadsAsPerson(storeId)) return false;
        routed = scope.FacesOf(storeId!)?.Components;
        return true;
    }

    /// <summary>The registry as the current scope reads it; the registry itself outside a scope.</summary>
    public static IContentStores InScope(IContentStores registry)
    {
        PersonReadScope? scope = Current;
        if (registry is null || scope is null) return registry!;
        return new Routed(Registered(registry), scope);
    }

    /// <summary>The registry read through whichever scope is current at each read, for a
    /// holder that outlives one request.</summary>
    public static IContentStores ScopeAware(IContentStores? registry)
    {
        return registry is null ? null! : new Routed(Registered(registry), null);
    }

    /// <summary>The registry read through the person read route.</summary>
    public static IContentStores Over(IContentStores registry) => ScopeAware(registry);

    /// <summary>The registered registry under a routed one.</summary>
    public static IContentStores Registered(IContentStores registry)
    {
        return registry is Routed routed ? routed.Registered : registry;
    }

    /// <summary>The backend of one store as the current scope reads it; null where the store is
    /// unknown, refused or outside the person's view.</summary>
    public static ContentBackend? Resolve(IContentStores? registry, string? storeId)
    {
        if (registry is null || string.IsNullOrWhiteSpace(storeId)) return null;
        return InScope(registry).Resolve(storeId!);
    }

    /// <summary>The browse face a prefetch of the store reads through.</summary>
    public static IContentBrowse? BrowseForPrefetch(IContentStores? registry, string? storeId)
    {
        try
        {
            return Resolve(registry, storeId)?.Browse;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>Runs <paramref name="call"/> reading as <paramref name="person"/>: inside the
    /// current scope when it reads as the same person, otherwise in a scope of its own.
    /// <paramref name="refused"/> hears the refusals that concern the call's answers.</summary>
    public static async Task<T> RunAsync<T>(ActingSubject? person, IContentStores? registry, Func<Task<T>> call,
        Action<IReadOnlyList<string>>? refused = null, CancellationToken cancellationToken = default)
    {
        if (call is null) throw new ArgumentNullException(nameof(call));
        PersonReadScope? scope = Current;
        if (scope is null || !Equals(scope.Person, person))
            return await RunInOwnScopeAsync(person, registry, call, refused, cancellationToken).ConfigureAwait(false);

        T result = await call().ConfigureAwait(false);
        refused?.Invoke(scope.NamedRefusals);
        return result;
    }

    /// <summary>Runs <paramref name="call"/> in a scope of its own reading as
    /// <paramref name="person"/>, closed when the call ends. <paramref name="refused"/> hears
    /// the refusals that concern the call's answers.</summary>
    public static async Task<T> RunInOwnScopeAsync<T>(ActingSubject? person, IContentStores? registry, Func<Task<T>> call,
        Action<IReadOnlyList<string>>? refused = null, CancellationToken cancellationToken = default)
    {
        if (call is null) throw new ArgumentNullException(nameof(call));
        PersonReadScope scope = await OpenAsync(person, cancellationToken).ConfigureAwait(false);
        try
        {
            using (Enter(scope))
            {
                T result = await call().ConfigureAwait(false);
                refused?.Invoke(scope.NamedRefusals);
                return result;
            }
        }
        finally
        {
            await scope.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Opens the person's view where one is configured; a view that fails to open
    /// leaves the scope without one and says why.</summary>
    private static async Task<PersonReadScope> OpenAsync(ActingSubject? person, CancellationToken cancellationToken)
    {
        IPersonContentViewFactory? views = Views.Value;
        if (person is null || views is null)
            return new PersonReadScope(person ?? ActingSubject.Unknown, null, null, false);

        try
        {
            PersonContentView view = await views.OpenAsync(person, cancellationToken).ConfigureAwait(false);
            return new PersonReadScope(person, view, null, view is not null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return new PersonReadScope(person, null, "The person's own view could not be opened: " + exception.Message, false);
        }
    }

    /// <summary>Why a write to a store read as a person is refused.</summary>
    internal static string ProjectionWriteRefusal(string storeId, ActingSubject person)
    {
        return "The content store '" + storeId + "' is read in "
            + (string.IsNullOrWhiteSpace(person?.UserName) ? "a person's" : person!.UserName + "'s")
            + " own view; changes to it are not made from that view.";
    }

    /// <summary>One store's backend as the person reads it: the person's read faces, access
    /// where the view gives one, and every write either the view's own write backend or refused
    /// with <paramref name="refusal"/>.</summary>
    internal static ContentBackend Compose(ContentBackend registered, PersonStoreFaces faces, ActingSubject person, string refusal)
    {
        if (registered is null) throw new ArgumentNullException(nameof(registered));
        if (faces is null) throw new ArgumentNullException(nameof(faces));

        ContentBackend? writes = faces.Writes;
        var refused = writes is null ? new PersonWritesRefused(registered, refusal) : null;
        return new ContentBackend(
            registered.BackendId,
            registered.StoreId,
            registered.Capabilities,
            writes?.Editable ?? refused!,
            faces.Access ?? registered.Access,
            writes is null ? refused : writes.Undo,
            writes is null ? refused : writes.Publishing,
            writes is null ? refused : writes.Composition,
            faces.Browse,
            faces.Types,
            writes is null ? refused : writes.Mutations,
            registered.DefaultLocale,
            registered.Locales,
            registered.NativeName,
            registered.Versioning,
            writes is null ? refused : writes.Export,
            faces.Media,
            registered.ChangesCoverLocalWrites,
            faces.Validation,
            registered.ListingReach,
            registered.PageLayouts,
            registered.ChildOrder);
    }

    /// <summary>Leaves a scope entered by <see cref="Enter"/>: restores the scope around it and
    /// releases the lease it held.</summary>
    private sealed class Entered : IDisposable
    {
        private readonly PersonReadScope? _scope;
        private readonly PersonReadScope? _previous;
        private int _open;

        internal Entered(PersonReadScope? scope, PersonReadScope? previous, bool open)
        {
            _scope = scope;
            _previous = previous;
            _open = open ? 1 : 0;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _open, 0) == 0) return;
            Ambient.Value = _previous;
            // The lease is the entry's own; the view closes only with the last lease.
            _scope!.ReleaseLeaseAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    /// <summary>A registry whose stores read as a person answer through a scope: the one it was
    /// made in, or (when made scope-aware) whichever is current at each read.</summary>
    private sealed class Routed : IContentStores
    {
        private readonly PersonReadScope? _scope;

        internal Routed(IContentStores registered, PersonReadScope? scope)
        {
            Registered = registered;
            _scope = scope;
        }

        internal IContentStores Registered { get; }

        public IReadOnlyList<ContentStore> Stores => Registered.Stores;

        public StoreOperationCapabilities CapabilitiesOf(string storeId) => Registered.CapabilitiesOf(storeId);

        public ContentBackend Resolve(ContentRef reference) => Route(Registered.Resolve(reference))!;

        public ContentBackend Resolve(string storeId) => Route(Registered.Resolve(storeId))!;

        public ContentStore StoreNamed(string name) => Registered.StoreNamed(name);

        public ContentBackend? FindIssuer(string backendId) => Route(Registered.FindIssuer(backendId));

        public event Action StoresChanged
        {
            add => Registered.StoresChanged += value;
            remove => Registered.StoresChanged -= value;
        }

        public ContentStoreRegistrationToken RegistrationOf(string storeId) => Registered.RegistrationOf(storeId);

        public IContentChanges ChangesOf(string storeId) => Registered.ChangesOf(storeId);

        /// <summary>A store not read as a person answers as registered; one read as a person
        /// answers the person's own backend, or null with the refusal recorded on the scope.</summary>
        private ContentBackend? Route(ContentBackend? registered)
        {
            PersonReadScope? scope = _scope is { IsReleased: false } ? _scope : Current;
            if (registered is null || scope is null || !ReadsAsPerson(registered.StoreId)) return registered;

            string storeId = registered.StoreId;
            string? refusal = StoreRefusalFor(storeId, scope.Person);
            if (refusal is not null)
            {
                scope.Refuse(storeId, refusal);
                return null;
            }

            ContentBackend? own = scope.OwnBackendOf(registered);
            if (own is null)
            {
                scope.Refuse(storeId, scope.Unavailable
                    ?? "The content store '" + storeId + "' is read only in a person's own view, and this request has none.");
                return null;
            }

            scope.AnswersFrom(new[] { storeId });
            return own;
        }
    }
}
