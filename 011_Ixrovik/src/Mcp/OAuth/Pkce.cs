/*
 * Checks PKCE S256 values. A challenge must be exactly 43 unreserved characters, the length of a
 * 32-byte SHA-256 digest in unpadded base64url, and a verifier must be 43 to 128. Verify hashes
 * the ASCII verifier and compares the result with the challenge.
 */
using System.Linq;
using Ixrovik.Security;

namespace Ixrovik.Mcp.OAuth
{
	public static class Pkce
	{
		public static bool IsValidChallenge( string challenge )
		{
			if( string.IsNullOrEmpty( challenge ) || challenge.Length != 43 )
				return false;

			return challenge.All( IsUnreserved );
		}

		public static bool IsValidVerifier( string verifier )
		{
			if( string.IsNullOrEmpty( verifier ) || verifier.Length < 43 || verifier.Length > 128 )
				return false;

			return verifier.All( IsUnreserved );
		}

		/// <summary>
		/// Malformed input gives false rather than an exception.
		/// </summary>
		public static bool Verify( string verifier, string challenge )
		{
			if( !IsValidVerifier( verifier ) || !IsValidChallenge( challenge ) )
				return false;

			using( var sha = System.Security.Cryptography.SHA256.Create() )
			{
				string computed = SignedTokenHelper.Base64UrlEncode( sha.ComputeHash( System.Text.Encoding.ASCII.GetBytes( verifier ) ) );

				return SignedTokenHelper.ConstantTimeEquals( computed, challenge );
			}
		}

		/// <summary>
		/// Unlike Verify, this does not check the verifier's form; a null verifier throws from
		/// GetBytes.
		/// </summary>
		public static string ComputeChallenge( string verifier )
		{
			using( var sha = System.Security.Cryptography.SHA256.Create() )
			{
				return SignedTokenHelper.Base64UrlEncode( sha.ComputeHash( System.Text.Encoding.ASCII.GetBytes( verifier ) ) );
			}
		}

		/// <summary>
		/// ASCII only: accented letters and other non-ASCII characters fail.
		/// </summary>
		private static bool IsUnreserved( char value )
		{
			return value >= 'A' && value <= 'Z' ||
				value >= 'a' && value <= 'z' ||
				value >= '0' && value <= '9' ||
				value == '-' || value == '.' || value == '_' || value == '~';
		}
	}
}
