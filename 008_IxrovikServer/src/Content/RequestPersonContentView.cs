using System.Diagnostics.CodeAnalysis;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.ComponentProviders;
using Ixrovik.Extensions.Attribution;
using Ixrovik.Extensions.Presentation;
using Ixrovik.Providers;

namespace Ixrovik.Server.Content;

/// <summary>See <see cref="IPersonContentViewFactory"/>.</summary>
internal sealed class RequestPersonContentViewFactory(
    IRequestContentViewFactory views,
    Ixrovik.Content.Contracts.IContentStores stores,
    IContentStoreRegistry catalog) : IPersonContentViewFactory
{
    private readonly IRequestContentViewFactory _views = views ?? throw new ArgumentNullException(nameof(views));
    private readonly Ixrovik.Content.Contracts.IContentStores _stores = stores ?? throw new ArgumentNullException(nameof(stores));
    private readonly IContentStoreRegistry _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));

    public async Task<PersonContentView> OpenAsync(ActingSubject person, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(person);
        // Only a person subject with a non-blank id may open a view; services and anonymous
        // subjects throw.
        if (person.Kind != ActingSubjectKind.Person || string.IsNullOrWhiteSpace(person.SubjectId))
        {
            throw new ArgumentException("A person view is opened for a verified person only.", nameof(person));
        }

        // The view captures its OWN copy of the person.
        var captured = new ActingSubject(person.Kind, person.SubjectId, person.UserName);
        var operation = await RequestContentReadOperation.OpenAsync(_views, captured, _stores, subject: null, cancellationToken).ConfigureAwait(false);
        return new View(captured, operation, _catalog);
    }

    private sealed class View(ActingSubject person, RequestContentReadOperation operation, IContentStoreRegistry catalog) : PersonContentView
    {
        public override ActingSubject Person => person;

        public override PersonStoreFaces? FacesOf(string storeId)
        {
            var held = string.IsNullOrWhiteSpace(storeId) ? null : operation.HeldRegistration(storeId);

            // Only a registration held by this operation, never the shared
            // catalogue's own registration for the store.
            if (held is null || ReferenceEquals(held, catalog.Find(storeId)))
            {
                return null;
            }

            return RequestProjections.FacesOf(held);
        }

        /// <summary>
        /// Disposing the view disposes the operation it opened, and with it the held registrations.
        /// </summary>
        public override ValueTask DisposeAsync() => operation.DisposeAsync();
    }
}

/// <summary>
/// Request-materialized provenance/writes resolution from a held per-store
/// <see cref="ContentStoreRegistration"/>, for the person facet only: the
/// registration's own capabilities and extensions, never a shared registry.
///
/// Capability reads that throw are treated as failures: each method returns
/// its fail-closed answer instead (cancellation still propagates).
/// </summary>
internal static class RequestProjections
{
    /// <summary>
    /// The registration's own
    /// <see cref="Ixrovik.Extensions.Attribution.IRequestProjectionProvenanceExtension"/>,
    /// when it declares one that matches this very registration.
    /// </summary>
    internal static IRequestProjectionProvenanceExtension? ProvenanceOf(ContentStoreRegistration? registration)
    {
        if (registration is null)
        {
            return null;
        }

        try
        {
            return registration.GetCapability<IRequestProjectionProvenanceExtension>() is { } provenance
                && provenance.MatchesRegistration(registration)
                ? provenance
                : null;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Fail-closed: a registration needs proof when it declares an
    /// <see cref="IRequestProjectionProvenanceExtension"/>, when its capability
    /// path throws, or otherwise when <see cref="ReadsAsPerson"/> says so.
    /// </summary>
    internal static bool RequiresProof(ContentStoreRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registration);
        bool present;
        try
        {
            present = registration.GetCapability<IRequestProjectionProvenanceExtension>() is not null;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // A capability read that throws counts as needing proof.
            return true;
        }

        // A declared provenance extension always requires proof, whatever ReadsAsPerson says.
        return present || ReadsAsPerson(registration);
    }

    /// <summary>
    /// The registration's writes <see cref="ContentBackend"/>, through the ONE
    /// <see cref="WritesExtensionOf"/> doorway; <c>null</c> when absent or
    /// unreadable.
    /// </summary>
    internal static ContentBackend? WritesOf(ContentStoreRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registration);
        try
        {
            return WritesExtensionOf(registration)?.Writes;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// The person view's faces of one registration: its own browse, types,
    /// media, validation, writes backend, component providers and access.
    /// </summary>
    internal static PersonStoreFaces? FacesOf(ContentStoreRegistration own)
    {
        ArgumentNullException.ThrowIfNull(own);

        // A read-only store has no writes doorway, so its writes face is null and components use
        // its own composition.
        var writes = WritesExtensionOf(own);
        // These capability reads sit outside any catch, so a throwing capability fails the whole
        // FacesOf call. Only components and access fall back to null.
        var browse = own.GetCapability<IContentBrowse>();
        return new PersonStoreFaces(
            browse,
            own.GetCapability<IContentTypes>(),
            own.GetCapability<IContentMedia>(),
            own.GetCapability<IContentValidation>(),
            writes?.Writes,
            own,
            ComponentsOf(own, writes, browse),
            AccessOf(own));
    }

    /// <summary>
    /// The registration's OWN <see cref="IContentAccess"/> capability, or
    /// <c>null</c> when absent or unreadable.
    /// </summary>
    internal static IContentAccess? AccessOf(ContentStoreRegistration own)
    {
        ArgumentNullException.ThrowIfNull(own);
        try
        {
            return own.GetCapability<IContentAccess>();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// A view's own composition component-provider factory over this
    /// registration, with its thumbnail-address extension as the image seam:
    /// the registration's own composition capabilities when it has no writes
    /// backend, else the writes backend's composition.
    /// </summary>
    private static IReferenceComponentProviderFactory? ComponentsOf(
        ContentStoreRegistration own,
        IProjectionWritesExtension? writes,
        IContentBrowse? browse)
    {
        try
        {
            var images = own.GetCapability<IThumbnailAddressExtension>();
            if (writes is null)
            {
                // No writes: THIS registration's own composition surface.
                return CompositionComponentProviderFactory.Over(ComposedStore.Of(
                    own.Store.Id,
                    own,
                    own.GetCapability<IContentComposition>(),
                    browse,
                    own.GetCapability<IEditableContent>(),
                    own.GetCapability<IContentBackendDeclaration>()?.PageLayouts,
                    images));
            }

            var backend = writes.Writes;
            return CompositionComponentProviderFactory.Over(ComposedStore.Of(
                own.Store.Id,
                own,
                backend.Composition,
                browse ?? backend.Browse,
                backend.Editable,
                ComposedStore.PageLayoutsOf(backend),
                images));
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// <b>Presence resolves to the declared writes doorway. It is NOT a
    /// request to write.</b>
    /// </summary>
    private static IProjectionWritesExtension? WritesExtensionOf(
        ContentStoreRegistration registration)
    {
        // Read-only stores carry NO doorway, whatever an extension declares.
        if (!registration.Store.CanWrite)
        {
            return null;
        }

        try
        {
            return registration.GetCapability<IProjectionWritesExtension>();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// The registration's own <see cref="IReadAttributionExtension.ReadsAsPerson"/>
    /// verdict, <c>false</c> when the extension is absent. A declaration that
    /// can no longer be read fails CLOSED — <c>true</c>.
    /// </summary>
    internal static bool ReadsAsPerson(ContentStoreRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registration);

        try
        {
            // An absent extension means false; a throw means true, which fails closed.
            return registration.GetCapability<IReadAttributionExtension>()?.ReadsAsPerson ?? false;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return true;
        }
    }
}
