using Newtonsoft.Json;

namespace Ixrovik.ComponentProviders
{
    public class ContentItemReference
    {
        /// <summary>
        /// Null means not set, so DatabaseName reads through to StoreId.
        /// </summary>
        private string? _legacyDatabaseName;

        public Guid Id { get; set; }

        /// <summary>
        /// Store-neutral identifier for the storage this item came from. In v1 this is
        /// still a Sitecore database NAME (<c>"web"</c>), but nothing at the contract's
        /// boundary may assume that. See <c>Ixrovik.Content.Contracts.ContentItemStores</c>.
        /// </summary>
        public string StoreId { get; set; } = null!;

        /// <summary>
        /// The v1 spelling of <see cref="StoreId"/> — a Sitecore database NAME. <b>Never
        /// enum-typed and never assumed equal to <c>"web"</c></b>. Falls back to
        /// <see cref="StoreId"/> when it has not been set.
        /// </summary>
        public string DatabaseName
        {
            // Until DatabaseName is set it tracks StoreId; after a set the two can differ.
            get => _legacyDatabaseName ?? StoreId;
            // Setting null restores the fall back to StoreId.
            set => _legacyDatabaseName = value;
        }

        /// <summary>
        /// These are declared non-null but default to null until assigned.
        /// </summary>
        public string Language { get; set; } = null!;
        public int Version { get; set; }
        public string Name { get; set; } = null!;
        public string Path { get; set; } = null!;
        public Guid TemplateId { get; set; }
        public string TemplateName { get; set; } = null!;
        public Guid ParentId { get; set; }

        /// <summary>
        /// The store's own native item, opaque to Ixrovik.Core, for a caller that
        /// processes it immediately (primitives §2c). Never serialized.
        /// </summary>
        [JsonIgnore]
        public object? NativeItem { get; set; }
    }
}
