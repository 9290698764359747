using System;
using System.Globalization;
using Ixrovik.Security;

namespace Ixrovik.Mcp.OAuth
{
	/// <summary>
	/// Signed, short-lived request ticket for the OAuth consent form.
	///
	/// The ticket is bound to the request, the user and a per-request cookie value, so a ticket
	/// read out of the URL cannot be validated without that cookie value.
	/// </summary>
	public static class OAuthConsentToken
	{
		/// <summary>
		/// Expiry is carried in the token itself and covered by the signature, so a ticket past ten
		/// minutes fails even with the right cookie.
		/// </summary>
		public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes( 10 );

		public static string Create( string secret, Guid requestId, string userName, string cookieValue, DateTime nowUtc )
		{
			// nowUtc must be a UTC DateTime; the DateTimeOffset constructor gives a Local or
			// Unspecified value the machine's offset.
			string expires = new DateTimeOffset( nowUtc.Add( Lifetime ) )
				.ToUnixTimeSeconds()
				.ToString( CultureInfo.InvariantCulture );

			return expires + "." + SignedTokenHelper.ComputeSignature( Payload( requestId, userName, cookieValue, expires ), secret );
		}

		public static bool Validate( string secret, string token, Guid requestId, string userName, string cookieValue, DateTime nowUtc )
		{
			if( string.IsNullOrEmpty( secret ) || string.IsNullOrEmpty( token ) ||
				string.IsNullOrEmpty( cookieValue ) || string.IsNullOrEmpty( userName ) )
			{
				return false;
			}

			int dot = token.IndexOf( '.' );

			if( dot <= 0 )
				return false;

			string expires = token.Substring( 0, dot );

			// NumberStyles.None rejects signs, spaces and separators, so the signed expiry string
			// is exactly the digits as issued.
			if( !long.TryParse( expires, NumberStyles.None, CultureInfo.InvariantCulture, out long unix ) )
				return false;

			if( DateTimeOffset.FromUnixTimeSeconds( unix ).UtcDateTime <= nowUtc )
				return false;

			string expected = SignedTokenHelper.ComputeSignature( Payload( requestId, userName, cookieValue, expires ), secret );

			return SignedTokenHelper.ConstantTimeEquals( expected, token.Substring( dot + 1 ) );
		}

		private static string Payload( Guid requestId, string userName, string cookieValue, string expires )
		{
			// The user name is lower-cased so a ticket validates regardless of name casing;
			// requestId uses the "N" format, 32 hex digits with no dashes.
			return "consent|" + requestId.ToString( "N" ) + "|" + ( userName ?? string.Empty ).ToLowerInvariant() + "|" + cookieValue + "|" + expires;
		}
	}
}
