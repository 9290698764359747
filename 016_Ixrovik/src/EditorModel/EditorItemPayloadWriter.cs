/*
 * Writes an editor item model as one JSON object through a Utf8JsonWriter. WriteItem opens the
 * object, then writes the item's identity and permission attributes, its locking and workflow
 * state, and a fields array. Each field carries its descriptor, fallback chain, lookup options,
 * link settings and a value that was serialized earlier. A non-null ReadOnlyReason on the item
 * becomes a readOnly flag that masks the write permissions in both the state and every field. The
 * public per-part methods write bare properties, so the caller must already have an object open.
 */
namespace Ixrovik.EditorModel;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Editor;

/// <summary>
/// The one wire-shape writer for an editable item.
/// </summary>
public sealed class EditorItemPayloadWriter
{
    public const string EditorStoreProperty = "database";
    public const string AgentStoreProperty = "store";

    /// <summary>
    /// The property name for every store value, both the item's Database and each field item
    /// reference's. The default instance uses "database" and Agent uses "store", so the same model
    /// comes out with differently keyed members.
    /// </summary>
    private readonly string _storeProperty;

    public EditorItemPayloadWriter() : this(EditorStoreProperty)
    {
    }

    private EditorItemPayloadWriter(string storeProperty)
    {
        _storeProperty = storeProperty;
    }

    public static readonly EditorItemPayloadWriter Agent = new(AgentStoreProperty);

    public void WriteItem(Utf8JsonWriter writer, EditorItemModel model)
    {
        if (writer == null) throw new ArgumentNullException(nameof(writer));
        if (model == null) throw new ArgumentNullException(nameof(model));

        writer.WriteStartObject();
        WriteBasicItemAttributes(writer, model);
        // The readOnly flag is derived from the item's refusal here. The public overload of this
        // method always passes false and so never masks anything.
        WriteLockingAndAccessAttributes(writer, model.State, readOnly: model.ReadOnlyReason != null);
        // Null Fields leaves out the "fields" property entirely, while an empty list still writes
        // an empty array.
        if (model.Fields != null)
        {
            WriteFields(writer, model.Fields, readOnly: model.ReadOnlyReason != null);
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// The order of this table sets the order of the output "parts" array, whatever order the parts
    /// are kept in.
    /// </summary>
    private static readonly (ContentLinkPart Part, string Name)[] LinkPartMembers =
    {
        (ContentLinkPart.Text, "text"),
        (ContentLinkPart.Title, "title"),
        (ContentLinkPart.Window, "window"),
        (ContentLinkPart.Rel, "rel"),
        (ContentLinkPart.Class, "class"),
        (ContentLinkPart.Query, "query"),
        (ContentLinkPart.Anchor, "anchor")
    };

    private static void WriteLinkTargets(Utf8JsonWriter writer, ContentLinkTargets targets)
    {
        writer.WriteStartObject("linkTargets");
        writer.WriteString("kind", targets.Kind.ToString());
        writer.WriteStartArray("types");
        foreach (var type in targets.Types)
        {
            writer.WriteStartObject();
            writer.WriteString("key", type.TypeKey);
            writer.WriteString("name", type.DisplayName);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteBoolean("placedInTree", targets.PlacedInTree);
        writer.WriteEndObject();
    }

    /// <summary>The link parts are written in their declared, fixed member order.</summary>
    private static void WriteLinkParts(Utf8JsonWriter writer, ContentLinkParts parts)
    {
        writer.WriteStartObject("linkParts");
        writer.WriteStartArray("kinds");
        foreach (var kind in parts.Kinds)
        {
            writer.WriteStringValue(kind);
        }
        writer.WriteEndArray();
        writer.WriteStartArray("parts");
        foreach (var (part, name) in LinkPartMembers)
        {
            // Only kept parts appear. If just Anchor and Text are kept, the array is
            // ["text","anchor"], in table order.
            if (parts.Keeps(part)) writer.WriteStringValue(name);
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    public void WriteBasicItemAttributes(Utf8JsonWriter writer, EditorItemModel model)
    {
        // These checks run before this method writes anything. A revision must be non-blank and
        // cannot come with a read-only refusal, and a refusal must itself be non-blank.
        if (model.Revision != null && (string.IsNullOrWhiteSpace(model.Revision) || model.ReadOnlyReason != null))
        {
            throw new ArgumentException("An editable revision cannot be blank or issued with a read-only refusal.", nameof(model));
        }
        if (model.ReadOnlyReason != null && string.IsNullOrWhiteSpace(model.ReadOnlyReason))
        {
            throw new ArgumentException("A read-only refusal needs a reason.", nameof(model));
        }
        var readOnly = model.ReadOnlyReason != null;
        writer.WriteString("id", model.Id);
        writer.WriteString("name", model.Name);
        writer.WriteString("templateId", model.TemplateId);
        writer.WriteString("templateName", model.TemplateName);
        writer.WriteString("language", model.Language);
        writer.WriteNumber("version", model.Version);
        writer.WriteNumber("versions", model.Versions);
        writer.WriteString("path", model.Path);
        // The property is left out unless the value is false.
        if (model.PathIsAddress == false) writer.WriteBoolean("pathIsAddress", false);
        writer.WriteString("idPath", model.IdPath);
        writer.WriteString(_storeProperty, model.Database);
        // An editable item's own revision identity; an accepted refusal's stays null.
        if (model.Revision != null) writer.WriteString("revision", model.Revision);
        if (model.ReadOnlyReason != null) writer.WriteString("readOnlyReason", model.ReadOnlyReason);
        // An unchecked reason is dropped for read-only items, and its code is written only
        // together with a reason.
        if (model.UncheckedReason != null && !readOnly)
        {
            writer.WriteString("uncheckedReason", model.UncheckedReason);
            if (model.UncheckedReasonCode != null) writer.WriteString("uncheckedReasonCode", model.UncheckedReasonCode);
        }
        writer.WriteString("parentId", model.ParentId);
        // Null or empty MainItemId leaves the property out.
        if (!string.IsNullOrEmpty(model.MainItemId))
        {
            writer.WriteString("mainItemId", model.MainItemId);
        }
        writer.WriteBoolean("hasLayout", model.HasLayout);
        writer.WriteString("icon", model.Icon);
        writer.WriteString("largeIcon", model.LargeIcon);
        writer.WriteBoolean("hasChildren", model.HasChildren);
        // Without Security, none of the four permission booleans is written.
        if (model.Security != null)
        {
            // A read-only item can still report canDelete when DeleteNeedsNoView is set. For
            // example, readOnly with DeleteNeedsNoView and CanDelete gives true, but without
            // DeleteNeedsNoView it gives false. canCreate is never masked.
            writer.WriteBoolean("canDelete", (!readOnly || model.Security.DeleteNeedsNoView) && model.Security.CanDelete);
            writer.WriteBoolean("canCreate", model.Security.CanCreate);
            writer.WriteBoolean("canRename", !readOnly && model.Security.CanRename);
            writer.WriteBoolean("canWrite", !readOnly && model.Security.CanWrite);
        }
        if (model.IsImageMedia)
        {
            writer.WriteString("thumbnail", model.Thumbnail);
        }

        // CustomProperties must be non-null because Count is read. Null members become empty
        // strings, and the link pair appears only with a non-empty LinkUrl.
        if (model.CustomProperties.Count > 0)
        {
            writer.WriteStartArray("customProperties");
            foreach (var property in model.CustomProperties)
            {
                writer.WriteStartObject();
                writer.WriteString("key", property.Key ?? string.Empty);
                writer.WriteString("label", property.Label ?? string.Empty);
                writer.WriteString("value", property.Value ?? string.Empty);
                if (!string.IsNullOrEmpty(property.LinkUrl))
                {
                    writer.WriteString("linkUrl", property.LinkUrl);
                    writer.WriteString("linkLabel", property.LinkLabel ?? string.Empty);
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
    }

    public void WriteLockingAndAccessAttributes(Utf8JsonWriter writer, EditorItemStateModel state) =>
        WriteLockingAndAccessAttributes(writer, state, readOnly: false);

    private static void WriteLockingAndAccessAttributes(Utf8JsonWriter writer, EditorItemStateModel state, bool readOnly)
    {
        // When not read-only, both flags are true and every state flag passes through. Read-only
        // with item, language and workflow all writable gives whole false, so all four lock and
        // write flags go false. Read-only with workflow false gives canLock = CanLock, with item
        // and language kept. Read-only with item false and language and workflow writable gives
        // canLock false and canWriteItem false, while language and workflow stay true.
        var whole = !readOnly || !(state.CanWriteItem && state.CanWriteLanguage && state.CanWriteWorkflow);
        var partial = !readOnly || (state.CanWriteItem && state.CanWriteLanguage);
        writer.WriteString("lockedBy", state.LockedBy);
        writer.WriteBoolean("canLock", whole && partial && state.CanLock);
        writer.WriteBoolean("hasLock", state.HasLock);
        writer.WriteBoolean("canWriteLanguage", whole && state.CanWriteLanguage);
        writer.WriteBoolean("canWriteItem", whole && state.CanWriteItem);
        writer.WriteBoolean("canWriteWorkflow", whole && state.CanWriteWorkflow);
        writer.WriteBoolean("canWrite", !readOnly && state.CanWrite);

        // The workflow properties are written only for items that have a workflow.
        if (state.HasWorkflow)
        {
            writer.WriteString("workflowState", state.WorkflowState);
            writer.WriteBoolean("isFinalState", state.IsFinalState);
        }
        if (state.ReadOnlyReason != null)
        {
            // A blank state reason is rejected only after the lock properties are already written,
            // so the writer is left part-way through the object.
            if (string.IsNullOrWhiteSpace(state.ReadOnlyReason))
            {
                throw new ArgumentException("A read-only state reason cannot be blank.", nameof(state));
            }
            writer.WriteString("stateReadOnlyReason", state.ReadOnlyReason);
            if (state.ReadOnlyReasonCode != null) writer.WriteString("stateReadOnlyReasonCode", state.ReadOnlyReasonCode);
        }
    }

    public void WriteFields(Utf8JsonWriter writer, IEnumerable<EditorFieldModel> fields)
        => WriteFields(writer, fields, readOnly: false);

    private void WriteFields(Utf8JsonWriter writer, IEnumerable<EditorFieldModel> fields, bool readOnly)
    {
        writer.WriteStartArray("fields");
        // OrderBy is a stable sort, so fields with equal SortOrder keep their input order.
        foreach (var field in fields.OrderBy(value => value.SortOrder))
        {
            WriteField(writer, field, options: null, readOnly: readOnly);
        }
        writer.WriteEndArray();
    }

    public void WriteField(Utf8JsonWriter writer, EditorFieldModel field)
        => WriteField(writer, field, options: null);

    public void WriteField(Utf8JsonWriter writer, EditorFieldModel field, EditorFieldPayloadOptions? options)
        => WriteField(writer, field, options, readOnly: false);

    private void WriteField(Utf8JsonWriter writer, EditorFieldModel field, EditorFieldPayloadOptions? options, bool readOnly)
    {
        writer.WriteStartObject();
        writer.WriteString("id", field.Id);
        // Null options behave like both flags being false, so the descriptor is written.
        if (options?.OmitDescriptor != true)
        {
            writer.WriteStartObject("descriptor");
            writer.WriteString("fieldId", field.Id);
            WriteItemReference(writer, field.Item);
            writer.WriteEndObject();
        }
        writer.WriteString("name", field.Name);
        writer.WriteString("displayName", field.DisplayName);
        writer.WriteString("shortDescription", field.ShortDescription);
        writer.WriteString("type", field.TypeKey);
        writer.WriteString("kind", field.Kind.ToString());
        writer.WriteNumber("sortOrder", field.SortOrder);
        writer.WriteNumber("sectionSortOrder", field.SectionSortOrder);
        writer.WriteString("section", field.Section);
        writer.WriteBoolean("isFallback", field.IsFallback);
        writer.WriteBoolean("hasValue", field.HasValue);
        // The chain is written only for fallback fields that have at least one link.
        if (field.IsFallback && field.FallbackChain.Count > 0)
        {
            // Which item each layer of the inheritance sits on.
            writer.WriteStartArray("fallbackChain");
            foreach (var link in field.FallbackChain)
            {
                writer.WriteStartObject();
                writer.WriteString("fieldId", link.FieldId);
                WriteItemReference(writer, link.Item);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        writer.WriteBoolean("isShared", field.IsShared);
        writer.WriteBoolean("isStandardValue", field.IsStandardValue);
        // Only these two exact, case-sensitive type keys get JSON null. Every other type writes
        // RawValue as a string, and a null RawValue is written as null as well.
        if (field.TypeKey is not ("embedded items" or "content parts"))
        {
            writer.WriteString("rawValue", field.RawValue);
        }
        else
        {
            writer.WriteNull("rawValue");
        }
        if (field.IsCanonical) writer.WriteBoolean("canonical", true);
        // The field's own CanWrite is forced false whenever the owning item is read-only.
        writer.WriteBoolean("canWrite", !readOnly && field.CanWrite);
        if (field.ReadOnlyReason != null)
        {
            // A blank field reason throws after earlier field properties are already written.
            if (string.IsNullOrWhiteSpace(field.ReadOnlyReason))
            {
                throw new ArgumentException("A read-only refusal needs a reason.", nameof(field));
            }
            writer.WriteString("readOnlyReason", field.ReadOnlyReason);
        }
        // Instructions are left out when the options ask for that or when they are null or
        // whitespace.
        if (options?.OmitFormatInstructions != true && !string.IsNullOrWhiteSpace(field.FormatInstructions))
        {
            writer.WriteString("formatInstructions", field.FormatInstructions);
        }
        if (field.LookupOptions != null)
        {
            WriteLookupOptions(writer, field.LookupOptions, field.LookupOptionsTruncated);
        }
        if (field.AllowedValues != null)
        {
            writer.WriteStartArray("allowedValues");
            foreach (var allowedValue in field.AllowedValues)
            {
                writer.WriteStringValue(allowedValue);
            }
            writer.WriteEndArray();
            // allowsEmpty is written only alongside an allowedValues array.
            writer.WriteBoolean("allowsEmpty", field.AllowsEmpty);
        }
        if (field.LinkTargets != null)
        {
            WriteLinkTargets(writer, field.LinkTargets);
        }
        if (field.LinkParts != null)
        {
            WriteLinkParts(writer, field.LinkParts);
        }
        if (field.CustomPropertiesJson != null)
        {
            writer.WritePropertyName("customProperties");
            // The bytes are spliced in unvalidated, so they must already form one complete JSON
            // value. The builder produces them with a separate writer.
            writer.WriteRawValue(field.CustomPropertiesJson, skipInputValidation: true);
        }
        writer.WritePropertyName("value");
        // ValueJson is written for every field and must hold exactly one JSON value.
        writer.WriteRawValue(field.ValueJson, skipInputValidation: true);
        writer.WriteEndObject();
    }

    /// <summary>
    /// The method writes a property named "options", so an object must be open. A null label falls
    /// back to the value, then to an empty string, and optionsTruncated appears only when it is
    /// true.
    /// </summary>
    public static void WriteLookupOptions(Utf8JsonWriter writer, IReadOnlyList<EditorFieldOptionModel> options, bool truncated)
    {
        if (writer == null) throw new ArgumentNullException(nameof(writer));
        if (options == null) throw new ArgumentNullException(nameof(options));
        writer.WriteStartArray("options");
        foreach (var option in options)
        {
            writer.WriteStartObject();
            writer.WriteString("value", option.Value ?? string.Empty);
            writer.WriteString("label", option.Label ?? option.Value ?? string.Empty);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        if (truncated)
        {
            writer.WriteBoolean("optionsTruncated", true);
        }
    }

    /// <summary>
    /// Writes an "item" object. The store member is added only when Database is non-empty, under
    /// this instance's property name.
    /// </summary>
    private void WriteItemReference(Utf8JsonWriter writer, EditorFieldItemReferenceModel item)
    {
        writer.WriteStartObject("item");
        writer.WriteString("id", item.Id);
        writer.WriteString("language", item.Language);
        writer.WriteNumber("version", item.Version);
        if (!string.IsNullOrEmpty(item.Database))
        {
            writer.WriteString(_storeProperty, item.Database);
        }
        writer.WriteEndObject();
    }
}

public sealed class EditorFieldPayloadOptions
{
    /// <summary>
    /// Lean drops both the descriptor and the format instructions from each field.
    /// </summary>
    public static readonly EditorFieldPayloadOptions Lean = new()
    {
        OmitDescriptor = true,
        OmitFormatInstructions = true
    };

    public bool OmitDescriptor { get; set; }
    public bool OmitFormatInstructions { get; set; }
}
