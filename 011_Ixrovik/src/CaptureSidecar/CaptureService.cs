using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace Ixrovik.CaptureSidecar
{
    /// <summary>
    /// The capture service of one host: its options, the run-as cookie signer, the job mailbox,
    /// the worker registry and the subject lookup, built once and shared.
    /// </summary>
    public sealed class CaptureService : IDisposable
    {
        public CaptureService(CaptureServiceOptions options, ICaptureWorkerStore store,
            ICaptureSubjects subjects, ICaptureAttemptCredentials credentials = null,
            Func<DateTime> utcNow = null)
        {
            Options = options ?? throw new ArgumentNullException(nameof(options));
            Subjects = subjects ?? throw new ArgumentNullException(nameof(subjects));
            Cookies = new CaptureCookieSigner();
            Workers = new CaptureWorkerRegistry(store, options, utcNow);
            Jobs = new CaptureJobQueue(Cookies, subjects, options, utcNow, credentials);
        }

        public CaptureServiceOptions Options { get; }

        public ICaptureSubjects Subjects { get; }

        /// <summary>Signs and reads the run-as cookies of claimed jobs.</summary>
        public CaptureCookieSigner Cookies { get; }

        public CaptureWorkerRegistry Workers { get; }

        public CaptureJobQueue Jobs { get; }

        /// <summary>Stops the job sweep.</summary>
        public void Dispose()
        {
            Jobs.Dispose();
        }
    }

    /// <summary>One enrolled worker. The key itself is never kept, only what checks it.</summary>
    public sealed class CaptureWorker
    {
        public CaptureWorker(Guid workerId, string name, byte[] keyHash, DateTime createdUtc,
            string createdBy, IReadOnlyList<string> capabilities, DateTime? revokedUtc, bool configured = false,
            string updatePolicy = null)
        {
            // Normalized before storing, so every worker carries a policy value that
            // CaptureUpdatePolicy accepts, even when none was given.
            UpdatePolicy = CaptureUpdatePolicy.Normalize(updatePolicy);
            WorkerId = workerId;
            Name = name;
            // This is the SHA-256 of the key, 32 bytes, as pairing requires; the worker API
            // refuses any other length before it gets here.
            KeyHash = keyHash;
            CreatedUtc = createdUtc;
            CreatedBy = createdBy;
            Capabilities = capabilities;
            RevokedUtc = revokedUtc;
            Configured = configured;
        }

        public Guid WorkerId { get; }
        public string Name { get; }
        public byte[] KeyHash { get; }
        public DateTime CreatedUtc { get; }

        public string CreatedBy { get; }

        public IReadOnlyList<string> Capabilities { get; }
        /// <summary>
        /// Null means active; the worker API answers 401 to a worker whose key is unknown or
        /// revoked.
        /// </summary>
        public DateTime? RevokedUtc { get; }

        /// <summary>True when its key came from the connection string rather than worker pairing.</summary>
        public bool Configured { get; }

        public string UpdatePolicy { get; }
    }

    /// <summary>
    /// The knobs of the service.
    /// </summary>
    public sealed class CaptureServiceOptions
    {
        /// <summary>connectionStrings entry naming the configured worker of a one-PC site.</summary>
        public const string ConnectionStringName = "ixrovik.capture";

        /// <summary>The configured worker's key, read from that connection string.</summary>
        public string ConfiguredWorkerKey { get; set; }

        /// <summary>
        /// An empty or missing connection string yields the defaults with no configured key. A
        /// malformed one throws from DbConnectionStringBuilder, since nothing here catches it.
        /// </summary>
        public static CaptureServiceOptions FromConnectionString(string connectionString)
        {
            var options = new CaptureServiceOptions();

            if (string.IsNullOrWhiteSpace(connectionString))
                return options;

            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };

            // A key that is only whitespace counts as absent, so it leaves ConfiguredWorkerKey
            // null rather than an empty key.
            if (builder.TryGetValue("key", out var key) &&
                key is string keyText && keyText.Trim().Length > 0)
                options.ConfiguredWorkerKey = keyText.Trim();

            // What the configured worker may do, the same words the agent declares for itself.
            if (builder.TryGetValue("capabilities", out var list) && list is string listText)
            {
                // Commas and spaces both separate, unknown words are dropped and duplicates
                // collapse: "CMS, public-web cms bogus" gives ["cms", "public-web"].
                var kinds = listText.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(kind => kind.Trim().ToLowerInvariant())
                    .Where(CaptureJobKinds.IsKnown)
                    .Distinct()
                    .ToArray();

                // If no known kind survives, the default of cms alone stays, so a configured
                // worker is never left with no capability.
                if (kinds.Length > 0)
                    options.ConfiguredWorkerCapabilities = kinds;
            }

            // Its update policy.
            if (builder.TryGetValue("update", out var policy) && policy is string policyText)
                options.ConfiguredWorkerUpdatePolicy = CaptureUpdatePolicy.Normalize(policyText);
            return options;
        }

        /// <summary>The kinds a configured worker advertises; the sidecar's default.</summary>
        public IReadOnlyList<string> ConfiguredWorkerCapabilities { get; set; } = new[] { CaptureJobKinds.Cms };

        /// <summary>The configured worker's update policy; the sidecar's default.</summary>
        public string ConfiguredWorkerUpdatePolicy { get; set; } = "automatic";

        /// <summary>The build served to workers; by default the manifest that shipped with this assembly.</summary>
        public CaptureSidecarManifest Manifest { get; set; } = CaptureSidecarManifest.Shipped;

        /// <summary>How long a claim may wait.</summary>
        public TimeSpan ClaimTimeout { get; set; } = TimeSpan.FromSeconds(3);

        /// <summary>How long a claimed job may take.</summary>
        public TimeSpan JobBudget { get; set; } = TimeSpan.FromSeconds(60);

        /// <summary>How long a worker's last poll counts as the service being up.</summary>
        public TimeSpan LiveWindow { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>Longest a worker may hold a poll.</summary>
        public TimeSpan MaxPollWait { get; set; } = TimeSpan.FromSeconds(25);

        /// <summary>How long a pairing code redeems.</summary>
        public TimeSpan PairingCodeLifetime { get; set; } = TimeSpan.FromMinutes(10);
    }

    /// <summary>What a host saw, as the worker reports it.</summary>
    public sealed class CaptureWorkerReport
    {
        /// <summary>Most problems and longest one kept, whatever the worker sends.</summary>
        public const int MaxProblems = 8;
        /// <summary>
        /// Clip cuts every problem, web-off reason and browser revision to this many characters;
        /// the revision is cut again to 64.
        /// </summary>
        public const int MaxProblemLength = 400;

        /// <summary>Newest Chromium revision installed.</summary>
        public string BrowserRevision { get; set; }

        /// <summary>When the newest installed revision shipped, which is what its age is from.</summary>
        public DateTime? BrowserReleasedUtc { get; set; }

        public IReadOnlyList<string> Problems { get; set; } = Array.Empty<string>();

        /// <summary>Why this worker will not screenshot public URLs.</summary>
        public string WebOffReason { get; set; }
    }

    /// <summary>
    /// What the server knows of one worker right now, recorded on every poll.
    /// </summary>
    public sealed class CaptureWorkerLiveness
    {
        public CaptureWorkerLiveness(Guid workerId, string name, IReadOnlyList<string> capabilities,
            int protocolVersion, string sidecarVersion, DateTime lastPollUtc,
            CaptureWorkerReport report = null, string webRefusal = null)
        {
            // The report is never null, so readers can use it without a check even when a poll
            // sent none.
            Report = report ?? new CaptureWorkerReport();
            WebRefusal = webRefusal;
            WorkerId = workerId;
            Name = name;
            Capabilities = capabilities;
            ProtocolVersion = protocolVersion;
            SidecarVersion = sidecarVersion;
            LastPollUtc = lastPollUtc;
        }

        public Guid WorkerId { get; }
        public string Name { get; }
        public IReadOnlyList<string> Capabilities { get; }
        public int ProtocolVersion { get; }

        /// <summary>Reported every poll.</summary>
        public string SidecarVersion { get; }

        public DateTime LastPollUtc { get; }

        /// <summary>The host it sits on, as the worker reported it.</summary>
        public CaptureWorkerReport Report { get; }

        /// <summary>Why this worker will not screenshot public URLs, or null.</summary>
        public string WebRefusal { get; }
    }
}
