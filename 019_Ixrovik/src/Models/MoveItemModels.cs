namespace Ixrovik.Models
{
    using System;
    using System.Collections.Generic;

    using Ixrovik.Core.Attributes;

    /// <summary>
    /// Information about a moved item.
    /// </summary>
    [PreserveNames]
    public class MovedItemDto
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
        /// Gets or sets the new path after move.
        /// </summary>
        /// <value>
        /// The new path after move.
        /// </value>
        public string NewPath { get; set; }

        /// <summary>
        /// Gets or sets the new parent ID.
        /// </summary>
        /// <value>
        /// The new parent ID.
        /// </value>
        public Guid NewParentId { get; set; }

        /// <summary>
        /// Gets or sets the new parent name.
        /// </summary>
        /// <value>
        /// The new parent name.
        /// </value>
        public string NewParentName { get; set; }
    }

    /// <summary>
    /// Result of a move items operation.
    /// </summary>
    [PreserveNames]
    public class MoveItemsResultDto
    {
        /// <summary>
        /// Gets or sets the number of items successfully moved.
        /// </summary>
        /// <value>
        /// The number of items successfully moved.
        /// </value>
        public int MovedCount { get; set; }

        /// <summary>
        /// Gets or sets the moved items.
        /// </summary>
        /// <value>
        /// The moved items.
        /// </value>
        public List<MovedItemDto> MovedItems { get; set; }

        /// <summary>
        /// Gets or sets the error messages for items that failed to move.
        /// </summary>
        /// <value>
        /// The error messages for items that failed to move.
        /// </value>
        public List<string> Errors { get; set; }
    }
}
