using System;
using Newtonsoft.Json;

namespace Ixrovik
{
	/// <summary>Payload describing a content-tree item.</summary>
	public class ItemDto
	{
		public Guid Id { get; set; }

		public string Name { get; set; }

		public bool HasChildren { get; set; }

		public string TemplateId { get; set; }

		public string Icon { get; set; }

		public string LargeIcon { get; set; }

		public bool IsComponent { get; set; }

		public string ThumbUrl { get; set; }

		public string PreviewUrl { get; set; }

		public string DownloadUrl { get; set; }

		public string Extension { get; set; }

		public string MimeType { get; set; }

		public string Language { get; set; }

		public int Version { get; set; }

		public bool HasLayout { get; set; }

		public string Path { get; set; }

		/// <summary>
		/// Left out of the JSON by both Newtonsoft and System.Text.Json when null, so clients see
		/// no key instead of null.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		[System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
		public bool? PathIsAddress { get; set; }

		public string IdPath { get; set; }

		public string DisplayName { get; set; }

		/// <summary>
		/// Dimensions, size and dates are carried as preformatted strings, not numbers.
		/// </summary>
		public string Width { get; set; }

		public string Height { get; set; }

		public string Size { get; set; }

		public string Created { get; set; }

		public string CreatedBy { get; set; }

		public string Updated { get; set; }

		public string UpdatedBy { get; set; }

		public string TemplateName { get; set; }

		public bool CanCreate { get; set; }

		/// <summary>
		/// True on structural child rows that are path targets, not content items.
		/// Omitted (null) on real item rows.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		[System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
		public bool? NavigationOnly { get; set; }

		/// <summary>
		/// The target publication name, stamped on publication rows only (null on
		/// item rows, where it is omitted).
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		[System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
		public string Publication { get; set; }

		/// <summary>
		/// Whether this item row may be edited.
		/// </summary>
		public bool CanWrite { get; set; }
	}
}
