using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Changes;
using Ixrovik.Integrations.Kit;
using Ixrovik.Media;
using Ixrovik.Umbraco.Http;
using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// The Umbraco storage contract's media (binary) capability: media files are read through
/// Umbraco's management gateway, previews through its resize URLs, and writes go through its
/// management API — the file uploads through the temporary-file endpoint under a key of Ixrovik's
/// choosing, and the medium is created or updated with an umbracoFile value naming that key. The
/// media type decides what the medium takes: no media type allowed for the file, no upload.
/// </summary>
internal sealed partial class UmbracoContentMedia : IContentMedia
{
    public const string FolderRequired =
        "This Umbraco store keeps its media in folders: an upload names the media folder it goes into. Nothing was uploaded.";

    private const string NothingUploaded = "Nothing was uploaded.";

    private const string Medium = "medium";

    private const string NothingChanged = "Nothing was changed.";

    private readonly UmbracoStoreReads _reads;
    private readonly UmbracoReader _reader;
    private readonly UmbracoWriterRights _writers;
    private readonly ItemWriteLanes<Guid> _lanes;
    private readonly ContentChangeFeed? _changes;
    private readonly UmbracoMediaState _state;
    private readonly UmbracoManagementGateway _service;
    private readonly Uri _baseUri;
    private readonly Uri _publicBaseUri;
    private readonly Guid? _defaultFolder;
    private readonly MediaMetadataResolver _metadata;
    private readonly string _backendId;

    internal UmbracoContentMedia(
        UmbracoStoreReads reads,
        UmbracoReader reader,
        UmbracoWriterRights writers,
        ItemWriteLanes<Guid> lanes,
        ContentChangeFeed? changes,
        UmbracoMediaState state,
        UmbracoManagementGateway service,
        Uri baseUri,
        Guid? defaultFolder = null,
        MediaMetadataResolver? metadata = null,
        Uri? publicBaseUri = null)
    {
        _reads = reads ?? throw new ArgumentNullException(nameof(reads));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _writers = writers ?? throw new ArgumentNullException(nameof(writers));
        _lanes = lanes ?? throw new ArgumentNullException(nameof(lanes));
        _changes = changes;
        _state = state ?? throw new ArgumentNullException(nameof(state));
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _baseUri = baseUri ?? throw new ArgumentNullException(nameof(baseUri));

        // The origin addresses are handed out on; without one of its own, the base address.
        _publicBaseUri = publicBaseUri ?? baseUri;
        // An empty Guid counts as no default folder, so uploads at the root stay at the root.
        _defaultFolder = defaultFolder is { } chosen && chosen != Guid.Empty ? chosen : null;
        _metadata = metadata ?? new MediaMetadataResolver();
        _backendId = UmbracoStoreIds.BackendIdFor(reads.StoreId);
    }

    /// <summary>The same gate the mutation handlers apply: a store that cannot be served writes nothing.</summary>
    private bool Writable => _reads.PackagePresent;

    public ContentMediaBinary? OpenBinary(ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // Binaries come only from the unversioned view of a medium that is not moving.
        if (reference.IsMoving || !reference.Version.IsUnversioned)
        {
            return null;
        }

        var item = MediumOf(reference, nameof(OpenBinary));
        if (item is null)
        {
            return null;
        }

        var path = FilePath(item);
        if (path is null)
        {
            return null;
        }

        var exact = Exact(item.Id, reference.Locale);
        var extension = UmbracoMediaValues.ExtensionOf(item);
        var mime = MediaMetadataResolver.ResolveMimeType(extension ?? string.Empty);
        var package = _reader.Gateways.Management;
        return new ContentMediaBinary(
            exact,
            mime!,
            () =>
            {
                try
                {
                    // The fetch runs only when the stream is opened, and it blocks. The
                    // cancellation token is None, because a stream factory has none to hand on.
                    return new MemoryStream(UmbracoStoreReads.Run(() => package.GetMediaFileAsync(path, CancellationToken.None)), writable: false);
                }
                catch (UmbracoRefusedException refused) when (refused.Kind == UmbracoRefusalKind.NotFound)
                {
                    // Deleted between the view's read and this: the binary contract's
                    // "cannot be read right now".
                    return null;
                }
            },
            size: UmbracoMediaValues.SizeOf(item),
            fileName: UmbracoMediaValues.FileNameOf(item));
    }

    public ContentMediaFolderType FolderType() => ContentMediaFolderType.Of(UmbracoContentBrowse.FolderMediaType.ToString("D"));

    /// <summary>No alternate text here: Umbraco's media type keeps none.</summary>
    public ContentMediaAltText AltText() => ContentMediaAltText.None;

    public ContentMediaFacts? FactsOf(ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // Unlike OpenBinary, a moving reference still gets facts.
        if (!reference.IsMoving && !reference.Version.IsUnversioned)
        {
            return null;
        }

        var item = MediumOf(reference, nameof(FactsOf));
        return item is null ? null : Facts(item, Exact(item.Id, reference.Locale));
    }

    public string? PreviewAddressOf(ContentRef reference, ContentMediaPreviewOptions options)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(options);

        var item = MediumOf(reference, nameof(PreviewAddressOf));
        var path = item is null ? null : FilePath(item);
        if (item is null || path is null)
        {
            return null;
        }

        // A width or height given for a crop takes precedence over the max bounds; for example,
        // Width 300 with MaxWidth 800 gives 300, cropped.
        var cropped = options.Width is > 0 || options.Height is > 0;
        var maxWidth = cropped ? options.Width : options.MaxWidth;
        var maxHeight = cropped ? options.Height : options.MaxHeight;

        // No bounds: the medium exactly as Umbraco stores it; bounds: a resized sibling URL from
        // Umbraco. A thumbnail asked without bounds still gets the fixed square.
        if ((maxWidth is null or <= 0) && (maxHeight is null or <= 0))
        {
            if (!options.Thumbnail)
            {
                return Absolute(path);
            }

            return Resized(item.Id, path, 200, 200, "Crop");
        }

        // One axis only: a square of that size; both: the requested box, cropped when asked,
        // otherwise fitted inside.
        var width = maxWidth is > 0 ? maxWidth.Value : maxHeight!.Value;
        var height = maxHeight is > 0 ? maxHeight.Value : width;
        return Resized(item.Id, path, width, height, cropped || options.Thumbnail ? "Crop" : "Max");
    }

    private string? Resized(Guid id, string path, int width, int height, string mode)
    {
        // The key includes path, size and mode, for example "/media/a.jpg|200x200|Crop". It only
        // covers addresses that were found, so a missing URL is looked up again each time.
        var cacheKey = path + "|" + width.ToString(System.Globalization.CultureInfo.InvariantCulture) + "x"
            + height.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + mode;
        if (_state.Address(cacheKey) is { } cached)
        {
            return cached;
        }

        var urls = UmbracoStoreReads.Run(() =>
            _reader.Gateways.Management.GetResizeUrlsAsync([id], width, height, mode, CancellationToken.None));
        var found = urls.FirstOrDefault(row => row.Id == id);
        var url = found?.UrlInfos.Select(info => info.Url).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        if (url is null)
        {
            return null;
        }

        var address = Absolute(url);
        _state.KeepAddress(cacheKey, address);
        return address;
    }

    private UmbracoItem? MediumOf(ContentRef reference, string member)
    {
        if (!Serves(reference) || UmbracoStoreIds.IsRoot(reference.ItemId)
            || _reads.Blocks.DocumentOf(reference.ItemId) is not null)
        {
            return null;
        }

        var item = _reads.Point(_reader, reference.ItemId, member, content: true);
        if (item is not { Kind: UmbracoItemKind.Media, Decision: UmbracoReadDecision.Readable, IsTrashed: false, Snapshot: not null })
        {
            return null;
        }

        // Physical folders hold media inside the media tree: they are not themselves a medium
        // a binary contract could serve.
        var type = _reads.Types.Find(item.TypeId);
        return type is not null && UmbracoMediaValues.IsFolderType(type) ? null : item;
    }

    private ContentMediaFacts Facts(UmbracoItem item, ContentRef exact)
    {
        var extension = UmbracoMediaValues.ExtensionOf(item);
        var path = FilePath(item);
        return new ContentMediaFacts(
            exact,
            item.TypeId.ToString("D"),
            MediaMetadataResolver.ResolveMimeType(extension ?? string.Empty) ?? string.Empty,
            UmbracoMediaValues.SizeOf(item) is { } size && size >= 0 ? size : 0,
            extension,
            UmbracoMediaValues.WidthOf(item),
            UmbracoMediaValues.HeightOf(item),
            path is null ? null : Absolute(path),
            null,
            null);
    }

    /// <summary>
    /// The medium's file path on the origin, or null when the value names no path on it: an
    /// absolute path of Umbraco's own, or an absolute URL that belongs to the store. Someone's CDN
    /// stays a label for any preview, never a link engines are asked to open.
    /// </summary>
    private string? FilePath(UmbracoItem item)
    {
        var source = UmbracoMediaValues.Source(item);
        if (source is null)
        {
            return null;
        }

        // A path starting with "//" is protocol-relative, so it is parsed as an absolute URL, not
        // taken as a path.
        if (source.StartsWith('/') && !source.StartsWith("//", StringComparison.Ordinal))
        {
            return source;
        }

        return Uri.TryCreate(source, UriKind.Absolute, out var absolute)
            && (OnOrigin(absolute, _baseUri) || OnOrigin(absolute, _publicBaseUri))
                ? absolute.PathAndQuery
                : null;
    }

    /// <summary>
    /// An address an engine can open: a path names the store's origin, and an address on the
    /// base origin is re-labelled with the public one.
    /// </summary>
    private string Absolute(string pathOrUrl)
    {
        if (!Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var absolute)
            || (absolute.Scheme is not "http" and not "https"))
        {
            // Relative paths, and absolute URIs with a scheme other than http or https, are
            // resolved against the public base.
            return new Uri(_publicBaseUri, pathOrUrl).AbsoluteUri;
        }

        if (!OnOrigin(absolute, _baseUri))
        {
            return absolute.AbsoluteUri;
        }

        return new Uri(_publicBaseUri, absolute.PathAndQuery).AbsoluteUri;
    }

    private static bool OnOrigin(Uri absolute, Uri origin)
        => string.Equals(absolute.GetLeftPart(UriPartial.Authority), origin.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase);

    private bool Serves(ContentRef reference)
        => ContentRefGate.Serves(_reads.StoreId, reference)
            && _reads.Locales.Contains(reference.Locale, StringComparer.OrdinalIgnoreCase);

    private ContentRef Exact(Guid id, string locale)
        => new ContentRef(_reads.StoreId, id, locale, VersionSelector.Unversioned, UmbracoStoreIds.NativeIdOf(id));

    private RevisionToken? Token(Guid id, long? revision)
        => revision is long value ? UmbracoRevisionTokens.Issue(id, value) : null;

    private void Report(ChangeNotice notice)
        => ContentChangeFeed.Report(_changes, notice);

    private ChangeNotice Notice(Guid id, string locale, ContentChangeKind kind, ChangeObservation observation)
        => new ChangeNotice(new ContentItemAddress(_reads.StoreId, id), locale, null, kind, observation, _backendId);

    private static ChangeImage Image(string? name, Guid? parent, Guid typeId)
        => new ChangeImage(
            name,
            null,
            parent ?? UmbracoStoreIds.MediaRoot,
            typeId == Guid.Empty ? null : typeId.ToString("D"),
            false);

    private static MutationOutcome.Rejected Refuse(MutationOutcome.RejectionKind kind, string message)
        => new MutationOutcome.Rejected(kind, message, null);

    private static string Probe(string step, Guid id)
        => "umbm1-probe:" + step + ":" + id.ToString("D");

    internal static IReadOnlyList<StoreOperationCapability> Declared { get; } =
    [
        new StoreOperationCapability(ContentOperation.MediaUpload, OperationGuarantee.Atomic),
        new StoreOperationCapability(ContentOperation.MediaFolders, OperationGuarantee.Atomic),
        new StoreOperationCapability(ContentOperation.MediaReplace, OperationGuarantee.Atomic),
        new StoreOperationCapability(ContentOperation.MediaDelete, OperationGuarantee.Atomic),
    ];
}
