using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using System;
using System.Threading.Tasks;

namespace Ixrovik.Ai
{
	public class ImageGenerator
	{
		private readonly ImageGenerationQueue _queue;

		public ImageGenerator(ImageGenerationQueue queue)
		{
			_queue = queue;
		}

		/// <summary>
		/// Queues a generation job unless one for the same key is already in flight, and returns
		/// what the queue hands back for it.  The media item rests in the place resolved for the
		/// item's store and the given folder.
		/// </summary>
		public async Task<Task?> GenerateIfNew(ImageBaseClient imageClient, ContentItemDescriptor item,
			Guid fieldId, ContentItemDescriptor pageItem,
			string prompt, string? quality, string userName, MediaFolderTarget folder, ActingSubject? actor, EditSession session, AgentFunctionCallContext context,
			string? variantName = null, string? aspectRatio = null)
		{
			// PlaceOf runs before queuing, so an unresolvable place throws to the caller and no
			// job is queued.
			return await _queue.EnqueueIfNew(imageClient, item, fieldId, pageItem, prompt, quality, userName, PlaceOf(item, folder), actor, session, context,
				variantName, aspectRatio);
		}

		/// <summary>
		/// The same as above but addresses the field by name; the queue resolves the name.
		/// </summary>
		public Task<Task?> GenerateIfNew(ImageBaseClient imageClient, ContentItemDescriptor item, string fieldName, ContentItemDescriptor pageItem,
			string prompt, string? quality, string userName, MediaFolderTarget folder, ActingSubject? actor, EditSession session, AgentFunctionCallContext context,
			string? variantName = null, string? aspectRatio = null)
		{
			return _queue.EnqueueIfNew(imageClient, item, fieldName, pageItem, prompt, quality, userName, PlaceOf(item, folder), actor, session, context,
				variantName, aspectRatio);
		}

		// Queue state readers, delegating to the queue.
		public bool IsJobInProgress(string key) => _queue.IsJobInProgress(key);

		public int GetQueueSize() => _queue.GetQueueSize();

		/// <summary>
		/// Queues an edit of the given source images, optionally masked; the place is resolved
		/// first and throws as in PlaceOf.
		/// </summary>
		public async Task<Task?> EditImageIfNew(ImageBaseClient imageClient, ContentItemDescriptor item, Guid fieldId, ContentItemDescriptor pageItem,
			string prompt, System.Collections.Generic.List<byte[]> sourceImagesData, MediaFolderTarget folder, ActingSubject? actor,
			byte[]? maskImageData = null, string editSize = "1024x1024",
			string? quality = null,
			string? userName = null,
			EditSession session = null, AgentFunctionCallContext context = null,
			string? variantName = null)
		{
			return await _queue.EnqueueImageEditIfNew(imageClient, item, fieldId, pageItem, prompt, sourceImagesData,
				maskImageData, editSize, quality, userName, PlaceOf(item, folder), actor, session, context, variantName);
		}

		/// <summary>
		/// The media item's place for a job on the given item:  the item's store and language, in
		/// the given folder.  Throws when the place cannot be resolved.
		/// </summary>
		private static AgentMediaPlace PlaceOf(ContentItemDescriptor item, MediaFolderTarget folder)
		{
			if (item == null) throw new ArgumentNullException(nameof(item));
			// The out failure text becomes the exception message when no place is returned.
			return AgentMediaPlace.ForEditorJob(item.StoreId, folder, false, item.LanguageName, out var failure)
				?? throw new InvalidOperationException(failure);
		}
	}
}
