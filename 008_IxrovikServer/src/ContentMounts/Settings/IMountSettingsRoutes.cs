/*
 * Holds the provider-specific route steps: DescribeAsync answers with a string-keyed dictionary,
 * PublicConnection gives an object view of a target, and PrepareAsync turns current settings, a
 * target and a TRequest into a MountSettingsChange.
 */
using Microsoft.AspNetCore.Http;

namespace Ixrovik.Server.ContentMounts.Settings;

/// <summary>The provider-specific parts of the mount settings routes.</summary>
public interface IMountSettingsRoutes<TSettings, in TRequest>
    where TSettings : class
    where TRequest : IMountConnectionRequest
{
    Task<IReadOnlyDictionary<string, object>> DescribeAsync(HttpContext context, bool requiresSql);

    object PublicConnection(MountSettingsTarget<TSettings> target);

    Task<MountSettingsChange<TSettings>> PrepareAsync(
        HttpContext context,
        MountSettings<TSettings> settings,
        MountSettingsTarget<TSettings> target,
        TRequest request);
}
