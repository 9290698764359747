/*
 * A plain settable record of one referenced item's identity, names, paths, icon, extension and
 * MIME type, with every string defaulting to empty rather than null.
 */
using System;

namespace Ixrovik.Content.Editor
{
    // Browser identity only. Concrete metadata stays behind the data boundary.
    public sealed class EditorReferencedItem
    {
        public Guid Id { get; set; }

        public string Name { get; set; } = "";

        public string DisplayName { get; set; } = "";

        public string Path { get; set; } = "";

        public string IdPath { get; set; } = "";

        public string IconPath { get; set; } = "";

        public string Extension { get; set; } = "";

        public string MimeType { get; set; } = "";
    }
}
