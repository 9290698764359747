using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Presentation;

/// <summary>Resolves the context-dependent default-device id — owned by the native Sitecore behaviour.</summary>
public interface IDefaultDeviceExtension : IContentExtension
{
    /// <summary>The context's default-device id.</summary>
    global::System.Guid? DefaultDeviceOf(global::Ixrovik.Content.Contracts.ContentRef context);
}

/// <summary>Resolves the address of an item's thumbnail.</summary>
public interface IThumbnailAddressExtension : IContentExtension
{
    /// <summary>
    /// Builds a thumbnail address from the owner item and its token, or null when none can be
    /// formed.
    /// </summary>
    string? ThumbnailAddressOf(global::Ixrovik.Content.Contracts.ContentRef owner, string thumbnailToken);
}
