using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using SysTextJson = System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrovik.Licensing
{
    /// <summary>
    /// Signed license data.
    /// </summary>
    public class LicenseData
    {
        /// <summary>
        /// Each property carries names for both Newtonsoft and System.Text.Json, and the order
        /// attributes match the field order of the canonical signed string.
        /// </summary>
        [JsonProperty("licenseId")]
        [JsonPropertyName("licenseId")]
        [JsonPropertyOrder(1)]
        public string LicenseId { get; set; }

        [JsonProperty("companyName")]
        [JsonPropertyName("companyName")]
        [JsonPropertyOrder(2)]
        public string CompanyName { get; set; }

        [JsonProperty("type")]
        [JsonPropertyName("type")]
        [JsonPropertyOrder(3)]
        public string Type { get; set; }

        [JsonProperty("features")]
        [JsonPropertyName("features")]
        [JsonPropertyOrder(4)]
        public string[] Features { get; set; }

        [JsonProperty("issuedAt")]
        [JsonPropertyName("issuedAt")]
        [JsonPropertyOrder(5)]
        public DateTime IssuedAt { get; set; }

        [JsonProperty("expiresAt")]
        [JsonPropertyName("expiresAt")]
        [JsonPropertyOrder(6)]
        public DateTime? ExpiresAt { get; set; }

        [JsonProperty("maxBuildDate")]
        [JsonPropertyName("maxBuildDate")]
        [JsonPropertyOrder(7)]
        public DateTime? MaxBuildDate { get; set; }

        [JsonProperty("maxConcurrentUsers")]
        [JsonPropertyName("maxConcurrentUsers")]
        [JsonPropertyOrder(8)]
        public int? MaxConcurrentUsers { get; set; }

        [JsonProperty("signature")]
        [JsonPropertyName("signature")]
        [JsonPropertyOrder(9)]
        public string Signature { get; set; }

        /// <summary>
        /// Whether this license was decoded from a v2 signed envelope.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsV2EnvelopeFormat { get; set; }

        /// <summary>
        /// The v2 outer envelope's own signature, set only when <see cref="IsV2EnvelopeFormat"/>.
        /// Kept separate from <see cref="Signature"/> so neither path verifies the other's signed string.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public string V2OuterSignature { get; set; }

        /// <summary>
        /// Checks if this is a trial license.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsTrial => Type?.Equals("trial", StringComparison.OrdinalIgnoreCase) ?? false;

        /// <summary>
        /// Checks if the license has expired.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsExpired => ExpiresAt.HasValue && DateTime.UtcNow.Date > ExpiresAt.Value.Date;

        /// <summary>
        /// Checks if the license allows unlimited concurrent users.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasUnlimitedUsers => !MaxConcurrentUsers.HasValue;

        /// <summary>
        /// Checks if the license has a specific feature.
        /// </summary>
        public bool HasFeature(string feature)
        {
            // The wildcard "full" is checked inside the loop as well, so an empty or null list
            // grants nothing.
            if (Features == null || Features.Length == 0)
                return false;

            foreach (var f in Features)
            {
                // A null entry in Features would throw here. Matching ignores case, and any "full"
                // entry grants every feature.
                if (f.Equals(feature, StringComparison.OrdinalIgnoreCase) ||
                    f.Equals("full", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Clones this license with an empty signature.
        /// </summary>
        public LicenseData WithoutSignature()
        {
            // The Features array is shared with the source object, not copied, and the v2 flags
            // are not carried over.
            return new LicenseData
            {
                LicenseId = LicenseId,
                CompanyName = CompanyName,
                Type = Type,
                Features = Features,
                IssuedAt = IssuedAt,
                ExpiresAt = ExpiresAt,
                MaxBuildDate = MaxBuildDate,
                MaxConcurrentUsers = MaxConcurrentUsers,
                Signature = string.Empty
            };
        }

        /// <summary>
        /// Gets the canonical JSON representation for signing/verification.
        /// The canonical form is JSON data with the keys in the following order:
        ///
        /// 1. licenseId
        /// 2. companyName
        /// 3. type
        /// 4. features
        /// 5. issuedAt
        /// 6. expiresAt
        /// 7. maxBuildDate
        /// 8. maxConcurrentUsers
        /// 9. signature (always an empty string)
        ///
        /// No spaces are added between json key/value elements. Dates are normalised to UTC
        /// and rendered as yyyy-MM-dd.
        /// </summary>
        public string ToSignableJson()
        {
            // Helper to format dates as yyyy-MM-dd
            string FormatDate(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            // An Unspecified value keeps its date and is only relabelled as UTC. A Local value is
            // converted and may move to the neighbouring day, so the same instant signs
            // identically however it was parsed.
            DateTime NormalizeToUtc(DateTime value) =>
                value.Kind == DateTimeKind.Utc
                    ? value
                    : value.Kind == DateTimeKind.Unspecified
                        ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
                        : value.ToUniversalTime();

            // Helper to escape and quote JSON strings
            string EscapeJson(string value)
            {
                if (value == null)
                    return "null";

                // Only backslash, quote, LF, CR and tab are escaped. Other control characters and
                // non-ASCII text are written raw, so the signer must produce exactly the same
                // bytes.
                return "\"" + value
                    .Replace("\\", "\\\\")      // Backslash first (otherwise we'll double-escape the others)
                    .Replace("\"", "\\\"")      // Double quote
                    .Replace("\n", "\\n")       // Line feed
                    .Replace("\r", "\\r")       // Carriage return
                    .Replace("\t", "\\t")       // Tab
                    + "\"";
            }

            // Helper to format features array
            string FormatFeatures()
            {
                if (Features == null || Features.Length == 0)
                    return "[]";

                return "[" + string.Join(",", Features.Select(EscapeJson)) + "]";
            }

            // Anchor each date at its UTC date before rendering.
            DateTime d = NormalizeToUtc(IssuedAt).Date;
            DateTime? e = ExpiresAt.HasValue
                ? NormalizeToUtc(ExpiresAt.Value).Date
                : (DateTime?)null;
            DateTime? mbd = MaxBuildDate.HasValue
                ? NormalizeToUtc(MaxBuildDate.Value).Date
                : (DateTime?)null;
            // The type is signed trimmed and in lower case, so "Trial " and "trial" verify the
            // same. LicenseId and CompanyName are signed as they stand, with null written as "".
            var t = (Type ?? "").Trim().ToLowerInvariant();

            // The field order and compact joining are part of the signed format; reordering
            // fields, adding spaces or changing number formatting breaks every existing signature.
            var items = new List<string>
            {
                $"\"licenseId\":{EscapeJson(LicenseId ?? "")}",
                $"\"companyName\":{EscapeJson(CompanyName ?? "")}",
                $"\"type\":{EscapeJson(t)}",
                $"\"features\":{FormatFeatures()}",
                $"\"issuedAt\":{EscapeJson(FormatDate(d))}",
                $"\"expiresAt\":{(e.HasValue ? EscapeJson(FormatDate(e.Value)) : "null")}",
                $"\"maxBuildDate\":{(mbd.HasValue ? EscapeJson(FormatDate(mbd.Value)) : "null")}",
                $"\"maxConcurrentUsers\":{(MaxConcurrentUsers.HasValue ? MaxConcurrentUsers.Value.ToString() : "null")}",
                $"\"signature\":\"\""
            };

            // Example:
            // {"licenseId":"L1","companyName":"C","type":"trial","features":[],"issuedAt":"2024-01-01","expiresAt":null,"maxBuildDate":null,"maxConcurrentUsers":5,"signature":""}.
            return "{" + string.Join(",", items) + "}";
        }

        /// <summary>
        /// Gets the canonical JSON representation of the inner license record
        /// for the v2 signed envelope - the same eight-field canonical string
        /// ToSignableJson produces, but without the trailing signature field.
        /// </summary>
        public string ToSignableJsonV2Inner()
        {
            // These helpers copy those in ToSignableJson; a change to one must be made in both, or
            // v1 and v2 will sign different text for the same data.
            string FormatDate(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            DateTime NormalizeToUtc(DateTime value) =>
                value.Kind == DateTimeKind.Utc
                    ? value
                    : value.Kind == DateTimeKind.Unspecified
                        ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
                        : value.ToUniversalTime();

            string EscapeJson(string value)
            {
                if (value == null)
                    return "null";

                return "\"" + value
                    .Replace("\\", "\\\\")
                    .Replace("\"", "\\\"")
                    .Replace("\n", "\\n")
                    .Replace("\r", "\\r")
                    .Replace("\t", "\\t")
                    + "\"";
            }

            string FormatFeatures()
            {
                if (Features == null || Features.Length == 0)
                    return "[]";

                return "[" + string.Join(",", Features.Select(EscapeJson)) + "]";
            }

            // Same UTC-date normalisation as ToSignableJson above.
            DateTime d = NormalizeToUtc(IssuedAt).Date;
            DateTime? e = ExpiresAt.HasValue
                ? NormalizeToUtc(ExpiresAt.Value).Date
                : (DateTime?)null;
            DateTime? mbd = MaxBuildDate.HasValue
                ? NormalizeToUtc(MaxBuildDate.Value).Date
                : (DateTime?)null;
            var t = (Type ?? "").Trim().ToLowerInvariant();

            // Same eight fields as ToSignableJson, so the v2 inner string equals the v1 string
            // without its final ,"signature":"" part.
            var items = new List<string>
            {
                $"\"licenseId\":{EscapeJson(LicenseId ?? "")}",
                $"\"companyName\":{EscapeJson(CompanyName ?? "")}",
                $"\"type\":{EscapeJson(t)}",
                $"\"features\":{FormatFeatures()}",
                $"\"issuedAt\":{EscapeJson(FormatDate(d))}",
                $"\"expiresAt\":{(e.HasValue ? EscapeJson(FormatDate(e.Value)) : "null")}",
                $"\"maxBuildDate\":{(mbd.HasValue ? EscapeJson(FormatDate(mbd.Value)) : "null")}",
                $"\"maxConcurrentUsers\":{(MaxConcurrentUsers.HasValue ? MaxConcurrentUsers.Value.ToString() : "null")}"
            };

            return "{" + string.Join(",", items) + "}";
        }
    }
}
