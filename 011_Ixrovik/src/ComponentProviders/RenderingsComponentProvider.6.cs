using System;

namespace Ixrovik.ComponentProviders
{
    public partial class RenderingsComponentProvider
    {
        /// <summary>
        /// A component id in the one form the layout uses, the braced upper-case GUID, so ids
        /// compare whatever their braces or letter case; a value that is no GUID is only trimmed.
        /// </summary>
        private static string FormatIdString(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return id;
            var trimmed = id.Trim();
            return Guid.TryParse(trimmed, out var guid) ? Utils.ContentIdFormat.Braced(guid) : trimmed;
        }

        /// <summary>A new component's unique id, in the layout's braced form.</summary>
        private static string CreateComponentId()
        {
            return Utils.ContentIdFormat.Braced(Guid.NewGuid());
        }

        /// <summary>
        /// The id of the component that owns a dynamic placeholder ("name-{id}-0" as the last
        /// segment, or "name_{id}"), in braced form; null for a placeholder that names no owner.
        /// </summary>
        private static string ExtractParentIdFromPlaceholder(string placeholder)
        {
            if (string.IsNullOrWhiteSpace(placeholder))
                return null;
            var leaf = placeholder.Trim().TrimEnd('/');
            var slash = leaf.LastIndexOf('/');
            if (slash >= 0)
                leaf = leaf.Substring(slash + 1);
            var dynamicMatch = DynamicPlaceholderLeafRegex.Match(leaf);
            if (dynamicMatch.Success && Guid.TryParse(dynamicMatch.Groups["id"].Value, out var ownerId))
                return Utils.ContentIdFormat.Braced(ownerId);
            return TryParseParentComponentId(leaf, out var parentId) ? Utils.ContentIdFormat.Braced(parentId) : null;
        }

        /// <summary>
        /// The template a rendering's datasource is made from, named by id or path in the
        /// rendering's "Datasource Template" field; Guid.Empty when it names none the store
        /// resolves.
        /// </summary>
        private Guid GetDatasourceTemplateID(Ixrovik.Content.ContentItemDescriptor renderingItem)
        {
            var value = ReadField(renderingItem, "Datasource Template");
            if (string.IsNullOrWhiteSpace(value))
                return Guid.Empty;
            return ResolveDefault(value.Trim())?.Id ?? Guid.Empty;
        }

        /// <summary>
        /// The names a page's own component folder may carry: the configured default first, then
        /// the fallback names in their order, each once ignoring case.
        /// </summary>
        private System.Collections.Generic.IEnumerable<string> GetComponentsFolderNames()
        {
            var configured = _operationSettings?.GetDefaultComponentsFolderName();
            var names = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(configured))
                names.Add(configured.Trim());
            names.AddRange(_fallbackComponentsFolderNames);
            return System.Linq.Enumerable.Distinct(names, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Finds a component's rendering in the page's final layout, with the layout field of the
        /// layer it comes from and its captured payload; false when the id is no GUID or the page
        /// holds no such rendering.
        /// </summary>
        private bool TryResolveLayoutRendering(string componentId, out Guid fieldId, out string payload)
        {
            fieldId = Guid.Empty;
            payload = null;
            if (!Guid.TryParse(componentId, out var uid))
                return false;
            var rendering = System.Linq.Enumerable.FirstOrDefault(ReadRenderings(), candidate => candidate.Uid == uid);
            if (rendering == null)
                return false;
            fieldId = rendering.OriginKind == Ixrovik.Content.Layout.Model.LayoutKind.Final
                ? Ixrovik.Content.WellKnownSystemFields.FinalLayout
                : Ixrovik.Content.WellKnownSystemFields.SharedLayout;
            payload = _layoutPayloads.CaptureRendering(rendering);
            return true;
        }
    }
}
