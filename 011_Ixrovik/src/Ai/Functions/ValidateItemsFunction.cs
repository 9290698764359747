/*
 * Validates content pages against each item's own store rules, and optionally their descendants
 * and component datasource items, as the validate-items agent tool. ExecuteAsync checks the
 * arguments and resolves each entry to an item row. It collects those rows into a deduplicated
 * scope capped at maxItems, then applies the limited-preview filter before any validation runs. It
 * then walks the scope in order under a time budget, running ContractValidation per page and per
 * component datasource. Component results are cached by item key, so a datasource reused on
 * several pages is validated once and attributed to the first page that reached it.
 * ValidateItemsResponsePolicy helpers decide limits, stop points, statuses, coverage, the summary
 * and payload fitting, and the response is serialized with nulls omitted.
 */
using System.Diagnostics;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Ai.Clients;
using Ixrovik.ComponentProviders;
using Ixrovik.ComponentProviders.SchemaProviders;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Validation;

namespace Ixrovik.Ai.Functions;

/// <summary>Contract-native page validation over explicit item descriptors.</summary>
public sealed class ValidateItemsFunction : BaseAgentFunction
{
    /// <summary>
    /// Used only to narrow the scope for limited preview users, after the scope is built and before
    /// validation starts.
    /// </summary>
    private readonly IAgentAccessService _agentAccessService;
    /// <summary>
    /// Supplies the component provider for each page; CollectFlatComponents returns no components
    /// when it is null.
    /// </summary>
    private readonly ComponentsProviderFactory _componentsProviderFactory;
    /// <summary>
    /// Optional; when it is null or yields no placeholders, every root placeholder of the page is
    /// used.
    /// </summary>
    private readonly SchemaFactory _schemaFactory;

    public ValidateItemsFunction(
        ITraceLog traceLog,
        IAgentAccessService agentAccessService,
        ComponentsProviderFactory componentsProviderFactory,
        SchemaFactory schemaFactory)
        : base(traceLog)
    {
        _agentAccessService = agentAccessService;
        _componentsProviderFactory = componentsProviderFactory;
        _schemaFactory = schemaFactory;
    }

    public override string FunctionName => "validate-items";
    public override string DefaultFolderName => "Content";

    /// <summary>
    /// Text shown to the model. Its 1-200 items range matches the check in ValidateArguments, while
    /// the other stated defaults are applied by ValidateItemsResponsePolicy, so edits should keep
    /// the text and the code in step.
    /// </summary>
    public override string Description =>
        "Runs each page's own store validation rules (the rules its content type "
        + "or template declares - required, length, pattern, broken links and the "
        + "like) over pages and returns structured failing findings. Accepts item IDs "
        + "or paths, optionally {id, path, version} entries, descendants, and component "
        + "datasource items (includeComponents defaults to true). Every page has a "
        + "status and coverage. Re-run summary.retry.execution; re-fetch "
        + "summary.retry.results; cappedCoverage requires a higher component cap. "
        + "Compact responses omit those lists: retry s=partial/incomplete/error/"
        + "notStarted, re-fetch o=true, and treat c=capped as permanent. "
        + "Read-only. Best-effort time budget defaults to 20 seconds; validator, "
        + "component collection, and scope traversal work can overrun it. Use "
        + "10-20 pages per call with components (about 100 without).";

    /// <summary>
    /// Builds the JSON schema of the tool arguments: each items element may be a plain string or an
    /// object with id, path, version and store, and only items is required.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        return Task.FromResult(new GptFunctionParameters
        {
            properties = new Dictionary<string, GptFunctionParameter>
            {
                ["items"] = new()
                {
                    type = "array",
                    description = "One to 200 item GUIDs/paths (in the call's store) or objects with id or path, optional version and optional store (the item's own; the call's when left out).",
                    items = new ArrayItems
                    {
                        OneOf = [
                            new GptFunctionParameter { type = "string" },
                            new GptFunctionParameter
                            {
                                type = "object",
                                properties = new Dictionary<string, GptFunctionParameter>
                                {
                                    ["id"] = new() { type = "string" },
                                    ["path"] = new() { type = "string" },
                                    ["version"] = new() { type = "integer" },
                                    ["store"] = new() { type = "string", description = "The item's exact content store id; the call's store when left out." }
                                }
                            }
                        ]
                    }
                },
                ["language"] = StringParameter("Language for the whole call; defaults to en."),
                ["store"] = StringParameter("Exact content store id of the items, as their rows name it under 'store'; required unless every items entry names its own store."),
                ["version"] = IntegerParameter("Default root-item version; zero or omitted means latest."),
                ["includeSubitems"] = BooleanParameter("Include descendants; defaults to false."),
                ["maxDepth"] = IntegerParameter("Maximum descendant depth; capped at 100."),
                ["includeComponents"] = BooleanParameter("Validate component datasources; defaults to true."),
                ["maxComponentsPerPage"] = IntegerParameter("Component validation cap per page; defaults to and is capped at 500."),
                ["mode"] = EnumParameter("Validation mode; defaults to workflow.", "workflow", "validateButton"),
                ["minLevel"] = EnumParameter(
                    "Minimum returned finding level; defaults to warning.",
                    "suggestion", "warning", "error", "critical", "fatal"),
                ["maxItems"] = IntegerParameter("Page scope cap; defaults to 50 and is capped at 200."),
                ["timeBudgetMs"] = IntegerParameter("Best-effort execution budget, 1000-45000 ms; defaults to 20000.")
            },
            required = ["items"]
        });
    }

    /// <summary>
    /// Runs one call end to end: check and parse arguments, build the page scope, filter it,
    /// validate pages and components under the time budget, then summarize, fit and serialize the
    /// response. It returns null until isComplete is set, and bad input yields an error result
    /// rather than an exception.
    /// </summary>
    public override async Task<ToolCallResult> ExecuteAsync(
        string args,
        string callId,
        bool isComplete,
        AgentFunctionCallContext context,
        User? user = null)
    {
        if (!isComplete)
            return null!;
        if (string.IsNullOrWhiteSpace(args))
            return Error("Arguments are required");

        // A null result from parsing is answered as invalid arguments.
        var request = ParseFunctionArgs<ValidateItemsArgs>(args);
        if (request == null)
            return Error("Invalid arguments");

        // Returns the first broken rule as a message, or null when every check passes.
        var validation = ValidateArguments(request);
        if (validation != null)
            return Error(validation);

        string languageName;
        try
        {
            // A blank language falls back to en; the normalized name is then used for every
            // resolution and is echoed in the response.
            if (!LanguageNameFormat.TryNormalize(string.IsNullOrWhiteSpace(request.Language) ? "en" : request.Language, out languageName))
                return Error("Invalid language: " + request.Language);
        }
        catch (Exception ex)
        {
            // Exceptions from normalization become an error result instead of failing the tool
            // call.
            return Error("Invalid language: " + ex.Message);
        }
        // An absent mode or minLevel takes the default workflow or warning before parsing.
        if (!ValidateItemsResponsePolicy.TryParseMode(request.Mode ?? "workflow", out var mode))
            return Error("Unknown mode; use workflow or validateButton");
        if (!ValidateItemsResponsePolicy.TryParseLevel(request.MinLevel ?? "warning", out var minLevel))
            return Error("Unknown minLevel; use suggestion, warning, error, critical, or fatal");

        // Caps and defaults come from the policy, so these locals hold the effective limits that
        // are also reported back in the response.
        var maxItems = ValidateItemsResponsePolicy.ResolveMaxItems(request.MaxItems);
        var maxComponents = ValidateItemsResponsePolicy.ResolveMaxComponentsPerPage(request.MaxComponentsPerPage);
        var maxDepth = ValidateItemsResponsePolicy.ResolveMaxDepth(request.MaxDepth);
        var timeBudget = ValidateItemsResponsePolicy.ResolveTimeBudget(request.TimeBudgetMs);
        // Components are validated unless the caller explicitly sends false.
        var includeComponents = request.IncludeComponents ?? true;
        var notFound = new List<string>();
        var scope = new List<ScopePage>();
        // Case-insensitive dedup set keyed by ItemKey (id, locale, version), shared with
        // AddScopePage, so an item named twice, or reached both directly and as a descendant,
        // enters the scope once.
        var seenScope = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var listingRefused = false;
        // Child lister handed to the traversal. A null listing is recorded as a refusal and
        // treated as no children, so the traversal goes on and the call is later reported as
        // truncated.
        Func<AgentItemRow, Task<IEnumerable<AgentItemRow>>> listChildren = async parent =>
        {
            var children = await GetChildrenAsync(parent);
            if (children != null)
                return children;
            listingRefused = true;
            return Enumerable.Empty<AgentItemRow>();
        };
        var truncated = false;

        // Items is non-null here because ValidateArguments rejects null or empty lists.
        foreach (var token in request.Items!)
        {
            // The cap is checked before each entry, so truncation is flagged only when an entry is
            // left unprocessed; e.g. with maxItems 2 and three entries that each add one page, the
            // third entry sets truncated.
            if (scope.Count >= maxItems)
            {
                truncated = true;
                break;
            }
            // Plain strings carry the call's version; objects may override it with their own.
            var itemRequest = ParseItemRequest(token, request.Version);
            // id wins over path when both are given. A plain string arrives as Id and may still be
            // a path, which ResolvePageItemWithReason tells apart by trying a GUID parse.
            var identifier = !string.IsNullOrWhiteSpace(itemRequest.Id) ? itemRequest.Id : itemRequest.Path;
            // Zero or negative versions become null, meaning latest; the entry's own store takes
            // precedence over the call's store.
            var page = ResolvePageItemWithReason(identifier, languageName,
                itemRequest.Version > 0 ? itemRequest.Version : null,
                itemRequest.Store ?? request.Store, out var refusal);
            if (page == null)
            {
                // Unresolvable identifiers are reported as not found instead of failing the call.
                notFound.Add(ContractAgentReads.NotFound(identifier, refusal));
                continue;
            }
            // Inaccessible or versionless pages still enter the scope with a marked status, so
            // they appear in the response.
            AddScopePage(page, context, user, scope, seenScope);
            // Descendants are listed only for pages the caller can access, and only while the
            // scope still has room.
            if (request.IncludeSubitems == true
                && scope.Count < maxItems
                && HasExplicitItemAccess(page, context, user))
            {
                // The traversal budget is the remaining room: e.g. maxItems 50 with 12 pages
                // already in scope allows up to 38 more items, bounded by maxDepth. Returned items
                // still pass through the dedup in AddScopePage.
                var resolved = await BoundedDescendantTraversal.TraverseAsync(
                    page,
                    listChildren,
                    item => item.Id,
                    maxItems - scope.Count,
                    maxDepth);
                foreach (var child in resolved.Items)
                    AddScopePage(child, context, user, scope, seenScope);
                // Truncation from any traversal accumulates across entries.
                truncated |= resolved.Truncated;
            }
            else if (request.IncludeSubitems == true
                && scope.Count >= maxItems
                && HasExplicitItemAccess(page, context, user))
            {
                // The page fit inside maxItems but no room is left for its
                // descendants: probe for children so that a leaf page does
                // not read as a truncation.
                try
                {
                    // Any child found, or a thrown listing, marks the result truncated. A refused
                    // listing yields no children here, but it is caught by listingRefused below.
                    var probed = await listChildren(page);
                    truncated |= probed.Any();
                }
                catch
                {
                    truncated = true;
                }
            }
        }
        // A refused child listing anywhere in the scope makes the whole result truncated.
        truncated |= listingRefused;
        // Runs after the whole scope is known, so the access service sees all candidates in one
        // call; pages it denies are then skipped by the validation loop.
        await ApplyLimitedPreviewFilter(scope, context);

        // The time budget starts here, so scope building and the preview filter are not counted
        // against it.
        var timer = Stopwatch.StartNew();
        // Counts every validation attempt, page or component, whether it succeeded or failed; both
        // ShouldStop and the summary receive this count.
        var processed = 0;
        string? executionStopReason = null;
        // Keyed by the ItemKey of the datasource item and kept across pages, so a datasource used
        // on several pages is validated once and attributed to the first page that reached it.
        var cachedComponents = new Dictionary<string, CachedComponent>(StringComparer.OrdinalIgnoreCase);
        for (var pageIndex = 0; pageIndex < scope.Count; pageIndex++)
        {
            var entry = scope[pageIndex];
            var pageGroup = entry.Group;
            // Denied and versionless pages keep their status, and they never count as processed or
            // trigger a budget check.
            if (pageGroup.Status == "accessDenied" || pageGroup.Status == "skippedNoVersion")
                continue;
            // The first flag is true only for scope index zero. A non-null reason ends the loop
            // and is reported in the summary.
            executionStopReason = ValidateItemsResponsePolicy.ShouldStop(pageIndex == 0,
                timer.ElapsedMilliseconds, timeBudget, processed);
            if (executionStopReason != null)
                break;

            var pageTruncated = false;
            var pageErrored = false;
            // These flags feed ResolvePageStatus; pageTimedOut is also set whenever the page or
            // any of its components reports validator errors.
            var pageTimedOut = false;
            try
            {
                // Validates the page at its resolved store, id, locale and version, in the
                // validation moment chosen by mode.
                var outcome = await ContractValidation.RunAsync(null, entry.Item.StoreId,
                    entry.Item.Id, entry.Item.Locale, entry.Item.Version,
                    ToMoment(mode));
                processed++;
                // Findings below minLevel are dropped, and validator failures go to
                // ValidatorErrors instead of Findings.
                pageGroup.Findings = MapFindings(outcome, minLevel);
                pageGroup.ValidatorErrors = ValidatorErrorsOf(outcome);
                pageGroup.ValidatorErrorCount = pageGroup.ValidatorErrors?.Count ?? 0;
                if (pageGroup.ValidatorErrorCount > 0)
                    pageTimedOut = true;
                // At this point FindingCount covers page findings only; it is recomputed after the
                // loop to add component findings.
                pageGroup.FindingCount = pageGroup.Findings?.Count ?? 0;
            }
            catch (Exception ex)
            {
                // A thrown validation still counts as processed and leaves the page marked errored
                // with the exception message.
                processed++;
                pageErrored = true;
                pageGroup.Error = ex.Message;
            }

            var componentIncomplete = false;
            var componentErrored = false;
            var componentsCapped = false;
            if (includeComponents)
            {
                // The budget is checked again before collecting components, so a slow page
                // validation can stop the component phase. The page then counts as
                // component-incomplete, and the outer loop ends after its status is set.
                executionStopReason = ValidateItemsResponsePolicy.ShouldStop(false,
                    timer.ElapsedMilliseconds, timeBudget, processed);
                if (executionStopReason != null)
                {
                    componentIncomplete = true;
                }
                else
                {
                    List<ComponentData> components;
                    try
                    {
                        // A collection failure leaves an empty list and marks components errored,
                        // which both ResolvePageStatus and ResolveCoverage receive.
                        components = CollectFlatComponents(entry.Item);
                    }
                    catch (Exception ex)
                    {
                        components = [];
                        componentErrored = true;
                        pageGroup.ComponentsError = ex.Message;
                    }
                    // ComponentsFound is the full count before the cap; e.g. 620 components with a
                    // cap of 500 report 620 found, mark the page capped and validate at most the
                    // first 500.
                    pageGroup.ComponentsFound = components.Count;
                    componentsCapped = components.Count > maxComponents;
                    foreach (var component in components.Take(maxComponents))
                    {
                        // The budget is checked before each component; a stop here leaves the
                        // remaining components unvalidated and also ends the outer loop.
                        executionStopReason = ValidateItemsResponsePolicy.ShouldStop(false,
                            timer.ElapsedMilliseconds, timeBudget, processed);
                        if (executionStopReason != null)
                        {
                            componentIncomplete = true;
                            break;
                        }

                        // ownerId is set only for datasources owned by a page other than this one.
                        var owner = ResolveDatasource(component, entry.Item, languageName, out var ownerId);
                        // A missing datasource item, or one with no version, is counted as skipped
                        // rather than validated.
                        if (owner == null || owner.Version <= 0)
                        {
                            pageGroup.ComponentsSkippedNoVersion++;
                            continue;
                        }
                        // Access is checked per datasource item, independently of the page's own
                        // access.
                        if (!HasExplicitItemAccess(owner, context, user))
                        {
                            pageGroup.ComponentsAccessDenied++;
                            continue;
                        }

                        // On a cache hit the datasource was already validated, for an earlier page
                        // or earlier on this page. Its counts are added here as shared instead of
                        // validating again, and its entry is attached to the page that first
                        // validated it.
                        var key = ItemKey(owner);
                        if (cachedComponents.TryGetValue(key, out var cached))
                        {
                            pageGroup.ComponentsShared++;
                            pageGroup.SharedFindings += cached.FindingCount;
                            pageGroup.SharedValidatorErrors += cached.ValidatorErrorCount;
                            // Shared validator errors mark this page the same way its own
                            // validator errors do.
                            if (cached.ValidatorErrorCount > 0)
                                pageTimedOut = true;
                            EnsureSharedDetail(cached, pageGroup.Id);
                            continue;
                        }

                        ContentValidationAnswer? componentOutcome = null;
                        Exception? componentError = null;
                        try
                        {
                            // A thrown run is kept and turned into a validator error entry by
                            // BuildComponentEntry, rather than failing the page.
                            componentOutcome = await ContractValidation.RunAsync(null,
                                owner.StoreId, owner.Id, owner.Locale, owner.Version,
                                ToMoment(mode));
                        }
                        catch (Exception ex)
                        {
                            componentError = ex;
                        }
                        // Every attempted component validation counts, whether it
                        // produced findings or failed.
                        processed++;
                        pageGroup.ComponentsValidated++;
                        // entry2 holds the mapped findings and validator errors of this
                        // datasource.
                        var entry2 = BuildComponentEntry(component, owner, ownerId, componentOutcome, componentError, minLevel);
                        var entryFindings = entry2.Findings?.Count ?? 0;
                        var entryErrors = entry2.ValidatorErrors?.Count ?? 0;
                        // Component validator errors are added to the page's count now; component
                        // findings reach FindingCount only in the recount after the loop.
                        pageGroup.ValidatorErrorCount += entryErrors;
                        if (entryErrors > 0)
                            pageTimedOut = true;
                        // Cached even when clean, so later pages reuse the result without running
                        // the validation again.
                        cachedComponents[key] = new CachedComponent
                        {
                            Entry = entry2,
                            OwnerPage = pageGroup,
                            FindingCount = entryFindings,
                            ValidatorErrorCount = entryErrors
                        };
                        // A clean, unshared entry is left out of the page's list;
                        // EnsureSharedDetail attaches it later if another page reaches the same
                        // datasource.
                        if (entryFindings > 0 || entryErrors > 0 || entry2.IsShared)
                            AddComponent(pageGroup, entry2);
                    }
                }
            }

            // Status and coverage are set for every page the loop reaches, including one that
            // stopped partway through its components. Pages after a break stay notStarted with
            // coverage none.
            pageGroup.Status = ValidateItemsResponsePolicy.ResolvePageStatus(
                pageTruncated, pageErrored, componentIncomplete, pageTimedOut,
                pageGroup.SharedValidatorErrors > 0, componentErrored);
            pageGroup.Coverage = ValidateItemsResponsePolicy.ResolveCoverage(
                includeComponents, false, componentErrored, componentIncomplete, componentsCapped);
            // An incomplete component phase ends the whole run, so no later page is started once
            // the budget is exceeded.
            if (componentIncomplete)
                break;
        }
        timer.Stop();

        // Pages keep scope order, including denied, versionless and unstarted ones.
        var pages = scope.Select(entry => entry.Group).ToList();
        // Recompute each page's FindingCount so that it includes its component findings.
        foreach (var page in pages)
        {
            // E.g. 2 page findings plus components with 3 and 1 findings give 6. A shared
            // component counts only on the page whose Components list holds it.
            page.FindingCount = (page.Findings?.Count ?? 0)
                + (page.Components?.Sum(component => component.Findings?.Count ?? 0) ?? 0);
        }
        // Echoes the effective settings, so the caller sees the limits actually applied.
        var response = new ValidateItemsResponse
        {
            Language = languageName,
            Mode = mode == ItemValidationMode.Workflow ? "workflow" : "validateButton",
            MinLevel = ValidateItemsResponsePolicy.LevelName(minLevel),
            MaxItems = maxItems,
            MaxComponentsPerPage = maxComponents,
            TimeBudgetMs = timeBudget,
            NotFound = notFound.Count == 0 ? null : notFound,
            Pages = pages.Cast<object>().ToList(),
            Summary = ValidateItemsResponsePolicy.Summarize(pages, processed,
                timer.ElapsedMilliseconds, truncated, executionStopReason)
        };
        // Keep the payload cap a real invariant even when many pages or
        // components were validated or carried long validator messages.
        var jsonSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
        // Gives the policy a size measure that serializes with the same null-omitting settings
        // used below and counts UTF-8 bytes, against a limit of 49152 bytes (48 × 1024).
        ValidateItemsResponsePolicy.FitToPayload(response,
            value => Encoding.UTF8.GetByteCount(JsonConvert.SerializeObject(value, jsonSettings)),
            49152);
        // Serialized after fitting, so the returned JSON reflects whatever FitToPayload changed.
        var json = JsonConvert.SerializeObject(response, jsonSettings);
        // Logs one summary line before returning.
        TraceSummary(response);
        return new ToolCallResult
        {
            Json = json,
            Message = ValidateItemsResponsePolicy.BuildMessage(response)
        };
    }

    /// <summary>Resolves a page identifier (GUID or path) in the given language
    /// and, when a version is pinned, at that version.</summary>
    private AgentItemRow? ResolvePageItem(string identifier, string languageName, int? version, string storeName = null)
        => ResolvePageItemWithReason(identifier, languageName, version, storeName, out _);

    /// <summary>The single resolution chain; the refusal reason of a path
    /// request is surfaced so the not-found answer can name it.</summary>
    private AgentItemRow? ResolvePageItemWithReason(string identifier, string languageName, int? version,
        string storeName, out ContentPathRefusal refusal)
    {
        // refusal stays null unless the path lookup sets it, so GUID and store failures report no
        // reason.
        refusal = null;
        var store = storeName;
        // Items in a store that does not publish browse resolve to null, which the caller reports
        // as not found.
        if (!ContractAgentReads.StorePublishesBrowse(store))
            return null;
        // Null, zero or negative versions become 0, which here means the latest row.
        var pinned = version is > 0 ? version.Value : 0;
        var trimmed = identifier?.Trim();
        // Braces are trimmed before parsing, so a braced and a bare GUID both work; anything that
        // is not a GUID is treated as a path.
        if (Guid.TryParse((trimmed ?? string.Empty).Trim('{', '}'), out var itemId))
            return ContractAgentReads.Describe(store, itemId, languageName, pinned);
        var resolved = ContractAgentReads.ResolvePath(store, trimmed, languageName, out refusal);
        if (resolved == null)
            return null;
        // A path resolves to a row without a pinned version, so a pinned version needs a second
        // Describe by the resolved id.
        if (pinned <= 0)
            return resolved;
        return ContractAgentReads.Describe(store, resolved.Id, languageName, pinned);
    }

    /// <summary>
    /// Lists children at the parent's own store, locale and version; the listChildren lambda treats
    /// a null result as a refused listing.
    /// </summary>
    private static async Task<IEnumerable<AgentItemRow>> GetChildrenAsync(AgentItemRow parent)
        => await ContractAgentReads.ChildrenAsync(parent.StoreId, parent.Id, parent.Locale, parent.Version);

    // Limited preview users may only validate the items the access service
    // authorizes; every other page in scope is answered as denied.
    private async Task ApplyLimitedPreviewFilter(List<ScopePage> scope, AgentFunctionCallContext? context)
    {
        // For any other user, or when there is no session, the scope is left untouched.
        if (context?.Session?.User?.IsLimitedPreviewUser != true)
            return;
        // Pages already denied or versionless are not sent for authorization.
        var candidates = scope
            .Where(entry => entry.Group.Status != "accessDenied" && entry.Group.Status != "skippedNoVersion")
            .ToList();
        if (candidates.Count == 0)
            return;
        // Authorized descriptors are matched back by an id|language|version key, compared
        // case-insensitively; candidates missing from the answer are denied.
        var authorized = await _agentAccessService.FilterAuthorizedItems(
            candidates.Select(entry => new ItemDescriptor(entry.Item.Id, entry.Item.Locale, entry.Item.Version)),
            null);
        var allowed = new HashSet<string>(
            authorized.Select(descriptor => $"{descriptor.Id}|{descriptor.Language}|{descriptor.Version}"),
            StringComparer.OrdinalIgnoreCase);
        foreach (var entry in candidates)
        {
            if (!allowed.Contains($"{entry.Group.Id}|{entry.Group.Language}|{entry.Group.Version}"))
                MarkAccessDenied(entry.Group);
        }
    }

    /// <summary>Adds an item to the scope once, marking pages the caller
    /// cannot access or that have no version.</summary>
    private void AddScopePage(AgentItemRow item, AgentFunctionCallContext? context, User? user,
        List<ScopePage> scope, HashSet<string> keys)
    {
        // A repeated key returns early, so the first resolution of an item wins.
        var key = ItemKey(item);
        if (!keys.Add(key))
            return;
        // An item with no versions in its locale gets a null Version in the response and the
        // skippedNoVersion status.
        var versions = ContractAgentReads.VersionNumbersOf(item.StoreId, item.Id, item.Locale);
        var hasPinnedVersion = versions is { Count: > 0 };
        // Every page starts as notStarted with coverage none; the validation loop overwrites both
        // for the pages it reaches.
        var group = new ValidatedPageGroup
        {
            Id = item.Id.ToString(),
            Language = item.Locale,
            Version = hasPinnedVersion && item.Version > 0 ? item.Version : null,
            Name = item.Name,
            Path = item.Path,
            TemplateName = item.TypeName,
            Status = "notStarted",
            Coverage = "none"
        };
        // Access denial takes precedence over a missing version.
        if (!HasExplicitItemAccess(item, context, user))
        {
            MarkAccessDenied(group);
        }
        else if (!hasPinnedVersion)
        {
            group.Status = "skippedNoVersion";
        }
        scope.Add(new ScopePage { Item = item, Group = group });
    }

    /// <summary>
    /// Clears every identifying field except Id, so a denied page shows only that it was requested;
    /// used both while building the scope and by the preview filter.
    /// </summary>
    private static void MarkAccessDenied(ValidatedPageGroup page)
    {
        page.Name = null;
        page.Path = null;
        page.TemplateName = null;
        page.Language = null;
        page.Version = null;
        page.Status = "accessDenied";
        page.Coverage = "none";
    }

    /// <summary>
    /// Turns an items entry into a request. ValidateArguments has already rejected every token that
    /// is not a string or an object, which the object cast relies on; a missing or null object
    /// version falls back to the call's version.
    /// </summary>
    private static ItemRequest ParseItemRequest(JToken token, int? defaultVersion)
    {
        if (token.Type == JTokenType.String)
        {
            return new ItemRequest
            {
                Id = token.Value<string>(),
                Version = defaultVersion
            };
        }
        var obj = (JObject)token;
        return new ItemRequest
        {
            Id = obj.Value<string>("id"),
            Path = obj.Value<string>("path"),
            Version = obj["version"]?.Value<int?>() ?? defaultVersion,
            Store = obj.Value<string>("store")
        };
    }

    /// <summary>
    /// Checks run in order and return the first failure message, or null. Per-entry checks run
    /// before the numeric limits, so a bad entry is reported even when a limit is also wrong.
    /// </summary>
    private static string ValidateArguments(ValidateItemsArgs args)
    {
        if (args?.Items == null || args.Items.Count == 0)
            return "At least one item is required";
        if (args.Items.Count > 200)
            return "items cannot contain more than 200 entries";
        foreach (var token in args.Items)
        {
            if (token == null || token.Type == JTokenType.Null)
                return "Each items entry must be a string or object";
            if (token.Type == JTokenType.String && string.IsNullOrWhiteSpace(token.Value<string>()))
                return "Item IDs and paths cannot be empty";
            if (token.Type != JTokenType.String && token.Type != JTokenType.Object)
                return "Each items entry must be a string or object";
            if (token.Type == JTokenType.Object
                && string.IsNullOrWhiteSpace(token.Value<string>("id"))
                && string.IsNullOrWhiteSpace(token.Value<string>("path")))
                return "Each object entry requires id or path";
            // The store an entry will use is its own store when present and not null, with a
            // non-string store becoming null; otherwise it is the call's store. Each must pass
            // IsExactStore.
            var itemStore = token.Type == JTokenType.Object
                && token["store"] is { Type: not JTokenType.Null }
                ? (token["store"].Type == JTokenType.String ? token.Value<string>("store") : null)
                : args.Store;
            if (!AgentToolArguments.IsExactStore(itemStore))
                return "Each item needs its exact content store id: 'store' for the call, or 'store' on the items entry (as item rows name it under 'store')";
        }
        // Only values actually sent are checked here; null values are left to the policy
        // resolvers' defaults.
        if (args.MaxItems is <= 0)
            return "maxItems must be greater than zero";
        if (args.MaxDepth is < 0)
            return "maxDepth must be zero or greater";
        if (args.TimeBudgetMs is < 1000)
            return "timeBudgetMs must be at least 1000";
        if (args.MaxComponentsPerPage is <= 0)
            return "maxComponentsPerPage must be greater than zero";
        return null;
    }

    /// <summary>Resolves the datasource item of a component in the call's
    /// language, at the version matching its owning page where that applies.
    /// Returns null when the item or any of its versions is missing, so the
    /// component is skipped.</summary>
    private AgentItemRow? ResolveDatasource(ComponentData component, AgentItemRow page, string languageName,
        out string? ownerId)
    {
        // ownerId stays null on every early return.
        ownerId = null;
        var reference = component?.DataSourceItem;
        if (reference == null)
            return null;
        // A blank database name means the page's own store; otherwise the name is mapped to a
        // store id, and an unknown name skips the component.
        var storeName = string.IsNullOrWhiteSpace(reference.DatabaseName)
            ? page.StoreId : ContractAgentReads.StoreIdNamed(reference.DatabaseName);
        if (storeName == null)
            return null;
        // The latest row in the call's language must exist and have at least one version;
        // otherwise null makes the caller count the component as skipped.
        var child = ContractAgentReads.Describe(storeName, reference.Id, languageName, 0);
        if (child == null)
            return null;
        var childVersions = ContractAgentReads.VersionNumbersOf(storeName, reference.Id, languageName);
        if (childVersions is not { Count: > 0 })
            return null;
        // The owner lookup uses the reference's own language and version when given, falling back
        // to the call's language and the latest version.
        var resolvedLanguage = string.IsNullOrWhiteSpace(reference.Language) ? languageName : reference.Language;
        var owner = ContractAgentReads.PublishingOwnerIdOf(storeName, reference.Id,
            resolvedLanguage, reference.Version > 0 ? reference.Version : 0);
        // Shared means the publishing owner is some item other than the datasource itself.
        var isShared = owner != null && owner.Value != reference.Id;
        // Only an owner other than the page itself is attributed on the entry.
        if (isShared && owner.Value != page.Id)
            ownerId = owner.ToString();
        // The policy picks the version from whether the page itself owns the datasource, the page
        // version and the datasource's versions; a non-positive answer keeps the latest row.
        var targetVersion = ValidateItemsResponsePolicy.ResolveComponentVersion(
            isShared && owner.Value == page.Id, page.Version, childVersions);
        if (targetVersion <= 0)
            return child;
        return ContractAgentReads.Describe(storeName, reference.Id, languageName, targetVersion);
    }

    /// <summary>
    /// Builds the response entry for one datasource. Id is the datasource item, while ComponentId
    /// is the component's own id. A thrown run becomes a single run-kind validator error; otherwise
    /// the answer's own failures are used, with an empty list stored as null.
    /// </summary>
    private static ValidatedComponentEntry BuildComponentEntry(ComponentData component, AgentItemRow item,
        string? ownerId, ContentValidationAnswer? outcome, Exception? exception,
        ValidationLevel minLevel)
    {
        List<ValidatorErrorEntry>? validatorErrors = exception != null
            ? [new ValidatorErrorEntry
            {
                Kind = "run",
                Validator = "IContentValidation",
                Message = exception.Message
            }]
            : ValidatorErrorsOf(outcome);
        return new ValidatedComponentEntry
        {
            Id = item.Id.ToString(),
            ComponentId = component!.Id,
            ComponentType = component.Type ?? component.Name,
            Placeholder = component.Placeholder,
            IsShared = component.IsShared,
            OwnerId = ownerId,
            Language = item.Locale,
            Version = item.Version,
            Findings = MapFindings(outcome, minLevel),
            ValidatorErrors = validatorErrors is { Count: > 0 } ? validatorErrors : null
        };
    }

    /// <summary>Every actual finding of a Contracts validation answer at or
    /// above <paramref name="minLevel"/>; validator failures are left to
    /// <see cref="ValidatorErrorsOf"/>.</summary>
    internal static List<ValidatedFinding>? MapFindings(ContentValidationAnswer? answer, ValidationLevel minLevel)
    {
        // Failures (anything other than None) are excluded here and reported by ValidatorErrorsOf.
        // Each remaining issue is mapped to a level once and kept when it is at or above minLevel.
        var findings = ContractValidation.IssuesOf(answer)
            .Where(finding => finding.Failure == ContentValidationFailure.None)
            .Select(finding => new
            {
                Finding = finding,
                Level = ContractValidation.LevelOf(finding.Severity)
            })
            .Where(value => value.Level >= minLevel)
            .Select(value => new ValidatedFinding
            {
                FieldId = value.Finding.FieldId?.ToString(),
                FieldName = value.Finding.FieldName,
                Validator = value.Finding.Rule,
                LevelValue = value.Level,
                Level = ValidateItemsResponsePolicy.LevelName(value.Level),
                Severity = ValidateItemsResponsePolicy.GoalSeverity(value.Level),
                Message = value.Finding.Message
            })
            .ToList();
        // Null rather than an empty list, so the field is omitted when serialized with null values
        // ignored.
        return findings.Count == 0 ? null : findings;
    }

    /// <summary>Maps the validation mode to the contract's validation moment.</summary>
    private static ContentValidationMoment ToMoment(ItemValidationMode mode)
        => mode == ItemValidationMode.Workflow ? ContentValidationMoment.Workflow : ContentValidationMoment.Explicit;

    /// <summary>The validation run's own failures (broken validator rules,
    /// build failures, refused runs), kept separate from findings.</summary>
    internal static List<ValidatorErrorEntry>? ValidatorErrorsOf(ContentValidationAnswer? answer)
    {
        if (answer == null)
            return null;
        // Contract refusal outcomes are distinct from validator findings and
        // from missing content: the service could not safely reach the item.
        if (answer.IsRefused)
            return new() { new() { Kind = "refused", Validator = answer.Reference.StoreId, Message = answer.RefusalReason } };
        // Failure kinds collapse to two labels: NotBuilt becomes build, and every other failure
        // becomes run.
        var errors = answer.Findings
            .Where(finding => finding.Failure != ContentValidationFailure.None)
            .Select(finding => new ValidatorErrorEntry
            {
                Kind = finding.Failure == ContentValidationFailure.NotBuilt ? "build" : "run",
                Validator = finding.Rule,
                FieldId = finding.FieldId?.ToString(),
                Message = finding.Message
            })
            .ToList();
        return errors.Count == 0 ? null : errors;
    }

    /// <summary>
    /// Creates the list on first use and skips an entry already present, since a shared entry can
    /// be attached more than once.
    /// </summary>
    private static void AddComponent(ValidatedPageGroup page, ValidatedComponentEntry component)
    {
        page.Components ??= [];
        if (!page.Components.Contains(component))
            page.Components.Add(component);
    }

    /// <summary>
    /// Marks a cached entry shared and records the reusing page in AlsoOnPages, unless it is the
    /// owner page or already listed. The entry is then attached to the owner page, so a clean
    /// datasource still appears once it is reused.
    /// </summary>
    private static void EnsureSharedDetail(CachedComponent cached, string pageId)
    {
        cached.Entry.IsShared = true;
        cached.Entry.AlsoOnPages ??= [];
        if (!string.Equals(cached.OwnerPage.Id, pageId, StringComparison.OrdinalIgnoreCase)
            && !cached.Entry.AlsoOnPages.Contains(pageId, StringComparer.OrdinalIgnoreCase))
        {
            cached.Entry.AlsoOnPages.Add(pageId);
        }
        AddComponent(cached.OwnerPage, cached.Entry);
    }

    /// <summary>
    /// Writes one info line of summary counts, with a missing stop reason shown as none.
    /// </summary>
    private void TraceSummary(ValidateItemsResponse response)
    {
        TraceLog.Info<ValidateItemsFunction>(
            $"validate-items: pages={response.Summary.PagesInScope}, "
            + $"statuses={string.Join(",", response.Summary.PagesByStatus.Select(pair => pair.Key + ":" + pair.Value))}, "
            + $"coverage={string.Join(",", response.Summary.PagesByCoverage.Select(pair => pair.Key + ":" + pair.Value))}, "
            + $"componentsValidated={response.Summary.ComponentsValidated}, "
            + $"validatedItems={response.Summary.ValidatedItems}, "
            + $"levels={string.Join(",", response.Summary.CountsByLevel.Select(pair => pair.Key + ":" + pair.Value))}, "
            + $"validatorErrors={string.Join(",", response.Summary.ValidatorErrors.Select(pair => pair.Key + ":" + pair.Value))}, "
            + $"durationMs={response.Summary.DurationMs}, "
            + $"stopReason={response.Summary.StopReason ?? "none"}");
    }

    /// <summary>
    /// Gathers a page's components into a flat list: first root placeholders, narrowed to the names
    /// the page schema lists; then each component depth-first with its nested placeholders; then
    /// the parent chain of each root. Returns an empty list when there is no provider.
    /// </summary>
    private List<ComponentData> CollectFlatComponents(AgentItemRow pageItem)
    {
        var result = new List<ComponentData>();
        if (pageItem == null || _componentsProviderFactory == null)
            return result;
        var descriptor = ContractComponentReferences.ToComponentReference(pageItem);
        var provider = _componentsProviderFactory.GetProviderForPage(descriptor);
        if (provider == null)
            return result;
        var rootPlaceholders = provider.GetRootPlaceholders() ?? [];
        var schema = _schemaFactory?.GetPageSchema(descriptor, pageItem.TypeKey);
        // Keeps root placeholders whose key equals a schema placeholder name; when nothing
        // matches, all root placeholders are used.
        var schemaPlaceholders = schema?.Placeholders != null
            ? rootPlaceholders.Where(key => schema.Placeholders.Any(candidate => key == candidate.Name)).ToList()
            : rootPlaceholders;
        if (!schemaPlaceholders.Any())
            schemaPlaceholders = rootPlaceholders;

        var roots = schemaPlaceholders
            .SelectMany(provider.GetComponents)
            .ToList();
        // visited spans all roots, so a component reachable from two placeholders is added once.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
            FlattenComponent(root, result, provider, visited);
        // Include the parent chain of every root component.
        foreach (var root in roots)
            EnsureParents(root, result, provider);
        return result;
    }

    /// <summary>
    /// Adds a component, then its descendants depth-first in placeholder order. Ids are compared
    /// brace-trimmed and case-insensitively, which also stops cycles.
    /// </summary>
    private static void FlattenComponent(
        ComponentData component,
        List<ComponentData> result,
        Ixrovik.ComponentProviders.IComponentsProvider provider,
        HashSet<string> visited)
    {
        if (!visited.Add(NormalizeComponentId(component?.Id)))
            return;
        result.Add(component);
        foreach (var placeholder in provider.GetPlaceholders(component.Id))
            foreach (var child in provider.GetComponents(placeholder))
                FlattenComponent(child, result, provider, visited);
    }

    /// <summary>
    /// Walks up from a component through GetParentComponent, adding each ancestor not yet in the
    /// result; the seen set ends the walk if the chain loops back.
    /// </summary>
    private static void EnsureParents(ComponentData component, List<ComponentData> result,
        Ixrovik.ComponentProviders.IComponentsProvider provider)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { NormalizeComponentId(component?.Id) };
        var parent = provider.GetParentComponent(component.Id);
        while (parent != null && seen.Add(NormalizeComponentId(parent.Id)))
        {
            if (result.All(candidate => candidate.Id != parent.Id))
                result.Add(parent);
            parent = provider.GetParentComponent(parent.Id);
        }
    }

    /// <summary>
    /// Brace-trimmed id, with null treated as empty, used as the visited key.
    /// </summary>
    private static string NormalizeComponentId(string id) => (id ?? string.Empty).Trim('{', '}');

    /// <summary>
    /// Cache and dedup key in which a non-positive version counts as 0: e.g. version 3 in en gives
    /// id|en|3, and version -1 gives id|en|0.
    /// </summary>
    private static string ItemKey(AgentItemRow item)
        => $"{item.Id}|{item.Locale}|{(item.Version > 0 ? item.Version : 0)}";

    /// <summary>
    /// Errors are returned as a result value carrying the message.
    /// </summary>
    private static ToolCallResult Error(string message) => new() { Error = message };

    private static GptFunctionParameter StringParameter(string description)
        => new() { type = "string", description = description };

    private static GptFunctionParameter IntegerParameter(string description)
        => new() { type = "integer", description = description };

    private static GptFunctionParameter BooleanParameter(string description)
        => new() { type = "boolean", description = description };

    /// <summary>
    /// A string parameter restricted to the given values.
    /// </summary>
    private static GptFunctionParameter EnumParameter(string description, params string[] values)
        => new() { type = "string", description = description, Enum = values.ToList() };

    /// <summary>
    /// Pairs a resolved item with the response group that the preview filter and validation loop
    /// update in place.
    /// </summary>
    private sealed class ScopePage
    {
        public AgentItemRow? Item;
        public ValidatedPageGroup? Group;
    }

    /// <summary>
    /// Records the first validation of a datasource: its entry, the page it was attributed to, and
    /// the counts added to other pages that reuse it.
    /// </summary>
    private sealed class CachedComponent
    {
        public ValidatedComponentEntry? Entry;
        public ValidatedPageGroup? OwnerPage;
        public int FindingCount;
        public int ValidatorErrorCount;
    }

    /// <summary>
    /// One parsed items entry; Id may hold a path when the entry was a plain string.
    /// </summary>
    private sealed class ItemRequest
    {
        public string? Id;
        public string? Path;
        public int? Version;
        public string? Store;
    }

    /// <summary>
    /// Raw tool arguments. Items stay JTokens because each entry may be a string or an object, and
    /// nullable fields mark values the caller left out.
    /// </summary>
    private sealed class ValidateItemsArgs
    {
        [JsonProperty("items")] public List<JToken>? Items { get; set; }
        [JsonProperty("language")] public string? Language { get; set; }
        [JsonProperty("store")] public string? Store { get; set; }
        [JsonProperty("version")] public int? Version { get; set; }
        [JsonProperty("includeSubitems")] public bool? IncludeSubitems { get; set; }
        [JsonProperty("maxDepth")] public int? MaxDepth { get; set; }
        [JsonProperty("includeComponents")] public bool? IncludeComponents { get; set; }
        [JsonProperty("maxComponentsPerPage")] public int? MaxComponentsPerPage { get; set; }
        [JsonProperty("mode")] public string? Mode { get; set; }
        [JsonProperty("minLevel")] public string? MinLevel { get; set; }
        [JsonProperty("maxItems")] public int? MaxItems { get; set; }
        [JsonProperty("timeBudgetMs")] public int? TimeBudgetMs { get; set; }
    }
}
