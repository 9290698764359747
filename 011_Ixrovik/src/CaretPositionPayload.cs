/*
 * Carries one session's caret presence as camelCase JSON for realtime broadcast: the field, the
 * item, an optional offset and the edited value.
 */
using Newtonsoft.Json;
using Ixrovik.Operations;
using Ixrovik.Realtime;
using System.Collections.Generic;

namespace Ixrovik
{
	/// <summary>
	/// Payload broadcast when presence updates the caret/editing focus for a session.
	/// </summary>
	[PreserveNames]
	public class CaretPositionPayload : IRealtimeIdentityFrame
	{
		[JsonProperty("sessionId")]
		public string SessionId { get; set; }

		[JsonProperty("fieldId")]
		public string FieldId { get; set; }

		[JsonProperty("item")]
		public ItemDescriptor Item { get; set; }

		[JsonProperty("offset")]
		public int? Offset { get; set; }

		[JsonProperty("value")]
		public string Value { get; set; }

		/// <summary>
		/// Always a one-element sequence holding Item's database, or null when Item is null.
		/// </summary>
		IEnumerable<string> IRealtimeIdentityFrame.FrameStores => new[] { Item?.Database };

		/// <summary>
		/// The identity frame copies every property except Value and passes Item through
		/// PersonStoreFrames.Identity.
		/// </summary>
		object IRealtimeIdentityFrame.IdentityFrame() => new CaretPositionPayload
		{
			SessionId = SessionId,
			FieldId = FieldId,
			Item = PersonStoreFrames.Identity(Item),
			Offset = Offset
		};
	}
}
