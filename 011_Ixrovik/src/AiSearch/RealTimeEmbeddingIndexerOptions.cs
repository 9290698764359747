/*
 * Turns raw setting strings into bounded options for the real-time embedding indexer. A fresh
 * instance starts from the Default constants, and Parse overwrites a field only when its raw
 * string parses, clamping the value into that setting's Min/Max range. The derived MaxInFlight
 * sizes the pipeline's in-flight limit from the two concurrency settings; with defaults it is 1 +
 * 2 * 2 = 5.
 */
using System;

namespace Ixrovik.AiSearch
{
    public sealed class RealTimeEmbeddingIndexerOptions
    {
        public const string EnabledSettingName = "Ixrovik.RealTimeEmbeddings.Enabled";
        public const string MaxParallelismSettingName = "Ixrovik.RealTimeEmbeddings.MaxParallelism";
        public const string QuietPeriodSecondsSettingName = "Ixrovik.RealTimeEmbeddings.QuietPeriodSeconds";
        public const string MaxConcurrentRequestsSettingName = "Ixrovik.RealTimeEmbeddings.MaxConcurrentRequests";
        public const bool DefaultEnabled = true;
        public const int DefaultMaxParallelism = 1;
        public const int MinMaxParallelism = 1;
        public const int MaxMaxParallelism = 32;
        public const int DefaultQuietPeriodSeconds = 60;
        public const int MinQuietPeriodSeconds = 5;
        public const int MaxQuietPeriodSeconds = 3600;
        public const int DefaultPollIntervalSeconds = 15;
        public const int DefaultMaxConcurrentRequests = 2;
        public const int MinMaxConcurrentRequests = 1;
        public const int MaxMaxConcurrentRequests = 16;

        /// <summary>
        /// Setters are private, so Parse is the only place these values change after construction.
        /// </summary>
        public bool Enabled { get; private set; } = DefaultEnabled;
        public int MaxParallelism { get; private set; } = DefaultMaxParallelism;
        public int MaxConcurrentRequests { get; private set; } = DefaultMaxConcurrentRequests;
        public TimeSpan QuietPeriod { get; private set; } = TimeSpan.FromSeconds(DefaultQuietPeriodSeconds);
        /// <summary>
        /// PollInterval has no setting name and Parse never touches it, so it always stays at 15
        /// seconds.
        /// </summary>
        public TimeSpan PollInterval { get; private set; } = TimeSpan.FromSeconds(DefaultPollIntervalSeconds);

        /// <summary>
        /// Upper bound on items the pipeline may hold in-flight at once, proportioned to
        /// its two stages: two items buffered per running embedding request plus
        /// <see cref="MaxParallelism"/> items headroom to keep the index thread fed.
        /// </summary>
        public int MaxInFlight => MaxParallelism + (2 * MaxConcurrentRequests);

        /// <summary>
        /// Each access builds a new instance, so callers never share or mutate a common default
        /// object.
        /// </summary>
        public static RealTimeEmbeddingIndexerOptions Default => new RealTimeEmbeddingIndexerOptions();

        /// <summary>
        /// A null, blank or unparseable string leaves that field at its default. Out-of-range
        /// numbers are clamped, not rejected: "0" for max parallelism gives 1, and "7200"
        /// quiet-period seconds gives 3600. The optional fourth argument lets older callers omit
        /// concurrent requests.
        /// </summary>
        public static RealTimeEmbeddingIndexerOptions Parse(
            string enabledRaw,
            string maxParallelismRaw,
            string quietPeriodSecondsRaw,
            string maxConcurrentRequestsRaw = null)
        {
            var options = new RealTimeEmbeddingIndexerOptions();

            // bool.TryParse accepts "true" or "false" in any letter case; anything else, such as
            // "1" or "yes", keeps Enabled at true.
            if (bool.TryParse(enabledRaw?.Trim(), out var enabled))
            {
                options.Enabled = enabled;
            }

            if (TryParseInt(maxParallelismRaw, out var maxParallelism))
            {
                options.MaxParallelism = Clamp(maxParallelism, MinMaxParallelism, MaxMaxParallelism);
            }

            if (TryParseInt(quietPeriodSecondsRaw, out var quietPeriodSeconds))
            {
                options.QuietPeriod = TimeSpan.FromSeconds(
                    Clamp(quietPeriodSeconds, MinQuietPeriodSeconds, MaxQuietPeriodSeconds));
            }

            if (TryParseInt(maxConcurrentRequestsRaw, out var maxConcurrentRequests))
            {
                options.MaxConcurrentRequests = Clamp(maxConcurrentRequests, MinMaxConcurrentRequests, MaxMaxConcurrentRequests);
            }

            return options;
        }

        private static bool TryParseInt(string raw, out int value)
        {
            // Invariant culture with the Integer style accepts an optional sign and surrounding
            // whitespace but rejects thousands separators and decimals, so "2.5" keeps the
            // default.
            return int.TryParse(raw?.Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Returns min when value is below it, max when above, else value; callers always pass min
        /// no greater than max.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }

            if (value > max)
            {
                return max;
            }

            return value;
        }
    }
}
