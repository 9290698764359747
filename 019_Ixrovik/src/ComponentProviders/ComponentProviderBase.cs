/*
 * Gives page-bound component providers a base IComponentsProvider whose virtual members throw
 * NotImplementedException unless a subclass overrides them; GetSharedComponentTarget, which
 * returns null, and GetRichTextProfile, which has a working default, are the exceptions.
 * Subclasses pass the page item to the constructor and then share it and its database through
 * protected fields. The protected helpers cover copying and naming. CopyDeep clones an item
 * subtree while recording old-to-new IDs. CreateUniqueItemName picks the next free numbered name
 * among a target's children. GetThumbnailUrl turns a rendering's thumbnail field into a media URL.
 */
using System;
using System.Threading.Tasks;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Layouts;
using Sitecore.Resources.Media;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Operations;

namespace Ixrovik.ComponentProviders
{
    public abstract class ComponentProviderBase : IComponentsProvider
    {
        protected Item _pageItem;
        protected Database _database;

        /// <summary>
        /// The page item must not be null, because its Database is read here and kept for later
        /// use.
        /// </summary>
        protected ComponentProviderBase(Item pageItem)
        {
            _pageItem = pageItem;
            _database = pageItem.Database;
        }

        public virtual IList<ComponentType> GetInsertOptions(string placeholderKey)
        {
            throw new NotImplementedException();
        }

        public virtual Task<ComponentData> CreateComponent(string placeholderKey, int placeholderIndex,
            Guid componentTypeId,
            string id, string name)
        {
            throw new NotImplementedException();
        }

        public virtual ComponentData GetComponent(string id)
        {
            throw new NotImplementedException();
        }

        public virtual Task<RestoreComponentData> DeleteComponent(string componentId)
        {
            throw new NotImplementedException();
        }

        public virtual Task RestoreComponent(string componentId, RestoreComponentData restoreComponentData)
        {
            throw new NotImplementedException();
        }

        public virtual Task<string> MoveComponent(string componentId, string targetPlaceholderKey, int targetIndex)
        {
            throw new NotImplementedException();
        }

        public virtual List<string> GetRootPlaceholders()
        {
            throw new NotImplementedException();
        }

        public virtual List<string> GetPlaceholders(string componentId)
        {
            throw new NotImplementedException();
        }

        public virtual List<ComponentData> GetComponents(string placeholderKey)
        {
            throw new NotImplementedException();
        }

        public virtual bool IsValidPlaceholder(string functionArgsPlaceholder)
        {
            throw new NotImplementedException();
        }

        public virtual ComponentData GetParentComponent(string componentId)
        {
            throw new NotImplementedException();
        }

        public virtual Task<ComponentData> DuplicateComponent(string componentId, Dictionary<string, string> idMap)
        {
            throw new NotImplementedException();
        }

        public virtual Task<ComponentData> RenameComponent(string componentId, string newName)
        {
            throw new NotImplementedException();
        }

        public virtual Task<ComponentData> UpdateRenderingParameters(string componentId,
            Dictionary<string, string> parameters)
        {
            throw new NotImplementedException();
        }

        public virtual Task<ComponentData> LinkComponent(Item component, string placeholderKey, int placeholderIndex)
        {
            throw new NotImplementedException();
        }

        public virtual ComponentData GetParentComponentFromPlaceholder(string functionArgsPlaceholder)
        {
            throw new NotImplementedException();
        }

        public virtual PlaceholderSettings GetPlaceholderSettings(string placeholderKey)
        {
            throw new NotImplementedException();
        }

        public virtual ComponentsProviderSettings GetComponentsProviderSettings()
        {
            throw new NotImplementedException();
        }

        public virtual SharedComponentTargetInfo GetSharedComponentTarget(string componentId)
        {
            // Default implementation returns null (no shared component support)
            return null;
        }

        public virtual Task<ComponentData> ConvertToShared(string componentId, string targetFolderId)
        {
            throw new NotImplementedException($"{GetType().Name} does not implement ConvertToShared");
        }

        public virtual Item GetRichTextProfile(string profile)
        {
            // A null or empty profile falls back to the HtmlEditor.DefaultProfile setting before
            // any lookup.
            if (string.IsNullOrEmpty(profile))
                profile = Settings.GetSetting("HtmlEditor.DefaultProfile");

            // Profiles live in the core database and are looked up first as a path or ID. Only
            // when that finds nothing and the value starts with "query:" is the rest run as a
            // query; otherwise the result is null.
            var profileContainer = Database.GetDatabase("core");
            var profileItem =
                profileContainer
                    .GetItem(profile);
            if (profileItem != null)
                return profileItem;

            if (profile.StartsWith("query:"))
            {
                var query = profile.Substring("query:".Length);
                profileItem = profileContainer.SelectSingleItem(query);
            }

            return profileItem;
        }

        /// <summary>
        /// Copies an item and, recursively, every descendant under targetItem. Each copy gets the
        /// ID already mapped for its source in idMap, or a new GUID. On return, idMap has a
        /// source-to-copy entry for every item in the subtree, so entries seeded beforehand fix the
        /// IDs the copies receive.
        /// </summary>
        protected Item CopyDeep(Item item, Item targetItem, string name, Dictionary<string, string> idMap)
        {
            // Keys use the GUID's default string form, lowercase with hyphens, so seeded keys must
            // match that format.
            if (!idMap.TryGetValue(item.ID.Guid.ToString(), out var itemId))
            {
                itemId = Guid.NewGuid().ToString();
            }

            // The copy is not deep, so each child passes through this method and gets its own
            // mapped ID. Only the root takes the given name; children keep their source names.
            var newItem = item.CopyTo(targetItem, name, ID.Parse(itemId),
                false);

            idMap[item.ID.Guid.ToString()] = itemId;

            foreach (Item child in item.Children)
                CopyDeep(child, newItem, child.Name, idMap);

            return newItem;
        }

        /// <summary>
        /// Strips any trailing number from name, finds the highest number children already use with
        /// that base, and appends the next one, so the result is always numbered. Example: for
        /// "Hero 2" under children "Hero", "Hero 3" and "Banner", the base is "Hero" and the scores
        /// are 1, 3 and 0, so the result is "Hero 4". With no children the result is "Hero 1".
        /// </summary>
        protected string CreateUniqueItemName(string name, Item targetItem)
        {
            string nameWithoutNumber = TrimName(name);

            // The Any check is needed because Max throws on an empty sequence.
            int highestIndex = targetItem.Children.Any()
                ? targetItem.Children.Max(x => MatchesName(x.Name, nameWithoutNumber))
                : 0;

            name = nameWithoutNumber + " " + (highestIndex + 1);

            return name;
        }

        // If the last part of the string is a number then trims it.
        private static string TrimName(string itemName)
        {
            // Only the text after the last space is tested, so "Hero Banner 12" becomes "Hero
            // Banner" while "Hero12" and "Hero Banner" stay unchanged.
            int lastIndex = itemName.LastIndexOf(' ');
            if (lastIndex < 0 || !int.TryParse(itemName.Substring(lastIndex + 1), out _)) return itemName;
            return itemName.Substring(0, lastIndex).Trim();
        }

        /// <summary>
        /// Scores one child name against the base name. It returns the number after the child's
        /// last space when the text before that space equals the base, 1 for an exact match, and 0
        /// otherwise.
        /// </summary>
        private static int MatchesName(string itemName, string name)
        {
            int lastIndex = itemName.LastIndexOf(' ');

            // A name with no space, or only a leading one, can match only exactly, and then counts
            // as number 1.
            if (lastIndex <= 0)
                return itemName == name ? 1 : 0;

            // The comparison is ordinal and case-sensitive, so "hero 3" does not count toward
            // "Hero".
            if (itemName.Substring(0, lastIndex).Trim() != name)
                return 0;

            if (int.TryParse(itemName.Substring(lastIndex + 1), out var number))
                return number;

            return 0;
        }

        /// <summary>
        /// Returns null when the thumbnail field has no media item, and an empty string when there
        /// is one but MediaManager gives no URL.
        /// </summary>
        protected string GetThumbnailUrl(Item renderingItem)
        {
            var field = (ImageField)renderingItem.Fields[Sitecore.FieldIDs.Thumbnail];
            var thumbnailUrl = field.MediaItem == null
                ? null
                : MediaManager.GetMediaUrl(field.MediaItem) ?? string.Empty;

            return thumbnailUrl;
        }
    }
}
