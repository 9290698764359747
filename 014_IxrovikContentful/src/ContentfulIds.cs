using System;
using System.Security.Cryptography;
using System.Text;
using Ixrovik.Utils;

namespace Ixrovik.Contentful;

/// <summary>
/// Stable Runtime-side identities for Contentful entries, assets and the
/// template/page-type schema. Contentful allots its own opaque base62 SysIds;
/// Runtime maps each to a stable GUID: ids that are GUIDs in 32-digit form win,
/// anything else is derived deterministically (MD5 of the kind and the id), so
/// one entry, asset or content type always yields the same identity across
/// sync runs and restarts.
/// </summary>
public static class ContentfulIds
{
    /// <summary>
    /// Fixed roots come from reserved kind and id pairs, so they match on every run.
    /// </summary>
    public static readonly Guid Root = Derive("root", "site");
    public static readonly Guid BlocksRoot = Derive("root", "blocks");
    public static readonly Guid CompositionDevice = Derive("root", "composition-device");
    public static readonly Guid MediaRoot = Derive("root", "media");

    /// <summary>
    /// "N" accepts only 32 hex digits without dashes; any other form, dashed GUIDs included, is
    /// hashed.
    /// </summary>
    public static Guid Entry(string entryId)
        => Guid.TryParseExact(entryId, "N", out var g) ? g : Derive("entry", entryId);

    public static Guid Asset(string assetId)
        => Guid.TryParseExact(assetId, "N", out var g) ? g : Derive("asset", assetId);

    /// <summary>The locale-specific blob id for a Contentful asset media value.</summary>
    public static Guid AssetBlob(string assetId, string fileUrl)
        => Derive("asset-blob", assetId + ":" + fileUrl);

    /// <summary>The locale-specific blob id for a byte upload accepted by Contentful's file service.</summary>
    public static Guid AssetUploadBlob(string assetId, string uploadKey)
        => Derive("asset-blob", assetId + ":upload:" + uploadKey);

    /// <summary>
    /// Content type ids are always hashed, never parsed, so a GUID-shaped type id still gets a
    /// derived identity.
    /// </summary>
    public static Guid Template(string contentTypeId) => Derive("ctype", contentTypeId);

    /// <summary>Stable identity for a field within a content type.</summary>
    public static Guid TemplateField(string contentTypeId, string fieldId)
        => Derive("ctype-field", contentTypeId + ":" + fieldId);

    /// <summary>The per-type folder that holds materialised block entries.</summary>
    public static Guid BlocksFolder(string contentTypeId) => Derive("blocks", contentTypeId);

    public static string Format(Guid id) => ContentIdFormat.Braced(id);

    /// <summary>
    /// Accepts any GUID format Guid.TryParse reads, unlike the "N" form Entry and Asset use; null
    /// or unparsable gives null.
    /// </summary>
    public static Guid? TryParse(string? token) => Guid.TryParse(token, out var g) ? g : null;

    /// <summary>
    /// The prefix and kind keep entry, asset and type ids apart, so one raw id never collides
    /// across kinds. MD5's 16 bytes fill the GUID exactly; it serves as a stable mapping only.
    /// </summary>
    private static Guid Derive(string kind, string id)
    {
        var hash = MD5.HashData(Encoding.UTF8.GetBytes("ixrovik-contentful:" + kind + ":" + id));
        return new Guid(hash);
    }
}
