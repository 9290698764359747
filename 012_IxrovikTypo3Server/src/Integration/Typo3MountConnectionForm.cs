using System.Collections.Generic;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Typo3.Server.Mounts;

namespace Ixrovik.Typo3.Server.Integration;

/// <summary>
/// The connection form's reading: the request an admin entered, with the key left blank where
/// the stored settings already hold one, validated before anything is connected.
/// </summary>
internal static class Typo3MountConnectionForm
{
    /// <summary>
    /// The candidate (its key resolved against <paramref name="current"/> where the form left it
    /// blank) together with its problems; a candidate is present exactly when the problems are
    /// empty. <paramref name="current"/> null is the create case: every field is the form's own.
    /// </summary>
    public static (Typo3MountSettings? Candidate, IReadOnlyList<MountSettingsProblem> Problems) Read(
        MountIdentity mount, Typo3MountConnectionRequest request, Typo3MountSettings? current)
    {
        ArgumentNullException.ThrowIfNull(mount);
        ArgumentNullException.ThrowIfNull(request);
        var problems = new List<MountSettingsProblem>();
        var stored = current?.Connection;
        var baseUrl = (request.BaseUrl ?? "").Trim().TrimEnd('/');
        var keyId = (request.KeyId ?? "").Trim();
        var installation = (request.Installation ?? "").Trim();
        // With no key entered, the stored key is kept only when the address, the key id and the
        // installation are unchanged.
        var sameAsStored = stored is not null
            && string.Equals(baseUrl, stored.BaseUrl.Trim().TrimEnd('/'), StringComparison.Ordinal)
            && string.Equals(keyId, stored.KeyId, StringComparison.Ordinal)
            && string.Equals(installation, stored.Installation.Trim(), StringComparison.OrdinalIgnoreCase);
        var connection = new Typo3ConnectionSettings
        {
            BaseUrl = baseUrl,
            KeyId = keyId,
            Key = !string.IsNullOrEmpty(request.Key)
                ? request.Key.Trim()
                : sameAsStored ? stored!.Key : "",
            Installation = installation,
            Workspace = request.Workspace ?? stored?.Workspace ?? 0,
            RequestsPerSecond = request.RequestsPerSecond ?? stored?.RequestsPerSecond ?? 20,
            ReviewUser = request.ReviewUser?.Trim() ?? stored?.ReviewUser ?? ""
        };
        problems.AddRange(connection.Validate(""));
        // On an edit where an identifying field changed, the generic missing-key message is
        // replaced so the admin knows why the key must be re-entered.
        if (stored is not null && !sameAsStored)
            for (var i = 0; i < problems.Count; i++)
                if (problems[i].Code == "KeyMissing")
                    problems[i] = problems[i] with
                    {
                        Message = "Enter the connector key's secret again: the address, the key id or the installation changed."
                    };
        // Any problem means no candidate, which keeps the rule that a candidate comes back exactly
        // when the problems list is empty.
        if (problems.Count > 0) return (null, problems);
        // Without a name entered, the mount is named after the installation's host.
        var name = string.IsNullOrWhiteSpace(request.Name) ? connection.BaseUri.Host : request.Name.Trim();
        // The existing binding is carried over; a create passes null.
        return (new Typo3MountSettings(mount, name, connection, current?.Bound), Array.Empty<MountSettingsProblem>());
    }
}
