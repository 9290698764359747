/*
 * Tests for RequestSigner against one fixed request. A signature verifies only under the key and
 * the exact fields it was made over. Unreadable signature strings verify false instead of
 * throwing. A scheme that names an extra header needs ExtraLine set, and the line's value is
 * signed. DecodeSecret turns an unpadded base64 secret into a key only when it has enough bytes.
 */
using System.Text;
using Ixrovik.Integrations.Kit.Connectors;
using Xunit;

namespace Ixrovik.Tests.Kit;

public class RequestSignerTests
{
    static readonly byte[] Key = Enumerable.Range(1, 32).Select(b => (byte)b).ToArray();

    /// <summary>
    /// Each call returns a fresh request, so every `with` copy below changes exactly one field
    /// against the signed original.
    /// </summary>
    static SignedRequest Request() => new(
        new SignedRequestScheme("IXROVIK-TEST-SIG-1"), "key-1", "install-1", "https://cms.example", "POST",
        "/ixrovik/v1/items", "a=1", 1_700_000_000, "nonce-1", "editor", "", SignedRequest.JsonContentType,
        Encoding.UTF8.GetBytes("{\"title\":\"Home\"}"));

    [Fact]
    public void SignatureVerifiesUnderItsKey()
    {
        var signature = RequestSigner.Sign(Request(), Key);

        Assert.True(RequestSigner.Verify(Request(), Key, signature));
        // The same bytes in reverse order make a different key, and the signature fails under it.
        Assert.False(RequestSigner.Verify(Request(), Key.Reverse().ToArray(), signature));
    }

    /// <summary>
    /// The switch maps each name to one changed field; "timestamp" falls to the default arm and
    /// moves the time by one second.
    /// </summary>
    public static TheoryData<string> Tampers => ["path", "query", "subject", "body", "timestamp"];

    [Theory]
    [MemberData(nameof(Tampers))]
    public void TamperedRequestDoesNotVerify(string tamper)
    {
        var signature = RequestSigner.Sign(Request(), Key);
        var tampered = tamper switch
        {
            "path" => Request() with { RawPath = "/ixrovik/v1/items/other" },
            "query" => Request() with { RawQuery = "a=2" },
            "subject" => Request() with { Subject = "admin" },
            "body" => Request() with { Body = Encoding.UTF8.GetBytes("{\"title\":\"Hacked\"}") },
            _ => Request() with { Timestamp = 1_700_000_001 },
        };

        Assert.False(RequestSigner.Verify(tampered, Key, signature));
    }

    /// <summary>
    /// Null, empty, characters outside base64url, and a padded value all give false.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("not base64url!")]
    [InlineData("AAAA=")]
    public void UnreadableSignatureDoesNotVerify(string? signature)
    {
        Assert.False(RequestSigner.Verify(Request(), Key, signature));
    }

    [Fact]
    public void SchemeWithExtraLineRequiresIt()
    {
        // The second argument names an extra header, so signing now needs an ExtraLine value.
        var scheme = new SignedRequestScheme("IXROVIK-TEST-SIG-2", "X-Ixrovik-Workspace");
        var request = Request() with { Scheme = scheme };

        Assert.Throws<ArgumentException>(() => RequestSigner.Sign(request, Key));
        // The extra line is part of what is signed: a signature made over "0" fails once the line
        // is "1".
        var signature = RequestSigner.Sign(request with { ExtraLine = "0" }, Key);
        Assert.False(RequestSigner.Verify(request with { ExtraLine = "1" }, Key, signature));
    }

    [Fact]
    public void ShortSecretEncodesNoKey()
    {
        // Only the length matters here: 16 decoded bytes give null, and 32 give a 32-byte key.
        Assert.Null(RequestSigner.DecodeSecret(Convert.ToBase64String(new byte[16]).TrimEnd('=')));
        Assert.Equal(32, RequestSigner.DecodeSecret(Convert.ToBase64String(new byte[32]).TrimEnd('='))!.Length);
    }
}
