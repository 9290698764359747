using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Ixrovik.Mcp;
using Ixrovik.Mcp.OAuth;
using Ixrovik.Mcp.Server;
using Ixrovik.Security;
using Ixrovik.Tests.Host;
using Ixrovik.Users;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixrovik.Tests.McpServer;

/// <summary>
/// The MCP server of the booted host as a client meets it: switched on by an administrator, reached
/// through the OAuth flow the server advertises, then served by the handler the controller builds.
/// </summary>
[Collection("Sql")]
public sealed class McpServerTests : IClassFixture<McpServerTests.McpHost>
{
	private const string Redirect = "http://127.0.0.1:9/callback";
	private readonly McpHost _host;

	public McpServerTests(McpHost host) => _host = host;

	[Fact]
	public async Task AClientAuthorizesWithOAuthThenInitializesListsAndCallsTheReadTool()
	{
		using var client = _host.Host.Client();
		using var anonymous = await client.PostAsync("/ixrovik/mcp", Json(Request(1, "initialize", Initialize)));
		Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
		Assert.Contains("resource_metadata=", anonymous.Headers.WwwAuthenticate.ToString());

		var resource = JObject.Parse(await client.GetStringAsync("/.well-known/oauth-protected-resource/ixrovik/mcp"));
		var server = JObject.Parse(await client.GetStringAsync("/.well-known/oauth-authorization-server/ixrovik/oauth"));
		using var registered = await client.PostAsync((string)server["registration_endpoint"], Json(new JObject
		{
			["client_name"] = "probe",
			["redirect_uris"] = new JArray(Redirect),
			["token_endpoint_auth_method"] = "none",
		}));
		Assert.Equal(HttpStatusCode.Created, registered.StatusCode);
		var clientId = (string)JObject.Parse(await registered.Content.ReadAsStringAsync())["client_id"];

		// The signed-in administrator approves on the consent page.
		var verifier = SignedTokenHelper.CreateRandomToken(32);
		var challenge = SignedTokenHelper.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
		var consent = await _host.Admin.GetStringAsync((string)server["authorization_endpoint"]
			+ "?response_type=code&client_id=" + clientId + "&redirect_uri=" + Uri.EscapeDataString(Redirect)
			+ "&code_challenge=" + challenge + "&code_challenge_method=S256&scope=ixrovik%3Aread&state=s1&resource="
			+ Uri.EscapeDataString((string)resource["resource"]));
		using var decided = await _host.Admin.PostAsync("/ixrovik/oauth/authorize/decision", new FormUrlEncodedContent(new Dictionary<string, string>
		{
			["request_id"] = Field(consent, "request_id"),
			["consent_token"] = Field(consent, "consent_token"),
			["decision"] = "approve",
			["scope"] = "ixrovik:read",
		}));
		Assert.Equal(HttpStatusCode.Redirect, decided.StatusCode);
		var code = Regex.Match(decided.Headers.Location!.Query, "[?&]code=([^&]+)").Groups[1].Value;

		using var issued = await client.PostAsync((string)server["token_endpoint"], new FormUrlEncodedContent(new Dictionary<string, string>
		{
			["grant_type"] = "authorization_code",
			["code"] = code,
			["redirect_uri"] = Redirect,
			["client_id"] = clientId,
			["code_verifier"] = verifier,
		}));
		var token = JObject.Parse(await issued.Content.ReadAsStringAsync());
		Assert.Equal("ixrovik:read", (string)token["scope"]);

		// The licence server of this machine refuses, so the endpoint withholds the AI surface.
		client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)token["access_token"]);
		using var refused = await client.PostAsync("/ixrovik/mcp", Json(Request(1, "initialize", Initialize)));
		Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
		Assert.Contains("not licensed", await refused.Content.ReadAsStringAsync());

		// Past that gate the controller hands the token's principal to the protocol handler.
		var services = _host.Host.Services;
		var settings = services.GetRequiredService<McpAccessSettingsProvider>().Get();
		var endpoints = new OAuthEndpoints(client.BaseAddress!.GetLeftPart(UriPartial.Authority));
		var auth = await services.GetRequiredService<McpBearerAuthenticator>().AuthenticateAsync("Bearer " + token["access_token"], endpoints, settings);
		Assert.NotNull(auth.Principal);
		var person = McpResourceProvider.PersonOf(auth.Principal.UserName);
		var handler = new IxrovikMcpServerHandler(auth.Principal, person, settings, services.GetRequiredService<McpToolBridge>(),
			services.GetRequiredService<McpAgentTools>(), services.GetRequiredService<McpResourceProvider>());
		async Task<JObject> Send(JObject message)
		{
			using var scope = new ActingSubjectOverrideScope(person);
			var answer = await McpProtocolHandler.HandleAsync(new McpHttpRequest { Body = message.ToString(), PublicOrigin = endpoints.BaseUrl }, handler);
			return JObject.Parse(answer.Body);
		}

		var initialized = await Send(Request(1, "initialize", Initialize));
		Assert.Equal("Ixrovik", (string)initialized.SelectToken("result.serverInfo.name"));
		var listed = await Send(Request(2, "tools/list", new JObject()));
		var tool = Assert.Single((JArray)listed.SelectToken("result.tools")!);
		Assert.Equal("get-languages-and-versions", (string)tool["name"]);
		var called = await Send(Request(3, "tools/call", new JObject
		{
			["name"] = "get-languages-and-versions",
			["arguments"] = new JObject { ["coordinateVersion"] = 1, ["items"] = new JArray(new JObject { ["store"] = "none", ["itemId"] = Guid.NewGuid().ToString() }) },
		}));
		// The tool ran as the granting administrator and found nothing under an unknown store.
		Assert.Equal("No accessible items or versions found", (string)called.SelectToken("result.content[0].text"));
	}

	[Fact]
	public async Task TheTokenEndpointAnswersACookielessClientWithItsOwnOAuthError()
	{
		using var client = _host.Host.Client();
		using var answer = await client.PostAsync("/ixrovik/oauth/token", new FormUrlEncodedContent(new Dictionary<string, string>
		{
			["grant_type"] = "authorization_code",
			["code"] = "no-such-code",
			["redirect_uri"] = Redirect,
			["client_id"] = "no-such-client",
			["code_verifier"] = SignedTokenHelper.CreateRandomToken(32),
		}));

		// Not the editor's anti-forgery refusal: the OAuth server itself judges the request.
		Assert.Equal(HttpStatusCode.Unauthorized, answer.StatusCode);
		Assert.Equal("invalid_client", (string)JObject.Parse(await answer.Content.ReadAsStringAsync())["error"]);
	}

	private static readonly JObject Initialize = new()
	{
		["protocolVersion"] = "2025-06-18",
		["capabilities"] = new JObject(),
		["clientInfo"] = new JObject { ["name"] = "probe", ["version"] = "1" },
	};

	private static JObject Request(int id, string method, JObject parameters)
		=> new() { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters.DeepClone() };

	private static StringContent Json(JToken body) => new(body.ToString(), Encoding.UTF8, "application/json");

	private static string Field(string page, string name)
		=> WebUtility.HtmlDecode(Regex.Match(page, "name=\"" + name + "\" value=\"([^\"]+)\"").Groups[1].Value);

	/// <summary>
	/// The booted host with the signing secret given as the README gives it, and an administrator
	/// who has created one read tool and switched the MCP server on with it.
	/// </summary>
	public sealed class McpHost : IAsyncLifetime
	{
		private const string SecretVariable = "ConnectionStrings__ixrovik.mcp.signingsecret";
		private const string AdminPassword = "Boot-Admin-Pass-1";
		private string? _previousSecret;

		public HostBootTests.BootedHost Host { get; } = new();

		public HttpClient Admin { get; private set; } = null!;

		public async Task InitializeAsync()
		{
			_previousSecret = Environment.GetEnvironmentVariable(SecretVariable);
			Environment.SetEnvironmentVariable(SecretVariable, "mcp-test-signing-secret-0123456789");
			await Host.InitializeAsync();

			var cookies = new CookieContainer();
			var baseAddress = Host.Client().BaseAddress!;
			Admin = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = cookies }) { BaseAddress = baseAddress };
			await PostFormAsync("/ixrovik/auth/login", new() { ["UserName"] = "Admin", ["Password"] = AdminPassword });
			await PostFormAsync("/ixrovik/auth/change-password", new()
			{
				["CurrentPassword"] = AdminPassword,
				["NewPassword"] = AdminPassword + "-changed",
				["ConfirmPassword"] = AdminPassword + "-changed",
			});

			await Admin.GetAsync("/ixrovik/status");
			var csrf = cookies.GetCookies(baseAddress).Single(cookie => cookie.Name.StartsWith("XSRF-TOKEN", StringComparison.Ordinal)).Value;
			Admin.DefaultRequestHeaders.Add("X-Ixrovik-Request", "fetch");
			Admin.DefaultRequestHeaders.Add("X-Ixrovik-CSRF-Token", csrf);
			var toolId = Guid.NewGuid().ToString();
			using var created = await Admin.PostAsync("/ixrovik/agent-settings/createtool", Json(new JObject
			{
				["Id"] = toolId,
				["Key"] = "get-languages-and-versions",
				["FunctionName"] = "get-languages-and-versions",
				["TemplateId"] = Guid.NewGuid().ToString(),
				["ExpectedAbsent"] = true,
				["MutationId"] = Guid.NewGuid().ToString(),
			}));
			created.EnsureSuccessStatusCode();
			using var switchedOn = await Admin.PostAsync("/ixrovik/mcp-access/settings", Json(new JObject
			{
				["enabled"] = true,
				["toolSelectionIds"] = new JArray(toolId),
				["readOnlyToolSelectionIds"] = new JArray(toolId),
			}));
			switchedOn.EnsureSuccessStatusCode();
		}

		public async Task DisposeAsync()
		{
			Admin?.Dispose();
			await Host.DisposeAsync();
			Environment.SetEnvironmentVariable(SecretVariable, _previousSecret);
		}

		private async Task PostFormAsync(string path, Dictionary<string, string> fields)
		{
			fields["__RequestVerificationToken"] = Field(await Admin.GetStringAsync(path), "__RequestVerificationToken");
			using var answer = await Admin.PostAsync(path, new FormUrlEncodedContent(fields));
			Assert.Equal(HttpStatusCode.Redirect, answer.StatusCode);
		}
	}
}
