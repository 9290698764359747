using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ixrovik.Ai
{
    /// <summary>
    /// The provider `service_tier` vocabulary (OpenRouter/OpenAI). The tier is a provider PROCESSING
    /// PRIORITY — deliberately not a "model" or "thinking" parameter. Precedence when resolving:
    /// per-chat lock > catalog item default > unset (provider decides).
    /// </summary>
    public static class ServiceTiers
    {
        /// <summary>
        /// Request field name for the tier value.
        /// </summary>
        public const string ParameterKey = "service_tier";
        public const string Default = "default";
        public const string Flex = "flex";
        public const string Priority = "priority";

        /// <summary>
        /// The tiers a picker offers, cheapest first. Deliberately NOT exhaustive: Normalize/Resolve
        /// accept any syntactically-valid token — the dropdowns simply don't list the non-standard ones.
        /// </summary>
        public static readonly IReadOnlyList<string> Known = Array.AsReadOnly(new[] { Default, Flex, Priority });

        /// <summary>
        /// Lower-case only, because Normalize lower-cases before it matches.
        /// </summary>
        private static readonly Regex TokenPattern = new Regex(@"^[a-z0-9_-]+$", RegexOptions.Compiled);

        /// <summary>Trims+lower-cases a tier, mapping the alias "fast" onto Priority; otherwise any
        /// syntactically-plausible token passes through. A garbage token must never round-trip —
        /// reject anything outside [a-z0-9_-]. Returns null for no tier.</summary>
        public static string Normalize(string value)
        {
            // Empty or whitespace input means no tier, so the provider picks its own.
            if (string.IsNullOrWhiteSpace(value)) return null;
            var v = value.Trim().ToLowerInvariant();
            // The alias is mapped before the pattern check, so "FAST" becomes "priority".
            if (v == "fast") v = Priority;
            return TokenPattern.IsMatch(v) ? v : null; // garbage/tampered input → treated as unset
        }

        /// <summary>True when the token is one the editor offers a picker for.</summary>
        public static bool IsKnown(string value) => Known.Contains(Normalize(value));

        /// <summary>Per-chat lock (if any) wins over the catalog item default; neither → unset.</summary>
        public static string Pick(string lockedValue, string itemDefault) =>
            Normalize(new[] { lockedValue, itemDefault }.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)));

        /// <summary>True when the provider type accepts a service_tier field we can actually send
        /// (OpenRouter and OpenAI). Every other provider type must NOT receive one.</summary>
        public static bool IsSupported(string providerType)
        {
            // Null is treated as an empty type, which is unsupported and so never throws.
            var pt = (providerType ?? string.Empty).Trim();
            return pt.Equals("openrouter", StringComparison.OrdinalIgnoreCase)
                || pt.Equals("openai", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Returns the normalized token ONLY when the provider supports the field,
        /// else null (= omit entirely).</summary>
        public static string Resolve(string requested, string providerType)
        {
            var t = Normalize(requested);
            // A valid tier is still dropped for other providers, so they never receive the field.
            return t == null || !IsSupported(providerType) ? null : t;
        }
    }
}
