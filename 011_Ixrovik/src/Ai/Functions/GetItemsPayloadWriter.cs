/*
 * Turns a list of item rows into one JSON array for an agent, with one object per readable item,
 * in either a compact name-to-value form or a full editor-field form. WriteAsync first reads every
 * row through ReadAsync. ReadAsync fetches the store's editing view, tries a paired editable
 * model, and settles the fields, revision and read-only reason into an ItemRead. For each read,
 * Select then filters the fields by the request, the system-field option and the optional schema
 * guard, and sets component-tree fields aside; WriteCompact or WriteFull writes the object and
 * returns the fields it actually wrote. Reads that carry a revision become AgentItemRead entries,
 * built from those written fields, and are recorded in the current revision ledger only after the
 * whole array is finished.
 */
using System.Buffers;
using System.Text.Json;
using Ixrovik.Agents.Execution;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Editor;
using Ixrovik.EditorModel;
using Ixrovik.Extensions.SystemFields;
using Ixrovik.Operations;
using Ixrovik.Sites;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Serializes item reads to the agent's compact or full raw editor-field JSON.
/// </summary>
internal sealed class GetItemsPayloadWriter
{
    /// <summary>
    /// Names the parent-link pseudo-field in every per-row envelope the writer emits (compact
    /// or full).
    /// </summary>
    internal const string ParentLinkFieldProperty = "parentLinkField";

    /// <summary>
    /// Fallback read-only reason used whenever an item has no revision and no more specific reason
    /// is known.
    /// </summary>
    private const string NoRevision = "The store does not offer this item for editing.";
    /// <summary>
    /// Written under "note" in the parent-link object that WriteParentLink adds to each envelope.
    /// </summary>
    internal static readonly string ParentLinkNote =
        "The parent link, set from the parent: create-item places the item under parentItemId, and " +
        "move-items changes its parent. Never write this field with edit-fields or initialFields.";

    /// <summary>
    /// The reason stated for a read-only field when neither the field nor the item names one.
    /// </summary>
    internal const string ReadOnlyFieldText =
        "This field is read-only for the current user at the captured coordinate: the item or the field " +
        "is not writable (e.g. a lock, the workflow state or field security).";

    /// <summary>
    /// Used only for the paired editable read, and only when it also implements
    /// IEditableEditorItemModelBuilder; otherwise no model is ever built.
    /// </summary>
    private readonly IEditorItemModelBuilder _builder;
    /// <summary>
    /// Optional; when null, Select keeps every field that matched the request.
    /// </summary>
    private readonly ISchemaRestrictionGuard? _guard;
    /// <summary>
    /// Consulted only by the full envelope, for non-system fields whose TypeKey it reports options
    /// for.
    /// </summary>
    private readonly AgentLookupOptions _lookupOptions;
    /// <summary>
    /// Optional; passed to MarkEditable and asked for the system-field save extension, with null
    /// passed through when absent.
    /// </summary>
    private readonly IContentExtensions? _extensions;
    /// <summary>
    /// Shared agent writer for item attributes and per-field objects in the full envelope.
    /// </summary>
    private readonly EditorItemPayloadWriter _writer = EditorItemPayloadWriter.Agent;

    public GetItemsPayloadWriter(
        IEditorItemModelBuilder builder,
        ISchemaRestrictionGuard? guard,
        AgentLookupOptions lookupOptions,
        IContentExtensions? extensions = null)
    {
        _builder = builder;
        _guard = guard;
        _lookupOptions = lookupOptions;
        _extensions = extensions;
    }

    /// <summary>
    /// Every read finishes before any JSON is written, and ledger recording waits until the array
    /// and stream are complete, so an exception during serialization records nothing.
    /// </summary>
    public async Task<string> WriteAsync(IReadOnlyList<AgentItemRow> rows, GetItemsPayloadOptions options)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(options);

        var reads = new List<ItemRead>(rows.Count);
        // Only the item reads run inside the ambient site scope named "shell"; it is disposed
        // before serialization starts.
        using (AmbientSites.Enter(AmbientSites.GetByName("shell")))
        {
            foreach (var row in rows)
            {
                // Null rows and rows with a negative Version are skipped, and so is any row whose
                // read returns null, so the array can be shorter than rows.
                if (row is null || row.Version < 0)
                {
                    continue;
                }

                var read = await ReadAsync(row).ConfigureAwait(false);
                if (read is not null)
                {
                    reads.Add(read);
                }
            }
        }

        // Collects only reads that carry a revision; read-only items appear in the JSON but not
        // here.
        var ledgerReads = new List<AgentItemRead>();
        string json;
        using (var output = new MemoryStream())
        {
            using (var writer = new Utf8JsonWriter(output))
            {
                writer.WriteStartArray();
                foreach (var read in reads)
                {
                    // Component-tree fields come back through the out parameter and are passed
                    // alongside, so each writer can state them separately from ordinary fields.
                    var selectedFields = Select(read, options, out var componentTreeFields);
                    var rawStatus = read.Revision;
                    var payloadFields = options.Compact
                        ? WriteCompact(writer, read, selectedFields, componentTreeFields, options.IncludeEmptyFields)
                        : WriteFull(writer, read, selectedFields, componentTreeFields, options);
                    if (rawStatus is not null)
                    {
                        var view = read.View.View;
                        // The view's name and parent are used only when the view has an item name
                        // and its revision string equals the read's revision ordinally. For
                        // example, a view revision "7" against a read revision "8" falls back to
                        // the row's name and parent.
                        EditingView? revisionbound = view is not null
                            && view.ItemName is not null
                            && string.Equals(view.Revision?.Value, rawStatus, StringComparison.Ordinal)
                            ? view
                            : null;
                        // The basis is the list the writer returned, so fields skipped as empty or
                        // cut by the byte limit are not part of what the ledger records as shown.
                        ledgerReads.Add(new AgentItemRead(
                            new ContentEditCoordinate(
                                new ContentItemAddress(read.Row.StoreId, read.Row.Id), read.Row.Locale, read.Row.Version),
                            rawStatus,
                            AgentWriteBasis.Shown(payloadFields),
                            revisionbound?.ItemName ?? read.Row.Name,
                            revisionbound is not null ? revisionbound.ItemParentId : read.Row.ParentId));
                    }
                }

                writer.WriteEndArray();
            }

            // The writer's using block has already flushed it, so ToArray holds the complete
            // array, decoded as UTF-8.
            json = System.Text.Encoding.UTF8.GetString(output.ToArray());
        }

        // With no current ledger, the JSON is still returned and nothing is recorded.
        var ledger = AgentRevisionLedger.Current;
        if (ledger is not null)
        {
            foreach (var entry in ledgerReads)
            {
                ledger.RecordItemRead(entry);
            }
        }

        return json;
    }

    /// <summary>
    /// Returns null only when the store gives no editing view and the row is not a medium with
    /// facts; every other row yields an ItemRead.
    /// </summary>
    private async Task<ItemRead?> ReadAsync(AgentItemRow row)
    {
        var view = await ContractAgentReads.EditingViewOf(
                row.StoreId, row.Id, row.Locale, row.Version, EditingViewOptions.ForDisplay)
            .ConfigureAwait(false);
        // Media facts are fetched only for rows whose stub is a media item.
        var facts = row.Stub.IsMediaItem ? ContractAgentMedia.FactsOf(row) : null;
        // A medium without an editing view reads with its media facts instead of fields.
        if (view is null && facts is not null)
        {
            // A refused view stands in so a medium with facts still produces a read, which falls
            // to the fallback branch below.
            view = AgentEditingView.Refused(
                "The store opens no editing view of this medium; its media facts are stated under 'media'.");
        }

        if (view is null)
        {
            return null;
        }

        EditorItemModel? model = null;
        string? modelRefusal = null;
        // The refusal text recorded here reaches the payload only in the last branch below, when
        // the view also has no capture.
        if (_builder is IEditableEditorItemModelBuilder)
        {
            try
            {
                model = await AgentPairedRead.BuildAsync(
                        _builder, view, row.StoreId, row.Id, row.Locale, row.Version)
                    .ConfigureAwait(false);
                // A model that does not resolve to exactly this store, id, locale and version is
                // discarded, so fields never come from a different coordinate.
                if (!GetPageContentFunction.HasExactEditableProvenance(
                        model, row.StoreId, row.Id, row.Locale, row.Version))
                {
                    model = null;
                    modelRefusal = "The paired editable read did not resolve the exact target coordinate.";
                }

                UnfencedAgentSave.MarkEditable(model, row.StoreId, _extensions);
            }
            catch (ContentWriteException editable)
            {
                // Only ContentWriteException is turned into a refusal; any other exception
                // propagates out of WriteAsync.
                modelRefusal = "The provider refused the paired editable read: " + editable.Message;
            }
        }
        else
        {
            modelRefusal = "This content source does not support paired editable reads.";
        }

        // The contract overlay, with an empty kind list, and the canonical spelling step run only
        // when the view saves on contract. The system-field overlay below runs whenever both a
        // model and a capture exist.
        if (model is not null && view.View is not null && view.SavesOnContract)
        {
            // Overlay the editing view's fields onto the paired read.
            Ixrovik.Operations.ContractEditableOverlay.Overlay(model, view.View, System.Array.Empty<ContentFieldKind>());
            AgentCanonicalSpelling.StateOn(model);
        }
        if (model is not null && view.View is not null)
        {
            Ixrovik.Operations.ContractEditableOverlay.OverlaySystemFields(
                model, view.View, _extensions?.Of<ISystemFieldSaveExtension>(row.StoreId));
        }
        else if (model is not null && view.View is null && model.Revision is null)
        {
            // A model without a view or revision takes the store's field values at this version.
            AgentCanonicalSpelling.OverlayBrowsed(
                model, ContractAgentReads.FieldsOf(row.StoreId, row.Id, row.Locale, row.Version, ContentFieldListing.Default));
        }

        // Fields come from the first available source: the paired model, then the view's own
        // capture, then a plain field listing marked unwritable.
        var result = new ItemRead(row, view, model);
        if (model is not null)
        {
            result.Fields = (model.Fields ?? []).ToList();
            result.Revision = model.Revision;
            // A read-only reason is set only when there is no revision: the model's own reason if
            // any, otherwise NoRevision.
            result.ReadOnlyReason = model.Revision is null ? (model.ReadOnlyReason ?? NoRevision) : null;
            result.Paired = true;
            // Without a revision every model field is forced unwritable, so the compact
            // fieldMetadata then lists all selected fields.
            if (result.Revision is null)
            {
                foreach (var field in result.Fields)
                {
                    field.CanWrite = false;
                }
            }
        }
        else if (view.View is not null)
        {
            // The store's own capture, read at this exact version.
            result.Fields = Synthesize(row, view.View.Fields, view.View.CanEdit);
            result.Revision = view.View.Revision?.Value;
            result.ReadOnlyReason = view.View.Revision is null ? (view.View.ReadOnlyReason ?? NoRevision) : null;
            result.Paired = true;
        }
        else
        {
            // The store denied the editing view itself: the reason is the view's refusal, then the
            // model's, then the missing revision.
            var fields = ContractAgentReads.FieldsOf(
                row.StoreId, row.Id, row.Locale, row.Version, ContentFieldListing.Default);
            // A null listing becomes an empty field list. With canEdit false, every field is
            // unwritable.
            result.Fields = Synthesize(row, fields ?? [], canEdit: false);
            result.Revision = null;
            result.ReadOnlyReason = view.Refusal ?? modelRefusal ?? NoRevision;
            result.Paired = false;
        }

        // Media facts are attached in every branch, including the refused-medium case.
        result.Media = facts;
        return result;
    }

    /// <summary>
    /// Writes the reserved parent-link pseudo-field into the given envelope: the holding storage
    /// field is readOnly and an explicit field write is refused by the reference guard, so the
    /// envelope names the field and its one write path (create-item under the parent, move-items).
    /// </summary>
    private static void WriteParentLink(Utf8JsonWriter writer, AgentItemRow row)
    {
        // Any exception from the type reader, a missing type, or no field playing the parent-link
        // role leaves the envelope without a parentLinkField property.
        ContentTypeFieldView? field;
        try
        {
            field = ContractAgentReads.TypeByKey(row.StoreId, row.TypeKey)?.FieldPlaying(ContentFieldRole.ParentLink);
        }
#pragma warning disable CA1031 // There is no catchable type hierarchy here: this is the type reader's own defect wall.
        catch (Exception)
#pragma warning restore CA1031
        {
            return;
        }

        if (field is null)
        {
            return;
        }

        writer.WriteStartObject(ParentLinkFieldProperty);
        writer.WriteString("name", field.Name);
        writer.WriteString("fieldId", field.FieldId.ToString());
        writer.WriteString("note", ParentLinkNote);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes typeKey, mimeType and size whenever facts exist. Extension, width and height are
    /// added only when present, and alternateText only when it is not blank.
    /// </summary>
    private static void WriteMedia(Utf8JsonWriter writer, ContentMediaFacts? facts)
    {
        if (facts is null)
        {
            return;
        }

        writer.WriteStartObject("media");
        writer.WriteString("typeKey", facts.TypeKey);
        writer.WriteString("mimeType", facts.MimeType);
        if (facts.Extension is not null)
        {
            writer.WriteString("extension", facts.Extension);
        }

        writer.WriteNumber("size", facts.Size);
        if (facts.Width.HasValue)
        {
            writer.WriteNumber("width", facts.Width.Value);
        }

        if (facts.Height.HasValue)
        {
            writer.WriteNumber("height", facts.Height.Value);
        }

        if (!string.IsNullOrWhiteSpace(facts.AlternateText))
        {
            writer.WriteString("alternateText", facts.AlternateText);
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// Provider-opaque JSON for the unserialized field value: a JSON string when the model carries
    /// text, JSON null when it carries none (never an empty string that would masquerade as a set
    /// value, and never an omitted property under strict-schema confinement).
    /// </summary>
    private static byte[] JsonString(string? value)
    {
        // The inner writer is disposed before ToArray so its bytes are flushed. The result is one
        // JSON token: the text abc becomes "abc" with quotes, and null becomes null.
        using var output = new MemoryStream();
        using (var writer = new Utf8JsonWriter(output))
        {
            if (value is null)
            {
                writer.WriteNullValue();
            }
            else
            {
                writer.WriteStringValue(value);
            }
        }

        return output.ToArray();
    }

    /// <summary>
    /// Null values are skipped without using up a sort position, so SortOrder runs 0, 1, 2 and so
    /// on in listing order. RawValue becomes "" for a missing value, so HasValue is what tells an
    /// empty value from an absent one.
    /// </summary>
    private static List<EditorFieldModel> Synthesize(AgentItemRow row, IReadOnlyList<FieldValue> values, bool canEdit)
    {
        var fields = new List<EditorFieldModel>(values.Count);
        var order = 0;
        foreach (var value in values)
        {
            if (value is null)
            {
                continue;
            }

            fields.Add(new EditorFieldModel
            {
                Id = value.FieldId?.ToString() ?? string.Empty,
                Item = new EditorFieldItemReferenceModel
                {
                    Database = row.StoreId,
                    Id = row.Id.ToString(),
                    Language = row.Locale,
                    Version = row.Version,
                },
                Name = value.Name,
                DisplayName = value.Name,
                Kind = value.Kind,
                SortOrder = order++,
                HasValue = value.CanonicalValue is not null,
                RawValue = value.CanonicalValue ?? string.Empty,
                CanWrite = canEdit && value.CanWrite,
                ReadOnlyReason = value.ReadOnlyReason,
                // The fallback path's value is the same unserialized contract value the RawValue
                // wrapper carries, so one value shape reaches this path too.
                ValueJson = JsonString(value.CanonicalValue),
            });
        }

        return fields;
    }

    private List<EditorFieldModel> Select(
        ItemRead read,
        GetItemsPayloadOptions options,
        out List<EditorFieldModel> componentTreeFields)
    {
        // The out list starts empty, so an early return yields no fields of either kind.
        componentTreeFields = [];
        var requested = options.Fields ?? [];
        // Requesting no names returns no fields, not all of them; only "*" selects every field.
        // For example, a null Fields option produces an empty "fields" object.
        if (requested.Length == 0)
        {
            return [];
        }

        var wildcard = requested.Any(static field => string.Equals(field, "*", StringComparison.Ordinal));
        // A field is kept if "*" was requested or any requested entry matches its name or id.
        // System fields are then dropped unless IncludeSystemFields is set.
        var selected = read.Fields
            .Where(field => field is not null && (wildcard || requested.Any(name => Matches(field, name))))
            .Where(field => options.IncludeSystemFields || !GetItemsResponsePolicy.IsSystemField(field.Name))
            .ToList();
        if (_guard is not null && selected.Count > 0)
        {
            var row = read.Row;
            // Kept fields must match the guard's answer on both id and name. A field whose id does
            // not parse is keyed with the empty GUID and must come back that way from the guard.
            var allowed = new HashSet<string>(_guard.FilterAllowedFields(row.StoreId, row.Id, row.Locale, row.Version, row.TypeKey, selected.Select(Describe).ToList())
                .Where(static field => field is not null)
                .Select(static field => KeyOf(field.Id, field.Name)), StringComparer.Ordinal);
            selected = selected.Where(field => allowed.Contains(KeyOf(IdOf(field), field.Name))).ToList();
        }

        // The split happens after the guard, so component-tree fields are also guard-filtered.
        // Both lists are ordered by SortOrder.
        componentTreeFields = selected.Where(IsComponentTree).OrderBy(static field => field.SortOrder).ToList();
        return selected.Where(field => !IsComponentTree(field)).OrderBy(static field => field.SortOrder).ToList();
    }

    private static bool Matches(EditorFieldModel field, string requested)
    {
        if (string.IsNullOrWhiteSpace(requested))
        {
            return false;
        }

        if (string.Equals(field.Name, requested, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A name match ignores case. Otherwise the trimmed request must parse as a non-empty GUID
        // equal to the field's id, so fields with no parsable id can only match by name.
        return Guid.TryParse(requested.Trim(), out var requestedId)
            && requestedId != Guid.Empty
            && IdOf(field) == requestedId;
    }

    /// <summary>
    /// An empty or unparsable Id maps to Guid.Empty.
    /// </summary>
    private static Guid IdOf(EditorFieldModel field) =>
        Guid.TryParse(field.Id, out var id) ? id : Guid.Empty;

    /// <summary>
    /// The key is the id as 32 hex digits without dashes, then "|", then the name, with a null name
    /// written as empty.
    /// </summary>
    private static string KeyOf(Guid id, string? name) => id.ToString("N") + "|" + (name ?? string.Empty);

    /// <summary>
    /// The value and lookup-source slots stay null here; PopulateLookupOptions builds its own
    /// descriptor that fills both.
    /// </summary>
    private static ContentFieldDescriptor Describe(EditorFieldModel field) =>
        new ContentFieldDescriptor(IdOf(field), field.Name, field.TypeKey, null, field.DisplayName, null, field.Kind, field.NativeType);

    /// <summary>
    /// A field counts as a component tree if either its NativeType or its TypeKey is recognized as
    /// such storage.
    /// </summary>
    private static bool IsComponentTree(EditorFieldModel field) =>
        GetItemsResponsePolicy.IsComponentTreeStorageField(field.NativeType)
        || GetItemsResponsePolicy.IsComponentTreeStorageField(field.TypeKey);

    /// <summary>
    /// Returns only the ordinary fields whose value was written; component-tree placeholders are
    /// written but not returned.
    /// </summary>
    private static List<EditorFieldModel> WriteCompact(
        Utf8JsonWriter writer,
        ItemRead read,
        IReadOnlyList<EditorFieldModel> fields,
        IReadOnlyList<EditorFieldModel> componentTreeFields,
        bool includeEmptyFields)
    {
        var payloadFields = new List<EditorFieldModel>();
        var row = read.Row;
        writer.WriteStartObject();
        writer.WriteString("id", row.Id.ToString());
        writer.WriteString("store", row.StoreId);
        writer.WriteString("name", row.Name);
        writer.WriteString("path", row.AddressPath);
        writer.WriteString("templateName", row.TypeName);
        writer.WriteString("language", row.Locale);
        writer.WriteNumber("version", row.Version);
        // A fixed 1 is written alongside the nested coordinate object.
        writer.WriteNumber("coordinateVersion", 1);
        writer.WriteStartObject("coordinate");
        writer.WriteString("store", row.StoreId);
        writer.WriteString("itemId", row.Id.ToString());
        writer.WriteString("language", row.Locale);
        writer.WriteNumber("version", row.Version);
        writer.WriteEndObject();
        // The item-level reason appears only when the read has no revision.
        if (read.Revision is null)
        {
            writer.WriteString("readOnlyReason", read.ReadOnlyReason ?? NoRevision);
        }

        writer.WriteStartObject("fields");
        foreach (var field in fields)
        {
            var rawValue = field.RawValue;
            if (!GetItemsResponsePolicy.ShouldWriteField(rawValue, includeEmptyFields))
            {
                continue;
            }

            // Each value is written as a JSON string, with a null raw value written as "".
            writer.WriteString(field.Name, rawValue ?? string.Empty);
            payloadFields.Add(field);
        }

        foreach (var field in componentTreeFields)
        {
            // Each component-tree field gets this fixed placeholder text instead of its value,
            // whatever includeEmptyFields says.
            writer.WriteString(field.Name, "[component tree omitted: this field stores the page's components as a serialized document. Use get-page-content to read component ids, field names and values; then edit-fields with the component id.]");
        }

        writer.WriteEndObject();
        // fieldMetadata names the paired read's unwritable fields, with their ids and the reason
        // each is read-only.
        var readOnlyFields = read.Paired ? fields.Where(static field => !field.CanWrite).ToList() : [];
        // Only paired reads produce fieldMetadata, so the fallback branch writes none. The list
        // comes from the selected fields before the empty-value check, so a field left out of
        // "fields" can still be listed here.
        if (readOnlyFields.Count > 0)
        {
            writer.WriteStartObject("fieldMetadata");
            foreach (var field in readOnlyFields)
            {
                writer.WriteStartObject(field.Name);
                writer.WriteString("fieldId", field.Id);
                writer.WriteBoolean("canWrite", false);
                writer.WriteBoolean("isFallback", field.IsFallback);
                writer.WriteBoolean("isStandardValue", field.IsStandardValue);
                // The item's reason is offered only when the read has no revision; otherwise a
                // field without its own reason gets ReadOnlyFieldText.
                writer.WriteString("readOnlyReason", ReadOnlyFieldReason(field, read.Revision is null ? read.ReadOnlyReason : null));
                writer.WriteEndObject();
            }

            writer.WriteEndObject();
        }

        WriteMedia(writer, read.Media);
        WriteParentLink(writer, row);
        writer.WriteEndObject();
        return payloadFields;
    }

    /// <summary>
    /// Chooses the field's own reason first, then the item's, then the fixed text, treating blank
    /// strings as absent.
    /// </summary>
    private static string ReadOnlyFieldReason(EditorFieldModel field, string? itemReason)
    {
        if (!string.IsNullOrWhiteSpace(field.ReadOnlyReason))
        {
            return field.ReadOnlyReason;
        }

        if (!string.IsNullOrWhiteSpace(itemReason))
        {
            return itemReason;
        }

        return ReadOnlyFieldText;
    }

    private List<EditorFieldModel> WriteFull(
        Utf8JsonWriter writer,
        ItemRead read,
        IReadOnlyList<EditorFieldModel> fields,
        IReadOnlyList<EditorFieldModel> componentTreeFields,
        GetItemsPayloadOptions options)
    {
        var payloadFields = new List<EditorFieldModel>();
        var row = read.Row;
        var model = read.Model ?? new EditorItemModel
        {
            Name = row.Name,
            TemplateName = row.TypeName,
            Path = row.Path ?? string.Empty,
            ParentId = row.ParentId == Guid.Empty ? string.Empty : row.ParentId.ToString(),
            HasChildren = row.HasChildren,
        };
        model.Id = row.Id.ToString();
        model.Database = row.StoreId;
        model.Language = row.Locale;
        model.Version = row.Version;
        if (read.Model is null)
        {
            model.ReadOnlyReason = read.Revision is null ? (read.ReadOnlyReason ?? NoRevision) : null;
        }

        // The model's revision is cleared before the attributes are written. WriteAsync took the
        // revision from read.Revision before calling this method, so the ledger entry is
        // unaffected.
        model.Revision = null;

        if (!options.IncludeEmptyFields)
        {
            // Empty values are removed before counting, so omittedFieldCount covers only non-empty
            // fields cut by the byte limit.
            fields = fields.Where(static field => !GetItemsResponsePolicy.IsEmptyValue(field.RawValue)).ToList();
        }

        writer.WriteStartObject();
        _writer.WriteBasicItemAttributes(writer, model);
        _writer.WriteLockingAndAccessAttributes(writer, model.State);
        writer.WriteStartArray("fields");

        var written = 0;
        ContentTypeView? type = null;
        var typeRead = false;
        foreach (var field in fields)
        {
            // The writer is shared by the whole array, so the limit applies to all bytes written
            // so far, earlier items included. A later item can therefore get no fields at all.
            if (options.MaxEditorPayloadBytes.HasValue && (writer.BytesCommitted + writer.BytesPending) >= options.MaxEditorPayloadBytes.Value)
            {
                break;
            }

            // System fields are written with Lean options and never receive lookup options.
            EditorFieldPayloadOptions? payloadOptions = GetItemsResponsePolicy.IsSystemField(field.Name)
                ? EditorFieldPayloadOptions.Lean
                : null;
            if (payloadOptions is null && _lookupOptions is not null && _lookupOptions.HasOptions(field.TypeKey))
            {
                // The type is read at most once per item, and only if some field needs lookup
                // options; it may be null.
                if (!typeRead)
                {
                    // One read of the item's type serves every field.
                    type = ContractAgentReads.TypeOf(row.StoreId, row.Id, row.Locale);
                    typeRead = true;
                }

                PopulateLookupOptions(field, row, type);
            }

            _writer.WriteField(writer, field, payloadOptions);
            payloadFields.Add(field);
            written++;
        }

        writer.WriteEndArray();

        // For example, ten fields with the limit reached after four gives written 4, omitted 6 and
        // truncated true.
        var omitted = fields.Count - written;
        if (omitted > 0)
        {
            writer.WriteBoolean("truncated", true);
            writer.WriteNumber("omittedFieldCount", omitted);
            writer.WriteString(
                "guidance",
                GetItemsResponsePolicy.BuildTruncationGuidance(
                    omitted,
                    (int)(options.MaxEditorPayloadBytes ?? 49152L)));
        }

        // The full form lists component-tree field names and one guidance string instead of
        // per-field placeholders.
        if (componentTreeFields.Count > 0)
        {
            writer.WriteStartArray("componentTreeFieldsOmitted");
            foreach (var field in componentTreeFields)
            {
                writer.WriteStringValue(field.Name);
            }

            writer.WriteEndArray();
            writer.WriteString(
                "componentTreeGuidance",
                GetItemsResponsePolicy.BuildComponentTreeGuidance(componentTreeFields.Count));
        }

        WriteMedia(writer, read.Media);
        WriteParentLink(writer, row);
        writer.WriteEndObject();
        return payloadFields;
    }

    /// <summary>
    /// Matches the contract field by id, or by exact name when the field's id is empty. When the
    /// type or the match is missing, the lookup source is passed as null.
    /// </summary>
    private void PopulateLookupOptions(EditorFieldModel field, AgentItemRow row, ContentTypeView? type)
    {
        // The enriching provider returns contract values; shape the read's own editor-field
        // identity (and the field's own type source, when its read still carries one) back to
        // contract so the provider stays contract-only.
        var id = IdOf(field);
        var contractField = type?.Fields?.FirstOrDefault(candidate =>
            candidate is not null &&
            (id != Guid.Empty ? candidate.FieldId == id : string.Equals(candidate.Name, field.Name, StringComparison.Ordinal)));
        var item = new ContentItemDescriptor(
            row.Id, row.Name, row.DisplayName, row.Path, row.StoreId, row.Locale, row.Version, Guid.Empty,
            row.TypeName, row.ParentId, row.HasChildren);
        var contractFieldValue = new ContentFieldDescriptor(
            id, field.Name, field.TypeKey, field.RawValue, field.DisplayName, contractField?.LookupSource,
            field.Kind, field.NativeType);
        _lookupOptions.Populate(field, item, contractFieldValue);
    }

    /// <summary>
    /// One item's read: its row, the store's editing view, the paired model when it resolved, and
    /// the fields, revision, read-only reason and media facts the payload is written from.
    /// </summary>
    private sealed class ItemRead(AgentItemRow row, AgentEditingView view, EditorItemModel? model)
    {
        public AgentItemRow Row { get; } = row;
        public AgentEditingView View { get; } = view;
        public EditorItemModel? Model { get; } = model;
        /// <summary>
        /// Starts empty and is replaced by ReadAsync in each branch.
        /// </summary>
        public List<EditorFieldModel> Fields { get; set; } = [];
        public string? Revision { get; set; }
        public string? ReadOnlyReason { get; set; }
        /// <summary>
        /// True when fields came from the paired model or the view's capture, false for the
        /// fallback listing; only paired reads write compact fieldMetadata.
        /// </summary>
        public bool Paired { get; set; }
        public ContentMediaFacts? Media { get; set; }
    }
}
