using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Identity;
using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>Every Umbraco item's native identity is its key. <see cref="NativeIdentityOf"/>
/// hands the UI that key together with an app link into the Umbraco back office; on block
/// content, the owner's page opens instead (<see cref="LinkOf"/>): the block itself has no
/// page of its own.</summary>
internal sealed class UmbracoNativeIdentity : INativeIdentityExtension, IContentExtension
{
    /// <summary>The label the UI shows next to document keys.</summary>
    public const string DocumentLabel = "Umbraco key";

    /// <summary>The media items' label.</summary>
    public const string MediaLabel = "Umbraco media key";

    /// <summary>The label of a link that opens the item itself.</summary>
    public const string BackOfficeLinkLabel = "Open in the Umbraco back office";

    /// <summary>The label of a link that opens a block's owning page.</summary>
    public const string BlockPageLinkLabel = "Open its page in the Umbraco back office";

    /// <summary>
    /// Null back office means no links are produced at all; only the shared Instance is built that
    /// way.
    /// </summary>
    private readonly Uri? _backOffice;
    private readonly UmbracoTypeCatalog? _types;
    private readonly IReadOnlyList<string> _cultures;

    private UmbracoNativeIdentity(Uri? backOffice, UmbracoTypeCatalog? types, IReadOnlyList<string> cultures)
    {
        _backOffice = backOffice;
        _types = types;
        _cultures = cultures;
    }

    /// <summary>
    /// The section path is resolved against the public base URI; without a trailing slash on that
    /// URI its last segment is replaced rather than extended.
    /// </summary>
    internal static UmbracoNativeIdentity For(UmbracoMount mount) => new(
        new Uri(mount.PublicBaseUri, "umbraco/section/"), mount.Types, mount.Languages.Select(language => language.IsoCode).ToArray());

    public NativeIdentity? NativeIdentityOf(ContentStub item)
    {
        var nativeId = item?.Reference.NativeId;
        // Items without a native key and the store's root get no identity, so the UI shows nothing
        // for them.
        if (string.IsNullOrEmpty(nativeId) || UmbracoStoreIds.IsRoot(item!.Reference.ItemId))
        {
            return null;
        }

        var label = item.IsMediaItem ? MediaLabel : DocumentLabel;
        return new NativeIdentity(label, nativeId, LinkOf(item));
    }

    /// <summary>
    /// The item's workspace in the back office: media and documents live in separate sections.
    /// A block item links to its owner's page instead. A culture rides along where the item's
    /// own type varies by it and the mount knows the variant's ISO code.</summary>
    private NativeAppLink? LinkOf(ContentStub item)
    {
        // Component types have no workspace of their own, and without a back-office URI no link
        // can be built.
        if (_backOffice is null || item.Schema.TypeKey == "umbraco:component-type")
        {
            return null;
        }

        // Folder items are matched by their media type key and routed to the media section like
        // any other media item.
        if (item.IsMediaItem || item.Schema.TypeKey == UmbracoContentBrowse.FolderMediaType.ToString("D"))
        {
            return Link($"media/workspace/media/edit/{UmbracoStoreIds.NativeIdOf(item.Reference.ItemId)}", BackOfficeLinkLabel);
        }

        // A block opens its owner's page, always with the culture segment requested for the
        // owner's locale.
        if (item.Owner is { } page)
        {
            return Link(DocumentPath(page.ItemId, page.Locale, true), BlockPageLinkLabel);
        }

        // A type that cannot be parsed or found in the catalog is treated as invariant, so no
        // culture is appended.
        var variesByCulture = Guid.TryParse(item.Schema.TypeKey, out var typeKey)
            && _types?.Find(typeKey) is { VariesByCulture: true };
        return Link(DocumentPath(item.Reference.ItemId, item.Reference.Locale, variesByCulture), BackOfficeLinkLabel);
    }

    private string DocumentPath(Guid document, string locale, bool variesByCulture)
    {
        var path = $"content/workspace/document/edit/{UmbracoStoreIds.NativeIdOf(document)}";
        if (!variesByCulture)
        {
            return path;
        }

        // The locale is matched case-insensitively against the mount's ISO codes, and the mount's
        // own spelling is used; an unknown locale leaves the path without a culture.
        var culture = _cultures.FirstOrDefault(iso => string.Equals(iso, locale, StringComparison.OrdinalIgnoreCase));
        return culture is null ? path : $"{path}/{Uri.EscapeDataString(culture)}";
    }

    private NativeAppLink Link(string path, string label)
    {
        // Only reached after LinkOf has returned early on a null back office, so the
        // null-forgiving use holds.
        return new NativeAppLink(new Uri(_backOffice!, path), label);
    }

    public static UmbracoNativeIdentity Instance { get; } = new(null, null, Array.Empty<string>());
}
