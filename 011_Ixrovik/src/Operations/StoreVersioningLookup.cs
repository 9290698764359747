namespace Ixrovik.Operations;

/// <summary>
/// Looks up the versioning state of a content store.
/// </summary>
public delegate bool? StoreVersioningLookup(string storeId);
