/*
 * Describes a message sent by a client, bound through System.Text.Json property names: a Type
 * string plus optional session, URL, page, item, field, caret offset, value and agent fields, and
 * an untyped JObject payload.
 */
using Newtonsoft.Json.Linq;
using Ixrovik.Operations;
using System.Text.Json.Serialization;

namespace Ixrovik
{
	[PreserveNames]
	public class ClientMessage
	{
		[JsonPropertyName("type")]
		public string Type { get; set; }

		[JsonPropertyName("sessionId")]
		public string SessionId { get; set; }

		[JsonPropertyName("url")]
		public string Url { get; set; }

		[JsonPropertyName("page")]
		public ItemDescriptor Page { get; set; }

		[JsonPropertyName("item")]
		public ItemDescriptor Item { get; set; }

		[JsonPropertyName("fieldId")]
		public string FieldId { get; set; }

		/// <summary>
		/// Nullable, so an absent offset stays null instead of becoming zero.
		/// </summary>
		[JsonPropertyName("offset")]
		public int? Offset { get; set; }

		[JsonPropertyName("value")]
		public string Value { get; set; }

		[JsonPropertyName("agentId")]
		public string AgentId { get; set; }

		[JsonPropertyName("payload")]
		public JObject Payload { get; set; }
	}
}
