/*
 * Builds the two OAuth discovery documents and the Bearer challenge header value, taking every URL
 * from one OAuthEndpoints so they agree with each other. The authorization server document
 * advertises the code response type with S256 PKCE only, and the protected resource document
 * points clients back to the issuer.
 */
using Newtonsoft.Json.Linq;

namespace Ixrovik.Mcp.OAuth
{
	public static class OAuthMetadataBuilder
	{
		public static JObject AuthorizationServer( OAuthEndpoints endpoints, bool cimdEnabled, bool dcrEnabled )
		{
			JObject metadata = new JObject
			{
				["issuer"] = endpoints.Issuer,
				["authorization_endpoint"] = endpoints.AuthorizationEndpoint,
				["token_endpoint"] = endpoints.TokenEndpoint,
				["revocation_endpoint"] = endpoints.RevocationEndpoint,
				["scopes_supported"] = new JArray( McpScopes.All ),
				["response_types_supported"] = new JArray( "code" ),
				["response_modes_supported"] = new JArray( "query" ),
				["grant_types_supported"] = new JArray( "authorization_code", "refresh_token" ),
				["code_challenge_methods_supported"] = new JArray( "S256" ),
				["token_endpoint_auth_methods_supported"] = new JArray( "none", "client_secret_post", "client_secret_basic" ),
				["revocation_endpoint_auth_methods_supported"] = new JArray( "none", "client_secret_post", "client_secret_basic" ),
				["authorization_response_iss_parameter_supported"] = true,
				["client_id_metadata_document_supported"] = cimdEnabled
			};

			// client_id_metadata_document_supported is always present with the flag's value, but
			// registration_endpoint appears only when registration is enabled.
			if( dcrEnabled )
				metadata[ "registration_endpoint" ] = endpoints.RegistrationEndpoint;

			return metadata;
		}

		public static JObject ProtectedResource( OAuthEndpoints endpoints )
		{
			return new JObject
			{
				["resource"] = endpoints.Resource,
				["authorization_servers"] = new JArray( endpoints.Issuer ),
				["scopes_supported"] = new JArray( McpScopes.All ),
				["bearer_methods_supported"] = new JArray( "header" ),
				["resource_name"] = "Ixrovik"
			};
		}

		/// <summary>
		/// An empty scope falls back to every scope, space-separated, and error is added only when
		/// non-empty. Example: error invalid_token gives resource_metadata, scope and error
		/// parameters in that order.
		/// </summary>
		public static string BearerChallenge( OAuthEndpoints endpoints, string error, string scope )
		{
			string challenge = "Bearer resource_metadata=\"" + endpoints.ProtectedResourceMetadataUrl + "\"";

			challenge += ", scope=\"" + ( string.IsNullOrEmpty( scope ) ? string.Join( " ", McpScopes.All ) : scope ) + "\"";

			if( !string.IsNullOrEmpty( error ) )
				challenge += ", error=\"" + error + "\"";

			return challenge;
		}
	}
}
