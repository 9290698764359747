using Newtonsoft.Json;

namespace Ixrovik.Content
{
	/// <summary>The answer of an editor route whose store cannot serve the read.</summary>
	[PreserveNames]
	public sealed class StorePanelUnavailableAnswer
	{
		/// <summary>
		/// These member names form the editor's wire contract; changing them breaks editors that
		/// read the answer.
		/// </summary>
		[JsonProperty("available")]
		public bool Available { get; set; }

		[JsonProperty("store")]
		public string Store { get; set; }

		[JsonProperty("reason")]
		public string Reason { get; set; }
	}
}
