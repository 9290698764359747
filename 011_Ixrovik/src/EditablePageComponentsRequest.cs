using Ixrovik.Operations;

namespace Ixrovik
{
    public sealed class EditablePageComponentsRequest
    {
        /// <summary>
        /// The page whose editable components are requested.
        /// </summary>
        public ItemDescriptor PageItem { get; set; }

        /// <summary>
        /// Content kind of the page's Kind content. Resolved from the item's
        /// template name when omitted; passed explicitly by the editor.
        /// </summary>
        public string Kind { get; set; }
    }

}
