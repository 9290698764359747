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
    }
}
