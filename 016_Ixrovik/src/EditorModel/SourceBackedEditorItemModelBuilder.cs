/*
 * Turns a source item into an EditorItemModel by mapping its identity and state, computing its
 * icons and an optional 96x96 thumbnail, and building one EditorFieldModel per source field. Field
 * serializers registered at construction are found by the field's TypeKey, ignoring case. A field
 * type with no serializer gets its value as a plain JSON string and no custom properties. Each
 * field's value and custom properties are rendered once into byte arrays through a pooled buffer,
 * ready for a writer to splice in raw.
 */
namespace Ixrovik.EditorModel;

using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Ixrovik.Content.Editor;

public sealed class SourceBackedEditorItemModelBuilder
{
    private readonly Dictionary<string, IEditorFieldValueSerializer> _serializers = new(StringComparer.OrdinalIgnoreCase);

    public SourceBackedEditorItemModelBuilder(IEnumerable<IEditorFieldValueSerializer> serializers)
    {
        foreach (var serializer in serializers ?? Enumerable.Empty<IEditorFieldValueSerializer>())
        {
            foreach (var fieldType in serializer.FieldTypes ?? Enumerable.Empty<string>())
            {
                // A later serializer that claims the same field type replaces the earlier one. A
                // null serializer list or type list is treated as empty.
                _serializers[fieldType] = serializer;
            }
        }
    }

    public EditorItemModel Build(
        EditorItemSourceModel source,
        EditorBuildContext context,
        bool includeImages = true)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        if (context == null) throw new ArgumentNullException(nameof(context));

        var model = new EditorItemModel
        {
            Id = source.Id.ToString(),
            Name = source.Name,
            TemplateId = source.TypeKey ?? source.TemplateId.ToString(),
            TemplateName = source.TemplateName,
            Language = source.Language,
            Version = source.Version,
            Versions = source.Versions,
            Path = source.Path,
            PathIsAddress = source.PathIsAddress,
            IdPath = source.IdPath,
            Database = source.Database,
            Revision = source.Revision,
            ReadOnlyReason = source.ReadOnlyReason,
            UncheckedReason = source.UncheckedReason,
            UncheckedReasonCode = source.UncheckedReasonCode,
            ParentId = source.ParentId.ToString(),
            MainItemId = source.MainItemId?.ToString(),
            HasLayout = source.HasLayout,
            Icon = EditorIconUrl.ForItem(source.IconPath, large: false),
            LargeIcon = EditorIconUrl.ForItem(source.IconPath, large: true),
            HasChildren = source.HasChildren,
            State = source.State ?? new EditorItemStateModel(),
            CustomProperties = source.CustomProperties ?? Array.Empty<EditorItemPropertyModel>(),
            Security = source.Security
        };
        // With includeImages false, IsImageMedia stays false, so the writer leaves out the
        // thumbnail.
        if (includeImages && source.IsImageMedia)
        {
            model.IsImageMedia = true;
            // The preview address is used only when both FindRegistration and Access are present.
            // Otherwise a plain media URL capped at 96 by 96 is built.
            model.Thumbnail = context.FindRegistration != null && context.Access != null
                ? Serializers.EditorMediaPreview.AddressOf(
                    context,
                    source.Database,
                    source.Id,
                    source.Language,
                    source.Version,
                    new Ixrovik.Content.Contracts.ContentMediaPreviewOptions(
                        96, 96, null, null, false, null, false, false, context.RequestOrigin))
                : Ixrovik.Media.MediaUrl.Build(
                    source.Id,
                    new Ixrovik.Media.MediaUrlOptions { MaxWidth = 96, MaxHeight = 96 },
                    context.RequestOrigin);
        }

        if (source.Fields != null)
        {
            // Each field is built from its own RawValue. ToList materializes the list so that the
            // CanWrite override runs once per field.
            model.Fields = source.Fields
                .Select(field => BuildField(field, field.RawValue, context))
                .Select(field =>
                    {
                        if (source.ReadOnlyReason != null)
                        {
                            // On a read-only item, every field's CanWrite is cleared in the model
                            // itself, on top of the writer's own masking.
                            field.CanWrite = false;
                        }
                        return field;
                    })
                .ToList();
        }

        return model;
    }

    /// <summary>
    /// Turns one registered-field source into a serializable model.
    /// </summary>
    public EditorFieldModel BuildField(EditorFieldSourceModel field, string? value, EditorBuildContext context)
    {
        if (field == null) throw new ArgumentNullException(nameof(field));

        // A null or unregistered TypeKey leaves resolved null.
        _serializers.TryGetValue(field.TypeKey ?? string.Empty, out var resolved);
        return new EditorFieldModel
        {
            Id = field.Id.ToString(),
            Item = field.Item,
            Name = field.Name,
            DisplayName = field.DisplayName,
            ShortDescription = field.ShortDescription ?? string.Empty,
            TypeKey = field.TypeKey,
            Kind = field.Kind,
            NativeType = field.NativeType,
            SortOrder = field.SortOrder,
            SectionSortOrder = field.SectionSortOrder,
            Section = field.Section,
            IsFallback = field.IsFallback,
            HasValue = field.HasValue,
            FallbackChain = field.FallbackChain ?? Array.Empty<EditorFieldFallbackLinkModel>(),
            IsShared = field.IsShared,
            IsStandardValue = field.IsStandardValue,
            RawValue = value,
            CanWrite = field.CanWrite,
            AllowedValues = field.AllowedValues,
            AllowsEmpty = field.AllowsEmpty,
            LinkTargets = field.LinkTargets,
            LinkParts = field.LinkParts,
            FormatInstructions = EditorFieldFormatInstructions.For(field.TypeKey),
            CustomPropertiesJson = resolved == null
                ? null
                : CaptureJson(writer => resolved.WriteCustomProperties(field, context, writer)),
            ValueJson = CaptureJson(writer => WriteFieldValue(field, value, context, writer))
        };
    }

    public void WriteFieldValue(EditorFieldSourceModel field, string? value, EditorBuildContext context, Utf8JsonWriter writer)
    {
        if (_serializers.TryGetValue(field.TypeKey ?? string.Empty, out var resolved))
        {
            resolved.WriteValue(field, value, context, writer);
            return;
        }
        // With no serializer, the value is written as a JSON string, or as null when it is null.
        writer.WriteStringValue(value);
    }

    public Type? GetSerializerType(string fieldType)
    {
        if (string.IsNullOrWhiteSpace(fieldType))
        {
            return null;
        }

        // Returns the registered serializer's runtime type. A blank or unknown field type gives
        // null.
        return _serializers.TryGetValue(fieldType, out var serializer)
            ? serializer.GetType()
            : null;
    }

    private static byte[] CaptureJson(Action<Utf8JsonWriter> write)
    {
        using var buffer = new PooledJsonBuffer();
        // The inner writer is disposed, which flushes it, before ToArray reads the bytes. The copy
        // is returned because the pooled array goes back to the pool when the buffer is disposed.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            write(writer);
            writer.Flush();
        }
        return buffer.ToArray();
    }

    private sealed class PooledJsonBuffer : IBufferWriter<byte>, IDisposable
    {
        /// <summary>
        /// The pool may hand back an array longer than 256 bytes, and the whole length is used as
        /// capacity.
        /// </summary>
        private byte[] _buffer = ArrayPool<byte>.Shared.Rent(256);
        private int _written;

        public void Advance(int count)
        {
            // Comparing against length minus count rejects an overrun without computing _written +
            // count.
            if (count < 0 || _written > _buffer.Length - count)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }
            _written += count;
        }

        public Memory<byte> GetMemory(int sizeHint = 0)
        {
            EnsureCapacity(sizeHint);
            return _buffer.AsMemory(_written, _buffer.Length - _written);
        }

        public Span<byte> GetSpan(int sizeHint = 0)
        {
            EnsureCapacity(sizeHint);
            return _buffer.AsSpan(_written, _buffer.Length - _written);
        }

        public byte[] ToArray()
        {
            // Only the bytes written so far are copied. A rented array's tail may hold stale data.
            var copy = new byte[_written];
            Buffer.BlockCopy(_buffer, 0, copy, 0, _written);
            return copy;
        }

        public void Dispose()
        {
            var rented = _buffer;
            // The fields are reset before the rented array is returned to the pool.
            _buffer = Array.Empty<byte>();
            _written = 0;
            ArrayPool<byte>.Shared.Return(rented);
        }

        private void EnsureCapacity(int sizeHint)
        {
            if (sizeHint < 0) throw new ArgumentOutOfRangeException(nameof(sizeHint));
            // A zero hint still guarantees at least one free byte.
            if (sizeHint == 0) sizeHint = 1;
            if (sizeHint <= _buffer.Length - _written) return;

            // Growth takes the larger of the exact need and double the current length. For
            // example, length 256 with 250 written and a hint of 10 needs 260, so 512 is rented.
            // The written bytes are copied over before the old array is returned.
            var expanded = ArrayPool<byte>.Shared.Rent(Math.Max(_written + sizeHint, _buffer.Length * 2));
            Buffer.BlockCopy(_buffer, 0, expanded, 0, _written);
            ArrayPool<byte>.Shared.Return(_buffer);
            _buffer = expanded;
        }
    }
}
