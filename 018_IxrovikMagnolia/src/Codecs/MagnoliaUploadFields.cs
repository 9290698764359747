using Ixrovik.Content.Contracts;
using Ixrovik.FieldSerializers;
using Ixrovik.Magnolia.Contracts;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Protocol.Requests;

namespace Ixrovik.Magnolia.Codecs;

/// <summary>
/// Magnolia's upload fields: an upload keeps its file in a child node of the item, named by the
/// field's file node (per locale where the field is localized). The canonical value is the
/// reference of that file node as an asset; a write names the stored file the node is to hold.
/// </summary>
internal static class MagnoliaUploadFields
{
    /// <summary>
    /// How one upload field is written: the file node's <paramref name="Name"/>, the file node it
    /// holds now (<paramref name="Before"/>), the file to write (<paramref name="Write"/>, null to
    /// remove the file), whether nothing changes, or why the value cannot be stored
    /// (<paramref name="Applicability"/> when the field itself, not the value, is the cause).
    /// </summary>
    internal sealed record FileEncoding(string Name, NodeAddress? Before, FileWrite? Write, bool IsUnchanged,
        string? Refusal = null, bool Applicability = false)
    {
        public static FileEncoding Refused(string name, string refusal, bool applicability) =>
            new(name, null, null, false, refusal, applicability);
    }

    /// <summary>The file node the field keeps in <paramref name="locale"/>, or null when the item holds none.</summary>
    public static NodeChild? FileNodeOf(MagnoliaNode node, MagnoliaFieldDefinition field, MagnoliaSchema schema, string locale)
    {
        if (field.File is not { } file)
            return null;
        var name = NameOf(file, field, schema, locale);
        return (node.Record.Children ?? Array.Empty<NodeChild>()).FirstOrDefault(child => child.Name == name);
    }

    /// <summary>
    /// The field's canonical value in <paramref name="locale"/>: the file node's reference, empty when
    /// the item holds no file, or the refusal when Ixrovik shows no identity for the file node.
    /// </summary>
    public static MagnoliaValueRead Read(MagnoliaNode node, MagnoliaFieldDefinition field, MagnoliaSchema schema, string locale,
        string storeId, Func<NodeAddress, Guid?> known)
    {
        if (FileNodeOf(node, field, schema, locale) is not { } file)
            return MagnoliaValueRead.Empty;
        if (!Guid.TryParseExact(file.Uuid, "D", out var uuid) || known(NodeAddress.Of(node.Workspace, uuid)) is not { } id)
            return MagnoliaValueRead.Refused("This upload's file has no identity Ixrovik shows (it is not readable, or its identity conflicts); the field is shown read-only.");
        return MagnoliaValueRead.Of(new ContentReferenceValue(storeId, id.ToString("D"), ContentReferenceKind.Asset).Format());
    }

    /// <summary>Every file node the field keeps, in every locale it is kept in.</summary>
    public static IEnumerable<NodeAddress> TargetsOf(MagnoliaNode node, MagnoliaFieldDefinition field, MagnoliaSchema schema)
    {
        foreach (var locale in field.Localized ? schema.Locales : [schema.DefaultLocale])
        {
            if (FileNodeOf(node, field, schema, locale) is { } file && Guid.TryParseExact(file.Uuid, "D", out var uuid))
                yield return NodeAddress.Of(node.Workspace, uuid);
        }
    }

    /// <summary>
    /// The write of <paramref name="canonical"/> (an attachment reference, or null to remove the file)
    /// into the field's file node in <paramref name="locale"/>, with <paramref name="resolve"/> giving
    /// the node a referenced id names.
    /// </summary>
    public static FileEncoding Encode(MagnoliaNode node, MagnoliaFieldDefinition field, MagnoliaSchema schema, string locale,
        string? canonical, string storeId, Func<Guid, NodeAddress?> resolve)
    {
        if (field.File is not { } file)
            return FileEncoding.Refused(field.Name, "Magnolia's connector does not state where this upload field keeps its file; it is not written.", true);
        var name = NameOf(file, field, schema, locale);
        if (!file.Writable)
            return FileEncoding.Refused(name, "This Magnolia upload field keeps its file in a node of a reserved name; it is not written.", true);

        var now = FileNodeOf(node, field, schema, locale) is { } held && Guid.TryParseExact(held.Uuid, "D", out var heldUuid)
            ? NodeAddress.Of(node.Workspace, heldUuid)
            : null;

        // No value removes the file; with none held there is nothing to do.
        if (string.IsNullOrWhiteSpace(canonical))
            return new FileEncoding(name, now, null, now is null);

        if (!CanonicalFieldValues.TryParseAttachment(canonical, out var reference) || reference is null)
            return FileEncoding.Refused(name, "The value is not a file reference.", false);
        if (!StringComparer.Ordinal.Equals(reference.Store, storeId))
            return FileEncoding.Refused(name, $"The file names an item of another store ({reference.Store}); Magnolia keeps only its own files.", true);
        if (!Guid.TryParseExact(reference.Target, "D", out var id) || resolve(id) is not { } source)
            return FileEncoding.Refused(name, "The file names no item of this Magnolia site that your Magnolia user may read.", true);

        // The file the node already holds is not written again.
        return source.Equals(now)
            ? new FileEncoding(name, now, null, true)
            : new FileEncoding(name, now, new FileWrite(file.Type, source.Workspace, source.Uuid), false);
    }

    /// <summary>The file node's name in <paramref name="locale"/>: the declared name, suffixed per locale where the field is localized.</summary>
    private static string NameOf(MagnoliaFileNode file, MagnoliaFieldDefinition field, MagnoliaSchema schema, string locale) =>
        schema.PropertyOf(file.Name, field.Localized, locale);
}
