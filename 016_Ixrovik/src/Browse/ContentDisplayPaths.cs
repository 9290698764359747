/*
 * Turns a content reference into a slash-separated path of labels, where each label is the display
 * name, or the plain name when the display name is empty.
 */
using Ixrovik.Content.Contracts;

namespace Ixrovik.Browse;

/// <summary>Builds a ContentRef display path without Content runtime types.</summary>
public static class ContentDisplayPaths
{
    public static string? Get(IContentBrowse? browse, ContentRef? reference)
    {
        if (browse == null || reference == null)
            return null;

        ContentStub? target = browse.Describe(reference);
        if (target == null)
            return null;

        IReadOnlyList<ContentStub>? ancestors = browse.Ancestors(reference);
        // Without an ancestor list, the target's own Place is returned instead of a built path.
        if (ancestors == null)
            return target.Place;

        var segments = new List<string>(ancestors.Count + 1);
        foreach (ContentStub ancestor in ancestors)
            segments.Add(Label(ancestor));
        segments.Add(Label(target));
        // Ancestors labelled home and news, in list order, with target item give /home/news/item.
        return "/" + string.Join("/", segments);
    }

    private static string Label(ContentStub stub)
    {
        return string.IsNullOrEmpty(stub.DisplayName) ? stub.Name : stub.DisplayName!;
    }
}
