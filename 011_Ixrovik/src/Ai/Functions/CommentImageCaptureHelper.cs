using System;
using System.Threading.Tasks;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Reviews;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Stores a capture as a card comment image when the caller asked for that. Kept on its own
    /// because more than one screenshot function wants it.
    /// </summary>
    public static class CommentImageCaptureHelper
    {
        /// <summary>
        /// Stores the capture as a card comment image and returns it, or null when it was not asked
        /// for, carries no usable image, or could not be stored. A failure here never costs the
        /// screenshot itself, which still comes back to the caller as the tool result.
        /// </summary>
        public static async Task<CommentImage> TryStoreAsync(
            CommentImagesStore store,
            CapturePageScreenshotResult result,
            AgentFunctionCallContext context,
            User user,
            ITraceLog traceLog)
        {
            // Nothing is stored without a store or image data, and the caller then treats the
            // capture as not stored.
            if (store == null || result?.Image == null || string.IsNullOrWhiteSpace(result.Image.DataUrl))
            {
                return null;
            }

            try
            {
                if (!TryDecodeDataUrl(result.Image.DataUrl, out var bytes))
                {
                    return null;
                }

                // Sniff the bytes rather than trusting the data-url's media type, which the
                // browser chose.
                var contentType = CommentImagesStore.SniffImageContentType(bytes);
                // Images over 5 MiB (5242880 bytes) or of an unrecognised type are not stored. The
                // screenshot still reaches the caller.
                if (contentType == null || bytes.Length > 5242880)
                {
                    return null;
                }

                var image = new CommentImage
                {
                    ImageId = Guid.NewGuid(),
                    ContentType = contentType,
                    FileName = string.IsNullOrWhiteSpace(result.Image.FileName) ? "screenshot.png" : result.Image.FileName,
                    FileSize = bytes.Length,
                    Content = bytes,
                    UploadedBy = TaskFunctionUserContextHelper.ResolveUsername(user, context),
                    UploadedAt = DateTime.UtcNow
                };

                var taskId = TaskFunctionUserContextHelper.ResolveAssociatedTaskId(context);
                // A task in the context takes priority; otherwise the image is tied to a review
                // item.
                if (taskId != null)
                {
                    image.Scope = "task";
                    image.ScopeId = taskId;
                }
                else
                {
                    image.Scope = "review";

                    var item = ResolveContextItem(context);
                    if (item == null)
                    {
                        // An item-scoped image with no item to tie it to is one nothing can
                        // ever show or clean up.
                        return null;
                    }

                    // Safe to parse: ResolveContextItem only returns items whose Id is a non-empty
                    // GUID.
                    image.ScopeId = Guid.Parse(item.Id);
                    image.ScopeStore = item.Database;
                    image.ScopeLanguage = item.Language;
                    image.ScopeVersion = item.Version;
                }

                await store.InsertAsync(image);

                return image;
            }
            catch (Exception ex)
            {
                traceLog?.Warn<CapturePageScreenshotFunction>("Screenshot could not be stored as a comment image: " + ex.Message);

                return null;
            }
        }

        public static string BuildMarkdown(CommentImage image)
        {
            return image == null ? null : "![screenshot](" + CommentImagesStore.GetImageUrl(image.ImageId) + ")";
        }

        /// <summary>
        /// Null when nothing was stored, so the model is told how to attach the image only when
        /// there is one to attach.
        /// </summary>
        public static string BuildModelHint(CommentImage image)
        {
            return image == null
                ? null
                : "To attach this screenshot to a comment, put exactly `" + BuildMarkdown(image) +
                  "` on its own line inside the comment text (add-comment / add-task-comment).";
        }

        private static ItemDescriptor ResolveContextItem(AgentFunctionCallContext context)
        {
            // An item qualifies only with a non-empty GUID id, a recognised store and language,
            // and a version of zero or more.
            bool Qualified(ItemDescriptor item) =>
                item != null
                    && Guid.TryParse(item.Id, out var id)
                    && id != Guid.Empty
                    && CommentIdentity.IsStore(item.Database)
                    && CommentIdentity.IsLanguage(item.Language)
                    && item.Version >= 0;

            // The session's item is preferred; after it, the first qualifying item among the
            // agent's context items is used.
            if (Qualified(context?.Session?.Item))
            {
                return context.Session.Item;
            }

            if (context?.Agent?.Context?.Items != null)
            {
                foreach (AgentItemDescriptor item in context.Agent.Context.Items)
                {
                    if (Qualified(item))
                    {
                        return item;
                    }
                }
            }

            return null;
        }

        private static bool TryDecodeDataUrl(string dataUrl, out byte[] bytes)
        {
            bytes = null;

            var comma = dataUrl.IndexOf(',');
            // A comma at index 0 would leave no header, so it is rejected as well.
            if (comma <= 0)
            {
                return false;
            }

            var header = dataUrl.Substring(0, comma);
            // Only base64 data URLs are accepted; percent-encoded data URLs return false.
            if (!header.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                || header.IndexOf(";base64", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }

            try
            {
                bytes = Convert.FromBase64String(dataUrl.Substring(comma + 1));
                // Data that decodes to zero bytes counts as failure.
                return bytes.Length > 0;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
