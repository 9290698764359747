using Microsoft.Extensions.Configuration;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Mounts;
namespace Ixrovik.Server.ContentMounts;

/// <summary>
/// Thrown when a CMS's mounts in configuration are not valid; holds every problem found.
/// </summary>
public sealed class MountConfigurationException : InvalidOperationException
{
    public MountConfigurationException(
        string cmsName,
        string sectionName,
        IReadOnlyList<MountSettingsProblem> problems)
        : base(
            $"The {cmsName} mounts in configuration ({sectionName}) are not valid: " +
            string.Join("; ", problems ?? throw new ArgumentNullException(nameof(problems))))
    {
        // This keeps the same list the message was built from, so callers can inspect each problem
        // separately.
        Problems = problems;
    }

    public IReadOnlyList<MountSettingsProblem> Problems { get; }
}

public static class MountConfigurationReader
{
    /// <summary>
    /// Reads every mount a CMS defines under its section, one child per mount.
    ///
    /// The CMS supplies the connection values it reads and the rest of the verdict; this
    /// checks the mount keys, failing with the full list of problems where any exist.
    /// </summary>
    public static IReadOnlyList<TSettings> Read<TConnection, TSettings>(
        IConfiguration configuration,
        string sectionName,
        string cmsName,
        Func<TConnection, string /*prefix*/, IEnumerable<MountSettingsProblem>> validate,
        Func<IConfigurationSection, string /*child path prefix*/, TConnection, ICollection<MountSettingsProblem>, Func<TSettings>> read,
        Action<IReadOnlyList<TSettings>, ICollection<MountSettingsProblem>>? across = null)
        where TConnection : new()
        where TSettings : class
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentException.ThrowIfNullOrWhiteSpace(sectionName);
        ArgumentNullException.ThrowIfNull(validate);
        ArgumentNullException.ThrowIfNull(read);

        var read1 = new List<TSettings>();
        var problems = new List<MountSettingsProblem>();

        // Children are ordered by key, ordinal, so the problem list and result order stay the same
        // from run to run regardless of the configuration source.
        foreach (var child in configuration.GetSection(sectionName).GetChildren()
                                           .OrderBy(child => child.Key, StringComparer.Ordinal))
        {
            // For section "Cms:Mounts" and key "main", the prefix is "Cms:Mounts:main:", and
            // problems name "Cms:Mounts:main".
            var prefix = sectionName + ":" + child.Key + ":";

            var connection = new TConnection();
            try
            {
                ConfigurationBinder.Bind(child, connection);
            }
            catch (InvalidOperationException)
            {
                // Binding throws on a value it can't convert — "abc" for RequestsPerSecond.
                // The mount's other checks are skipped.
                problems.Add(new MountSettingsProblem(
                    "ConnectionUnreadable", prefix.TrimEnd(':'),
                    "The mount's connection values could not be read (RequestsPerSecond is a number)."));
                continue;
            }

            // Problems recorded from here on belong to this mount alone.
            var before = problems.Count;

            // An invalid key is recorded, and the mount's connection is still validated, so every
            // problem is reported together.
            if (!MountKey.IsValid(child.Key))
            {
                problems.Add(new MountSettingsProblem("MountKeyInvalid", prefix.TrimEnd(':'),
                    MountKey.Describe(child.Key)));
            }

            problems.AddRange(validate(connection, prefix));

            // read is called even when earlier checks failed, so it can add its own problems. Only
            // the factory it returns is deferred.
            var hydrate = read(child, prefix, connection, problems);

            // Only a mount without problems is hydrated.
            if (problems.Count <= before)
                read1.Add(hydrate());
        }

        // Checks that need every mount of the CMS at once.
        across?.Invoke(read1, problems);

        // The exception is thrown only after every mount has been checked, so one run reports all
        // problems at once.
        if (problems.Count > 0)
        {
            throw new MountConfigurationException(cmsName, sectionName, problems);
        }

        return read1;
    }

    /// <summary>
    /// A mount's name: what its section names it, else its address's host.
    /// </summary>
    public static string NameOf(IConfigurationSection mount, Uri address)
    {
        ArgumentNullException.ThrowIfNull(mount);
        ArgumentNullException.ThrowIfNull(address);

        // A name that is missing, empty or whitespace falls back to the address's host. Any other
        // name is trimmed.
        var name = mount["Name"];
        return string.IsNullOrWhiteSpace(name) ? address.Host : name.Trim();
    }
}
