using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;
using Ixrovik.Content;
using Ixrovik.Operations;
using Ixrovik.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Ai
{
	/// <summary>
	/// Manages concurrent image generation jobs to prevent duplicate requests
	/// </summary>
	public class ImageGenerationQueue
	{
		private readonly ImageGenerationWorker _worker;
		/// <summary>
		/// Holds only pending or running jobs, keyed by ImageGenerationJob.Key.
		/// </summary>
		private readonly ConcurrentDictionary<string, ImageGenerationJob> _jobs = new ConcurrentDictionary<string, ImageGenerationJob>();
		private readonly QuotaService _quotaService;
		private readonly ITraceLog _traceLog;

		public ImageGenerationQueue(
			ImageGenerationWorker worker,
			QuotaService quotaService,
			ITraceLog traceLog)
		{
			_worker = worker;
			_quotaService = quotaService;
			_traceLog = traceLog;
		}

		/// <summary>
		/// Enqueue image generation if not already in progress
		/// </summary>
		internal async Task<Task?> EnqueueIfNew(ImageBaseClient imageClient, ContentItemDescriptor item, Guid fieldId, ContentItemDescriptor pageItem,
			string prompt, string? quality, string userName, AgentMediaPlace place, ActingSubject? actor, EditSession session, AgentFunctionCallContext context,
			string? variantName = null, string? aspectRatio = null)
		{
			// The quota is checked before the duplicate check, so even a request that would be
			// skipped as a duplicate throws once the quota is used up.
			await this._quotaService.CheckImagesQuotaAndThrow(userName);

			// One job per item, field and language, whatever the prompt, so a second request for
			// the same field returns null while the first is still running.
			var key = $"{ContentIdFormat.Braced(item.Id)}_{ContentIdFormat.Braced(fieldId)} {item.LanguageName}";

			if (!_jobs.ContainsKey(key))
			{
				var job = NewJob(imageClient, item, fieldId, pageItem, prompt, quality, userName, place, actor, session, context, key, variantName);
				job.AspectRatio = aspectRatio;

				// The job is registered before it starts, so IsJobInProgress sees it at once and
				// the finally block in ProcessJob always has an entry to remove.
				_jobs.TryAdd(key, job);
				ImageGenerationWorker.BroadcastJobStatus(item, fieldId, pageItem, "queued", "");

				// The outer task completes once the job is queued; the returned inner task
				// completes when generation finishes. A null result means a job for this key is
				// already in progress.
				return Task.Run(() => this.ProcessJob(job));
			}

			return null;
		}

		/// <summary>
		/// Enqueue image generation for a field identified by name on the item's type
		/// </summary>
		internal Task<Task?> EnqueueIfNew(ImageBaseClient imageClient, ContentItemDescriptor item, string fieldName, ContentItemDescriptor pageItem,
			string prompt, string? quality, string userName, AgentMediaPlace place, ActingSubject? actor, EditSession session, AgentFunctionCallContext context,
			string? variantName = null, string? aspectRatio = null)
		{
			if (item == null) throw new ArgumentNullException(nameof(item));
			var field = ContractAgentReads.TypeOf(item.StoreId, item.Id, item.LanguageName)?.Field(fieldName)
				?? throw new InvalidOperationException($"The item has no field named '{fieldName}'.");
			return this.EnqueueIfNew(imageClient, item, field.FieldId, pageItem, prompt, quality, userName, place, actor, session, context, variantName, aspectRatio);
		}

		/// <summary>
		/// Enqueue image edit operation if not already in progress
		/// </summary>
		internal async Task<Task?> EnqueueImageEditIfNew(ImageBaseClient imageClient, ContentItemDescriptor item, Guid fieldId, ContentItemDescriptor pageItem,
			string prompt, List<byte[]> sourceImagesData, byte[]? maskImageData, string editSize, string? quality, string? userName,
			AgentMediaPlace place, ActingSubject? actor, EditSession session, AgentFunctionCallContext context, string? variantName = null)
		{
			await this._quotaService.CheckImagesQuotaAndThrow(userName);

			// The "_edit_" segment keeps edit keys apart from generation keys, so a generation and
			// an edit for the same field can run at the same time.
			var key = $"{ContentIdFormat.Braced(item.Id)}_{ContentIdFormat.Braced(fieldId)}_edit_{item.LanguageName}";

			if (!_jobs.ContainsKey(key))
			{
				var job = NewJob(imageClient, item, fieldId, pageItem, prompt, quality, userName, place, actor, session, context, key, variantName);
				job.IsEditOperation = true;
				job.SourceImagesData = sourceImagesData;
				job.MaskImageData = maskImageData;
				job.EditSize = editSize ?? "1024x1024";
				job.NumberOfImages = 1;
				job.JpegQuality = 85;

				_jobs.TryAdd(key, job);
				ImageGenerationWorker.BroadcastJobStatus(item, fieldId, pageItem, "queued", "");

				return Task.Run(() => this.ProcessJob(job));
			}

			return null;
		}

		private ImageGenerationJob NewJob(ImageBaseClient imageClient, ContentItemDescriptor item, Guid fieldId, ContentItemDescriptor pageItem,
			string prompt, string? quality, string? userName, AgentMediaPlace place, ActingSubject? actor, EditSession session, AgentFunctionCallContext context,
			string key, string? variantName)
		{
			var page = pageItem ?? item;
			return new ImageGenerationJob()
			{
				Item = new ImageGenerationTarget { StoreId = item.StoreId, ItemId = item.Id, LanguageName = item.LanguageName, Version = item.Version, FieldId = fieldId },
				PageItem = new ImageGenerationTarget { StoreId = page.StoreId, ItemId = page.Id, LanguageName = page.LanguageName, Version = page.Version },
				Prompt = prompt,
				Key = key,
				ImageClient = imageClient,
				UserName = userName,
				Place = place,
				Actor = actor,
				AgentFunctionCallContext = context,
				Session = session ?? context?.Session,
				Logger = _traceLog,
				Quality = quality,
				VariantName = variantName
			};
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
				// Runs even when the worker throws, so a failed field can be requested again; the
				// exception still faults the returned task.
				_jobs.TryRemove(job.Key, out _);
			}
		}

		/// <summary>
		/// The key a job for the field runs under, as the enqueue methods build it:
		/// "{itemId}_{fieldId} en" for a generation, "{itemId}_{fieldId}_edit_en" for an edit.
		/// </summary>
		public static string GetJobKey(Guid itemId, Guid fieldId, string locale, bool isEdit)
		{
			return isEdit
				? $"{ContentIdFormat.Braced(itemId)}_{ContentIdFormat.Braced(fieldId)}_edit_{locale}"
				: $"{ContentIdFormat.Braced(itemId)}_{ContentIdFormat.Braced(fieldId)} {locale}";
		}

		/// <summary>
		/// Check if an image generation for a specific field is already in progress
		/// </summary>
		public bool IsJobInProgress(string key)
		{
			// The key must be built exactly as in the enqueue methods, for example
			// "{itemId}_{fieldId} en" for generation or "{itemId}_{fieldId}_edit_en" for edits.
			return _jobs.ContainsKey(key);
		}

		/// <summary>
		/// Get the current queue size
		/// </summary>
		public int GetQueueSize()
		{
			// Counts generation and edit jobs together.
			return _jobs.Count;
		}
	}
}
