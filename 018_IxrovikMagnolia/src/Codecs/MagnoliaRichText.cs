using System.Text.RegularExpressions;
using Ixrovik.Content.Contracts;
using Ixrovik.Magnolia.Protocol;

namespace Ixrovik.Magnolia.Codecs;

/// <summary>
/// Magnolia's rich text: markup whose links to the site's own items are Magnolia link tokens,
/// <c>${link:{uuid:{…},repository:{…},path:{…},nodeData:{},extension:{…}}}</c>. The canonical value
/// is the same markup with each such link spelled as an Ixrovik reference
/// (<c>ixrovik:entry/{store}/{id}</c>, <c>ixrovik:asset/{store}/{id}</c>).
/// </summary>
internal static partial class MagnoliaRichText
{
    /// <summary>The extension a link to a page carries.</summary>
    public const string PageLinkExtension = "html";

    /// <summary>The workspace whose items a rich text link names as assets.</summary>
    private const string AssetWorkspace = "dam";

    /// <summary>
    /// An item a rich text link names: its <paramref name="Address"/>, its <paramref name="Path"/> and
    /// the <paramref name="Extension"/> the link carries.
    /// </summary>
    public sealed record LinkTarget(NodeAddress Address, string Path, string Extension);

    /// <summary>Every item the stored markup's Magnolia links name, in order.</summary>
    public static IEnumerable<NodeAddress> TargetsOf(string markup)
    {
        foreach (Match link in Link().Matches(markup ?? ""))
        {
            if (AddressOf(link) is { } address)
                yield return address;
        }
    }

    /// <summary>
    /// Every reference the canonical markup's links name, in order; a reference that does not parse
    /// is left out.
    /// </summary>
    public static IReadOnlyList<ContentReferenceValue>? ReferencesOf(string? canonical)
    {
        if (canonical is null)
            return null;

        var references = new List<ContentReferenceValue>();
        foreach (Match match in Reference().Matches(canonical))
        {
            if (ContentReferenceValue.TryParse(match.Value, out var reference) && reference is not null)
                references.Add(reference);
        }
        return references;
    }

    /// <summary>
    /// The stored markup as canonical markup: each Magnolia link spelled as the reference of the item
    /// Ixrovik shows for it, or the refusal when a link names an item Ixrovik does not show.
    /// </summary>
    public static MagnoliaValueRead Read(string markup, string storeId, Func<NodeAddress, Guid?> known)
    {
        string? refusal = null;
        var canonical = Link().Replace(markup ?? "", link =>
        {
            if (AddressOf(link) is not { } address || known(address) is not { } id)
            {
                refusal ??= "This rich text links an item Ixrovik does not show (it is not readable, or its identity conflicts); the field is shown read-only.";
                return link.Value;
            }
            var kind = address.Workspace == AssetWorkspace ? ContentReferenceKind.Asset : ContentReferenceKind.Entry;
            return new ContentReferenceValue(storeId, id.ToString("D"), kind).Format();
        });
        return refusal is null ? MagnoliaValueRead.Of(canonical) : MagnoliaValueRead.Refused(refusal);
    }

    /// <summary>
    /// The canonical markup as Magnolia markup: each reference spelled as the Magnolia link to the
    /// item <paramref name="resolve"/> finds for it. The second value is why the markup cannot be
    /// stored (a reference to another store, or to an item that did not resolve), else null.
    /// </summary>
    public static (string Markup, string? Unstored) Write(string canonical, string storeId, Func<ContentReferenceValue, LinkTarget?> resolve)
    {
        string? unstored = null;
        var markup = Reference().Replace(canonical ?? "", match =>
        {
            if (!ContentReferenceValue.TryParse(match.Value, out var reference) || reference is null)
                return match.Value;
            if (!StringComparer.Ordinal.Equals(reference.Store, storeId))
            {
                unstored ??= $"The rich text links an item of another store ({reference.Store}); Magnolia links only its own items.";
                return match.Value;
            }
            if (resolve(reference) is not { } target)
            {
                unstored ??= "The rich text links an item of this Magnolia site that your Magnolia user may not read, or that no longer exists.";
                return match.Value;
            }
            return "${link:{uuid:{" + target.Address.Uuid + "},repository:{" + target.Address.Workspace + "},path:{" + target.Path
                + "},nodeData:{},extension:{" + target.Extension + "}}}";
        });
        return (markup, unstored);
    }

    /// <summary>The node a Magnolia link names, from its <c>uuid</c> and <c>repository</c> parts.</summary>
    private static NodeAddress? AddressOf(Match link)
    {
        string? uuid = null, repository = null;
        foreach (Match part in Part().Matches(link.Groups["body"].Value))
        {
            switch (part.Groups["key"].Value)
            {
                case "uuid": uuid = part.Groups["value"].Value; break;
                case "repository": repository = part.Groups["value"].Value; break;
            }
        }
        return Guid.TryParseExact(uuid, "D", out var identity) && !string.IsNullOrEmpty(repository)
            && NodeAddress.TryParse(repository + ":" + identity.ToString("D"), out var address)
                ? address
                : null;
    }

    /// <summary>A Magnolia link token: <c>${link:{</c>, its <c>key:{value}</c> parts, <c>}}</c>.</summary>
    [GeneratedRegex(@"\$\{link:\{(?<body>(?:\w+:\{[^{}]*\},?)*)\}\}")]
    private static partial Regex Link();

    /// <summary>One <c>key:{value}</c> part of a Magnolia link.</summary>
    [GeneratedRegex(@"(?<key>\w+):\{(?<value>[^{}]*)\}")]
    private static partial Regex Part();

    /// <summary>An Ixrovik reference as canonical markup spells it in a link's address.</summary>
    [GeneratedRegex(@"ixrovik:(?:entry|asset)/[^\s""'<>]+")]
    private static partial Regex Reference();
}
