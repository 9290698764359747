/*
 * Decides whether a user may see one history operation. It first computes whether unresolved items
 * may be audited, withdrawing that right when it comes only from administrator status on
 * person-store operations. The main item and the target coordinate must then each resolve to a
 * matching item that passes canRead; malformed or mismatched descriptors fall back to the audit
 * flag. When canReadField is given, field-level operations also need every touched field to be
 * readable.
 */
using System;
using System.Linq;
using Ixrovik.Content;
using Ixrovik.Realtime;

namespace Ixrovik.Operations
{
  internal static class HistoryOperationReadPolicy
  {
    internal static bool CanRead(
      EditOperation operation,
      string currentUserName,
      bool isAdministrator,
      Func<ItemDescriptor, ContentItemDescriptor> resolveItem,
      Func<ContentItemDescriptor, bool> canRead,
      Func<ItemDescriptor, Guid, bool> canReadField = null)
    {
      if (operation == null)
      {
        return false;
      }
      if (resolveItem == null)
      {
        throw new ArgumentNullException(nameof(resolveItem));
      }
      if (canRead == null)
      {
        throw new ArgumentNullException(nameof(canRead));
      }
      var canAuditUnresolved = EditOperationVisibilityPolicy.CanReadUnresolvedItem(
        currentUserName, operation.User?.Name, isAdministrator);
      // Example: an administrator viewing another user's operation on an identity-only store would
      // be allowed only through the administrator flag, so the audit right is removed.
      if (canAuditUnresolved
          && !EditOperationVisibilityPolicy.CanReadUnresolvedItem(
            currentUserName, operation.User?.Name, false)
          && AboutPersonStore(operation))
      {
        canAuditUnresolved = false;
      }
      // Delete operations, recognized by class or by type string, are visible only with the audit
      // right, whatever their items resolve to.
      if (operation is DeleteItemsOperation
          || string.Equals(operation.Type, "delete-items", StringComparison.Ordinal))
      {
        if (!canAuditUnresolved)
        {
          return false;
        }
      }
      if (!Resolve(operation.MainItem, out _))
      {
        return false;
      }
      HistoryTargetCoordinates.TryGet(operation, out var targetCoordinate);
      // Item-id operations whose id is empty or differs from the target coordinate's item get only
      // the audit answer.
      if (operation is IPromoteItemId itemReference)
      {
        if (targetCoordinate == null
            || itemReference.ItemId == Guid.Empty
            || itemReference.ItemId != targetCoordinate.Item.ItemId)
        {
          return canAuditUnresolved;
        }
      }
      if (targetCoordinate == null)
      {
        // Without a target coordinate only the unresolved audit applies.
        return canAuditUnresolved;
      }
      var target = new ItemDescriptor(
        targetCoordinate.Item.ItemId,
        targetCoordinate.Locale,
        targetCoordinate.Version) { Database = targetCoordinate.Item.StoreId };
      if (!Resolve(target, out var resolved))
      {
        return false;
      }
      // A null item here means Resolve took its fallback path and the audit right was granted.
      if (resolved == null)
      {
        return canAuditUnresolved;
      }
      if (operation is IPromoteFieldId fieldReference && canReadField != null)
      {
        return fieldReference.FieldId != Guid.Empty
          && canReadField(target, fieldReference.FieldId);
      }
      if (operation is VersionRestoreOperation restore && canReadField != null)
      {
        // A null change list counts as empty, which All accepts. A change with an unparsable or
        // empty field id denies the whole restore.
        return (restore.Changes ?? new System.Collections.Generic.List<VersionRestoreFieldChange>())
          .All(change => Guid.TryParse(change?.FieldId, out var fieldId)
            && fieldId != Guid.Empty
            && canReadField(target, fieldId));
      }
      return true;

      // Also rejects a resolved item whose version differs. Only a fully matching item is checked
      // with canRead; every other case returns the audit flag.
      bool Resolve(ItemDescriptor descriptor, out ContentItemDescriptor item)
      {
        item = null;
        if (descriptor == null
            || string.IsNullOrWhiteSpace(descriptor.Database)
            || string.IsNullOrWhiteSpace(descriptor.Language)
            || descriptor.Version < 0
            || !descriptor.TryGetId(out var itemId)
            || itemId == Guid.Empty)
        {
          return canAuditUnresolved;
        }
        var resolved = resolveItem(descriptor);
        if (resolved == null
            || resolved.Id != itemId
            || resolved.Version != descriptor.Version
            || !string.Equals(resolved.StoreId, descriptor.Database, StringComparison.Ordinal)
            || !string.Equals(
              resolved.LanguageName, descriptor.Language, StringComparison.Ordinal))
        {
          return canAuditUnresolved;
        }
        item = resolved;
        return canRead(resolved);
      }
    }

    private static bool AboutPersonStore(EditOperation operation)
    {
      return PersonStoreFrames.IdentityOnly(operation.MainItem?.Database)
          || (HistoryTargetCoordinates.TryGet(operation, out var targetCoordinate)
               && PersonStoreFrames.IdentityOnly(targetCoordinate.Item.StoreId));
    }
  }
}
