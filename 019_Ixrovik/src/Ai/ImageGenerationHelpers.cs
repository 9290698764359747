/*
 * Describes one image job, a queue that lets only one job run per field, language and operation
 * kind, and a small result type. Both enqueue paths check the user's image quota, build a key,
 * fill a default quality from settings, register the job in a shared dictionary, broadcast a
 * "queued" status and start ProcessJob on the thread pool. ProcessJob hands the job to
 * ImageGenerationWorker and removes the key in a finally block, so the same field can be queued
 * again once the worker finishes or throws. Callers receive Task<Task>: the outer task covers the
 * quota check and scheduling, and the inner task is the running job, or null when the key was
 * already registered.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Json;
using Ixrovik.Configuration;
using Ixrovik.Operations;
using Sitecore;
using Sitecore.Collections;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Data.LanguageFallback;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Resources.Media;
using Sitecore.SecurityModel;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Items are referenced by ItemUri, with only TargetFolder held as a live Item; the
    /// edit-specific members are filled only by EnqueueImageEditIfNew.
    /// </summary>
    public class ImageGenerationJob
    {
        public ItemUri ItemUri { get; set; }
        public ID FieldId { get; set; }
        public ItemUri PageItemUri { get; set; }
        public string Quality { get; set; }       // Image quality ("low", "medium", "high")
        public string Prompt { get; set; }        // Original prompt
        /// <summary>
        /// Same string as the dictionary key in ImageGenerationQueue; ProcessJob uses it to remove
        /// the entry.
        /// </summary>
        public string Key { get; set; }
        public string UserName { get; set; }      // For quota tracking
        public ImageBaseClient ImageClient { get; set; }
        /// <summary>
        /// Defaults for size, image count and JPEG quality; the edit path sets all three
        /// explicitly.
        /// </summary>
        public string EditSize { get; set; } = "1024x1024";
        public int NumberOfImages { get; set; } = 1;
        public Item TargetFolder { get; set; }
        public EditSession Session { get; set; }
        public AgentFunctionCallContext AgentFunctionCallContext { get; set; }
        public ITraceLog Logger { get; set; }
        public long JpegQuality { get; set; } = 85;

        // Image editing support
        public bool IsEditOperation { get; set; } = false;
        /// <summary>
        /// Left null for plain generation jobs.
        /// </summary>
        public List<byte[]> SourceImagesData { get; set; } = null;
        public byte[] MaskImageData { get; set; } = null;
        public string VariantName { get; set; } = null;
    }

    /// <summary>
    /// Manages concurrent image generation jobs to prevent duplicate requests
    /// </summary>
    public class ImageGenerationQueue
    {
        private readonly ImageGenerationWorker _worker;
        /// <summary>
        /// Shared by the enqueue methods and the background ProcessJob; an entry lives from enqueue
        /// until the worker returns or throws.
        /// </summary>
        private readonly ConcurrentDictionary<string, ImageGenerationJob> _jobs = new ConcurrentDictionary<string, ImageGenerationJob>();
        private readonly QuotaService _quotaService;
        private readonly IxrovikSettings _ixrovikSettings;
        private readonly ITraceLog _traceLog;

        public ImageGenerationQueue(
            ImageGenerationWorker worker,
            QuotaService quotaService,
            IxrovikSettings ixrovikSettings,
            ITraceLog traceLog)
        {
            _worker = worker;
            _quotaService = quotaService;
            _ixrovikSettings = ixrovikSettings;
            _traceLog = traceLog;
        }

        /// <summary>
        /// Enqueue image generation if not already in progress
        /// </summary>
        public async Task<Task> EnqueueIfNew(ImageBaseClient imageClient, Field field, Item pageItem, string prompt, string quality, string userName, Item targetFolder, EditSession session, AgentFunctionCallContext context, string variantName = null)
        {
            // The quota is checked before the duplicate test, so this throws even when a job for
            // the same field is already running.
            await this._quotaService.CheckImagesQuotaAndThrow(userName);

            // Combines item ID, field ID and language, e.g. "{item}_{field} en"; edit keys use
            // "_edit_" instead of the space, so a generation and an edit of one field are tracked
            // separately.
            var key = $"{field.Item.ID}_{field.ID} {field.Language}";
            // A null or empty quality is replaced with the configured default for the page item.
            if (String.IsNullOrEmpty(quality)) quality = _ixrovikSettings.GetDefaultImageGenerationQuality(pageItem);

            if (!_jobs.ContainsKey(key))
            {
                var job = new ImageGenerationJob()
                {
                    ItemUri = field.Item.Uri,
                    FieldId = field.ID,
                    Prompt = prompt,
                    Key = key,
                    ImageClient = imageClient,
                    UserName = userName,
                    TargetFolder = targetFolder,
                    PageItemUri = (pageItem ?? field.Item).Uri,
                    AgentFunctionCallContext = context,
                    Session = session ?? context?.Session,
                    Logger = _traceLog,
                    Quality = quality,
                    VariantName = variantName
                };

                _jobs.TryAdd(key, job);
                ImageGenerationWorker.BroadcastJobStatus(field, pageItem, "queued", "");

                // The Task from Task.Run becomes the inner task, so awaiting the outer one does
                // not wait for the image.
                return Task.Run(() => this.ProcessJob(job));
            }

            // A null inner task means a job with this key is still registered; callers must check
            // for null before awaiting it.
            return null;
        }

        /// <summary>
        /// Enqueue image generation for a field identified by ItemUri and field name
        /// </summary>
        public Task<Task> EnqueueIfNew(
            ImageBaseClient imageClient,
            ItemUri itemUri,
            string fieldName,
            Item pageItem,
            string prompt,
            string quality,
            string userName,
            Item targetFolder,
            EditSession session,
            AgentFunctionCallContext context,
            string variantName = null)
        {
            // Resolves the item from its URI and looks the field up by name before delegating to
            // the Field overload.
            var item = Database.GetItem(itemUri);
            var field = item.Fields[fieldName];
            return this.EnqueueIfNew(imageClient, field, pageItem, prompt, quality, userName, targetFolder, session, context, variantName);
        }

        /// <summary>
        /// Enqueue image edit operation if not already in progress
        /// </summary>
        public async Task<Task> EnqueueImageEditIfNew(ImageBaseClient imageClient, Field field, Item pageItem, string prompt, List<byte[]> sourceImagesData, byte[] maskImageData, string editSize, string quality, string userName, Item targetFolder, EditSession session, AgentFunctionCallContext context, string variantName = null)
        {
            await this._quotaService.CheckImagesQuotaAndThrow(userName);

            // The "_edit_" separator keeps edit keys apart from generation keys for the same field
            // and language.
            var key = $"{field.Item.ID}_{field.ID}_edit_{field.Language}";
            if (String.IsNullOrEmpty(quality)) quality = _ixrovikSettings.GetDefaultImageGenerationQuality(pageItem);

            if (!_jobs.ContainsKey(key))
            {
                var job = new ImageGenerationJob()
                {
                    ItemUri = field.Item.Uri,
                    FieldId = field.ID,
                    Prompt = prompt,
                    Key = key,
                    ImageClient = imageClient,
                    UserName = userName,
                    TargetFolder = targetFolder,
                    PageItemUri = (pageItem ?? field.Item).Uri,
                    AgentFunctionCallContext = context,
                    Session = session ?? context?.Session,
                    Logger = _traceLog,
                    Quality = quality,
                    IsEditOperation = true,
                    SourceImagesData = sourceImagesData,
                    MaskImageData = maskImageData,
                    VariantName = variantName,
                    EditSize = editSize ?? "1024x1024",
                    NumberOfImages = 1,
                    JpegQuality = 85
                };

                _jobs.TryAdd(key, job);
                ImageGenerationWorker.BroadcastJobStatus(field, pageItem, "queued", "");

                return Task.Run(() => this.ProcessJob(job));
            }

            return null;
        }

        /// <summary>
        /// Process the job and remove it from the queue when done
        /// </summary>
        private async Task ProcessJob(ImageGenerationJob job)
        {
            try
            {
                await _worker.ProcessImageGeneration(job);
            }
            finally
            {
                // The finally block removes the key even when the worker throws; the exception
                // still surfaces on the inner task.
                _jobs.TryRemove(job.Key, out _);
            }
        }

        /// <summary>
        /// Check if an image generation for a specific field is already in progress
        /// </summary>
        public bool IsJobInProgress(string key)
        {
            // The key must be built the same way as at enqueue time, including "_edit_" for edit
            // jobs.
            return _jobs.ContainsKey(key);
        }

        /// <summary>
        /// Get the current queue size
        /// </summary>
        public int GetQueueSize()
        {
            // Counts every registered job, queued or running, of both kinds.
            return _jobs.Count;
        }
    }

    /// <summary>
    /// Pairs generated image bytes with a decimal cost.
    /// </summary>
    public class ImageGenerationResult
    {
        public byte[] ImageData { get; set; }
        public decimal Cost { get; set; }
    }
}
