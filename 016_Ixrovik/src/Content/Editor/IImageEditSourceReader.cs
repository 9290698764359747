/*
 * Reads image edit sources, and picks a target folder from a store, an optional configured folder
 * id, a source media item and a language.
 */
namespace Ixrovik.Content.Editor
{
    public interface IImageEditSourceReader
    {
        Task<ImageEditSources> ReadAsync(ImageEditSourceRequest request);

        Task<ContentItemDescriptor> GetTargetFolderAsync(
            string storeId,
            Guid? configuredFolderId,
            ContentItemDescriptor sourceMediaItem,
            string language);
    }
}
