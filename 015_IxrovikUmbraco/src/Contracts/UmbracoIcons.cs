using System;
using System.Collections.Generic;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>Umbraco's named backoffice icons, mapped onto the host's SVG icons.</summary>
/// <remarks>
/// An icon reference is reduced to its name: the first token, lower-cased. A status mark
/// after the name does not change the picture. A name this list does not hold renders
/// under the kind default. So does a name mapped to the document icon: a document, a
/// medium and an element each keep their own default for it.
/// </remarks>
internal static class UmbracoIcons
{
    /// <summary>The SVG an item under a kind and icon name renders under.</summary>
    public static string OfItem(UmbracoItemKind kind, string icon)
    {
        // Only the media root and media items take the media defaults; every other kind, including
        // anything added to the enum later, falls through to the document mapping.
        return kind == UmbracoItemKind.MediaRoot || kind == UmbracoItemKind.Media
            ? Medium(icon)
            : Document(icon);
    }

    /// <summary>The SVG a content type — document, media or element — renders under.</summary>
    public static string OfType(UmbracoTypeInfo type)
    {
        // The element check comes first, so a type flagged both element and media renders under
        // the component default.
        if (type.IsElement)
        {
            return Component(type.Icon);
        }

        return type.IsMedia ? Medium(type.Icon) : Document(type.Icon);
    }

    /// <summary>A document icon; its kind default is the document SVG.</summary>
    public static string Document(string icon)
    {
        return Map(icon, "Neutral/32x32/document.svg");
    }

    /// <summary>A media icon; its kind default is the file SVG.</summary>
    public static string Medium(string icon)
    {
        return Map(icon, "Neutral/32x32/file.svg");
    }

    /// <summary>An element icon; its kind default is the component SVG.</summary>
    public static string Component(string icon)
    {
        return Map(icon, "Neutral/32x32/component.svg");
    }

    /// <summary>The bare backoffice name of an icon reference: first token, no status mark.</summary>
    internal static string? Name(string? icon)
    {
        // Null, empty and whitespace-only references all yield null, which Map turns into the kind
        // default.
        if (string.IsNullOrWhiteSpace(icon))
        {
            return null;
        }

        // The null separator splits on any whitespace and the limit of 2 keeps everything after
        // the first token in one piece, so "icon-document color-red" becomes "icon-document".
        // Leading spaces are trimmed first so the first token is never empty.
        return icon.Trim().Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries)[0].ToLowerInvariant();
    }

    /// <summary>
    /// A known name wins over the kind default, except a name mapped to the document SVG, which
    /// yields the kind default instead. So "icon-article" on a medium renders as file.svg, and on
    /// an element as component.svg.
    /// </summary>
    private static string Map(string? icon, string kindDefault)
    {
        string? name = Name(icon);
        return name != null && Known.TryGetValue(name, out string? mapped)
            ? mapped == "Neutral/32x32/document.svg" ? kindDefault : mapped
            : kindDefault;
    }

    /// <summary>
    /// Lookups are ordinal and case-sensitive, so every key here must be lower-case to match the
    /// lower-cased name.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Known
        = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            // Document.
            ["icon-document"] = "Neutral/32x32/document.svg",
            ["icon-document-dashed-line"] = "Neutral/32x32/document.svg",
            ["icon-article"] = "Neutral/32x32/document.svg",
            ["icon-newspaper"] = "Neutral/32x32/document.svg",
            ["icon-newspaper-alt"] = "Neutral/32x32/document.svg",
            ["icon-notepad"] = "Neutral/32x32/document.svg",
            ["icon-notepad-alt"] = "Neutral/32x32/document.svg",
            ["icon-book"] = "Neutral/32x32/document.svg",
            ["icon-book-alt"] = "Neutral/32x32/document.svg",
            ["icon-book-alt-2"] = "Neutral/32x32/document.svg",
            ["icon-files"] = "Neutral/32x32/document.svg",

            // Page.
            ["icon-home"] = "Neutral/32x32/page.svg",
            ["icon-web"] = "Neutral/32x32/page.svg",
            ["icon-globe"] = "Neutral/32x32/page.svg",
            ["icon-globe-alt"] = "Neutral/32x32/page.svg",
            ["icon-globe-europe-africa"] = "Neutral/32x32/page.svg",
            ["icon-globe-asia"] = "Neutral/32x32/page.svg",
            ["icon-browser-window"] = "Neutral/32x32/page.svg",
            ["icon-application-window"] = "Neutral/32x32/page.svg",
            ["icon-application-window-alt"] = "Neutral/32x32/page.svg",

            // Folder.
            ["icon-folder"] = "Neutral/32x32/folder.svg",
            ["icon-folders"] = "Neutral/32x32/folder.svg",
            ["icon-folder-close"] = "Neutral/32x32/folder.svg",
            ["icon-folder-open"] = "Neutral/32x32/folder.svg",
            ["icon-folder-outline"] = "Neutral/32x32/folder.svg",

            // Image.
            ["icon-picture"] = "Neutral/32x32/image.svg",
            ["icon-pictures"] = "Neutral/32x32/image.svg",
            ["icon-pictures-alt"] = "Neutral/32x32/image.svg",
            ["icon-pictures-alt-2"] = "Neutral/32x32/image.svg",
            ["icon-photo-album"] = "Neutral/32x32/image.svg",
            ["icon-camera"] = "Neutral/32x32/image.svg",
            ["icon-origami"] = "Neutral/32x32/image.svg",

            // Media: video and audio.
            ["icon-video"] = "Neutral/32x32/media.svg",
            ["icon-movie"] = "Neutral/32x32/media.svg",
            ["icon-movie-alt"] = "Neutral/32x32/media.svg",
            ["icon-audio-lines"] = "Neutral/32x32/media.svg",
            ["icon-sound-waves"] = "Neutral/32x32/media.svg",
            ["icon-music"] = "Neutral/32x32/media.svg",

            // File: archives, attachments and scripts.
            ["icon-zip"] = "Neutral/32x32/file.svg",
            ["icon-attachment"] = "Neutral/32x32/file.svg",
            ["icon-script"] = "Neutral/32x32/file.svg",

            // Component.
            ["icon-brick"] = "Neutral/32x32/component.svg",
            ["icon-plugin"] = "Neutral/32x32/component.svg",
            ["icon-puzzle-piece"] = "Neutral/32x32/component.svg",
            ["icon-box"] = "Neutral/32x32/component.svg",

            // Template.
            ["icon-layout"] = "Neutral/32x32/template.svg",
            ["icon-blueprint"] = "Neutral/32x32/template.svg",
            ["icon-item-arrangement"] = "Neutral/32x32/template.svg",

            // Settings.
            ["icon-settings"] = "Neutral/32x32/settings.svg",
            ["icon-settings-alt"] = "Neutral/32x32/settings.svg",
            ["icon-settings-alt-2"] = "Neutral/32x32/settings.svg",
            ["icon-cog"] = "Neutral/32x32/settings.svg",
            ["icon-wrench"] = "Neutral/32x32/settings.svg",

            // User.
            ["icon-user"] = "Neutral/32x32/user.svg",
            ["icon-users"] = "Neutral/32x32/user.svg",
            ["icon-users-alt"] = "Neutral/32x32/user.svg",
            ["icon-user-female"] = "Neutral/32x32/user.svg",
            ["icon-people"] = "Neutral/32x32/user.svg",
            ["icon-people-alt"] = "Neutral/32x32/user.svg",

            // Search.
            ["icon-search"] = "Neutral/32x32/search.svg",
        };
}
