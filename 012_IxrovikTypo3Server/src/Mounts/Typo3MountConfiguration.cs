using Microsoft.Extensions.Configuration;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Server.ContentMounts;

namespace Ixrovik.Typo3.Server.Mounts;

/// <summary>Reads the TYPO3 (third-party CMS) integration's configured mounts from <c>appsettings.json</c>
/// (ADR 0019): every child of <c>Ixrovik:Typo3:Mounts</c> is one mount, its key its stable public
/// identifier. Strict in validation, tolerant in enumeration. The reader shape and the shared
/// diagnostics live in the reusable <see cref="MountConfigurationReader"/> (the typo3+ reuse plan);
/// this declares only the TYPO3 identity and cross-mount rules.</summary>
internal static class Typo3MountConfiguration
{
    /// <summary>The configuration section holding the mounts.</summary>
    public const string SectionName = "Ixrovik:Typo3:Mounts";

    /// <summary>Reads, validates, and enumerates the configured mounts (immutable for the process).</summary>
    public static IReadOnlyList<Typo3MountSettings> Read(IConfiguration configuration) =>
        MountConfigurationReader.Read<Typo3ConnectionSettings, Typo3MountSettings>(configuration, SectionName, Typo3MountProvider.LifecycleTexts.CmsName,
            validate: static (Typo3ConnectionSettings connection, string path) => connection.Validate(path),
            read: static (child, _, connection, _) =>
                () => new Typo3MountSettings(MountIdentity.Of("typo3", child.Key),
                    MountConfigurationReader.NameOf(child, connection.BaseUri), connection,
                    connection.NamedInstallation),
            across: static (mounts, problems) =>
            {
                // Two configured mounts may not designate the same bound named installation: one
                // installation is one mount (its remote asset identities are rooted in it), so two
                // is compositional nonsense. The named per-site rule is `remote-served-elsewhere`
                // (ADR 0012, sharp edge); this is the sibling for other remote kinds.
                foreach (IGrouping<Guid?, Typo3MountSettings> group
                    in mounts.GroupBy(mount => mount.Connection.NamedInstallation))
                {
                    // Mounts with no named installation share the null group, so any number of
                    // them pass; only two or more mounts on the same installation are reported.
                    if (group.Key is not null && group.Count() > 1)
                    {
                        // The problem is put on the second mount's Installation path and names the
                        // first, so in a group of three only the second mount is pointed to.
                        problems.Add(new MountSettingsProblem("RemoteServedElsewhere",
                            $"{SectionName}:{group.Skip(1).First().Mount.Key.Value}:Installation",
                            $"remote-served-elsewhere: installation {group.Key} is already served by "
                                + $"TYPO3 mount '{group.First().Mount.Key.Value}'; one installation is one mount "
                                + "(remove the other mount, or connect another installation)."));
                    }
                }
            });
}
