using Ixrovik.Content;
using Ixrovik.Content.Editor;
using Ixrovik.EditorModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik
{
    /// <summary>
    /// Writes a field's editor instructions as a JSON object. It serializes the
    /// normalized editor model and then writes that same model as the payload.
    /// </summary>
    public class FieldSerializer
    {
        private readonly IEditorItemModelBuilder _modelBuilder;
        private readonly EditorItemPayloadWriter _payloadWriter;
        private readonly Operations.AgentLookupOptions _lookupOptions;

        /// <summary>
        /// lookupOptions is optional; without it lookup options are never populated.
        /// </summary>
        public FieldSerializer(IEditorItemModelBuilder modelBuilder,
            EditorItemPayloadWriter payloadWriter,
            Operations.AgentLookupOptions lookupOptions = null)
        {
            _modelBuilder = modelBuilder;
            _payloadWriter = payloadWriter;
            _lookupOptions = lookupOptions;
        }

        /// <summary>The editor model builder (for PreloadReferenceTargets etc.).</summary>
        public IEditorItemModelBuilder ModelBuilder => _modelBuilder;

        /// <summary>The editor model payload writer.</summary>
        public EditorItemPayloadWriter PayloadWriter => _payloadWriter;

        /// <summary>
        /// Lookup affordances source when listed fields are serialized -- see
        /// <see cref="FieldSerializationOptions.IncludeLookupOptions"/>.
        /// Writers unwired (replay) populate nothing, matching an editor GET
        /// whose source resolves nothing.
        /// </summary>
        public Operations.AgentLookupOptions LookupOptions => _lookupOptions;

        public void Serialize(EditorFieldReference field, ContentItemDescriptor owner, ContentFieldDescriptor descriptor, System.Text.Json.Utf8JsonWriter writer, string value, FieldSerializationOptions options)
        {
            EditorFieldModel model = _modelBuilder.BuildField(field, owner, value);
            // Options are added only when asked for and a source is wired; otherwise the model is
            // written as built.
            if (options?.IncludeLookupOptions == true && _lookupOptions != null)
            {
                _lookupOptions.Populate(model, owner, descriptor);
            }
            _payloadWriter.WriteField(writer, model, ToPayloadOptions(options));
        }

        /// <summary>
        /// Maps the display-serialization options onto the model payload
        /// options -- the vocabulary lives in the editor model, where both
        /// agent writers and the stable cache share it.
        /// </summary>
        public static EditorFieldPayloadOptions ToPayloadOptions(FieldSerializationOptions options)
        {
            // Returns null unless at least one omit switch is set, so default options keep the
            // full payload.
            return options is { OmitDescriptor: true } or { OmitFormatInstructions: true }
                ? new EditorFieldPayloadOptions
                {
                    OmitDescriptor = options.OmitDescriptor,
                    OmitFormatInstructions = options.OmitFormatInstructions
                }
                : null;
        }

        /// <summary>
        /// Writes a raw field value through the same item writers used for field
        /// descriptors and inline text documents. This keeps clone/source paths
        /// on the same serialization contract as editor agent descriptors.
        /// </summary>
        public void WriteFieldValue(EditorFieldReference field, ContentItemDescriptor owner, System.Text.Json.Utf8JsonWriter writer, ItemSerializationContext context, string value)
        {
            // Both arguments are checked here so a null fails before reaching the model builder.
            if (field == null) throw new ArgumentNullException(nameof(field));
            if (owner == null) throw new ArgumentNullException(nameof(owner));

            _modelBuilder.WriteFieldValue(field, owner, writer, context, value);
        }

        /// <summary>
        /// Gets the serializer type for a given field type.
        /// </summary>
        public Type GetSerializerType(string fieldType)
        {
            return _modelBuilder.GetSerializerType(fieldType);
        }
    }

    /// <summary>
    /// Produce options for serializing a field's editor-agent descriptor.
    /// Both switches shrink the bulk cached per field by
    /// <see cref="FieldDescriptorStore"/>. <see cref="OmitFormatInstructions"/>
    /// is licensed because the model still carries the rule's own instructions and
    /// the agent resolves the *effective* format (fallback included) via the
    /// field-formats service (<c>/FormatInstructions?fieldId=</c>) on demand;
    /// placeholders need none.
    /// </summary>
    public sealed class FieldSerializationOptions
    {
        /// <summary>
        /// Omit <c>descriptor</c> from the field's model payload. Lean by design:
        /// the control catalog does not read it (the field reference and model's
        /// own data carry what the displayed value needs), so it is dead weight in
        /// the per-field or list composite.
        /// </summary>
        public bool OmitDescriptor { get; set; }

        /// <summary>
        /// Omit the rich <c>formatInstructions</c> body (de-escaped authoring
        /// standard; selected by appending its sha256 to
        /// <c>/FormatInstructions</c>). The agent fetches it on demand via the
        /// field-formats service. Payload only -- the rule value stays in the
        /// model cache, where the service reads it.
        /// </summary>
        public bool OmitFormatInstructions { get; set; }

        /// <summary>
        /// List (Link) fields only: group the options the user can create a
        /// value of under the <c>allowedMode</c> content link header,
        /// with the item's <c>allowedMode</c> field as the default.
        /// The <c>GetLinkOptions</c> GraphQL query always groups; this is the
        /// mode-switch source where a group may *create* the item.
        /// Panels that only read existing values (component editors) leave
        /// it off; Lookup fields ignore it (the store or search mode is
        /// their model).
        /// </summary>
        public bool IncludeLookupOptions { get; set; }

        /// <summary>
        /// All switches off: full descriptor and format instructions, no lookup options.
        /// </summary>
        public static readonly FieldSerializationOptions Default = new();

        /// <summary>
        /// Lean descriptor intentionally omitted: regenerable from agent authoring
        /// memories. OmitFormatInstructions is the sha256-keyed payload that
        /// both writers now consult.
        /// </summary>
        public static readonly FieldSerializationOptions Lean = new()
        {
            OmitDescriptor = true,
            OmitFormatInstructions = true
        };
    }
}
