using System.Collections;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Web;
using Ixrovik.Content;
using Ixrovik.Search;
using Ixrovik.Security;
using Ixrovik.Extensions.SystemFields;
using Ixrovik.Users;
using Ixrovik.Content.Contracts;
using Ixrovik.ComponentProviders;
using Ixrovik.Models;
using Ixrovik.Media;
using Ixrovik.Extensions;
using Ixrovik.Utils;

namespace Ixrovik.Operations
{
    public partial class EditService
    {
        /// <summary>
        /// Clones a placeholder-backed prototype onto another live page through the
        /// provider face, copying the prototype's database record and wiring the
        /// placeholder's saved hierarchy around it. Returns the new component with
        /// the page's identifier map.
        /// </summary>
        private async Task<(global::Ixrovik.ComponentProviders.ComponentData Component, string IdMap)>
            CopyItemBackedComponentAcrossPages(global::Ixrovik.ComponentProviders.ComponentData source,
                global::Ixrovik.ComponentProviders.IComponentsProvider targetProvider,
                PasteComponentsOperation operation, int targetIndex,
                Dictionary<string, string> idMap)
        {
            var adapter = NativeAdapterAccess
                .Resolve<Providers.NativeAdapters.IItemBackedComponentsProviderAdapter>(null, "Item-backed component paste");
            var strategy = Providers.Components.PasteComponentsStrategyOf.Resolve(operation.PlaceholderStrategy);
            var payload = await adapter.ResolveCopyPayloadAsync(source);
            // The placeholder key is normalized against the chosen strategy and the payload's item
            // before the copy.
            var placeholderKey = NormalizeStorePlaceholder(operation.PlaceholderKey, strategy, payload.Item);

            IDictionary fields = null;
            // Only entries whose keys parse as GUIDs are kept, and they are keyed by Guid, not by
            // string. A null value is stored as an empty string. Example: keys "{…guid…}" and
            // "Title" keep only the first one.
            if (payload.Fields != null && payload.Fields.Count > 0)
            {
                fields = new Hashtable(StringComparer.OrdinalIgnoreCase);
                foreach (var pair in payload.Fields)
                {
                    if (Guid.TryParse(pair.Key, out var id))
                        fields[id] = pair.Value ?? string.Empty;
                }

                // When no key parses as a GUID, fields becomes null, the same as when no fields
                // were given at all.
                if (fields.Count == 0)
                    fields = null;
            }

            return await adapter.CopyComponentAsync(targetProvider, payload.Item, placeholderKey, targetIndex, fields,
                operation.AddToSharedLayout, operation.TargetParentComponentId, strategy);
        }
    }
}
