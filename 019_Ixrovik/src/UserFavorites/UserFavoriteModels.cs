using System;

namespace Ixrovik.UserFavorites
{
    /// <summary>
    /// Represents a user favorite item
    /// </summary>
    public class UserFavorite
    {
        public Guid Id { get; set; }
        public string UserId { get; set; }
        public Guid ItemId { get; set; }
        public string Language { get; set; }
        public int Priority { get; set; }
        public string Name { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime UpdatedDate { get; set; }
    }

    /// <summary>
    /// Request model for saving a favorite
    /// </summary>
    public class SaveFavoriteRequest
    {
        /// <summary>
        /// An ItemId absent from the body binds as Guid.Empty and is passed on as is.
        /// </summary>
        public Guid ItemId { get; set; }
        public string Language { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Save, Toggle and UpdatePriority all share this type. Only Save and Toggle read Name.
        /// </summary>
        public int Priority { get; set; } = 0;
    }

    /// <summary>
    /// Request model for removing a favorite
    /// </summary>
    public class RemoveFavoriteRequest
    {
        /// <summary>
        /// Together with Language, ItemId identifies the favorite to remove.
        /// </summary>
        public Guid ItemId { get; set; }
        public string Language { get; set; }
    }

    /// <summary>
    /// Response model for a favorite item
    /// </summary>
    public class UserFavoriteResponse
    {
        public Guid Id { get; set; }
        public Guid ItemId { get; set; }
        public string Language { get; set; }
        public int Priority { get; set; }
        public string Name { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime UpdatedDate { get; set; }
        
        // Item details from Sitecore
        public string ItemName { get; set; }
        public string ItemPath { get; set; }
        public string Icon { get; set; }
    }

    /// <summary>
    /// Request model for updating a favorite name
    /// </summary>
    public class UpdateFavoriteNameRequest
    {
        /// <summary>
        /// The favorite to rename is found by ItemId plus Language.
        /// </summary>
        public Guid ItemId { get; set; }
        public string Language { get; set; }
        public string Name { get; set; }
    }
}
