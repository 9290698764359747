using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Media;
using Ixrovik.Operations;
using Ixrovik.Models;
using Ixrovik.Utils;
using Ixrovik.Users;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Ai
{
	/// <summary>
	/// Runs queued image jobs one at a time per call: resolves the target item and field, calls the
	/// image client, stores the result as a media item and writes it into the field, reporting
	/// progress over websockets.
	/// </summary>
	public class ImageGenerationWorker
	{
		private readonly IServiceProvider _serviceProvider;
		private readonly ITraceLog _traceLog;

		/// <summary>
		/// The websocket message types image-generation jobs send to their own tab, so the tab can
		/// show the image as it forms and learn when the job has ended.
		/// </summary>
		public const string PreviewMessageType = "image-job-preview";
		public const string EndMessageType = "image-job-end";

		/// <summary>
		/// The settings argument is accepted but not kept.
		/// </summary>
		public ImageGenerationWorker(IServiceProvider serviceProvider, ITraceLog traceLog, IxrovikSettings settings)
		{
			_serviceProvider = serviceProvider;
			_traceLog = traceLog;
		}

		/// <summary>
		/// Broadcasts the image job's status ("queued", "running", "error", "success") and its
		/// message for the edited item and field, labelled "Generating Image...".
		/// </summary>
		public static bool BroadcastJobStatus(ContentItemDescriptor item, Guid fieldId, ContentItemDescriptor pageItem, string status, string message = "")
		{
			return Websockets.BroadcastFieldActionStatus(fieldId, Operations.ItemDescriptors.From(item),
				pageItem == null ? null : Operations.ItemDescriptors.From(pageItem), "Generating Image...", status, message);
		}

		/// <summary>
		/// The same broadcast for resolved item rows; a missing row sends no descriptor.
		/// </summary>
		public static bool BroadcastJobStatus(AgentItemRow item, Guid fieldId, AgentItemRow pageItem, string status, string message = "")
		{
			return Websockets.BroadcastFieldActionStatus(fieldId, item?.ToItemDescriptor(),
				pageItem?.ToItemDescriptor(), "Generating Image...", status, message);
		}

		/// <summary>
		/// Runs the job under its acting subject, with the edited item and the page prefetched
		/// from the composed store registry.
		/// </summary>
		public async Task ProcessImageGeneration(ImageGenerationJob job)
		{
			// A null job fails before any scope is entered, so nothing is broadcast for it.
			if (job == null) throw new ArgumentNullException(nameof(job));
			var registry = ContractAgentReads.Stores;
			// A target that resolves to a null reference adds no name to the prefetch.
			var names = PersonReadPrefetch.NamesOf(new[] { RefOf(job.Item), RefOf(job.PageItem) });

			await PersonReadRoute.RunInOwnScopeAsync(job.Actor, registry,
				() => PersonReadPrefetch.RunOwnAsync("image job", names, registry,
					async () =>
					{
						// The acting subject's override lasts for the job's processing.
						var actor = job.Actor == null ? null : new ActingSubjectOverrideScope(job.Actor);
						try
						{
							await ProcessAsPersonAsync(job).ConfigureAwait(false);
							return true;
						}
						finally { actor?.Dispose(); }
					})).ConfigureAwait(false);
		}

		/// <summary>
		/// The content reference a job target is read under, or null when the target names no
		/// item, store or language.
		/// </summary>
		private static ContentRef RefOf(ImageGenerationTarget target) =>
			target != null && target.ItemId != Guid.Empty &&
			!string.IsNullOrWhiteSpace(target.StoreId) && !string.IsNullOrWhiteSpace(target.LanguageName)
				? new ContentRef(target.StoreId, target.ItemId, target.LanguageName, VersionSelector.Current)
				: null;

		private async Task ProcessAsPersonAsync(ImageGenerationJob job)
		{
			// A missing item ends the job with only a log entry; no status is broadcast because
			// there is nothing to address it to.
			var item = job.Item.Resolve();
			if (item == null)
			{
				_traceLog.Error<ImageGenerationWorker>("Could not find item: " + job.Item?.ToString());
				return;
			}

			// The field and its type key, read from the store for the item just resolved.
			var field = ContractAgentMedia.NativeFieldById(item.StoreId, item.Id, item.Locale, item.Version, job.Item.FieldId);
			// The type key is read before the null check because it is needed later when the field
			// value is built.
			var fieldTypeKey = ContractAgentMedia.FieldTypeKeyOf(item.StoreId, item.Id, item.Locale, job.Item.FieldId);
			if (field == null)
			{
				_traceLog.Error<ImageGenerationWorker>("Could not find field: " + ContentIdFormat.Braced(job.Item.FieldId));
				return;
			}

			var pageItem = job.PageItem.Resolve();
			var editService = _serviceProvider.GetRequiredService<EditService>();
			// Counted only in the streaming callback, so it stays 0 for edits and non-streaming
			// generation.
			var partialImageCount = 0;

			// Show the request as waiting in the queue in every tab right away...
			BroadcastJobStatus(item, job.Item.FieldId, pageItem, "queued", "Waiting in queue...");

			// ...and hold at most the allowed number of jobs in flight at once.
			await ConcurrencyLimiter.WaitAsync();
			// Set only as the last step inside the try, so a throw anywhere before it, including
			// the field save, reports failure instead of success.
			var succeeded = false;
			try
			{
				BroadcastJobStatus(item, job.Item.FieldId, pageItem, "running", "");
				ImageGenerationResult? finalImageResult;

				if (job.IsEditOperation)
				{
					// Handle image editing
					_traceLog.Info<ImageGenerationWorker>("Starting image editing for prompt: " + job.Prompt);
					finalImageResult = await job.ImageClient.EditImageData(
						job.SourceImagesData,
						job.Prompt,
						job.MaskImageData,
						job.EditSize,
						job.NumberOfImages,
						job.Logger,
						jpegQuality: job.JpegQuality);

					// An edit has no fallback: a result without image data is reported and thrown
					// at once.
					if (finalImageResult?.ImageData != null)
					{
						_traceLog.Info<ImageGenerationWorker>("Edited image for prompt " + job.Prompt);
					}
					else
					{
						BroadcastJobStatus(item, job.Item.FieldId, pageItem, "error", "Image editing failed.");
						throw new InvalidOperationException("No image was generated from image editing");
					}
				}
				else
				{
					// Check if client supports streaming for partial images
					var supportsStreaming = job.ImageClient.SupportsPartialImageStreaming;

					if (supportsStreaming)
					{
						_traceLog.Info<ImageGenerationWorker>("Starting streaming for prompt: " + job.Prompt);

						// Use streaming for partial images
						finalImageResult = await job.ImageClient.GetImageDataStreaming(
							job.Prompt,
							quality: "low",
							onPartialImage: async (partialResult) =>
							{
								// Callbacks may arrive several times per job; the count only feeds
								// the final log line.
								partialImageCount++;
								_traceLog.Info<ImageGenerationWorker>("Partial image " + (partialResult.PartialIndex + 1) + " for prompt " + job.Prompt);

								// The partial goes to the requesting tab as a preview, then the
								// running status carries the "(n)" progress to every tab.
								await SendPreviewAsync(job, item, partialResult).ConfigureAwait(false);
								BroadcastJobStatus(item, job.Item.FieldId, pageItem, "running",
									" (" + (partialResult.PartialIndex + 1) + ")");
							},
							logger: job.Logger,
							cancellationToken: CancellationToken.None,  // Jobs should not be cancelled
							jpegQuality: 85,  // Higher quality for final image
							size: job.AspectRatio);
					}
					else
					{
						_traceLog.Info<ImageGenerationWorker>("Starting image generation for prompt: " + job.Prompt);

						// Generate image without streaming
						finalImageResult = await job.ImageClient.GetImageDataStreaming(
							job.Prompt,
							quality: "low",
							onPartialImage: null,
							logger: job.Logger,
							cancellationToken: CancellationToken.None,  // Jobs should not be cancelled
							jpegQuality: 85,  // Higher quality for final image
							size: job.AspectRatio);
					}

					if (finalImageResult?.ImageData != null)
					{
						_traceLog.Info<ImageGenerationWorker>("Generated final image for prompt " + job.Prompt +
							", received " + partialImageCount + " partial images");
					}
					else
					{
						// Only a streaming client gets the non-streaming retry; a non-streaming
						// client already used its one call.
						if (!supportsStreaming)
						{
							BroadcastJobStatus(item, job.Item.FieldId, pageItem, "error", "Image generation failed.");
							throw new InvalidOperationException("No image was generated");
						}

						// Fallback: try getting just the final image without streaming
						var quality = "low";

						_traceLog.Warn<ImageGenerationWorker>("Streaming failed, falling back to non-streaming method for prompt " + job.Prompt);
						// The retry uses the client's plain call, so the aspect ratio and JPEG
						// quality given to the streaming call are not passed.
						finalImageResult = await job.ImageClient.GetImageData(job.Prompt, quality, job.Logger);

						if (finalImageResult?.ImageData == null)
						{
							BroadcastJobStatus(item, job.Item.FieldId, pageItem, "error", "Image generation failed.");
							throw new InvalidOperationException("No image was generated using either streaming or non-streaming methods");
						}
					}
				}

				// Record image generation cost
				if (finalImageResult != null)
				{
					try
					{
						var quotaService = _serviceProvider.GetRequiredService<QuotaService>();
						await quotaService.AddImageCostAsync(job.UserName, finalImageResult.Cost, imageCount: 1);
						_traceLog.Info<ImageGenerationWorker>($"Recorded image generation cost: {finalImageResult.Cost} USD for user {job.UserName}");
					}
					catch (Exception costEx)
					{
						_traceLog.Warn<ImageGenerationWorker>("Failed to record image cost: " + costEx.Message);
					}
				}

				// Create a media item in the store for the image, named after the prompt.
				_traceLog.Info<ImageGenerationWorker>(
					$"Saving generated image for prompt '{job.Prompt}' (place={job.Place.Description}, fieldType={fieldTypeKey}).");
				// The filename request can take an extra chat round trip while the limiter slot is
				// held.
				var imageFilename = await GenerateDescriptiveFilename(job.Prompt);
				var media = await AgentMediaUploads.UploadAsync(editService, job.Session, OperationUser(job), null,
					null, job.Place, imageFilename, imageFilename + ".jpg", "image/jpeg", finalImageResult.ImageData, null, true);

				_traceLog.Info<ImageGenerationWorker>(
					$"Created media item {media.BracedId} in store {media.StoreId}.");

				// Apply the generated media to the target field through the edit service.  The
				// operation carries the job's field identity, so the contract save can write a
				// canonical value.
				var componentItem = job.Item.Resolve();
				var finalOperation = new EditFieldOperation
				{
					MainItem = job.PageItem.Resolve()?.ToItemDescriptor(),
					FieldId = job.Item.FieldId,
					Type = "edit-field",
					ItemId = componentItem.Id,
					User = OperationUser(job)
				};

				// Re-read the field as it is now, keeping the one read at job start when the
				// store no longer resolves it.
				field = FieldAsItIsNow(item.StoreId, item.Id, item.Locale, item.Version, job.Item.FieldId, field);
				await PrepareSaveAsync(finalOperation, job, field, fieldTypeKey, media.Id, editService);

				// A non-empty string from Execute is an error message; empty or null means the
				// value was applied.
				var applyResult = await editService.Execute(finalOperation, job.Session, false, true, false, CancellationToken.None);
				if (!string.IsNullOrEmpty(applyResult))
				{
					throw new InvalidOperationException(
						$"Could not apply the generated image to field '{field.Name}': {applyResult}");
				}

				_traceLog.Info<ImageGenerationWorker>(
					$"Applied generated image to field '{field.Name}' on {ContentIdFormat.Braced(componentItem.Id)}.");
				succeeded = true;
			}
			catch (Exception ex)
			{
				_traceLog.Error<ImageGenerationWorker>("Image generation job failed for prompt '" + job.Prompt + "': " + ex.Message, ex);
				// The requesting tab learns of the failure with its detail.
				await SendEndAsync(job, item, succeeded: false, ex.Message).ConfigureAwait(false);
				try { BroadcastJobStatus(item, job.Item.FieldId, pageItem, "error", ex.Message); }
				catch (Exception wsEx) { _traceLog.Warn<ImageGenerationWorker>("Failed to broadcast image generation error: " + wsEx.Message); }
			}
			finally
			{
				// Released on every path after the wait succeeded, including throws, so a failed
				// job never keeps a slot.
				ConcurrencyLimiter.Release();
			}

			// Completion is announced outside the limiter, so the slot frees at once.
			if (succeeded)
			{
				// The requesting tab gets the end of its job; every tab gets the success status.
				await SendEndAsync(job, item, succeeded: true, "Image has been generated.").ConfigureAwait(false);
				BroadcastJobStatus(item, job.Item.FieldId, pageItem, "success", "Image has been generated.");
			}
		}

		/// <summary>
		/// The operation user for the job's session, marked as AI work.
		/// </summary>
		private static Operations.User OperationUser(ImageGenerationJob job) => new Operations.User
		{
			Name = job.Session.User?.Name,
			SubjectId = job.Session.User?.SubjectId,
			Ai = true,
		};

		/// <summary>
		/// Sends a partial image to the job's own session as a base64 JPEG preview; an empty
		/// preview sends nothing.
		/// </summary>
		private Task SendPreviewAsync(ImageGenerationJob job, AgentItemRow item, ImageBaseClient.PartialImageResult preview)
		{
			if (preview?.ImageData == null || preview.ImageData.Length == 0)
				return Task.CompletedTask;
			return SendToJobSessionAsync(job, PreviewMessageType,
				new ImageJobPreviewPayload
				{
					JobKey = job.Key,
					FieldId = job.Item.FieldId,
					Item = item?.ToItemDescriptor(),
					Index = preview.PartialIndex,
					MimeType = "image/jpeg",
					Data = Convert.ToBase64String(preview.ImageData),
				},
				"partial image " + (preview.PartialIndex + 1));
		}

		/// <summary>
		/// Tells the job's own session that the job ended, with its success or failure and message.
		/// </summary>
		private Task SendEndAsync(ImageGenerationJob job, AgentItemRow item, bool succeeded, string message) =>
			SendToJobSessionAsync(job, EndMessageType,
				new ImageJobEndPayload
				{
					JobKey = job.Key,
					FieldId = job.Item.FieldId,
					Item = item?.ToItemDescriptor(),
					Succeeded = succeeded,
					Message = message,
				},
				succeeded ? "the job's end" : "the job's failure");

		private async Task SendToJobSessionAsync(ImageGenerationJob job, string type, object payload, string what)
		{
			// No session, nothing to send.
			if (job.Session == null) return;
			// The send is bounded, so a hung socket never stalls the job; failures are only logged.
			try
			{
				var send = Websockets.SendMessageToUserSession(job.Session, type, payload);
				// A send that times out is not cancelled; it may still finish or fail later,
				// unobserved.
				if (await Task.WhenAny(send, Task.Delay(SessionSendWait)).ConfigureAwait(false) != send)
				{
					_traceLog.Warn<ImageGenerationWorker>(
						"The session did not take " + what + " in time.");
					return;
				}
				await send.ConfigureAwait(false);
			}
			catch (Exception notifyEx) { _traceLog.Warn<ImageGenerationWorker>("Could not send " + what + " to the session: " + notifyEx.Message); }
		}

		/// <summary>
		/// Lets the contract save mark the canonical value when it can; otherwise sets the value
		/// from the field's media shape and expects the revision to be read just before the save.
		/// </summary>
		private async Task PrepareSaveAsync(EditFieldOperation operation, ImageGenerationJob job, FieldValue field, string fieldTypeKey, Guid mediaId, EditService editService)
		{
			// When the contract save marks the canonical value, no value or revision expectation
			// is set here.
			if (await ContractImageFieldSave.TryMarkCanonicalAsync(operation,
				job.Item.StoreId, job.Item.ItemId, job.Item.LanguageName, job.Item.Version, job.Item.FieldId,
				mediaId, job.VariantName, fieldTypeKey, null))
				return;

			operation.Value = FieldValueFor(job.Item.StoreId, field, fieldTypeKey, mediaId, job.VariantName);
			editService.ExpectRevisionReadJustBeforeSave(operation,
				job.Item.StoreId, job.Item.ItemId, job.Item.LanguageName, job.Item.Version);
		}

		/// <summary>
		/// The field as the store holds it now, or the one read at job start when the store no
		/// longer resolves it.
		/// </summary>
		internal static FieldValue FieldAsItIsNow(string storeId, Guid itemId, string locale, int version,
			Guid fieldId, FieldValue atJobStart) =>
			ContractAgentMedia.NativeFieldById(storeId, itemId, locale, version, fieldId) ?? atJobStart;

		/// <summary>
		/// The field value naming the job's media item, in the shape the store gives the field;
		/// the variant name is passed only for bytes fields.  Throws when the store can write no
		/// media value for the field's type.
		/// </summary>
		private static string FieldValueFor(string storeId, FieldValue field, string fieldTypeKey, Guid mediaId, string? variantName)
		{
			// A field without an id is described with Guid.Empty.
			var facts = new MediaFieldFacts(field.FieldId ?? Guid.Empty, field.Name, fieldTypeKey);
			var shape = StoreMediaFields.ShapeOf(storeId, facts);
			var value = shape == MediaFieldShape.None ? null
				: StoreMediaFields.ValueFor(storeId, facts, field.NativeValue, mediaId,
					altText: null, renditionName: shape == MediaFieldShape.Renditions ? variantName : null);
			if (value == null)
				throw new InvalidOperationException("Unsupported field type for image generation: " +
					(fieldTypeKey ?? "(the store names no type for this field)"));
			return value;
		}

		/// <summary>
		/// Generates a descriptive filename from a prompt using OpenAI to create SEO-friendly names.
		/// </summary>
		public Task<string> DescriptiveFilenameAsync(string prompt) => GenerateDescriptiveFilename(prompt);

		private async Task<string> GenerateDescriptiveFilename(string prompt)
		{
			try
			{
				var agentProfile = AiHelper.GetDefaultAgentProfile();
				if (agentProfile == null)
				{
					// Ticks divided by 10,000,000 is whole seconds since year 1, so names made
					// within the same second collide.
					return $"ai-generated-image-{DateTime.Now.Ticks / 10000000}";
				}

				var model = agentProfile.GetModel();
				if (model == null)
				{
					return $"ai-generated-image-{DateTime.Now.Ticks / 10000000}";
				}

				var client = ChatGptApiClient.Create(model, _traceLog);
				if (client == null)
				{
					return $"ai-generated-image-{DateTime.Now.Ticks / 10000000}";
				}

				var messages = new List<ChatMessage>
				{
					new ChatMessage
					{
						Role = "system",
						Name = "System",
						Content = "You are a helpful assistant that creates descriptive, SEO-friendly filenames for images. " +
						         "Generate a filename based on the image generation or editing description provided. " +
						         "The filename should be: 1) Descriptive and clear 2) SEO-friendly with hyphens instead of spaces " +
						         "3) Maximum 50 characters 4) No file extension 5) Professional and suitable for a media library. " +
						         "Examples: 'sunset-landscape-golden-hour', 'vintage-black-white-portrait', 'modern-office-workspace-laptop'"
					},
					new ChatMessage
					{
						Role = "user",
						Name = "user",
						Content = "Generate a descriptive filename for an image. The prompt was: '" + prompt + "'"
					}
				};

				// Fifty tokens bounds the reply; anything longer is cut down to 40 characters by
				// CleanFilename.
				var response = await client.GetResponse(model, messages, null, null, maxTokens: 50);

				if (response != null && !string.IsNullOrWhiteSpace(response.Content))
				{
					var filename = response.Content.Trim();
					// Clean and SEOify the filename
					filename = CleanFilename(filename);
					// The seconds suffix is appended after cleaning, so the final name exceeds 40
					// characters, e.g. "sunset-beach-63871234567".
					return $"{filename}-{DateTime.Now.Ticks / 10000000}";
				}
			}
			catch (Exception ex)
			{
				_traceLog.Error<ImageGenerationWorker>("Failed to generate AI filename, using fallback", ex);
			}

			// Fallback to a timestamp-based name if AI generation fails
			return $"ai-generated-image-{DateTime.Now.Ticks / 10000000}";
		}

		private static string CleanFilename(string filename)
		{
			if (string.IsNullOrWhiteSpace(filename)) return "ai-generated-image";

			// Remove quotes that might be returned
			filename = filename.Trim('"', '\'', ' ');

			// Invalid file name chars and replace spaces with hyphens
			var invalidChars = Path.GetInvalidFileNameChars().Concat(new[] { ' ', '_' }).ToArray();
			foreach (var ch in invalidChars)
			{
				filename = filename.Replace(ch, '-');
			}

			// Remove consecutive hyphens
			while (filename.Contains("--"))
			{
				filename = filename.Replace("--", "-");
			}

			// Trim hyphens from start and end
			filename = filename.Trim('-');

			// Ensure reasonable length (40 chars for base name)
			if (filename.Length > 40)
			{
				// TrimEnd removes a hyphen left at the cut so the name never ends in one.
				filename = filename.Substring(0, 40).TrimEnd('-');
			}

			// Returns the fixed fallback when cleaning removed every character, e.g. a reply of
			// only quotes.
			return !string.IsNullOrEmpty(filename) ? filename.ToLowerInvariant() : "ai-generated-image";
		}

		/// <summary>
		/// Caps simultaneous image-generation workers process-wide.
		/// </summary>
		private static readonly SemaphoreSlim ConcurrencyLimiter = new SemaphoreSlim(20);

		/// <summary>
		/// How long a send to the job's session may take before the job moves on.
		/// </summary>
		private static readonly TimeSpan SessionSendWait = TimeSpan.FromSeconds(5);

	}
}
