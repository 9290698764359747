/*
 * Picks the editing host for a page. A valid IXROVIK_RENDERING_HOST_URL value is returned at once.
 * Otherwise every resolver is asked, results without a valid http or https application URL are
 * dropped, and resolver exceptions are logged as warnings and skipped. The kept selection whose
 * Source ranks highest is returned; among equal ranks the earliest resolver's result wins, because
 * OrderByDescending is stable. With no usable result the answer is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.UrlProviders
{
    // This service only orchestrates: explicit environment override first, then the resolvers
    // ranked by GetSourcePriority.
    public class EditingHostSelectionService : IEditingHostSelectionService
    {
        private readonly IEnumerable<IEditingHostResolver> _resolvers;
        private readonly ITraceLog _traceLog;

        public EditingHostSelectionService(IEnumerable<IEditingHostResolver> resolvers, ITraceLog traceLog)
        {
            // A null resolver list behaves as an empty one; traceLog may also be null, which only
            // turns off the warnings.
            _resolvers = resolvers ?? Enumerable.Empty<IEditingHostResolver>();
            _traceLog = traceLog;
        }

        public EditingHostSelection TryResolve(ContentRef page, string place, string siteName)
        {
            return Resolve(page, place, siteName, _resolvers, _traceLog);
        }

        public static EditingHostSelection Resolve(
            ContentRef page,
            string place,
            string siteName,
            IEnumerable<IEditingHostResolver> resolvers,
            ITraceLog traceLog)
        {
            // A valid IXROVIK_RENDERING_HOST_URL short-circuits every resolver; an invalid one is
            // logged and ignored.
            var environmentSelection = ResolveEnvironmentOverride(siteName, traceLog);
            if (environmentSelection != null)
            {
                return environmentSelection;
            }

            var selections = new List<EditingHostSelection>();
            foreach (var resolver in (resolvers ?? Enumerable.Empty<IEditingHostResolver>()))
            {
                try
                {
                    var selection = resolver.TryResolve(page, place, siteName);
                    // The URL is only validated here, so the kept selection carries the resolver's
                    // own ApplicationUrl string without normalization.
                    if (selection != null && TryCreateApplicationUri(selection.ApplicationUrl, out var applicationUri))
                    {
                        selections.Add(selection);
                    }
                }
                catch (Exception ex)
                {
                    if (traceLog != null)
                    {
                        traceLog.Warn<EditingHostSelectionService>(
                            $"Editing host resolver '{resolver.GetType().FullName}' failed for site '{siteName ?? "(unknown)"}': {ex.Message}");
                    }
                }
            }

            // With results from "direct-settings" (80) and "global-setting" (70), the
            // direct-settings selection is returned. A result with an unrecognised source ranks 0
            // but still wins when it is the only result.
            return selections
                .OrderByDescending(selection => GetSourcePriority(selection.Source))
                .FirstOrDefault();
        }

        public static int GetSourcePriority(string source)
        {
            // Source names compare case-insensitively, and null or unlisted names fall to 0.
            if (string.Equals(source, "environment", StringComparison.OrdinalIgnoreCase))
            {
                return 100;
            }

            // Registry entries, stated by a host's connection string, outrank the settings-based sources below.
            if (string.Equals(source, "host-connection-string", StringComparison.OrdinalIgnoreCase))
            {
                return 95;
            }

            if (string.Equals(source, "sxa-predefined-editing-host", StringComparison.OrdinalIgnoreCase))
            {
                return 90;
            }

            if (string.Equals(source, "direct-settings", StringComparison.OrdinalIgnoreCase))
            {
                return 80;
            }

            if (string.Equals(source, "rendering-host-reference", StringComparison.OrdinalIgnoreCase))
            {
                return 75;
            }

            return string.Equals(source, "global-setting", StringComparison.OrdinalIgnoreCase)
                ? 70
                : 0;
        }

        private static EditingHostSelection ResolveEnvironmentOverride(string siteName, ITraceLog traceLog)
        {
            // A blank or unset variable returns null silently. An invalid one is warned about and
            // also returns null. A valid one becomes a selection carrying only the normalized URL,
            // with no endpoint or configuration URL.
            var configuredValue = Environment.GetEnvironmentVariable("IXROVIK_RENDERING_HOST_URL");
            if (string.IsNullOrWhiteSpace(configuredValue))
            {
                return null;
            }

            if (!TryCreateApplicationUri(configuredValue, out var applicationUri))
            {
                if (traceLog != null)
                {
                    traceLog.Warn<EditingHostSelectionService>(
                        $"Ignoring invalid IXROVIK_RENDERING_HOST_URL for site '{siteName ?? "(unknown)"}': '{configuredValue}'.");
                }

                return null;
            }

            return new EditingHostSelection
            {
                Name = "IXROVIK_RENDERING_HOST_URL",
                ApplicationUrl = NormalizeApplicationUrl(applicationUri),
                Source = "environment"
            };
        }

        /// <summary>
        /// Follows the same rules as EditingHostResolverUtilities.TryCreateApplicationUri: an
        /// absolute URI with an http or https scheme after trimming.
        /// </summary>
        private static bool TryCreateApplicationUri(string value, out Uri uri)
        {
            uri = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var parsedUri))
            {
                return false;
            }

            if (!string.Equals(parsedUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(parsedUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            uri = parsedUri;
            return true;
        }

        private static string NormalizeApplicationUrl(Uri uri)
        {
            return uri == null ? null : uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
        }
    }
}
