using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Ixrovik.Server.Content;
using Ixrovik.Server.Content.EditorItems;
using Ixrovik.Server.ProjectionRetirement;
using Ixrovik.Changes;
using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Editor;
using Ixrovik.Content.Layout;
using Ixrovik.Providers;

namespace Ixrovik.Server.Host;

/// <summary>
/// HostCore's content seams: the contract-store-based implementations of the
/// editor-administration and content-mutation seams, binding them over the
/// contract stores (<see cref="UnavailableMediaEditor"/>, <see cref="UnavailablePublishEditor"/>,
/// <see cref="UnavailableBlobReferenceEvaluator"/>, the no-op
/// <see cref="IContentCacheInvalidator"/>) plus the layout reader/writer over the
/// <see cref="ContentLayoutDispatcher"/> and the editor's content-item I/O.
/// A host-core deployment has no working media, publish or blob-reference
/// editing: those seams report unsupported. Every seam here is replaceable,
/// so a deployment that wants the content-mutation surface supplies real
/// implementations over the contract stores.
/// </summary>
/// <remarks>
/// HOST DEVIATION: content-path/editor kernels omitted; HostCore renders over the contract-backed stores.
/// </remarks>
public static class HostCoreContentSeamComposition
{
    /// <summary>
    /// Composes the content seam defaults — stable registrations, so a
    /// deployment's replacements (real media/publish seams) compose later and win.
    /// </summary>
    public static IServiceCollection AddIxrovikHostCoreContentSeams(this IServiceCollection services)
    {
        // Replace here removes any earlier registration of each seam, so a deployment's real
        // media, publish or blob seams must be registered after this call to take effect.
        ArgumentNullException.ThrowIfNull(services);

        services.Replace(ServiceDescriptor.Singleton<IMediaEditor, UnavailableMediaEditor>());
        services.Replace(ServiceDescriptor.Singleton<IPublishEditor, UnavailablePublishEditor>());
        services.Replace(ServiceDescriptor.Singleton<IBlobReferenceEvaluator, UnavailableBlobReferenceEvaluator>());

        // No kernel cache to prime over the contract stores.
        services.Replace(ServiceDescriptor.Singleton<IContentCacheInvalidator>(NoContentCacheInvalidator.Instance));

        // Layout: the content-store-backed dispatcher serves as both reader and
        // writer. TryAdd: a dispatcher registered earlier by a deployment wins.
        services.TryAddSingleton(sp => new ContentLayoutDispatcher(sp.GetRequiredService<IContentStoreRegistry>()));
        // Both layout interfaces forward to the one dispatcher singleton, so a read and a write in
        // the same process see the same instance and its state.
        services.Replace(ServiceDescriptor.Singleton<ILayoutReader>(sp => sp.GetRequiredService<ContentLayoutDispatcher>()));
        services.Replace(ServiceDescriptor.Singleton<ILayoutWriter>(sp => sp.GetRequiredService<ContentLayoutDispatcher>()));

        // The editor's content-item I/O over the content-store contracts:
        // reference resolution, image field assignments and edit sources, and
        // the item facts and policy behind the editor chrome.
        services.Replace(ServiceDescriptor.Singleton<IEditorReferenceResolver>(
            sp => new StoreEditorReferenceResolver(sp.GetRequiredService<IContentStores>())));

        // Transient with GetService for the stores: a missing IContentStores reaches the reader as
        // null and does not fail resolution, while IPageItemLookup is required.
        services.Replace(ServiceDescriptor.Transient<IImageFieldAssignmentReader>(
            sp => new ContractImageFieldAssignmentReader(sp.GetService<IContentStores>(), sp.GetRequiredService<IPageItemLookup>())));

        // Transient, so each resolution builds a fresh reader; the stores and the agent document
        // repository are optional, while the guard and the trace log are required.
        services.Replace(ServiceDescriptor.Transient<IImageEditSourceReader>(
            sp => new ContractImageEditSourceReader(sp.GetService<IContentStores>(), sp.GetRequiredService<Ixrovik.Ai.Functions.ISchemaRestrictionGuard>(), sp.GetRequiredService<ITraceLog>(), sp.GetService<Ixrovik.Services.IAgentDocumentRepository>())));

        // TryAdd keeps a ContractEditorItemFactsSource registered earlier; both interface
        // registrations below forward to whichever concrete instance wins.
        services.TryAddSingleton(sp => new ContractEditorItemFactsSource(
            Ixrovik.Content.PersonReadRoute.ScopeAware(sp.GetRequiredService<IContentStores>()),
            sp.GetRequiredService<IEditorItemPolicy>(),
            sp.GetServices<IItemPropertyProvider>(),
            sp.GetRequiredService<ITraceLog>(),
            extensions: sp.GetService<IContentExtensions>()));
        services.Replace(ServiceDescriptor.Singleton<IEditorItemFactsSource>(sp => sp.GetRequiredService<ContractEditorItemFactsSource>()));
        // IEditorItemSource forwards to IEditorItemFactsSource and not to the concrete type, so
        // replacing the facts source also changes the item source.
        services.Replace(ServiceDescriptor.Singleton<IEditorItemSource>(sp => sp.GetRequiredService<IEditorItemFactsSource>()));

        // The facts source above requires IEditorItemPolicy; this registration supplies it, and
        // registration order does not matter because the lambdas run at first resolution.
        services.Replace(ServiceDescriptor.Singleton<IEditorItemPolicy>(
            sp => new ContractEditorItemPolicy(
                Ixrovik.Content.PersonReadRoute.ScopeAware(sp.GetRequiredService<IContentStores>()),
                sp.GetRequiredService<IContentStoreRegistry>().Find,
                components: sp.GetService<ComponentsProviderFactory>(),
                extensions: sp.GetService<IContentExtensions>())));

        return services;
    }
}
