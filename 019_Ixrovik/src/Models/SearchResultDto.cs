namespace Ixrovik.Models
{
    using System;

    using Ixrovik.Core.Attributes;

    /// <summary>
    /// Represents a single search result item.
    /// </summary>
    [PreserveNames]
    public class SearchResultDto
    {
        /// <summary>
        /// Gets or sets the item ID.
        /// </summary>
        /// <value>
        /// The item ID.
        /// </value>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the item name.
        /// </summary>
        /// <value>
        /// The item name.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the full item path.
        /// </summary>
        /// <value>
        /// The full item path.
        /// </value>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the template ID.
        /// </summary>
        /// <value>
        /// The template ID.
        /// </value>
        public Guid TemplateId { get; set; }

        /// <summary>
        /// Gets or sets the template name.
        /// </summary>
        /// <value>
        /// The template name.
        /// </value>
        public string TemplateName { get; set; }

        /// <summary>
        /// Gets or sets the language.
        /// </summary>
        /// <value>
        /// The language.
        /// </value>
        public string Language { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the item has a layout.
        /// </summary>
        /// <value>
        /// <c>true</c> if the item has a layout; otherwise, <c>false</c>.
        /// </value>
        public bool HasLayout { get; set; }
    }
}
