using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Identity;
using Ixrovik.Integrations.Kit;
using Ixrovik.Magnolia.Protocol;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// The native identity Magnolia provides for an item: its node identifier, and a link that opens the node in
/// its app in AdminCentral.
/// </summary>
internal sealed class MagnoliaNativeIdentity : INativeIdentityExtension
{
    /// <summary>How the identity's kind is named to the editor.</summary>
    public const string Label = "Magnolia node";

    /// <summary>The label the browser link is given.</summary>
    public const string AdminCentralLinkLabel = "Open in Magnolia AdminCentral";

    /// <summary>The label an inline item's link is given: the page that owns it is what the link opens.</summary>
    public const string PageLinkLabel = "Open its page in Magnolia AdminCentral";

    /// <summary>An owned content node's own entry in its free-standing content app, rather than its page's.</summary>
    public const string EntryLinkLabel = "Open its entry in Magnolia AdminCentral";

    // The prefix of a form id that names an app and its subapp.
    private const string AppFormPrefix = "app:";

    private readonly Uri? _adminCentral;
    private readonly MagnoliaStoreReads? _reads;
    private readonly MountReader? _reader;

    private MagnoliaNativeIdentity(Uri? adminCentral, MagnoliaStoreReads? reads, MountReader? reader) =>
        (_adminCentral, _reads, _reader) = (adminCentral, reads, reader);

    /// <summary>
    /// An author's node-link extension for its mounts, each link joining AdminCentral's address.
    ///
    /// <para><paramref name="reads"/> and <paramref name="reader"/> decide the link of an owned item by its owner;
    /// <see cref="Instance"/> is this with neither and no links.</para>
    /// </summary>
    public static MagnoliaNativeIdentity For(Uri authorBase, MagnoliaStoreReads reads, MountReader reader)
    {
        ArgumentNullException.ThrowIfNull(authorBase);
        ArgumentNullException.ThrowIfNull(reads);
        ArgumentNullException.ThrowIfNull(reader);

        return new(new(authorBase, ".magnolia/admincentral"), reads, reader);
    }

    /// <summary>No address and no links.</summary>
    public static MagnoliaNativeIdentity Instance { get; } = new(null, null, null);

    public NativeIdentity? NativeIdentityOf(ContentStub item)
    {
        // Stubs with no native id, or whose id does not parse as a node address, get no identity
        // rather than an error.
        if (item?.Reference.NativeId is not { Length: > 0 } nativeId
            || !NodeAddress.TryParse(nativeId, out NodeAddress address))
        {
            return null;
        }

        return new(Label, nativeId, LinkOf(item, address));
    }

    /// <summary>
    /// The link that opens the node in AdminCentral: an owned item by its owner, anything else by its own place.
    /// </summary>
    /// <param name="item">The stub. An owned block is decided by what it belongs to;</param>
    /// <param name="address">the node the identifier names.</param>
    private NativeAppLink? LinkOf(ContentStub item, NodeAddress address)
    {
        if (_adminCentral is null)
        {
            return null;
        }

        // An owned item links only through its owner; it never falls back to its own path, even
        // when its owner is not held.
        if (item.Owner is { } owner)
        {
            return OwnerLinkOf(owner);
        }

        return Link(
            LocationOf(address.Workspace, PathOf(item.Place, address.Workspace), item.IsMediaItem, item.Schema.TypeKey),
            AdminCentralLinkLabel);
    }

    /// <summary>
    /// An owned block, decided by the page or entry it sits in rather than its own path. Null when that owner is
    /// not held.
    /// </summary>
    private NativeAppLink? OwnerLinkOf(ContentRef owner)
    {
        // Only a page or entry owner gives a link; any other kind of owner, or one the reader does
        // not hold, gives none.
        if (_reads is not null && _reader is not null
            && _reads.Held(_reader, owner.ItemId) is { Kind: MagnoliaNodeKind.Page or MagnoliaNodeKind.Entry } node)
        {
            // The owner's repository path is turned into a place by adding its workspace's prefix,
            // so PathOf can strip it again.
            var entry = PathOf(MagnoliaRoots.PlacePrefixOf(node.Workspace) + node.Path, node.Workspace);

            return Link(
                LocationOf(node.Workspace, entry, isMedia: false, typeKey: _reads.Types.KeyOf(node)),
                node.Kind == MagnoliaNodeKind.Entry ? EntryLinkLabel : PageLinkLabel);
        }

        return null;
    }

    /// <summary>
    /// The AdminCentral location that opens the node at <paramref name="path"/>: the pages app for the website,
    /// the DAM app for the DAM, and the type's own app elsewhere. Null where there is no path or no app.
    /// </summary>
    /// <param name="typeKey">A node outside the website and the DAM is opened by its type's own app.</param>
    private string? LocationOf(string workspace, string? path, bool isMedia, string typeKey) =>
        path is null
            ? null
            : workspace switch
            {
                // The website's page editor, at the node.
                "website" => $"app:pages-app:detail;{path}:edit",
                // An asset's own view of it.
                "dam" when isMedia => $"app:dam:jcrDetail;{path}:edit",
                // Where it is not an asset, the DAM browser at its place, with nothing to select in it.
                "dam" => $"app:dam:jcrBrowser;{path}::",
                _ => AppOf(typeKey) is { } node
                    ? $"app:{node.App}:{node.Tree};{path}:edit"
                    : null,
            };

    /// <summary>
    /// A node's content app, from its content type's form id: one beginning "app:" names the app and its subapp
    /// as "app:APP/SUBAPP". Escaped, as the location is spliced into an address. Null where the form id is not
    /// of that form, two parts do not follow the prefix, or a part is empty or carries <c>:</c> or <c>;</c>.
    /// </summary>
    private (string App, string Tree)? AppOf(string typeKey)
    {
        // Only "content-type:" keys are looked up; any other key never has an app and so gives no
        // link.
        var formId = typeKey.StartsWith("content-type:", StringComparison.Ordinal)
            ? _reads?.Types.Find(typeKey)?.FormId
            : null;

        if (formId is not null && formId.StartsWith(AppFormPrefix, StringComparison.Ordinal))
        {
            // "app:news/browser" gives ("news", "browser"); "app:news" and "app:a/b/c" give null.
            string[] parts = formId[AppFormPrefix.Length..].Split('/');
            return parts is { Length: 2 } && !parts.Any(
                name => name.Length == 0 || name.IndexOfAny([':', ';']) >= 0)
                ? (Uri.EscapeDataString(parts[0]), Uri.EscapeDataString(parts[1]))
                : null;
        }

        return null;
    }

    private NativeAppLink? Link(string? location, string label) => location is null
        ? null
        : new(new Uri($"{_adminCentral}#{location}"), label);

    /// <summary>
    /// The node's path below its workspace's place-prefix, each segment escaped and joined with <c>/</c>.
    /// Null where the place is not below the prefix, no segment follows it, or a segment is empty or carries
    /// <c>:</c> or <c>;</c>.
    /// </summary>
    private static string? PathOf(string? place, string workspace)
    {
        string root = MagnoliaRoots.PlacePrefixOf(workspace);

        // The trailing '/' keeps a sibling such as "/websiteX" from matching the root "/website".
        if (place is null || !place.StartsWith(root + "/", StringComparison.Ordinal))
        {
            return null;
        }

        // Dropping the first split part removes the empty piece before the leading '/': with root
        // "/r", the place "/r/a/b" gives ["a","b"].
        string[] segments = place[root.Length..].Split('/')[1..];

        // ':' and ';' separate parts of the AdminCentral location, so a segment that has one is
        // refused rather than escaped.
        if (segments.Length == 0 || segments.Any(
                segment => segment.Length == 0 || segment.IndexOfAny([':', ';']) >= 0))
        {
            return null;
        }

        // Each segment is escaped on its own, so the separators between them stay.
        return '/' + string.Join("/", segments.Select(Uri.EscapeDataString));
    }
}
