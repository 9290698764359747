using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Ixrovik.Content;
using Ixrovik.Content.Editor;
using Ixrovik.Sites;

namespace Ixrovik.Server.Host;

/// <summary>
/// HostCore's site composition: the <c>Sites</c> config read as plain
/// descriptors — name, database, root path, start item, language and the
/// optional host discriminators. Pure presentation data for the site catalog.
/// </summary>
/// <remarks>
/// HOST DEVIATION: kernel-platform thinning.
/// </remarks>
public static class HostCoreSites
{
    /// <summary>
    /// The always-present default site: the fixed "website" root with the
    /// "en" language.
    /// </summary>
    public static IEnumerable<SiteDescriptor> Defaults()
    {
        // Descriptor name and "name" attribute are both "website"; it is emitted ahead of the
        // configured sites, and a configured site named "website" is not filtered out.
        yield return new SiteDescriptor(
            "website",
            new Dictionary<string, string?>
            {
                ["name"] = "website",
                ["language"] = "en",
            });
    }

    /// <summary>
    /// One descriptor per <c>Sites</c> child under
    /// <paramref name="configuration"/>: <c>Name</c> and <c>RootPath</c> are
    /// required, <c>Database</c> defaults to "master", <c>StartItem</c> to empty
    /// and <c>Language</c> to "en"; <c>HostName</c>, <c>TargetHostName</c>,
    /// <c>Scheme</c> and <c>Port</c> pass through when set. Children missing
    /// a name or root path are skipped.
    /// </summary>
    public static IEnumerable<SiteDescriptor> FromConfiguration(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        foreach (IConfigurationSection site in configuration.GetSection("Sites").GetChildren())
        {
            string? name = site["Name"];
            string? rootPath = site["RootPath"];
            // Whitespace-only values count as missing, so such a child is skipped silently and not
            // reported as an error.
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(rootPath))
            {
                continue;
            }

            // Only a missing key falls back to "master"; an empty string is kept. Example: no
            // Database key gives database = content = "master".
            string database = site["Database"] ?? "master";
            // The content database follows the site's database.
            var attributes = new Dictionary<string, string?>
            {
                ["name"] = name,
                ["database"] = database,
                ["content"] = database,
                ["virtualFolder"] = "/",
                ["physicalFolder"] = "/",
                ["rootPath"] = rootPath,
                ["startItem"] = site["StartItem"] ?? string.Empty,
                ["language"] = site["Language"] ?? "en",
            };
            // Optional discriminators pass through when configured; empty means absent.
            if (site["HostName"] is { Length: > 0 } hostName)
            {
                // Optional keys are added only when non-empty, so an empty string in config leaves
                // the attribute absent and does not set it to "".
                attributes["hostName"] = hostName;
            }

            if (site["TargetHostName"] is { Length: > 0 } targetHostName)
            {
                attributes["targetHostName"] = targetHostName;
            }

            if (site["Scheme"] is { Length: > 0 } scheme)
            {
                attributes["scheme"] = scheme;
            }

            if (site["Port"] is { Length: > 0 } port)
            {
                attributes["port"] = port;
            }

            yield return new SiteDescriptor(name, attributes);
        }
    }
}
