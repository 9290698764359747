using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http.Features;

namespace Typo3Connector;

/// <summary>
/// The connector's admittance: the one key it holds, the installation it is, and the workspace it
/// serves. A request is admitted when its IXROVIK-T3-SIG-1 signature (HMAC-SHA256 over the canonical
/// lines) verifies, its stamp is fresh, its nonce is new and its workspace is the served one.
/// </summary>
public sealed class Signatures(string keyId, string key, string installation, long workspace)
{
    public const string DefaultKeyId = "ixrovik-local";
    /// <summary>"ixrovik-typo3-local-stand-in-key" (32 bytes) as unpadded base64url.</summary>
    public const string DefaultKey = "aXhyb3Zpay10eXBvMy1sb2NhbC1zdGFuZC1pbi1rZXk";
    public const string DefaultInstallation = "3f6c2a51-8d0e-4b7a-9c21-5e4f7a9b0d13";

    private readonly byte[] _key = Base64Url.DecodeFromChars(key.Trim());
    private readonly ConcurrentDictionary<string, long> _nonces = new(StringComparer.Ordinal);

    public string Installation { get; } = Guid.Parse(installation).ToString("D");

    public long Workspace { get; } = workspace;

    /// <summary>The refusal of a request that is not admitted, or null.</summary>
    public IResult? Refusal(HttpContext context, byte[] body)
    {
        var request = context.Request;
        string Header(string name) => request.Headers[name].ToString();
        if (Header("X-Ixrovik-KeyId") != keyId || !long.TryParse(Header("X-Ixrovik-Ts"), out var stamp))
            return Refusals.Of(401, "unauthorized");
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (Math.Abs(now - stamp) > 300)
            return Refusals.Of(401, "timestamp-skew");
        var target = context.Features.Get<IHttpRequestFeature>()!.RawTarget;
        var question = target.IndexOf('?');
        var rawPath = question < 0 ? target : target[..question];
        var rawQuery = question < 0 ? "" : target[(question + 1)..];
        var lines = new[]
        {
            "IXROVIK-T3-SIG-1", keyId, Installation, request.Scheme + "://" + request.Host.Value,
            request.Method, rawPath, rawQuery, Header("X-Ixrovik-Ts"), Header("X-Ixrovik-Nonce"),
            Header("X-Ixrovik-Subject"), Header("X-Ixrovik-Mutation"), Header("X-Ixrovik-Workspace"),
            body.Length > 0 ? "application/json" : "",
            Convert.ToHexStringLower(SHA256.HashData(body)),
        };
        var expected = HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(string.Join('\n', lines)));
        byte[] received;
        try { received = Base64Url.DecodeFromChars(Header("X-Ixrovik-Sig")); }
        catch (FormatException) { return Refusals.Of(401, "unauthorized"); }
        if (!CryptographicOperations.FixedTimeEquals(expected, received))
            return Refusals.Of(401, "unauthorized");
        // A nonce is taken once within the stamp window.
        foreach (var old in _nonces.Where(entry => now - entry.Value > 600).ToList())
            _nonces.TryRemove(old.Key, out _);
        if (!_nonces.TryAdd(Header("X-Ixrovik-Nonce"), stamp))
            return Refusals.Of(401, "nonce-replayed");
        if (Header("X-Ixrovik-Workspace") != Workspace.ToString(System.Globalization.CultureInfo.InvariantCulture))
            return Refusals.Of(409, "workspace-not-served");
        return null;
    }
}

/// <summary>A refusal as the connector states it: the name in the reply header and in the JSON body.</summary>
public static class Refusals
{
    public static IResult Of(int status, string refusal, object? detail = null, string? field = null) =>
        new Refusal(status, refusal, detail, field);

    private sealed class Refusal(int status, string refusal, object? detail, string? field) : IResult
    {
        public Task ExecuteAsync(HttpContext context)
        {
            context.Response.StatusCode = status;
            context.Response.Headers["X-Ixrovik-Refusal"] = refusal;
            return context.Response.WriteAsJsonAsync(new { refusal, field, detail }, (System.Text.Json.JsonSerializerOptions?)null, "application/json");
        }
    }
}
