/*
 * Wraps the favorites store with an item check on writes and enrichment on reads.
 * SaveFavoriteAsync, RemoveFavoriteAsync, ToggleFavoriteAsync and UpdateFavoriteNameAsync validate
 * the coordinates first. They then require PersonalContentCoordinates.Read to find the item for
 * this user, throwing UnauthorizedAccessException when it returns null, before delegating to
 * UserFavoritesStore. Reads load the stored rows and join each one to its current item row for
 * version, name, path and icon. The recent and top-priority lists reorder that enriched list, so
 * they inherit its filtering, while IsFavoriteAsync and GetFavoritesCountAsync pass straight
 * through without the item check.
 */
using Ixrovik.Content.Contracts;
using Ixrovik.Content;

namespace Ixrovik.UserFavorites
{
    public class UserFavoritesService
    {
        private readonly UserFavoritesStore _store;

        public UserFavoritesService(UserFavoritesStore store)
        {
            _store = store;
        }

        // Save or update a favorite
        public async Task SaveFavoriteAsync(string userId, string store, Guid itemId, string language, int priority = 0, string? name = null)
        {
            // Coordinates are validated before the lookup. A null Read result refuses the save
            // with UnauthorizedAccessException, so nothing is written for an item the user can't
            // resolve.
            PersonalContentCoordinates.ValidateFavorite(store, itemId, language);
            if (PersonalContentCoordinates.Read(userId, store, itemId, language) == null)
            {
                throw new UnauthorizedAccessException("The selected item is unavailable.");
            }

            // Priority defaults to 0 and a null name is stored as NULL. The store's upsert keeps
            // CreatedDate on an existing row and refreshes UpdatedDate.
            await _store.SaveFavoriteAsync(userId, store, itemId, language, priority, name);
        }

        // Remove a favorite
        public async Task RemoveFavoriteAsync(string userId, string store, Guid itemId, string language)
        {
            PersonalContentCoordinates.ValidateFavorite(store, itemId, language);
            // Removal needs the item to resolve too: when Read returns null the call throws and
            // the stored row stays.
            if (PersonalContentCoordinates.Read(userId, store, itemId, language) == null)
            {
                throw new UnauthorizedAccessException("The selected item is unavailable.");
            }

            await _store.RemoveFavoriteAsync(userId, store, itemId, language);
        }

        // Get all favorites for a user, enriched with item details
        public async Task<List<UserFavoriteResponse>> GetUserFavoritesAsync(string userId)
        {
            var favorites = await _store.GetUserFavoritesAsync(userId);
            var enrichedFavorites = new List<UserFavoriteResponse>();
            // One prefetch call covers every stored favorite's coordinates before the loop calls
            // Read row by row. The third coordinate is passed as null.
            await Ixrovik.Content.PersonReadPrefetch.PrefetchStoredAsync(
                favorites.Select(favorite => new ContentPrefetchName(favorite.ItemId, favorite.Store, null, favorite.Language)));

            foreach (var favorite in favorites)
            {
                var response = new UserFavoriteResponse
                {
                    Id = favorite.Id,
                    Store = favorite.Store,
                    ItemId = favorite.ItemId,
                    Language = favorite.Language,
                    Priority = favorite.Priority,
                    Name = favorite.Name,
                    CreatedDate = favorite.CreatedDate,
                    UpdatedDate = favorite.UpdatedDate
                };

                // Each row ends one of three ways. A found item gives an enriched entry. A missing
                // or failing item keeps a placeholder entry only for legacy rows with a null
                // Store, and drops the row otherwise, so the list can be shorter than
                // GetFavoritesCountAsync reports.
                try
                {
                    var row = PersonalContentCoordinates.Read(userId, favorite.Store, favorite.ItemId, favorite.Language);
                    if (row != null)
                    {
                        response.Version = row.Version;
                        response.ItemName = row.Name;
                        // A null place becomes an empty string, so ItemPath is not null for a
                        // found item.
                        response.ItemPath = row.Place ?? "";
                        response.Icon = PersonalContentCoordinates.Icon(row.StoreId, row.ItemId, row.Locale, row.Version);
                    }
                    else if (favorite.Store == null)
                    {
                        response.ItemName = favorite.Store == null ? "[Legacy favorite: store unknown]" : "[Item unavailable]";
                        response.ItemPath = "";
                        response.Icon = "";
                    }
                    else
                    {
                        // Rows with a known store whose item no longer resolves are left out of
                        // the result entirely.
                        continue;
                    }
                }
                catch
                {
                    // Any exception from Read or Icon is swallowed here. As above, only legacy
                    // rows survive, this time with an error placeholder.
                    if (favorite.Store == null)
                    {
                        response.ItemName = "[Error loading item]";
                        response.ItemPath = "";
                        response.Icon = "";
                    }
                    else
                    {
                        continue;
                    }
                }

                enrichedFavorites.Add(response);
            }

            return enrichedFavorites;
        }

        // Check if an item is favorited by user
        public async Task<bool> IsFavoriteAsync(string userId, string store, Guid itemId, string language)
        {
            return await _store.IsFavoriteAsync(userId, store, itemId, language);
        }

        // Get favorites count for user
        public async Task<int> GetFavoritesCountAsync(string userId)
        {
            return await _store.GetFavoritesCountAsync(userId);
        }

        // Toggle favorite (add if not exists, remove if exists)
        public async Task<bool> ToggleFavoriteAsync(string userId, string store, Guid itemId, string language, int priority = 0, string? name = null)
        {
            PersonalContentCoordinates.ValidateFavorite(store, itemId, language);
            if (PersonalContentCoordinates.Read(userId, store, itemId, language) == null)
            {
                throw new UnauthorizedAccessException("The selected item is unavailable.");
            }
            // Existence decides the direction: true means a favorite was added and false means one
            // was removed. Priority and name are used only on the add path.
            var exists = await _store.IsFavoriteAsync(userId, store, itemId, language);
            
            if (exists)
            {
                await _store.RemoveFavoriteAsync(userId, store, itemId, language);
                return false; // Removed
            }
            else
            {
                await _store.SaveFavoriteAsync(userId, store, itemId, language, priority, name);
                return true; // Added
            }
        }

        // Update name of a favorite
        public async Task UpdateFavoriteNameAsync(string userId, string store, Guid itemId, string language, string name)
        {
            PersonalContentCoordinates.ValidateFavorite(store, itemId, language);
            if (PersonalContentCoordinates.Read(userId, store, itemId, language) == null)
            {
                throw new UnauthorizedAccessException("The selected item is unavailable.");
            }
            var exists = await _store.IsFavoriteAsync(userId, store, itemId, language);
            // When no favorite is stored, this method is a no-op rather than creating one.
            if (exists)
            {
                // Read back current priority so we don't stomp it.
                var existing = (await _store.GetUserFavoritesAsync(userId))
                    .FirstOrDefault(f => string.Equals(f.Store, store, StringComparison.Ordinal) && f.ItemId == itemId && f.Language == language);
                // Store is matched with an ordinal comparison, and a row that isn't found gives
                // priority 0. The save also refreshes UpdatedDate, which moves this favorite up in
                // GetRecentFavoritesAsync.
                await _store.SaveFavoriteAsync(userId, store, itemId, language, existing?.Priority ?? 0, name);
            }
        }

        // Get most recently updated favorites
        public async Task<List<UserFavoriteResponse>> GetRecentFavoritesAsync(string userId, int count = 10)
        {
            var favorites = await GetUserFavoritesAsync(userId);
            // This orders the already filtered, enriched list. A count of zero or less yields an
            // empty list.
            return favorites.OrderByDescending(f => f.UpdatedDate).Take(count).ToList();
        }

        // Get favorites by priority (highest first)
        public async Task<List<UserFavoriteResponse>> GetTopPriorityFavoritesAsync(string userId, int count = 10)
        {
            var favorites = await GetUserFavoritesAsync(userId);
            // Ties on Priority fall to the newer CreatedDate, the same order the store's query
            // uses, reapplied after enrichment has dropped rows.
            return favorites.OrderByDescending(f => f.Priority).ThenByDescending(f => f.CreatedDate).Take(count).ToList();
        }
    }
}
