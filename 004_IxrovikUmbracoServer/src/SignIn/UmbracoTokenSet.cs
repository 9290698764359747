using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrovik.Umbraco.Server.SignIn;

/// <summary>
/// The tokens Umbraco issues for a linked account: an access token and the refresh token it is renewed with, together
/// with when they were issued and when the access token lapses. The set is stored as JSON and read back with
/// <see cref="TryParse"/>.
/// </summary>
internal sealed class UmbracoTokenSet
{
    /// <summary>
    /// The explicit JSON names on Stored take precedence over the camel-case policy.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public UmbracoTokenSet(string accessToken, string refreshToken, DateTimeOffset issuedAt, DateTimeOffset accessExpiresAt)
    {
        // Tokens that are empty or whitespace are rejected here, so a stored set never holds a
        // blank token.
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(refreshToken);
        AccessToken = accessToken;
        RefreshToken = refreshToken;
        IssuedAt = issuedAt;
        // An expiry at or before the issue time is pinned to the issue time, which gives a zero
        // lifetime that IsDue treats as due at once.
        AccessExpiresAt = accessExpiresAt > issuedAt ? accessExpiresAt : issuedAt;
    }

    /// <summary>The access token the Ixrovik CMS connection is called with.</summary>
    public string AccessToken { get; }

    /// <summary>The refresh token the access token is renewed with.</summary>
    public string RefreshToken { get; }

    /// <summary>When these tokens were issued.</summary>
    public DateTimeOffset IssuedAt { get; }

    /// <summary>When the access token stops being honoured; never before <see cref="IssuedAt"/>.</summary>
    public DateTimeOffset AccessExpiresAt { get; }

    /// <summary>True when the access token is spent or within a fifth of its lifetime (five to thirty seconds) of it: the mark the
    /// stored set is refreshed at, so a call never goes out on tokens about to lapse.</summary>
    public bool IsDue(DateTimeOffset now)
    {
        // For a lifetime of 100 seconds, a fifth is 20 seconds, so the set is due from 80 seconds
        // on. A 10-second life clamps to a 5-second margin, and a one-hour life clamps to 30
        // seconds.
        var life = AccessExpiresAt - IssuedAt;
        var margin = TimeSpan.FromTicks(
            Math.Clamp(life.Ticks / 5, TimeSpan.FromSeconds(5).Ticks, TimeSpan.FromSeconds(30).Ticks));
        // A zero or negative lifetime still gets the 5-second margin, so such a set is always due.
        return now >= AccessExpiresAt - margin;
    }

    /// <summary>The body shape the control plane stores the set as; one place for the write and the read.</summary>
    public string Serialize() => JsonSerializer.Serialize(new Stored(
        AccessToken,
        RefreshToken,
        IssuedAt.ToUnixTimeMilliseconds(),
        AccessExpiresAt.ToUnixTimeMilliseconds()), Json);

    /// <summary>Reads a stored set back, or <c>null</c> when the secret is absent or no longer this shape.</summary>
    public static UmbracoTokenSet? TryParse(string? secret)
    {
        // A missing or blank secret means no stored set, and reading it is not a failure.
        if (string.IsNullOrWhiteSpace(secret))
        {
            return null;
        }

        try
        {
            var stored = JsonSerializer.Deserialize<Stored>(secret, Json);
            // JSON null, or a body that lacks either token, parses to no set instead of throwing
            // from the constructor.
            if (stored is null || string.IsNullOrWhiteSpace(stored.Access) || string.IsNullOrWhiteSpace(stored.Refresh))
            {
                return null;
            }

            return new UmbracoTokenSet(
                stored.Access,
                stored.Refresh,
                DateTimeOffset.FromUnixTimeMilliseconds(stored.Issued),
                DateTimeOffset.FromUnixTimeMilliseconds(stored.Expires));
        }
        catch (Exception failure) when (failure is JsonException or ArgumentException)
        {
            return null;
        }
    }

    /// <inheritdoc/>
    public override string ToString()
        => $"Umbraco tokens issued {IssuedAt:O}, access until {AccessExpiresAt:O}";

    /// <summary>The stored body: both tokens and their times in Unix milliseconds.</summary>
    sealed record Stored(
        [property: JsonPropertyName("access")] string Access,
        [property: JsonPropertyName("refresh")] string Refresh,
        [property: JsonPropertyName("issued")] long Issued,
        [property: JsonPropertyName("expires")] long Expires);
}
