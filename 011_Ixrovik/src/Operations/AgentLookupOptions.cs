using System;
using System.Collections.Generic;
using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Content.Editor;
using Ixrovik.EditorModel;

namespace Ixrovik.Operations
{
    /// <summary>
    /// The agent-facing lookup picker: the <c>lookupOptions</c> array the
    /// Read Content payload carries beside a <c>lookupSource</c> field
    /// (ixrovik-editor-api.md, Agent Write Contract). It renders the options exactly as
    /// the editor bundle receives them - the same resolver, the same
    /// <see cref="LookupSourceOption"/> to <see cref="EditorFieldOptionModel"/> reduction
    /// as <see cref="Content.Editor.EditorStateBuilder.Build"/>, the same payload shape -
    /// and enforces the same caps as the Save payload validation, so an agent writing
    /// the value sees what the form would show it, without being confined to the
    /// 50-option picker affordance.
    /// </summary>
    public class AgentLookupOptions
    {
        /// <summary>The most options carried for one form picker (ixrovik-editor-api.md, Save Payload).</summary>
        public const int MaxOptions = 100;

        private readonly LookupSourceResolver _resolver;

        public AgentLookupOptions(LookupSourceResolver resolver)
        {
            _resolver = resolver;
        }

        /// <summary>True when a picker of this field type has a provider to resolve.</summary>
        public bool HasOptions(string fieldType)
        {
            return _resolver != null && _resolver.HasProvidedOptions(fieldType);
        }

        /// <summary>
        /// The picker options this field's source offers, rendered as the
        /// EditorContentModel encodes them, or null when the picker has no provider or no
        /// options to show - exactly the condition under which the payload omits the array.
        /// </summary>
        /// <param name="truncated">
        /// Whether the source offered more options than the picker carries
        /// (<see cref="MaxOptions"/>) - the same signal the payload sets, so a consumer can
        /// say so instead of presenting a partial answer as the whole set.
        /// </param>
        public IReadOnlyList<EditorFieldOptionModel> Resolve(
            ContentItemDescriptor owner, ContentFieldDescriptor field, out bool truncated)
        {
            truncated = false;

            // The same null answer covers a missing owner or field and a type with no provider, so
            // callers cannot tell these cases apart.
            if (owner == null || field == null || !HasOptions(field.TypeKey))
                return null;

            IList<LookupSourceOption> options;

            try
            {
                // This blocks on the async resolver, so Resolve is synchronous for its callers.
                // Any exception here, including a missing result, becomes a null picker.
                options = ListingBridge.Wait(_resolver.ResolveForFieldAsync(owner, field)).Options;
            }
            catch (Exception)
            {
                return null; // an unreadable source is an empty picker, not a failed read
            }

            if (options == null || options.Count == 0)
                return null;

            var rendered = new List<EditorFieldOptionModel>();

            foreach (var option in options)
            {
                // The cap counts rendered options, not source options, so skipped entries do not
                // use up any of the 100 slots.
                if (rendered.Count >= MaxOptions)
                    break;

                // The option's Name stands in when Value is null, and the label falls back to the
                // value, so every rendered option shows some text.
                var value = option.Value ?? option.Name;

                if (string.IsNullOrEmpty(value))
                    continue;

                rendered.Add(new EditorFieldOptionModel { Value = value, Label = option.Label ?? value });
            }

            // Counted before filtering, so options skipped for lacking a value also raise the
            // truncated flag even when fewer than MaxOptions were kept; for example 3 options with
            // one valueless gives 2 rendered and truncated true.
            truncated = options.Count > rendered.Count;
            return rendered;
        }

        /// <summary>
        /// Renders the options onto the model the JSON payload is built from, so the
        /// hand-built response carries them through <see cref="EditorItemPayloadWriter"/>
        /// like every other agent-facing payload in the editor API.
        /// </summary>
        public void Populate(EditorFieldModel model, ContentItemDescriptor owner, ContentFieldDescriptor field)
        {
            if (model == null)
                return;

            // Null options with truncated false come through here too, so the model always
            // reflects the latest resolve.
            model.LookupOptions = Resolve(owner, field, out var truncated);
            model.LookupOptionsTruncated = truncated;
        }

        /// <summary>
        /// Writes the options inline, for the response builders that serialize the
        /// lookup field themselves and no other extra.
        /// </summary>
        public bool Write(Utf8JsonWriter writer, ContentItemDescriptor owner, ContentFieldDescriptor field)
        {
            if (writer == null)
                return false;

            // Write returns false without writing anything when there are no options, which lets
            // the caller leave the field out altogether.
            var options = Resolve(owner, field, out var truncated);

            if (options == null)
                return false;

            EditorItemPayloadWriter.WriteLookupOptions(writer, options, truncated);
            return true;
        }
    }
}
