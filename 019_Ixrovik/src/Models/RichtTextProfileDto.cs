/*
 * Describes a rich-text editor profile as plain nested lists: a profile holds toolbars of named
 * buttons and option folders of header and value pairs.
 */
namespace Ixrovik.Models
{
    using System.Collections.Generic;

    using Ixrovik.Core.Attributes;

    [PreserveNames]
    public class RichTextToolbarDto
    {
        public List<RichTextButtonDto> Buttons { get; set; }
    }

    [PreserveNames]
    public class RichTextButtonDto
    {
        public string Name { get; set; }
    }

    [PreserveNames]
    public class RichTextProfileDto
    {
        public List<RichTextToolbarDto> Toolbars { get; set; }
        public List<OptionsFolderDto> Options { get; set; }
    }

    [PreserveNames]
    public class OptionsFolderDto
    {
        public string Name { get; set; }
        /// <summary>
        /// The name Options also appears on RichTextProfileDto, but here it holds list items, not
        /// folders.
        /// </summary>
        public List<RichTextEditorListItemDto> Options { get; set; }
    }

    [PreserveNames]
    public class RichTextEditorListItemDto
    {
        public string Header { get; set; }
        public string Value { get; set; }
    }
}
