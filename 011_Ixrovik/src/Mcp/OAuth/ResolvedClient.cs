using System.Collections.Generic;

namespace Ixrovik.Mcp.OAuth
{
	/// <summary>
	/// A client_id normalized from any of the three forms: statically configured, an https URL naming a
	/// Client ID Metadata Document, or a dynamically registered client.
	/// </summary>
	public sealed class ResolvedClient
	{
		/// <summary>What came in on the wire.</summary>
		public string ClientId { get; set; }

		/// <summary>Hash of the client_id.</summary>
		public byte[] ClientIdHash { get; set; }

		/// <summary>How the client was resolved; "Static" for a configured client.</summary>
		public string Kind { get; set; }

		public string Name { get; set; }
		public List<string> RedirectUris { get; set; } = new List<string>();

		/// <summary>True for a client that holds a secret.</summary>
		public bool Confidential { get; set; }

		/// <summary>The configured secret of a confidential client.</summary>
		public string Secret { get; set; }

		/// <summary>True for every client that is not statically configured.</summary>
		public bool Unverified
		{
			// Any kind other than "Static", including null, counts as unverified.
			get { return Kind != "Static"; }
		}
	}
}
