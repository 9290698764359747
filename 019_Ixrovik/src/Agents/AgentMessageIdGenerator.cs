using System;
using System.Security.Cryptography;
using System.Text;

namespace Ixrovik.Agents
{
	/// <summary>
	/// Generates deterministic per-message IDs for agent messages from the agent ID + assistant turn index.
	/// </summary>
	internal static class AgentMessageIdGenerator
	{
		/// <summary>
		/// Builds the deterministic Guid used as the assistant's message ID for the given agent and
		/// assistant turn index.
		/// </summary>
		public static Guid GetAssistantMessageId(Guid agentId, int assistantMessageIndex)
		{
			// The seed text fixes every ID. Changing the format, or the Guid's string form,
			// changes the IDs of all existing messages.
			return CreateDeterministicGuid($"{agentId}-msg-{assistantMessageIndex}");
		}

		/// <summary>
		/// Produces a deterministic Guid from the supplied seed string by hashing it (MD5) and using
		/// the 16 hash bytes as the Guid. Identical inputs always yield an identical Guid.
		/// </summary>
		private static Guid CreateDeterministicGuid(string seed)
		{
			using (var md5 = MD5.Create())
			{
				var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(seed ?? string.Empty));
				// MD5 yields exactly 16 bytes, which is the length this Guid constructor requires.
				return new Guid(hash);
			}
		}
	}
}
