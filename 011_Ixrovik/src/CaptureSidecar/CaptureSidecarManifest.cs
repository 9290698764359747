using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace Ixrovik.CaptureSidecar
{
    /// <summary>
    /// The build a worker is told to install. The editor ships with one of these in its
    /// assembly, so a site still has a pinned build to pull.
    ///
    /// Version <c>dev</c> is a development build: it is never a release, and workers are
    /// never told to update to it.
    /// </summary>
    public sealed class CaptureSidecarManifest
    {
        /// <summary>The embedded resource the shipped manifest is read from.</summary>
        public const string ResourceName = "Ixrovik.CaptureSidecar.capture-sidecar-manifest.json";

        /// <summary>What a development build reports itself as, and how the release surface knows it is off.</summary>
        public const string DevVersion = "dev";

        [JsonProperty("version")]
        public string Version { get; set; } = DevVersion;

        [JsonProperty("integrity")]
        public string Integrity { get; set; }

        [JsonProperty("tarball")]
        public string Tarball { get; set; }

        [JsonProperty("browser")]
        public CaptureBrowserManifest Browser { get; set; }

        /// <summary>Lowest sidecar version allowed to screenshot public websites.</summary>
        [JsonProperty("securityMinimum")]
        public string SecurityMinimum { get; set; }

        /// <summary>The browser's maximum age in days.</summary>
        [JsonProperty("browserMaxAgeDays")]
        public int? BrowserMaxAgeDays { get; set; }

        /// <summary>Whether this is a release build — a dev build never offers an update, whatever it holds.</summary>
        [JsonIgnore]
        public bool IsRelease =>
            !string.Equals(Version, DevVersion, StringComparison.Ordinal) &&
            CaptureSidecarVersion.TryParse(Version, out _);

        /// <summary>
        /// Lazy, so the resource is read once, on first use, and every later caller shares that one
        /// instance.
        /// </summary>
        private static readonly Lazy<CaptureSidecarManifest> ShippedManifest =
            new Lazy<CaptureSidecarManifest>(LoadShipped);

        /// <summary>The manifest this DLL shipped with. Never throws: a missing or corrupt resource is a dev build.</summary>
        public static CaptureSidecarManifest Shipped => ShippedManifest.Value;

        public static CaptureSidecarManifest Parse(string json)
        {
            // The "null" JSON literal deserializes to null, and that becomes a fresh dev manifest
            // instead.
            var manifest = JsonConvert.DeserializeObject<CaptureSidecarManifest>(json) ??
                           new CaptureSidecarManifest();
            // A blank version becomes dev, so a manifest that names none is never treated as a
            // release.
            manifest.Version = string.IsNullOrWhiteSpace(manifest.Version) ? DevVersion : manifest.Version.Trim();
            return manifest;
        }

        private static CaptureSidecarManifest LoadShipped()
        {
            try
            {
                // The resource name must match the embedded file's manifest name exactly;
                // otherwise the stream is null and the service runs as a dev build.
                using (var stream = typeof(CaptureSidecarManifest).GetTypeInfo().Assembly
                           .GetManifestResourceStream(ResourceName))
                {
                    if (stream == null)
                        return new CaptureSidecarManifest();

                    using (var reader = new StreamReader(stream))
                        return Parse(reader.ReadToEnd());
                }
            }
            catch (Exception)
            {
                // Any failure reading or parsing falls back to dev, which keeps Shipped from
                // throwing inside the Lazy initializer.
                return new CaptureSidecarManifest();
            }
        }

        /// <summary>Why a given sidecar version must not capture public websites, or null when it may.</summary>
        public string WebRefusal(string sidecarVersion)
        {
            // No refusal is given under a dev build, with no minimum set, or when the minimum does
            // not parse. Only a release with a parseable minimum gates public captures.
            if (!IsRelease || string.IsNullOrWhiteSpace(SecurityMinimum) ||
                !CaptureSidecarVersion.TryParse(SecurityMinimum, out var minimum))
                return null;

            // A version that does not parse, or is missing, is refused as well. With a minimum of
            // 2.1.0, "2.1.0-rc1" is refused and "2.1.0" is allowed.
            if (!CaptureSidecarVersion.TryParse(sidecarVersion, out var running) || running.CompareTo(minimum) < 0)
                return "Sidecar " + (sidecarVersion ?? "(unknown)") + " is below the security minimum " +
                       SecurityMinimum + " for screenshots of public websites; it updates to " + Version + ".";

            return null;
        }
    }

    /// <summary>
    /// major.minor.patch, optionally with a dash pre-release tail.
    /// </summary>
    public readonly struct CaptureSidecarVersion : IComparable<CaptureSidecarVersion>
    {
        private CaptureSidecarVersion(int major, int minor, int patch, string pre)
        {
            Major = major;
            Minor = minor;
            Patch = patch;
            Pre = pre;
        }

        public int Major { get; }
        public int Minor { get; }
        public int Patch { get; }
        public string Pre { get; }

        public static bool TryParse(string text, out CaptureSidecarVersion version)
        {
            version = default(CaptureSidecarVersion);

            if (string.IsNullOrWhiteSpace(text))
                return false;

            // A leading v and build metadata after + are ignored, so "v1.2.3+abc" parses as 1.2.3.
            var trimmed = text.Trim().TrimStart('v');
            var plus = trimmed.IndexOf('+');
            if (plus >= 0)
                trimmed = trimmed.Substring(0, plus);

            var dash = trimmed.IndexOf('-');
            var pre = dash >= 0 ? trimmed.Substring(dash + 1) : null;
            // Exactly three nonempty all-digit parts are required. "1.2" and "1.2.x" fail, and a
            // dash tail like "1.2.3-" yields no pre-release.
            var parts = (dash >= 0 ? trimmed.Substring(0, dash) : trimmed).Split('.');
            if (parts.Length != 3 ||
                !parts.All(part => part.Length > 0 && part.All(char.IsDigit)))
                return false;

            // Each part is ASCII digits, but int.Parse still throws on a part longer than int can
            // hold, which TryParse does not catch.
            version = new CaptureSidecarVersion(
                int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]),
                string.IsNullOrEmpty(pre) ? null : pre);
            return true;
        }

        public int CompareTo(CaptureSidecarVersion other)
        {
            var core = Major.CompareTo(other.Major);
            if (core == 0) core = Minor.CompareTo(other.Minor);
            if (core == 0) core = Patch.CompareTo(other.Patch);
            if (core != 0) return core;

            // A release outranks its own pre-releases.
            if (Pre == null) return other.Pre == null ? 0 : 1;
            if (other.Pre == null) return -1;
            // Pre-release tails compare ordinally as whole strings, so "rc10" sorts before "rc2".
            return string.CompareOrdinal(Pre, other.Pre);
        }
    }
}
