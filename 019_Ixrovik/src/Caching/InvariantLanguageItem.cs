/*
 * Remembers an item's database and ID so the same item can be fetched again later in the
 * LanguageUtils.English language.
 */
using Ixrovik.Utils;
using Sitecore.Data;
using Sitecore.Data.Items;

namespace Ixrovik.Caching
{
    [PreserveNames]
    public class InvariantLanguageItem
    {
        private readonly Database _db;

        public InvariantLanguageItem()
        {
        }

        public InvariantLanguageItem(Item item)
        {
            _db = item.Database;
            Id = item.ID;
        }

        public Database Database { get; set; }
        public ID Id { get; set; }
        /// <summary>
        /// Uses the database captured by the item constructor, not the public Database property.
        /// </summary>
        public Item GetItem() => _db.GetItem(Id, LanguageUtils.English);
    }
}
