using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ixrovik.Content.Editor
{
    // Explicit source descriptor for image-conversion services. It deliberately
    // avoids HttpContext so any host can use it.
    public sealed class ImageEditSourceRequest
    {
        /// <summary>
        /// Every member is optional; which combination names a valid source is left to the service
        /// that reads the request.
        /// </summary>
        public string? StoreId { get; set; }
        public string? ContextStoreId { get; set; }
        public string? ItemId { get; set; }
        public string? ComponentId { get; set; }
        public string? Field { get; set; }
        public List<string>? DocumentIds { get; set; }
        public List<string>? MediaItemIds { get; set; }
        public string? Language { get; set; }
        public int? Version { get; set; }
        public string? ContextItemId { get; set; }
        public string? ContextFieldId { get; set; }
        public Guid? AgentId { get; set; }
    }
}
