using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Mcp.OAuth
{
	/// <summary>How a redirect URI is judged.</summary>
	public static class RedirectUriMatcher
	{
		/// <summary>https, or http on a loopback host (native clients). Fragments are rejected.</summary>
		public static bool IsAcceptableRedirectUri(string value)
		{
			Uri uri;
			// TryCreate also rejects relative values, so only an absolute URI over 2048 characters
			// or blank input is refused before parsing.
			if (String.IsNullOrWhiteSpace(value) || value.Length > 2048 || !Uri.TryCreate(value, UriKind.Absolute, out uri))
			{
				return false;
			}
			// A fragment is refused because the authorization response cannot carry one back.
			if (!String.IsNullOrEmpty(uri.Fragment))
			{
				return false;
			}
			if (uri.Scheme == Uri.UriSchemeHttps)
			{
				return true;
			}
			// Plain http is allowed only toward the user's own machine, where the traffic never
			// leaves the host.
			return uri.Scheme == Uri.UriSchemeHttp && IsLoopbackHost(uri.Host);
		}

		/// <summary>
		/// True when the redirect_uri presented on the authorize request is one the document (or the
		/// registration) listed. Loopback http redirects match on any port: a native client starts
		/// a fresh random listener for every login.
		/// </summary>
		public static bool Matches(IEnumerable<string> registered, string presented)
		{
			// A presented value that would not be acceptable for registration never matches, even
			// if a registered entry equals it exactly.
			if (!IsAcceptableRedirectUri(presented)) return false;
			var presentedUri = new Uri(presented);

			foreach (string registeredUri in registered ?? Enumerable.Empty<string>())
			{
				// The exact ordinal match comes first, so https entries only ever match byte for
				// byte.
				if (String.Equals(registeredUri, presented, StringComparison.Ordinal)) return true;

				Uri known;
				if (!Uri.TryCreate(registeredUri, UriKind.Absolute, out known)) continue;
				// The any-port relaxation applies only when both sides are http; an https
				// registration never widens.
				if (known.Scheme != Uri.UriSchemeHttp || presentedUri.Scheme != Uri.UriSchemeHttp) continue;
				if (!IsLoopbackHost(known.Host)) continue;
				if (!String.Equals(known.Host, presentedUri.Host, StringComparison.OrdinalIgnoreCase)) continue;
				if (!String.Equals(known.AbsolutePath, presentedUri.AbsolutePath, StringComparison.Ordinal)) continue;
				if (!String.Equals(known.Query, presentedUri.Query, StringComparison.Ordinal)) continue;
				return true; // Same loopback host, path and query, any port.
			}
			return false;
		}

		/// <summary>localhost, 127.0.0.0/8 and ::1.</summary>
		public static bool IsLoopbackHost(string host)
		{
			if (String.IsNullOrEmpty(host)) return false;
			// Uri.Host keeps the brackets around an IPv6 literal, so they are stripped before
			// parsing.
			string bare = host.Trim('[', ']');
			if (String.Equals(bare, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
			System.Net.IPAddress address;
			return System.Net.IPAddress.TryParse(bare, out address) && System.Net.IPAddress.IsLoopback(address);
		}
	}

	/// <summary>
	/// Addresses a client metadata document may not be fetched from: unspecified, loopback, private,
	/// link local, multicast and reserved ranges, including IPv4 addresses carried inside IPv6 ones.
	/// </summary>
	public static class CimdAddressPolicy
	{
		public static bool IsBlocked(IPAddress address)
		{
			// An address that cannot be read is treated as blocked rather than allowed.
			if (address == null) return true;

			if (address.AddressFamily == AddressFamily.InterNetworkV6)
			{
				if (address.IsIPv4MappedToIPv6) return IsBlocked(address.MapToIPv4());
				if (address.Equals(IPAddress.IPv6Any) || address.Equals(IPAddress.IPv6None) || IPAddress.IsLoopback(address)
					|| address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6Multicast)
				{
					return true;
				}

				byte[] v6 = address.GetAddressBytes();
				if ((v6[0] & 0xFE) == 0xFC) return true; // fc00::/7, unique local.
				// The first 12 bytes all zero also covers :: and ::1 if the checks above miss
				// them.
				if (v6.Take(12).All(x => x == 0)) return true; // IPv4 compatible.
				if (v6[0] == 0x20 && v6[1] == 0x02)
				{
					// A 6to4 address embeds the IPv4 target in bytes 2 to 5, so 2002:0a00:0001::
					// is judged as 10.0.0.1.
					return IsBlocked(new IPAddress(new[] { v6[2], v6[3], v6[4], v6[5] })); // 6to4.
				}
				// 64:ff9b::/96, NAT64.
				return v6[0] == 0x00 && v6[1] == 0x64 && v6[2] == 0xFF && v6[3] == 0x9B
					&& IsBlocked(new IPAddress(new[] { v6[12], v6[13], v6[14], v6[15] }));
			}

			// Anything that is neither IPv4 nor IPv6 is blocked.
			if (address.AddressFamily != AddressFamily.InterNetwork) return true;

			byte[] v4 = address.GetAddressBytes();
			if (v4[0] == 0) return true;
			if (v4[0] == 10) return true;
			if (v4[0] == 127) return true;
			if (v4[0] == 100 && v4[1] >= 64 && v4[1] <= 127) return true;
			if (v4[0] == 169 && v4[1] == 254) return true;
			if (v4[0] == 172 && v4[1] >= 16 && v4[1] <= 31) return true;
			if (v4[0] == 192 && v4[1] == 168) return true;
			if (v4[0] == 192 && v4[1] == 0 && v4[2] == 0) return true;
			if (v4[0] == 198 && (v4[1] == 18 || v4[1] == 19)) return true;
			// 224 and above covers multicast and the reserved block up to 255.255.255.255.
			if (v4[0] >= 224) return true;
			return false;
		}
	}

	/// <summary>
	/// The validated parts of a client metadata document or a dynamic registration request.
	/// The same rules apply to both.
	/// </summary>
	public sealed class ClientMetadataValidationResult
	{
		public bool IsValid { get; set; }

		/// <summary>Why it was refused.</summary>
		public string Error { get; set; }

		/// <summary>Validated redirect_uris.</summary>
		public List<string> RedirectUris { get; set; } = new List<string>();

		/// <summary>client_name, else the fallback name, else "Unnamed client".</summary>
		public string ClientName { get; set; }
	}

	/// <summary>
	/// client_id resolution for metadata documents: a client_id that is a URL names an HTTPS document
	/// that is the client's metadata, so no registration endpoint is needed.
	/// </summary>
	public static class ClientMetadata
	{
		/// <summary>An https URL with a non-trivial path, no fragment, as the client_id form requires.</summary>
		public static bool IsMetadataDocumentClientId(string clientId)
		{
			Uri uri;
			// UserInfo is refused so a client_id cannot carry credentials in its URL.
			return !String.IsNullOrWhiteSpace(clientId)
				&& clientId.Length <= 2048
				&& Uri.TryCreate(clientId, UriKind.Absolute, out uri)
				&& uri.Scheme == Uri.UriSchemeHttps
				&& String.IsNullOrEmpty(uri.Fragment)
				&& String.IsNullOrEmpty(uri.UserInfo)
				&& uri.AbsolutePath.Length > 1; // https://host/ alone is not a metadata document.
		}

		/// <summary>
		/// Validates the JSON document a client_id URL served. client_id inside the document must equal
		/// the URL it was fetched from, exactly, or anyone could serve anyone else's identity.
		/// </summary>
		public static ClientMetadataValidationResult ValidateDocument(string clientIdUrl, JObject document)
		{
			var result = new ClientMetadataValidationResult();
			if (document == null) return Fail(result, "The client metadata document is not a JSON object.");

			// A non-string client_id becomes null and so never equals the URL.
			string documentClientId = document["client_id"]?.Type == JTokenType.String ? (string)document["client_id"] : null;
			if (!String.Equals(documentClientId, clientIdUrl, StringComparison.Ordinal))
			{
				return Fail(result, "The client_id in the metadata document does not match its URL.");
			}

			// A missing auth method defaults to "none"; any other declared value is refused.
			string authMethod = document["token_endpoint_auth_method"]?.Type == JTokenType.String ? (string)document["token_endpoint_auth_method"] : "none";
			if (!String.Equals(authMethod, "none", StringComparison.Ordinal))
			{
				return Fail(result, "Only public clients (token_endpoint_auth_method \"none\") can use a metadata document.");
			}

			return ReadRedirectsAndName(result, document, clientIdUrl);
		}

		/// <summary>Validates an RFC 7591 dynamic registration request.</summary>
		public static ClientMetadataValidationResult ValidateRegistration(JObject request)
		{
			var result = new ClientMetadataValidationResult();
			if (request == null) return Fail(result, "The registration request is not a JSON object.");

			string authMethod = request["token_endpoint_auth_method"]?.Type == JTokenType.String ? (string)request["token_endpoint_auth_method"] : "none";
			if (!String.Equals(authMethod, "none", StringComparison.Ordinal))
			{
				return Fail(result, "Only public clients (token_endpoint_auth_method \"none\") can register dynamically.");
			}

			var grantTypes = request["grant_types"] as JArray;
			// Absent grant_types is accepted; if present, every entry must be one of the two
			// strings.
			if (grantTypes != null && grantTypes.Any(g => g.Type != JTokenType.String || (((string)g) != "authorization_code" && ((string)g) != "refresh_token")))
			{
				return Fail(result, "Only the authorization_code and refresh_token grant types are supported.");
			}

			// A registration has no URL to fall back on, so an empty client_name ends as "Unnamed
			// client".
			return ReadRedirectsAndName(result, request, null);
		}

		private static ClientMetadataValidationResult ReadRedirectsAndName(ClientMetadataValidationResult result, JObject document, string fallbackName)
		{
			var rawRedirects = document["redirect_uris"] as JArray;
			// More than 20 redirect URIs is refused, as is an empty or non-array value.
			if (rawRedirects == null || rawRedirects.Count == 0 || rawRedirects.Count > 20)
			{
				return Fail(result, "redirect_uris must list between 1 and 20 URIs.");
			}

			foreach (JToken raw in rawRedirects)
			{
				// A non-string entry becomes null, which IsAcceptableRedirectUri rejects, failing
				// the whole document.
				string uri = raw.Type == JTokenType.String ? (string)raw : null;
				if (!RedirectUriMatcher.IsAcceptableRedirectUri(uri))
				{
					return Fail(result, "Every redirect URI must use https or a loopback http address.");
				}
				// On a failure midway, RedirectUris keeps the entries already added; only IsValid
				// says whether to use them.
				result.RedirectUris.Add(uri);
			}

			string name = document["client_name"]?.Type == JTokenType.String ? ((string)document["client_name"]).Trim() : null;
			if (String.IsNullOrEmpty(name)) name = fallbackName;
			// Names are trimmed, then cut to 120 characters.
			if (!String.IsNullOrEmpty(name) && name.Length > 120) name = name.Substring(0, 120);

			result.ClientName = String.IsNullOrEmpty(name) ? "Unnamed client" : name;
			result.IsValid = true;
			return result;
		}

		private static ClientMetadataValidationResult Fail(ClientMetadataValidationResult result, string error)
		{
			result.IsValid = false;
			result.Error = error;
			return result;
		}
	}
}
