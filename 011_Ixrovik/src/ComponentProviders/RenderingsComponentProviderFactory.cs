/*
 * Decides whether a page can be served by the rendering-based component provider, and builds that
 * provider. One constructor takes an optional layout reader and store registry, falling back to
 * the global service provider for the registry and to a dispatcher over it for layouts. The other
 * requires a registration lookup, a layout reader, extensions, settings and a site resolver.
 * CanHandle accepts a page only when it can be read, its store exposes a layout reader and its
 * presentation has a layout.
 */
using Ixrovik;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Layout;
using Ixrovik.Providers;
using System;

namespace Ixrovik.ComponentProviders
{
    /// <summary>
    /// Creates providers for pages that have presentation details
    /// </summary>
    public class RenderingsComponentProviderFactory : IReferenceComponentProviderFactory
    {
        private readonly ITraceLog _traceLog;
        private readonly ILayoutReader? _layouts;
        private readonly IContentStoreRegistry? _stores;
        private readonly Func<string, ContentStoreRegistration?>? _findRegistration;
        private readonly IContentExtensions? _extensions;
        private readonly IxrovikSettings? _settings;
        private readonly Func<ContentItemDescriptor, Sites.SiteDescriptor>? _site;

        public RenderingsComponentProviderFactory(ITraceLog traceLog, ILayoutReader? layouts = null, IContentStoreRegistry? stores = null)
        {
            _traceLog = traceLog;
            // The registry comes from the global service provider when none is passed; both may be
            // absent.
            _stores = stores ?? Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider?.GetService(typeof(IContentStoreRegistry)) as IContentStoreRegistry;
            // A dispatcher is built only when a registry exists; otherwise there is no layout
            // reader.
            _layouts = layouts ?? (_stores != null ? new Ixrovik.Providers.ContentLayoutDispatcher(_stores) : null);
        }

        /// <summary>
        /// Every dependency is required here; none falls back to global services.
        /// </summary>
        public RenderingsComponentProviderFactory(ITraceLog traceLog, Func<string, ContentStoreRegistration?> findRegistration, ILayoutReader layouts, IContentExtensions extensions, IxrovikSettings settings, Func<ContentItemDescriptor, Sites.SiteDescriptor> site)
        {
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
            _findRegistration = findRegistration ?? throw new ArgumentNullException(nameof(findRegistration));
            _layouts = layouts ?? throw new ArgumentNullException(nameof(layouts));
            _extensions = extensions ?? throw new ArgumentNullException(nameof(extensions));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _site = site ?? throw new ArgumentNullException(nameof(site));
        }

        /// <summary>
        /// The lookup function is tried first, then the registry; with neither, the result is null.
        /// </summary>
        private ContentStoreRegistration? Find(string storeId) => _findRegistration?.Invoke(storeId) ?? _stores?.Find(storeId);

        private ContentItemDescriptor? ReadPage(ContentItemReference? reference)
        {
            if (reference == null) return null;
            // With a lookup function the reference's store id is used as is; otherwise it is
            // mapped from the store id and database name.
            var store = _findRegistration != null ? reference.StoreId : ContractComponentReads.StoreOf(reference.StoreId, reference.DatabaseName, null);
            // A version of zero or less is passed as null.
            return ContractComponentReads.Describe(store!, reference.Id, reference.Language, reference.Version > 0 ? reference.Version : null);
        }

        public bool CanHandle(ContentItemReference pageItemReference)
        {
            var item = ReadPage(pageItemReference);
            if (item?.StoreId == null) return false;
            if (Find(item.StoreId)?.GetCapability<ILayoutReader>() == null) return false;
            return ContractComponentReads.PresentationOf(item)?.HasLayout ?? false;
        }

        public IComponentsProvider CreateProvider(ContentItemReference pageItemReference)
        {
            var page = ReadPage(pageItemReference);
            var registration = page == null ? null : Find(page.StoreId);
            // The factory's own layout reader takes precedence over the one the store registration
            // exposes.
            return new RenderingsComponentProvider(page!, _layouts ?? registration?.GetCapability<ILayoutReader>(), _traceLog, _stores, null, registration, _extensions!, _settings!, _site!);
        }
    }
}
