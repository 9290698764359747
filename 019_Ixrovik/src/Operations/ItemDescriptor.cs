/*
 * Identifies one Sitecore item version by id, language and version number, with optional name,
 * path and database. Constructors capture these from a live item, an item URI or raw values, and
 * the class serves as its own equality comparer, so it can key hash sets and dictionaries
 * directly.
 */
using System;
using System.Collections.Generic;
using Sitecore.Data;
using Sitecore.Data.Items;

namespace Ixrovik.Operations
{
    [PreserveNames]
    public class ItemDescriptor : IEqualityComparer<ItemDescriptor>
    {
        public ItemDescriptor() { }

       
        public ItemDescriptor(Item item)
        {
            this.Id = item.ID.Guid.ToString();
            this.Name = item.Name;
            this.Path = item.Paths.FullPath;
            this.Version = item.Version.Number;
            this.Language = item.Language.Name;
        }


        /// <summary>
        /// An ItemUri carries no name or path, so Name and Path stay null here.
        /// </summary>
        public ItemDescriptor(ItemUri item)
        {
            this.Id = item.ItemID.Guid.ToString();
            this.Version = item.Version.Number;
            this.Language = item.Language.Name;
        }

        /// <summary>
        /// Only identity is set; Name, Path and Database stay null until assigned.
        /// </summary>
        public ItemDescriptor(Guid id, string language, int versionNumber)
        {
            this.Id = id.ToString();
            this.Language = language;
            this.Version = versionNumber;
        }

        public string Id { get; set; }
        public string Language { get; set; }
        public int Version { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string Database { get; set; }

        /// <summary>
        /// Equality ignores Name, Path and Database, so the same id, language and version read from
        /// different databases compares equal.
        /// </summary>
        public bool Equals(ItemDescriptor x, ItemDescriptor y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null)
                return false;
            if (y == null)
                return false;
            if (x.GetType() != y.GetType())
                return false;
            return x.Id == y.Id && x.Language == y.Language && x.Version == y.Version;
        }

        /// <summary>
        /// Hashes the same three fields Equals compares, so equal descriptors always share a hash.
        /// Id must be set, since its hash is taken directly, while a null Language contributes 0.
        /// </summary>
        public int GetHashCode(ItemDescriptor obj)
        {
            unchecked
            {
                var hashCode = 17;
                hashCode = hashCode * 23 + obj.Id.GetHashCode();
                hashCode = hashCode * 23 + (obj.Language != null ? obj.Language.GetHashCode() : 0);
                hashCode = hashCode * 23 + obj.Version.GetHashCode();
                return hashCode;
            }
        }
    }
}
