using System;

namespace Ixrovik.Licensing
{
    /// <summary>
    /// Generic license validation result.
    /// </summary>
    public class LicenseValidationResult
    {
        /// <summary>
        /// Whether the license is valid.
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// Status code.
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Human-readable message.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// The license data (if valid).
        /// </summary>
        public LicenseData License { get; set; }

        /// <summary>
        /// When the license expires (alias for License.ExpiresAt).
        /// </summary>
        public DateTime? ExpiresAt { get; set; }

        /// <summary>
        /// Days until license expires (if applicable).
        /// </summary>
        public int? DaysRemaining { get; set; }

        /// <summary>
        /// Valid license.
        /// </summary>
        public static LicenseValidationResult Valid(LicenseData license)
        {
            // DaysRemaining uses UTC dates only: it is 0 on the expiry day and negative once that
            // day has passed.
            return new LicenseValidationResult
            {
                IsValid = true,
                Status = license.IsTrial ? "trial" : "purchased",
                License = license,
                ExpiresAt = license.ExpiresAt,
                DaysRemaining = license.ExpiresAt.HasValue
                    ? (int?)(license.ExpiresAt.Value.Date - DateTime.UtcNow.Date).Days
                    : null
            };
        }

        /// <summary>
        /// Invalid signature or format.
        /// </summary>
        public static LicenseValidationResult Invalid(string message)
        {
            return new LicenseValidationResult
            {
                IsValid = false,
                Status = "invalid",
                Message = message
            };
        }

        /// <summary>
        /// No license file.
        /// </summary>
        public static LicenseValidationResult NoLicense()
        {
            return new LicenseValidationResult
            {
                IsValid = false,
                Status = "no_license",
                Message = "No license found"
            };
        }

        /// <summary>
        /// Licensing disabled (dev builds without key).
        /// </summary>
        public static LicenseValidationResult Disabled()
        {
            // This counts as valid, so the license gate lets requests through when licensing is
            // disabled.
            return new LicenseValidationResult
            {
                IsValid = true,
                Status = "disabled",
                Message = "Licensing is disabled"
            };
        }

        /// <summary>
        /// Expired license.
        /// </summary>
        public static LicenseValidationResult Expired(LicenseData license)
        {
            // DaysRemaining is left null even though ExpiresAt is set.
            return new LicenseValidationResult
            {
                IsValid = false,
                Status = "expired",
                Message = "License has expired",
                License = license,
                ExpiresAt = license.ExpiresAt
            };
        }

        /// <summary>
        /// Build date too new.
        /// </summary>
        public static LicenseValidationResult BuildTooNew(LicenseData license, DateTime buildDate)
        {
            // Only License is set here; ExpiresAt and DaysRemaining stay null. A null MaxBuildDate
            // formats as empty text in the message.
            return new LicenseValidationResult
            {
                IsValid = false,
                Status = "build_too_new",
                Message = $"This Ixrovik version (built {buildDate:yyyy-MM-dd}) is newer than allowed by your license (max: {license.MaxBuildDate:yyyy-MM-dd})",
                License = license
            };
        }

        /// <summary>
        /// Concurrent user limit exceeded.
        /// </summary>
        public static LicenseValidationResult ConcurrentUserLimitExceeded(LicenseData license, int currentUsers, int maxUsers)
        {
            // The counts appear in the message as "current/max", for example "(12/10)".
            return new LicenseValidationResult
            {
                IsValid = false,
                Status = "concurrent_user_limit_exceeded",
                Message = $"Maximum concurrent users exceeded ({currentUsers}/{maxUsers}). Please wait for another user to disconnect or upgrade your license.",
                License = license
            };
        }
    }
}
