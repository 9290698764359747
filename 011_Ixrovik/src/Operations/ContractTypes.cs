using System;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;

namespace Ixrovik.Operations
{
  /// <summary>
  /// Facade for type reads that have crossed the content-store contract boundary.
  /// </summary>
  public static class ContractTypes
  {
    /// <summary>
    /// This is a separate registry from the one in ContractStructureReads; each must be set on its
    /// own.
    /// </summary>
    static readonly LocatedOnce<IContentStores> Registry = new();

    internal static IContentStores Stores
    {
      get { return PersonReadRoute.InScope(Registry.Value); }
      set { Registry.Value = value; }
    }

    /// <summary>
    /// Factual view of the type of the item addressed by *item* on the backend
    /// that owns it, or *null* where the item is unreadable or its backend
    /// publishes no type service.
    /// </summary>
    internal static ContentTypeView TypeOf(ContentItemDescriptor item)
    {
      IContentTypes face = FaceFor(item);
      // The face is looked up first, so a null item gives null before item.Id is read.
      if (face == null || item.Id == Guid.Empty || string.IsNullOrWhiteSpace(item.LanguageName))
        return null;
      return face.DescribeTypeOf(new ContentRef(item.StoreId, item.Id, item.LanguageName, VersionSelector.Current));
    }

    /// <summary>
    /// Whether the backend that owns *item* publishes a type service.
    /// </summary>
    internal static bool StorePublishesTypes(ContentItemDescriptor item)
      => FaceFor(item) != null;

    /// <summary>
    /// Whether the named store publishes a type service; false for an unknown store.
    /// </summary>
    internal static bool StorePublishesTypes(string storeId)
      => FaceFor(storeId) != null;

    /// <summary>
    /// The portable type key for a store-local type ID, or null when the store
    /// publishes no type face, cannot answer, or does not know the type.
    /// </summary>
    public static string KeyOf(string storeId, Guid nativeTypeId)
    {
      if (nativeTypeId == Guid.Empty)
        return null;
      try { return FaceFor(storeId)?.TypeKeyOf(storeId, nativeTypeId); }
      catch (Exception) { return null; }
    }

    /// <summary>
    /// Description of the type addressed by a portable key, or null where the
    /// store does not know it or publishes no type service.
    /// </summary>
    internal static ContentTypeView TypeByKey(string storeId, string typeKey)
    {
      if (string.IsNullOrEmpty(typeKey))
        return null;
      // Not guarded here: exceptions from DescribeType reach the caller, unlike KeyOf and
      // TypeById.
      return FaceFor(storeId)?.DescribeType(storeId, typeKey);
    }

    /// <summary>Description of a type in the named store, addressed by store-local ID.</summary>
    public static ContentTypeView TypeById(string storeId, Guid nativeTypeId)
    {
      string key = KeyOf(storeId, nativeTypeId);
      if (key == null) return null;
      try { return TypeByKey(storeId, key); } catch (Exception) { return null; }
    }

    /// <summary>
    /// The type's canonical default content, or *null* where the store declares
    /// none or does not answer.
    /// </summary>
    internal static ContentRef DefaultsItemOf(string storeId, Guid nativeTypeId)
    {
      return TypeById(storeId, nativeTypeId)?.CanonicalDefaultsItem;
    }

    /// <summary>True where the store reports that type as the named base or descendant.</summary>
    public static bool IsOrInherits(string storeId, Guid typeId, Guid baseTypeId)
    {
      // When both IDs are equal the store is not asked; two empty IDs never count as a match.
      if (typeId == baseTypeId) return typeId != Guid.Empty;
      IContentTypes face = FaceFor(storeId);
      if (face == null) return false;
      // Unlike the key-based overloads, this one does not catch exceptions from the type service.
      string item = face.TypeKeyOf(storeId, typeId);
      string baseType = face.TypeKeyOf(storeId, baseTypeId);
      if (item == null || baseType == null) return false;
      // Keys are compared ordinally, so keys that differ only in case are different types.
      return string.Equals(item, baseType, StringComparison.Ordinal)
        || face.DescendsFrom(storeId, item, baseType);
    }

    /// <summary>
    /// Portable type-key form: equality, or declared descent on the named
    /// store. False when that store publishes no type service.
    /// </summary>
    public static bool IsOrInherits(string storeId, string typeKey, Guid baseTypeId)
    {
      if (string.IsNullOrEmpty(typeKey) || baseTypeId == Guid.Empty)
        return false;
      IContentTypes face = FaceFor(storeId);
      if (face == null) return false;
      try
      {
        string baseType = face.TypeKeyOf(storeId, baseTypeId);
        if (baseType == null) return false;
        return string.Equals(typeKey, baseType, StringComparison.Ordinal)
          || face.DescendsFrom(storeId, typeKey, baseType);
      }
      catch (Exception) { return false; }
    }

    /// <summary>
    /// Two portable type keys: equality, or declared descent, on a named store.
    /// </summary>
    public static bool IsOrInherits(string storeId, string typeKey, string baseTypeKey)
    {
      if (string.IsNullOrWhiteSpace(storeId) || string.IsNullOrWhiteSpace(typeKey)
        || string.IsNullOrWhiteSpace(baseTypeKey))
      {
        return false;
      }
      if (string.Equals(typeKey, baseTypeKey, StringComparison.Ordinal))
        return true;

      // Reads the catalogue directly rather than through FaceFor, so an unknown store gives false,
      // not an error.
      try { return Stores?.Resolve(storeId)?.Types?.DescendsFrom(storeId, typeKey, baseTypeKey) ?? false; }
      catch (Exception) { return false; }
    }

    /// <summary>Whether the store declares the type to be the given well-known content type.</summary>
    internal static bool IsWellKnown(string storeId, Guid nativeTypeId, ContentWellKnownType wellKnown)
    {
      IContentTypes face = FaceFor(storeId);
      if (face == null || nativeTypeId == Guid.Empty)
        return false;
      string key = face.TypeKeyOf(storeId, nativeTypeId);
      return key != null && face.IsOfWellKnownType(storeId, key, wellKnown);
    }

    /// <summary>
    /// Whether the named store declares the type to be the canonical member of
    /// a well-known content category. False when the store publishes no type
    /// service.
    /// </summary>
    internal static bool IsWellKnown(string storeId, string typeKey, ContentWellKnownType wellKnown)
    {
      if (string.IsNullOrEmpty(typeKey)) return false;
      IContentTypes face = FaceFor(storeId);
      return face != null && face.IsOfWellKnownType(storeId, typeKey, wellKnown);
    }

    static IContentTypes FaceFor(ContentItemDescriptor item)
      => item == null ? null : FaceFor(item.StoreId);

    static IContentTypes FaceFor(string storeId)
    {
      if (string.IsNullOrWhiteSpace(storeId)) return null;
      // A blank store ID gives null before the catalogue is consulted.
      return Stores?.Resolve(storeId)?.Types;
    }
  }
}
