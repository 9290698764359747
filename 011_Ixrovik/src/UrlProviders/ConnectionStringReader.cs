/*
 * Lists the host's connection strings whose names start with a given prefix, each tagged with the
 * origin "connection-string". It also holds a process-wide environment prefix and a helper that
 * turns an environment-style suffix into a name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.UrlProviders
{
    public class ConnectionStringConfigEntry
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Origin { get; set; }
        public string ConfigurationKey { get; set; }
    }

    public static class ConnectionStringConfigReader
    {
        /// <summary>
        /// Read and written through Volatile, so a value set on one thread is seen by others
        /// without a lock.
        /// </summary>
        private static string _hostEnvironmentPrefix;

        public static string HostEnvironmentPrefix
        {
            get => System.Threading.Volatile.Read(ref _hostEnvironmentPrefix);
            set => System.Threading.Volatile.Write(ref _hostEnvironmentPrefix, value);
        }

        public static IEnumerable<ConnectionStringConfigEntry> ReadWithHostEnvironment(
            string connectionStringPrefix,
            params string[] environmentNames)
        {
            var prefix = HostEnvironmentPrefix;
            // Gives an empty array when the prefix is empty or no names are given; prefix "APP_"
            // with names ["DB"] gives ["APP_DB"].
            var prefixedNames = string.IsNullOrEmpty(prefix) || environmentNames == null
                ? Array.Empty<string>()
                : environmentNames.Select(name => prefix + name).ToArray();
            return Read(connectionStringPrefix, prefixedNames);
        }

        /// <summary>
        /// Returns null for a null suffix. Returns the suffix unchanged when the prefix is null or
        /// does not end in "_"; otherwise underscores become hyphens, so "IXR_" with "my_db" gives
        /// "my-db".
        /// </summary>
        public static string NameFromEnvironment(string environmentPrefix, string suffix)
        {
            if (suffix == null)
                return null;

            if (environmentPrefix == null || !environmentPrefix.EndsWith("_", StringComparison.Ordinal))
                return suffix;

            return suffix.Replace('_', '-');
        }

        /// <summary>
        /// Lazy: the catalog is read only when the result is enumerated. It yields nothing when
        /// HostSettings.Current does not implement IHostConnectionStringCatalog. The prefix match
        /// ignores case, and Name and ConfigurationKey both hold the catalog key.
        /// </summary>
        public static IEnumerable<ConnectionStringConfigEntry> Read(
            string connectionStringPrefix,
            string[] environmentPrefixes)
        {
            // Connection strings come from the host's registered catalog; without one there is nothing to report.
            if (!(Hosting.HostSettings.Current is Hosting.IHostConnectionStringCatalog catalog))
                yield break;

            foreach (var pair in catalog.GetConnectionStrings())
            {
                if (pair.Key != null && pair.Key.StartsWith(connectionStringPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    yield return new ConnectionStringConfigEntry
                    {
                        Name = pair.Key,
                        Value = pair.Value,
                        Origin = "connection-string",
                        ConfigurationKey = pair.Key
                    };
                }
            }
        }
    }
}
