/*
 * Names the twelve neutral icons as constant relative paths, each an SVG under the one 32x32
 * folder, and gathers them into one read-only list.
 */
using System.Collections.Generic;

namespace Ixrovik.Integrations
{
    /// <summary>
    /// The neutral icon set, by path.
    /// </summary>
    public static class NeutralContentIcons
    {
        /// <summary>
        /// As const values these paths are compiled into calling assemblies, so a changed path
        /// reaches callers only once they are rebuilt.
        /// </summary>
        public const string Document = "Neutral/32x32/document.svg";

        public const string Page = "Neutral/32x32/page.svg";

        public const string Component = "Neutral/32x32/component.svg";

        public const string Folder = "Neutral/32x32/folder.svg";

        public const string Image = "Neutral/32x32/image.svg";

        public const string File = "Neutral/32x32/file.svg";

        public const string Media = "Neutral/32x32/media.svg";

        public const string Template = "Neutral/32x32/template.svg";

        public const string Settings = "Neutral/32x32/settings.svg";

        public const string User = "Neutral/32x32/user.svg";

        public const string Language = "Neutral/32x32/language.svg";

        /// <summary>
        /// All is built from these constants by hand, so a new icon appears in it only once it is
        /// added to that array, in the order callers will see.
        /// </summary>
        public const string Search = "Neutral/32x32/search.svg";

        /// <summary>
        /// Every icon this set contains, for the icon selection grid.
        /// </summary>
        public static IReadOnlyList<string> All { get; } = new[]
        {
            Document, Page, Component, Folder, Image, File,
            Media, Template, Settings, User, Language, Search,
        };
    }
}
