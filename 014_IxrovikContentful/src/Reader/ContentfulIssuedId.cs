namespace Ixrovik.Contentful.Reader;

/// <summary>One deterministic id issued for a Contentful resource, as a row records it.</summary>
public sealed record ContentfulIssuedId(string StoreId, Guid ItemId, ContentfulIssuedIdKind Kind, string SysId)
{
    /// <summary>
    /// A blob's id depends on both the sys id and the absolute file URL, so the same asset under
    /// two files gets two ids.
    /// </summary>
    public static ContentfulIssuedId For(string storeId, ContentfulIssuedIdKind kind, string sysId, string? fileUrl = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        ArgumentException.ThrowIfNullOrWhiteSpace(sysId);

        var itemId = kind switch
        {
            ContentfulIssuedIdKind.Entry => ContentfulIds.Entry(sysId),
            ContentfulIssuedIdKind.Asset => ContentfulIds.Asset(sysId),
            ContentfulIssuedIdKind.Blob => ContentfulIds.AssetBlob(
                sysId,
                AbsoluteFileUrl(fileUrl ?? throw new ArgumentException("A blob row names its file URL.", nameof(fileUrl)))),
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };

        return new ContentfulIssuedId(storeId, itemId, kind, sysId);
    }

    /// <summary>A protocol-relative file URL made absolute over https.</summary>
    public static string AbsoluteFileUrl(string url)
    {
        return url.StartsWith("//", StringComparison.Ordinal) ? "https:" + url : url;
    }

    /// <summary>Whether the sys id is itself a GUID, which a blob's never counts as.</summary>
    public bool IsGuidShaped => Kind != ContentfulIssuedIdKind.Blob && Guid.TryParseExact(SysId, "N", out _);
}
