using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.PublicSites
{
    /// <summary>
    /// Selects the effective public site and path for a content item.
    ///
    /// The service owns matching and source priority. It does not know whether a named
    /// site exists; callers inject <see cref="IPublicSiteMatchService"/> around the
    /// selected site registry so tests can isolate this invariant.
    /// </summary>
    public class PublicSiteSelectionService : IPublicSiteSelectionService
    {
        /// <summary>
        /// Stays set for the instance's lifetime; the instance Resolve uses it to produce the match
        /// for each call.
        /// </summary>
        private readonly IPublicSiteMatchService _matcher;
        private readonly IEnumerable<IPublicSiteResolver> _resolvers;
        private readonly IPublishedPathBuilder _pathBuilder;
        private readonly ITraceLog _traceLog;

        /// <summary>Wires the selector with its matcher, resolvers, path builder, and tracing.</summary>
        public PublicSiteSelectionService(
            IPublicSiteMatchService matcher,
            IEnumerable<IPublicSiteResolver> resolvers,
            IPublishedPathBuilder pathBuilder,
            ITraceLog traceLog)
        {
            // The resolvers are stored as given and enumerated on every Resolve call, not copied.
            _matcher = matcher;
            _resolvers = resolvers;
            _pathBuilder = pathBuilder;
            _traceLog = traceLog;
        }

        /// <summary>Selects the origin-and-path pair for one descriptor.</summary>
        public PublicSiteResolution Resolve(ContentItemDescriptor item, string siteName, SiteSelectionMode mode)
            => Resolve(item, _matcher.Match(item, siteName, mode), _resolvers, _pathBuilder, _traceLog);

        /// <summary>
        /// Orders resolver sources from most explicit to least explicit.
        ///
        ///   environment > public-site-connection-string > public-site-settings-item > unknown
        ///
        /// Unknown sources deliberately rank last, so developer overrides retain their value and
        /// unrecognised sources never outrank a known built-in source.
        /// </summary>
        public static int GetSourcePriority(string source)
        {
            // Null, empty or whitespace sources rank 0, below every named source including unknown
            // ones (70).
            if (string.IsNullOrWhiteSpace(source))
            {
                return 0;
            }

            // Matching ignores case, so "Environment" and "ENVIRONMENT" both rank 100.
            switch (source.ToLowerInvariant())
            {
                case "environment":
                    return 100;
                case "public-site-connection-string":
                    return 95;
                case "public-site-settings-item":
                    return 85;
                default:
                    return 70;
            }
        }

        /// <summary>
        /// Resolves from an explicit match, reusing the normal resolver, warning order,
        /// and origin normalisation.
        /// </summary>
        public static PublicSiteResolution Resolve(
            ContentItemDescriptor item,
            PublicSiteMatch match,
            IEnumerable<IPublicSiteResolver> resolvers,
            IPublishedPathBuilder pathBuilder,
            ITraceLog traceLog)
        {
            var result = new PublicSiteResolution();
            // Matcher warnings come first, so editors see them ahead of resolver warnings.
            result.Warnings.AddRange(match.Warnings);

            var candidates = new List<PublicSiteResolverResult>();
            // A null resolver sequence yields no candidates, no selection and only the matcher's
            // warnings.
            foreach (IPublicSiteResolver resolver in resolvers ?? Enumerable.Empty<IPublicSiteResolver>())
            {
                PublicSiteResolverResult candidate;
                try
                {
                    // A resolver that returns null is treated as a result with no selection, so it
                    // still adds an entry to the candidate list.
                    candidate = resolver.TryResolve(item, match) ?? new PublicSiteResolverResult();
                    // The source is overwritten with the resolver's own, so priority ranking never
                    // depends on what the resolver reported.
                    candidate.Source = resolver.Source;

                    if (candidate.Selection != null)
                    {
                        // The selection's warnings are copied onto the candidate before any check
                        // can null the selection, so they survive a rejected origin.
                        candidate.Warnings.AddRange(candidate.Selection.Warnings);
                        string normalized;
                        string error;
                        // An origin that fails normalisation drops the selection; only the
                        // warning, prefixed with the source, remains.
                        if (!PublicOrigin.TryNormalize(candidate.Selection.Origin, out normalized, out error))
                        {
                            candidate.Warnings.Add(candidate.Source + ": " + error);
                            candidate.Selection = null;
                        }
                        else if (match.Site == null)
                        {
                            // Without a matched site there is nothing to select.
                            candidate.Selection = null;
                        }
                        else
                        {
                            // Only selections that pass this point are eligible to win, and each
                            // carries the normalised origin and the matched site's name.
                            candidate.Selection.Origin = normalized;
                            candidate.Selection.Source = resolver.Source;
                            candidate.Selection.SiteName = match.Site.Name;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // One resolver throwing does not stop the others; its failure becomes a
                    // warning on an empty candidate.
                    string warning = "Public site resolver '" + resolver.Source + "' failed: " + ex.Message;
                    if (traceLog != null) traceLog.Warn<PublicSiteSelectionService>(warning);
                    candidate = new PublicSiteResolverResult
                    {
                        Source = resolver.Source,
                        Warnings = new List<string> { warning },
                    };
                }

                candidates.Add(candidate);
            }

            // Prefer higher-priority sources; when two sources tie, the more specific root
            // path wins (longest RootPath).
            PublicSiteResolverResult winner = candidates
                .Where(a => a.Selection != null)
                .OrderByDescending(a => GetSourcePriority(a.Source))
                .ThenByDescending(a => a.Selection.RootPath?.Length ?? 0)
                .FirstOrDefault();

            // With no winner, the selection stays null and no URL is built.
            result.Selection = winner?.Selection;
            // Warnings from sources ranked below the winner are dropped. With no winner, every
            // candidate's warnings are kept. Example: if an environment source wins (100),
            // settings-item warnings (85) are hidden.
            result.Warnings.AddRange(candidates
                .Where(a => winner == null || GetSourcePriority(a.Source) >= GetSourcePriority(winner.Source))
                .SelectMany(a => a.Warnings));

            if (winner != null)
            {
                try
                {
                    // The path builder adds its reasons directly to the result's warnings.
                    string path = pathBuilder.TryBuildPath(item, match.Site, winner.Selection.RootPath, result.Warnings);
                    if (path == null)
                    {
                        result.Warnings.Add("The published page path could not be built.");
                    }
                    else
                    {
                        result.PublishedUrl = PublicOrigin.Join(winner.Selection.Origin, path, result.Warnings);
                    }
                }
                catch (Exception ex)
                {
                    string warning = "Failed to build published path: " + ex.Message;
                    result.Warnings.Add(warning);
                    if (traceLog != null) traceLog.Warn<PublicSiteSelectionService>(warning);
                }
            }

            // Duplicates are removed last, keeping the first occurrence, so the same entry warning
            // from both registries appears only once.
            result.Warnings = result.Warnings.Distinct().ToList();
            return result;
        }
    }
}
