/*
 * Turns raw per-page validation results from the validate-items tool into a bounded response. It
 * parses and clamps request inputs, picks a component version, decides when a run stops, and
 * assigns each page a status and a coverage value. It then filters findings by level, builds the
 * summary and retry lists, shrinks the response to a byte ceiling, and writes a one-paragraph
 * message. Pages are mutable ValidatedPageGroup objects that FilterByMinLevel, Summarize and
 * FitToPayload each read or rewrite in place. BuildMessage indexes the dictionaries that Summarize
 * fills and reads the OutputTruncated and Compact flags, which FitToPayload sets afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Validation;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Pure, stateless policy for the validate-items tool. Centralises every
    /// limit, clamp and behaviour rule so the response shape can be unit-tested
    /// without touching the CMS.
    /// </summary>
    internal static class ValidateItemsResponsePolicy
    {
        // Limits.
        public const int DefaultMaxItems = 50;
        /// <summary>
        /// Upper bound for the page scope; ResolveMaxItems lowers larger requests to this, so 300
        /// becomes 200.
        /// </summary>
        public const int HardMaxItems = 200;
        public const int DefaultMaxComponentsPerPage = 500;
        /// <summary>
        /// Equal to the default, so any request above 500 components per page resolves to 500.
        /// </summary>
        public const int HardMaxComponentsPerPage = 500;
        /// <summary>
        /// Ceiling on validated items across the whole run; ShouldStop compares the running count
        /// against it before each component.
        /// </summary>
        public const int HardMaxValidatedItems = 5000;
        public const int DefaultTimeBudgetMs = 20000;
        /// <summary>
        /// Requests below this value make ResolveTimeBudget throw instead of being raised to the
        /// minimum.
        /// </summary>
        public const int MinTimeBudgetMs = 1000;
        public const int HardMaxTimeBudgetMs = 45000;
        public const int HardMaxDepth = 100;
        /// <summary>
        /// 48 * 1024 = 49,152 bytes, the size the message text refers to as "48 KB".
        /// </summary>
        public const int MaxPayloadBytes = 48 * 1024;
        /// <summary>
        /// Per page or per component, findings beyond this count are removed during the second
        /// shrink step of FitToPayload.
        /// </summary>
        public const int MaxFindingsPerItem = 25;
        /// <summary>
        /// Finding messages get a longer limit than the other strings, which use MaxStringChars.
        /// </summary>
        public const int MaxMessageChars = 300;
        public const int MaxStringChars = 200;
        /// <summary>
        /// TruncateStrings keeps only the first 20 not-found entries; NotFoundCount still records
        /// the full count.
        /// </summary>
        public const int MaxNotFoundEntries = 20;

        /// <summary>
        /// Keys of summary.PagesByStatus. A page whose Status is not listed here is counted in no
        /// bucket. BuildMessage indexes "validated", "partial" and "skippedNoVersion" directly, so
        /// removing one of them makes that lookup throw KeyNotFoundException.
        /// </summary>
        private static readonly string[] Statuses =
        {
            "validated", "partial", "incomplete", "error",
            "skippedNoVersion", "accessDenied", "notStarted"
        };

        /// <summary>
        /// Keys of summary.PagesByCoverage; these match the strings that ResolveCoverage returns.
        /// </summary>
        private static readonly string[] Coverages =
        {
            "full", "capped", "interrupted", "unknown", "none"
        };

        // Highest level first.
        private static readonly ValidationLevel[] Levels =
        {
            ValidationLevel.Fatal, ValidationLevel.Critical, ValidationLevel.Error,
            ValidationLevel.Warning, ValidationLevel.Suggestion
        };

        /// <summary>
        /// Same strings that GoalSeverity returns; Summarize counts findings whose Severity equals
        /// each key.
        /// </summary>
        private static readonly string[] SeverityKeys =
        {
            "critical", "high", "medium", "low", "info"
        };

        /// <summary>
        /// Statuses that put a page on the execution retry list; validated, skippedNoVersion and
        /// accessDenied pages are never re-queued.
        /// </summary>
        private static readonly string[] RetryStatuses =
        {
            "partial", "incomplete", "error", "notStarted"
        };

        /// <summary>
        /// Lower-case level name used by the tool contract.
        /// </summary>
        public static string LevelName(ValidationLevel level)
        {
            // For example, ValidationLevel.Warning gives "warning"; the same names become the keys
            // of summary.CountsByLevel.
            return level.ToString().ToLowerInvariant();
        }

        public static bool TryParseLevel(string value, out ValidationLevel level)
        {
            // Parsing ignores case, so "WARNING" is accepted. Enum.TryParse also accepts a numeric
            // string such as "42" and returns an undefined value, which IsDefined then rejects.
            if (Enum.TryParse(value, true, out level)
                && Enum.IsDefined(typeof(ValidationLevel), level))
            {
                return true;
            }

            // Resets level so a rejected input never leaves a partially parsed value in the out
            // parameter.
            level = default;
            return false;
        }

        /// <summary>
        /// Severity bucket (critical, high, medium, low, info) for a level.
        /// </summary>
        public static string GoalSeverity(ValidationLevel level)
        {
            // Fatal and Critical share the "critical" bucket. Any value not listed, such as an
            // undefined numeric level, falls through to "info".
            switch (level)
            {
                case ValidationLevel.Critical:
                case ValidationLevel.Fatal:
                    return "critical";
                case ValidationLevel.Error: return "high";
                case ValidationLevel.Warning: return "medium";
                case ValidationLevel.Suggestion: return "low";
                default: return "info";
            }
        }

        public static bool TryParseMode(string value, out ItemValidationMode mode)
        {
            // Matching is ordinal and ignores case; a null value matches neither spelling and
            // returns false.
            if (string.Equals(value, "workflow", StringComparison.OrdinalIgnoreCase))
            {
                mode = ItemValidationMode.Workflow;
                return true;
            }

            if (string.Equals(value, "validateButton", StringComparison.OrdinalIgnoreCase))
            {
                mode = ItemValidationMode.ValidateButton;
                return true;
            }

            // On failure the out value is still Workflow, so callers must check the return value
            // rather than the mode.
            mode = ItemValidationMode.Workflow;
            return false;
        }

        // Clamps.

        public static int ResolveMaxItems(int? requested)
        {
            // null gives 50, 10 stays 10, and 300 is capped to 200.
            return Math.Min(requested ?? DefaultMaxItems, HardMaxItems);
        }

        public static int ResolveMaxComponentsPerPage(int? requested)
        {
            return Math.Min(requested ?? DefaultMaxComponentsPerPage, HardMaxComponentsPerPage);
        }

        public static int ResolveTimeBudget(int? requested)
        {
            // A missing request uses the 20,000 ms default; the minimum check runs after the
            // default is applied.
            var budget = requested ?? DefaultTimeBudgetMs;
            if (budget < MinTimeBudgetMs)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(requested), $"timeBudgetMs must be at least {MinTimeBudgetMs}");
            }

            // For example, 60,000 becomes 45,000, while 1,000 passes unchanged.
            return Math.Min(budget, HardMaxTimeBudgetMs);
        }

        public static int? ResolveMaxDepth(int? requested)
        {
            // null passes through unchanged as null rather than being replaced by a default.
            if (requested == null)
            {
                return null;
            }

            // Zero is accepted; only negative depths throw.
            if (requested.Value < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(requested), "maxDepth must be zero or greater");
            }

            // For example, 150 becomes 100.
            return Math.Min(requested.Value, HardMaxDepth);
        }

        /// <summary>
        /// Resolves which version of a component to validate. A component that
        /// is also embedded in the validated page is checked at the page's own
        /// version when that version exists; otherwise the newest version wins.
        /// Returns 0 when no positive version is available.
        /// </summary>
        public static int ResolveComponentVersion(bool isEmbeddedInThisPage, int pageVersion,
            IEnumerable<int> availableVersions)
        {
            // A null sequence counts as empty, and versions of zero or below are dropped before
            // any choice is made.
            var versions = (availableVersions ?? Enumerable.Empty<int>())
                .Where(version => version > 0)
                .ToArray();

            if (versions.Length == 0)
            {
                return 0;
            }

            // With available versions {1, 3, 5}: an embedded component on page version 3 gets 3;
            // an embedded component on page version 4, or a non-embedded component, gets 5.
            return isEmbeddedInThisPage && versions.Contains(pageVersion)
                ? pageVersion
                : versions.Max();
        }

        /// <summary>
        /// Why a page group should stop before validating its next component,
        /// or null to continue. The time budget and validated-item ceiling are
        /// checked before each component, never mid-item; the first page group
        /// always proceeds so timeBudgetMs:1000 reaches at least one item.
        /// </summary>
        public static string ShouldStop(bool isFirstUnit, long elapsedMs, int timeBudgetMs, int validatedCount)
        {
            // The budget check is skipped only for the first unit. With budget 1,000 and 1,200 ms
            // elapsed, a later unit gets "timeBudget" but the first unit continues.
            if (!isFirstUnit && elapsedMs >= timeBudgetMs)
            {
                return "timeBudget";
            }

            // This ceiling applies to the first unit too. When both limits are hit, the
            // time-budget reason is returned because it is checked first.
            if (validatedCount >= HardMaxValidatedItems)
            {
                return "validatedItemLimit";
            }

            return null;
        }

        /// <summary>
        /// Page status by precedence: error beats partial beats incomplete
        /// beats validated. buildFailed is the form or saving-item build;
        /// serviceFailed is any failure after that point, within the page's
        /// own page-level run or in a shared-component drain.
        /// </summary>
        public static string ResolvePageStatus(
            bool buildFailed,
            bool serviceFailed,
            bool stoppedMidPage,
            bool hasValidatorErrors,
            bool hasSharedValidatorErrors,
            bool collectionFailed)
        {
            // For example, buildFailed together with stoppedMidPage yields "error", not "partial".
            if (buildFailed || serviceFailed)
            {
                return "error";
            }

            if (stoppedMidPage)
            {
                return "partial";
            }

            // Validator errors on the page or in shared components, or a failed component
            // collection, all downgrade an otherwise complete page to "incomplete".
            if (hasValidatorErrors || hasSharedValidatorErrors || collectionFailed)
            {
                return "incomplete";
            }

            return "validated";
        }

        /// <summary>
        /// Component coverage: none when components aren't included or the
        /// page was skipped outright, unknown when collection failed, then
        /// interrupted, then clipped by the per-page cap or full.
        /// </summary>
        public static string ResolveCoverage(
            bool includeComponents,
            bool skipped,
            bool collectionFailed,
            bool stoppedMidPage,
            bool clipped)
        {
            // A skipped page reports "none" even when collectionFailed is also set, because this
            // check comes first.
            if (!includeComponents || skipped)
            {
                return "none";
            }

            if (collectionFailed)
            {
                return "unknown";
            }

            if (stoppedMidPage)
            {
                return "interrupted";
            }

            // clipped only matters once none of the earlier conditions applied.
            return clipped ? "capped" : "full";
        }

        /// <summary>
        /// Pages to re-run (execution), pages whose findings were omitted
        /// (results) and pages clipped by the component cap.
        /// </summary>
        public static RetryLists BuildRetryLists(IEnumerable<ValidatedPageGroup> pages)
        {
            // All three lists are created up front, so they are non-null even when there are no
            // pages.
            var lists = new RetryLists
            {
                Execution = new List<RetryDescriptor>(),
                Results = new List<RetryDescriptor>(),
                CappedCoverage = new List<RetryDescriptor>()
            };

            foreach (var page in pages ?? Enumerable.Empty<ValidatedPageGroup>())
            {
                // The status is matched by exact string; a null or unlisted status adds nothing.
                if (RetryStatuses.Contains(page.Status))
                {
                    lists.Execution.Add(Descriptor(page, false));
                }

                // FindingsOmitted is nullable, and null counts as not omitted.
                if (page.FindingsOmitted ?? false)
                {
                    lists.Results.Add(Descriptor(page, false));
                }

                // Only capped-coverage entries carry ComponentsFound, so a caller can see how far
                // the page exceeded the cap.
                if (page.Coverage == "capped")
                {
                    lists.CappedCoverage.Add(Descriptor(page, true));
                }
            }

            return lists;
        }

        public static void FilterByMinLevel(IEnumerable<ValidatedPageGroup> pages, ValidationLevel minLevel)
        {
            // Changes each page in place; a null page sequence does nothing.
            foreach (var page in pages ?? Enumerable.Empty<ValidatedPageGroup>())
            {
                // A page or component left with no findings gets null rather than an empty list.
                page.Findings = Filter(page.Findings, minLevel);
                if (page.Components != null)
                {
                    foreach (var component in page.Components)
                    {
                        component.Findings = Filter(component.Findings, minLevel);
                    }
                }

                // FindingCount is recomputed after filtering and covers the page's own findings
                // plus all of its components' findings.
                page.FindingCount = CountFindings(page);
            }
        }

        public static ValidateItemsSummary Summarize(IEnumerable<ValidatedPageGroup> pageSource, int validatedItems,
            long durationMs, bool scopeTruncated, string stopReason)
        {
            // Materialised once because the page list is enumerated many times below.
            var pages = (pageSource ?? Enumerable.Empty<ValidatedPageGroup>()).ToList();
            var findings = pages.SelectMany(AllFindings).ToList();
            var errors = pages.SelectMany(AllErrors).ToList();

            var summary = new ValidateItemsSummary();
            summary.PagesInScope = pages.Count;
            // Every status key is present, with zero when no page has that status; BuildMessage
            // relies on this.
            summary.PagesByStatus = Statuses.ToDictionary(
                key => key,
                key => pages.Count(page => page.Status == key));
            summary.PagesByCoverage = Coverages.ToDictionary(
                key => key,
                key => pages.Count(page => page.Coverage == key));
            summary.ComponentsValidated = pages.Sum(page => page.ComponentsValidated);
            summary.ComponentsSkippedNoVersion = pages.Sum(page => page.ComponentsSkippedNoVersion);
            summary.ComponentsShared = pages.Sum(page => page.ComponentsShared);
            summary.ComponentsAccessDenied = pages.Sum(page => page.ComponentsAccessDenied);
            summary.ValidatedItems = validatedItems;
            // Counts items, not findings. A page with 3 findings and two components, one of which
            // has findings, adds 2.
            summary.ItemsWithFindings =
                pages.Sum(page => (page.Findings?.Count ?? 0) > 0 ? 1 : 0)
                + pages.Sum(page => page.Components?.Count(component => (component.Findings?.Count ?? 0) > 0) ?? 0);
            summary.FindingCount = findings.Count;
            // Errors whose Kind is neither "build" nor "run" fall into neither bucket.
            summary.ValidatorErrors = new Dictionary<string, int>
            {
                ["build"] = errors.Count(error => error.Kind == "build"),
                ["run"] = errors.Count(error => error.Kind == "run")
            };
            // Each level is counted by equality, not by threshold, so the buckets do not overlap.
            summary.CountsByLevel = Levels.ToDictionary(
                LevelName,
                level => findings.Count(finding => finding.LevelValue == level));
            summary.SeverityCounts = SeverityKeys.ToDictionary(
                key => key,
                key => findings.Count(finding => finding.Severity == key));
            summary.DurationMs = durationMs;
            summary.ScopeTruncated = scopeTruncated;
            summary.StopReason = stopReason;
            // Built from the same materialised pages; FitToPayload rebuilds these lists after it
            // changes omission flags.
            summary.Retry = BuildRetryLists(pages);
            return summary;
        }

        /// <summary>
        /// Shrinks the response until it fits maxBytes: first long strings are
        /// shortened, then findings are capped per item, then findings are
        /// dropped page by page from the end, and finally pages are compacted.
        /// </summary>
        public static void FitToPayload(ValidateItemsResponse response, Func<ValidateItemsResponse, int> utf8Size,
            int maxBytes)
        {
            // Nothing changes when the response already fits, or when the response or the size
            // function is null. The size function is called again after each shrink step.
            if (response == null || utf8Size == null || utf8Size(response) <= maxBytes)
            {
                return;
            }

            // Only ValidatedPageGroup entries are worked on. The list holds the same objects as
            // response.Pages, so edits to a page show in the response until the final compact step
            // replaces them.
            var pages = response.Pages.OfType<ValidatedPageGroup>().ToList();
            // Set before any shrinking, so the flag is reported even if shortening strings alone
            // is enough.
            response.Summary.OutputTruncated = true;

            // Step one shortens strings; it also trims the not-found list and records its full
            // count.
            TruncateStrings(response, pages);
            if (utf8Size(response) <= maxBytes)
            {
                return;
            }

            foreach (var page in pages)
            {
                // For example, 40 page findings keep 25, add 15 to OmittedFindings, and count one
                // omitted item.
                CapFindings(page, page.Findings, count =>
                {
                    page.OmittedFindings = page.OmittedFindings.GetValueOrDefault() + count;
                    page.OmittedItemsWithFindingsCount++;
                });

                if (page.Components != null)
                {
                    foreach (var component in page.Components)
                    {
                        // CapFindings calls back at most once per list, so this local ends up
                        // holding that single omitted count.
                        var omitted = 0;
                        CapFindings(page, component.Findings, count =>
                        {
                            omitted += count;
                            component.OmittedFindings = omitted;
                            page.OmittedItemsWithFindingsCount++;
                        });
                    }
                }
            }

            // Recomputes the omission totals and the retry lists, since pages may now have
            // FindingsOmitted set and belong in the results list.
            RefreshOmissionSummary(response, pages);
            if (utf8Size(response) <= maxBytes)
            {
                return;
            }

            // Works from the last page backwards and measures the size before each page, so it
            // stops as soon as the response fits and earlier pages keep their findings.
            for (var index = pages.Count - 1; index >= 0 && utf8Size(response) > maxBytes; index--)
            {
                var page = pages[index];
                var shownFindings = CountFindings(page);
                var componentOmitted = page.Components?.Sum(component => component.OmittedFindings.GetValueOrDefault()) ?? 0;
                // An item counts as newly omitted only if it still shows findings and had none
                // omitted by the capping step, so no item is counted twice.
                var pageNewlyOmitted = (page.Findings?.Count ?? 0) > 0 && !(page.OmittedFindings > 0) ? 1 : 0;
                var componentsNewlyOmitted = page.Components?.Count(component =>
                    (component.Findings?.Count ?? 0) > 0 && !(component.OmittedFindings > 0)) ?? 0;

                if (shownFindings > 0)
                {
                    page.FindingsOmitted = true;
                }

                // For example, 15 findings already omitted on the page, 35 still shown across the
                // page and its components, and 5 omitted from components give 55.
                var totalOmitted = page.OmittedFindings.GetValueOrDefault() + shownFindings + componentOmitted;
                if (totalOmitted > 0)
                {
                    page.OmittedFindings = totalOmitted;
                }

                page.OmittedItemsWithFindingsCount += pageNewlyOmitted + componentsNewlyOmitted;
                // Dropping the detail lists leaves FindingCount unchanged, so counts in the page
                // stay complete.
                page.Findings = null;
                page.Components = null;
            }

            RefreshOmissionSummary(response, pages);
            if (utf8Size(response) <= maxBytes)
            {
                return;
            }

            // Last resort: each page is replaced by its compact form, and CompactKeys below maps
            // the short keys back to their full names.
            response.Pages = pages.Select<ValidatedPageGroup, object>(page => page.ToCompact()).ToList();
            // Keeps the count recorded earlier before the list is dropped, or falls back to the
            // current list size.
            response.NotFoundCount = response.NotFoundCount ?? response.NotFound?.Count ?? 0;
            response.NotFound = null;
            response.Summary.Compact = true;
            response.Summary.SharedDetailsOmitted = true;
            // Detailed retry lists are replaced by a marker saying they were left out.
            response.Summary.Retry = new RetryLists { Omitted = true };
            response.Summary.CompactKeys = new Dictionary<string, string>
            {
                ["i"] = "id",
                ["v"] = "version",
                ["s"] = "status",
                ["c"] = "coverage",
                ["f"] = "findingCount",
                ["cf"] = "componentsFound",
                ["cv"] = "componentsValidated",
                ["sf"] = "sharedFindings",
                ["se"] = "sharedValidatorErrors",
                ["e"] = "validatorErrorCount",
                ["o"] = "findingsOmitted"
            };
        }

        public static string BuildMessage(ValidateItemsResponse response)
        {
            // Expects a summary produced by Summarize; the fixed status keys below must be
            // present.
            var summary = response.Summary;
            var validatedPages = summary.PagesByStatus["validated"];
            var partialPages = summary.PagesByStatus["partial"];
            var validatorErrors = summary.ValidatorErrors.Values.Sum();
            // Levels with zero findings are left out, giving text such as "2 error, 5 warning".
            var levelCounts = string.Join(", ", summary.CountsByLevel
                .Where(pair => pair.Value > 0)
                .Select(pair => pair.Value + " " + pair.Key));

            // The duration is shown in seconds with one decimal, so 1,234 ms reads "1.2 s".
            var message = $"Validated {validatedPages} page(s) fully and {partialPages} partially with {summary.ComponentsValidated} component(s) in \"{response.Language}\" ({response.Mode} mode) in {summary.DurationMs / 1000d:0.0} s: {summary.ItemsWithFindings} item(s) have {summary.FindingCount} finding(s) at level {response.MinLevel} or above{(levelCounts.Length > 0 ? " (" + levelCounts + ")" : string.Empty)}; {validatorErrors} validator error(s).";

            // Prefers NotFoundCount, because the list itself may have been trimmed to 20 entries
            // or removed in compact mode.
            var notFoundCount = response.NotFoundCount ?? response.NotFound?.Count ?? 0;
            if (notFoundCount > 0)
            {
                // In compact mode NotFound is null, so only the count is reported, without the
                // IDs.
                var notFoundList = response.NotFound?.Count > 0
                    ? ": " + string.Join(", ", response.NotFound)
                    : string.Empty;
                message += $" {notFoundCount} requested item(s) were not found and not validated{notFoundList}. Check these IDs or paths against the ones you were given.";
            }

            var skippedPages = summary.PagesByStatus["skippedNoVersion"];
            if (skippedPages > 0)
            {
                message += $" {skippedPages} page(s) skipped: no version in \"{response.Language}\".";
            }

            if (!string.IsNullOrEmpty(summary.StopReason))
            {
                // scopeTruncated is passed along so that one guidance string covers both the stop
                // reason and a cut scope.
                message += " " + BuildTruncationGuidance(summary.StopReason, summary.ScopeTruncated, response.MaxItems);
            }
            else if (summary.ScopeTruncated)
            {
                // With no stop reason, only the scope-cut guidance is added.
                message += " " + BuildTruncationGuidance(null, true, response.MaxItems);
            }

            if (summary.Retry?.Execution?.Count > 0)
            {
                message += $" Re-run summary.retry.execution ({summary.Retry.Execution.Count} page(s)).";
            }

            if (summary.Retry?.CappedCoverage?.Count > 0)
            {
                message += $" {summary.Retry.CappedCoverage.Count} page(s) exceed the component cap (summary.retry.cappedCoverage).";
            }

            if (summary.OutputTruncated)
            {
                // The re-fetch hint depends on the mode: compact output has no retry lists, so it
                // points to the "o" flag instead.
                message += summary.Compact
                    ? $" Output reached the 48 KB cap; findings for {summary.OmittedItemsWithFindings} item(s) were omitted (re-fetch pages with o=true); statuses and counts are complete."
                    : $" Output reached the 48 KB cap; findings for {summary.OmittedItemsWithFindings} item(s) were omitted (see summary.retry.results); statuses and counts are complete.";
            }

            return message;
        }

        public static string BuildTruncationGuidance(string stopReason, bool scopeTruncated, int maxItems)
        {
            // An unknown stop reason with no scope cut gives an empty string.
            var parts = new List<string>();
            if (stopReason == "timeBudget")
            {
                parts.Add("Stopped on the time budget; re-run summary.retry.execution.");
            }
            else if (stopReason == "validatedItemLimit")
            {
                parts.Add("Stopped at the validated-item limit; re-run summary.retry.execution.");
            }

            if (scopeTruncated)
            {
                // maxItems should be the value resolved by ResolveMaxItems, since it is quoted as
                // the scope limit.
                parts.Add($"Scope was cut at {maxItems} page(s); pages beyond it are not listed. Narrow the root, lower maxDepth, or enumerate with get-descendants first.");
            }

            return string.Join(" ", parts);
        }

        private static RetryDescriptor Descriptor(ValidatedPageGroup page, bool includeComponentsFound)
        {
            // ComponentsFound is set only on request and stays null otherwise.
            return new RetryDescriptor
            {
                Id = page.Id,
                Language = page.Language,
                Version = page.Version,
                ComponentsFound = includeComponentsFound ? page.ComponentsFound : (int?)null
            };
        }

        private static List<ValidatedFinding> Filter(List<ValidatedFinding> findings, ValidationLevel minLevel)
        {
            // Keeps findings whose level is at least minLevel under the enum's own ordering; a
            // null list stays null.
            var kept = findings?.Where(finding => finding.LevelValue >= minLevel).ToList();
            // An empty result becomes null, matching an item that never had findings.
            return kept != null && kept.Count > 0 ? kept : null;
        }

        private static IEnumerable<ValidatedFinding> AllFindings(ValidatedPageGroup page)
        {
            // Lazy sequence: the page's own findings first, then each component's findings in
            // order; null lists are skipped.
            foreach (var finding in page.Findings ?? Enumerable.Empty<ValidatedFinding>())
            {
                yield return finding;
            }

            foreach (var component in page.Components ?? Enumerable.Empty<ValidatedComponentEntry>())
            {
                foreach (var finding in component.Findings ?? Enumerable.Empty<ValidatedFinding>())
                {
                    yield return finding;
                }
            }
        }

        private static IEnumerable<ValidatorErrorEntry> AllErrors(ValidatedPageGroup page)
        {
            // Same traversal as AllFindings, applied to validator errors.
            foreach (var error in page.ValidatorErrors ?? Enumerable.Empty<ValidatorErrorEntry>())
            {
                yield return error;
            }

            foreach (var component in page.Components ?? Enumerable.Empty<ValidatedComponentEntry>())
            {
                foreach (var error in component.ValidatorErrors ?? Enumerable.Empty<ValidatorErrorEntry>())
                {
                    yield return error;
                }
            }
        }

        private static int CountFindings(ValidatedPageGroup page)
        {
            // Counts both page findings and component findings; used for FindingCount and when
            // dropping findings in FitToPayload.
            return AllFindings(page).Count();
        }

        private static void CapFindings(ValidatedPageGroup page, List<ValidatedFinding> findings, Action<int> setOmitted)
        {
            // A list of exactly 25 findings is left untouched, and no callback is made.
            if (findings == null || findings.Count <= MaxFindingsPerItem)
            {
                return;
            }

            var omitted = findings.Count - MaxFindingsPerItem;
            // Keeps the first 25 findings in their current order and removes the rest in place.
            findings.RemoveRange(MaxFindingsPerItem, omitted);
            setOmitted(omitted);
            // The page is flagged even when only a component was capped, so the page appears in
            // the results retry list.
            page.FindingsOmitted = true;
        }

        private static void RefreshOmissionSummary(ValidateItemsResponse response, List<ValidatedPageGroup> pages)
        {
            response.Summary.OutputTruncated = true;
            // Totals omitted findings at both page and component level; called after each shrink
            // step that changes them.
            response.Summary.OmittedFindings =
                pages.Sum(page => page.OmittedFindings.GetValueOrDefault())
                + pages.Sum(page => page.Components?.Sum(component => component.OmittedFindings.GetValueOrDefault()) ?? 0);
            response.Summary.OmittedItemsWithFindings = pages.Sum(page => page.OmittedItemsWithFindingsCount);
            response.Summary.Retry = BuildRetryLists(pages);
        }

        private static void TruncateStrings(ValidateItemsResponse response, List<ValidatedPageGroup> pages)
        {
            if (response.NotFound != null)
            {
                // The full count is stored before the list is trimmed, so the count can still be
                // reported after trimming.
                response.NotFoundCount = response.NotFound.Count;
                response.NotFound = response.NotFound
                    .Take(MaxNotFoundEntries)
                    .Select(value => Truncate(value, MaxStringChars))
                    .ToList();
            }

            foreach (var page in pages)
            {
                page.Name = Truncate(page.Name, MaxStringChars);
                page.Path = Truncate(page.Path, MaxStringChars);
                page.TemplateName = Truncate(page.TemplateName, MaxStringChars);
                page.Error = Truncate(page.Error, MaxStringChars);
                page.ComponentsError = Truncate(page.ComponentsError, MaxStringChars);
                TruncateErrors(page.ValidatorErrors);
                TruncateFindings(page.Findings);

                foreach (var component in page.Components ?? Enumerable.Empty<ValidatedComponentEntry>())
                {
                    component.ComponentType = Truncate(component.ComponentType, MaxStringChars);
                    component.Placeholder = Truncate(component.Placeholder, MaxStringChars);
                    TruncateErrors(component.ValidatorErrors);
                    TruncateFindings(component.Findings);
                }
            }
        }

        private static void TruncateErrors(IEnumerable<ValidatorErrorEntry> errors)
        {
            foreach (var error in errors ?? Enumerable.Empty<ValidatorErrorEntry>())
            {
                error.Validator = Truncate(error.Validator, MaxStringChars);
                error.ValidatorType = Truncate(error.ValidatorType, MaxStringChars);
                error.Message = Truncate(error.Message, MaxStringChars);
            }
        }

        private static void TruncateFindings(IEnumerable<ValidatedFinding> findings)
        {
            foreach (var finding in findings ?? Enumerable.Empty<ValidatedFinding>())
            {
                finding.FieldName = Truncate(finding.FieldName, MaxStringChars);
                finding.Validator = Truncate(finding.Validator, MaxStringChars);
                finding.Message = Truncate(finding.Message, MaxMessageChars);
            }
        }

        private static string Truncate(string value, int maxChars)
        {
            // null and empty values come back as they are.
            if (string.IsNullOrEmpty(value) || value.Length <= maxChars)
            {
                return value;
            }

            // The result is exactly maxChars long: a 250-character value with a 200 limit becomes
            // 199 characters plus "…". Math.Max keeps a zero limit from giving a negative
            // substring length.
            return value.Substring(0, Math.Max(0, maxChars - 1)) + "…";
        }
    }
}
