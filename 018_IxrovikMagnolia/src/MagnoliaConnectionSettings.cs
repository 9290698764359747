using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;

namespace Ixrovik.Magnolia;

/// <summary>
/// How a mount reaches its Magnolia instance's Ixrovik connector: the instance's address, the
/// connector key (its id and its secret), the installation the connector answers as, the pace of
/// requests, and the Magnolia user reviews are read as.
/// </summary>
public sealed class MagnoliaConnectionSettings
{
    /// <summary>The fewest and most requests a second a connection may be paced to.</summary>
    public const int MinRequestsPerSecond = 1;
    public const int MaxRequestsPerSecond = 1000;

    /// <summary>The Magnolia instance's address, <c>http</c> or <c>https</c>.</summary>
    public string BaseUrl { get; set; } = "";

    /// <summary>The connector key's id.</summary>
    public string KeyId { get; set; } = "";

    /// <summary>The connector key's secret, unpadded base64url.</summary>
    public string Key { get; set; } = "";

    /// <summary>The installation the connector answers as, a uuid.</summary>
    public string Installation { get; set; } = "";

    /// <summary>How many requests a second the mount sends at most.</summary>
    public int RequestsPerSecond { get; set; } = 20;

    /// <summary>The Magnolia user a review's guests read as; empty for none.</summary>
    public string ReviewUser { get; set; } = "";

    /// <summary>The instance's address as a URI; valid once <see cref="Validate"/> reports no problem.</summary>
    public Uri BaseUri => new(BaseUrl.Trim(), UriKind.Absolute);

    /// <summary>The installation <see cref="Installation"/> names, or null when it names none.</summary>
    public Guid? NamedInstallation =>
        Guid.TryParse(Installation?.Trim(), out var installation) && installation != Guid.Empty ? installation : null;

    /// <summary>
    /// Every problem of this connection, each under <paramref name="prefix"/> followed by the
    /// setting's name; empty when the connection is usable.
    /// </summary>
    public IReadOnlyList<MountSettingsProblem> Validate(string prefix)
    {
        prefix ??= "";
        var problems = new List<MountSettingsProblem>();

        if (string.IsNullOrWhiteSpace(BaseUrl))
            problems.Add(new("BaseUrlMissing", prefix + "BaseUrl", "The Magnolia instance's address is required."));
        else if (!Uri.TryCreate(BaseUrl.Trim(), UriKind.Absolute, out var address)
            || address.Scheme is not ("http" or "https")
            || !string.IsNullOrEmpty(address.Query)
            || !string.IsNullOrEmpty(address.Fragment))
            problems.Add(new("BaseUrlInvalid", prefix + "BaseUrl", "The Magnolia instance's address must be an absolute http or https address without a query."));

        if (string.IsNullOrWhiteSpace(KeyId))
            problems.Add(new("KeyIdMissing", prefix + "KeyId", "The connector key's id is required."));

        if (string.IsNullOrWhiteSpace(Key))
            problems.Add(new("KeyMissing", prefix + "Key", "The connector key's secret is required."));
        else if (RequestSigner.DecodeSecret(Key) is null)
            problems.Add(new("KeyInvalid", prefix + "Key", "The connector key's secret must be unpadded base64url of at least 32 bytes."));

        if (string.IsNullOrWhiteSpace(Installation))
            problems.Add(new("InstallationMissing", prefix + "Installation", "The installation the connector answers as is required."));
        else if (NamedInstallation is null)
            problems.Add(new("InstallationInvalid", prefix + "Installation", "The installation must be a uuid."));

        if (RequestsPerSecond is < MinRequestsPerSecond or > MaxRequestsPerSecond)
            problems.Add(new("RequestsPerSecondInvalid", prefix + "RequestsPerSecond",
                $"The requests a second must lie between {MinRequestsPerSecond} and {MaxRequestsPerSecond}."));

        return problems;
    }
}
