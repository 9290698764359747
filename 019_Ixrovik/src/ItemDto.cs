/*
 * Flat transfer shape describing one Sitecore item for a client: identity, tree state, template,
 * language and version, layout presence, paths, and media URLs and metadata. Width, Height, Size
 * and Updated are carried as strings, so any formatting happens where the DTO is filled.
 */
using Newtonsoft.Json.Serialization;
using System;

namespace Ixrovik
{
    public class ItemDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool HasChildren { get; set; }
        public Guid TemplateId { get; set; }
        public string Icon { get; set; }
        public bool IsComponent { get; set; }
        public string ThumbUrl { get; set; }
        public string PreviewUrl { get; set; }
        public string DownloadUrl { get; set; }
        public string Language { get; set; }
        public int Version { get; set; }
        public bool HasLayout { get; set; }
        public string Path { get; set; }
        public string IdPath { get; set; }
        public string DisplayName { get; set; }
        public string Width { get; set; }
        public string Height { get; set; }
        public string Size { get; set; }
        public string Updated { get; set; }
        public string UpdatedBy { get; set; }
        public string TemplateName { get; set; }
    }
}
