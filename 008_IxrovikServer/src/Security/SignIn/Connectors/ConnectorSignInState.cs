using System.Security.Cryptography;
using Microsoft.AspNetCore.WebUtilities;

namespace Ixrovik.Server.Security.SignIn.Connectors;

/// <summary>
/// The OAuth <c>state</c> of a connector sign-in: the attempt's id followed by random bytes, encoded
/// URL-safe.
/// </summary>
internal static class ConnectorSignInState
{
    private const int IdLength = 16;
    private const int SecretLength = 32;

    /// <summary>The id and the URL-safe value handed to the CMS: base64url of the id followed by the secret.</summary>
    internal static (Guid Id, string State) New()
    {
        Guid id = Guid.NewGuid();
        byte[] bytes = new byte[IdLength + SecretLength];
        id.TryWriteBytes(bytes);
        // Only the bytes after the id are random; the id itself is readable by anyone holding the
        // state.
        RandomNumberGenerator.Fill(bytes.AsSpan(IdLength));
        return (id, WebEncoders.Base64UrlEncode(bytes));
    }

    /// <summary>
    /// The attempt id a returned <c>state</c> names - <b>only its shape</b>. Null when the value is not one
    /// Ixrovik could have minted.
    /// </summary>
    internal static Guid? IdOf(string? state)
    {
        // Only exactly 64 URL-safe characters pass, so padded, truncated or standard base64 values
        // are turned away before decoding.
        if (string.IsNullOrEmpty(state) || state.Length != Base64UrlLength || !state.All(IsBase64Url))
            return null;

        byte[] bytes;
        try
        {
            bytes = WebEncoders.Base64UrlDecode(state);
        }
        catch (FormatException)
        {
            return null;
        }

        // The decoder can still return another length, so the byte count is checked again.
        if (bytes.Length != IdLength + SecretLength)
            return null;

        var id = new Guid(bytes.AsSpan(0, IdLength));
        // An all-zero id is never minted by Guid.NewGuid in practice, so it is treated as not
        // ours.
        return id == Guid.Empty ? null : id;
    }

    // 64 characters encode 48 bytes with no padding.
    private const int Base64UrlLength = 64;

    private static bool IsBase64Url(char c) =>
        c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_';
}
