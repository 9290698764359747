/*
 * Turns the manual's table-of-contents nodes, section views and search hits into the editor's
 * DTOs, and writes each Guid id in the hyphenated "D" form. Nested entries go through these same
 * overloads. A null list on the source becomes an empty list, so every list this code builds is
 * non-null.
 */
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Models;
using Ixrovik.Settings;

namespace Ixrovik
{
    /// <summary>
    /// Maps the manual store's sections to the editor's Edit Manual DTOs; ids are written in the
    /// "D" format.
    /// </summary>
    public static class ManualDtoMapper
    {
        /// <summary>
        /// Calls Select(ToDto) on each child, so the whole subtree is mapped. A node without
        /// children gets an empty Children list.
        /// </summary>
        public static ManualTocSectionDto ToDto(ManualTocNode node)
        {
            return new ManualTocSectionDto
            {
                Id = node.Id.ToString("D"),
                Title = node.Title,
                Summary = node.Summary,
                SvgIcon = node.SvgIcon,
                HasContent = node.HasContent,
                Children = (node.Children ?? new List<ManualTocNode>()).Select(ToDto).ToList()
            };
        }

        /// <summary>
        /// Related sections and subsections both go through the private link overload, which keeps
        /// only each link's id and title.
        /// </summary>
        public static ManualSectionDto ToDto(ManualSectionView section)
        {
            return new ManualSectionDto
            {
                Id = section.Id.ToString("D"),
                Title = section.Title,
                Summary = section.Summary,
                Content = section.Content,
                UiSelectors = section.UiSelectors,
                SvgIcon = section.SvgIcon,
                RelatedSections = (section.RelatedSections ?? new List<ManualLink>()).Select(ToDto).ToList(),
                Subsections = (section.Subsections ?? new List<ManualLink>()).Select(ToDto).ToList()
            };
        }

        /// <summary>
        /// ToList copies the breadcrumb into a new list, so the DTO does not share the hit's list.
        /// </summary>
        public static ManualSearchHitDto ToDto(ManualSearchHit hit)
        {
            return new ManualSearchHitDto
            {
                Id = hit.Id.ToString("D"),
                Title = hit.Title,
                Summary = hit.Summary,
                Breadcrumb = (hit.Breadcrumb ?? new List<string>()).ToList()
            };
        }

        private static ManualRelatedSectionDto ToDto(ManualLink link)
        {
            return new ManualRelatedSectionDto
            {
                Id = link.Id.ToString("D"),
                Title = link.Title
            };
        }
    }
}
