using Ixrovik.Integrations.Kit.Connectors;

namespace Ixrovik.Integrations.Kit;

/// <summary>
/// The connection values of one TYPO3 mount: the site's address, the connector key (its id and
/// secret), the installation the mount is bound to, the workspace Ixrovik edits in, the request
/// rate and the backend user reviews read as. Bound from configuration or decoded from a stored
/// mount, then checked by <see cref="Validate"/> before a client is built.
/// </summary>
public sealed class Typo3ConnectionSettings
{
    /// <summary>The address of the TYPO3 site, <c>http</c> or <c>https</c>.</summary>
    public string BaseUrl { get; set; } = "";

    /// <summary>The id of the connector key.</summary>
    public string KeyId { get; set; } = "";

    /// <summary>The connector key's secret, unpadded base64url.</summary>
    public string Key { get; set; } = "";

    /// <summary>The installation id the connector names, or empty when the mount is not bound to one.</summary>
    public string Installation { get; set; } = "";

    /// <summary>The uid of the TYPO3 workspace Ixrovik edits in; 0 is live and is never served.</summary>
    public long Workspace { get; set; }

    /// <summary>The most requests sent to the connector per second.</summary>
    public int RequestsPerSecond { get; set; } = 20;

    /// <summary>The backend user a review guest reads as, or empty when reviews are not served.</summary>
    public string ReviewUser { get; set; } = "";

    /// <summary>The site's address; valid once <see cref="Validate"/> found no problem with it.</summary>
    public Uri BaseUri => new(BaseUrl.Trim(), UriKind.Absolute);

    /// <summary>The installation the connection names, or null when it names none (or none readable).</summary>
    public Guid? NamedInstallation =>
        Guid.TryParse(Installation?.Trim(), out var installation) && installation != Guid.Empty ? installation : null;

    /// <summary>
    /// Every problem of these values, each under <paramref name="prefix"/> followed by the value's
    /// name. The secret itself never appears in a message.
    /// </summary>
    public IReadOnlyList<MountSettingsProblem> Validate(string prefix)
    {
        var problems = new List<MountSettingsProblem>();
        // Only an absolute http or https address serves: the connector is reached under it.
        if (!Uri.TryCreate(BaseUrl?.Trim(), UriKind.Absolute, out var address)
            || (address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps))
            problems.Add(new MountSettingsProblem("BaseUrlInvalid", prefix + "BaseUrl",
                "The TYPO3 site's address must be an absolute http or https URL."));
        if (string.IsNullOrWhiteSpace(KeyId))
            problems.Add(new MountSettingsProblem("KeyIdMissing", prefix + "KeyId",
                "Enter the id of the connector key (typo3 ixrovik:key)."));
        if (string.IsNullOrWhiteSpace(Key))
            problems.Add(new MountSettingsProblem("KeyMissing", prefix + "Key",
                "Enter the connector key's secret."));
        else if (RequestSigner.DecodeSecret(Key) is null)
            problems.Add(new MountSettingsProblem("KeyInvalid", prefix + "Key",
                "The connector key's secret is not an unpadded base64url key of at least 32 bytes."));
        // A blank installation leaves the mount unbound; anything written must be an installation id.
        if (!string.IsNullOrWhiteSpace(Installation) && NamedInstallation is null)
            problems.Add(new MountSettingsProblem("InstallationInvalid", prefix + "Installation",
                "The installation must be the id the connector names (typo3 ixrovik:installation)."));
        // Ixrovik edits TYPO3 inside one workspace, never live.
        if (Workspace <= 0)
            problems.Add(new MountSettingsProblem("WorkspaceInvalid", prefix + "Workspace",
                "Name the uid of the TYPO3 workspace Ixrovik edits in; Ixrovik never edits live (workspace 0)."));
        if (RequestsPerSecond <= 0)
            problems.Add(new MountSettingsProblem("RequestsPerSecondInvalid", prefix + "RequestsPerSecond",
                "RequestsPerSecond must be a whole number above 0."));
        return problems;
    }
}
