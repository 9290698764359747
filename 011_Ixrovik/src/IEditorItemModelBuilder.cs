/*
 * Contracts for producing editor models from content items. They cover builders for whole items,
 * item state and single fields, and asynchronous builders for editable models. They also cover
 * page-item lookups for live items and deletion snapshots, an item loader, a builder that works
 * from an editing view, and field serializers that report which field types they handle.
 */
using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.Content.Editor;
using Ixrovik.Operations;
using Ixrovik.Sites;
using System.Text.Json;

namespace Ixrovik;

public interface IEditorItemModelBuilder
{
    /// <summary>
    /// bypassItemSecurity defaults to false, so a caller must ask explicitly to skip item security.
    /// </summary>
    EditorItemModel Build(ContentItemDescriptor item, Ixrovik.Sites.SiteDescriptor site, ItemSerializationContext serializationContext, bool includeFields, bool bypassItemSecurity = false);
    EditorItemModel Build(ContentItemReference item, ContentItemDescriptor owner, EditorItemSourceRequest request, IReadOnlyList<EditorFieldReference> fields, bool includeImages);
    EditorItemStateModel BuildState(ContentItemReference item);
    EditorFieldModel BuildField(EditorFieldReference field, ContentItemDescriptor owner, string value);
    System.Type GetSerializerType(string fieldType);
    /// <summary>
    /// Writes straight into the Utf8JsonWriter it is given instead of returning a value, so the
    /// output lands wherever that writer is currently positioned.
    /// </summary>
    void WriteFieldValue(EditorFieldReference field, ContentItemDescriptor owner, Utf8JsonWriter writer, ItemSerializationContext serializationContext, string value);
}

public interface IEditableEditorItemModelBuilder
{
    Task<EditorItemModel> BuildEditableAsync(
        ContentItemDescriptor item,
        bool bypassItemSecurity = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Overload that locates the item by store, id, locale and version instead of by a loaded
    /// descriptor.
    /// </summary>
    Task<EditorItemModel> BuildEditableAsync(
        string storeId,
        Guid itemId,
        string locale,
        int version,
        bool bypassItemSecurity = false,
        CancellationToken cancellationToken = default);
}

public interface IPageItemLookup
{
    ContentItemDescriptor? FindPageItem(ContentItemDescriptor item);
    ContractRow? FindPageRow(string storeId, Guid itemId, string locale, int? version);
}

public interface IDeletedPageItemLookup
{
    ContentItemDescriptor? FindPageItem(Ixrovik.Changes.ContentDeletionSnapshot snapshot);
    ContractRow? FindPageRow(Ixrovik.Changes.ContentDeletionSnapshot snapshot);
}

public interface IEditorItemLoader
{
    ContentItemDescriptor Load(ItemDescriptor descriptor, bool bypassLanguageGate = false);
}

public interface IEditingViewEditorItemModelBuilder
{
    EditorItemModel BuildFromEditingView(string storeId, Guid itemId, string locale, int version, Ixrovik.Content.Contracts.EditingView view);
}

public interface IFieldSerializer
{
    IEnumerable<string> GetFieldTypes();
}
