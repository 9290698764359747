/*
 * Keeps two process-wide, concurrently accessible registries: installed module keys with their
 * versions, and a set of service-account user names. Both compare names case-insensitively after
 * trimming, and registering an existing name overwrites the entry rather than duplicating it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Modules
{
    public static class ModuleRegistry
    {
        private static readonly ConcurrentDictionary<string, string> Modules =
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static void Register(string key, string version = null)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentException("A module key is required.", nameof(key));
            // A null version is stored as an empty string, and re-registering a key replaces its
            // version.
            Modules[key.Trim()] = version ?? string.Empty;
        }

        public static List<string> GetInstalledModules()
        {
            // Returns a sorted snapshot list of the keys; versions are not included.
            return Modules.Keys.OrderBy(x => x, StringComparer.Ordinal).ToList();
        }


        /// <summary>
        /// Used as a set: only the keys matter, and the byte value stored is always 0.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> ServiceAccounts =
            new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Registers a machine (service) account by user name.
        /// </summary>
        public static void RegisterServiceAccount(string userName)
        {
            if (string.IsNullOrWhiteSpace(userName))
                throw new ArgumentException("A user name is required.", nameof(userName));
            ServiceAccounts[userName.Trim()] = 0;
        }

        public static bool IsServiceAccount(string userName)
        {
            return userName != null && ServiceAccounts.ContainsKey(userName.Trim());
        }

        public static int ServiceAccountCount => ServiceAccounts.Count;

    }
}
