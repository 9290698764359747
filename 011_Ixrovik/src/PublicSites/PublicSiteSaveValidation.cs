/*
 * Checks a public-site save request in a fixed order and returns the text of the first failure, or
 * null. Each step writes normalised values back into the request as it goes, so fields checked
 * before a failure are already trimmed or canonical. Core fields come first: root, name, origin
 * and languages. Analytics identifiers follow, each blank value becoming null and each set value
 * being checked against its own format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Ixrovik.Analytics.Google;
using Ixrovik.Models;

namespace Ixrovik.PublicSites
{
    // The structural validation shared by writers of a public site.
    public static class PublicSiteSaveValidation
    {
        // Null when valid; otherwise the first problem, phrased for the caller
        // (which appends it to its own failure message). Normalises the
        // request's free-form fields in place: a trimmed name, a canonical
        // origin and a deduplicated language list.
        public static string Validate(SavePublicSiteRequest request)
        {
            // An empty Guid counts as no root at all.
            if (request == null || request.RootItemId == Guid.Empty)
            {
                return "A content root is required.";
            }
            request.Name = request.Name?.Trim();
            // The length is measured after trimming, and a null name passes.
            if ((request.Name?.Length ?? 0) > 100)
            {
                return "Name must be at most 100 characters.";
            }
            if (!PublicOrigin.TryNormalize(request.Origin, out var origin, out var problem))
            {
                return problem;
            }
            request.Origin = origin;
            // Blanks are removed and entries trimmed before de-duplication, which keeps the first
            // spelling: [" en-GB", "EN-gb", "", "nl-NL"] becomes ["en-GB", "nl-NL"].
            request.Languages = (request.Languages ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return ValidateAnalytics(request);
        }

        static string ValidateAnalytics(SavePublicSiteRequest request)
        {
            // Blank values become null, so an unset field has a single representation and skips
            // its check below.
            request.Ga4PropertyId = Empty(request.Ga4PropertyId);
            request.Ga4HostName = Empty(request.Ga4HostName)?.ToLowerInvariant();
            request.Ga4StreamId = Empty(request.Ga4StreamId);
            request.SearchConsoleProperty = Empty(request.SearchConsoleProperty);
            // A pasted G- measurement ID is a common mistake: it names the stream,
            // not the Data API property — reject it with the real direction.
            if (request.Ga4PropertyId != null)
            {
                if (!Ga4DataClient.TryNormalizePropertyId(request.Ga4PropertyId, out var normalizedProperty))
                {
                    return "GA4 Property ID must be the numeric property ID (Admin > Property details), not a G- measurement ID.";
                }
                request.Ga4PropertyId = normalizedProperty;
            }
            if (request.Ga4HostName != null)
            {
                if (request.Ga4HostName.Length > 253 || !HostNamePattern.IsMatch(request.Ga4HostName))
                {
                    return "GA4 Host Name must be a host name such as www.example.com, without scheme or path.";
                }
            }
            if (request.Ga4StreamId != null)
            {
                // Only reached with a non-blank, trimmed value, so an empty string never passes by
                // default.
                if (!request.Ga4StreamId.All(char.IsDigit))
                {
                    return "GA4 Stream ID must be numeric.";
                }
            }
            if (request.SearchConsoleProperty != null && !SearchConsoleClient.IsValidProperty(request.SearchConsoleProperty))
            {
                return "Search Console Property must be sc-domain:example.com or a URL prefix such as https://www.example.com/.";
            }
            // Lower-cased before the check, so an upper-case project ID is stored in lower case.
            request.ClarityProjectId = Empty(request.ClarityProjectId)?.ToLowerInvariant();
            if (request.ClarityProjectId != null && !Analytics.Clarity.ClarityClient.IsValidProjectId(request.ClarityProjectId))
            {
                return "Clarity Project ID must be the short project ID from Clarity > Settings > Overview (letters and digits).";
            }
            return null;
        }

        static readonly Regex HostNamePattern = new Regex(
            @"^[a-z0-9]([a-z0-9-]*[a-z0-9])?(\.[a-z0-9]([a-z0-9-]*[a-z0-9])?)*$",
            RegexOptions.IgnoreCase);

        static string Empty(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
