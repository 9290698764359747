using System;

namespace Ixrovik.Mcp.Server
{
    /// <summary>One content tree root resource, with its display name.</summary>
    public sealed class McpRootResource
    {
        public string Store { get; set; }
        public string StoreName { get; set; }
        public Guid ItemId { get; set; }
        public string Locale { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
    }
}
