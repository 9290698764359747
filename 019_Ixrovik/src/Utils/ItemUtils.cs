/*
 * Static helpers over Sitecore items. They find children and descendants by name or display name
 * through per-database child caches, create missing children or language versions under shared
 * locks, and re-read items in other languages or databases. They also walk subtrees depth-first,
 * place items by sort order, cache media content as text, and build a plain-text description of an
 * item's fields and components. The GetOrCreateChild overloads and GetOrCreateVersionInLanguage
 * follow one pattern: a lookup first, then one of 256 shared lock objects, then a fresh reload and
 * a second check before anything is added. Shared static state includes that lock array, the
 * base-template and media caches, two lazily cached database references and two assignable
 * delegates for embedded items.
 */
using HtmlAgilityPack;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Caching;
using Ixrovik.ComponentProviders;
using Ixrovik.ComponentProviders.SchemaProviders;
using Sitecore;
using Sitecore.Collections;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Data.Templates;
using Sitecore.DependencyInjection;
using Sitecore.Globalization;
using Sitecore.Publishing;
using Sitecore.SecurityModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.UI.WebControls;

namespace Ixrovik.Utils
{
    public partial class ItemUtils
    {
        /// <summary>
        /// Resolves the trace log from the service locator on every call instead of keeping it in a
        /// field; GetRequiredService throws if no ITraceLog is registered.
        /// </summary>
        private static ITraceLog GetTraceLog()
        {
            return ServiceLocator.ServiceProvider.GetRequiredService<ITraceLog>();
        }

        /// <summary>
        /// Shared empty result for lookups that find nothing, so a miss allocates no new array.
        /// </summary>
        private static readonly Sitecore.Data.ID[] NoChildrenArray = new Sitecore.Data.ID[0];

        /// <summary>
        /// Striped locks: GetContentSyncObject maps any hash onto one of these 256 objects, so
        /// unrelated keys can share a lock; that only serializes them, it never lets two callers
        /// with the same key run at once.
        /// </summary>
        public static readonly object[] CreateContentSyncRoots = Enumerable.Range(0, 256).Select(i => new object()).ToArray();
        
        /// <summary>
        /// Several children may share one name, so the cache maps each name to an array of IDs. The
        /// name is lower-cased with ToLowerInvariant before the lookup, so matching depends on the
        /// cache keys being lower-cased the same way; a null childName throws.
        /// </summary>
        public static IReadOnlyList<ID> GetChildIds(Item item, string childName)
        {
            var cache = GetChildrenCache.GetCache(item.Database);
            Dictionary<string, ID[]> idLookup = cache.GetChildIds(item);
            ID[] result;
            if (idLookup.TryGetValue(childName.ToLowerInvariant(), out result))
                return result;
            return NoChildrenArray;
        }
        public static ID GetChildId(Item item, string childName)
        {
            // When no child has the name, FirstOrDefault on the empty array yields the default ID,
            // which is null.
            return GetChildIds(item, childName).FirstOrDefault();
        }

        /// <summary>
        /// Tries the cached IDs in order and returns the first one the database still resolves in
        /// the item's language, so IDs that no longer load are skipped rather than ending the
        /// search.
        /// </summary>
        public static Item GetChild(Item item, string name)
        {
            var idList = GetChildIds(item, name);
            for(var i = 0; i < idList.Count; i++ )
            {
                var id = idList[i];
                var child = item.Database.GetItem(id, item.Language);
                if (child != null) return child;
            }
            return null;
        }

        /// <summary>
        /// Like GetChild(item, name), but only an ID equal to id is accepted; a child with the
        /// right name and another ID gives null.
        /// </summary>
        public static Item GetChild(Item item, string name, ID id)
        {
            var idList = GetChildIds(item, name);
            for (var i = 0; i < idList.Count; i++)
            {
                var childId = idList[i];
                if (childId != id) continue;
                var child = item.Database.GetItem(childId, item.Language);
                if (child != null) return child;
            }
            return null;
        }
        
        /// <summary>
        /// Resolves one segment per call: the text before the first '/' is looked up with GetChild
        /// and the rest recurses. "a/b/c" becomes GetChild("a"), then "b/c" under it, then "c". A
        /// leading '/' gives index 0, so "/a" is looked up whole as a single child name.
        /// </summary>
        public static Item GetDescendant(Item item, string path)
        {
            if (item == null) throw new ArgumentNullException("item");
            var pathSeparatorIndex = path.IndexOf('/');
            if (pathSeparatorIndex > 0)
            {
                var child = GetChild(item, path.Substring(0, pathSeparatorIndex));
                if (child == null) return null;
                return GetDescendant(child, path.Substring(pathSeparatorIndex + 1));
            }
            return GetChild(item, path);
        }
        
        /// <summary>
        /// Breadth-wise search by display name or name. allChildren is the frontier: it starts as
        /// the matches for the first segment, and each later segment replaces it with the matches
        /// under every frontier item. Empty segments are dropped, so "" or "//" returns item
        /// itself.
        /// </summary>
        public static Item GetDescendantByDisplayName(Item item, string path)
        {
            var pathList = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (!pathList.Any()) return item;

            var allChildren = GetAllChildrenByDisplayName(item, pathList.FirstOrDefault());
            pathList.RemoveAt(0);

            while (pathList.Any())
            {
                // The loop runs over a snapshot. Each pass removes index 0, which is always the
                // item just processed, and appends its matches at the end. For a frontier [x, y],
                // the list after the loop holds only the matches under x and y, in that order.
                foreach (var i in allChildren.ToList())
                {
                    var results = GetAllChildrenByDisplayName(i, pathList.FirstOrDefault());
                    allChildren.RemoveAt(0);
                    allChildren.AddRange(results);
                }
                pathList.RemoveAt(0);
            }
            return allChildren.FirstOrDefault();
        }

        /// <summary>
        /// Uncached linear scan of item.Children; it returns the first child whose display name or
        /// name equals itemName ignoring case.
        /// </summary>
        public static Item GetChildByDisplayName(Item item, string itemName)
        {
            foreach (Item child in item.Children)
            {
                if (child.DisplayName.Equals(itemName, StringComparison.OrdinalIgnoreCase) || child.Name.Equals(itemName, StringComparison.OrdinalIgnoreCase))
                    return child;
            }
            return null;
        }

        /// <summary>
        /// Checks item itself first, then each parent up to the root, and logs every item it checks
        /// at debug level; a null item skips the loop and returns null.
        /// </summary>
        public static Item GetAncestorOrSelf(Item item, Func<Item, bool> condition)
        {
            Item copyOfItem = item;
            while (copyOfItem != null)
            {
                GetTraceLog().Debug<ItemUtils>("checking: " + copyOfItem.Uri);
                if (condition(copyOfItem))
                    return copyOfItem;
                copyOfItem = copyOfItem.Parent;
            }
            GetTraceLog().Debug<ItemUtils>("No ancestor is matching... ");
            return null;
        }

        
        /// <summary>
        /// The display-name cache maps a lower-cased name to all child IDs carrying it. Each ID is
        /// loaded in the item's own language, and a null item gives an empty list rather than an
        /// exception.
        /// </summary>
        public static List<Item> GetAllChildrenByDisplayName(Item item, string itemName)
        {
            if (item == null)
            {
                return new List<Item>();
            }

            List<Item> found = new List<Item>();
            
            var database = item.Database;
            var language = item.Language;

            var cache = GetChildrenByDisplayNameCache.GetCache(database);
            Dictionary<string, List<ID>> idLookup = cache.GetChildIds(item);
            string childName = itemName.ToLowerInvariant();
            if (idLookup.TryGetValue(childName, out List<ID>? idList))
                found.AddRange(idList.Select(id => (database.GetItem(id, language))));

            return found;
        }
        
        /// <summary>
        /// The cast keeps only the low 8 bits of the hash, so every int, negative ones included,
        /// gives an index from 0 to 255: 257 gives 1 and -1 gives 255.
        /// </summary>
        public static object GetContentSyncObject(int hash) => CreateContentSyncRoots[(byte)hash];
        
        /// <summary>
        /// Double-checked creation. A cached lookup runs first without a lock. Then a lock keyed on
        /// the parent ID and name is taken, and the parent's current children are compared by name
        /// ignoring case before AddFromTemplate runs. Returns null if the parent can no longer be
        /// loaded.
        /// </summary>
        public static Item GetOrCreateChild(Item item, string name, ID templateId)
        {
            var child = GetChild(item, name);
            if (child != null) return child;
            var itemId = ID.NewID;
            // The two hash codes are added with unchecked int arithmetic, so an overflow wraps
            // instead of throwing; the result only selects a lock.
            lock (GetContentSyncObject(item.ID.GetHashCode() + name.GetHashCode()))
            {
                // The parent is loaded again inside the lock because the child cache and the
                // caller's instance can miss a child that another thread has just added.
                var freshItem = item.Database.GetItem(item.ID, item.Language, item.Version);
                if (freshItem == null) return null;
                // check if it's been created already in the mean time...
                child = freshItem.Children.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
                if (child != null)
                {
                    return child;
                }
                return ItemManager.AddFromTemplate(name, templateId, freshItem, itemId);
            }
        }

        /// <param name="newItem">Set to the created item when a new child was added; otherwise null</param>
        public static Item GetOrCreateChild(Item item, string name, ID templateId, out Item newItem)
        {
            // newItem stays null unless this call added the child, so callers can tell a creation
            // from a lookup.
            newItem = null;
            var child = GetChild(item, name);
            if (child != null) return child;
            var itemId = ID.NewID;
            lock (GetContentSyncObject(item.ID.GetHashCode() + name.GetHashCode()))
            {
                var freshItem = item.Database.GetItem(item.ID, item.Language, item.Version);
                if (freshItem == null) return null;
                // check if it's been created already in the mean time...
                child = freshItem.Children.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
                if (child != null)
                {
                    return child;
                }
                newItem = ItemManager.AddFromTemplate(name, templateId, freshItem, itemId);
                return newItem;
            }
        }

        /// <summary>
        /// Inside the lock the existing children are matched by ID only, so a child with that ID is
        /// returned even if its name differs from name.
        /// </summary>
        public static Item GetOrCreateChild(Item item, string name, ID templateId, ID itemId)
        {
            var child = GetChild(item, name, itemId);
            if (child != null) return child;

            lock (GetContentSyncObject(item.ID.GetHashCode() + name.GetHashCode()))
            {
                var freshItem = item.Database.GetItem(item.ID, item.Language, item.Version);
                if (freshItem == null) return null;

                // check if it's been created already in the mean time...
                child = freshItem.Children.FirstOrDefault(i => i.ID == itemId);
                if (child != null)
                {
                    return child;
                }
                return ItemManager.AddFromTemplate(name, templateId, freshItem, itemId);
            }
        }

        public static Item GetOrCreateChildById(Item item, string name, ID templateId, ID itemId)
        {
            // GetChild only searches the children cached under item, by name and ID.
            var child = GetChild(item, name, itemId);
            //Parent Mismatch
            if (child != null && child.ParentID != item.ID)
            {
                // Returns the misplaced item with a warning rather than adding a second item with
                // the same ID.
                GetTraceLog().Warn<ItemUtils>("Item is child of a different parent: " + child.Parent.Uri + " correct parent: " + item.Uri);
                return child;
            }
            lock (GetContentSyncObject(item.ID.GetHashCode() + name.GetHashCode()))
            {
                var freshItem = item.Database.GetItem(item.ID, item.Language, item.Version);
                if (freshItem == null) return null;
                // check if it's created already, as we mostly lack facilities for doing this via GetChild...
                child = freshItem.Database.GetItem(itemId, freshItem.Language);
                if (child != null) return child;
                return ItemManager.AddFromTemplate(name, templateId, freshItem, itemId);
            }
        }

        /// <summary>
        /// Makes sure the item has at least one version in language. The lock is keyed on the item
        /// ID alone, so concurrent calls for different languages of the same item also wait for
        /// each other.
        /// </summary>
        public static Item GetOrCreateVersionInLanguage(Item item, Language language)
        {
            // GetItemInLanguage disables security checks, so a version is found even where the
            // context user could not read it.
            var itemInLang = GetItemInLanguage(item, language);
            if (itemInLang.Versions.Count > 0)
                return itemInLang;
            lock (GetContentSyncObject(item.ID.GetHashCode()))
            {
                // get the item afresh, and check if someone else just created a version:
                itemInLang = GetItemInLanguage(item, language);
                if (itemInLang.Versions.Count > 0)
                    return itemInLang;
                // create a new version of the item in that language, if there are no other versions
                return itemInLang.Versions.AddVersion();
            }
        }
        
        /// <summary>
        /// Unlike GetOrCreateChild, this takes no lock and does not check again; it adds from the
        /// branch whenever the cached lookup finds no child with that name.
        /// </summary>
        public static Item GetOrCreateChildFromBranch(Item item, string name, ID branchId)
        {
            var child = GetChild(item, name);
            return child ?? item.Add(name, new BranchId(branchId));
        }
        
        public static Item GetItemInLanguage(Item item, Language language)
        {
            return GetItemInLanguage(item, language, SecurityCheck.Disable);
        }

        /// <summary>
        /// The same language returns the given instance unchanged, whatever its version; any other
        /// language loads the latest version from the item's database with the given security
        /// check.
        /// </summary>
        public static Item GetItemInLanguage(Item item, Language language, SecurityCheck securityCheck)
        {
            if (item == null) throw new ArgumentNullException("item");
            if (item.Language == language)
                return item;
            return ItemManager.GetItem(item.ID, language, Sitecore.Data.Version.Latest, item.Database, securityCheck);
        }

        public static Item GetItemInLanguage(Item item, string language)
        {
            if (item == null) throw new ArgumentNullException("item");
            return GetItemInLanguage(item, Language.Parse(language));
        }
        
        /// <summary>
        /// A database name that Factory cannot resolve returns null rather than throwing.
        /// </summary>
        public static Item GetItemInDatabase(Item item, string dbName)
        {
            var db = Factory.GetDatabase(dbName);
            if (db == null) return null;
            return GetItemInDatabase(item, db);
        }

        /// <summary>
        /// Databases are compared by name; for the same name the input instance is returned.
        /// Otherwise the same ID and language are loaded from the other database without a version
        /// argument.
        /// </summary>
        public static Item GetItemInDatabase(Item item, Database database)
        {
            if (item == null) throw new ArgumentNullException("item");
            if (database == null) return null;
            if (database.Name == item.Database.Name) return item;
            return database.GetItem(item.ID, item.Language);
        }

        public static Item GetItemInUserPreferredLanguage(Item item)
        {
            // Falls back to "en" when there is no context site.
            return GetItemInUserPreferredLanguage(item, Context.Site != null ? Context.Site.Language : "en");
        }
        /// <summary>
        /// Builds an ordered list of candidate languages: each preferred locale, then the code
        /// LanguageUtils.GetLanguageCode derives from it when it contains '-', and defaultLanguage
        /// last. Preferences "de-CH", "fr" give "de-CH", the derived code, "fr", then the default.
        /// The list goes to the array overload.
        /// </summary>
        public static Item GetItemInUserPreferredLanguage(Item item, string defaultLanguage)
        {
            var preferredLocaleNames = LanguageUtils.GetUserPreferredLanguages(SortDirection.Descending);
            var preferredLanguages = new List<string>();
            foreach (var plg in preferredLocaleNames)
            {
                preferredLanguages.Add(plg.LanguageCode);
                if (plg.LanguageCode.Contains("-"))
                    preferredLanguages.Add(LanguageUtils.GetLanguageCode(plg.LanguageCode));
            }
            preferredLanguages.Add(defaultLanguage);
            return GetItemInUserPreferredLanguage(item, preferredLanguages.ToArray());
        }
        
        /// <summary>
        /// Assignable hooks. While they are null, IsEmbeddedItem returns false and
        /// GetEmbeddedItemContentRoots returns an empty list.
        /// </summary>
        public static Predicate<Item> InternalIsEmbeddedItemFunc;
        public static Func<Item, List<Item>> InternalGetEmbeddedItemContentRoots;
        
        public static bool IsEmbeddedItem(Item item)
        {
            return InternalIsEmbeddedItemFunc != null && InternalIsEmbeddedItemFunc(item);
        }

        public static List<Item> GetEmbeddedItemContentRoots(Item parentItem)
        {
            if (InternalGetEmbeddedItemContentRoots == null) return new List<Item>();
            return InternalGetEmbeddedItemContentRoots(parentItem);
        }
        
        public static bool InheritsFrom(ID baseTemplateId, Item item)
        {
            return InheritsFrom(baseTemplateId, item.TemplateID, item.Database);
        }

        /// <summary>
        /// True for the template itself or for any ID in the cached base-template list of
        /// templateId in that database.
        /// </summary>
        public static bool InheritsFrom(ID baseTemplateId, ID templateId, Database database)
        {
            if (templateId == baseTemplateId) return true;
            var baseTemplates = GetBaseTemplateIds(database, templateId);
            for (var i = 0; i < baseTemplates.Count; i++)
                if (baseTemplates[i] == baseTemplateId) return true;
            return false;
        }

        /// <summary>
        /// Loads the item in every language it lists and keeps only those that load and have at
        /// least one version.
        /// </summary>
        public static List<Item> GetLanguageVersions(Item item)
        {
            return item.Languages.Select(l => GetItemInLanguage(item, l)).Where(i => i != null && i.Versions.Count > 0).ToList();
        }

        //TemplateID, Database
        public class BaseTemplateCacheKey
        {
            public ID TemplateId;
            public Database Db;
        }

        /// <summary>
        /// An unknown template yields an empty list instead of null, so callers can loop over the
        /// result without a check.
        /// </summary>
        private static List<ID> GetBaseTemplateIdsInternal(BaseTemplateCacheKey key)
        {
            var template = TemplateManager.GetTemplate(key.TemplateId, key.Db);
            var baseTempIds = template?.GetBaseTemplates().Select(t => t.ID).ToList();
            return baseTempIds ?? new List<ID>();
        }
        /// <summary>
        /// The cache is given GetBaseTemplateIdsInternal to compute the list for a key it does not
        /// hold.
        /// </summary>
        private static readonly SimpleItemCache<BaseTemplateCacheKey, List<ID>> BaseTemplatesCache = new("Ixrovik.BaseTemplates", new[] { TemplateIDs.Template }, false, GetBaseTemplateIdsInternal);

        public static IReadOnlyList<ID> GetBaseTemplateIds(Item item)
        {
            return GetBaseTemplateIds(item.Database, item.TemplateID);
        }

        public static IReadOnlyList<ID> GetBaseTemplateIds(Database database, ID templateId)
        {
            return BaseTemplatesCache.GetValue(new BaseTemplateCacheKey { Db = database, TemplateId = templateId });
        }

        /// <summary>
        /// The Sitecore method Sitecore.Data.Items.Item.Axes.GetDescendants enumerates the tree breadth-first.
        /// This becomes an issue when the tree is large because children are stored in a sorted manner for each parent
        /// but the leaves across all parents are not sorted.
        /// This method allows traversing the tree in an arbitrary order and only needs to keep the hierarchy in memory.
        /// 
        /// Like the Sitecore method IsEmbeddableItem is called also on the root and the root is skipped if it returns true. 
        /// Therefore use the Item.Axes.GetChildren method if you want depth 1 descendants (Sitecore Axis.Children).
        /// </summary>
        public static IEnumerable<Item> GetUnorderedSubtree(Item root, TemplateSelection templateSelection)
        {
            return GetUnorderedSubtree(root, templateSelection, false);
        }

        public static IEnumerable<Item> GetUnorderedSubtree(Item root, TemplateSelection templateSelection, bool enterEmbeddedItems)
        {
            // The template filter is applied to the traversal's output, so items that do not match
            // are still descended into.
            return GetUnorderedSubtree(root, enterEmbeddedItems).Where(templateSelection.IsMatch);
        }

        public static IEnumerable<Item> GetUnorderedSubtree(Item root, TemplateSelection templateSelection, Func<Item, bool> skipSubtree)
        {
            return GetUnorderedSubtree(root, skipSubtree).Where(templateSelection.IsMatch);
        }

        public static IEnumerable<Item> GetUnorderedSubtree(Item root)
        {
            return GetUnorderedSubtree(root, false);
        }

        public static IEnumerable<Item> GetUnorderedSubtree(Item root, bool enterEmbeddedItems)
        {
            // With enterEmbeddedItems false, IsEmbeddedItem is the skip predicate, so embedded
            // items, the root included, are left out together with everything below them.
            return enterEmbeddedItems ? GetUnorderedSubtree(root, null) : GetUnorderedSubtree(root, IsEmbeddedItem);
        }

        /// <summary>
        /// Lazy depth-first walk over an explicit stack. An item is yielded before its children are
        /// fetched, so a caller that stops early does not load deeper levels. Children are pushed
        /// in order and popped in reverse. A root for which skipSubtree returns true gives an empty
        /// sequence.
        /// </summary>
        public static IEnumerable<Item> GetUnorderedSubtree(Item root, Func<Item, bool> skipSubtree)
        {
            var openNodes = new Stack<Item>();
            if (skipSubtree == null || !skipSubtree(root)) openNodes.Push(root);
            while (openNodes.Count > 0)
            {
                var node = openNodes.Pop();
                yield return node;
                // Children are read with security ignored, so the walk also covers items the
                // context user cannot read.
                foreach (var child in node.GetChildren(ChildListOptions.IgnoreSecurity | ChildListOptions.AllowReuse))
                {
                    if (skipSubtree != null && skipSubtree(child)) continue;
                    openNodes.Push(child);
                }
            }
        }

        public static string GetUriString(Item item)
        {
            return "sitecore://" + item.Database.Name + "/" + item.ID + "?lang=" + item.Language.Name + "&ver=" + item.Version;
        }

        public static string GetUriString(Database db, ID id, Language language, Sitecore.Data.Version version)
        {
            return "sitecore://" + db.Name + "/" + id + "?lang=" + language.Name + "&ver=" + version;
        }
        
        /// <summary>
        /// Filled on first access and kept for the process lifetime, so databases added later are
        /// not listed. Concurrent first reads may each build the array, and the last write wins.
        /// </summary>
        private static string[] _databaseNames;
        public static IReadOnlyList<string> DatabaseNames
        {
            get
            {
                var result = _databaseNames;
                if (result != null) return result;
                result = Factory.GetDatabaseNames().Where(n => n != "filesystem").ToArray();
                _databaseNames = result;
                return result;
            }
        }
        private static Database _masterDatabase;
        public static Database MasterDatabase
        {
            get
            {
                // The false argument makes GetDatabase return null instead of throwing when
                // "master" does not exist; a null is not kept, so the next access tries again.
                return _masterDatabase ?? (_masterDatabase = Factory.GetDatabase("master", false));
            }
        }

        /// <summary>
        /// Maps a media item to its whole content read as text. The entry's values come from
        /// MediaItemStringCacheFactory.
        /// </summary>
        private static readonly SimpleItemCache<Item, string> MediaItemString = new SimpleItemCache<Item, string>(
            "Ixrovik.Svgs",
            /** Should be all different template ids. */
            new []
            {
                TemplateIDs.UnversionedImage,
                TemplateIDs.VersionedImage,
                TemplateIDs.UnversionedFile,
                TemplateIDs.VersionedFile,
            },
            false,
            MediaItemStringCacheFactory
        );

        /// <summary>
        /// Converts the item to a MediaItem and reads its whole stream as a string. Any exception
        /// is logged and the method returns an empty string in place of the content.
        /// </summary>
        private static string MediaItemStringCacheFactory(Item item)
        {
            try
            {
                var mediaItem = (MediaItem)item;
                using (var stream = mediaItem.GetMediaStream())
                {
                    using (var reader = new StreamReader(stream))
                    {
                        // This reader will automatically detect the encoding based on the BOM
                        string mediaContent = reader.ReadToEnd();

                        return mediaContent;
                    }
                }
            }
            catch (Exception e)
            {
                GetTraceLog().Error<ItemUtils>(e);
            }
            return "";
        }

        /// <summary>
        /// Returns the media content read as text, whatever file type the item holds; null gives an
        /// empty string.
        /// </summary>
        public static string GetSvgFromMediaItem(Item item)
        {
            if (item == null)
                return string.Empty;
            return MediaItemString.GetValue(item);
        }

        /// <summary>
        /// Distance left between neighbours when sort orders are renumbered, so later moves can
        /// usually take a midpoint without touching other items.
        /// </summary>
        private const int SortOrderGap = 1000;
        
        /// <summary>
        /// allItems must be the siblings in display order; by default they are the parent's
        /// children. If CalcSortOrder finds no free value, every sibling is renumbered to 1000,
        /// 2000, … and the midpoint is computed again. With orders [1000, 2000, 3000] and index 2
        /// the item gets 2500; with neighbours 1000 and 1001 a renumber happens first.
        /// </summary>
        public static void MoveToIndex(Item item, int index, List<Item> allItems = null)
        {
            if (allItems == null)
                allItems = item.Parent.Children.ToList();
            var targetSortOrder = CalcSortOrder(allItems, index);
            if (targetSortOrder < 0)
            {
                ReorganizeSortOrder(allItems);
                targetSortOrder = CalcSortOrder(allItems, index);
            }
            using (new SmartEditContext(item, true, false, false))
            {
                item.Appearance.Sortorder = targetSortOrder;
            }
        }

        /// <summary>
        /// Returns a free value between the neighbours at index-1 and index, or -1 when none fits.
        /// An index past the end is clamped to the count, and an empty list gives 1000. Without a
        /// previous neighbour min is 0; at the end max is min+1000. A next neighbour without a sort
        /// order makes max equal min, which gives -1.
        /// </summary>
        private static int CalcSortOrder(List<Item> allComponentsInPlaceholder, int index)
        {
            if (allComponentsInPlaceholder.Count == 0)
                return SortOrderGap;

            if (index > allComponentsInPlaceholder.Count)
                index = allComponentsInPlaceholder.Count;

            int min;
            if (index > 0)
                min = GetSortOrder(allComponentsInPlaceholder[index - 1]).GetValueOrDefault(0);
            else
                min = 0;

            int max;
            if (index < allComponentsInPlaceholder.Count)
                max = GetSortOrder(allComponentsInPlaceholder[index]).GetValueOrDefault(min);
            else
                max = min + SortOrderGap;

            // A gap under 2 leaves no integer strictly between min and max: 1000 and 1001 have
            // none, while 1000 and 1002 give 1001.
            if ((max - min) < 2)
                return -1;

            return ((min + max) / 2);
        }

        private static int? GetSortOrder(Item item)
        {
            return item.Appearance.Sortorder;
        }

        /// <summary>
        /// Writes (i+1)*1000 to each item in list order, one edit per item, so the list's order
        /// becomes the stored order.
        /// </summary>
        private static void ReorganizeSortOrder(List<Item> items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                Item item = items[i];
                using (new SmartEditContext(item, true, false, false))
                {
                    item.Appearance.Sortorder = (i + 1) * SortOrderGap;
                }
            }
        }
        
        /// <summary>
        /// Gets a textual representation of a Sitecore item, including its fields and components.
        /// The output is formatted to include each field on its own line and all components
        /// placed onto placeholders are included in a hierarchical structure.
        /// </summary>
        /// <param name="item">The Sitecore item to describe</param>
        /// <param name="describeChildItems">Whether to include child components in the description</param>
        /// <returns>A formatted string containing the item's fields and components</returns>
        public static string GetTextDescribtion(Item item, bool describeChildItems = true)
        {
            if (item == null)
                return string.Empty;

            try
            {
                // GetService returns null for unregistered services. Without the components
                // factory the components section is omitted; without the schema factory the fields
                // fall back to the "__" name filter.
                var componentsProviderFactory = ServiceLocator.ServiceProvider.GetService<ComponentsProviderFactory>();
                var schemaFactory = ServiceLocator.ServiceProvider.GetService<SchemaFactory>();

                var sb = new StringBuilder();
                
                // Add basic item information
                sb.AppendLine($"Item: {item.Name} (Type: {item.TemplateName}, ID: {item.ID})");
                sb.AppendLine($"Path: {item.Paths.FullPath}");
                sb.AppendLine();

                // Add fields
                sb.AppendLine("Fields:");
                // The item is passed as its own page item, since schema fields are resolved
                // against a page.
                string fieldsText = GetItemFieldsText(item, item, schemaFactory);
                if (!string.IsNullOrEmpty(fieldsText)) {
                    sb.AppendLine(fieldsText);
                }
                else
                {
                    sb.AppendLine("  (No fields available)");
                }

                sb.AppendLine();

                // Add components if requested and available
                if (describeChildItems && componentsProviderFactory != null)
                {
                    string componentsText = GetComponentsText(item, componentsProviderFactory, schemaFactory);
                    if (!string.IsNullOrEmpty(componentsText))
                    {
                        sb.AppendLine("Components:");
                        sb.AppendLine(componentsText);
                    }
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                GetTraceLog()?.Error<ItemUtils>($"Error generating text description for item {item?.ID}: {ex.Message}", ex);
                // Any failure is reported as a one-line text holding the exception message instead
                // of being rethrown.
                return $"Item: {item.Name} (Error generating description: {ex.Message})";
            }
        }

        /// <summary>
        /// Gets a text description of an item's fields.
        /// </summary>
        /// <param name="item">The item to describe the fields of</param>
        /// <param name="schemaFactory">The schema factory to filter fields that are in the schema</param>
        /// <returns>A formatted string containing the item's fields</returns>
        private static string GetItemFieldsText(Item item, Item pageItem, SchemaFactory schemaFactory)
        {
            if (item == null)
                return string.Empty;

            var sb = new StringBuilder();

            try
            {
                // Get all fields from the item
                item.Fields.ReadAll();
                
                // Get schema fields if schemaFactory is available
                List<SchemaField> schemaFields = null;

                if (schemaFactory != null)
                {
                    try
                    {
                        var templateItem = item.Database.GetTemplate(item.TemplateID);
                        // Schema fields are resolved for the page item together with this item's
                        // template, which lets datasource items be filtered in the context of
                        // their page.
                        schemaFields = schemaFactory.GetSchemaFields(pageItem, templateItem);
                    }
                    catch
                    {
                        // If we can't get the schema fields, we'll fall back to showing all fields.
                        schemaFields = null;
                    }
                }

                // Filter out fields that start with "__" (standard Sitecore fields)
                var customFields = schemaFields != null
                    ? item.Fields.Where(f => schemaFields.Any(sf => sf.Name == f.Name))
                    : item.Fields.Where(f => !f.Name.StartsWith("__"));

                // Filter out specific fields that are not useful for LLM understanding
                customFields = customFields.Where(f =>
                    !string.Equals(f.Name, "Image", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(f.Name, "Image Free", StringComparison.OrdinalIgnoreCase)
                );

                // Format each field
                foreach (var field in customFields)
                {
                    // Skip fields with empty values
                    if (string.IsNullOrWhiteSpace(field.Value))
                        continue;

                    // Clean up the field value (remove HTML tags, etc.)
                    string cleanValue = CleanFieldValue(field.Value);

                    // Add the field to the output
                    sb.AppendLine($"  {field.Name}: {cleanValue}");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and the lines written so far are still returned.
                GetTraceLog()?.Error<ItemUtils>($"Error getting fields for item {item?.ID}: {ex.Message}", ex);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Gets a text description of an item's components.
        /// </summary>
        /// <param name="item">The item to describe the components of</param>
        /// <param name="componentsProviderFactory">The components provider factory</param>
        /// <param name="schemaFactory">The schema factory</param>
        /// <returns>A formatted string containing the item's components</returns>
        private static string GetComponentsText(Item item, ComponentsProviderFactory componentsProviderFactory, SchemaFactory schemaFactory)
        {
            if (item == null || componentsProviderFactory == null)
                return string.Empty;

            var sb = new StringBuilder();

            try
            {
                // Get the components provider for this item
                var componentsProvider = componentsProviderFactory.GetProviderForPageItem(item);
                if (componentsProvider == null)
                    return string.Empty;

                // Get all root placeholders
                var components = new List<ComponentData>();
                var rootPlaceholders = componentsProvider.GetRootPlaceholders();
                foreach (var rootPlaceholder in rootPlaceholders)
                {
                    components.AddRange(componentsProvider.GetComponents(rootPlaceholder));
                }
                
                // Create a flattened list of all components for easier searching and referencing
                var flatComponentList = new List<ComponentData>();
                // Nested components are listed flat, each parent directly before the components in
                // its own placeholders.
                FlattenComponentListForText(components, flatComponentList, componentsProvider);

                if (!flatComponentList.Any())
                    return string.Empty;

                // Build the components text
                foreach (var component in flatComponentList)
                {
                    sb.AppendLine($"  Component: {component.Type} (ID: {component.Id})");
                    sb.AppendLine($"    Placeholder: {component.Placeholder}");

                    // Get child placeholders
                    var childPlaceholders = componentsProvider.GetPlaceholders(component.Id);
                    if (childPlaceholders.Any())
                    {
                        sb.AppendLine($"    Placeholders: {string.Join(", ", childPlaceholders)}");
                    }

                    // Add fields from the datasource item if available
                    if (component.DataSourceItem != null)
                    {
                        sb.AppendLine("    Datasource Fields:");
                        string datasourceFieldsText = GetItemFieldsText(component.DataSourceItem, item, schemaFactory);
                        if (!string.IsNullOrEmpty(datasourceFieldsText))
                        {
                            // Indent the datasource fields
                            string indentedFields = string.Join(Environment.NewLine,
                                datasourceFieldsText.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                                .Select(line => "    " + line));
                            sb.AppendLine(indentedFields);
                        }
                        else
                        {
                            sb.AppendLine("      (No datasource fields)");
                        }
                    }

                    sb.AppendLine();
                }
            }
            catch (Exception ex)
            {
                GetTraceLog()?.Error<ItemUtils>($"Error getting components for item {item?.ID}: {ex.Message}", ex);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Recursively flattens a component list to include all nested components for text description
        /// </summary>
        private static void FlattenComponentListForText(List<ComponentData> components, List<ComponentData> flatList, IComponentsProvider componentsProvider)
        {
            foreach (var component in components)
            {
                flatList.Add(component);
                
                // Get and process child components
                var childPlaceholders = componentsProvider.GetPlaceholders(component.Id);
                foreach (var placeholder in childPlaceholders)
                {
                    var childComponents = componentsProvider.GetComponents(placeholder);
                    FlattenComponentListForText(childComponents, flatList, componentsProvider);
                }
            }
        }

        /// <summary>
        /// Cleans a field value by removing HTML tags and decoding HTML entities.
        /// </summary>
        /// <param name="value">The field value to clean</param>
        /// <returns>A cleaned string representation of the field value</returns>
        private static string CleanFieldValue(string value)
        {
            // Steps run in order: strip tags, decode entities, collapse spaces and tabs, limit
            // blank lines, trim. "<p>A &amp;  B</p>" becomes "A & B". Because decoding follows
            // stripping, "&lt;b&gt;" survives as the text "<b>".
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            // Remove HTML tags
            value = Regex.Replace(value, @"<[^>]+>", string.Empty);

            // Decode HTML entities
            value = WebUtility.HtmlDecode(value);

            // Remove excessive whitespace
            value = Regex.Replace(value, @"[ \t]+", " ");

            // Remove excessive line breaks
            value = Regex.Replace(value, @"(\r?\n\s*){3,}", "\n\n");

            return value.Trim();
        }
    }
}
