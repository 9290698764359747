/*
 * Builds this instance's cluster settings from configuration. Each helper tries
 * HostSettings.GetSetting first, then ConfigurationManager.AppSettings, then a default, and an
 * unusable value falls back to its default instead of throwing. A missing host instance name or
 * internal base URL does not fail the build. Instead it produces a generated identity or leaves
 * remote routing disabled, with the reason added to ConfigurationWarnings for callers to report.
 */
using System;
using System.Collections.Generic;
using Ixrovik.Hosting;

namespace Ixrovik.Cluster
{
    public sealed class ClusterOptions
    {
        public string InstanceId { get; set; }
        public string InstanceType { get; set; }
        public string InternalBaseUrl { get; set; }
        public TimeSpan InstanceHeartbeatInterval { get; set; }
        public TimeSpan InstanceHeartbeatTtl { get; set; }
        public TimeSpan SessionHeartbeatTtl { get; set; }
        public TimeSpan RoutingCacheTtl { get; set; }
        public TimeSpan InstanceCacheTtl { get; set; }
        public int OrderedRouteWorkerCount { get; set; }
        public int OrderedRouteQueueCapacity { get; set; }
        public bool IsInstanceNameConfigured { get; set; }
        public bool IsInternalBaseUrlConfigured { get; set; }
        public IReadOnlyList<string> ConfigurationWarnings { get; set; } = new List<string>();
        /// <summary>
        /// FromConfiguration always sets a non-empty id, since it generates a fallback, so this is
        /// false only for objects built some other way.
        /// </summary>
        public bool IsConfigured => !string.IsNullOrWhiteSpace(InstanceId);

        public static ClusterOptions FromConfiguration()
        {
            // Read first because the heartbeat TTL defaults to three times this interval, for
            // example 5 seconds giving 15.
            var heartbeatInterval = GetTimeSpanSetting(
                "Ixrovik.InstanceHeartbeatIntervalSeconds",
                TimeSpan.FromSeconds(5));
            var instanceName = (HostSettings.Current.InstanceName ?? string.Empty).Trim();
            var internalBaseUrl = NormalizeBaseUrl(GetStringSetting("Ixrovik.InternalBaseUrl", null));
            var hasInstanceName = !string.IsNullOrWhiteSpace(instanceName);
            var hasInternalBaseUrl = !string.IsNullOrWhiteSpace(internalBaseUrl);
            // The fallback id is derived from the machine and application directory, so it stays
            // the same across restarts of the same deployment.
            var instanceId = hasInstanceName ? instanceName : CreateFallbackInstanceId();
            var warnings = new List<string>();
            if (!hasInstanceName)
            {
                warnings.Add("The host instance name is missing; using a generated local identity.");
            }
            if (!hasInternalBaseUrl)
            {
                warnings.Add("Ixrovik.InternalBaseUrl is missing; remote cluster routing to this instance is disabled.");
            }

            return new ClusterOptions
            {
                InstanceId = instanceId,
                InstanceType = GetStringSetting("Ixrovik.InstanceType", "cm"),
                InternalBaseUrl = internalBaseUrl,
                InstanceHeartbeatInterval = heartbeatInterval,
                InstanceHeartbeatTtl = GetTimeSpanSetting("Ixrovik.InstanceHeartbeatTtlSeconds", TimeSpan.FromTicks(heartbeatInterval.Ticks * 3)),
                SessionHeartbeatTtl = GetTimeSpanSetting("Ixrovik.SessionHeartbeatTtlSeconds", TimeSpan.FromSeconds(45)),
                RoutingCacheTtl = GetTimeSpanSetting("Ixrovik.RoutingCacheTtlSeconds", TimeSpan.FromSeconds(2)),
                InstanceCacheTtl = GetTimeSpanSetting("Ixrovik.InstanceCacheTtlSeconds", TimeSpan.FromSeconds(5)),
                OrderedRouteWorkerCount = GetIntSetting("Ixrovik.OrderedRouteWorkerCount", 4, 1, 32),
                OrderedRouteQueueCapacity = GetIntSetting("Ixrovik.OrderedRouteQueueCapacity", 10000, 100, 100000),
                IsInstanceNameConfigured = hasInstanceName,
                IsInternalBaseUrlConfigured = hasInternalBaseUrl,
                ConfigurationWarnings = warnings
            };
        }

        /// <summary>
        /// Whitespace-only values count as missing in both sources, and a returned value is
        /// trimmed.
        /// </summary>
        private static string GetStringSetting(string name, string fallback)
        {
            var value = HostSettings.GetSetting(name);
            if (string.IsNullOrWhiteSpace(value))
            {
                value = System.Configuration.ConfigurationManager.AppSettings[name];
            }
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
            return fallback;
        }

        private static TimeSpan GetTimeSpanSetting(string name, TimeSpan fallback)
        {
            var value = HostSettings.GetSetting(name);
            if (string.IsNullOrWhiteSpace(value))
            {
                value = System.Configuration.ConfigurationManager.AppSettings[name];
            }
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }

            double seconds;
            // Parses using the current culture. Zero, negative or unparsable values return the
            // fallback, while "0.5" gives 500 milliseconds.
            if (double.TryParse(value, out seconds) && seconds > 0)
            {
                return TimeSpan.FromSeconds(seconds);
            }

            return fallback;
        }

        private static int GetIntSetting(string name, int fallback, int minimum, int maximum)
        {
            var value = HostSettings.GetSetting(name);
            if (string.IsNullOrWhiteSpace(value))
            {
                value = System.Configuration.ConfigurationManager.AppSettings[name];
            }
            int result;
            // A null or empty value also fails int.TryParse and takes the fallback.
            if (!int.TryParse(value, out result) || result < minimum || result > maximum)
            {
                return fallback;
            }
            return result;
        }

        private static string NormalizeBaseUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            // Trailing slashes are removed so later path joins do not produce a double slash.
            return value.Trim().TrimEnd('/');
        }

        /// <summary>
        /// Produces "unconfigured-", the machine name, "-" and 12 hex characters, all lowercased.
        /// Hashing the base directory keeps two applications on the same machine distinct.
        /// </summary>
        private static string CreateFallbackInstanceId()
        {
            var machine = string.IsNullOrWhiteSpace(Environment.MachineName) ? "unknown" : Environment.MachineName.Trim();
            var applicationHash = ComputeHash(AppDomain.CurrentDomain.BaseDirectory ?? string.Empty);
            return ("unconfigured-" + machine + "-" + applicationHash).ToLowerInvariant();
        }

        private static string ComputeHash(string value)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty));
                var builder = new System.Text.StringBuilder(12);
                // Each byte adds two hex characters, so the loop stops after six bytes, giving 12
                // characters.
                for (var i = 0; i < bytes.Length && builder.Length < 12; i++)
                {
                    builder.Append(bytes[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }
    }
}
