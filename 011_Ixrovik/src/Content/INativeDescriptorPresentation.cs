using Ixrovik.Content;

namespace Ixrovik.Content;

/// <summary>
/// Operation descriptors are provider-owned bags of provider values. This seam
/// lets their original owner interpret those values so the shared model carries
/// no file-provider representations.
/// </summary>
public interface INativeDescriptorPresentation
{
    /// <summary>
    /// Interprets provider-owned descriptor values for display.
    /// </summary>
    string IconOf(ContentItemDescriptor item, bool large);
    /// <summary>
    /// Width and height limits are optional.
    /// </summary>
    string ThumbnailUrlOf(ContentItemDescriptor item, int? maxWidth, int? maxHeight);
    bool IsImageMedia(ContentItemDescriptor item);
    string MediaExtensionOf(ContentItemDescriptor item);
    string MediaMimeTypeOf(ContentItemDescriptor item);
    bool HasLayout(ContentItemDescriptor item);
}
