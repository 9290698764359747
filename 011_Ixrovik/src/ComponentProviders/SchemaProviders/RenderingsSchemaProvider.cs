using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;
using Ixrovik.Content.Layout;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Providers;
using Ixrovik.Utils;

namespace Ixrovik.ComponentProviders.SchemaProviders
{
    /// <summary>
    /// The page schema of stores whose pages carry renderings layouts: a page template's
    /// placeholders are the ones its standard values layout fills, each listing the renderings
    /// placed there with the fields of their datasource templates.
    /// </summary>
    public class RenderingsSchemaProvider : SchemaProviderBase
    {
        private const string StandardValuesItemName = "__Standard Values";

        private readonly ITraceLog _traceLog;
        private readonly ILayoutReader? _layouts;
        private readonly IContentStoreRegistry? _stores;
        private readonly Func<string, ContentStoreRegistration?>? _findRegistration;

        /// <summary>
        /// The registered form falls back to the service locator for the registry and reads each
        /// store's own layout reader when no layout reader is given.
        /// </summary>
        public RenderingsSchemaProvider(IxrovikSettings ixrovikSettings, ITraceLog traceLog, ILayoutReader? layouts = null, IContentStoreRegistry? stores = null)
            : base(ixrovikSettings)
        {
            _traceLog = traceLog;
            _layouts = layouts;
            _stores = stores ?? Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider?.GetService(typeof(IContentStoreRegistry)) as IContentStoreRegistry;
        }

        /// <summary>
        /// The operation-bound form resolves registrations through the given delegate and reads
        /// layouts through the given reader; pages are placed in sites by the operation itself.
        /// </summary>
        public RenderingsSchemaProvider(IxrovikSettings ixrovikSettings, ITraceLog traceLog, ILayoutReader layouts, Func<string, ContentStoreRegistration?> findRegistration, Func<ContentItemDescriptor, Sites.SiteDescriptor> site)
            : base(ixrovikSettings)
        {
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
            _layouts = layouts ?? throw new ArgumentNullException(nameof(layouts));
            _findRegistration = findRegistration ?? throw new ArgumentNullException(nameof(findRegistration));
        }

        /// <summary>
        /// A template is handled when its store reads layouts and the template has standard values
        /// to read a layout from.
        /// </summary>
        public override bool CanHandle(ContentItemReference parentItem, Guid templateId)
        {
            var storeId = ServedStoreOf(parentItem);
            return storeId != null && LayoutsOf(storeId) != null && StandardValuesOf(storeId, templateId) != null;
        }

        /// <summary>
        /// The placeholders of the standard values layout on the store's default device (or its
        /// first device), in layout order with keys compared ignoring case; empty when the
        /// template has no standard values or the store no layouts.
        /// </summary>
        public override List<SchemaPlaceholder> GetAllPlaceholdersForPageTemplate(ContentItemReference parentItem, Guid pageTemplateId, SchemaItemModel schemaItem)
        {
            var placeholders = new List<SchemaPlaceholder>();
            var storeId = ServedStoreOf(parentItem);
            var layouts = storeId == null ? null : LayoutsOf(storeId);
            var standardValues = layouts == null ? null : StandardValuesOf(storeId!, pageTemplateId);
            if (standardValues == null)
            {
                return placeholders;
            }

            try
            {
                var document = layouts!.GetLayout(storeId!, standardValues.Id, standardValues.LanguageName, null, LayoutKind.Final);
                var defaultDevice = layouts.GetDefaultDeviceId(storeId!);
                var device = document?.Devices.FirstOrDefault(candidate => candidate.DeviceId == defaultDevice)
                             ?? document?.Devices.FirstOrDefault();
                if (device == null)
                {
                    return placeholders;
                }

                foreach (var slot in device.Renderings
                             .Where(rendering => !string.IsNullOrWhiteSpace(rendering.Placeholder))
                             .GroupBy(rendering => rendering.Placeholder!, StringComparer.OrdinalIgnoreCase))
                {
                    placeholders.Add(new SchemaPlaceholder
                    {
                        Name = slot.Key,
                        Components = slot
                            .Select(rendering => ComponentOf(parentItem, storeId!, rendering, schemaItem))
                            .Where(component => component != null)
                            .ToList()
                    });
                }
            }
            catch (Exception ex)
            {
                // A layout the store cannot read gives no placeholders rather than failing the
                // whole schema.
                _traceLog?.Error<RenderingsSchemaProvider>("Could not read the standard values layout of template " + ContentIdFormat.Braced(pageTemplateId) + ": " + ex.Message, ex);
            }

            return placeholders;
        }

        /// <summary>
        /// A placed rendering as a schema component: its rendering item, and the fields of the
        /// template its "Datasource Template" field names. Null when the rendering item cannot be
        /// read.
        /// </summary>
        private SchemaComponent? ComponentOf(ContentItemReference parentItem, string storeId, RenderingLayout rendering, SchemaItemModel schemaItem)
        {
            var renderingItem = rendering.RenderingId is Guid renderingId
                ? ContractComponentReads.Describe(storeId, renderingId)
                : null;
            if (renderingItem == null)
            {
                return null;
            }

            var datasourceTemplate = DatasourceTemplateOf(storeId, renderingItem);
            return new SchemaComponent
            {
                Type = renderingItem.Name,
                TypeId = ContentIdFormat.Braced(renderingItem.Id),
                Fields = datasourceTemplate == Guid.Empty
                    ? new List<SchemaField>()
                    : GetSchemaFields(parentItem, datasourceTemplate, schemaItem)
            };
        }

        private static Guid DatasourceTemplateOf(string storeId, ContentItemDescriptor renderingItem)
        {
            var value = ContractComponentReads.FieldValue(renderingItem, "Datasource Template")?.Trim();
            if (string.IsNullOrEmpty(value))
            {
                return Guid.Empty;
            }

            var template = Guid.TryParse(value, out var templateId)
                ? ContractComponentReads.Describe(storeId, templateId)
                : ContractComponentReads.ItemAtPath(storeId, value);
            return template?.Id ?? Guid.Empty;
        }

        /// <summary>The template's standard values item: its child of that name.</summary>
        private static ContentItemDescriptor? StandardValuesOf(string storeId, Guid templateId)
        {
            var template = ContractComponentReads.Describe(storeId, templateId);
            return template == null
                ? null
                : ContractComponentReads.Children(template)
                    .FirstOrDefault(child => string.Equals(child.Name, StandardValuesItemName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The given layout reader wins over the store's own capability.
        /// </summary>
        private ILayoutReader? LayoutsOf(string storeId)
        {
            var registration = _findRegistration?.Invoke(storeId) ?? _stores?.Find(storeId);
            return _layouts ?? registration?.GetCapability<ILayoutReader>();
        }
    }
}
