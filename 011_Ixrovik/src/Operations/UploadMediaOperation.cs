using System;

namespace Ixrovik.Operations
{
	/// <summary>
	/// A media upload as the journal records it.
	/// </summary>
	public class UploadMediaOperation : EditOperation, IPromoteItemId
	{
		public const string OperationType = "upload-media";

		/// <summary>
		/// The store the file belongs in.
		/// </summary>
		public string StoreId { get; set; }

		/// <summary>
		/// The language the file lands in.
		/// </summary>
		public string Locale { get; set; }

		/// <summary>
		/// The folder the file goes in; null is the store's media library root.
		/// </summary>
		public Guid? FolderId { get; set; }

		/// <summary>
		/// The file's name.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// The file's filename.
		/// </summary>
		public string FileName { get; set; }

		/// <summary>
		/// The MIME type.
		/// </summary>
		public string MimeType { get; set; }

		/// <summary>
		/// The alternate text for the medium.
		/// </summary>
		public string AlternateText { get; set; }

		/// <summary>
		/// The file's bytes. Kept out of JSON and the database.
		/// </summary>
		[Newtonsoft.Json.JsonIgnore]
		[DbIgnore]
		public byte[] Data { get; set; }

		/// <summary>
		/// The media item the upload created.
		/// </summary>
		public Guid ItemId { get; set; }

		/// <summary>
		/// The store the medium was written in.
		/// </summary>
		public string MediumStoreId { get; set; }

		/// <summary>
		/// The language the medium was written in.
		/// </summary>
		public string MediumLocale { get; set; }

		/// <summary>
		/// The MIME type the medium was created with.
		/// </summary>
		public string MediumMimeType { get; set; }

		/// <summary>
		/// The medium's size in bytes.
		/// </summary>
		public long MediumSize { get; set; }

		/// <summary>
		/// The recorded media type key, or null when none was recorded.
		/// </summary>
		public string MediumTypeKey { get; set; }

		/// <summary>
		/// The revision the store named for the written medium; blank where it named none.
		/// <see cref="UndoSupportHelper.PopulateUndoSupport"/> declines to undo an upload
		/// without one.
		/// </summary>
		public string MediumRevision { get; set; }
	}
}
