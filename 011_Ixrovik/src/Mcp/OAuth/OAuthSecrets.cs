using System;
using Ixrovik.Security;

namespace Ixrovik.Mcp.OAuth
{
	/// <summary>
	/// Random, URL safe secrets and the one way hashes used to store them. A stolen database must not
	/// authorize requests, so nothing secret is ever kept in plaintext.
	/// </summary>
	public static class OAuthSecrets
	{
		/// <summary>A new random token made from 32 random bytes.</summary>
		public static string NewToken()
		{
			// The raw token goes only to the client; callers store the value of Hash instead, so a
			// lookup hashes what the client presents.
			return SignedTokenHelper.CreateRandomToken(32);
		}

		/// <summary>SHA256 of the secret; null counts as empty.</summary>
		public static byte[] Hash(string secret)
		{
			// Null and empty hash alike, so a missing secret never throws here.
			return SignedTokenHelper.Sha256(secret ?? String.Empty);
		}
	}
}
