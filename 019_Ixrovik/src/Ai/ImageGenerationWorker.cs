/*
 * Runs one queued image job from start to finish. It looks up the target item and field, then
 * waits for one of twenty process-wide slots. It then either edits source images or streams a
 * newly generated image, and falls back to a single non-streaming request if streaming returns
 * nothing. Each streamed partial becomes a temporary media item that is written into the field
 * through EditService, and the partial before it is deleted once the new value is stored. The last
 * partial is deleted after the final image replaces it, or in the catch block on error. The final
 * media item gets a name from a chat model, its cost is recorded through QuotaService, and
 * progress is broadcast as queued, running, error and success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Sitecore;
using Sitecore.Configuration;
using Sitecore.Data.Items;
using Sitecore.Publishing;
using Sitecore.Resources.Media;
using Sitecore.SecurityModel;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Holds no per-job state, so one instance can process many jobs. Per-job state lives in locals
    /// of ProcessImageGeneration and in the streaming callback that captures them.
    /// </summary>
    public class ImageGenerationWorker
    {
        /// <summary>
        /// Used to resolve SpecialFieldsSupport, EditService and QuotaService at the moment each is
        /// needed, instead of injecting them into the constructor.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        private readonly ITraceLog _traceLog;
        public ImageGenerationWorker(IServiceProvider serviceProvider, ITraceLog traceLog, IxrovikSettings settings)
        {
            _serviceProvider = serviceProvider;
            _traceLog = traceLog;
        }

        /// <summary>
        /// Static, so every instance in the process shares it. At most 20 jobs can be between
        /// WaitAsync and Release at once; further jobs stay in the "queued" state until a slot
        /// frees.
        /// </summary>
        private static readonly SemaphoreSlim ConcurrencyLimiter = new SemaphoreSlim(20);
        /// <summary>
        /// Sends a status update under the fixed "Generating Image..." action label. The calls in
        /// this class ignore the returned flag.
        /// </summary>
        public static bool BroadcastJobStatus(Sitecore.Data.Fields.Field field, Sitecore.Data.Items.Item pageItem, string status, string message = "") =>
            Websockets.BroadcastFieldActionStatus(field, pageItem, "Generating Image...", status, message);
        /// <summary>
        /// If the item or field cannot be resolved, the job only logs and returns, with no
        /// broadcast. Exceptions thrown after the slot is taken are caught, broadcast as "error"
        /// and logged, not rethrown, so the returned task completes normally in those cases.
        /// </summary>
        public async Task ProcessImageGeneration(ImageGenerationJob job)
        {
            // Get the current item and field for status updates
            var item = Sitecore.Data.Database.GetItem(job.ItemUri);
            // This check comes before any broadcast, so a missing item produces only a log entry
            // and the client sees no status for this job.
            if (item == null)
            {
                _traceLog.Error<ImageGenerationWorker>($"Could not find item: {job.ItemUri}");
                return;
            }
            var field = item.Fields[job.FieldId];
            if (field == null)
            {
                _traceLog.Error<ImageGenerationWorker>($"Could not find field: {job.FieldId}");
                return;
            }
            // Not null-checked. It is passed to every broadcast and wrapped in an ItemDescriptor
            // for each edit operation.
            var pageItem = Sitecore.Data.Database.GetItem(job.PageItemUri);
            // These three locals are captured by the streaming callback below. previousMediaItem
            // links the callback, the success path and the catch block: whichever runs last
            // deletes the partial it holds.
            var partialImageCount = 0;
            Sitecore.Data.Items.Item previousMediaItem = null;
            var succeeded = false;

            // Broadcast queued status
            BroadcastJobStatus(field, pageItem, "queued", "Waiting in queue...");
            // Wait for a concurrency slot
            await ConcurrencyLimiter.WaitAsync(); try
            {

                // Sent only after a slot is acquired, so "queued" and "running" tell a waiting job
                // apart from an active one.
                BroadcastJobStatus(field, pageItem, "running", "");
                ImageGenerationResult imageData = null;

                // The edit path produces no partials, so previousMediaItem stays null and none of
                // the partial-cleanup branches do anything.
                if (job.IsEditOperation)
                {
                    // Image editing
                    _traceLog.Info<ImageGenerationWorker>($"Starting image editing for prompt: {job.Prompt}");
                    imageData = await job.ImageClient.EditImageData(job.SourceImagesData, job.Prompt, job.MaskImageData, job.EditSize, job.NumberOfImages, job.Logger, job.JpegQuality);

                    if (imageData?.ImageData != null)
                    {
                        _traceLog.Info<ImageGenerationWorker>($"Edited image for prompt {job.Prompt}");
                    }
                    else
                    {
                        // The throw below is caught by the outer catch, which broadcasts "error" a
                        // second time with the exception message.
                        BroadcastJobStatus(field, pageItem, "error", "Image editing failed.");

                        throw new InvalidOperationException("No image was generated from image editing");
                    }
                }
                else
                {
                    // Image generation with streaming
                    // Try streaming first (works for both basic and custom client)
                    _traceLog.Info<ImageGenerationWorker>($"Starting streaming for prompt: {job.Prompt}");
                    // Streams with quality "low" and no cancellation. For each partial image the
                    // client reports, it awaits the callback, which stores that partial in the
                    // field so the editor sees progress before the final image exists.
                    imageData = await job.ImageClient.GetImageDataStreaming(
                        job.Prompt,
                        "low",
                        async partialResult =>
                        {
                            // Every exception in the callback is caught and logged, so one failing
                            // partial does not stop the stream. For example, a null TargetFolder
                            // only logs once per partial here; the job fails later, when the final
                            // CreateMediaItem call dereferences the null folder.
                            try
                            {
                                // Counts callbacks entered, including ones that later fail. It is
                                // only used in the completion log message.
                                partialImageCount++;
                                _traceLog.Info<ImageGenerationWorker>($"Processing partial image {partialResult.PartialIndex + 1} for prompt {job.Prompt}");

                                // Create Sitecore media item from partial image data
                                if (job.TargetFolder == null)
                                {
                                    throw new Exception("Target folder not found. Please check profile settings item!");
                                }

                                // The name combines the job key, the partial index and the current
                                // ticks. Each partial therefore gets its own item, even though
                                // CreateMediaItem overwrites an existing item at the same
                                // destination.
                                var partialMediaItem = CreateMediaItem(partialResult.ImageData,
                                    $"{job.Key}_partial_{partialResult.PartialIndex}_{DateTime.Now.Ticks}",
                                     job.TargetFolder);

                                // Get the component item and field
                                var componentItem = Sitecore.Data.Database.GetItem(job.ItemUri);

                                // Update field with partial image - handle different field types
                                string partialFieldValue;
                                // Picture fields take a JSON value built by string concatenation.
                                // Escaping backslashes and quotes keeps the variant name a valid
                                // JSON string: a name of My"Crop becomes My\"Crop. An empty name
                                // falls back to "Landscape".
                                if (field.TypeKey == "picture")
                                {
                                    var variantName = string.IsNullOrEmpty(job.VariantName) ? "Landscape" : job.VariantName;
                                    variantName = variantName.Replace("\\", "\\\\").Replace("\"", "\\\"");
                                    partialFieldValue = "{\"AltText\":\"\",\"Variants\":[{\"Name\":\"" + variantName + "\",\"MediaId\":\"" + partialMediaItem.ID + "\",\"Region\":null,\"VideoId\":null}],\"LoopVideos\":false}";
                                }
                                else if (field.TypeKey == "image")
                                {
                                    // Image fields get their value format from
                                    // SpecialFieldsSupport, which is given the field and the new
                                    // media ID.
                                    var specialFields = _serviceProvider.GetRequiredService<SpecialFieldsSupport>();
                                    partialFieldValue = specialFields.GetImageFieldValue(field, partialMediaItem.ID);
                                }
                                else
                                {
                                    // Thrown inside the callback, so it is only logged by the
                                    // catch below and streaming continues. The same check at the
                                    // final step throws into the outer catch.
                                    throw new InvalidOperationException($"Unsupported field type for image generation: {field.TypeKey}");
                                }

                                // Create operation to update the field with partial image
                                var operation = new EditFieldOperation
                                {
                                    MainItem = new ItemDescriptor(Sitecore.Data.Database.GetItem(job.PageItemUri)),
                                    FieldId = job.FieldId.Guid,
                                    Type = "edit-field",
                                    Value = partialFieldValue,
                                    ItemId = componentItem.ID.Guid,
                                    User = new User { Name = job.Session.User.Name, Ai = true }
                                };

                                // Execute the operation and wait for it to complete
                                var editService = _serviceProvider.GetRequiredService<EditService>();
                                // Awaited, so the field already points at the new partial before
                                // the previous partial is deleted below. Deleting first would
                                // briefly leave the field pointing at a missing media item.
                                await editService.Execute(operation, job.Session, false, false, false);

                                // Update status to show partial image progress
                                BroadcastJobStatus(field, pageItem, "running",
                                    $" ({partialResult.PartialIndex + 1})");


                                // Delete the previous partial image now that the new one has been loaded
                                if (previousMediaItem != null)
                                {
                                    // SecurityDisabler lets the delete run regardless of the
                                    // current user's rights. A failed delete only logs a warning
                                    // and still moves tracking to the new partial.
                                    try
                                    {
                                        using (new SecurityDisabler())
                                        {
                                            previousMediaItem.Delete();
                                        }
                                        _traceLog.Info<ImageGenerationWorker>($"Deleted previous partial image: {previousMediaItem.ID}");
                                    }
                                    catch (Exception deleteEx)
                                    {
                                        _traceLog.Warn<ImageGenerationWorker>($"Failed to delete previous partial image: {deleteEx.Message}");
                                    }
                                }

                                // Track this partial image for future deletion
                                previousMediaItem = partialMediaItem;
                            }
                            catch (Exception ex)
                            {
                                // Swallowed on purpose so the stream keeps running. Any error here
                                // only shows up in the log.
                                _traceLog.Error<ImageGenerationWorker>($"Error processing partial image: {ex.Message}");
                            }
                        },
                        job.Logger,
                        CancellationToken.None, // No timeout - let it run as long as needed
                        85L
                    );

                    // A null result or missing bytes from streaming sends the job to the
                    // non-streaming call. Any partials already stored stay tracked in
                    // previousMediaItem and are cleaned up after the final image is written.
                    if (imageData?.ImageData != null)
                    {
                        _traceLog.Info<ImageGenerationWorker>($"Generated final image for prompt {job.Prompt}, received {partialImageCount} partial images");
                    }
                    else
                    {
                        // Fallback to non-streaming method
                        var quality = "low";

                        _traceLog.Warn<ImageGenerationWorker>($"Streaming failed, falling back to non-streaming method for prompt {job.Prompt}");

                        // Also uses quality "low", and takes the job's logger as the only other
                        // argument.
                        imageData = await job.ImageClient.GetImageData(job.Prompt, quality, job.Logger);

                        if (imageData?.ImageData == null)
                        {
                            // As in the edit path, the exception below produces a second "error"
                            // broadcast carrying the exception message.
                            BroadcastJobStatus(field, pageItem, "error", "Image generation failed.");

                            throw new InvalidOperationException("No image was generated using either streaming or non-streaming methods");
                        }
                    }
                }

                // Record image generation/editing cost (common for both paths)
                if (imageData != null)
                {
                    // A failure to record cost only logs a warning and does not fail the job. The
                    // cost comes from the client's result, and the count passed is 1.
                    try
                    {
                        var quotaService = _serviceProvider.GetRequiredService<QuotaService>();
                        await quotaService.AddImageCostAsync(job.UserName, imageData.Cost, 1);
                        _traceLog.Info<ImageGenerationWorker>($"Recorded image generation cost: {imageData.Cost} USD for user {job.UserName}");
                    }
                    catch (Exception costEx)
                    {
                        _traceLog.Warn<ImageGenerationWorker>($"Failed to record image cost: {costEx.Message}");
                    }
                }

                // Create final Sitecore media item (common for both paths)
                var mediaItem = await CreateMediaItemWithAIFilename(imageData.ImageData, job.Prompt, job.TargetFolder);

                // Get the component item
                var item2 = Sitecore.Data.Database.GetItem(job.ItemUri);

                // Update field with final image - handle different field types
                string finalFieldValue;
                // Same value formats as the partial step, but they reference the final media
                // item's ID.
                if (field.TypeKey == "picture")
                {
                    // For Picture fields, create the JSON structure with Variants array
                    var variantName = string.IsNullOrEmpty(job.VariantName) ? "Landscape" : job.VariantName;
                    variantName = variantName.Replace("\\", "\\\\").Replace("\"", "\\\"");
                    finalFieldValue = "{\"AltText\":\"\",\"Variants\":[{\"Name\":\"" + variantName + "\",\"MediaId\":\"" + mediaItem.ID + "\",\"Region\":null,\"VideoId\":null}],\"LoopVideos\":false}";
                }
                else if (field.TypeKey == "image")
                {
                    // For regular Image fields, use XML format
                    var specialFields = _serviceProvider.GetRequiredService<SpecialFieldsSupport>();
                    finalFieldValue = specialFields.GetImageFieldValue(field, mediaItem.ID);
                }
                else
                {
                    // Reached after the final media item has already been created. The outer catch
                    // broadcasts the message and deletes only the tracked partial.
                    throw new InvalidOperationException($"Unsupported field type for image generation: {field.TypeKey}");
                }

                // Create EditField operation for final image
                var finalOperation = new EditFieldOperation
                {
                    MainItem = new ItemDescriptor(Sitecore.Data.Database.GetItem(job.PageItemUri)),
                    FieldId = job.FieldId.Guid,
                    Type = "edit-field",
                    Value = finalFieldValue,
                    ItemId = item2.ID.Guid,
                    User = new User { Name = job.Session.User.Name, Ai = true }
                };

                // Execute the final operation asynchronously - ensure completion before deleting partial
                var editService = _serviceProvider.GetRequiredService<EditService>();
                // Unlike the partial updates, this passes true as the fourth argument. It is
                // awaited, so the final value is stored before the last partial is deleted.
                await editService.Execute(finalOperation, job.Session, false, true, false);


                // Delete the last partial image now that the final one has been loaded (only for streaming)
                if (previousMediaItem != null)
                {
                    // Only non-null when streaming produced at least one stored partial. After
                    // this, no temporary media item from this job is left tracked.
                    try
                    {
                        using (new SecurityDisabler())
                        {
                            previousMediaItem.Delete();
                        }
                        _traceLog.Info<ImageGenerationWorker>($"Deleted last partial image: {previousMediaItem.ID}");
                    }
                    catch (Exception deleteEx)
                    {
                        _traceLog.Warn<ImageGenerationWorker>($"Failed to delete last partial image: {deleteEx.Message}");
                    }
                }

                // Set only after every step succeeds. It is read after the finally block so that
                // "success" is broadcast once the slot has already been released.
                succeeded = true;
            }
            catch (Exception ex)
            {
                // Delete partial image on error to avoid orphaned media items
                if (previousMediaItem != null)
                {
                    // Removes the one partial still tracked, if any. Partials replaced earlier
                    // were already deleted inside the callback.
                    try
                    {
                        using (new SecurityDisabler())
                        {
                            previousMediaItem.Delete();
                        }
                        _traceLog.Info<ImageGenerationWorker>($"Cleaned up partial image on error: {previousMediaItem.ID}");
                    }
                    catch (Exception deleteEx)
                    {
                        _traceLog.Warn<ImageGenerationWorker>($"Failed to cleanup partial image on error: {deleteEx.Message}");
                    }
                }

                // Uses the exception message as the status text, so the client sees messages such
                // as the unsupported-type error.
                BroadcastJobStatus(field, pageItem, "error", ex.Message);

                _traceLog.Error<ImageGenerationWorker>(ex);
            }
            finally
            {
                // Runs on success and on every caught failure, so a failed job still frees its
                // slot. WaitAsync sits outside the try, so a wait that throws never reaches this
                // Release.
                ConcurrencyLimiter.Release();
            }

            // Runs after the slot is released, so the next queued job can start while this
            // broadcast is sent.
            if (succeeded)
            {
                BroadcastJobStatus(field, pageItem, "success", "Image has been generated.");
            }

        }

        /// <summary>
        /// The destination is the folder path plus an item-safe version of the filename, in the
        /// "master" database. OverwriteExisting replaces an item already at that path. The stored
        /// file name always gets ".jpg" appended, whatever the bytes contain. For example,
        /// "sunset-beach-63800000000" becomes an item under the folder named from that text.
        /// </summary>
        public static Sitecore.Data.Items.Item CreateMediaItem(byte[] data, string filename, Sitecore.Data.Items.Item folder)
        {
            System.IO.Stream stream = new MemoryStream(data);


            // Create the correct media options
            MediaCreatorOptions options = new MediaCreatorOptions()
            {
                FileBased = false,
                OverwriteExisting = true,
                Versioned = false,
                IncludeExtensionInItemName = true,
                Destination = $"{folder.Paths.Path}/{ItemUtil.ProposeValidItemName(filename)}",
                Database = Sitecore.Configuration.Factory.GetDatabase("master")
            };

            // Create the file in the Media Library from the stream
            using (new SecurityDisabler())
            {
                MediaCreator creator = new MediaCreator();
                return creator.CreateFromStream(stream, filename + ".jpg", options);
            }
        }

        /// <summary>
        /// Creates a media item with an AI-generated descriptive filename based on the prompt.
        /// Falls back to a timestamp-based filename if AI generation fails.
        /// </summary>
        /// <param name="data">The image data</param>
        /// <param name="prompt">The image generation prompt</param>
        /// <param name="folder">The folder to create the media item in</param>
        /// <returns>The created media item</returns>
        public async Task<Sitecore.Data.Items.Item> CreateMediaItemWithAIFilename(byte[] data, string prompt, Sitecore.Data.Items.Item folder)
        {
            // Use default AI model for filename generation
            var filename = await GenerateDescriptiveFilename(prompt, _serviceProvider);

            // Naming may call a chat model first, so this await can take as long as that request.
            // Creation itself runs synchronously under SecurityDisabler.
            return CreateMediaItem(data, filename, folder);
        }

        /// <summary>
        /// Creates a media item with an AI-generated descriptive filename.
        /// </summary>
        /// <param name="data">The image data</param>
        /// <param name="prompt">The image generation prompt</param>
        /// <param name="folder">The folder to create the media item in</param>
        /// <returns>The created media item</returns>
        public async Task<Sitecore.Data.Items.Item> CreateMediaItemWithAIFilenameStatic(byte[] data, string prompt, Sitecore.Data.Items.Item folder)
        {
            // Same as CreateMediaItemWithAIFilename except for the naming helper used; it is still
            // an instance method because that helper uses _traceLog.
            var filename = await GenerateDescriptiveFilenameStatic(prompt);

            return CreateMediaItem(data, filename, folder);

        }

        /// <summary>
        /// Generates a descriptive filename using AI based on the image generation prompt.
        /// </summary>
        /// <param name="prompt">The image generation prompt</param>
        /// <param name="serviceProvider">The service provider to get the default model</param>
        /// <returns>A descriptive filename</returns>
        private async Task<string> GenerateDescriptiveFilename(string prompt, IServiceProvider serviceProvider)
        {
            // Any missing piece (profile, model item, client or a non-blank reply) falls through
            // to the timestamp fallback. Any exception is logged and leads to the same fallback,
            // so this method does not throw for those cases.
            try
            {
                // Get the default agent profile and model
                var defaultProfile = AiHelper.GetDefaultAgentProfile();

                if (defaultProfile != null)
                {
                    var modelItem = defaultProfile.GetModelItem();

                    if (modelItem != null)
                    {
                        var model = AiModel.FromItem(modelItem);

                        // modelItem is already known to be non-null here, so the database passed
                        // is always that item's database.
                        var chatGpt = ChatGptApiClient.Create(model, _traceLog, modelItem?.Database);

                        if (chatGpt != null)
                        {
                            // Create a prompt for filename generation
                            var messages = new List<ChatMessage>
                            {
                                new ChatMessage {
                                    Role = "system",
                                    Name = "System",
                                    Content = "You are a helpful assistant that creates descriptive, SEO-friendly filenames for images. Generate a filename based on the image generation or editing description provided. The filename should be: 1) Descriptive and clear 2) SEO-friendly with hyphens instead of spaces 3) Maximum 50 characters 4) No file extension 5) Professional and suitable for a media library. Examples: 'sunset-landscape-golden-hour', 'vintage-black-white-portrait', 'modern-office-workspace-laptop'"
                                },
                                new ChatMessage {
                                    Role = "user",
                                    Name = "user",
                                    Content = $"Generate a descriptive filename for an image. The prompt was: '{prompt}'"
                                }
                            };

                            // The reply is awaited with no cancellation, so a slow model delays
                            // creation of the final media item.
                            var chatResponse = await chatGpt.GetResponse(
                                model,
                                messages,
                                null,
                                null,
                                50,
                                false,
                                false,
                                CancellationToken.None
                            );

                            if (chatResponse != null && !string.IsNullOrWhiteSpace(chatResponse.Content))
                            {
                                // The trimmed reply still goes through CleanFilename, because the
                                // model may add quotes, spaces or characters that are invalid in a
                                // file name.
                                var generatedFilename = chatResponse.Content.Trim();

                                // Clean up the filename - remove invalid characters and ensure proper format
                                var cleanFilename = CleanFilename(generatedFilename);

                                // Add timestamp to ensure uniqueness
                                return $"{cleanFilename}-{DateTime.Now.Ticks / 10000000L}";
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the exception and then continues to the fallback name below.
                _traceLog.Error<ImageGenerationWorker>($"Failed to generate AI filename, using fallback", ex);
            }

            // Fallback to timestamp-based filename
            return $"ai-generated-image-{DateTime.Now.Ticks / 10000000L}";
        }

        /// <summary>
        /// Cleans and validates the generated filename.
        /// </summary>
        /// <param name="filename">The raw filename from AI</param>
        /// <returns>A cleaned filename</returns>
        private static string CleanFilename(string filename)
        {
            // Blank input returns the default base name directly. Otherwise, for example,
            // "\"Sunset over_the Sea\"" loses its quotes, its space and underscore become hyphens,
            // and the result is lowercased to "sunset-over-the-sea".
            if (string.IsNullOrWhiteSpace(filename))
                return "ai-generated-image";

            // Remove quotes if present
            filename = filename.Trim('"', '\'', ' ');

            // Replace invalid filename characters, spaces and underscores with hyphens
            var invalidChars = Path.GetInvalidFileNameChars()
                .Concat(new[] { ' ', '_' }).ToArray();

            // The invalid characters come from Path.GetInvalidFileNameChars for the running
            // platform, plus space and underscore. Each one becomes a hyphen, so runs of them
            // become runs of hyphens.
            foreach (var invalidChar in invalidChars)
            {
                filename = filename.Replace(invalidChar, '-');
            }

            // Remove multiple consecutive hyphens
            while (filename.Contains("--"))
            {
                // One Replace pass does not remove every run: "a---b" becomes "a--b", so the loop
                // repeats until it reaches "a-b".
                filename = filename.Replace("--", "-");
            }

            // Trim hyphens from start and end
            filename = filename.Trim('-');

            // Ensure reasonable length (max 40 characters)
            if (filename.Length > 40)
            {
                // Cuts at 40 characters and then drops any trailing hyphen exposed by the cut.
                // This limit is tighter than the 50 the system prompt asks the model for.
                filename = filename.Substring(0, 40).TrimEnd('-');
            }

            // Ensure it's not empty
            if (string.IsNullOrEmpty(filename))
            {
                // Reached when the text contained only hyphens or invalid characters, for example
                // "---", which trims to empty.
                return "ai-generated-image";
            }

            // Lowercasing happens only here; the default names returned above are already
            // lowercase.
            return filename.ToLowerInvariant();
        }

        /// <summary>
        /// Generates a descriptive filename using AI based on the image generation prompt.
        /// </summary>
        /// <param name="prompt">The image generation prompt</param>
        /// <returns>A descriptive filename</returns>
        private async Task<string> GenerateDescriptiveFilenameStatic(string prompt)
        {
            // Same steps and fallbacks as GenerateDescriptiveFilename, without the unused provider
            // parameter: a missing profile, model, client or reply, or any exception, yields the
            // timestamp name.
            try
            {
                // Get the default agent profile and model
                var defaultProfile = AiHelper.GetDefaultAgentProfile();
                if (defaultProfile != null)
                {
                    var modelItem = defaultProfile.GetModelItem();
                    if (modelItem != null)
                    {
                        var model = AiModel.FromItem(modelItem);

                        // modelItem is non-null at this point, so the client is always created
                        // against that item's database.
                        var chatGpt = ChatGptApiClient.Create(model, _traceLog, modelItem?.Database);

                        if (chatGpt != null)
                        {
                            // Create a prompt for filename generation
                            var messages = new List<ChatMessage>
                            {
                                new ChatMessage {
                                    Role = "system",
                                    Name = "System",
                                    Content = "You are a helpful assistant that creates descriptive, SEO-friendly filenames for images. Generate a filename based on the image generation or editing description provided. The filename should be: 1) Descriptive and clear 2) SEO-friendly with hyphens instead of spaces 3) Maximum 50 characters 4) No file extension 5) Professional and suitable for a media library. Examples: 'sunset-landscape-golden-hour', 'vintage-black-white-portrait', 'modern-office-workspace-laptop'"
                                },
                                new ChatMessage {
                                    Role = "user",
                                    Name = "user",
                                    Content = $"Generate a descriptive filename for an image. The prompt was: '{prompt}'"
                                }
                            };

                            // Awaited without cancellation, like the other naming helper, so a
                            // slow reply delays the media item that waits on it.
                            var chatResponse = await chatGpt.GetResponse(
                                model,
                                messages,
                                null,
                                null,
                                50,
                                false,
                                false,
                                CancellationToken.None
                            );

                            if (chatResponse != null && !string.IsNullOrWhiteSpace(chatResponse.Content))
                            {
                                // Cleaned by the same CleanFilename and given the same
                                // seconds-based suffix, so both helpers produce names in one
                                // format.
                                var generatedFilename = chatResponse.Content.Trim();

                                // Clean up the filename - remove invalid characters and ensure proper format
                                var cleanFilename = CleanFilename(generatedFilename);

                                // Add timestamp to ensure uniqueness
                                return $"{cleanFilename}-{DateTime.Now.Ticks / 10000000L}";
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure it logs and returns the "ai-generated-image-" name with the current
                // second count.
                _traceLog.Error<ImageGenerationWorker>($"Failed to generate AI filename, using fallback", ex);
            }

            // Fallback to timestamp-based filename
            return $"ai-generated-image-{DateTime.Now.Ticks / 10000000L}";
        }

    }
}
