/*
 * Provides shared argument guards and value helpers for content edits. The guards throw
 * ArgumentException for blank strings, mismatched stores, change records missing the image their
 * kind needs, and malformed id maps; other helpers make defensive copies of field and id
 * dictionaries. ContentIdFormat produces braced upper-case GUID text and parses pipe lists
 * leniently, and ItemNameRestorePolicy cleans item names.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Ixrovik.Content;

namespace Ixrovik.Utils
{
    internal static class ContentArguments
    {
        /// <summary>
        /// Returns the value untrimmed; null, empty or whitespace throws, with argument as the
        /// parameter name.
        /// </summary>
        internal static string Required(string value, string argument)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("A non-empty value is required.", argument);
            }

            return value;
        }

        internal static void RequireSameStore(
            ContentEditCoordinate left,
            ContentEditCoordinate right)
        {
            // The ordinal comparison is case-sensitive, and two null StoreIds count as the same
            // store. Both coordinates and their Item must be non-null.
            if (!string.Equals(left.Item.StoreId, right.Item.StoreId, StringComparison.Ordinal))
            {
                throw new ArgumentException("Every graph participant must belong to the same exact store.");
            }
        }

        internal static void RequireExternalChangeImages(
            ExternalContentChangeKind kind,
            ExternalContentDescriptor preImage,
            ExternalContentDescriptor postImage)
        {
            // Kinds not listed here pass without any image check.
            switch (kind)
            {
                case ExternalContentChangeKind.Created:
                case ExternalContentChangeKind.Upserted:
                case ExternalContentChangeKind.VersionAdded:
                case ExternalContentChangeKind.VersionRemoved:
                    if (postImage == null)
                    {
                        throw new ArgumentException($"{kind} changes require a post-image.");
                    }
                    break;
                case ExternalContentChangeKind.Deleted:
                case ExternalContentChangeKind.Deleting:
                    if (preImage == null)
                    {
                        throw new ArgumentException($"{kind} changes require a pre-image.");
                    }
                    break;
                case ExternalContentChangeKind.Moved:
                    if (preImage == null || postImage == null)
                    {
                        throw new ArgumentException("Moved changes require both pre- and post-images.");
                    }
                    break;
                case ExternalContentChangeKind.Renamed:
                    if (preImage == null || postImage == null)
                    {
                        throw new ArgumentException("Renamed changes require both pre- and post-images.");
                    }
                    break;
            }
        }
    }

    public static class ContentIdFormat
    {
        /// <summary>
        /// Format "B" adds braces and hyphens, giving the same text FieldValueFormatParsers stores
        /// for GUID lists.
        /// </summary>
        public static string Braced(Guid id)
        {
            return id.ToString("B").ToUpperInvariant();
        }

        /// <summary>
        /// Parsing is lenient: parts that are not GUIDs are skipped instead of failing, so a list
        /// with one valid GUID and one bad part yields a one-element array. Null or empty input
        /// gives an empty array.
        /// </summary>
        public static Guid[] ParseArray(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return Array.Empty<Guid>();
            }

            var list = new List<Guid>();
            foreach (var part in value.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (Guid.TryParse(part, out var id))
                {
                    list.Add(id);
                }
            }
            return list.ToArray();
        }
    }

    internal static class ContentValueCopies
    {
        /// <summary>
        /// Returns a read-only wrapper over a fresh dictionary, so later changes to the caller's
        /// dictionary are not seen. Values, including null, are kept as given.
        /// </summary>
        internal static IReadOnlyDictionary<Guid, string> CopyFields(
            IReadOnlyDictionary<Guid, string> fields)
        {
            if (fields == null)
            {
                throw new ArgumentNullException("fields");
            }
            if (fields.ContainsKey(Guid.Empty))
            {
                throw new ArgumentException(
                    "Every persisted field needs an identity.",
                    "fields");
            }

            return new ReadOnlyDictionary<Guid, string>(
                fields.ToDictionary(pair => pair.Key, pair => pair.Value));
        }

        /// <summary>
        /// Keys are already unique, so the distinct-values check makes the map one-to-one. The
        /// intersect check rejects chains such as A→B with B→C, where B is both a source and a
        /// created id. The caller owns the returned mutable copy.
        /// </summary>
        internal static Dictionary<Guid, Guid> CopyAndValidateMap(
            IReadOnlyDictionary<Guid, Guid> sourceToCreatedItemIds,
            bool allowEmpty)
        {
            if (sourceToCreatedItemIds == null)
            {
                throw new ArgumentNullException("sourceToCreatedItemIds");
            }

            var copy = sourceToCreatedItemIds.ToDictionary(pair => pair.Key, pair => pair.Value);
            if ((!allowEmpty && copy.Count == 0) ||
                copy.Any(pair => pair.Key == Guid.Empty || pair.Value == Guid.Empty) ||
                copy.Values.Distinct().Count() != copy.Count ||
                copy.Keys.Intersect(copy.Values).Any())
            {
                throw new ArgumentException(
                    "A tree-copy map must be a bijection of distinct, non-empty source and created identities.",
                    "sourceToCreatedItemIds");
            }

            return copy;
        }

        /// <summary>
        /// Keeps the order and any duplicates of the input; fieldChanges must be non-null.
        /// </summary>
        internal static IReadOnlyList<Guid> DeriveIds(
            IReadOnlyList<ExternalContentFieldChange> fieldChanges)
        {
            var ids = new Guid[fieldChanges.Count];
            for (var i = 0; i < ids.Length; i++)
            {
                ids[i] = fieldChanges[i].FieldId;
            }
            return ids;
        }
    }

    // ==================== Item name restore policy ====================

    public static class ItemNameRestorePolicy
    {
        private const string FallbackName = "Item";

        /// <summary>
        /// Returns a normalized item name.
        /// Trims surrounding whitespace, strips every trailing dot together with any
        /// whitespace before it, and falls back to "Item" when the result would
        /// otherwise be empty.
        /// </summary>
        public static string Normalize(string name)
        {
            var candidate = name?.Trim();

            // " Report . . " trims to "Report . .", then becomes "Report .", then "Report". "..."
            // ends empty and falls back to "Item", while inner dots survive, so "v1.2." becomes
            // "v1.2".
            while (candidate != null && candidate.EndsWith(".", StringComparison.Ordinal))
            {
                candidate = candidate.Substring(0, candidate.Length - 1).TrimEnd();
            }

            if (string.IsNullOrEmpty(candidate))
            {
                return FallbackName;
            }

            return candidate;
        }
    }
}
