using Ixrovik.Integrations.Kit;

namespace Ixrovik.Umbraco;

/// <summary>
/// The connection values of one Umbraco mount: the site's address, the API user's client
/// credentials, the Delivery API key and the request rate. Bound from configuration or decoded
/// from a stored mount, then checked by <see cref="Validate"/> before a client is built.
/// </summary>
public sealed class UmbracoConnectionSettings
{
    /// <summary>The oldest Umbraco release Ixrovik works with.</summary>
    public static Version MinimumUmbracoVersion { get; } = new(17, 7, 1);

    /// <summary>The address of the Umbraco site, <c>http</c> or <c>https</c>.</summary>
    public string BaseUrl { get; set; } = "";

    /// <summary>The client id of the Umbraco API user.</summary>
    public string ClientId { get; set; } = "";

    /// <summary>The client secret of the Umbraco API user.</summary>
    public string ClientSecret { get; set; } = "";

    /// <summary>The Delivery API key, or empty when the Delivery API is public.</summary>
    public string? DeliveryApiKey { get; set; } = "";

    /// <summary>The most requests sent to Umbraco per second.</summary>
    public int RequestsPerSecond { get; set; } = 20;

    /// <summary>The site's address; valid once <see cref="Validate"/> found no problem with it.</summary>
    public Uri BaseUri => new(BaseUrl.Trim(), UriKind.Absolute);

    /// <summary>
    /// Every problem of these values, each under <paramref name="prefix"/> followed by the value's
    /// name. The secret itself never appears in a message.
    /// </summary>
    public IReadOnlyList<MountSettingsProblem> Validate(string prefix)
    {
        var problems = new List<MountSettingsProblem>();
        if (!Uri.TryCreate(BaseUrl?.Trim(), UriKind.Absolute, out var address)
            || (address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps))
            problems.Add(new MountSettingsProblem("BaseUrlInvalid", prefix + "BaseUrl",
                "The Umbraco site's address must be an absolute http or https URL."));
        if (string.IsNullOrWhiteSpace(ClientId))
            problems.Add(new MountSettingsProblem("ClientIdMissing", prefix + "ClientId",
                "Enter the client id of the Umbraco API user."));
        if (string.IsNullOrWhiteSpace(ClientSecret))
            problems.Add(new MountSettingsProblem("ClientSecretMissing", prefix + "ClientSecret",
                "Enter the client secret of the Umbraco API user."));
        if (RequestsPerSecond <= 0)
            problems.Add(new MountSettingsProblem("RequestsPerSecondInvalid", prefix + "RequestsPerSecond",
                "RequestsPerSecond must be a whole number above 0."));
        return problems;
    }
}
