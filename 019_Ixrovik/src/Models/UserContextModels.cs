using System;

using Ixrovik.Core.Attributes;

namespace Ixrovik.Models
{
    /// <summary>
    /// Has no members, so it serializes as an empty JSON object.
    /// </summary>
    [PreserveNames]
    public class EmptyPreferencesDto
    {
    }

    /// <summary>
    /// User context data stored as JSON vector in Sitecore user profile
    /// This is the authoritative storage - all cached tables are rebuilt from this
    /// </summary>
    [PreserveNames]
    public class UserContextData
    {
        public string UserName { get; set; }
        /// <summary>
        /// Typed as object, so any shape can be stored here and BrowseHistoryItem or FavoriteItem
        /// lists are not required. Newtonsoft.Json reads such a value back as a JSON token, not as
        /// those types.
        /// </summary>
        public object BrowseHistory { get; set; }
        public object Favorites { get; set; }
    }

    [PreserveNames]
    public class BrowseHistoryItem
    {
        public string ItemId { get; set; }
        public string Language { get; set; }
        public string Path { get; set; }
        public string ItemName { get; set; }
        public DateTime VisitedAt { get; set; }
    }

    [PreserveNames]
    public class FavoriteItem
    {
        public string ItemId { get; set; }
        public string Language { get; set; }
        public string Path { get; set; }
        public string ItemName { get; set; }
        public int Priority { get; set; }
        public DateTime CreatedDate { get; set; }
    }
}
