using Microsoft.Extensions.Configuration;

using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Storage;
using Ixrovik.Umbraco.Contracts;

namespace Ixrovik.Umbraco.Server.Mounts;

/// <summary>
/// The Umbraco mount configuration section: each child is a mount keyed by its store id, with its connection
/// values and its own settings. Invalid values are reported as problems with their configuration path.
/// </summary>
internal static class UmbracoMountConfiguration
{
    /// <summary>The root of the Umbraco mount configuration: the Ixrovik:Umbraco:Mounts section of the host
    /// configuration, each child keyed by its store id.</summary>
    public const string SectionName = "Ixrovik:Umbraco:Mounts";

    /// <summary>
    /// How the configured mounts read: the connection values first, then a display name, the attribution, the
    /// default media folder, the public base and the installation the mount is bound to.
    /// </summary>
    public static IReadOnlyList<UmbracoMountSettings> Read(IConfiguration configuration)
        => MountConfigurationReader.Read<UmbracoConnectionSettings, UmbracoMountSettings>(
            configuration, SectionName, UmbracoMountProvider.LifecycleTexts.CmsName,
            (connection, path) => connection.Validate(path),
            static (child, path, connection, problems) =>
            {
                // An absent or blank Attribution leaves the default, ServiceCredential.
                UmbracoAttribution attribution = UmbracoAttribution.ServiceCredential;
                var rawAttribution = child["Attribution"];
                if (!string.IsNullOrWhiteSpace(rawAttribution))
                {
                    // Unlike stored rows, configuration accepts any letter case, and numeric
                    // values are rejected explicitly so "1" cannot select a member by number.
                    if (!Enum.TryParse(rawAttribution, ignoreCase: true, out attribution) || !Enum.IsDefined(attribution) ||
                        int.TryParse(rawAttribution, out _))
                    {
                        problems.Add(new MountSettingsProblem("AttributionInvalid", path + "Attribution",
                            "Attribution is 'ServiceCredential' (the API user, with Ixrovik grants) or 'LinkedPerson' (each person's own Umbraco account)."));
                    }
                }

                Guid? folder = null;
                var rawFolder = child["DefaultMediaFolder"];
                if (!string.IsNullOrWhiteSpace(rawFolder))
                {
                    // An empty GUID is reported as invalid rather than treated as no folder.
                    if (Guid.TryParse(rawFolder, out var parsed) && parsed != Guid.Empty)
                    {
                        folder = parsed;
                    }
                    else
                    {
                        problems.Add(new MountSettingsProblem("DefaultMediaFolderInvalid", path + "DefaultMediaFolder",
                            "The default media folder is the key (a GUID) of a media folder."));
                    }
                }

                var publicBase = UmbracoPublicAddress.Read(child["PublicBaseUrl"], path + "PublicBaseUrl", problems);

                Guid? installation = null;
                var rawInstallation = child["Installation"];
                if (!string.IsNullOrWhiteSpace(rawInstallation))
                {
                    // Installation follows the same rule: a blank value means unbound, and an
                    // empty GUID is an error.
                    if (Guid.TryParse(rawInstallation, out var parsed) && parsed != Guid.Empty)
                    {
                        installation = parsed;
                    }
                    else
                    {
                        problems.Add(new MountSettingsProblem("InstallationInvalid", path + "Installation",
                            "The installation is the identity (a GUID) the site's Ixrovik.Umbraco package states in its status (installation)."));
                    }
                }

                // The settings are built lazily, presumably only once the reader has found no
                // problems, since attribution and connection may be invalid here.
                return () =>
                {
                    var identity = MountIdentity.Of("umbraco", child.Key);
                    var name = MountConfigurationReader.NameOf(child, connection.BaseUri);
                    // Without an installation the configured mount carries no binding at all,
                    // whereas a stored row with only an address decodes to an unbound binding.
                    var binding = installation is { } key ? MountInstallationBinding.Of(key, connection.BaseUri) : null;
                    return new UmbracoMountSettings(identity, name, connection, attribution, folder, publicBase, binding);
                };
            });
}
