/*
 * Adds to the favorites store a lookup of each item in the Sitecore master database and some
 * read-modify-write helpers. Reads go through GetUserFavoritesAsync, which adds item name, path
 * and icon to each row. The update methods check that the favorite exists and reread the user's
 * list to keep the field they do not change, because the store's save overwrites both priority and
 * name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.UserFavorites;
using Sitecore.Data;
using Sitecore.Data.Items;

namespace Ixrovik.UserFavorites
{
    public class UserFavoritesService
    {
        private readonly UserFavoritesStore _store;

        public UserFavoritesService(UserFavoritesStore store)
        {
            _store = store;
        }

        public async Task SaveFavoriteAsync(string userId, System.Guid itemId, string language, int priority = 0, string name = null)
        {
            await _store.SaveFavoriteAsync(userId, itemId, language, priority, name);
        }

        public async Task RemoveFavoriteAsync(string userId, System.Guid itemId, string language)
        {
            await _store.RemoveFavoriteAsync(userId, itemId, language);
        }

        /// <summary>
        /// Keeps the store's order: highest priority first, then newest created. Every stored row
        /// is returned, including ones whose item cannot be loaded.
        /// </summary>
        public async Task<List<UserFavoriteResponse>> GetUserFavoritesAsync(string userId)
        {
            var favorites = await _store.GetUserFavoritesAsync(userId);
            var enrichedFavorites = new List<UserFavoriteResponse>();

            var database = Database.GetDatabase("master");
            
            foreach (var favorite in favorites)
            {
                var response = new UserFavoriteResponse
                {
                    Id = favorite.Id,
                    ItemId = favorite.ItemId,
                    Language = favorite.Language,
                    Priority = favorite.Priority,
                    Name = favorite.Name,
                    CreatedDate = favorite.CreatedDate,
                    UpdatedDate = favorite.UpdatedDate
                };

                try
                {
                    // The Guid is converted to a Sitecore ID through its string form, and the item
                    // is looked up in the favorite's own language.
                    var item = database.GetItem(ID.Parse(favorite.ItemId.ToString()), 
                                              Sitecore.Globalization.Language.Parse(favorite.Language));
                    
                    if (item != null)
                    {
                        response.ItemName = item.Name;
                        response.ItemPath = item.Paths.FullPath;
                        response.Icon = Helper.GetItemIcon(item, true);
                    }
                    else
                    {
                        // A missing item gets placeholder text rather than being dropped, so the
                        // user can still see and remove it.
                        response.ItemName = "[Item not found]";
                        response.ItemPath = "";
                        response.Icon = "";
                    }
                }
                catch
                {
                    // Any error during lookup, such as an invalid language name, is handled the
                    // same way as a missing item, with different placeholder text.
                    response.ItemName = "[Error loading item]";
                    response.ItemPath = "";
                    response.Icon = "";
                }

                enrichedFavorites.Add(response);
            }

            return enrichedFavorites;
        }

        public async Task<bool> IsFavoriteAsync(string userId, System.Guid itemId, string language)
        {
            return await _store.IsFavoriteAsync(userId, itemId, language);
        }

        public async Task<int> GetFavoritesCountAsync(string userId)
        {
            return await _store.GetFavoritesCountAsync(userId);
        }

        /// <summary>
        /// Returns the new state: true if the favorite was just added, false if it was just
        /// removed.
        /// </summary>
        public async Task<bool> ToggleFavoriteAsync(string userId, System.Guid itemId, string language, int priority = 0, string name = null)
        {
            var isFavorite = await _store.IsFavoriteAsync(userId, itemId, language);
            
            if (isFavorite)
            {
                await _store.RemoveFavoriteAsync(userId, itemId, language);
                return false; // Removed from favorites
            }
            else
            {
                await _store.SaveFavoriteAsync(userId, itemId, language, priority, name);
                return true; // Added to favorites
            }
        }

        /// <summary>
        /// Does nothing if the favorite does not exist. Without the reread, saving would set the
        /// name to null, because the store's update always writes Name.
        /// </summary>
        public async Task UpdateFavoritePriorityAsync(string userId, System.Guid itemId, string language, int priority)
        {
            var isFavorite = await _store.IsFavoriteAsync(userId, itemId, language);
            if (isFavorite)
            {
                // Get existing favorite to preserve the name
                var favorites = await _store.GetUserFavoritesAsync(userId);
                // Language is matched with exact, case-sensitive string equality against the
                // stored value.
                var existingFavorite = favorites.FirstOrDefault(f => f.ItemId == itemId && f.Language == language);
                
                await _store.SaveFavoriteAsync(userId, itemId, language, priority, existingFavorite?.Name);
            }
        }

        /// <summary>
        /// Does nothing if the favorite does not exist. The existing priority is kept, falling back
        /// to 0 if the row was not found on the reread.
        /// </summary>
        public async Task UpdateFavoriteNameAsync(string userId, System.Guid itemId, string language, string name)
        {
            var isFavorite = await _store.IsFavoriteAsync(userId, itemId, language);
            if (isFavorite)
            {
                // Get existing favorite to preserve the priority
                var favorites = await _store.GetUserFavoritesAsync(userId);
                var existingFavorite = favorites.FirstOrDefault(f => f.ItemId == itemId && f.Language == language);
                
                await _store.SaveFavoriteAsync(userId, itemId, language, existingFavorite?.Priority ?? 0, name);
            }
        }

        /// <summary>
        /// All favorites are loaded and enriched before Take, so a small count still costs a full
        /// lookup per favorite. A count of zero or less returns an empty list.
        /// </summary>
        public async Task<List<UserFavoriteResponse>> GetRecentFavoritesAsync(string userId, int count = 10)
        {
            var allFavorites = await GetUserFavoritesAsync(userId);
            return allFavorites.OrderByDescending(f => f.UpdatedDate).Take(count).ToList();
        }

        public async Task<List<UserFavoriteResponse>> GetTopPriorityFavoritesAsync(string userId, int count = 10)
        {
            var allFavorites = await GetUserFavoritesAsync(userId);
            // Same order as the store query, applied again in memory after enrichment.
            return allFavorites.OrderByDescending(f => f.Priority).ThenByDescending(f => f.CreatedDate).Take(count).ToList();
        }
    }
}
