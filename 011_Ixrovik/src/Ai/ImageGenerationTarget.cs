using Ixrovik.Utils;
using System;

namespace Ixrovik.Ai
{
	/// <summary>
	/// The item (and, for the edited item, the field) an image job writes to, held as plain
	/// coordinates so that the job re-reads the item when it runs.
	/// </summary>
	public class ImageGenerationTarget
	{
		public string StoreId { get; set; }
		public Guid ItemId { get; set; }
		public string LanguageName { get; set; }
		public int Version { get; set; }
		public Guid FieldId { get; set; }

		/// <summary>
		/// The item at these coordinates, read now; null when it is gone or not readable.
		/// </summary>
		public AgentItemRow Resolve() => ContractAgentReads.ExactItem(StoreId, ItemId, LanguageName, Version);

		public override string ToString() => $"{StoreId}:{ContentIdFormat.Braced(ItemId)} {LanguageName} v{Version}";
	}
}
