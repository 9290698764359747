using System;
using System.Threading.Tasks;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Security.Accounts;
using Sitecore.SecurityModel;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Thin front over ImageGenerationQueue and ImageGenerationWorker; it keeps no state beyond the
    /// queue.
    /// </summary>
    public class ImageGenerator
    {
        private readonly ImageGenerationQueue _queue;

        public ImageGenerator(ImageGenerationQueue queue)
        {
            _queue = queue;
        }

        /// <summary>
        /// Generate image asynchronously and update field (with job tracking and deduplication)
        /// Returns a Task that can be awaited if synchronous behavior is needed
        /// </summary>
        public async Task<Task> GenerateIfNew(ImageBaseClient imageClient, Field field, Item pageItem, string prompt, string quality, string userName, Item targetFolder, EditSession session,  AgentFunctionCallContext context, string variantName = null)
        {
            // The outer task finishes when the queue call returns. Awaiting it yields an inner
            // Task, which must be awaited as well to wait for the queued job.
            return await _queue.EnqueueIfNew(imageClient, field, pageItem, prompt, quality, userName, targetFolder, session, context, variantName);
        }

        /// <summary>
        /// Generate image asynchronously with ItemUri (for streaming)
        /// </summary>
        public Task<Task> GenerateIfNew(ImageBaseClient imageClient, Sitecore.Data.ItemUri itemUri, string fieldName, Item pageItem, string prompt, string quality, string userName, Item targetFolder, EditSession session,  AgentFunctionCallContext context, string variantName = null)
        {
            // Overload taking an ItemUri and field name instead of a Field; both are passed to the
            // queue unchanged.
            return _queue.EnqueueIfNew(imageClient, itemUri, fieldName, pageItem, prompt, quality, userName, targetFolder, session, context, variantName);
        }

        /// <summary>
        /// Create a media item from image data (static method for public use)
        /// </summary>
        public static Item CreateMediaItem(byte[] data, string filename, Item folder)
        {
            return ImageGenerationWorker.CreateMediaItem(data, filename, folder);
        }

        /// <summary>
        /// Check if a job is already in progress for the given parameters
        /// </summary>
        public bool IsJobInProgress(string key)
        {
            return _queue.IsJobInProgress(key);
        }

        /// <summary>
        /// Get queue size
        /// </summary>
        public int GetQueueSize()
        {
            return _queue.GetQueueSize();
        }

        /// <summary>
        /// When only the required arguments are given, the edit uses size "1024x1024" and no mask,
        /// with null quality, user, folder, session and context.
        /// </summary>
        public async Task<Task> EditImageIfNew(ImageBaseClient imageClient, Field field, Item pageItem, string prompt, System.Collections.Generic.List<byte[]> sourceImagesData, byte[] maskImageData = null, string editSize = "1024x1024", string quality = null, string userName = null, Item targetFolder = null, EditSession session = null,  AgentFunctionCallContext context = null, string variantName = null)
        {
            return await _queue.EnqueueImageEditIfNew(imageClient, field, pageItem, prompt, sourceImagesData, maskImageData, editSize, quality, userName, targetFolder, session, context, variantName);
        }
    }
}
