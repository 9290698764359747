using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.FieldSerializers;
using Ixrovik.Typo3.Contracts;
using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Protocol.Answers;

namespace Ixrovik.Typo3.Codecs;

// A TYPO3 file field holds file references (sys_file_reference rows), each naming one file (sys_file) by its uid_local. A field of one file reads as an image or an attachment, a field of several as a list of asset references.
internal static class Typo3FileField
{
    internal const string ReferenceShapeReason =
        "A file reference of this TYPO3 field names no file Ixrovik can read; it is shown read-only. Edit it in TYPO3.";
    internal const string SeveralFilesReason =
        "This TYPO3 field holds several files where it takes one; it is shown read-only. Edit it in TYPO3.";

    public static Typo3ValueRead Read(Typo3FieldDefinition field, IReadOnlyList<FileReference> files, string storeId, Func<RecordAddress, Guid?> bound)
    {
        ArgumentNullException.ThrowIfNull(field);
        if (files is null || files.Count == 0)
            return Typo3ValueRead.Empty;
        var assets = new List<ContentReferenceValue>();
        foreach (FileReference reference in files)
        {
            // One unreadable or unbound file refuses the whole field, so no partial list is edited.
            if (FileOf(reference) is not { } file)
                return Typo3ValueRead.Refused(ReferenceShapeReason);
            if (bound(file) is not { } id)
                return Typo3ValueRead.Refused(Typo3ValueCodec.UnboundTargetReason);
            assets.Add(new ContentReferenceValue(storeId, id.ToString("D"), ContentReferenceKind.Asset));
        }
        if (Typo3FieldKinds.MaxItems(field.Schema) != 1)
            return Typo3ValueRead.Of(CanonicalFieldValues.FormatReferenceList(assets));
        if (assets.Count > 1)
            return Typo3ValueRead.Refused(SeveralFilesReason);
        // An image keeps the reference's own alternative text; an attachment is the asset alone.
        return field.Kind == ContentFieldKind.Image
            ? Typo3ValueRead.Of(CanonicalFieldValues.FormatImage(new CanonicalImage(assets[0], Text(files[0], "alternative"))))
            : Typo3ValueRead.Of(assets[0].Format());
    }

    // The files the references name, in their order; references naming no readable file are left out.
    public static IEnumerable<RecordAddress> FilesOf(IReadOnlyList<FileReference> files) =>
        (files ?? []).Select(FileOf).Where(file => file is not null);

    // The file a reference names by its uid_local, a number or its decimal text.
    static RecordAddress FileOf(FileReference reference)
    {
        if (reference?.Fields is null || !reference.Fields.TryGetValue("uid_local", out JsonElement local))
            return null;
        long? uid = local.ValueKind switch
        {
            JsonValueKind.Number when local.TryGetInt64(out long number) => number,
            JsonValueKind.String when long.TryParse(local.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out long text) => text,
            _ => null
        };
        return uid is { } value && RecordAddress.IsUid(value) ? RecordAddress.Of("sys_file", value) : null;
    }

    static string Text(FileReference reference, string field) =>
        reference.Fields.TryGetValue(field, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
