namespace Ixrovik.Models
{
    using System;

    using Ixrovik.Core.Attributes;

    /// <summary>
    /// A dto representing a child item in the content tree.
    /// </summary>
    [PreserveNames]
    public class ChildItemDto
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
        /// Gets or sets the template name.
        /// </summary>
        /// <value>
        /// The template name.
        /// </value>
        public string TemplateName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this item has a layout.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has layout; otherwise, <c>false</c>.
        /// </value>
        public bool HasLayout { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this item has children.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has children; otherwise, <c>false</c>.
        /// </value>
        public bool HasChildren { get; set; }
    }
}
