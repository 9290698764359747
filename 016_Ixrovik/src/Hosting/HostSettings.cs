using System;
using System.IO;

namespace Ixrovik.Hosting
{
    /// <summary>
    /// The host's settings and connection strings, read through whatever <see cref="IHostSettings"/> the host installs.
    /// </summary>
    public static class HostSettings
    {
        private static IHostSettings _current = EmptyHostSettings.Instance;

        /// <summary>
        /// The host's settings; never null.
        /// </summary>
        public static IHostSettings Current
        {
            get { return _current; }
            // Assigning null restores the empty settings rather than leaving a null behind.
            set { _current = value ?? EmptyHostSettings.Instance; }
        }

        /// <summary>
        /// The setting's value, or the empty string when it is missing.
        /// </summary>
        public static string GetSetting(string name)
        {
            // Missing settings come back as the empty string, never null.
            return Current.GetSetting(name) ?? string.Empty;
        }

        /// <summary>
        /// The setting's value when present and non-empty, else <paramref name="defaultValue"/>.
        /// </summary>
        public static string GetSetting(string name, string defaultValue)
        {
            var value = Current.GetSetting(name);
            // An empty value counts as missing here, unlike the one-argument overload.
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        public static bool GetBoolSetting(string name, bool defaultValue)
        {
            return Current.GetBoolSetting(name, defaultValue);
        }

        public static int GetIntSetting(string name, int defaultValue)
        {
            return Current.GetIntSetting(name, defaultValue);
        }

        public static string GetConnectionString(string name)
        {
            // May return null; unlike GetSetting, no empty-string substitute is made.
            return Current.GetConnectionString(name);
        }

        /// <summary>
        /// Answers for a host with no configuration: no settings, no connection strings, the machine name as the
        /// instance name and an App_Data folder beside the binaries.
        /// </summary>
        private sealed class EmptyHostSettings : IHostSettings
        {
            public static readonly EmptyHostSettings Instance = new EmptyHostSettings();

            public string GetSetting(string name)
            {
                return null;
            }

            public bool GetBoolSetting(string name, bool defaultValue)
            {
                return defaultValue;
            }

            public int GetIntSetting(string name, int defaultValue)
            {
                return defaultValue;
            }

            public string GetConnectionString(string name)
            {
                return null;
            }

            public string InstanceName
            {
                get { return Environment.MachineName; }
            }

            public string DataFolder
            {
                // Resolved against the binaries' folder, not the working directory.
                get { return Path.Combine(AppContext.BaseDirectory, "App_Data"); }
            }
        }
    }
}
