/*
 * Tests the Google access-token provider and the credential connection string. A recording token
 * endpoint captures each form body and replies with a configurable status and JSON. The provider
 * gets that endpoint, a key-file reader that ignores the path and returns a freshly generated RSA
 * key, and optionally a fixed clock. The tests verify the signed assertion, the token cache, the
 * parsing rules, and how refusals and unusable key files become GoogleCredentialException.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Analytics.Google;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixrovik.Tests.Ai;

public class GoogleCredentialTests
{
    private sealed class TokenEndpoint : HttpMessageHandler
    {
        public readonly List<string> Bodies = new();
        public HttpStatusCode Status = HttpStatusCode.OK;
        public string Answer = "{\"access_token\":\"tok-1\",\"expires_in\":3600}";

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Bodies.Add(request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken));
            return new HttpResponseMessage(Status) { Content = new StringContent(Answer) };
        }
    }

    /// <summary>
    /// Service-account key JSON built around the test's own RSA key, so the signature sent to the
    /// endpoint can be verified with that same key.
    /// </summary>
    private static string KeyFile(RSA rsa) => new JObject
    {
        ["client_email"] = "reader@example.iam.gserviceaccount.com",
        ["private_key"] = rsa.ExportPkcs8PrivateKeyPem(),
        ["token_uri"] = "https://token.example/token"
    }.ToString();

    /// <summary>
    /// Swaps - and _ back to + and /, then pads to a multiple of four. A 22-character segment gets
    /// (4 - 2) % 4 = 2 '=' characters and a 24-character one gets none.
    /// </summary>
    private static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    [Fact]
    public async Task AKeyFileCredentialSendsASignedAssertionAndCachesTheToken()
    {
        using RSA rsa = RSA.Create(2048);
        var endpoint = new TokenEndpoint();
        var provider = new GoogleAccessTokenProvider(new HttpClient(endpoint), _ => KeyFile(rsa), () => new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc));
        var credential = GoogleCredentialReference.Parse("KeyFile=/keys/ga.json");

        string first = await provider.GetAccessTokenAsync(credential, new[] { GoogleAccessTokenProvider.AnalyticsReadonlyScope }, CancellationToken.None);
        string second = await provider.GetAccessTokenAsync(credential, new[] { GoogleAccessTokenProvider.AnalyticsReadonlyScope }, CancellationToken.None);

        Assert.Equal("tok-1", first);
        Assert.Equal("tok-1", second);
        // Two calls produce one request, so the second token came from the provider's cache.
        string body = Assert.Single(endpoint.Bodies);
        string assertion = WebUtility.UrlDecode(body.Split("assertion=")[1]);
        string[] jwt = assertion.Split('.');
        // The assertion must carry a PKCS#1 SHA-256 signature over the ASCII header.payload.
        Assert.True(rsa.VerifyData(Encoding.ASCII.GetBytes(jwt[0] + "." + jwt[1]), FromBase64Url(jwt[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var claims = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(jwt[1])));
        Assert.Equal("reader@example.iam.gserviceaccount.com", (string)claims["iss"]);
        Assert.Equal("https://token.example/token", (string)claims["aud"]);
        Assert.Equal(3600, (long)claims["exp"] - (long)claims["iat"]);
    }

    [Fact]
    public void TheConnectionStringNamesAKeyFileOrTheMetadataServer()
    {
        // Keys match case-insensitively with spaces trimmed, and a key file takes precedence over
        // the metadata server when both are given.
        var keyFile = GoogleCredentialReference.Parse("keyfile = /keys/ga.json; UseMetadataServer=true");
        Assert.Equal(GoogleCredentialKind.ServiceAccountKey, keyFile.Kind);
        Assert.Equal("/keys/ga.json", keyFile.KeyFilePath);

        var metadata = GoogleCredentialReference.Parse("UseMetadataServer=True");
        Assert.Equal(GoogleCredentialKind.MetadataServer, metadata.Kind);
        Assert.Null(metadata.KeyFilePath);

        // Neither a false metadata flag nor an unknown key names a credential, so both fail.
        Assert.Throws<GoogleCredentialException>(() => GoogleCredentialReference.Parse("UseMetadataServer=false"));
        Assert.Throws<GoogleCredentialException>(() => GoogleCredentialReference.Parse("Token=abc"));
    }

    [Fact]
    public async Task ARefusedCredentialOrABrokenKeyFileIsACredentialError()
    {
        using RSA rsa = RSA.Create(2048);
        var refusing = new TokenEndpoint { Status = HttpStatusCode.BadRequest, Answer = "{\"error\":\"invalid_grant\",\"error_description\":\"Invalid JWT Signature.\"}" };
        var credential = GoogleCredentialReference.Parse("KeyFile=/keys/ga.json");

        var refused = await Assert.ThrowsAsync<GoogleCredentialException>(() =>
            new GoogleAccessTokenProvider(new HttpClient(refusing), _ => KeyFile(rsa)).GetAccessTokenAsync(credential, new string[0], CancellationToken.None));
        Assert.Contains("Invalid JWT Signature.", refused.Message);

        var endpoint = new TokenEndpoint();
        // A key file of another type is rejected before anything is posted, as the empty body list
        // shows.
        await Assert.ThrowsAsync<GoogleCredentialException>(() =>
            new GoogleAccessTokenProvider(new HttpClient(endpoint), _ => "{\"type\":\"authorized_user\"}").GetAccessTokenAsync(credential, new string[0], CancellationToken.None));
        Assert.Empty(endpoint.Bodies);
    }
}
