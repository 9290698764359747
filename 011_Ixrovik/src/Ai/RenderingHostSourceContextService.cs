/*
 * Works out which site and rendering host serve the exact page the agent is looking at, and where
 * that host's source code lives on disk. Resolve walks a fixed chain: validate the target
 * coordinate, load the page item, resolve the site and ask the editing host selection service for
 * the host. It then matches a source root path from registry entries, override lists and
 * single-path fallbacks in environment variables and host settings. Each step that fails adds a
 * warning and returns the partly filled result instead of throwing. When a path is found and
 * passes normalisation and confinement checks, the result recommends a write filesystem allowance
 * for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixrovik.Content.Contracts;
using Ixrovik.Hosting;
using Ixrovik.Sites;
using Ixrovik.UrlProviders;

namespace Ixrovik.Ai
{
    public class RenderingHostSourceContextService : IRenderingHostSourceContextService
    {
        public const string SourcePathOverridesSettingName = "Ixrovik.RenderingHostSourcePath.Overrides";
        public const string SourcePathSettingName = "Ixrovik.RenderingHostSourcePath";
        public const string SourcePathOverridesEnvironmentVariable = "IXROVIK_RENDERING_HOST_SOURCE_PATH_OVERRIDES";
        public const string SourcePathEnvironmentVariable = "IXROVIK_RENDERING_HOST_SOURCE_PATH";

        private readonly IEditingHostSelectionService _editingHostSelectionService;
        private readonly IRenderingHostRegistry _renderingHostRegistry;
        private readonly ITraceLog _traceLog;

        public RenderingHostSourceContextService(
            IEditingHostSelectionService editingHostSelectionService,
            IRenderingHostRegistry renderingHostRegistry,
            ITraceLog traceLog)
        {
            // Only the selection service is required; the registry and trace log may be null and
            // are used through null-conditional calls.
            _editingHostSelectionService = editingHostSelectionService ?? throw new ArgumentNullException(nameof(editingHostSelectionService));
            _renderingHostRegistry = renderingHostRegistry;
            _traceLog = traceLog;
        }

        public RenderingHostSourceContext Resolve(CapturePageTargetContext targetContext)
        {
            var result = new RenderingHostSourceContext();
            // Requires a full store, item, language and version coordinate; anything less stops
            // before any lookup.
            if (!BrowserBoundCaptureSupport.IsExactContentTarget(targetContext))
            {
                result.Warnings.Add("No exact store/item/language/version page coordinate was available in the agent/editor context.");
                return result;
            }

            var item = ResolveItem(targetContext, result.Warnings);
            if (item == null)
            {
                return result;
            }

            result.PageItem = new RenderingHostPageContext
            {
                Id = item.Id.ToString(),
                Name = item.Name,
                Path = item.Path,
                Language = item.Locale,
                Version = item.Version
            };

            ContentRef reference = item.Stub.Reference;
            string itemPath = item.Path;
            SiteDescriptor site = EditingHostResolverUtilities.ResolveSiteContext(reference, itemPath, targetContext.Site);
            // An explicit site on the target, trimmed, wins over the site resolved from the item's
            // reference and path.
            string siteName = string.IsNullOrWhiteSpace(targetContext.Site) ? site?.Name : targetContext.Site.Trim();
            result.SiteName = siteName;

            // A missing host is only a warning: source path matching still runs, with a null
            // application URL.
            var selection = _editingHostSelectionService.TryResolve(reference, itemPath, siteName);
            if (selection != null)
            {
                result.ApplicationUrl = selection.ApplicationUrl;
                result.RenderingHostName = selection.Name;
                result.RenderingHostSource = selection.Source;
                AddWarnings(result.Warnings, selection.Warnings);
            }
            else
            {
                result.Warnings.Add("No rendering host URL could be resolved for the current page.");
            }

            // The place of the site's root item, passed to the source path matcher along with the
            // URL, site name and page path.
            string siteRootPath = EditingHostResolverUtilities.GetSiteRootItem(reference, itemPath, siteName)?.Place;
            var sourcePathMatch = ResolveSourcePathMatch(result.ApplicationUrl, siteName, siteRootPath, itemPath);
            if (sourcePathMatch == null || string.IsNullOrWhiteSpace(sourcePathMatch.SourceRootPath))
            {
                result.Warnings.Add("No rendering host source path is configured. Add sourcePath to the site's ixrovik.host.* connection string, or set Ixrovik.RenderingHostSourcePath.Overrides / Ixrovik.RenderingHostSourcePath in local config, or IXROVIK_RENDERING_HOST_SOURCE_PATH_OVERRIDES / IXROVIK_RENDERING_HOST_SOURCE_PATH.");
                return result;
            }

            result.ConfiguredSourceRootPath = sourcePathMatch.SourceRootPath;
            result.MatchedSourceKey = sourcePathMatch.Key;
            result.MatchedSourceKeyType = sourcePathMatch.KeyType;
            result.SourcePathSource = sourcePathMatch.Source;

            // Normalise and validate the configured path before filesystem access.
            string sourceRootPath = NormalizeSourceRootPath(sourcePathMatch.SourceRootPath, result.Warnings);
            if (string.IsNullOrWhiteSpace(sourceRootPath))
            {
                return result;
            }

            result.SourceRootPath = sourceRootPath;
            // A missing directory only adds a warning; the allowance is still recommended for the
            // path.
            if (!Directory.Exists(sourceRootPath))
            {
                result.Warnings.Add("The configured rendering host source root does not currently exist: " + sourceRootPath);
            }

            result.RecommendedWriteAllowance = new RenderingHostWriteAllowanceRecommendation
            {
                FunctionName = "add-filesystem-allowance",
                Arguments = new RenderingHostWriteAllowanceArguments
                {
                    Path = sourceRootPath,
                    OperationTypes = new List<string> { "write" }
                }
            };

            return result;
        }

        /// <summary>
        /// Returns null, after adding a warning, when the id doesn't parse, when the lookup throws
        /// (logged at warning level) or when Exact rejects the row.
        /// </summary>
        private AgentItemRow ResolveItem(CapturePageTargetContext targetContext, ICollection<string> warnings)
        {
            try
            {
                if (Functions.MediaFunctionSupport.TryParseItemId(targetContext.ItemId, out Guid itemId))
                {
                    return Exact(ContractAgentReads.Describe(targetContext.Store, itemId, targetContext.Language, targetContext.Version.Value), targetContext);
                }
            }
            catch (Exception ex)
            {
                _traceLog?.Warn<RenderingHostSourceContextService>("Failed to resolve rendering host context item '" + targetContext.ItemId + "': " + ex.Message);
            }

            warnings.Add("Could not resolve page item '" + targetContext.ItemId + "'.");
            return null;
        }

        /// <summary>
        /// Accepts the row only if store and language match the target exactly (ordinal,
        /// case-sensitive) and, when a positive version was asked for, the version matches too.
        /// Asking for version 3 and getting 2 rejects the row, while a requested version of 0
        /// accepts whatever version came back.
        /// </summary>
        private static AgentItemRow Exact(AgentItemRow item, CapturePageTargetContext target) =>
            item == null || !string.Equals(item.StoreId, target.Store, StringComparison.Ordinal)
                || !string.Equals(item.Locale, target.Language, StringComparison.Ordinal)
                || (target.Version.Value > 0 && item.Version != target.Version.Value)
                    ? null : item;

        /// <summary>
        /// Collects keyed overrides from the rendering host registry, then from the overrides
        /// environment variable, then from the overrides setting, parsing each with the count
        /// gathered so far, and lets FindBestMatch choose among them. Only when none matches does
        /// it fall back to a single path, taking the environment variable before the setting, under
        /// the key "(default)". With neither set it returns null.
        /// </summary>
        private RenderingHostSourcePathMatch ResolveSourcePathMatch(string applicationUrl, string siteName, string siteRootPath, string pagePath)
        {
            var overrides = BuildRegistryOverrides();
            overrides.AddRange(RenderingHostSourcePathMatcher.ParseOverrides(Environment.GetEnvironmentVariable(SourcePathOverridesEnvironmentVariable), "environment:" + SourcePathOverridesEnvironmentVariable, overrides.Count));
            overrides.AddRange(RenderingHostSourcePathMatcher.ParseOverrides(HostSettings.GetSetting(SourcePathOverridesSettingName), "setting:" + SourcePathOverridesSettingName, overrides.Count));
            RenderingHostSourcePathMatch match = RenderingHostSourcePathMatcher.FindBestMatch(overrides, applicationUrl, siteName, siteRootPath, pagePath);
            if (match != null)
            {
                return match;
            }

            string environmentPath = Environment.GetEnvironmentVariable(SourcePathEnvironmentVariable);
            if (!string.IsNullOrWhiteSpace(environmentPath))
            {
                return new RenderingHostSourcePathMatch
                {
                    Key = "(default)",
                    KeyType = "default",
                    SourceRootPath = environmentPath.Trim(),
                    Source = "environment:" + SourcePathEnvironmentVariable
                };
            }

            string settingPath = HostSettings.GetSetting(SourcePathSettingName);
            return string.IsNullOrWhiteSpace(settingPath)
                ? null
                : new RenderingHostSourcePathMatch { Key = "(default)", KeyType = "default", SourceRootPath = settingPath.Trim(), Source = "setting:" + SourcePathSettingName };
        }

        /// <summary>
        /// Each registry entry with a source path yields one override per site name plus one keyed
        /// by its URL, all sharing that path and source label. Order is the running index, so an
        /// entry with sites A and B yields orders 0, 1 and 2 (site A, site B, URL).
        /// </summary>
        private List<RenderingHostSourcePathOverride> BuildRegistryOverrides()
        {
            var results = new List<RenderingHostSourcePathOverride>();
            var entries = _renderingHostRegistry?.GetEntries() ?? new List<RenderingHostEntry>();
            foreach (RenderingHostEntry entry in entries.Where(entry => !string.IsNullOrWhiteSpace(entry.SourcePath)))
            {
                string source = "connection-string:ixrovik.host." + entry.Name;
                foreach (string site in entry.Sites)
                {
                    results.Add(new RenderingHostSourcePathOverride { Key = site, SourceRootPath = entry.SourcePath, Source = source, Order = results.Count });
                }
                results.Add(new RenderingHostSourcePathOverride { Key = entry.Url, SourceRootPath = entry.SourcePath, Source = source, Order = results.Count });
            }

            return results;
        }

        /// <summary>
        /// Returns null when the path can't be normalised (warning names the raw value) or
        /// GetConfinementError reports a problem (warning is that message). Resolve then stops
        /// before touching the filesystem.
        /// </summary>
        private static string NormalizeSourceRootPath(string configuredPath, ICollection<string> warnings)
        {
            string normalized = FilesystemPathHelper.NormalizeRepositorySourcePath(configuredPath);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                warnings.Add("The configured rendering host source path is not a valid filesystem path: " + configuredPath);
                return null;
            }

            string confinementError = FilesystemPathHelper.GetConfinementError(normalized);
            if (confinementError != null)
            {
                warnings.Add(confinementError);
                return null;
            }

            return normalized;
        }

        /// <summary>
        /// Tolerates a null list and drops blank entries, trimming the rest.
        /// </summary>
        private static void AddWarnings(ICollection<string> target, IEnumerable<string> warnings)
        {
            foreach (string warning in warnings ?? Enumerable.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(warning))
                {
                    target.Add(warning.Trim());
                }
            }
        }
    }
}
