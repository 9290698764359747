using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Magnolia.Server.Mounts;

namespace Ixrovik.Magnolia.Server.Integration;

/// <summary>
/// The body's validation, kept pure so it can be tested directly. A <c>null</c> settings with non-empty
/// problems is a refusal; an empty <c>key</c> reuses the current settings' secret when the address, the key
/// id and the installation are unchanged.
/// </summary>
internal static class MagnoliaMountConnectionForm
{
    public static (MagnoliaMountSettings? Settings, IReadOnlyList<MountSettingsProblem> Problems) Read(
        MountIdentity mount, MagnoliaMountConnectionRequest request, MagnoliaMountSettings? current)
    {
        ArgumentNullException.ThrowIfNull(mount);
        ArgumentNullException.ThrowIfNull(request);

        var problems = new List<MountSettingsProblem>();
        MagnoliaConnectionSettings? reused = current?.Connection;
        string baseUrl = (request.BaseUrl ?? "").Trim().TrimEnd('/');
        string keyId = (request.KeyId ?? "").Trim();
        string installation = (request.Installation ?? "").Trim();
        // The stored secret belongs only to the same address, key id and installation.
        bool sameKey = reused is not null
            && string.Equals(baseUrl, reused.BaseUrl.Trim().TrimEnd('/'), StringComparison.Ordinal)
            && string.Equals(keyId, reused.KeyId, StringComparison.Ordinal)
            && string.Equals(installation, reused.Installation.Trim(), StringComparison.OrdinalIgnoreCase);
        var candidate = new MagnoliaConnectionSettings
        {
            BaseUrl = baseUrl,
            KeyId = keyId,
            // An omitted or empty `key` reuses the stored secret when the rest of the form names the same key.
            Key = !string.IsNullOrEmpty(request.Key) ? request.Key.Trim() : sameKey ? reused!.Key : "",
            Installation = installation,
            RequestsPerSecond = request.RequestsPerSecond ?? reused?.RequestsPerSecond ?? 20,
            ReviewUser = request.ReviewUser?.Trim() ?? reused?.ReviewUser ?? "",
        };

        // The empty prefix makes the problem paths name the form fields directly.
        problems.AddRange(candidate.Validate(""));
        // When the address, key id or installation changed, a missing key gets a message asking
        // for the secret again, not a bare "missing".
        if (reused is not null && !sameKey)
        {
            for (int i = 0; i < problems.Count; i++)
            {
                if (problems[i].Code == "KeyMissing")
                {
                    problems[i] = problems[i] with
                    {
                        Message =
                            "Enter the connector key's secret again: the address, the key id or the installation changed."
                    };
                }
            }
        }

        // This is read even when the connection already has problems, so one answer lists every
        // problem.
        Uri publicBase = MagnoliaPublicAddress.Read(request.PublicBaseUrl, "PublicBaseUrl", problems);
        if (problems.Count > 0)
        {
            return (null, problems);
        }

        string name = string.IsNullOrWhiteSpace(request.Name) ? candidate.BaseUri.Host : request.Name.Trim();
        // The current binding is carried over; connecting tests against it before pinning a new
        // one.
        return (new MagnoliaMountSettings(mount, name, candidate, publicBase, current?.Bound), Array.Empty<MountSettingsProblem>());
    }
}
