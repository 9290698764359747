using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Shared vocabulary of reasoning effort levels: normalising, ranking,
    /// serialising, picking and clamping them.
    /// </summary>
    public static class ReasoningEffortLevels
    {
        /// <summary>
        /// Known levels in cheapest-to-priciest order.
        /// </summary>
        public static readonly IReadOnlyList<string> Ladder =
            Array.AsReadOnly(new[] { "none", "minimal", "low", "medium", "high", "xhigh", "max" });

        /// <summary>
        /// Returned by Serialize when none of the values is a known level.
        /// </summary>
        public const string UnsupportedMarker = "unsupported";

        /// <summary>
        /// Blank input gives null. Anything else is trimmed and lower-cased, so " High " becomes
        /// "high".
        /// </summary>
        public static string Normalize(string value) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();

        /// <summary>
        /// True when the normalised value is one of the ladder's levels.
        /// </summary>
        public static bool IsKnown(string value) => Ladder.Contains(Normalize(value));

        /// <summary>
        /// Cheapest-first index in the ladder; -1 for an unknown value.
        /// </summary>
        public static int Rank(string value) => Array.IndexOf(Ladder.ToArray(), Normalize(value));

        /// <summary>
        /// Joins the known values with "|" in ladder order; "unsupported" when
        /// none is known, null when the values are null.
        /// </summary>
        public static string Serialize(IEnumerable<string> values)
        {
            if (values == null)
            {
                return null;
            }

            // Duplicates and unknown values drop out, because only ladder entries are kept. For
            // example, ["HIGH","low","foo"] gives "low|high".
            var valueList = values.Select(Normalize).ToList();
            var ordered = Ladder.Where(valueList.Contains).ToList();
            return ordered.Count > 0
                ? string.Join("|", ordered)
                : UnsupportedMarker;
        }

        /// <summary>
        /// Reads a "|"-joined list as Serialize writes it: the known levels in ladder order, an
        /// empty list for "unsupported" or when none is known, null for blank input.
        /// </summary>
        public static List<string> Parse(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var valueList = value.Split('|').Select(Normalize).ToList();
            return Ladder.Where(valueList.Contains).ToList();
        }

        /// <summary>
        /// First non-blank of the locked value, the override and the item's
        /// default. Null when all three are blank.
        /// </summary>
        public static string Pick(string lockedValue, string overrideValue, string itemDefault) =>
            (new[] { lockedValue, overrideValue, itemDefault })
            .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

        /// <summary>
        /// Fits a requested level onto the supported levels.
        /// For anthropicNative, none/minimal are removed from the supported
        /// levels and a requested none/minimal is raised to low.
        /// A null request or an empty supported list gives null; a null
        /// supported list lets a request through unchanged.
        /// An unknown request maps to the cheapest supported level.
        /// Otherwise the richest supported level not above the request is
        /// used, or the cheapest supported level when there is none.
        /// </summary>
        public static string Clamp(string requested, IReadOnlyCollection<string> supported, bool anthropicNative)
        {
            // Only the request is normalised here. The supported values are compared exactly as
            // given, so they must already be lower-case.
            requested = Normalize(requested);
            if (anthropicNative && supported != null)
            {
                // Anthropic-native endpoints take neither none nor minimal.
                supported = supported.Where(v => v != "none" && v != "minimal").ToList();
            }
            // An empty supported list gives null. This includes a list that held only none and
            // minimal and became empty after the anthropicNative filter above.
            if (requested == null || (supported != null && supported.Count == 0))
            {
                return null;
            }
            if (!IsKnown(requested))
            {
                // Supported values that are not in the ladder rank -1, so they sort before every
                // known level here.
                return supported != null
                    ? supported.OrderBy(Rank).First()
                    : requested;
            }
            if (anthropicNative && (requested == "none" || requested == "minimal"))
            {
                requested = "low";
            }
            if (supported == null || supported.Contains(requested))
            {
                return requested;
            }
            // Example: requested "high" with supported ["low","xhigh"] gives "low". Requested
            // "none" with supported ["medium"] gives "medium", from the fallback.
            return supported.Where(v => Rank(v) <= Rank(requested)).OrderByDescending(Rank).FirstOrDefault()
                   ?? supported.OrderBy(Rank).First();
        }
    }
}
