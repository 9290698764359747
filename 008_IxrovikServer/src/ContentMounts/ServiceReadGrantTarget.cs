namespace Ixrovik.Server.ContentMounts;

/// <summary>
/// A connected mount that takes service-read grants: the provider's settings summary of the mount
/// and the store the grants read.
/// </summary>
public sealed record ServiceReadGrantTarget(object Summary, string StoreId);
