using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;
using Ixrovik.Content;
using Ixrovik.Operations;
using System.Collections.Generic;

namespace Ixrovik.Ai
{
	public class ImageGenerationJob
	{
		public ImageGenerationTarget Item { get; set; }
		public ImageGenerationTarget PageItem { get; set; }
		public string Quality { get; set; }       // Image quality ("low", "medium", "high")
		public string Prompt { get; set; }        // Original prompt
		public string Key { get; set; }
		public string UserName { get; set; }      // For quota tracking
		public ImageBaseClient ImageClient { get; set; }
		public string EditSize { get; set; } = "1024x1024";
		public string AspectRatio { get; set; }
		public int NumberOfImages { get; set; } = 1;
		/// <summary>
		/// Where the media item is created: the item's store and language, in the chosen folder.
		/// </summary>
		internal AgentMediaPlace Place { get; set; }
		/// <summary>
		/// The person the job reads and writes as.
		/// </summary>
		public ActingSubject Actor { get; set; }
		public EditSession Session { get; set; }
		public AgentFunctionCallContext AgentFunctionCallContext { get; set; }
		public ITraceLog Logger { get; set; }
		public long JpegQuality { get; set; } = 85;

		// Image editing support
		public bool IsEditOperation { get; set; } = false;
		/// <summary>
		/// Read only for edit operations, together with MaskImageData and EditSize.
		/// </summary>
		public List<byte[]> SourceImagesData { get; set; } = null;
		public byte[] MaskImageData { get; set; } = null;
		public string VariantName { get; set; } = null;
	}
}
