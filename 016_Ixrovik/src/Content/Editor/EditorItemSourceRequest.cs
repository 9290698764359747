/*
 * Names one item version to load for the editor and says which parts to include. The constructor
 * rejects a null store id or language name but accepts any item id and version. The three include
 * flags start as true and, like FieldIds, can be changed after construction.
 */
namespace Ixrovik.Content.Editor
{
    public sealed class EditorItemSourceRequest
    {
        public bool IncludeFields { get; set; } = true;

        public bool IncludeSecurityInfo { get; set; } = true;

        public bool IncludeState { get; set; } = true;

        public EditorItemSourceRequest(
            string storeId,
            Guid itemId,
            string languageName,
            int version)
        {
            StoreId = storeId ?? throw new ArgumentNullException(nameof(storeId));
            ItemId = itemId;
            LanguageName = languageName ?? throw new ArgumentNullException(nameof(languageName));
            Version = version;
        }

        public string StoreId { get; }

        public Guid ItemId { get; }

        public string LanguageName { get; }

        public int Version { get; }

        /// <summary>
        /// JsonIgnore for both serializers means a JSON body can neither carry nor set this flag;
        /// only code assigns it.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool ResolveWithSystemAccess { get; set; }

        // Null resolves every visible field. Empty is a valid explicit
        // request for core item context without any field clients.
        public IReadOnlyList<Guid>? FieldIds { get; set; }
    }
}
