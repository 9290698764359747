using System;

namespace Ixrovik.Mcp.OAuth
{
	public sealed class OAuthEndpoints
	{
		public OAuthEndpoints( string baseUrl )
		{
			if( string.IsNullOrWhiteSpace( baseUrl ) )
				throw new ArgumentException( "A base URL is required.", "baseUrl" );

			BaseUrl = baseUrl.Trim().TrimEnd( '/' );
		}

		public string BaseUrl { get; }

		public string Issuer => BaseUrl + "/ixrovik/oauth";

		public string Resource => BaseUrl + "/ixrovik/mcp";

		public string AuthorizationEndpoint => Issuer + "/authorize";

		public string TokenEndpoint => Issuer + "/token";

		public string RegistrationEndpoint => Issuer + "/register";

		public string RevocationEndpoint => Issuer + "/revoke";

		public string ProtectedResourceMetadataUrl => Issuer + "/protected-resource";

		public bool IsOwnResource( string resource )
		{
			if( string.IsNullOrWhiteSpace( resource ) )
				return false;

			// A relative or unparsable resource never matches.
			if( !Uri.TryCreate( resource.Trim(), UriKind.Absolute, out Uri requested ) ||
				!Uri.TryCreate( Resource, UriKind.Absolute, out Uri expected ) )
			{
				return false;
			}

			// MCP SDKs may supply the MCP URL with or without a trailing slash. Trailing slashes
			// are not significant to Ixrovik's resource boundary. No query or fragment is part
			// of the canonical identifier.
			return string.Equals( requested.Scheme, expected.Scheme, StringComparison.OrdinalIgnoreCase ) &&
				string.Equals( requested.Host, expected.Host, StringComparison.OrdinalIgnoreCase ) &&
				requested.Port == expected.Port &&
				string.Equals( requested.AbsolutePath.TrimEnd( '/' ), expected.AbsolutePath.TrimEnd( '/' ), StringComparison.Ordinal ) &&
				string.IsNullOrEmpty( requested.Fragment ) &&
				string.IsNullOrEmpty( requested.Query );
		}
	}
}
