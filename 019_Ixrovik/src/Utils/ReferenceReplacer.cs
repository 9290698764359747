/*
 * Rewrites references inside Sitecore item fields so that values pointing at one item tree point
 * at a second tree instead. InitializeReplacer walks an item and its descendants and pairs each
 * one with the item found at its translated path, skipping any item that cannot be translated or
 * has no counterpart. ReplaceReferencesForAllItems then visits the second item of every pair and,
 * for each version in every language, passes the fields accepted by the filter to
 * ReplaceReferencesInField, which swaps the long IDs, short IDs, full paths and content paths of
 * every pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Sitecore.Data.Items;
using Sitecore.SecurityModel;

namespace Ixrovik.Utils
{
    public class ReferenceReplacer
    {
        /// <summary>
        /// Pairs are stored as (source, counterpart), and the list order is the order in which
        /// replacements are applied to each field.
        /// </summary>
        private readonly List<(Item, Item)> _itemPairs;

        public ReferenceReplacer()
        {
            _itemPairs = new List<(Item, Item)>();
        }

        public ReferenceReplacer(List<(Item, Item)> itemPairs)
        {
            _itemPairs = itemPairs;
        }

        public static ReferenceReplacer InitializeReplacer(Item original, Item copy)
        {
            var itemPairs = new List<(Item, Item)>();
            var pathTranslator = new ItemPathTranslator(original, copy);

            // Iterate over item and all descendants
            var items = new[] { original }.Concat(original?.Axes.GetDescendants()) ?? Enumerable.Empty<Item>();
            foreach (var currentItem in items)
            {
                if (!pathTranslator.CanTranslatePath(currentItem)) continue;

                // The counterpart is looked up in the source item's own database, so both trees
                // must live in that same database.
                var translatedItem = currentItem.Database.GetItem(pathTranslator.TranslatePath(currentItem));
                if (translatedItem == null) continue;

                itemPairs.Add((currentItem, translatedItem));
            }

            return new ReferenceReplacer(itemPairs);
        }

        public void ReplaceReferencesForAllItems(Func<Sitecore.Data.Fields.Field, bool> fieldFilter)
        {
            // Replace references in all items
            foreach (var (_, translatedItem) in _itemPairs)
            {
                ReplaceAllReferences(translatedItem, fieldFilter);
            }
        }

        public void ReplaceAllReferences(Item copy, Func<Sitecore.Data.Fields.Field, bool> fieldFilter)
        {
            // Replace references in all item versions
            foreach (var version in copy.Versions.GetVersions(true))
            {
                // Edits run with security disabled so access rights cannot block the write; a
                // failure cancels that version's edit and rethrows, which stops the loop, while
                // versions already ended keep their changes.
                using (new SecurityDisabler())
                {
                    version.Editing.BeginEdit();
                    try
                    {
                        var validFields = version.Fields.Where(fieldFilter).ToArray();
                        foreach (var field in validFields)
                        {
                            ReplaceReferencesInField(field);
                        }

                        version.Editing.EndEdit();
                    }
                    catch
                    {
                        version.Editing.CancelEdit();
                        throw;
                    }
                }
            }
        }

        public void ReplaceReferencesInField(Sitecore.Data.Fields.Field field)
        {
            // Reads only the value stored on this version, without standard or default values, so
            // fields that fall back to standard values stay empty and are skipped.
            var value = field.GetValue(false, false);
            var valueBuilder = new StringBuilder(value);

            if (string.IsNullOrEmpty(value)) return;

            // Replacements are plain ordinal substring swaps over the running value. Because the
            // root pair comes first, its full-path swap also rewrites the start of each
            // descendant's path before that descendant's own pair is tried.
            foreach (var (item, otherItem) in _itemPairs)
            {
                // IDs
                ReplaceId(item, otherItem, valueBuilder);
                ReplaceShortId(item, otherItem, valueBuilder);

                // Paths
                ReplaceFullPath(item, otherItem, valueBuilder);
                ReplaceContentPath(item, otherItem, valueBuilder);
            }

            var newValue = valueBuilder.ToString();
            // Writes back only when something changed.
            if (newValue != value)
            {
                field.SetValue(newValue, false);
            }
        }

        private static void ReplaceId(Item item, Item otherItem, StringBuilder value)
        {
            value.Replace(item.ID.ToString(), otherItem.ID.ToString());
        }

        private static void ReplaceShortId(Item item, Item otherItem, StringBuilder value)
        {
            value.Replace(item.ID.ToShortID().ToString(), otherItem.ID.ToShortID().ToString());
        }

        private static void ReplaceFullPath(Item item, Item otherItem, StringBuilder value)
        {
            value.Replace(item.Paths.FullPath, otherItem.Paths.FullPath);
        }

        private static void ReplaceContentPath(Item item, Item otherItem, StringBuilder value)
        {
            // Content paths are replaced only for items that Sitecore marks as content items.
            if (item.Paths.IsContentItem)
            {
                value.Replace(item.Paths.ContentPath, otherItem.Paths.ContentPath);
            }
        }
    }
}
