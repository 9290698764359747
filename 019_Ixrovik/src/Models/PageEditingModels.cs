/*
 * Request bodies for page-editing calls: undo, operation impact, indicators, placeholder insert
 * options, drop-link options, item and version creation or deletion, and page content. It also
 * covers item and stub lookups, workflow commands, field actions, field locks, login, move or
 * copy, duplicate and template change. Most requests name their targets through ItemDescriptor.
 * Only two classes carry naming attributes; the rest take their JSON keys from the serializer's
 * settings.
 */
namespace Ixrovik.Models
{
    using System;
    using System.Collections.Generic;
    using Ixrovik.Operations;
    using Newtonsoft.Json;
    using System.Text.Json.Serialization;

    [PreserveNames]
    public class UndoRequest
    {
        public ItemDescriptor Item { get; set; }
        /// <summary>
        /// Ids of the edit operations to undo on Item; null when the body omits them.
        /// </summary>
        public List<string> EditOperationIds { get; set; }
    }

    [PreserveNames]
    public class OperationImpactRequest
    {
        public string OperationId { get; set; }
        public string Action { get; set; }
    }

    [PreserveNames]
    public class IndicatorsRequest
    {
        public List<string> ItemIds { get; set; }
        public List<string> Providers { get; set; }
        public string Language { get; set; }
        /// <summary>
        /// Nullable, so a request can leave out the session.
        /// </summary>
        public Guid? SessionId { get; set; }
    }

    [PreserveNames]
    public class GetPlaceholderInsertOptionsRequest
    {
        public ItemDescriptor PageItem { get; set; }
        /// <summary>
        /// Both Newtonsoft and System.Text.Json names are set here, so this key is placeholderKeys
        /// under either serializer, while PageItem has no attribute.
        /// </summary>
        [JsonPropertyAttribute("placeholderKeys")]
        [JsonPropertyName("placeholderKeys")]
        public List<string> PlaceholderKeys { get; set; }
    }

    [PreserveNames]
    public class GetDropLinkOptionsRequest
    {
        /// <summary>
        /// Only System.Text.Json names are given here, so under Newtonsoft these keys follow its
        /// own settings.
        /// </summary>
        [JsonPropertyName("item")] public ItemDescriptor Item { get; set; }
        [JsonPropertyName("fieldId")] public Guid FieldId { get; set; }
    }

    [PreserveNames]
    public class CreateItemRequest
    {
        public ItemDescriptor Parent { get; set; }
        public Guid TemplateId { get; set; }
        /// <summary>
        /// Optional. TemplateId is a non-nullable Guid and reads Guid.Empty when the body leaves it
        /// out.
        /// </summary>
        public Guid? BranchId { get; set; }
        public string Name { get; set; }
    }

    [PreserveNames]
    public class CreateVersionRequest
    {
        public ItemDescriptor Item { get; set; }
    }

    [PreserveNames]
    public class BatchCreateVersionRequest
    {
        public List<ItemDescriptor> Items { get; set; }
    }

    [PreserveNames]
    public class DeleteVersionRequest
    {
        public ItemDescriptor Item { get; set; }
    }

    [PreserveNames]
    public class PageContentRequest
    {
        public Guid ItemId { get; set; }
        public string Language { get; set; }
    }

    [PreserveNames]
    public class ItemsRequest
    {
        /// <summary>
        /// ItemsRequest and ItemStubsRequest share the same shape: an array of items plus a
        /// PageItem.
        /// </summary>
        public ItemDescriptor[] Items { get; set; }
        public ItemDescriptor PageItem { get; set; }
    }

    [PreserveNames]
    public class ItemStubsRequest
    {
        public ItemDescriptor[] Items { get; set; }
        public ItemDescriptor PageItem { get; set; }
    }

    [PreserveNames]
    public class ExecuteWorkflowCommandRequest
    {
        public ItemDescriptor Item { get; set; }
        public string CommandId { get; set; }
        public string Comment { get; set; }
    }

    [PreserveNames]
    public class ExecuteFieldActionRequest
    {
        public ItemDescriptor Item { get; set; }
        public string FieldId { get; set; }
        public ItemDescriptor PageItem { get; set; }
        public string Action { get; set; }
        public string SelectedText { get; set; }
        /// <summary>
        /// Extra named string arguments for the action; null when none are sent.
        /// </summary>
        public Dictionary<string, string> Parameters { get; set; }
    }

    [PreserveNames]
    public class LockFieldRequest
    {
        public Guid SessionId { get; set; }
        public ItemDescriptor Item { get; set; }
        public Guid FieldId { get; set; }
    }

    [PreserveNames]
    public class ForceUnlockFieldRequest
    {
        /// <summary>
        /// LockFieldRequest carries SessionId, while this carries the id of the session to unlock.
        /// </summary>
        public Guid SessionIdToUnlock { get; set; }
        public ItemDescriptor Item { get; set; }
        public Guid FieldId { get; set; }
    }

    [PreserveNames]
    public class LoginRequest
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    [PreserveNames]
    public class MoveOrCopyItemsRequest
    {
        public ItemDescriptor Target { get; set; }
        public List<ItemDescriptor> Items { get; set; }
        /// <summary>
        /// A plain int, so a body without an index reads 0.
        /// </summary>
        public int Index { get; set; }
    }

    [PreserveNames]
    public class DuplicateItemsRequest
    {
        public ItemDescriptor Item { get; set; }
        public string Name { get; set; }
    }

    [PreserveNames]
    public class ChangeTemplateRequest
    {
        public ItemDescriptor Item { get; set; }
        /// <summary>
        /// The new template id is a string here, while CreateItemRequest takes a Guid TemplateId.
        /// </summary>
        public string NewTemplateId { get; set; }
    }
}
