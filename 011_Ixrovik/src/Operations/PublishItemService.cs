/*
 * Publishes, unpublishes, archives or unarchives content items on publishing targets, and lists an
 * item's targets with their publication status for a dialog. For each store, a contract publishing
 * face (IContentPublishing) handles the item when the store has one; otherwise the request goes
 * through the IPublishEditor. ExecutePublishAsync first validates the operation and resolves its
 * items. It then builds a flat list of steps, each an item, a target, a language and a depth,
 * checks editor routes once per store and target, and runs the steps in order while reporting
 * progress. After a publish, a status service re-reads each result, and the method returns a soft
 * message for any result that is not published and up to date. PublishRoutes caches one route
 * lookup per store for the whole job, and its FaceTargetOf only knows targets that its TargetsOf
 * has already listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Operations;

public static class PublishItemService
{
    /// <summary>
    /// Resolves the editor and status service from the service locator, so either can be null when
    /// no provider or registration exists.
    /// </summary>
    public static IReadOnlyList<PublishTargetStatusInfo> GetPublishingTargets(string databaseName, Guid itemId, string languageName, int version = 0)
    {
        return GetPublishingTargets(databaseName, itemId, languageName, version, ResolveEditor(), ResolveStatusService());
    }

    /// <summary>
    /// When the item's store has a contract face, the face answers on its own and the editor and
    /// status service are never consulted. Without a face, the editor lists the targets and the
    /// status service's comparisons supply each target's status. An unavailable target always
    /// reports "unavailable" with its UnavailableReason as the message, whatever its comparison
    /// says.
    /// </summary>
    internal static IReadOnlyList<PublishTargetStatusInfo> GetPublishingTargets(
        string databaseName,
        Guid itemId,
        string languageName,
        int version,
        IPublishEditor editor,
        IPublishStatusService statusService)
    {
        string storeId = ContractPublishReads.StoreIdNamed(databaseName);
        // The out backend travels with the face because FaceTargets needs both to list targets and
        // to decide the every-locale answer.
        IContentPublishing face = ContractPublishRoute.FaceOf(
            storeId,
            out ContentBackend route);
        if (face is not null)
        {
            return FaceTargets(
                route,
                face,
                ContractPublishReads.ReferenceFor(storeId, itemId, languageName, version));
        }
        // Without a face and without an editor there is nothing to list, so the dialog gets an
        // empty list even when a status service exists.
        if (editor is null)
        {
            return Array.Empty<PublishTargetStatusInfo>();
        }
        // A null status service leaves no comparisons, so every available target shows the
        // "unknown" status.
        IReadOnlyList<PublishTargetComparison> comparisons =
            statusService?.GetTargetComparisons(databaseName, itemId, languageName, version)
            ?? Array.Empty<PublishTargetComparison>();
        return editor.GetPublishTargets(databaseName, itemId)
            .Select(target =>
            {
                // The first comparison whose key matches the target key, ignoring case, wins; no
                // match gives null, which ToDialogStatus turns into "unknown".
                var status = ToDialogStatus(comparisons.FirstOrDefault(value =>
                    string.Equals(value.TargetKey, target.TargetKey, StringComparison.OrdinalIgnoreCase)));
                return new PublishTargetStatusInfo
                {
                    Name = target.Name,
                    TargetDatabase = target.TargetKey,
                    Status = target.Available ? status.Status : "unavailable",
                    Message = target.Available ? status.Message : target.UnavailableReason,
                    Capabilities = target.Capabilities,
                    Available = target.Available,
                    UnavailableReason = target.UnavailableReason
                };
            })
            .ToArray();
    }

    /// <summary>
    /// Builds the dialog rows from the contract face. The face's own state for each target is
    /// mapped to a comparison and then to dialog text.
    /// </summary>
    private static IReadOnlyList<PublishTargetStatusInfo> FaceTargets(
        ContentBackend backend,
        IContentPublishing face,
        ContentRef reference)
    {
        IReadOnlyList<ContractPublishRoute.FaceTarget> targets = ContractPublishRoute.TargetsOf(backend, face, reference);
        // The every-locale question is asked once and shared by all rows; with no targets it is
        // not asked at all.
        bool everyLocale = targets.Count > 0 && ContractPublishRoute.PublishesEveryLocale(backend, face, reference);
        return targets.Select(target =>
        {
            PublishTargetInfo info = target.Info;
            var status = ToDialogStatus(ContractPublishRoute.ComparisonOf(target.Target, face.StateOf(reference, target.Target)));
            return new PublishTargetStatusInfo
            {
                Name = info.Name,
                TargetDatabase = info.TargetKey,
                Status = info.Available ? status.Status : "unavailable",
                Message = info.Available ? status.Message : info.UnavailableReason,
                Capabilities = info.Capabilities,
                Available = info.Available,
                UnavailableReason = info.UnavailableReason,
                PublishesEveryLocale = everyLocale,
                Note = target.Target.Note
            };
        })
        .ToArray();
    }

    /// <summary>
    /// Returns null on full success and a message otherwise. The message can also be a soft notice
    /// after a publish that did write, when verification finds results that are not up to date.
    /// Steps run in the order they were built. A failure part way returns a summary of what went
    /// through, and errors of other exception types propagate to the caller.
    /// </summary>
    public static async Task<string> ExecutePublishAsync(
        PublishItemOperation operation,
        LongRunningOperationContext context,
        IPublishEditor editor,
        IPublishStatusService statusService = null)
    {
        if (operation is null)
        {
            return "Publish operation is required.";
        }
        // The title is filled before the editor check, so a refused job still carries a name.
        NameJob(operation);
        // The output lists are reset on every call, so a refused job reports empty lists rather
        // than values from an earlier run.
        operation.PublishedTargets = new List<string>();
        operation.PublishedLanguages = new List<string>();
        operation.Warnings = new List<string>();
        operation.PublicationMoves = new List<PublishedRevisionMove>();
        if (editor is null)
        {
            return "Publishing service is unavailable.";
        }

        // Batch mode is chosen by a non-empty Items list; otherwise the single item is Item, or
        // MainItem when Item is null.
        bool batch = operation.Items is { Count: > 0 };
        List<ItemDescriptor> descriptors = batch
            ? operation.Items
            : new List<ItemDescriptor> { operation.Item ?? operation.MainItem };
        var roots = new List<PublishRoot>();
        foreach (ItemDescriptor descriptor in descriptors)
        {
            // An item that cannot be resolved refuses the whole job before anything is written.
            PublishRoot root = Resolve(descriptor);
            if (root is null)
            {
                return batch ? "Item not found: " + descriptor?.Id : "Item not found.";
            }
            roots.Add(root);
        }

        // Targets are required in both modes. Languages are required only outside batch mode,
        // because a batch entry is published in its own locale.
        List<string> selectedTargets = PublishItemValidation.NormalizeSelections(operation.TargetDatabases).ToList();
        if (selectedTargets.Count == 0)
        {
            return "Select at least one publishing target.";
        }

        List<string> selectedLanguages = PublishItemValidation.NormalizeSelections(operation.Languages).ToList();
        if (!batch && selectedLanguages.Count == 0)
        {
            return "Select at least one language.";
        }

        // The mode is normalized here because ToRequest compares it against "republish" exactly.
        operation.PublishMode = PublishItemValidation.NormalizePublishMode(operation.PublishMode);
        PublishOperationKind verb = ParseVerb(operation.Verb);
        var routes = new PublishRoutes(editor);
        // The main root is the resolved root that matches Item or MainItem; when none matches, the
        // first root stands in. In batch mode only this root may carry IncludeSubitems.
        PublishRoot mainRoot = roots.FirstOrDefault(candidate => MatchesDescriptor(candidate, operation.Item ?? operation.MainItem))
            ?? roots.First();
        var steps = new List<PublishStep>();
        try
        {
            foreach (PublishRoot item in roots)
            {
                // In single mode the flag applies to the item directly. In batch mode it applies
                // only to the main root, so other entries publish just themselves.
                bool includeSubitems = operation.IncludeSubitems && (!batch || ReferenceEquals(item, mainRoot));
                // In batch mode the main item rides along with IncludeSubitems
                // for its whole subtree, so a batch entry that is its
                // descendant in the main item's language is already covered.
                if (batch && operation.IncludeSubitems && !includeSubitems
                    && string.Equals(item.Reference.Locale, mainRoot.Reference.Locale, StringComparison.OrdinalIgnoreCase)
                    && IsDescendantOf(item, mainRoot))
                {
                    // Skipped rather than queued twice; an entry in another locale is not skipped,
                    // since the main item's subtree covers only its own locale.
                    continue;
                }
                string languageProblem = null;
                // Batch entries use their resolved locale unchecked. A single item's selections
                // are matched against the store's languages, and any unknown name refuses the job.
                string[] languages = batch
                    ? new[] { item.Reference.Locale }
                    : ResolveLanguages(routes.LanguagesOf(item), selectedLanguages, out languageProblem);
                if (languageProblem is not null)
                {
                    return languageProblem;
                }

                // Target keys match the selections ignoring case. In batch mode an item with no
                // matching target adds no steps and raises no error.
                PublishTargetInfo[] targetsForItem = routes.TargetsOf(item)
                    .Where(target => selectedTargets.Contains(target.TargetKey, StringComparer.OrdinalIgnoreCase))
                    .ToArray();
                if (!batch && targetsForItem.Length == 0)
                {
                    return "None of the selected publishing targets are available.";
                }

                IReadOnlyList<PublishRoot> descendants = null;
                foreach (PublishTargetInfo target in targetsForItem)
                {
                    // The subtree is read at most once per item, and only when an SPI route needs
                    // it; later SPI targets of the same item reuse the list.
                    if (target.IsSpiRoute && includeSubitems && descendants is null)
                    {
                        descendants = await GetDescendantsAsync(
                            item,
                            context?.CancellationToken ?? default).ConfigureAwait(false);
                    }

                    // An SPI route expands the subtree into one step per item, the item first,
                    // each step not deep. Other routes get a single step with Deep set, leaving
                    // the subtree to the editor.
                    IEnumerable<PublishRoot> publishTargets = target.IsSpiRoute && includeSubitems
                        ? new[] { item }.Concat(descendants)
                        : new[] { item };
                    foreach (PublishRoot publishTarget in publishTargets)
                    {
                        PublishTargetInfo targetSource = target;
                        // A descendant needs a target of its own with the same key; the first such
                        // target is used, and a descendant without one is skipped.
                        if (!SameItem(publishTarget, item))
                        {
                            targetSource = routes.TargetsOf(publishTarget)
                                .FirstOrDefault(value => string.Equals(value.TargetKey, target.TargetKey, StringComparison.OrdinalIgnoreCase));
                            if (targetSource is null)
                            {
                                continue;
                            }
                        }

                        // An SPI route publishes one language per item. For example, languages
                        // [en, de] on an SPI target give a single step in en.
                        IEnumerable<string> targetLanguages = targetSource.IsSpiRoute
                            ? languages.Take(1)
                            : languages;
                        foreach (string languageName in targetLanguages)
                        {
                            steps.Add(new PublishStep(publishTarget, targetSource, languageName, !targetSource.IsSpiRoute && includeSubitems));
                        }
                    }
                }
            }
        }
        catch (ContentOperationRefusedException refusal)
        {
            // Raised when a subtree cannot be listed in full; nothing has been written yet, so the
            // refusal text is the whole answer.
            return refusal.Message;
        }

        // Can be reached in batch mode when no entry matched any selected target.
        if (steps.Count == 0)
        {
            return "None of the selected publishing targets are available.";
        }

        // Decided for all steps before any runs. The map is keyed by step instance, since
        // PublishStep does not override equality.
        Dictionary<PublishStep, IContentPublishing> contractSteps = ContractSteps(verb, steps, routes);

        // The shown item prefers Item over MainItem, the reverse of the order NameJob uses for the
        // title.
        ItemDescriptor shown = operation.Item ?? operation.MainItem;
        var executed = new List<PublishStep>();
        // Stays null throughout the pre-check loop, so an error thrown there is reported alone
        // rather than as a part-way stop.
        PublishStep failedStep = null;
        try
        {
        // Each store and target the editor answers is checked once before
        // anything is written; steps a contract face answers are left to it.
        foreach (PublishStep step in steps
            .Where(step => !contractSteps.ContainsKey(step))
            .GroupBy(step => $"{step.Item.Reference.StoreId}|{step.Target.Name}|{step.Target.TargetKey}|{step.Target.IsSpiRoute}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First()))
        {
            // Steps are grouped by store, target name, target key and route kind. For example, ten
            // steps on store "web" and target "Live" with key "live" cause one check.
            context?.ThrowIfCancellationRequested();
            // A refusal surfaces as an exception. One of the caught types becomes the job's answer
            // before any write; any other type propagates.
            await editor.EnsureCanPublishAsync(ToRequest(step, operation), verb, context?.CancellationToken ?? default).ConfigureAwait(false);
        }

        for (int i = 0; i < steps.Count; i++)
        {
            context?.ThrowIfCancellationRequested();
            PublishStep step = steps[i];
            // Assigned before the step runs, so the catch below can name the step that threw.
            failedStep = step;
            PublishItemRequest request = ToRequest(step, operation);
            // Example: with 3 steps, step 1 reports round(33.3) = 33, and step 3 computes 100 but
            // is capped at 99. Only the completion report at the end shows 100.
            int percent = (int)Math.Round((i + 1) * 100.0 / steps.Count);
            // An SPI target is described by its name and any other target by its key.
            string targetDescription = step.Target.IsSpiRoute ? step.Target.Name : step.Target.TargetKey;
            // Only contract steps can cover every locale; editor steps always record their own
            // language.
            bool everyLocale = contractSteps.ContainsKey(step) && routes.PublishesEveryLocale(step.Item);
            string languageDescription = everyLocale ? EveryLocaleLabel : step.Language;
            context?.ReportProgress(
                Math.Min(percent, 99),
                batch
                    ? $"{VerbProgress(verb)} {step.Item.Name}{(step.Deep ? " and subitems" : "")} to {targetDescription} ({languageDescription})..."
                    : $"{VerbProgress(verb)} to {targetDescription} ({languageDescription})...",
                i + 1,
                steps.Count);
            // A contract step returns a failure string and keeps going only on null. An editor
            // step signals failure by throwing into the catch filter below.
            if (contractSteps.TryGetValue(step, out IContentPublishing face))
            {
                string failure = verb is PublishOperationKind.Archive or PublishOperationKind.Unarchive
                    // Archive and unarchive address the coordinate only; the
                    // receipt carries nothing for the revision log, and the
                    // item's locale set does not change.
                    ? ExecuteOnContract(
                        face,
                        verb,
                        step,
                        operation.Warnings,
                        context?.CancellationToken ?? default)
                    : ExecutePublishOnContract(
                        face,
                        routes,
                        verb,
                        step,
                        ShownRevisionFor(verb, step, shown, operation.ShownRevision),
                        operation.Warnings,
                        operation.PublicationMoves,
                        context?.CancellationToken ?? default);
                if (failure is not null)
                {
                    // If cancellation was requested, this throws instead of returning the part-way
                    // summary.
                    context?.ThrowIfCancellationRequested();
                    return StoppedPartWay(verb, steps, executed, step, failure);
                }
            }
            else
            {
                // The editor receives no revision. When the dialog's revision would have applied
                // to this step, the job warns that the publish was not compared against it.
                ExecuteVerb(editor, verb, request, context?.CancellationToken ?? default);
                if (ShownRevisionFor(verb, step, shown, operation.ShownRevision) is not null)
                {
                    SayNotCompared(operation.Warnings);
                }
            }
            // Only steps that succeeded are recorded, so the failing step never counts as done in
            // StoppedPartWay.
            executed.Add(step);
            // List.Contains compares ordinally with case, so keys differing only in case would
            // both be recorded.
            if (!operation.PublishedTargets.Contains(step.Target.TargetKey))
            {
                operation.PublishedTargets.Add(step.Target.TargetKey);
            }
            // A step that covers every locale records all of the item's locales, starting with the
            // step's own language.
            foreach (string locale in everyLocale
                ? LocalesPublishedWith(step.Item, step.Language)
                : new[] { step.Language })
            {
                if (!operation.PublishedLanguages.Contains(locale))
                {
                    operation.PublishedLanguages.Add(locale);
                }
            }
        }
        }
        catch (Exception mutationError) when (mutationError is ContentWriteException or InvalidOperationException or NotSupportedException)
        {
            // OperationCanceledException and any type outside the filter are not caught here and
            // propagate to the caller.
            if (failedStep is null)
            {
                // No step was attempted yet: the answer is the error itself.
                return mutationError.Message;
            }
            return StoppedPartWay(verb, steps, executed, failedStep, mutationError.Message);
        }

        // Verification runs only after a publish and only when a status service can be found;
        // otherwise the lists keep what the execution loop recorded.
        if (verb == PublishOperationKind.Publish)
        {
            statusService = statusService ?? ResolveStatusService();
            if (statusService is not null)
            {
                var unverified = new List<string>();
                // Both lists are rebuilt from verified results, so they name only what the status
                // service confirmed as published.
                operation.PublishedTargets.Clear();
                operation.PublishedLanguages.Clear();
                foreach (PublishRoot item in roots)
                {
                    // Only the roots are verified, not their descendants, and single mode checks
                    // the normalized selections rather than the catalogue-aligned spellings.
                    IEnumerable<string> targetLanguages = batch
                        ? new[] { item.Reference.Locale }
                        : selectedLanguages;
                    IEnumerable<PublishTargetInfo> requestedTargets = routes.TargetsOf(item)
                        .Where(target => selectedTargets.Contains(target.TargetKey, StringComparer.OrdinalIgnoreCase));
                    foreach (string lang in targetLanguages)
                    {
                        string storeId = item.Reference.StoreId;
                        Guid itemId = item.Reference.ItemId;
                        // No versions in the language means no comparisons are asked for, and each
                        // requested target is reported as having no source version.
                        IReadOnlyList<ContentVersion> langVersions = ContractPublishReads.VersionsOf(storeId, itemId, lang);
                        bool hasLang = langVersions is not null && langVersions.Count > 0;
                        IReadOnlyList<PublishTargetComparison> comparisons = hasLang
                            ? routes.ComparisonsOf(statusService, storeId, itemId, lang, 0)
                            : Array.Empty<PublishTargetComparison>();
                        foreach (PublishTargetInfo target in requestedTargets)
                        {
                            context?.ThrowIfCancellationRequested();
                            var comparison = comparisons.FirstOrDefault(value =>
                                string.Equals(value.TargetKey, target.TargetKey, StringComparison.OrdinalIgnoreCase));
                            // Any status other than Published counts as unverified, including a
                            // missing comparison.
                            if (!hasLang || comparison is null || comparison.Status != PublishComparisonStatus.Published)
                            {
                                string status = hasLang
                                    ? ToDialogStatus(comparison).Message
                                    : "No source version exists in this language.";
                                // The parent hint is added only for NotPublished, where a missing
                                // parent on the target is a likely cause.
                                if (comparison is not null && comparison.Status == PublishComparisonStatus.NotPublished)
                                {
                                    status += DescribeAbsentParent(routes, statusService, item, lang, target);
                                }
                                unverified.Add($"{item.Label} ({lang}) on {target.Name}: {status}");
                            }
                            else
                            {
                                if (!operation.PublishedTargets.Contains(target.TargetKey))
                                {
                                    operation.PublishedTargets.Add(target.TargetKey);
                                }

                                IEnumerable<string> validLangs = routes.PublishesEveryLocale(item)
                                    ? LocalesPublishedWith(item, lang)
                                    : new[] { lang };
                                foreach (string valid in validLangs)
                                {
                                    if (!operation.PublishedLanguages.Contains(valid))
                                    {
                                        operation.PublishedLanguages.Add(valid);
                                    }
                                }
                            }
                        }
                    }
                }

                // Example: 5 unverified results show the first three entries and then " (2
                // more.)".
                if (unverified.Count > 0)
                {
                    // The publish choices were already written. Do not turn the
                    // outcome into a job failure, because success rerouting
                    // would then skip relations/metalinks and downstream jobs.
                    return "Publish job finished, but "
                        + unverified.Count
                        + " requested item/target result(s) are not published and up to date. "
                        + string.Join(" ", unverified.Take(3))
                        + (unverified.Count > 3 ? $" ({unverified.Count - 3} more.)" : "");
                }
            }
        }

        // Reached only when every step ran and verification found nothing to report; null is the
        // success answer.
        context?.ReportProgress(100, VerbCompleted(verb), steps.Count, steps.Count);
        return null;
    }

    /// <summary>
    /// Returns a sentence with a leading space, ready to append, or an empty string. The sentence
    /// appears only when the parent resolves (in the language, else the item's own locale), has a
    /// place, and its comparison for the same target key is NotPublished.
    /// </summary>
    private static string DescribeAbsentParent(
        PublishRoutes routes,
        IPublishStatusService statusService,
        PublishRoot item,
        string language,
        PublishTargetInfo target)
    {
        ContentStub stub = item.Stub;
        if (stub?.Parent is null)
        {
            return string.Empty;
        }
        // Falls back to the item's own locale when the parent does not resolve in the requested
        // language.
        ContentStub parent = ContractPublishReads.Describe(stub.Parent.StoreId, stub.Parent.ItemId, language, 0)
            ?? ContractPublishReads.Describe(stub.Parent.StoreId, stub.Parent.ItemId, stub.Reference.Locale, 0);
        string parentPath = parent?.Place;
        if (parent is null || string.IsNullOrEmpty(parentPath))
        {
            return string.Empty;
        }
        var parentComparison = routes.ComparisonsOf(
                statusService,
                parent.Reference.StoreId,
                parent.Reference.ItemId,
                parent.Reference.Locale,
                ContractPublishReads.PersistedVersionOf(parent) ?? 0)
            .FirstOrDefault(value =>
                string.Equals(value.TargetKey, target.TargetKey, StringComparison.OrdinalIgnoreCase));
        // A null comparison also differs from NotPublished, so an unknown parent status adds
        // nothing.
        if (parentComparison?.Status != PublishComparisonStatus.NotPublished)
        {
            return string.Empty;
        }
        return $" Parent '{parentPath}' is absent from '{target.Name}'; publish the parent first.";
    }

    /// <summary>
    /// Returns null for a null descriptor, an id that does not parse, an unresolved reference, or a
    /// store that reports no locale list for the item. A version of 0 or less is passed on as 0.
    /// </summary>
    private static PublishRoot Resolve(ItemDescriptor descriptor)
    {
        if (descriptor is null || !descriptor.TryGetId(out Guid id))
        {
            return null;
        }
        ContentRef reference = ContractPublishReads.ReferenceFor(
            descriptor.Database,
            id,
            descriptor.Language,
            descriptor.Version > 0 ? descriptor.Version : 0);
        if (reference is null)
        {
            return null;
        }
        // A null locale list is read as the item not existing in the store.
        if (ContractPublishReads.LocalesOf(reference.StoreId, reference.ItemId) is null)
        {
            return null;
        }
        // The stub may be null; PublishRoot then has no name or place, and its label falls back to
        // the id.
        ContentStub stub = ContractPublishReads.Describe(
            reference.StoreId,
            reference.ItemId,
            reference.Locale,
            descriptor.Version > 0 ? descriptor.Version : 0);
        return new PublishRoot(reference, stub, descriptor);
    }

    private static bool SameItem(PublishRoot left, PublishRoot right) =>
        left.Reference.Equals(right.Reference);

    /// <summary>
    /// Requires the same store, ignoring case, and a non-empty ancestor place. Example: ancestor
    /// "/site/home/" is trimmed to "/site/home" and then given a slash, so "/site/home/about"
    /// matches and "/site/homepage" does not.
    /// </summary>
    private static bool IsDescendantOf(PublishRoot item, PublishRoot ancestor)
    {
        return string.Equals(item.Reference.StoreId, ancestor.Reference.StoreId, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(ancestor.Place)
            && (item.Place?.StartsWith(ancestor.Place.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase) ?? false);
    }

    private static async Task<IReadOnlyList<PublishRoot>> GetDescendantsAsync(PublishRoot root, System.Threading.CancellationToken cancellationToken)
    {
        // One read per store, and the store decides. A backend that cannot be
        // listed in full answers with a reason and no remainder, and the
        // publish is refused with that reason.
        int? cap = ContentListings.SubtreeCapFor(ContractPublishReads.ListingReachOf(root.Reference.StoreId));
        // When the store gives a cap, one subtree read is made with it as the batch size. Without
        // a cap the subtree is walked child by child.
        if (cap is { } batch)
        {
            ContentSubtreeRead read = await ContractPublishReads
                .SubtreeAsync(root.Reference, batch, cancellationToken)
                .ConfigureAwait(false);
            if (read is null)
            {
                // A null read is treated as no descendants, so the item is published on its own.
                return Array.Empty<PublishRoot>();
            }
            if (!read.IsComplete)
            {
                // Caught in ExecutePublishAsync and returned as the job's answer before any write.
                throw new ContentOperationRefusedException(
                    ContentOperationRefusalReason.ProviderUnsupported,
                    "Cannot publish with subitems: " + read.Refusal);
            }
            return read.Rows.Select(PublishRoot.Of).ToList();
        }
        var result = new List<PublishRoot>();
        await AddDescendantsAsync(root, result, cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Walks depth-first, adding each child before its own children, and reads each level at that
    /// node's persisted version. A null children list ends that branch.
    /// </summary>
    private static async Task AddDescendantsAsync(PublishRoot root, List<PublishRoot> into, System.Threading.CancellationToken cancellationToken)
    {
        IReadOnlyList<ContentStub> children = await ContractPublishReads
            .ChildrenAsync(
                root.Reference.StoreId,
                root.Reference.ItemId,
                root.Reference.Locale,
                root.PersistedVersion,
                cancellationToken)
            .ConfigureAwait(false);
        if (children is null)
        {
            return;
        }
        foreach (ContentStub child in children)
        {
            PublishRoot node = PublishRoot.Of(child);
            into.Add(node);
            await AddDescendantsAsync(node, into, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// True when the ids match, the languages match ignoring case, and, if the descriptor names a
    /// version above 0, the versions match. Descendant roots carry no Source, so they never match.
    /// </summary>
    private static bool MatchesDescriptor(PublishRoot candidate, ItemDescriptor descriptor)
    {
        ItemDescriptor source = candidate?.Source;
        if (source is null || descriptor is null || !descriptor.TryGetId(out Guid expected) || !source.TryGetId(out Guid actual))
        {
            return false;
        }
        return actual == expected
            && string.Equals(source.Language, descriptor.Language, StringComparison.OrdinalIgnoreCase)
            && (descriptor.Version <= 0 || source.Version == descriptor.Version);
    }

    /// <summary>Matched back to the catalogue's own spelling, so a job records the exact locale it publishes.</summary>
    private static string[] ResolveLanguages(
        IReadOnlyList<string> available,
        IReadOnlyList<string> selected,
        out string error)
    {
        var aligned = new List<string>();
        var unknown = new List<string>();
        // Example: available [en-US, de-DE] and selected [en-us, fr] give aligned [en-US] and
        // unknown [fr]. The error names fr, and ExecutePublishAsync returns it instead of using
        // en-US.
        foreach (string languageName in selected)
        {
            string match = available.FirstOrDefault(value => string.Equals(value, languageName, StringComparison.OrdinalIgnoreCase));
            if (match is null)
            {
                unknown.Add(languageName);
                continue;
            }
            aligned.Add(match);
        }
        // An unmatched name is refused here rather than surfacing later as a
        // store rejection.
        if (unknown.Count > 0)
        {
            error = "Language(s) not found on the current database: " + string.Join(", ", unknown);
        }
        else
        {
            // An empty selection also produces an error, so a null error always comes with at
            // least one language.
            error = aligned.Count == 0 ? "No valid languages were selected." : null;
        }
        return aligned.ToArray();
    }

    /// <summary>
    /// Smart publishing is off only when the normalized mode is exactly "republish". Depth comes
    /// from the step and related-item publishing from the operation.
    /// </summary>
    private static PublishItemRequest ToRequest(PublishStep step, PublishItemOperation operation)
    {
        // An address the store answers at.
        return new PublishItemRequest(
            step.Item.Reference.StoreId,
            step.Item.Reference.ItemId,
            step.Language,
            step.Target.TargetKey)
        {
            Deep = step.Deep,
            Smart = operation.PublishMode != "republish",
            PublishRelatedItems = operation.PublishRelatedItems
        };
    }

    /// <summary>
    /// Blocks on each editor call. GetAwaiter().GetResult() rethrows the original exception rather
    /// than an AggregateException, so the caller's filter sees the real type.
    /// </summary>
    private static void ExecuteVerb(IPublishEditor editor, PublishOperationKind verb, PublishItemRequest request, System.Threading.CancellationToken ct)
    {
        switch (verb)
        {
            case PublishOperationKind.Publish:
                editor.PublishAsync(request, ct).GetAwaiter().GetResult();
                break;
            case PublishOperationKind.Unpublish:
                editor.UnpublishAsync(request, ct).GetAwaiter().GetResult();
                break;
            case PublishOperationKind.Archive:
                editor.ArchiveAsync(request, ct).GetAwaiter().GetResult();
                break;
            case PublishOperationKind.Unarchive:
                editor.UnarchiveAsync(request, ct).GetAwaiter().GetResult();
                break;
        }
    }

    // The steps a contract face answers, and the face that answers each. A
    // step goes to the face of the item's own store; an archive or unarchive
    // without one falls back to whichever face declares that operation for
    // the store (DeclaringFaceOf).
    private static Dictionary<PublishStep, IContentPublishing> ContractSteps(
        PublishOperationKind verb,
        IReadOnlyList<PublishStep> steps,
        PublishRoutes routes)
    {
        var result = new Dictionary<PublishStep, IContentPublishing>();
        // Publish and unpublish get no lifecycle operation, so only a face of the item's own store
        // can claim their steps.
        ContentOperation? lifecycle = verb == PublishOperationKind.Archive
            ? ContentOperation.Archive
            : verb == PublishOperationKind.Unarchive ? ContentOperation.Unarchive : null;
        foreach (PublishStep step in steps)
        {
            IContentPublishing face = routes.FaceOf(step.Item)
                ?? (lifecycle is null ? null : ContractPublishRoute.DeclaringFaceOf(step.Item.Reference.StoreId, lifecycle.Value));
            if (face is not null)
            {
                // Keyed by step instance; a step missing from the map runs through the editor.
                result[step] = face;
            }
        }
        return result;
    }

    // One publish or unpublish step, through the contract, addressed at the
    // exact version the item persisted.
    private static string ExecutePublishOnContract(
        IContentPublishing publishing,
        PublishRoutes routes,
        PublishOperationKind verb,
        PublishStep step,
        RevisionToken expectedRevision,
        List<string> warnings,
        List<PublishedRevisionMove> moves,
        System.Threading.CancellationToken ct)
    {
        // Every verb except Unpublish is treated as a publish here; the caller sends only Publish
        // and Unpublish to this method.
        bool publish = verb != PublishOperationKind.Unpublish;
        // Resolves only targets that PublishRoutes.TargetsOf listed earlier in this job.
        ContentPublishTarget target = routes.FaceTargetOf(step.Target);
        if (target is null)
        {
            return "None of the selected publishing targets are available.";
        }
        ContentRef reference;
        try
        {
            // A null backend gives a null selector, which is refused like a moving version; an
            // ArgumentException from the selection is refused the same way.
            VersionSelector selector = routes.BackendOf(step.Item)?.Editable
                .SelectorForPersistedVersion(step.Item.PersistedVersion);
            reference = selector is null || selector.IsMoving
                ? null
                : new ContentRef(
                    step.Item.Reference.StoreId,
                    step.Item.Reference.ItemId,
                    step.Language,
                    selector);
        }
        catch (ArgumentException)
        {
            reference = null;
        }
        if (reference is null)
        {
            // No fallback version: a missing or moving version is refused,
            // never defaulted.
            return "The store will not name the exact version to " + (publish ? "publish." : "unpublish.");
        }
        // An unpublish never carries the expected revision.
        var request = new ContentPublishRequest(
            reference,
            target,
            step.Deep,
            publish ? expectedRevision : null);
        MutationOutcome outcome = (publish
                ? publishing.PublishAsync(request, ct)
                : publishing.UnpublishAsync(request, ct))
            .GetAwaiter().GetResult();
        string verbWord = publish ? "publish" : "unpublish";
        switch (outcome)
        {
            case MutationOutcome.Succeeded success:
                KeepWarnings(success.Receipt, warnings);
                // The store accepted a publish with a revision but cannot fence on it, so the job
                // warns once.
                if (request.ExpectedRevision is not null && !FencesPublishes(routes.BackendOf(step.Item)))
                {
                    SayNotCompared(warnings);
                }
                KeepMoves(success.Receipt, routes.BackendOf(step.Item), moves);
                return null;
            case MutationOutcome.Rejected rejected:
                return rejected.Message;
            // After a step changed the store, the refusal of the next names
            // what went before it, never as though the job had changed nothing.
            case MutationOutcome.Partial stopped:
                // Moves from completed sub-steps are kept even though the step stopped, since
                // those writes happened.
                foreach (MutationStep done in stopped.Completed)
                {
                    KeepMoves(done.Receipt, routes.BackendOf(step.Item), moves);
                }
                // Example: 2 completed and 1 remaining gives "The publish stopped half done: 2
                // step(s) went through and 1 did not." followed by the remaining descriptions.
                return $"The {verbWord} stopped half done: "
                    + $"{stopped.Completed.Count} step(s) went through and "
                    + $"{stopped.Remaining.Count} did not. "
                    + string.Join(" ", stopped.Remaining.Select(value => value.Description));
            case MutationOutcome.Conflict:
                // A conflict on a publish fenced on the dialog's revision means the item changed
                // after the operator saw it.
                if (publish && request.ExpectedRevision is not null)
                {
                    return "'" + step.Item.Label + "' changed since the publish dialog showed it;"
                        + " nothing was published. Review the change and publish again.";
                }
                return "The item changed while it was being " + (publish ? "published" : "unpublished")
                    + "; nothing was written.";
            case MutationOutcome.Uncertain:
                return "The store could not confirm the " + verbWord + "; check the item before retrying.";
            // The catch-all, by design: MutationOutcome's variants are
            // Update's own questions, so a lifecycle operation can be
            // answered with a kind it never asked. Naming it beats an empty
            // message or an unhandled switch case.
            default:
                return "The store answered the " + verbWord + " with nothing this job understands.";
        }
    }

    // The revision the operator's dialog showed, offered only to a publish
    // of the shown item itself in its own locale. Every other step, and every
    // other verb, carries no revision.
    private static RevisionToken ShownRevisionFor(
        PublishOperationKind verb,
        PublishStep step,
        ItemDescriptor shown,
        string shownRevision)
    {
        // Example: a publish step for the shown item in de, when its resolved locale is en, gets
        // no revision. A blank revision also gives null.
        if (verb != PublishOperationKind.Publish
            || string.IsNullOrWhiteSpace(shownRevision)
            || !MatchesDescriptor(step.Item, shown)
            || !string.Equals(step.Language, step.Item.Reference.Locale, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return RevisionToken.From(shownRevision);
    }

    /// <summary>Publication moves confirmed by a receipt, kept by coordinate: a target reached twice, or the same coordinate across steps, contributes nothing.</summary>
    private static void KeepMoves(MutationReceipt receipt, ContentBackend backend, List<PublishedRevisionMove> moves)
    {
        // Any null argument means nothing is recorded.
        if (receipt is null || backend is null || moves is null)
        {
            return;
        }
        foreach (PublicationRevisionMove move in receipt.PublicationMoves)
        {
            ContentEditCoordinate coordinate;
            try
            {
                // A move whose coordinate cannot be built from the backend's persisted version is
                // skipped rather than failing the step.
                coordinate = new ContentEditCoordinate(
                    move.Item.ToAddress(),
                    move.Item.Locale,
                    backend.Editable.PersistedVersionOf(move.Item.Version));
            }
            catch (Exception error) when (error is ArgumentException or InvalidOperationException)
            {
                continue;
            }
            string previous = move.Before.Value;
            // Example: kept A→B and a new move B→C merge into A→C. Kept A→B and a new B→A collapse
            // to A→A, which is dropped entirely.
            int existing = moves.FindIndex(kept => coordinate.Equals(kept.Coordinate));
            if (existing >= 0)
            {
                // The chain keeps its first origin and the last destination,
                // and never a link back to where the coordinate already is.
                if (string.Equals(moves[existing].After, previous, StringComparison.Ordinal))
                {
                    previous = moves[existing].Before;
                }
                moves.RemoveAt(existing);
            }
            // A move that ends where it began is not recorded.
            if (!string.Equals(previous, move.After.Value, StringComparison.Ordinal))
            {
                moves.Add(new PublishedRevisionMove(coordinate, previous, move.After.Value));
            }
        }
    }

    // Whether the store fenced this step's publish on the shown revision.
    private static bool FencesPublishes(ContentBackend backend) =>
        backend?.Capabilities.Supports(ContentOperation.PublishFence) ?? false;

    /// <summary>Names the unguaranteed nature of an accepted publish exactly once per job, wherever it was let through.</summary>
    private static void SayNotCompared(List<string> warnings)
    {
        // Compared ordinally, so the fixed sentence appears once per job however many steps
        // triggered it.
        if (warnings is not null
            && !warnings.Contains(PublishNotComparedWarning, StringComparer.Ordinal))
        {
            warnings.Add(PublishNotComparedWarning);
        }
    }

    /// <summary>
    /// Shown in progress text in place of a language when a contract step covers every locale.
    /// </summary>
    internal const string EveryLocaleLabel = "every locale";

    internal const string PublishNotComparedWarning =
        "This store does not check a publish against the revision you saw; it published the item as it is now.";

    /// <summary>Receipt advisories become warnings column entries, once each — several steps can carry the same sentence.</summary>
    private static void KeepWarnings(MutationReceipt receipt, List<string> warnings)
    {
        // Blank warnings are dropped, and duplicates are compared ordinally.
        if (receipt?.Warnings is null || warnings is null)
        {
            return;
        }
        foreach (string warning in receipt.Warnings)
        {
            if (!string.IsNullOrWhiteSpace(warning)
                && !warnings.Contains(warning, StringComparer.Ordinal))
            {
                warnings.Add(warning);
            }
        }
    }

    /// <summary>
    /// Archives or unarchives at the version the item was resolved at, with no revision and no
    /// selector lookup. Receipt moves are ignored and only warnings are kept.
    /// </summary>
    private static string ExecuteOnContract(
        IContentPublishing publishing,
        PublishOperationKind verb,
        PublishStep step,
        List<string> warnings,
        System.Threading.CancellationToken ct)
    {
        // Any verb other than Archive is treated as an unarchive; the caller sends only those two
        // verbs.
        bool archive = verb == PublishOperationKind.Archive;
        // The coordinate the item was resolved at, in the step's language.
        var reference = new ContentRef(
            step.Item.Reference.StoreId,
            step.Item.Reference.ItemId,
            step.Language,
            step.Item.Reference.Version);
        MutationOutcome outcome = (archive
                ? publishing.ArchiveAsync(reference, ct)
                : publishing.UnarchiveAsync(reference, ct))
            .GetAwaiter().GetResult();
        switch (outcome)
        {
            case MutationOutcome.Succeeded success:
                KeepWarnings(success.Receipt, warnings);
                return null;
            case MutationOutcome.Rejected rejected:
                return rejected.Message;
            case MutationOutcome.Conflict:
                return "The item changed while it was being " + (archive ? "archived" : "unarchived") + "; nothing was written.";
            // A half-done step may already have changed the item, so the
            // answer says so.
            case MutationOutcome.Partial:
                return "The " + (archive ? "archive" : "unarchive") + " stopped half done; check the item before retrying.";
            case MutationOutcome.Uncertain:
                return "The store could not confirm the " + (archive ? "archive" : "unarchive") + "; check the item before retrying.";
            // The catch-all, by design: MutationOutcome's variants are
            // Update's own questions, so a lifecycle operation can be
            // answered with a kind it never asked. Naming it beats an empty
            // message or an unhandled switch case.
            default:
                return "The store answered the " + (archive ? "archive" : "unarchive") + " with nothing this job understands.";
        }
    }

    /// <summary>
    /// Leaves a title that is already set. Otherwise it builds one from the verb, the primary
    /// item's label, the subitem flag, the number of related batch entries and the every-locale
    /// answer, for example "Publish Home with subitems and 2 related items (every locale)".
    /// </summary>
    internal static void NameJob(PublishItemOperation operation)
    {
        if (!string.IsNullOrWhiteSpace(operation.Title))
        {
            return;
        }
        ItemDescriptor primary = operation.MainItem ?? operation.Item;
        string item = LabelOf(primary);
        // A batch entry naming the primary item in the same language is not counted; a null Items
        // list counts as 0.
        int related = operation.Items?.Count(descriptor =>
            descriptor is not null && !SameRequest(descriptor, primary)) ?? 0;
        operation.Title = ParseVerb(operation.Verb) + (item is null ? string.Empty : " " + item)
            + (operation.IncludeSubitems ? " with subitems" : string.Empty)
            + (related == 0 ? string.Empty : $" and {related} related item{(related == 1 ? string.Empty : "s")}")
            + (PublishesEveryLocale(primary) ? " (every locale)" : string.Empty);
    }

    /// <summary>
    /// The store's answer to whether an address publishes in every locale.
    /// </summary>
    private static bool PublishesEveryLocale(ItemDescriptor descriptor)
    {
        // Any failure while resolving, including an exception, answers false so the title can
        // still be built.
        if (descriptor is null || !descriptor.TryGetId(out Guid itemId))
        {
            return false;
        }
        try
        {
            ContentRef reference = ContractPublishReads.ReferenceFor(
                descriptor.Database,
                itemId,
                descriptor.Language,
                descriptor.Version > 0 ? descriptor.Version : 0);
            IContentPublishing face = ContractPublishRoute.FaceOf(
                reference?.StoreId,
                out ContentBackend route);
            return ContractPublishRoute.PublishesEveryLocale(route, face, reference);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Lazy: the locales are read only when the sequence is enumerated. Example: language "en" with
    /// locales [en, de, fr] yields en, de, fr, and a null locale list yields en alone.
    /// </summary>
    private static IEnumerable<string> LocalesPublishedWith(PublishRoot item, string language)
    {
        yield return language;
        IReadOnlyList<string> locales = ContractPublishReads.LocalesOf(
            item.Reference.StoreId,
            item.Reference.ItemId);
        if (locales is null)
        {
            yield break;
        }
        foreach (string locale in locales)
        {
            if (!string.Equals(locale, language, StringComparison.OrdinalIgnoreCase))
            {
                yield return locale;
            }
        }
    }

    /// <summary>
    /// Returns null only when the id does not parse. Otherwise it returns the display name, then
    /// the name, then the id in "D" format, and a read that throws also falls back to the id.
    /// </summary>
    private static string LabelOf(ItemDescriptor descriptor)
    {
        if (descriptor is null || !descriptor.TryGetId(out Guid id))
        {
            return null;
        }
        ContentStub item;
        try
        {
            item = ContractPublishReads.Describe(
                descriptor.Database,
                id,
                descriptor.Language,
                descriptor.Version > 0 ? descriptor.Version : 0);
        }
        catch (Exception)
        {
            item = null;
        }
        return string.IsNullOrWhiteSpace(item?.DisplayName)
            ? (string.IsNullOrWhiteSpace(item?.Name) ? id.ToString("D") : item.Name)
            : item.DisplayName;
    }

    // Compares identity and language: a batch entry naming the primary item
    // in another language counts as a related item of its own.
    private static bool SameRequest(ItemDescriptor left, ItemDescriptor right) =>
        right is not null
        && left.TryGetId(out Guid leftId)
        && right.TryGetId(out Guid rightId)
        && leftId == rightId
        && string.Equals(left.Language, right.Language, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Parsing ignores case; a null or unrecognized value becomes Publish, and a numeric string
    /// also parses as Enum.TryParse allows.
    /// </summary>
    private static PublishOperationKind ParseVerb(string value) =>
        Enum.TryParse(value, true, out PublishOperationKind verb) ? verb : PublishOperationKind.Publish;

    private static string VerbProgress(PublishOperationKind verb) => verb switch
    {
        PublishOperationKind.Unpublish => "Unpublishing",
        PublishOperationKind.Archive => "Archiving",
        PublishOperationKind.Unarchive => "Unarchiving",
        _ => "Publishing"
    };

    private static string VerbPast(PublishOperationKind verb) => verb switch
    {
        PublishOperationKind.Unpublish => "Unpublished",
        PublishOperationKind.Archive => "Archived",
        PublishOperationKind.Unarchive => "Unarchived",
        _ => "Published"
    };

    /// <summary>
    /// The partially-published answer: the failed step's message verbatim,
    /// then what went through, what failed, and everything downstream that
    /// never started. When nothing went through, the message alone is the
    /// answer.
    /// </summary>
    private static string StoppedPartWay(
        PublishOperationKind verb,
        IReadOnlyList<PublishStep> steps,
        IReadOnlyList<PublishStep> done,
        PublishStep failed,
        string reason)
    {
        // Items are counted by distinct label with ordinal comparison. Example: steps A(en),
        // A(de), B, C with A(en) done and A(de) failed give "1 of 3 item(s) published ('A')", "Not
        // published: 'A'", and "Not attempted: 'B', 'C'".
        if (done.Count == 0)
        {
            return reason;
        }
        string past = VerbPast(verb);
        List<string> wrote = done.Select(step => step.Item.Label).Distinct(StringComparer.Ordinal).ToList();
        string failedLabel = failed.Item.Label;
        // IndexOf finds the failed step by instance, and labels already written or failed are
        // removed from the rest.
        List<string> notAttempted = steps
            .Skip(steps.ToList().IndexOf(failed) + 1)
            .Select(step => step.Item.Label)
            .Distinct(StringComparer.Ordinal)
            .Where(label => !wrote.Contains(label, StringComparer.Ordinal)
                && !string.Equals(label, failedLabel, StringComparison.Ordinal))
            .ToList();
        int total = steps.Select(step => step.Item.Label).Distinct(StringComparer.Ordinal).Count();
        string Quote(string label) => "'" + label + "'";
        // The reason's trailing period is trimmed before one is added, so the sentence does not
        // end with two.
        string answer =
            $"Stopped part way: {wrote.Count} of {total} item(s) {past.ToLowerInvariant()} ({string.Join(", ", wrote.Select(Quote))}). "
            + $"Not {past.ToLowerInvariant()}: {Quote(failedLabel)}: {reason.Trim().TrimEnd('.')}.";
        if (notAttempted.Count > 0)
        {
            answer += " Not attempted: " + string.Join(", ", notAttempted.Select(Quote)) + ".";
        }
        return answer;
    }

    /// <summary>
    /// Other verbs use the enum name, for example "Archive completed.".
    /// </summary>
    private static string VerbCompleted(PublishOperationKind verb) =>
        verb == PublishOperationKind.Publish ? "Publish completed." : verb + " completed.";

    private static IPublishEditor ResolveEditor() =>
        Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider?.GetService(typeof(IPublishEditor)) as IPublishEditor;

    private static IPublishStatusService ResolveStatusService() =>
        Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider?.GetService(typeof(IPublishStatusService)) as IPublishStatusService;

    /// <summary>
    /// Maps a comparison to a dialog status key and message. Null gives "unknown", and an unlisted
    /// status uses the SPI detail when one is present.
    /// </summary>
    private static (string Status, string Message) ToDialogStatus(PublishTargetComparison value)
    {
        if (value is null)
        {
            return ("unknown", "Publication status is unknown.");
        }
        return value.Status switch
        {
            PublishComparisonStatus.Published => ("published", "Published and up to date."),
            PublishComparisonStatus.NameMismatch => ("name-mismatch", "The published item has a different name."),
            PublishComparisonStatus.StalePublished => ("stale-published", $"Version {value.PublishedVersion} is still published, but no version is currently publishable."),
            PublishComparisonStatus.Restricted => ("restricted", "No valid version is publishable. Check publish restrictions and workflow."),
            PublishComparisonStatus.NotValidVersion => ("not-valid-version", $"Current version v{value.CurrentVersion} is not the publishable version. Valid version: v{value.ValidVersion}."),
            PublishComparisonStatus.NotPublished => ("not-published", "This item version has not been published yet."),
            PublishComparisonStatus.VersionMismatch => ("version-mismatch", $"Published version is v{value.PublishedVersion}; current publishable version is v{value.ValidVersion}."),
            PublishComparisonStatus.RevisionMismatch => ("revision-mismatch", "Changes exist that have not been published yet."),
            PublishComparisonStatus.Archived => ("archived", "The item is archived."),
            _ => ("unknown", value.SpiDetail ?? "Publication status is unknown.")
        };
    }

    public sealed class PublishTargetStatusInfo
    {
        public string Name { get; set; }
        /// <summary>
        /// Holds the target key, not a database name.
        /// </summary>
        public string TargetDatabase { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        public PublishCapabilities Capabilities { get; set; }
        public bool Available { get; set; }
        public string UnavailableReason { get; set; }
        /// <summary>
        /// The store answered that a publish of this item covered the item's
        /// every locale here. A notice, never the validation-warning bar.
        /// </summary>
        public bool PublishesEveryLocale { get; set; }
        /// <summary>
        /// The store's pre-publish advisory for acting on this target — the
        /// sentence to show before the publish is submitted.
        /// </summary>
        public string Note { get; set; }
    }

    // Target and coordinate questions, each answered by the item's own store.
    private sealed class PublishRoutes
    {
        private readonly IPublishEditor _editor;
        /// <summary>
        /// Keyed by store id ordinally; a null id is stored under the empty string.
        /// </summary>
        private readonly Dictionary<string, StoreRoute> _stores = new(StringComparer.Ordinal);
        private readonly Dictionary<PublishTargetInfo, ContentPublishTarget> _faceTargets = new();

        public PublishRoutes(IPublishEditor editor) => _editor = editor;

        // The management face of the item's store, when it has one; null there
        // routes through the publish editor. The backend is kept beside it:
        // it owns the version names a publish is addressed at.
        public IContentPublishing FaceOf(PublishRoot item) => RouteOf(item).Face;

        public ContentBackend BackendOf(PublishRoot item) => RouteOf(item).Backend;

        /// <summary>
        /// Cached per store rather than per item, so the first item asked in a store fixes the
        /// answer for later items in that store.
        /// </summary>
        public bool PublishesEveryLocale(PublishRoot item)
        {
            StoreRoute route = RouteOf(item);
            if (route.Face is null)
            {
                return false;
            }
            // One store answers for an item once; every language of the job
            // lands on the same answer.
            return (route.EveryLocale ??= ContractPublishRoute.PublishesEveryLocale(
                route.Backend,
                route.Face,
                item.Reference));
        }

        // Owned by the target object: two targets on one store may share a
        // key and differ in channel or note, so a key-keyed map would
        // conflate them.
        public ContentPublishTarget FaceTargetOf(PublishTargetInfo target) =>
            target is not null && _faceTargets.TryGetValue(target, out ContentPublishTarget value)
                ? value
                : null;

        /// <summary>
        /// Also records each face target so FaceTargetOf can find it later; steps must get their
        /// targets from here first.
        /// </summary>
        public IReadOnlyList<PublishTargetInfo> TargetsOf(PublishRoot item)
        {
            StoreRoute route = RouteOf(item);
            if (route.Face is null)
            {
                return _editor.GetPublishTargets(item.Reference.StoreId, item.Reference.ItemId);
            }
            IReadOnlyList<ContractPublishRoute.FaceTarget> targets = ContractPublishRoute.TargetsOf(
                route.Backend,
                route.Face,
                item.Reference);
            foreach (ContractPublishRoute.FaceTarget target in targets)
            {
                _faceTargets[target.Info] = target.Target;
            }
            return targets.Select(target => target.Info).ToArray();
        }

        /// <summary>
        /// With a face, the languages come from the backend as a whole rather than from the item.
        /// </summary>
        public IReadOnlyList<string> LanguagesOf(PublishRoot item)
        {
            StoreRoute route = RouteOf(item);
            return route.Face is not null
                ? ContractPublishRoute.LanguagesOf(route.Backend)
                : _editor.GetPublishLanguages(item.Reference.StoreId, item.Reference.ItemId);
        }

        /// <summary>
        /// The editor path calls the status service directly, so it needs a non-null service there.
        /// </summary>
        public IReadOnlyList<PublishTargetComparison> ComparisonsOf(
            IPublishStatusService statusService,
            string storeId,
            Guid itemId,
            string language,
            int version)
        {
            StoreRoute route = RouteOf(storeId);
            return route.Face is not null
                ? ContractPublishRoute.ComparisonsOf(
                    route.Backend,
                    route.Face,
                    ContractPublishReads.ReferenceFor(storeId, itemId, language, version))
                : statusService.GetTargetComparisons(storeId, itemId, language, version);
        }

        private StoreRoute RouteOf(PublishRoot item) => RouteOf(item.Reference.StoreId);

        // One lookup, one route: the face test runs once per store, whatever
        // the targets and languages number.
        private StoreRoute RouteOf(string storeId)
        {
            if (!_stores.TryGetValue(storeId ?? string.Empty, out StoreRoute route))
            {
                IContentPublishing face = ContractPublishRoute.FaceOf(storeId, out ContentBackend backend);
                _stores[storeId ?? string.Empty] = route = new StoreRoute(face, backend);
            }
            return route;
        }

        // EveryLocale memoizes across the job's locales.
        private sealed class StoreRoute(IContentPublishing face, ContentBackend backend)
        {
            public IContentPublishing Face { get; } = face;
            public ContentBackend Backend { get; } = backend;
            /// <summary>
            /// Null means the store has not been asked yet.
            /// </summary>
            public bool? EveryLocale { get; set; }
        }
    }

    /// <summary>
    /// Only roots resolved from a request descriptor carry Source; roots built by Of for
    /// descendants have none.
    /// </summary>
    private sealed class PublishRoot
    {
        public PublishRoot(ContentRef reference, ContentStub stub, ItemDescriptor source = null)
        {
            Reference = reference;
            Stub = stub;
            Source = source;
        }

        /// <summary>
        /// Takes the reference from the stub, so the stub must not be null.
        /// </summary>
        public static PublishRoot Of(ContentStub stub) => new(stub.Reference, stub);

        public ContentRef Reference { get; }
        public ContentStub Stub { get; }
        public ItemDescriptor Source { get; }
        public string Name => Stub?.Name;
        public string Place => Stub?.Place;
        /// <summary>
        /// Prefers the place path, then the name, then the id, which keeps labels distinct in
        /// StoppedPartWay where possible.
        /// </summary>
        public string Label => Place ?? Name ?? Reference.ItemId.ToString("D");

        /// <summary>
        /// The held row's own persisted version, or 0 when it has none.
        /// </summary>
        public int PersistedVersion => ContractPublishReads.PersistedVersionOf(Stub) ?? 0;
    }

    /// <summary>
    /// Compared by instance, which the contract-step map and the IndexOf in StoppedPartWay both
    /// rely on.
    /// </summary>
    private sealed class PublishStep
    {
        public PublishStep(PublishRoot item, PublishTargetInfo target, string language, bool deep)
        {
            Item = item;
            Target = target;
            Language = language;
            Deep = deep;
        }

        public PublishRoot Item { get; }
        public PublishTargetInfo Target { get; }
        public string Language { get; }
        public bool Deep { get; }
    }
}
