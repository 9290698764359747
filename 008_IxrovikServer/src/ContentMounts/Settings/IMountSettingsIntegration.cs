/*
 * Configures, decodes and describes TSettings for one provider: Decode turns a stored
 * ContentMountRow into settings, Describe turns settings into facts, and LinkScopeOf has the same
 * shape as the scope functions IContentMountRows accepts.
 */
using Ixrovik.Server.ContentMounts.Storage;

namespace Ixrovik.Server.ContentMounts.Settings;

/// <summary>How a provider's mount settings are configured, decoded and described.</summary>
public interface IMountSettingsIntegration<TSettings> where TSettings : class
{
    string Provider { get; }

    string CmsName { get; }

    Task<IReadOnlyList<ConfiguredMount<TSettings>>> ConfiguredAsync(CancellationToken cancellationToken);

    TSettings Decode(ContentMountRow row);

    MountSettingsFacts Describe(TSettings settings);

    Func<ContentMountRow, string> LinkScopeOf { get; }

    string AdministratorScopeOf(MountSettingsTarget<TSettings> mount);
}
