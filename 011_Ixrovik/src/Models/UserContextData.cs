/*
 * Carries a user name plus untyped browse-history and favorites data.
 */
namespace Ixrovik.Models
{
    [PreserveNames]
    public class UserContextData
    {
        public string UserName { get; set; }
        public object BrowseHistory { get; set; }
        /// <summary>
        /// BrowseHistory and Favorites are typed object, so they serialize in whatever shape the
        /// producer puts in them.
        /// </summary>
        public object Favorites { get; set; }
    }
}
