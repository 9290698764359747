using Microsoft.Extensions.Configuration;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Server.ContentMounts;

namespace Ixrovik.Magnolia.Server.Mounts;

/// <summary>
/// Parses Magnolia mount settings out of <c>Ixrovik:Magnolia:Mounts</c>. The shared
/// configured-Mounts reader owns the section/key traversal, identity validation, Connection
/// carrier binding, and duplicate check; this class supplies Magnolia's Connection meaning
/// (GraphQL base/path/token) and its public-address normalization (required URI or
/// <c>platform-service-provided</c>, which drafts may carry but enablement rejects). Magnolia has
/// no remote-injected setup and no questionnaire asset, so neither is wired (invariant 17).
/// </summary>
internal static class MagnoliaMountConfiguration
{
    /// <summary>
    /// The configuration path for Magnolia mounts:
    /// <c>Ixrovik:Magnolia:Mounts:&lt;mount-key&gt;:{Name?, Connection, PublicBaseUrl?}</c>.
    /// </summary>
    public const string SectionName = "Ixrovik:Magnolia:Mounts";

    /// <summary>
    /// Returns every configured mount, with problems collected by the shared reader rather than
    /// thrown one by one. The callback bodies are static lambdas, so they cannot capture instance
    /// state.
    /// </summary>
    public static IReadOnlyList<MagnoliaMountSettings> Read(IConfiguration configuration)
    {
        return MountConfigurationReader.Read<MagnoliaConnectionSettings, MagnoliaMountSettings>(
            configuration, SectionName, MagnoliaMountProvider.LifecycleTexts.CmsName,
            // Magnolia's Connection is its GraphQL connection; "no connection configured" says so in
            // Magnolia's own words (parity with its route and menu surfaces).
            (connection, path) => connection.Validate(path),
            static (child, path, connection, problems) =>
            {
                // Read per mount before the settings factory runs, so a bad PublicBaseUrl is
                // reported together with the other problems for the same pass.
                var publicBase = MagnoliaPublicAddress.Read(child["PublicBaseUrl"], path + "PublicBaseUrl", problems);
                // The settled label: the operator's Name, else the vendor label + host. Resolved
                // once, deterministically, over the bound values (not the live configuration) — a
                // rebound/restart cannot change it. The service identity stays the key.
                return () => new MagnoliaMountSettings(
                        MountIdentity.Of("magnolia", child.Key),
                        MountConfigurationReader.NameOf(child, connection.BaseUri),
                        connection, publicBase, connection.NamedInstallation);
            },
            static (mounts, problems) =>
            {
                // One installation is one mount — two mounts naming the same named installation
                // would double-sync and thrash a single webhook token. Rejected, in all
                // environments (invariant 17: a precondition, never enforced where only prod has it).
                foreach (var group in mounts.GroupBy(static mount => mount.Connection.NamedInstallation)
                             .Where(static group => group.Key is not null && group.Count() > 1))
                {
                    // The first mount in configuration order keeps the installation, and the
                    // problem is reported against the second one. For example, mounts "a" and "b"
                    // on installation X produce a problem at
                    // Ixrovik:Magnolia:Mounts:b:Installation. Mounts with a null installation
                    // never group together, so any number of them can coexist.
                    problems.Add(new MountSettingsProblem(
                        "RemoteServedElsewhere",
                        SectionName + ":" + group.Skip(1).First().Mount.Key.Value + ":Installation",
                        $"remote-served-elsewhere: installation {group.Key} is already served by Magnolia mount " +
                        $"'{group.First().Mount.Key.Value}'; one installation is one mount (remove the other mount, or " +
                        "connect another installation)."));
                }
            });
    }
}
