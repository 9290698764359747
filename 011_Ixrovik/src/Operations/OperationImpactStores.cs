/*
 * Resolves the content store an edit operation acts on, and pairs a store with an item id as a
 * value key. Each store passes through Normalize, which turns a blank or whitespace name into
 * null. That way every ?? chain falls through to the next source and ends at the main item's
 * database, which may itself be null.
 */
using System;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Operations
{
    public sealed class AffectedContentItem : IEquatable<AffectedContentItem>
    {
        public AffectedContentItem(string store, Guid id)
        {
            // Normalizing here makes an empty store and a whitespace store equal, since both
            // become null.
            Store = OperationImpactStores.Normalize(store);
            Id = id;
        }

        public string Store { get; }
        public Guid Id { get; }

        public bool Equals(AffectedContentItem other)
        {
            // The comparison is ordinal, so stores that differ only in case are different items,
            // while two null stores match.
            return other != null
                   && string.Equals(Store, other.Store, StringComparison.Ordinal)
                   && Id == other.Id;
        }

        public override bool Equals(object obj) => obj is AffectedContentItem other && Equals(other);

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines the same two parts that Equals compares, so equal items hash alike;
                // unchecked lets the multiply by 397 wrap instead of throwing.
                return (((Store == null ? 0 : StringComparer.Ordinal.GetHashCode(Store)) * 397) ^ Id.GetHashCode());
            }
        }

        public override string ToString() => (Store ?? "<unresolved>") + "/" + Id;
    }

    public static class OperationImpactStores
    {
        public static string OperationStore(EditOperation operation)
        {
            return Normalize(operation?.MainItem?.Database);
        }

        /// <summary>
        /// Tries the creation receipt's coordinate, then the result snapshot, then the main item.
        /// </summary>
        public static string CreatedItemStore(CreateItemOperation operation)
        {
            return Normalize(operation?.CreationReceipt?.CreatedCoordinate?.Item?.StoreId)
                ?? Normalize(operation?.CreationResultSnapshot?.StoreId)
                ?? OperationStore(operation);
        }

        /// <summary>
        /// Tries the created coordinate, then the target parent's coordinate, then the main item.
        /// </summary>
        public static string CreatedItemsStore(CopyItemsOperation operation)
        {
            return Normalize(operation?.CreatedCoordinate?.Item?.StoreId)
                ?? Normalize(operation?.TargetParentCoordinate?.Item?.StoreId)
                ?? OperationStore(operation);
        }

        public static string CreatedItemsStore(CloneItemsOperation operation)
        {
            // A clone lands its copies in the store the operation acts on, not in the
            // store of the target parent.
            return OperationStore(operation);
        }

        public static string TargetStore(ItemDescriptor descriptor, EditOperation operation)
        {
            return Normalize(descriptor?.Database)
                ?? OperationStore(operation);
        }

        public static string TargetStore(EditOperation operation)
        {
            // The targeted coordinate's item store when it names one; otherwise the
            // main item's store.
            return (HistoryTargetCoordinates.TryGet(operation, out var targeted)
                       ? Normalize(targeted.Item.StoreId)
                       : null)
                ?? OperationStore(operation);
        }

        internal static string Normalize(string store)
        {
            return string.IsNullOrWhiteSpace(store) ? null : store;
        }
    }
}
