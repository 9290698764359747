using System;
using System.Text;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Editor;
using Ixrovik.Utils;

namespace Ixrovik.Server.Content;

// Reference grid rows built against contract state, with the editor's row shape and
// empty-string defaults.
internal static class ContractReferencedItems
{
    // A row for one node a reference edit can name, read off the store by the optional
    // extensions the request carries (null media for a store without the contract). Icon,
    // extension and MIME type are optional reads whose failures cost the missed datum alone.
    public static EditorReferencedItem Of(
        IContentBrowse browse, IContentMedia media,
        ContentRef at, string name, string displayName, string place, bool isMediaItem)
    {
        ArgumentNullException.ThrowIfNull(browse);
        ArgumentNullException.ThrowIfNull(at);
        // Media facts are read only for media rows when the store has the media contract;
        // otherwise extension and MIME stay "".
        var facts = isMediaItem && media is not null ? Safe(() => media.FactsOf(at)) : null;
        return new EditorReferencedItem
        {
            Id = at.ItemId,
            Name = name ?? string.Empty,
            DisplayName = displayName ?? string.Empty,
            Path = place ?? string.Empty,
            IdPath = IdPathOf(browse, at) ?? string.Empty,
            IconPath = Safe(() => browse.PresentationOf(at)?.Icon) ?? string.Empty,
            Extension = facts?.Extension ?? string.Empty,
            MimeType = Helper.DecidingMimeTypeOf(facts) ?? string.Empty
        };
    }

    // A row for a browse node (stub-shaped).
    public static EditorReferencedItem Of(
        IContentBrowse browse, IContentMedia media, ContentStub stub)
    {
        ArgumentNullException.ThrowIfNull(stub);
        // A blank display name falls back to the name.
        return Of(browse, media, stub.Reference, stub.Name,
            string.IsNullOrWhiteSpace(stub.DisplayName) ? stub.Name : stub.DisplayName,
            stub.Place ?? string.Empty, stub.IsMediaItem);
    }

    // The slash path (/<braced id>/.../<braced target>) off the store contract's
    // root-to-target ancestor chain; null when the store cannot be read.
    internal static string IdPathOf(IContentBrowse browse, ContentRef at)
    {
        // Any failure reading ancestors gives null, so the row's IdPath becomes "" rather than a
        // partial path.
        var ancestors = Safe(() => browse.Ancestors(at));
        if (ancestors is null)
        {
            return null;
        }

        var path = new StringBuilder();
        foreach (var ancestor in ancestors)
        {
            path.Append('/').Append(ContentIdFormat.Braced(ancestor.Reference.ItemId));
        }

        // The target itself closes the path: with ancestors A and B it reads "/{A}/{B}/{target}".
        return path.Append('/').Append(ContentIdFormat.Braced(at.ItemId)).ToString();
    }

    // A failed optional read costs the missed datum alone - the row still answers.
    private static T Safe<T>(Func<T> read) where T : class
    {
        try
        {
            return read();
        }
        catch (Exception ex) when (ex is not ObjectDisposedException and not OperationCanceledException)
        {
            return null;
        }
    }
}
