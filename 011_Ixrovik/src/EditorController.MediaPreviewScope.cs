using System;
using Ixrovik.Content;
using Ixrovik.Operations;

namespace Ixrovik;

public partial class EditorController
{
    /// <summary>
    /// The read operation and the media item a preview address is built for.
    /// </summary>
    private struct MediaPreviewScope
    {
        public EditorContentReadOperation operation;
        public string storeId;
        public Guid itemId;
        public string locale;
        public ContractRow row;
    }
}
