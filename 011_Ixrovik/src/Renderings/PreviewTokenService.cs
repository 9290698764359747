using System;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Web;
using Ixrovik.Hosting;

namespace Ixrovik.Renderings;

/// <summary>
/// Mints and validates sealed preview tokens. Without a configured secret no
/// token is minted and every token is refused.
/// </summary>
public static class PreviewTokenService
{
    /// <summary>The header the browser carries the token in.</summary>
    public const string HeaderName = "X-Ixrovik-Preview-Token";

    /// <summary>Where the verified token of the current request is kept.</summary>
    public const string ContextItemKey = "ixrovik.previewToken";

    /// <summary>
    /// The setting that switches on a process-lifetime random secret, for a
    /// development instance without a configured one.
    /// </summary>
    public const string EphemeralSecretSettingName = "Ixrovik.DynamicRenderings.EphemeralPreviewSecret";

    /// <summary>The secret of the seal: at least 32 characters of text.</summary>
    public const string SecretEnvironmentVariable = "IXROVIK_PREVIEW_TOKEN_SECRET";

    /// <summary>A preview token's lifetime: fifteen minutes.</summary>
    public static readonly System.TimeSpan Lifetime = System.TimeSpan.FromMinutes(15);

    /// <summary>
    /// The secret from the environment variable, or, where the setting allows
    /// it, the process-lifetime secret. Null when neither is available.
    /// </summary>
    public static byte[]? Secret()
    {
        var fromEnvironment = System.Environment.GetEnvironmentVariable(SecretEnvironmentVariable);
        // The secret is trimmed before use, so white space around the variable does not change the
        // seal; under 32 characters it is ignored entirely.
        if (!string.IsNullOrWhiteSpace(fromEnvironment) && fromEnvironment!.Trim().Length >= 32)
            return System.Text.Encoding.UTF8.GetBytes(fromEnvironment.Trim());
        // Tokens sealed with the ephemeral secret stop verifying when the process restarts, and on
        // any other process.
        if (!Ixrovik.Hosting.HostSettings.GetBoolSetting(EphemeralSecretSettingName, false)) return null;
        return EphemeralSecret.Value;
    }

    /// <summary>The verified payload of a valid, unexpired token, else null.</summary>
    public static PreviewTokenPayload? Validate(string? token)
    {
        var secret = Secret();
        return secret is null ? null : PreviewTokenCodec.Decode(token, secret, System.DateTime.UtcNow);
    }

    /// <summary>
    /// The verified token kept on the current request, if any; null outside a
    /// request.
    /// </summary>
    public static PreviewTokenPayload? Current => HttpContext.Current?.Items[ContextItemKey] as PreviewTokenPayload;

    /// <summary>Stamps the expiry and seals the payload; null with an error where that fails.</summary>
    public static string? Mint(PreviewTokenPayload payload, out string? error)
    {
        error = null;
        if (Secret() is not { } secret)
        {
            error = "The sealed preview is not configured (IXROVIK_PREVIEW_TOKEN_SECRET, at least 32 characters).";
            return null;
        }
        payload.Exp = System.DateTimeOffset.UtcNow.Add(Lifetime).ToUnixTimeSeconds();
        // Only InvalidOperationException, from a field or token that is too long, becomes an
        // error; argument exceptions propagate.
        try { return PreviewTokenCodec.Encode(payload, secret); }
        catch (InvalidOperationException exception) { error = exception.Message; return null; }
    }

    /// <summary>
    /// The process-lifetime secret: 48 random bytes, generated once per process
    /// and never written anywhere.
    /// </summary>
    private static readonly System.Lazy<byte[]> EphemeralSecret = new(() =>
    {
        var bytes = new byte[48];
        using var random = RandomNumberGenerator.Create();
        random.GetBytes(bytes);
        return bytes;
    });
}
