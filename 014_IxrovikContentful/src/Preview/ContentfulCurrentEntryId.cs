namespace Ixrovik.Contentful.Preview;

/// <summary>The current entry's identity: the Ixrovik item id, whether the item is an asset, and its Contentful <c>sys.id</c>.</summary>
internal sealed record ContentfulCurrentEntryId(Guid ItemId, bool IsAsset, string SysId);
