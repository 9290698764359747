/*
 * Turns components on a page into components of a new type and can later undo that. ExecuteAsync
 * first checks the store and the plan, then works out every value to write for each language.
 * Values come from copies, reviewed previews, and concurrent AI rewrite and generation calls. If a
 * model value holds executable markup, the run stops before writing. WriteAll and ConvertOne then
 * create, fill, move and delete components, and each step is added to a journal in a RunContext.
 * If a step throws, ReplayBackwards walks that journal in reverse, and Undo replays a stored
 * journal the same way. A composing store's writes are fenced on page revisions and recorded as
 * the session's own steps on the replay chain; other providers are written directly with restore
 * data.
 */
namespace Ixrovik.ComponentConversion
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Ixrovik.Content;
    using Ixrovik.Content.Contracts;
    using Ixrovik.ComponentProviders;
    using Ixrovik.Markup;
    using Ixrovik.Operations;
    using Ixrovik.Security;
    using Ixrovik.Utils;

    /// <summary>
    /// Applies a component conversion plan and undoes what it did. Every
    /// value goes through the content contract a store publishes — the
    /// browse face reads, the editing face writes — so a store that cannot
    /// read or write is refused before anything else.
    /// </summary>
    public class ComponentConversionExecutor
    {
        /// <summary>
        /// Mutable state for one ExecuteAsync run, shared by WriteAll, ConvertOne, WriteValues,
        /// DeleteTree and the journal helpers. Steps append to Journal in the order they happen,
        /// and a failed run's rollback walks it from the end. The revision dictionaries are filled
        /// only while a composing store is in use.
        /// </summary>
        private sealed class RunContext
        {
            /// <summary>
            /// The plan being applied. ConvertOne writes NewComponentId and NewComponentName back
            /// onto its conversions, and the journal helpers pass it as the history row for own
            /// steps.
            /// </summary>
            public ConvertComponentOperation Operation;
            /// <summary>
            /// The page in its concrete language, already checked to name a store and a language.
            /// Its store id decides which backend WriteValues reuses, and its language is the basis
            /// for new versions.
            /// </summary>
            public ContentItemDescriptor PageItem;
            /// <summary>
            /// The page's component provider for the page's own language. Language versions get
            /// their own providers, which are cached in LanguageProviders.
            /// </summary>
            public IComponentsProvider Provider;
            /// <summary>
            /// The backend resolved by RequireStoreFaces for the page's store, so it has both a
            /// browse face and an editing face. WriteValues reuses it whenever the datasource lives
            /// in the same store.
            /// </summary>
            public ContentBackend Backend;
            /// <summary>
            /// Every step the run took, in order. Composed steps carry a CompositionReceipt; direct
            /// steps carry restore data, previous positions or names. ExecuteAsync stores the list
            /// on the operation so Undo can replay it.
            /// </summary>
            public List<ConversionJournalEntry> Journal;
            /// <summary>
            /// The same list ExecuteAsync later joins into the operation's Warnings and
            /// Description, so a warning added anywhere during writing reaches the user.
            /// </summary>
            public List<string> Warnings;
            /// <summary>
            /// Optional progress callback taking a percentage and a message. WriteAll reports in
            /// the 60 to 95 range.
            /// </summary>
            public Action<int, string> Progress;
            /// <summary>
            /// Non-null only when the provider unwraps to composed writes. Its presence switches
            /// every add, move and remove to the composition's fenced writes, and enables the
            /// revision bookkeeping. Without it, the provider is written directly.
            /// </summary>
            public IComposedComponentWrites Composed;

            /// <summary>Whether the last page save stated no revision, so the page's revision is guessed.</summary>
            public bool UnstatedContentSave;

            /// <summary>Providers for the page's other language versions, by language and version.</summary>
            public readonly Dictionary<string, IComponentsProvider> LanguageProviders =
                new Dictionary<string, IComponentsProvider>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Ids of every component the plan has dealt with: sources, the new component, children
            /// and deleted descendants. ConvertOne removes any child of a source that is not in
            /// this set as an orphan.
            /// </summary>
            public readonly HashSet<Guid> Handled = new HashSet<Guid>();

            /// <summary>The revision known at each saved coordinate.</summary>
            public readonly Dictionary<string, RevisionToken> Known =
                new Dictionary<string, RevisionToken>(StringComparer.Ordinal);

            /// <summary>The coordinate each component item was last saved at, so a revision stated for another coordinate is not used.</summary>
            public readonly Dictionary<Guid, string> LastSaved = new Dictionary<Guid, string>();
        }

        /// <summary>
        /// One AI rewrite request for one conversion, language and field mapping. The source type
        /// and value are kept so that RunRewritesAsync can fall back to a plain conversion if the
        /// model returns nothing.
        /// </summary>
        private sealed class RewriteSlot
        {
            public ConversionItem Conversion;
            public string Language;
            public ConversionFieldMapping Mapping;
            public string SourceType;
            public string SourceValue;
            public ConversionRewriteJob Job;
        }

        /// <summary>
        /// One AI generation request for one conversion and language, holding every generate target
        /// of that language that had no reviewed preview.
        /// </summary>
        private sealed class GenerateSlot
        {
            public ConversionItem Conversion;
            public string Language;
            public ConversionGenerateJob Job;
        }

        /// <summary>
        /// The semaphore count used in RunRewritesAsync and RunGenerationsAsync, so at most three
        /// model calls of a kind are in flight at once.
        /// </summary>
        private const int MaxParallelLanguages = 3;

        private readonly ComponentsProviderFactory _componentsProviderFactory;
        private readonly ConversionFieldService _fieldService;
        private readonly ConversionCommentStore _commentStore;
        private readonly ComponentConversionAi _ai;
        private readonly IContentStores _stores;
        private readonly ITraceLog _traceLog;
        private readonly ContractReplayChain _chain;

        /// <summary>
        /// The stores and the chain may be null. Without stores, the Stores property falls back to
        /// the published read stores. Without a chain, own steps are not recorded, MovedByOwnSteps
        /// is false and no expectations are looked up.
        /// </summary>
        public ComponentConversionExecutor(ComponentsProviderFactory componentsProviderFactory, ConversionFieldService fieldService, ConversionCommentStore commentStore,
            ComponentConversionAi ai, ITraceLog traceLog, IContentStores stores = null, ContractReplayChain chain = null)
        {
            _componentsProviderFactory = componentsProviderFactory;
            _fieldService = fieldService;
            _commentStore = commentStore;
            _ai = ai;
            _traceLog = traceLog;
            _stores = stores;
            _chain = chain;
        }

        /// <summary>
        /// The content stores every read and write runs through, resolved
        /// through the person's read route on every access.
        /// </summary>
        private IContentStores Stores => PersonReadRoute.InScope(_stores ?? ContractPublishReads.Stores);

        /// <summary>
        /// Builds the key used by Known and LastSaved from store, item id, locale and version. The
        /// item id is in "N" form (32 hex digits, no dashes) and the locale is lowercased, with
        /// null treated as empty.
        /// </summary>
        private static string CoordinateKey(ContentRef reference)
        {
            // Lowercasing lets locales differing only in case share an entry, even though the
            // dictionaries compare ordinally. For example store "web", locale "de-DE" and version
            // 3 give "web|<32 hex digits>|de-de|3".
            return reference.StoreId + "|" + reference.ItemId.ToString("N") + "|" + (reference.Locale ?? string.Empty).ToLowerInvariant() + "|" + reference.Version.Value;
        }

        /// <summary>
        /// Points to one value a model produced, either a reviewed preview or an AI answer. It
        /// records the conversion, language and target key where the value sits in WrittenValues,
        /// plus the field's display name for the refusal message.
        /// </summary>
        private sealed class ModelValue
        {
            public ConversionItem Conversion;
            public string Language;
            public string TargetKey;
            public string Field;
        }

        /// <summary>
        /// The fields the model wrote that carry executable content. Such a
        /// value needs a person's approval of the value itself, which a
        /// conversion does not ask for, so the conversion does not run at all.
        /// </summary>
        private static string ExecutableModelValue(IEnumerable<ModelValue> modelValues)
        {
            // Looks each model value up in its conversion's WrittenValues and asks
            // ExecutableMarkup.Find whether it holds executable content. Field names are collected
            // in first-seen order without duplicates. The description of the first finding is kept
            // for the message.
            var blocked = new List<string>();
            string found = null;
            foreach (var value in modelValues)
            {
                // A value that is no longer present under its conversion, language and key is
                // passed over without a check.
                if (value.Conversion.WrittenValues == null
                    || !value.Conversion.WrittenValues.TryGetValue(value.Language, out var fields)
                    || !fields.TryGetValue(value.TargetKey, out var written))
                {
                    continue;
                }

                var executable = ExecutableMarkup.Find(written);
                if (executable == null)
                {
                    continue;
                }

                // The same field can be flagged once per language. The name is listed once, so
                // "Title" flagged in "en" and "de" appears a single time.
                if (!blocked.Contains(value.Field))
                {
                    blocked.Add(value.Field);
                }

                // Only the first finding's description goes into the message, even when several
                // fields were flagged.
                found = found ?? executable;
            }

            // Null means no field was flagged, and ExecuteAsync goes on to write.
            if (blocked.Count == 0)
            {
                return null;
            }

            return "Not converted: the model wrote " + string.Join(", ", blocked.Select(field => "'" + field + "'")) + " with " + found + ", and executable content needs a person's approval of the value itself; a conversion writes the model's values without showing them to anyone first. Nothing was converted.";
        }

        /// <summary>
        /// Returns null on success, otherwise a message for the user; every early return happens
        /// before any write. Besides writing the page, it fills the operation's Mode,
        /// WrittenValues, Journal, Warnings, CreatedItemIds, Focus, Title and Description.
        /// Cancellation is rethrown rather than turned into a message.
        /// </summary>
        public async Task<string> ExecuteAsync(ConvertComponentOperation operation, ContentItemDescriptor pageItem, IComponentsProvider provider, bool isRedo, Action<int, string> progress, CancellationToken cancellationToken)
        {
            // A null operation, a null conversion list and an empty list all end here, before any
            // store is consulted.
            if (operation?.Conversions == null || operation.Conversions.Count == 0)
            {
                return "Nothing to convert.";
            }

            if (pageItem == null || provider == null)
            {
                return "The page could not be loaded.";
            }

            // A conversion writes through its store's contracts alone, so a
            // page whose store is not named cannot be written.
            if (string.IsNullOrWhiteSpace(pageItem.StoreId))
            {
                return "The page names no content store; nothing was converted.";
            }

            // "*" is refused like a blank name, because values are keyed per concrete language and
            // new versions are based on the page's language.
            if (string.IsNullOrWhiteSpace(pageItem.LanguageName) || pageItem.LanguageName == "*")
            {
                return "The page names no concrete language; nothing was converted.";
            }

            // Fails if the store cannot be resolved, or if it lacks a browse face or an editing
            // face. The message names the first one missing.
            var backend = RequireStoreFaces(pageItem.StoreId, out var refusal);
            if (refusal != null)
            {
                return refusal;
            }

            // Any mode other than "merge" in any casing, null included, becomes "each". Later code
            // compares against these exact lowercase values, for example when WriteAll decides
            // whether personalization may be carried over.
            operation.Mode = string.Equals(operation.Mode, "merge", StringComparison.OrdinalIgnoreCase) ? "merge" : "each";
            foreach (var conversion in operation.Conversions)
            {
                // Runs before values are resolved, so every nested conversion already names its
                // child component as source and anchor when PrepareValues reads it.
                NormalizeNested(conversion);
            }

            var warnings = new List<string>();
            // Progress starts at 2 here. Rewrites then report from 10 to 60, generations up to 90,
            // and WriteAll from 60 to 95.
            progress?.Invoke(2, "Preparing the conversion...");

            // Everything the model proposed has to be known for every target
            // language before anything is written: a generated value for a
            // later language cannot be judged (or refused) after the page has
            // been rebuilt.
            if (operation.AllConversions().Any(c => c.WrittenValues == null))
            {
                // Captured before PrepareValues fills WrittenValues. These are exactly the
                // conversions whose values get cleared again if a model value is refused.
                // Conversions that came with values are left untouched.
                var resolving = operation.AllConversions().Where(c => c.WrittenValues == null).ToList();
                var modelValues = new List<ModelValue>();
                try
                {
                    List<RewriteSlot> slots;
                    List<GenerateSlot> generations;
                    // EnterOperationUser may return null. A using statement over null just does
                    // not dispose anything, so reads then run under the ambient subject.
                    using (EnterOperationUser(operation))
                    {
                        (slots, generations) = PrepareValues(operation, pageItem, provider, modelValues);
                    }
                    // Checked only after PrepareValues, because the languages come from the
                    // WrittenValues keys that it fills. Checking before the AI calls means a
                    // refusal spends no model requests.
                    var failure = RequireVersionAdds(operation, backend, pageItem.LanguageName);
                    if (failure != null)
                    {
                        return failure;
                    }

                    // Rewrites run first. Both runners only fill dictionaries that PrepareValues
                    // already created, and they append the values they produce to modelValues for
                    // the check below.
                    await RunRewritesAsync(operation, slots, warnings, progress, cancellationToken, modelValues);
                    // When rewrites ran they took progress 10 to 60, so generations report from 60
                    // to 90. Otherwise they start at 10.
                    await RunGenerationsAsync(operation, generations, slots.Count > 0 ? 60 : 10, warnings, progress, cancellationToken, modelValues);
                    // Every model value is checked for every language before the first write, so a
                    // refusal leaves the page exactly as it was.
                    var executable = ExecutableModelValue(modelValues);
                    if (executable != null)
                    {
                        // Nothing was written, so there is nothing to roll
                        // back; the generated values are resolved again if
                        // the dialog tries again.

                        foreach (var conversion in resolving)
                        {
                            // Clearing the values makes a later attempt on the same operation
                            // resolve and generate them again, instead of writing the refused
                            // values.
                            conversion.WrittenValues = null;
                        }

                        return executable;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Rethrowing keeps cancellation a cancellation, so it does not turn into the
                    // "could not be prepared" message below.
                    throw;
                }
                catch (Exception ex)
                {
                    _traceLog.Error<ComponentConversionExecutor>("Component conversion: resolving values failed: " + ex.Message, ex);
                    // Failures here, such as a source component missing from the page or an AI
                    // task that threw, become a message. The page has not been written at this
                    // point.
                    return "The conversion could not be prepared: " + ex.Message;
                }
            }
            else
            {
                // A confirmed plan is applied unchanged: the version creation
                // it needs is checked before any write.

                var failure = RequireVersionAdds(operation, backend, pageItem.LanguageName);
                if (failure != null)
                {
                    return failure;
                }
            }

            // One context per run. Composed is null unless the unwrapped provider offers composed
            // writes, and that single check picks the write path for the whole run.
            var context = new RunContext
            {
                Operation = operation,
                PageItem = pageItem,
                Provider = provider,
                Backend = backend,
                Journal = new List<ConversionJournalEntry>(),
                Warnings = warnings,
                Progress = progress,
                Composed = ConversionComponentSupport.Unwrap(provider) as IComposedComponentWrites
            };

            // A plan the dialog confirmed came with the page's last revision;
            // the page is written from there, and a change by the person's
            // own steps since then carries on from that change.

            if (context.Composed != null && !string.IsNullOrWhiteSpace(operation.PageRevision))
            {
                // The confirmed revision becomes the fence. If the page moved away from it by
                // someone else, the first composed write will be refused as a conflict.
                var confirmed = RevisionToken.From(operation.PageRevision);
                context.Composed.Resume(confirmed);
                using (EnterOperationUser(operation))
                {
                    var existing = context.Composed.Current();
                    // The fence moves forward to the current revision only when the chain shows
                    // that the move from the confirmed revision came from this session's own
                    // steps. If the revisions are already equal, or the chain cannot say, the
                    // fence stays at the confirmed revision.
                    if (existing != null && !SameRevision(existing, confirmed) && MovedByOwnSteps(context.Composed.Page, confirmed, existing, operation.SessionId))
                    {
                        context.Composed.Resume(existing);
                    }
                }
            }

            // Both stay at their defaults on success. On failure they carry the error and what the
            // rollback achieved to the message built below.
            Exception failure2 = null;
            ReplayResult rollback = ReplayResult.None;
            using (EnterOperationUser(operation))
            {
                try
                {
                    // Every write and every rollback step runs inside the operation user's scope,
                    // so undo steps are attributed to the same account as the writes.
                    WriteAll(context);
                }
                catch (Exception ex)
                {
                    failure2 = ex;
                    _traceLog.Error<ComponentConversionExecutor>("Component conversion failed, rolling back: " + ex.Message, ex);
                    // A composed step that stopped partway reports the envelopes it did complete.
                    // They are journaled as "partial" entries so the rollback puts them back too.
                    if (ex is ComposedStepStoppedException stopped)
                    {
                        JournalStopped(context, stopped);
                    }

                    // Only composed steps carry receipts, so this is false for runs on a directly
                    // written provider. For those, the rollback always runs.
                    var any = context.Journal.Any(entry => entry.CompositionReceipt != null);
                    if (any && context.Composed.EndedReason != null)
                    {
                        // Once the composition has ended, no replay is attempted. The result
                        // reports the whole journal as not undone, so KeptAfterRollback keeps all
                        // of it for a later undo.
                        rollback = ReplayResult.Untouched(context.Journal.Count, "the conversion ended before it could put the page back");
                    }
                    else if (any && context.UnstatedContentSave && ex is ContentRevisionConflictException conflict && conflict.Kind == ContentRevisionConflictKind.Changed)
                    {
                        // The page may be exactly as this operation left it.
                        rollback = ReplayResult.Untouched(context.Journal.Count, UnstatedContentSaveReason);
                    }
                    else
                    {
                        // The rollback runs with no own-step rule and an empty session. A composed
                        // step refused as stale is therefore not judged, and the replay stops at
                        // it.
                        rollback = ReplayBackwards(context.Journal, pageItem, provider, context.LanguageProviders, context.Composed, null, operation, Guid.Empty);
                    }
                }
            }

            if (failure2 != null)
            {
                // For a composed run that left steps not undone, the journal prefix still on the
                // page becomes the operation's undo. Otherwise the journal is null.
                operation.Journal = KeptAfterRollback(context, rollback);
                // A conflict with an empty journal means the very first composed write was
                // refused, so nothing changed and the user can reload and try again.
                if (context.Composed != null && context.Journal.Count == 0 && failure2 is ContentRevisionConflictException)
                {
                    // Refused before this operation wrote anything, so the page
                    // is still as the dialog saw it and can be judged again.
                    return "The page changed since you saw it, so nothing was converted. Reload the page and convert again.";
                }

                // At most five rollback errors are quoted. The note about the undo is added only
                // when KeptAfterRollback kept a journal.
                return rollback.Errors.Count == 0
                    ? "The conversion failed and was rolled back: " + failure2.Message
                    : "The conversion failed and was not rolled back completely: " + failure2.Message + " Not rolled back: " + string.Join("; ", rollback.Errors.Take(5))
                        + (operation.Journal != null ? " The steps not rolled back stay in this conversion's undo." : string.Empty);
            }

            // The revision the conversion left the page at is recorded for the page.

            if (context.Composed?.Page != null && context.Composed.Fence != null)
            {
                // The revision the finished run left the page at is recorded on the chain. Undo's
                // expectation lookup and later own-step judgments start from it.
                _chain?.Record(context.Composed.Page, context.Composed.Fence, null);
            }

            // The whole journal becomes the operation's undo. Undo replays it in reverse from its
            // last entry.
            operation.Journal = context.Journal;
            operation.Warnings = warnings.Count > 0 ? warnings : null;
            // Taken from the top-level conversions only, so components made by nested conversions
            // are not listed. The first created component gets the focus.
            operation.CreatedItemIds = operation.Conversions.Select(c => c.NewComponentId).Where(id => id != null).ToList();
            operation.Focus = operation.CreatedItemIds.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(operation.Title))
            {
                operation.Title = BuildTitle(operation);
            }

            // Only the first three warnings go into the description. The full list stays in
            // Warnings.
            operation.Description = warnings.Count > 0 ? string.Join(" ", warnings.Take(3)) : null;
            progress?.Invoke(100, "Converted");
            return null;
        }

        /// <summary>
        /// A nested conversion converts the component its child action names:
        /// it takes that component as its source and anchor, and a missing
        /// target placeholder is the action's own.
        /// </summary>
        private static void NormalizeNested(ConversionItem conversion)
        {
            // Walks child actions recursively and skips actions with no conversion or no component
            // id. Any source list already on the nested conversion is replaced by the child alone.
            // A target placeholder the nested conversion names itself takes precedence over the
            // action's.
            foreach (var action in conversion?.ChildActions ?? new List<ConversionChildAction>())
            {
                if (action?.Conversion == null || string.IsNullOrWhiteSpace(action.ComponentId))
                {
                    continue;
                }

                action.Conversion.SourceComponentIds = new List<string> { action.ComponentId };
                action.Conversion.AnchorComponentId = action.ComponentId;
                if (string.IsNullOrWhiteSpace(action.Conversion.TargetPlaceholder))
                {
                    action.Conversion.TargetPlaceholder = action.TargetPlaceholder;
                }

                NormalizeNested(action.Conversion);
            }
        }

        /// <summary>
        /// Undoes one conversion from the steps its journal recorded.
        /// </summary>
        public string Undo(ConvertComponentOperation operation, ContentItemDescriptor pageItem, IComponentsProvider provider)
        {
            // Refuses at once without a journal. In that case nothing can be replayed, and the
            // message says the steps were not recorded.
            if (operation?.Journal == null || operation.Journal.Count == 0)
            {
                return "Not undoable: the conversion steps were not recorded.";
            }

            if (pageItem == null || provider == null)
            {
                return "The page could not be loaded.";
            }

            // A conversion writes through its contracts alone; without the
            // store its steps cannot be put back.
            if (string.IsNullOrWhiteSpace(pageItem.StoreId))
            {
                return "The page names no content store; nothing was undone.";
            }

            // Both are set only when the journal holds a composed step. In that case the provider
            // must still compose the page, or the undo is refused before any change.
            IComposedComponentWrites composed = null;
            var page = (ContentRef)null;
            // The latest composed entry carries the revision the page was left at. NoteFence
            // stamps it after each composed step, and KeptAfterRollback stamps it after a partial
            // rollback.
            var lastComposed = operation.Journal.LastOrDefault(entry => entry.CompositionReceipt != null);
            if (lastComposed != null)
            {
                composed = ConversionComponentSupport.Unwrap(provider) as IComposedComponentWrites;
                if (composed == null)
                {
                    return "Not undone: the page's store no longer composes it through its composition; nothing was changed.";
                }

                // Without that revision there is nothing to fence the first restore on, so the
                // undo is refused rather than run unfenced.
                if (string.IsNullOrWhiteSpace(lastComposed.PageRevision))
                {
                    return "Not undone: the conversion's last step left no revision of the page to undo it from (its store stated none, or the step was recorded before the job kept it), so its undo cannot be fenced; nothing was changed.";
                }

                var current = RevisionToken.From(lastComposed.PageRevision);
                page = PageOf(lastComposed);
                // With a chain and a known page, the chain supplies the revision it now expects
                // for the recorded one. Otherwise the recorded revision itself becomes the fence.
                composed.Resume(_chain != null && page != null ? _chain.Expectation(page, current) : current);
            }

            // The session comes from the ambient edit session. Without one the session is empty,
            // ownSteps stays null, and a step refused as stale stops the replay.
            var session = AmbientScope<EditSession, EditSessionContextSwitcher>.CurrentValue?.SessionId ?? Guid.Empty;
            Func<RevisionToken, RevisionToken, bool> ownSteps = null;
            if (composed != null && _chain != null && session != Guid.Empty)
            {
                // The rule that ReplayBackwards uses to judge a stale page: a move between two
                // revisions is accepted only if the chain attributes it to this session.
                ownSteps = (from, to) => MovedByOwnSteps(composed.Page ?? page, from, to, session);
            }

            ReplayResult result;
            using (EnterOperationUser(operation))
            {
                // Each undo starts with an empty cache of language providers. Language versions
                // are looked up again for the entries that name them.
                result = ReplayBackwards(operation.Journal, pageItem, provider, new Dictionary<string, IComponentsProvider>(StringComparer.OrdinalIgnoreCase), composed, ownSteps, operation, session);
            }

            if (result.Errors.Count == 0)
            {
                // After a clean undo, the fence the page was left at is stored as the operation's
                // PageRevision. A later ExecuteAsync on the same operation resumes from that
                // revision.
                var left = composed?.Fence;
                if (left != null)
                {
                    operation.PageRevision = left.Value;
                    var entry = operation.Journal.FirstOrDefault(e => e.CompositionReceipt != null);
                    var page2 = composed.Page ?? page;
                    if (page2 != null)
                    {
                        // An undo that was not judged is recorded as a return
                        // to the revision the conversion started from.

                        if (!result.Judged && !string.IsNullOrWhiteSpace(entry?.PageRevisionBefore))
                        {
                            _chain?.Record(page2, left, RevisionToken.From(entry.PageRevisionBefore));
                        }
                        else
                        {
                            _chain?.Record(page2, left, null);
                        }
                    }
                }
            }

            if (result.Errors.Count != 0)
            {
                return "Undo was incomplete: " + string.Join("; ", result.Errors.Take(5));
            }

            return null;
        }

        /// <summary>
        /// Takes the page reference from the first item the receipt touched. Null means the receipt
        /// touched nothing, or there is no receipt.
        /// </summary>
        private static ContentRef PageOf(ConversionJournalEntry entry)
        {
            try
            {
                var receipt = entry?.CompositionReceipt?.ToReceipt();
                return receipt != null && receipt.Touched.Count > 0 ? receipt.Touched[0] : null;
            }
            catch (Exception wasInvalid) when (wasInvalid is ArgumentException || wasInvalid is InvalidOperationException)
            {
                // A stored step of an earlier shape: the undo proceeds
                // without the page's expectation.

                return null;
            }
        }

        /// <summary>
        /// A missing revision on either side never counts as the same, so a null fence never
        /// suppresses an own-step record.
        /// </summary>
        private static bool SameRevision(RevisionToken a, RevisionToken b)
        {
            return a != null && b != null && string.Equals(a.Value, b.Value, StringComparison.Ordinal);
        }

        /// <summary>Whether the page moved from one revision to the other by the session's own steps.</summary>
        private bool MovedByOwnSteps(ContentRef page, RevisionToken from, RevisionToken to, Guid session)
        {
            // False whenever the chain, the page, either revision or the session is missing. Only
            // the chain can confirm an own step.
            return _chain != null && page != null && from != null && to != null && session != Guid.Empty
                && _chain.LeadsByOwnSteps(page, from.Value, to.Value, session);
        }

        /// <summary>
        /// Records a move of the page from one revision to another as the
        /// session's own step, and keeps it on the operation's history row.
        /// </summary>
        private void NoteOwnStep(ContentRef page, RevisionToken before, RevisionToken after, Guid session, EditOperation row)
        {
            // Does nothing for a write that did not move the page, such as the same revision
            // before and after. It also does nothing when there is no chain or no session to
            // attribute the move to.
            if (_chain == null || page == null || before == null || after == null || session == Guid.Empty || SameRevision(before, after))
            {
                return;
            }

            _chain.RecordOwnStep(page, before, after, session);
            // The step is kept on the history row as well as on the chain, with the chain's own
            // clock as its time.
            HistoryOwnStep.Keep(row, new HistoryOwnStep(page, before, after, session, _chain.Now));
        }

        /// <summary>
        /// A conversion reads through a store's browse face and writes through
        /// its editing face; a store missing a face cannot be converted on,
        /// and nothing is written without both.
        /// </summary>
        private ContentBackend RequireStoreFaces(string storeId, out string error)
        {
            // Returns the backend, or null with error set. A store that throws while resolving is
            // treated as a store that serves nothing.
            error = null;
            ContentBackend backend;
            try
            {
                backend = Stores?.Resolve(storeId);
            }
            catch (Exception)
            {
                backend = null;
            }

            if (backend == null)
            {
                error = "No content store serves '" + storeId + "'; nothing was converted.";
                return null;
            }

            if (backend.Browse == null)
            {
                error = "The store '" + storeId + "' publishes no browse face, so the components' own values cannot be read; nothing was converted.";
                return null;
            }

            if (backend.Editable == null)
            {
                error = "The store '" + storeId + "' publishes no editing face, so the new component's fields cannot be written; nothing was converted.";
                return null;
            }

            return backend;
        }

        /// <summary>
        /// The gate for writing in more than one language: when a plan names
        /// a language that is not the page's and the store is not versioned,
        /// the store has to declare version creation, or the write is refused.
        /// </summary>
        private static string RequireVersionAdds(ConvertComponentOperation operation, ContentBackend backend, string pageLanguage)
        {
            // Languages come from the keys of WrittenValues across all conversions. Conversions
            // without values contribute none, and the comparison with the page's language ignores
            // case.
            var languages = operation.AllConversions().SelectMany(c => c.WrittenValues?.Keys ?? Enumerable.Empty<string>());
            var needsVersions = languages.Any(language => !string.Equals(language, pageLanguage, StringComparison.OrdinalIgnoreCase));
            // For example, page "en" with values for "en" and "de" needs versions. A versioned
            // store passes without further checks.
            if (!needsVersions || backend.Versioning == ContentVersioning.Versioned)
            {
                return null;
            }

            // An unversioned store passes only if it has a mutation face and declares version
            // creation. Otherwise the whole conversion is refused before any write.
            if (backend.Mutations == null || !backend.Capabilities.Supports(ContentOperation.AddVersion))
            {
                return "The store '" + backend.StoreId + "' does not declare version creation through its editing contract, so the new component cannot be written in more than one language; nothing was converted.";
            }

            return null;
        }

        /// <summary>
        /// Resolves every value a conversion writes, per language: field
        /// copies and conversions directly, reviewed previews as written, and
        /// the rewrites and generations the AI performs afterwards as slots,
        /// one per conversion and language.
        /// </summary>
        private (List<RewriteSlot> Rewrites, List<GenerateSlot> Generations) PrepareValues(ConvertComponentOperation operation, ContentItemDescriptor pageItem, IComponentsProvider provider, List<ModelValue> modelValues)
        {
            // Leaves any conversion that already has WrittenValues unchanged. For every other one,
            // it builds a dictionary of target field id in "D" form to value for each language.
            // Rewrites and generations are queued as slots for the AI runners, and each reviewed
            // preview is added to modelValues.
            var pageStore = pageItem.StoreId;
            var pageLanguage = pageItem.LanguageName;
            var rewrites = new List<RewriteSlot>();
            var generations = new List<GenerateSlot>();
            // Counted for every conversion, skipped ones included, so a conversion's number in the
            // rewrite job keys matches its position in AllConversions.
            var slotIndex = 0;
            // Both caches live for the whole preparation, so a datasource or item type shared by
            // several conversions or mappings is read only once.
            var valuesCache = new Dictionary<string, ConversionOwnValues>(StringComparer.OrdinalIgnoreCase);
            var fieldCache = new Dictionary<string, Dictionary<Guid, ConversionFieldInfo>>(StringComparer.OrdinalIgnoreCase);

            foreach (var conversion in operation.AllConversions())
            {
                // The counter moves before the skip, so a conversion at position 3 gives job keys
                // starting with "c3" whether or not earlier conversions were skipped.
                slotIndex++;
                if (conversion.WrittenValues != null)
                {
                    continue;
                }

                // Sources missing from the page are dropped silently here. The check below decides
                // whether their absence matters.
                var sources = (conversion.SourceComponentIds ?? new List<string>()).Select(id => provider.GetComponent(id)).Where(c => c != null).ToList();
                // A plan whose mappings all need no source, such as only "empty" mappings, goes on
                // without sources. Any copy, rewrite or generate mapping makes a missing source an
                // error.
                if (sources.Count == 0 && (conversion.FieldMappings?.Any(m => m.SourceFieldId.HasValue || IsGenerate(m)) ?? false))
                {
                    throw new InvalidOperationException("A component to convert no longer exists on the page.");
                }

                var target = _fieldService.ResolveTargetType(pageStore, conversion.TargetTypeId, provider);
                var targetFields = _fieldService.GetTypeFields(target).ToDictionary(f => f.Id);
                // The target type's name as the page's store describes it.

                var targetName = ContractRowReads.Describe(pageStore, conversion.TargetTypeId, pageLanguage)?.DisplayName ?? conversion.TargetTypeName;
                // The page's language always comes first, so a reviewed preview in that language
                // is used before other languages are filled.
                var languages = ResolveLanguages(operation, sources, pageItem);
                var valuesByLanguage = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                foreach (var language in languages)
                {
                    var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    var generationTargets = new List<ConversionGenerateTarget>();
                    foreach (var mapping in conversion.FieldMappings ?? new List<ConversionFieldMapping>())
                    {
                        // Mappings to fields the target type no longer declares are skipped.
                        if (mapping == null || !targetFields.TryGetValue(mapping.TargetFieldId, out var targetField))
                        {
                            continue;
                        }

                        // A missing mode counts as "empty", which writes nothing. Modes are
                        // compared in lowercase. "generate" and "rewrite" are handled specially,
                        // and every other mode is a plain value conversion.
                        var mode = (mapping.Mode ?? "empty").ToLowerInvariant();
                        if (mode == "empty")
                        {
                            continue;
                        }

                        if (mode == "generate")
                        {
                            // Target field types that cannot be generated are skipped without a
                            // slot or a warning.
                            if (!FieldTypeCompatibility.CanGenerate(targetField.Type))
                            {
                                continue;
                            }

                            // A reviewed preview for this language is written
                            // as it stands; without one the value is generated
                            // for the language afterwards, with an earlier
                            // preview as the model's example where there is one.

                            var preview = GetPreviewValue(mapping, language, pageLanguage);
                            if (preview != null)
                            {
                                fields[mapping.TargetFieldId.ToString("D")] = ConversionAiParsing.ShapeRewrite(preview, targetField.Type);
                                modelValues.Add(new ModelValue { Conversion = conversion, Language = language, TargetKey = mapping.TargetFieldId.ToString("D"), Field = targetField.DisplayName });
                            }
                            else
                            {
                                // The example shows the model a reviewed value. It is cut to 4000
                                // characters and labelled with the page's language.
                                var example = FindExample(operation, conversion, mapping, language, pageLanguage);
                                generationTargets.Add(new ConversionGenerateTarget
                                {
                                    Key = mapping.TargetFieldId.ToString("N"),
                                    Field = targetField.DisplayName,
                                    Type = targetField.Type,
                                    Instruction = string.IsNullOrWhiteSpace(mapping.Instruction) ? "Write the field from the source content." : mapping.Instruction,
                                    Example = example != null ? ConversionText.Truncate(example, 4000) : null,
                                    ExampleLanguage = example != null ? pageLanguage : null
                                });
                            }

                            continue;
                        }

                        // Copy, convert and rewrite modes all need a source field. A mapping
                        // without one writes nothing.
                        if (!mapping.SourceFieldId.HasValue)
                        {
                            continue;
                        }

                        // A mapping names the component it reads from. Without a name the first
                        // source is used. A name that matches no source leaves source null, and
                        // then no value is read.
                        var source = !string.IsNullOrWhiteSpace(mapping.SourceComponentId)
                            ? sources.FirstOrDefault(s => ConversionComponentSupport.SameId(s.Id, mapping.SourceComponentId))
                            : sources.FirstOrDefault();
                        var ownValues = ReadDatasource(valuesCache, source, language);
                        if (ownValues == null)
                        {
                            continue;
                        }

                        var sourceField = FieldOf(fieldCache, ownValues, mapping.SourceFieldId.Value);
                        var value = _fieldService.GetOwnValue(ownValues, mapping.SourceFieldId.Value);
                        // A source field unknown to the item's type, or one without its own value
                        // in this language, leaves the target field unwritten.
                        if (sourceField == null || value == null)
                        {
                            continue;
                        }

                        var targetKey = mapping.TargetFieldId.ToString("D");
                        // A rewrite whose source and target types cannot be rewritten into one
                        // another falls through to the plain conversion below.
                        if (mode == "rewrite" && FieldTypeCompatibility.CanRewrite(sourceField.Type, targetField.Type))
                        {
                            // A reviewed preview for the page's language is used
                            // as written; other languages are rewritten by the
                            // model.

                            if (string.Equals(language, pageLanguage, StringComparison.OrdinalIgnoreCase) && mapping.PreviewValue != null)
                            {
                                fields[targetKey] = ConversionAiParsing.ShapeRewrite(mapping.PreviewValue, targetField.Type);
                                modelValues.Add(new ModelValue { Conversion = conversion, Language = language, TargetKey = targetKey, Field = targetField.DisplayName });
                            }
                            else
                            {
                                rewrites.Add(new RewriteSlot
                                {
                                    Conversion = conversion,
                                    Language = language,
                                    Mapping = mapping,
                                    SourceType = sourceField.Type,
                                    SourceValue = value,
                                    Job = new ConversionRewriteJob
                                    {
                                        Key = "c" + slotIndex + "-" + language + "-" + targetKey,
                                        ComponentName = ConversionComponentSupport.GetDisplayName(source),
                                        TargetTypeName = targetName,
                                        TargetFieldName = targetField.DisplayName,
                                        TargetType = targetField.Type,
                                        SourceFieldName = sourceField.DisplayName,
                                        SourceType = sourceField.Type,
                                        SourceText = _fieldService.GetPromptText(sourceField.Type, value),
                                        Instruction = mapping.Instruction
                                    }
                                });
                            }
                        }
                        else
                        {
                            // A value the service cannot convert to the target type comes back as
                            // null and leaves the field unwritten.
                            var converted = _fieldService.ConvertValue(sourceField.Type, value, targetField.Type);
                            if (converted != null)
                            {
                                fields[targetKey] = converted;
                            }
                        }
                    }

                    // All of this language's generate targets that had no preview share one
                    // generation request. Its sources are the full content of every source
                    // component.
                    if (generationTargets.Count > 0)
                    {
                        // Each source is read from its own datasource's store.

                        var sourceContent = sources.SelectMany(source => _fieldService.GetSourceContent(ReadDatasource(valuesCache, source, language), ConversionComponentSupport.GetDisplayName(source))).ToList();
                        // Without any source content no slot is made, and those targets are left
                        // unwritten.
                        if (sourceContent.Count > 0)
                        {
                            generations.Add(new GenerateSlot
                            {
                                Conversion = conversion,
                                Language = language,
                                Job = new ConversionGenerateJob
                                {
                                    ComponentName = string.Join(" + ", sources.Select(ConversionComponentSupport.GetDisplayName)),
                                    SourceTypeName = string.Join(", ", sources.Select(ConversionComponentSupport.GetTypeName).Distinct()),
                                    TargetTypeName = targetName,
                                    Sources = sourceContent,
                                    Targets = generationTargets
                                }
                            });
                        }
                    }

                    // The dictionary is stored even when empty. The AI runners later fill this
                    // same instance through WrittenValues[language], so it has to exist before
                    // they run.
                    valuesByLanguage[language] = fields;
                }

                // Assigned only after every language is prepared. A conversion is either fully
                // resolved or, if this threw, still without values.
                conversion.WrittenValues = valuesByLanguage;
            }

            return (rewrites, generations);
        }

        /// <summary>
        /// A component's datasource values in one language, cached per store,
        /// item and language.
        /// </summary>
        private ConversionOwnValues ReadDatasource(Dictionary<string, ConversionOwnValues> cache, ComponentData component, string language)
        {
            // Returns null for a component without a datasource reference, with an empty item id,
            // or with no store.
            var reference = component?.DataSourceItem;
            if (reference == null || reference.Id == Guid.Empty || string.IsNullOrWhiteSpace(reference.StoreId))
            {
                return null;
            }

            // The language is used as given, so "de" and "DE" are separate keys even though the
            // dictionary ignores case.
            var key = reference.StoreId + "|" + reference.Id.ToString("D") + "|" + language;
            if (cache.TryGetValue(key, out var cached))
            {
                return cached;
            }

            var values = _fieldService.ReadOwnValues(reference.StoreId, reference.Id, language);
            // A null result is cached too, so a datasource that gives nothing is not read again
            // for other mappings.
            cache[key] = values;
            return values;
        }

        /// <summary>
        /// Field descriptions are cached by store and item type, so items of the same type share
        /// one table. When a type lists a field id twice, the first description wins.
        /// </summary>
        private ConversionFieldInfo FieldOf(Dictionary<string, Dictionary<Guid, ConversionFieldInfo>> cache, ConversionOwnValues item, Guid fieldId)
        {
            var cacheKey = item.StoreId + "|" + item.Row.Stub.Type;
            if (!cache.TryGetValue(cacheKey, out var fields))
            {
                fields = _fieldService.GetItemFields(item).GroupBy(f => f.Id).ToDictionary(g => g.Key, g => g.First());
                cache[cacheKey] = fields;
            }

            return fields.TryGetValue(fieldId, out var field) ? field : null;
        }

        /// <summary>
        /// In the page's language, the single PreviewValue takes precedence. Otherwise the first
        /// non-blank entry in PreviewValues for the language is used, matched ignoring case. Null
        /// means the value must be generated.
        /// </summary>
        private static string GetPreviewValue(ConversionFieldMapping mapping, string language, string pageLanguage)
        {
            if (string.Equals(language, pageLanguage, StringComparison.OrdinalIgnoreCase) && mapping.PreviewValue != null)
            {
                return mapping.PreviewValue;
            }

            if (mapping.PreviewValues != null)
            {
                foreach (var entry in mapping.PreviewValues)
                {
                    if (string.Equals(entry.Key, language, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(entry.Value))
                    {
                        return entry.Value;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Tolerates a null mapping and null mode, and ignores case, so "Generate" counts as
        /// generate.
        /// </summary>
        private static bool IsGenerate(ConversionFieldMapping mapping)
        {
            return string.Equals(mapping?.Mode, "generate", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An earlier reviewed preview to show the model as an example: the
        /// mapping's own preview in the page's language, or another
        /// conversion's preview for the same target field.
        /// </summary>
        private static string FindExample(ConvertComponentOperation operation, ConversionItem conversion, ConversionFieldMapping mapping, string language, string pageLanguage)
        {
            // For other languages, the mapping's own page-language preview is the example. For the
            // page's language, that preview was already missing, so another conversion is searched
            // instead.
            if (!string.Equals(language, pageLanguage, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(mapping.PreviewValue))
            {
                return mapping.PreviewValue;
            }

            // The first generate mapping of another conversion with the same target type and
            // target field that has a non-blank preview. For example, two conversions to the same
            // type where only the first had its "Title" reviewed.
            return operation.AllConversions()
                .Where(c => !ReferenceEquals(c, conversion) && c.TargetTypeId == conversion.TargetTypeId)
                .SelectMany(c => c.FieldMappings ?? new List<ConversionFieldMapping>())
                .FirstOrDefault(m => m != null && m.TargetFieldId == mapping.TargetFieldId && IsGenerate(m) && !string.IsNullOrWhiteSpace(m.PreviewValue))
                ?.PreviewValue;
        }

        /// <summary>
        /// Generates the missing values with one AI call per conversion and
        /// language, the calls running concurrently while the progress counts
        /// them. A value that cannot be generated stays empty and produces a
        /// warning.
        /// </summary>
        private async Task RunGenerationsAsync(ConvertComponentOperation operation, List<GenerateSlot> slots, int progressStart, List<string> warnings, Action<int, string> progress, CancellationToken cancellationToken, List<ModelValue> modelValues)
        {
            // Returns with no slots. Without a model every target gets a warning and stays empty,
            // and the conversion still proceeds.
            if (slots == null || slots.Count == 0)
            {
                return;
            }

            if (_ai == null)
            {
                foreach (var slot in slots)
                {
                    foreach (var target in slot.Job.Targets)
                    {
                        warnings.Add(slot.Language + ": '" + target.Field + "' stayed empty because no AI model is configured.");
                    }
                }

                return;
            }

            progress?.Invoke(progressStart, "Writing " + slots.Count + " component version(s) with AI...");
            var userName = operation.User?.Name;
            var instructions = ConversionAiParsing.CleanInstructions(operation.Instructions);
            // Incremented from completing tasks on different threads, so Interlocked keeps the
            // count exact.
            var completed = 0;
            using (var throttle = new SemaphoreSlim(MaxParallelLanguages))
            {
                async Task<(GenerateSlot slot, Dictionary<string, string> values, string message)> GenerateOneAsync(GenerateSlot slot)
                {
                    // The wait sits outside the try, so a cancelled wait never releases a slot it
                    // did not take.
                    await throttle.WaitAsync(cancellationToken);
                    try
                    {
                        var (values, generationMessage) = await _ai.GenerateAsync(slot.Job, slot.Language, instructions, userName, operation.ModelId, cancellationToken);
                        return (slot, values, generationMessage);
                    }
                    finally
                    {
                        throttle.Release();
                        var done = Interlocked.Increment(ref completed);
                        // Progress runs from the start value to 90. For example, starting at 60
                        // with three slots gives 70, 80 and 90.
                        progress?.Invoke(progressStart + (int)((90d - progressStart) * done / slots.Count), "Wrote " + done + " of " + slots.Count + " component version(s)...");
                    }
                }

                // Results are applied only after every request has finished, one at a time on this
                // thread. The dictionaries, warnings and modelValues lists are therefore never
                // written concurrently. If a request throws, the await rethrows and ExecuteAsync
                // turns it into a message.
                foreach (var (slot, values, generationMessage) in await Task.WhenAll(slots.Select(GenerateOneAsync).ToList()))
                {
                    // This dictionary was created by PrepareValues for the conversion and
                    // language, so the generated values land directly in WrittenValues.
                    var fields = slot.Conversion.WrittenValues[slot.Language];
                    foreach (var target in slot.Job.Targets)
                    {
                        if (values != null && values.TryGetValue(target.Key, out var generated) && !string.IsNullOrWhiteSpace(generated))
                        {
                            // Target keys were sent in "N" form. Parsing them back and formatting
                            // in "D" form matches the keys used for all other written values.
                            var guid = Guid.ParseExact(target.Key, "N").ToString("D");
                            fields[guid] = generated;
                            modelValues.Add(new ModelValue { Conversion = slot.Conversion, Language = slot.Language, TargetKey = guid, Field = target.Field });
                        }
                        else
                        {
                            // A blank or missing answer leaves the field empty. The warning
                            // carries the model's message when one came back.
                            warnings.Add(slot.Language + ": '" + target.Field + "' stayed empty because the AI could not write it" + (generationMessage != null ? " (" + generationMessage + ")" : string.Empty) + ".");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites the source texts through AI, one request per language,
        /// the languages running concurrently while the progress counts them.
        /// A failed text keeps its plain conversion and produces a warning.
        /// </summary>
        private async Task RunRewritesAsync(ConvertComponentOperation operation, List<RewriteSlot> slots, List<string> warnings, Action<int, string> progress, CancellationToken cancellationToken, List<ModelValue> modelValues)
        {
            // Every slot is grouped by language, ignoring case. Each language makes one request
            // carrying all of its jobs.
            if (slots == null || slots.Count == 0)
            {
                return;
            }

            progress?.Invoke(10, "Rewriting " + slots.Count + " text(s) with AI...");
            var userName = operation.User?.Name;
            // With rewrites in "en" and "de", two requests run. Progress is 10 plus 50 times the
            // finished share, so 35 after the first and 60 after the second.
            var byLanguage = slots.GroupBy(s => s.Language, StringComparer.OrdinalIgnoreCase).ToList();
            var completed = 0;
            using (var throttle = new SemaphoreSlim(MaxParallelLanguages))
            {
                async Task<(IGrouping<string, RewriteSlot> group, Dictionary<string, string> values, string message)> RewriteLanguageAsync(IGrouping<string, RewriteSlot> group)
                {
                    await throttle.WaitAsync(cancellationToken);
                    try
                    {
                        var jobs = group.Select(s => s.Job).ToList();
                        Dictionary<string, string> values;
                        string message;
                        if (_ai != null)
                        {
                            (values, message) = await _ai.RewriteAsync(jobs, group.Key, userName, operation.ModelId, cancellationToken);
                        }
                        else
                        {
                            // Without a model every slot of the language falls back to plain
                            // conversion, with this text as the reason in the warning.
                            values = null;
                            message = "no AI model is configured";
                        }

                        return (group, values, message);
                    }
                    finally
                    {
                        throttle.Release();
                        var done = Interlocked.Increment(ref completed);
                        progress?.Invoke(10 + (int)(50d * done / byLanguage.Count), "Rewrote texts for " + done + " of " + byLanguage.Count + " language(s)...");
                    }
                }

                foreach (var (group, values, message) in await Task.WhenAll(byLanguage.Select(RewriteLanguageAsync).ToList()))
                {
                    foreach (var slot in group)
                    {
                        var key = slot.Mapping.TargetFieldId.ToString("D");
                        var fields = slot.Conversion.WrittenValues[slot.Language];
                        // Answers are matched by job key. A blank or missing answer counts as a
                        // failed rewrite for that slot only.
                        if (values != null && values.TryGetValue(slot.Job.Key, out var rewrite) && !string.IsNullOrWhiteSpace(rewrite))
                        {
                            fields[key] = rewrite;
                            modelValues.Add(new ModelValue { Conversion = slot.Conversion, Language = slot.Language, TargetKey = key, Field = slot.Job.TargetFieldName });
                        }
                        else
                        {
                            // The fallback tries the regular type conversion first. If that gives
                            // null, the source HTML is turned into plain text and shaped for the
                            // target type. An empty result leaves the field unwritten, but the
                            // warning is added either way.
                            var instructed = _fieldService.ConvertValue(slot.SourceType, slot.SourceValue, slot.Job.TargetType)
                                ?? ConversionAiParsing.ShapeRewrite(ConversionText.HtmlToPlainText(slot.SourceValue, true), slot.Job.TargetType);
                            if (!string.IsNullOrEmpty(instructed))
                            {
                                fields[key] = instructed;
                            }

                            warnings.Add(slot.Language + ": '" + slot.Job.TargetFieldName + "' was copied unchanged because the AI rewrite failed" + (message != null ? " (" + message + ")" : string.Empty) + ".");
                        }
                    }
                }
            }
        }

        private List<string> ResolveLanguages(ConvertComponentOperation operation, List<ComponentData> sources, ContentItemDescriptor pageItem)
        {
            // The page's language is always written. Further languages are added only if the page
            // may be written in them.
            var pageLanguage = pageItem.LanguageName;
            // Without sources, or with any item-backed source, only the page's language is
            // written.
            if (sources.Count == 0 || sources.Any(ConversionComponentSupport.IsItemBacked))
            {
                return new List<string> { pageLanguage };
            }

            // Languages named on the operation take precedence. Otherwise the language versions of
            // every source datasource are offered.
            var suggestions = operation.Languages != null && operation.Languages.Count > 0
                ? operation.Languages
                : sources.Select(DescribeDatasource).Where(d => d != null)
                    .SelectMany(d => ContractComponentReads.LanguageVersionsOf(d).Select(v => v.LanguageName));
            var languages = new List<string> { pageLanguage };
            foreach (var language in suggestions)
            {
                // Each language is added once, ignoring case, and only if MayWritePageLanguage
                // allows it. For example "de" offered twice and "DE" once are added as a single
                // "de".
                if (!string.IsNullOrWhiteSpace(language) && !languages.Contains(language, StringComparer.OrdinalIgnoreCase) && MayWritePageLanguage(pageItem, language))
                {
                    languages.Add(language);
                }
            }

            return languages;
        }

        /// <summary>
        /// Describes a source's datasource item. A positive version number is asked for explicitly;
        /// otherwise no version is named.
        /// </summary>
        private static ContentItemDescriptor DescribeDatasource(ComponentData component)
        {
            var reference = component?.DataSourceItem;
            if (reference == null || reference.Id == Guid.Empty || string.IsNullOrWhiteSpace(reference.StoreId))
            {
                return null;
            }

            return ContractComponentReads.Describe(reference.StoreId, reference.Id, reference.Language, reference.Version > 0 ? reference.Version : (int?)null);
        }

        /// <summary>Whether the conversion may write the page in a language: a language the page has no version in is allowed; one it has is judged by the store's access.</summary>
        private bool MayWritePageLanguage(ContentItemDescriptor page, string language)
        {
            // A language with no version of the page, or where the store gives no answer, is
            // allowed. Only an existing version is checked against the store's access.
            var versions = ContractItemReads.VersionNumbersOf(page.StoreId, page.Id, language);
            if (versions == null || versions.Count == 0)
            {
                return true;
            }

            try
            {
                // A store without an access face allows the write. An error while resolving or
                // asking is treated as a refusal.
                var access = Stores?.Resolve(page.StoreId)?.Access;
                return access == null || access.MayWriteLocale(page.StoreId, language, null);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Convert each component of every conversion (recursively) and move
        /// what shall be moved to other conversions.
        /// </summary>
        private void WriteAll(RunContext context)
        {
            // Only top-level conversions are walked here. Nested ones are reached through
            // ConvertOne's child actions. Any exception leaves the loop, and ExecuteAsync rolls
            // back what the journal holds.
            var conversions = context.Operation.Conversions;
            for (var i = 0; i < conversions.Count; i++)
            {
                var conversion = conversions[i];
                // Progress runs from 60 to 95. With four conversions, for example, the values are
                // 60, 68, 77 and 86.
                context.Progress?.Invoke(60 + (int)(35d * i / conversions.Count), "Converting component " + (i + 1) + " of " + conversions.Count + "...");
                var anchorId = conversion.EffectiveAnchorId;
                // The anchor must still be on the page. A missing anchor or placement throws, so
                // the plan is not applied to a changed page.
                var anchor = context.Provider.GetComponent(anchorId)
                    ?? throw new InvalidOperationException("The component to convert no longer exists on the page.");
                var placement = ConversionComponentSupport.ResolvePlacement(context.Provider, anchorId)
                    ?? throw new InvalidOperationException("Could not find where '" + ConversionComponentSupport.GetDisplayName(anchor) + "' sits on the page.");
                // A shared-layout anchor makes the new component shared as well. The placeholder
                // check uses the matching layout mode.
                var addToSharedLayout = ConversionComponentSupport.IsSharedLayout(anchor);
                if (!ConversionComponentSupport.IsAllowedIn(context.Provider, placement.PlaceholderKey, conversion.TargetTypeId, addToSharedLayout ? LayoutMode.Shared : LayoutMode.Final))
                {
                    throw new InvalidOperationException("The new component type is not allowed in placeholder '" + placement.PlaceholderKey + "'.");
                }

                // Read before ConvertOne, which deletes the anchor when the anchor is one of the
                // sources.
                var finalLayoutOwned = ConversionComponentSupport.IsFinalLayoutOwned(anchor);

                // Personalization may be carried over only in "each" mode. In merge mode a single
                // source's rules would not stand for the merged component.
                ConvertOne(context, conversion, anchor, placement, addToSharedLayout, context.Operation.Mode == "each");
                // Only the direct write path replicates. A composed store's writes and item-backed
                // anchors are not replayed on other language versions.
                if (finalLayoutOwned && !ConversionComponentSupport.IsItemBacked(anchor) && context.Composed == null)
                {
                    // The page's other language versions keep their own final
                    // layout, so the conversion is replayed there.

                    ReplicateToOtherLanguages(context, conversion, anchorId);
                }
            }
        }

        /// <summary>
        /// Creates the new component first and fills its values. It then moves or converts child
        /// actions, removes orphans, copies parameters, rules and comments, and deletes the sources
        /// last. The sources stay on the page until their children have been moved out and their
        /// data carried over.
        /// </summary>
        private void ConvertOne(RunContext context, ConversionItem conversion, ComponentData anchor, ComponentPlacement placement, bool addToSharedLayout, bool allowPersonalization)
        {
            var provider = context.Provider;
            // Missing sources are dropped here as well. This is the same rule as in PrepareValues,
            // so the values and the deleted components refer to the same sources.
            var sources = (conversion.SourceComponentIds ?? new List<string>()).Select(provider.GetComponent).Where(c => c != null).ToList();
            foreach (var source in sources)
            {
                context.Handled.Add(ConversionComponentSupport.ToGuid(source.Id));
            }

            // A single source's datasource name becomes the new component's.

            var newName = sources.Count == 1 ? sources[0].DataSourceItem?.Name : null;
            ComponentData created;
            if (context.Composed != null)
            {
                var write = context.Composed.Add(placement.PlaceholderKey, placement.Index, conversion.TargetTypeId, newName);
                // The step is journaled before the new component is looked up. If the page then
                // does not list it, the rollback still removes what the composition added.
                var addEntry = new ConversionJournalEntry { Kind = "created", ComponentId = write.Placement?.InstanceKey, CompositionReceipt = write.Receipt };
                JournalComposed(context, addEntry, write);
                var newComponent = write.Placement == null ? null : provider.GetComponent(write.Placement.InstanceKey);
                if (newComponent == null)
                {
                    throw new InvalidOperationException("The new component was placed, but the page does not list it.");
                }

                created = newComponent;
                // The entry first holds the placement's instance key. Once the page lists the
                // component it is replaced by the component's id, which the undo uses.
                addEntry.ComponentId = created.Id;
            }
            else
            {
                // The direct path creates the component in the anchor's layout mode and journals
                // it, so rollback and undo delete it again.
                created = ConversionComponentSupport.Sync(provider.CreateComponent(placement.PlaceholderKey, placement.Index, conversion.TargetTypeId, null, newName, addToSharedLayout))
                    ?? throw new InvalidOperationException("The new component could not be created.");
                context.Journal.Add(new ConversionJournalEntry { Kind = "created", ComponentId = created.Id });
            }

            // Recorded on the plan item because ReplicateConversion and CreatedItemIds read it
            // after this call returns.
            conversion.NewComponentId = created.Id;
            context.Handled.Add(ConversionComponentSupport.ToGuid(created.Id));
            // A component without a datasource item gets no field values. Its child actions and
            // deletes still run.
            if (created.DataSourceItem != null && created.DataSourceItem.Id != Guid.Empty)
            {
                WriteValues(context, conversion, created.DataSourceItem);
            }

            // Child actions: move sources' subtrees into the new component.

            var targetPlaceholders = provider.GetPlaceholders(created.Id) ?? new List<string>();
            foreach (var child in conversion.ChildActions ?? new List<ConversionChildAction>())
            {
                if (child == null || string.IsNullOrWhiteSpace(child.ComponentId))
                {
                    continue;
                }

                var childComponent = provider.GetComponent(child.ComponentId);
                if (childComponent == null)
                {
                    context.Warnings.Add("A child component in the plan no longer exists and was skipped.");
                    continue;
                }

                context.Handled.Add(ConversionComponentSupport.ToGuid(childComponent.Id));
                // An action without a kind counts as "move". "remove" deletes the child and all
                // its descendants.
                var action = (child.Action ?? "move").ToLowerInvariant();
                if (action == "remove")
                {
                    DeleteTree(context, provider, childComponent.Id, null, 0);
                    continue;
                }

                // The action's own placeholder takes precedence over the nested conversion's. A
                // child whose placeholder is not found is removed with a warning.
                var desired = child.TargetPlaceholder ?? child.Conversion?.TargetPlaceholder;
                var target = PlaceholderKeyMatcher.FindKey(targetPlaceholders, desired);
                if (target == null)
                {
                    context.Warnings.Add("'" + ConversionComponentSupport.GetDisplayName(childComponent) + "' could not be placed (placeholder '" + desired + "' not found) and was removed.");
                    DeleteTree(context, provider, childComponent.Id, null, 0);
                    continue;
                }

                // A nested conversion takes the child as its only source and anchor, lands in the
                // matched placeholder, and runs ConvertOne recursively. The recursive call deletes
                // the child as its source.
                if (action == "convert" && child.Conversion != null && child.Conversion.TargetTypeId != Guid.Empty)
                {
                    // A nested conversion replaces the child inside the new
                    // component's placeholder.

                    var nested = child.Conversion;
                    nested.SourceComponentIds = new List<string> { childComponent.Id };
                    nested.AnchorComponentId = childComponent.Id;
                    // The base name is stored on the nested conversion, so ReplicateConversion
                    // later finds the same placeholder in other language versions.
                    nested.TargetPlaceholder = PlaceholderKeyMatcher.GetBaseName(target);
                    if (!ConversionComponentSupport.IsAllowedIn(provider, target, nested.TargetTypeId, LayoutMode.Final))
                    {
                        context.Warnings.Add($"'{ConversionComponentSupport.GetDisplayName(childComponent)}' could not be converted into placeholder '{nested.TargetPlaceholder}' and was removed.");
                        DeleteTree(context, provider, childComponent.Id, null, 0);
                        continue;
                    }

                    // Nested conversions always allow personalization, whatever the top-level mode
                    // is.
                    ConvertOne(context, nested, childComponent,
                        new ComponentPlacement { PlaceholderKey = target, Index = -1 }, addToSharedLayout, true);
                    continue;
                }

                // A moved child is checked under its own type. If that type is not allowed in the
                // target placeholder, the child is removed instead.
                if (!ConversionComponentSupport.IsAllowedIn(provider, target, ConversionComponentSupport.GetTypeId(childComponent), LayoutMode.Final))
                {
                    context.Warnings.Add("'" + ConversionComponentSupport.GetDisplayName(childComponent) + "' is not allowed in placeholder '" + PlaceholderKeyMatcher.GetBaseName(target) + "' and was removed.");
                    DeleteTree(context, provider, childComponent.Id, null, 0);
                    continue;
                }

                if (context.Composed != null)
                {
                    // Move with the composition's own write.

                    var write = context.Composed.Move(childComponent.Id, target, -1);
                    JournalComposed(context, new ConversionJournalEntry { Kind = "moved", ComponentId = childComponent.Id, CompositionReceipt = write.Receipt }, write);
                    continue;
                }

                // The previous position comes back as a "placeholder:index" string, which
                // ReplayBackwards splits at the last colon to move the child back.
                var previous = ConversionComponentSupport.Sync(provider.MoveComponent(childComponent.Id, target, -1));
                context.Journal.Add(new ConversionJournalEntry { Kind = "moved", ComponentId = childComponent.Id, PreviousPosition = previous });
            }

            // Components found on the source subtree but not referenced in the
            // plan are discarded with all their descendants.
            foreach (var source in sources)
            {
                // Any child of a source that no action handled is removed with its descendants.
                // The list is taken first, so deletions do not change the collection being walked.
                foreach (var orphan in ConversionComponentSupport.GetChildren(provider, source.Id).Where(c => !context.Handled.Contains(ConversionComponentSupport.ToGuid(c.Component.Id))).ToList())
                {
                    context.Warnings.Add("'" + ConversionComponentSupport.GetDisplayName(orphan.Component) + "' was not in the plan and was removed.");
                    DeleteTree(context, provider, orphan.Component.Id, null, 0);
                }
            }

            // A single source's rendering parameters are copied where the plan
            // asks for it.

            var single = sources.Count == 1 ? sources[0] : null;
            if (single != null && conversion.CopyRenderingParameters)
            {
                CopyRenderingParameters(provider, conversion, single, created);
            }

            // Personalization is carried over where the plan asks for it and
            // the step allows it.

            if (single != null && allowPersonalization && conversion.CarryOverPersonalization)
            {
                CarryOverPersonalization(provider, single, created);
            }

            // Runs while the source ids are still known. It moves comment anchors in the comment
            // store only; the page itself is unchanged.
            ReanchorComments(context, conversion, sources, created);

            foreach (var source in sources)
            {
                if (context.Composed != null)
                {
                    // A composing store removes the source through its composition.

                    RemoveComposed(context, source.Id, null, 0);
                    continue;
                }

                // The provider returns restore data, and ReplayBackwards uses it to put the source
                // back. DetachLayoutItem clears the layout item when it is the page itself.
                var restore = ConversionComponentSupport.Sync(provider.DeleteComponent(source.Id, false));
                context.Journal.Add(new ConversionJournalEntry { Kind = "deleted", ComponentId = source.Id, RestoreData = DetachLayoutItem(restore, context.PageItem) });
            }

            // Only direct-path, non-item-backed components are renamed to the source datasource's
            // name.
            if (!ConversionComponentSupport.IsItemBacked(created) && context.Composed == null)
            {
                TryRename(context, provider, created, newName);
            }

            // Read again after the rename, so the plan shows the name actually given. The created
            // component's own name is the fallback.
            conversion.NewComponentName = provider.GetComponent(created.Id)?.Name ?? created.Name;
        }

        private void WriteValues(RunContext context, ConversionItem conversion, ContentItemReference datasource)
        {
            // A datasource that names no store lives in the page's store. Another store is
            // resolved again and must offer both faces too; otherwise the conversion throws.
            var storeId = string.IsNullOrWhiteSpace(datasource.StoreId) ? context.PageItem.StoreId : datasource.StoreId;
            var backend = string.Equals(storeId, context.PageItem.StoreId, StringComparison.Ordinal)
                ? context.Backend
                : RequireStoreFaces(storeId, out _);

            if (backend == null)
            {
                throw new InvalidOperationException("No content store serves the new component's datasource ('" + storeId + "').");
            }

            var pageLanguage = context.PageItem.LanguageName;
            // The locale the item was made in is written last.

            var madeLocale = MadeLocaleOf(context, storeId, datasource.Id);
            // The sort is stable and puts the made locale last. For example, with made locale "en"
            // and values for "de", "en" and "fr", the order becomes "de", "fr", "en".
            foreach (var written in (conversion.WrittenValues ?? new Dictionary<string, Dictionary<string, string>>()).OrderBy(entry => string.Equals(entry.Key, madeLocale, StringComparison.OrdinalIgnoreCase) ? 1 : 0).ToList())
            {
                if (written.Value == null || written.Value.Count == 0 || string.IsNullOrWhiteSpace(written.Key))
                {
                    continue;
                }

                var language = written.Key;
                // Returns the row to write for the language, creating a version where needed. A
                // null row means a warning was already added and the language is skipped.
                var row = EnsureVersion(context, backend, storeId, datasource.Id, language, pageLanguage);
                if (row == null)
                {
                    continue;
                }

                var edit = ConversionComponentSupport.Sync(backend.Editable.LoadForEditingAsync(row.Stub.Reference));
                if (edit == null)
                {
                    context.Warnings.Add(language + ": the store did not open the new component for editing; its fields were left empty there.");
                    continue;
                }

                // An edit without a revision has nothing to fence the save on, so it is skipped
                // with the read-only reason or "no revision".
                if (!edit.CanEdit || edit.Revision == null)
                {
                    context.Warnings.Add(language + ": the new component is not editable (" + (edit.ReadOnlyReason ?? "no revision") + "); its fields were left empty there.");
                    continue;
                }

                var changes = new List<KeyValuePair<string, string>>();
                foreach (var field in written.Value)
                {
                    // Keys that are not field ids are skipped without a warning.
                    if (!Guid.TryParse(field.Key, out var fieldId))
                    {
                        continue;
                    }

                    var target = edit.Field(fieldId);
                    if (target == null)
                    {
                        context.Warnings.Add(language + ": target field " + field.Key + " was not found.");
                        continue;
                    }

                    if (target.ReadOnlyReason != null)
                    {
                        context.Warnings.Add(language + ": '" + target.Name + "' was left empty (" + target.ReadOnlyReason + ").");
                        continue;
                    }

                    // Each value must be in canonical form for the field's kind. A value that
                    // fails is left out with a warning, and the other fields are still saved.
                    if (!Ixrovik.FieldSerializers.CanonicalFieldValues.IsCanonical(target.Kind, field.Value))
                    {
                        context.Warnings.Add(language + ": '" + target.Name + "' was left empty (the value is not a " + target.Kind + " value).");
                        continue;
                    }

                    // A media field's value is checked against the store's
                    // media contract before it enters the edit.

                    var media = Operations.ContractMediaFieldCheck.Refusal(backend, edit.Reference, target, target.Name, field.Value);
                    if (media != null)
                    {
                        context.Warnings.Add(language + ": '" + target.Name + "' was left empty (" + media + ").");
                        continue;
                    }

                    changes.Add(new KeyValuePair<string, string>(target.Name, field.Value));
                }

                // With every field left out, nothing is saved for this language. The other
                // languages still go ahead.
                if (changes.Count == 0)
                {
                    continue;
                }

                // The save is fenced on the revision the conversion knows for
                // the item's coordinate, else on the one the edit was loaded at.
                var fence = KnownRevisionOf(context, storeId, datasource.Id, edit.Reference) ?? edit.Revision;
                var outcome = ConversionComponentSupport.Sync(backend.Editable.SaveAsync(
                    edit.Reference, new FieldPatch(changes), fence));
                if (outcome is MutationOutcome.Succeeded success)
                {
                    // The page's move caused by the save is adopted and, where
                    // the page's revision changed, recorded as the session's
                    // own step.

                    var before = context.Composed?.Fence;
                    context.Composed?.Adopt(success.Receipt.OwnerMove);
                    // Stamps the page's new fence on the latest composed journal entry, which Undo
                    // later reads as its starting revision.
                    NoteFence(context);
                    if (before != null && context.Composed?.Fence is RevisionToken advanced && !SameRevision(before, advanced))
                    {
                        NoteOwnStep(context.Composed.Page, before, advanced, context.Operation.SessionId, context.Operation);
                    }

                    // True when a composing run saved an item it made here, but the store did not
                    // report whether the page moved. ExecuteAsync then skips the rollback on a
                    // later "changed" conflict, since the page may be as this run left it.
                    context.UnstatedContentSave = context.Composed != null && success.Receipt.OwnerMove == null && MadeLocaleOf(context, storeId, datasource.Id) != null;
                    // The saved revision is copied onto the step that made the item, and becomes
                    // the known revision for the coordinate.
                    FollowOwnWrite(context, storeId, datasource.Id, success.Receipt);
                    KnowOwnWrite(context, datasource.Id, success.Receipt);
                }
                else if (outcome is MutationOutcome.Rejected rejected)
                {
                    // A refused save, a conflict or an unknown outcome throws. ExecuteAsync then
                    // rolls back every step journaled so far.
                    throw new InvalidOperationException(language + ": the store refused the new component's values (" + rejected.Kind + "): " + rejected.Message);
                }
                else if (outcome is MutationOutcome.Conflict)
                {
                    throw new InvalidOperationException(language + ": the new component changed while its values were written (revision conflict).");
                }
                else
                {
                    throw new InvalidOperationException(language + ": the store could not confirm the new component's values (" + (outcome?.GetType().Name ?? "no answer") + ").");
                }
            }
        }

        /// <summary>
        /// The version of the new item a language's writes address: an
        /// existing version, or any version where the store is versioned;
        /// otherwise a version created from the item's version in the page's
        /// language where the store declares version creation. Absent when
        /// that is refused or unknown; the write warns and skips this language.
        /// </summary>
        private ContractRow EnsureVersion(RunContext context, ContentBackend backend, string storeId, Guid itemId, string language, string pageLanguage)
        {
            // Null means the store did not answer, and the language is skipped with a warning. An
            // empty list means the item has no version in this language yet.
            var existing = ContractRowReads.VersionNumbersOf(storeId, itemId, language);
            if (existing == null)
            {
                context.Warnings.Add(language + ": the store did not answer which versions the new component has; its fields were left empty there.");
                return null;
            }

            // An existing version, or a versioned store, is written as it stands. If the row
            // cannot be described, null is returned after the warning.
            if (existing.Count > 0 || backend.Versioning == ContentVersioning.Versioned)
            {
                var row = ContractRowReads.Describe(storeId, itemId, language);
                if (row == null)
                {
                    context.Warnings.Add(language + ": the new component could not be read; its fields were left empty there.");
                }

                return row;
            }

            // Otherwise a version is added only where the store declares version creation. Without
            // it, this language is skipped with a warning and the conversion continues.
            if (backend.Mutations == null || !backend.Capabilities.Supports(ContentOperation.AddVersion))
            {
                context.Warnings.Add(language + ": the store does not declare version creation, so the new component was not written there.");
                return null;
            }

            // The new version is based on the item's version in the page's language, which
            // PrepareValues always fills first.
            var basis = ContractRowReads.Describe(storeId, itemId, pageLanguage);
            if (basis == null)
            {
                context.Warnings.Add(language + ": the new component has no version to base a " + language + " version on; its fields were left empty there.");
                return null;
            }

            var outcome = ConversionComponentSupport.Sync(backend.Mutations.AddVersionAsync(
                new ContentVersionCreation(basis.Stub.Reference, language, null)));
            if (outcome is not MutationOutcome.Succeeded success)
            {
                var reason = outcome is MutationOutcome.Rejected refused ? refused.Message : outcome?.GetType().Name ?? "no answer";
                context.Warnings.Add(language + ": the store did not create a version of the new component (" + reason + "); its fields were left empty there.");
                return null;
            }

            // The new version's revision is stored under its coordinate, so the first save in this
            // language can be fenced on it.
            if (success.Receipt.Touched.Count > 0 && success.Receipt.NewRevision != null)
            {
                context.Known[CoordinateKey(success.Receipt.Touched[0])] = success.Receipt.NewRevision;
            }

            // The created version is read back. If it cannot be described, the language is skipped
            // after the warning.
            var created = ContractRowReads.Describe(storeId, itemId, language);
            if (created == null)
            {
                context.Warnings.Add(language + ": the version the store created could not be read back; the fields were left empty there.");
            }

            return created;
        }

        /// <summary>
        /// Copies the source's rendering parameters that the target type
        /// declares.
        /// </summary>
        private void CopyRenderingParameters(IComponentsProvider provider, ConversionItem conversion, ComponentData source, ComponentData created)
        {
            // Does nothing when the source has no parameters or the new component has no rendering
            // definition.
            var parameters = ConversionComponentSupport.ParseParameters(source.RenderingDefinition?.Parameters);
            if (parameters.Count == 0 || created.RenderingDefinition == null)
            {
                return;
            }

            var allowed = ComponentConversionPlanner.ResolveParameterNames(provider, conversion.TargetTypeId);
            // Only parameters the target type declares and that have a value are copied, with
            // names matched ignoring case.
            var copy = parameters.Where(p => allowed.Contains(p.Key) && !string.IsNullOrEmpty(p.Value)).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            if (copy.Count == 0)
            {
                return;
            }

            // A failed copy is logged and does not stop the conversion. It is not journaled, so
            // rollback and undo do not revert it.
            try
            {
                ConversionComponentSupport.Sync(provider.UpdateRenderingParameters(created.Id, copy));
            }
            catch (Exception ex)
            {
                _traceLog.Warn<ComponentConversionExecutor>("Component conversion: rendering parameters not copied: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies the source's personalization rules, filtered, to the new
        /// component where the provider supports personalization.
        /// </summary>
        private void CarryOverPersonalization(IComponentsProvider provider, ComponentData source, ComponentData created)
        {
            // Returns at once unless the provider declares personalization support.
            if (provider.GetComponentsProviderSettings()?.SupportsPersonalization != true)
            {
                return;
            }

            // The source's rules are filtered first. If nothing is left, nothing is written.
            var filtered = PersonalizationRuleFilter.Filter(source.RenderingDefinition?.RulesXml);
            if (string.IsNullOrWhiteSpace(filtered.RulesXml))
            {
                return;
            }

            // A failure is logged only, and the update is not journaled for undo.
            try
            {
                ConversionComponentSupport.Sync(provider.UpdateRenderingRules(created.Id, null, filtered.RulesXml));
            }
            catch (Exception ex)
            {
                _traceLog.Warn<ComponentConversionExecutor>("Component conversion: personalization not carried over: " + ex.Message);
            }
        }

        /// <summary>
        /// Comment anchors pointing to replaced components and their old
        /// content items are transferred to the new component, or to its item
        /// and field where the commented field was copied.
        /// </summary>
        private void ReanchorComments(RunContext context, ConversionItem conversion, List<ComponentData> sources, ComponentData created)
        {
            // Without a comment store, or without sources, there is nothing to move.
            if (_commentStore == null || sources.Count == 0)
            {
                return;
            }

            var pageStore = context.PageItem.StoreId;
            var pageId = context.PageItem.Id;
            var createdId = ConversionComponentSupport.ToGuid(created.Id);
            var newItemId = created.DataSourceItem?.Id ?? Guid.Empty;
            // Content anchors go to the new datasource item. If there is none, the component id is
            // used instead.
            var newItemAnchorId = newItemId != Guid.Empty ? newItemId : createdId;

            // Content anchors name the new item's version in the page's language.

            var madeVersion = newItemId != Guid.Empty
                ? ContractRowReads.Describe(created.DataSourceItem.StoreId ?? pageStore, newItemId, context.PageItem.LanguageName)?.Version
                : (int?)null;
            var details = sources.Select(s => new
            {
                Source = s,
                ComponentId = ConversionComponentSupport.ToGuid(s.Id),
                ItemId = s.DataSourceItem?.Id ?? Guid.Empty
            }).ToList();

            List<ConversionCommentRow> rows;
            try
            {
                // Reads the comment rows attached to any source component or source datasource
                // item. A read failure adds a warning and leaves every comment where it was.
                rows = _commentStore.Read(pageStore, pageId, details.SelectMany(s => new[] { s.ComponentId, s.ItemId }));
            }
            catch (Exception ex)
            {
                context.Warnings.Add("Comments could not be moved to the new component.");
                _traceLog.Warn<ComponentConversionExecutor>("Component conversion: reading comments failed: " + ex.Message);
                return;
            }

            if (rows.Count == 0)
            {
                return;
            }

            var anchors = new List<ConversionCommentAnchor>();
            foreach (var row in rows)
            {
                // Each row is matched to the source it belongs to, by datasource item id or by
                // component id. Rows that match neither are left out.
                var detail = details.FirstOrDefault(s => s.ItemId == row.ItemId || s.ComponentId == row.ItemId);
                if (detail == null)
                {
                    continue;
                }

                // A target field is found only for rows on the source's datasource item with a
                // field. The field must also have been copied by a "copy" mapping.
                var targetId = row.FieldId.HasValue && row.ItemId == detail.ItemId ? FindCopiedTarget(conversion, sources, detail.Source, row.FieldId.Value) : null;
                // A suggested edit moves only with a field copied to the new item. Any other
                // suggested edit is left out and keeps its old anchor.
                if (row.Table == "suggested-edits")
                {
                    // A suggested edit moves only with a field that was copied
                    // to the new item.

                    if (targetId.HasValue && newItemId != Guid.Empty)
                    {
                        anchors.Add(new ConversionCommentAnchor
                        {
                            Table = row.Table,
                            Id = row.Id,
                            OldItemId = row.ItemId,
                            OldFieldId = row.FieldId,
                            OldTargetKind = row.TargetKind,
                            OldTargetVersion = row.TargetVersion,
                            NewItemId = newItemId,
                            NewFieldId = targetId,
                            NewTargetKind = "content",
                            NewTargetVersion = madeVersion
                        });
                    }

                    continue;
                }

                // Rows with no copied field, or with no new item, move to the new component and
                // the page's version. Rows on a copied field move to the new item's field, keeping
                // their text range.
                anchors.Add(!targetId.HasValue || newItemId == Guid.Empty
                    ? new ConversionCommentAnchor
                    {
                        Table = row.Table,
                        Id = row.Id,
                        OldItemId = row.ItemId,
                        OldFieldId = row.FieldId,
                        OldRangeStart = row.RangeStart,
                        OldRangeEnd = row.RangeEnd,
                        OldTargetKind = row.TargetKind,
                        OldTargetVersion = row.TargetVersion,
                        NewItemId = createdId,
                        NewTargetKind = "component",
                        NewTargetVersion = context.PageItem.Version
                    }
                    : new ConversionCommentAnchor
                    {
                        Table = row.Table,
                        Id = row.Id,
                        OldItemId = row.ItemId,
                        OldFieldId = row.FieldId,
                        OldRangeStart = row.RangeStart,
                        OldRangeEnd = row.RangeEnd,
                        OldTargetKind = row.TargetKind,
                        OldTargetVersion = row.TargetVersion,
                        NewItemId = newItemAnchorId,
                        NewFieldId = targetId,
                        NewRangeStart = row.RangeStart,
                        NewRangeEnd = row.RangeEnd,
                        NewTargetKind = "content",
                        NewTargetVersion = madeVersion
                    });
            }

            try
            {
                // Tags on the moved discussions, attached to any source id, are pointed at the new
                // component as well.
                var discussionIds = anchors.Where(a => a.Table == "comments").Select(a => a.Id).ToList();
                var tagRows = _commentStore.ReadTags(pageStore, discussionIds, details.SelectMany(s => new[] { s.ComponentId, s.ItemId }));
                foreach (var tag in tagRows)
                {
                    anchors.Add(new ConversionCommentAnchor { Table = "comment-tags", Id = tag.Id, OldItemId = tag.ItemId, NewItemId = createdId });
                }

                if (anchors.Count == 0)
                {
                    return;
                }

                // Applied forward here. The journaled anchors are later applied with the reverse
                // flag by the replay.
                _commentStore.Apply(pageStore, pageId, anchors, false);
                context.Journal.Add(new ConversionJournalEntry { Kind = "comments", Comments = anchors });
            }
            catch (Exception ex)
            {
                context.Warnings.Add("Comments could not be moved to the new component.");
                _traceLog.Warn<ComponentConversionExecutor>("Component conversion: moving comments failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The new item's field a commented source field was copied to —
        /// located through the copy mapping whose source the old field is.
        /// </summary>
        private static Guid? FindCopiedTarget(ConversionItem conversion, List<ComponentData> sources, ComponentData owner, Guid sourceFieldId)
        {
            // Only "copy" mappings count. Rewritten, converted and generated values do not carry a
            // comment anchor over.
            foreach (var mapping in conversion.FieldMappings ?? new List<ConversionFieldMapping>())
            {
                if (mapping?.SourceFieldId != sourceFieldId || !string.Equals(mapping.Mode, "copy", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The mapping's source is resolved the same way PrepareValues resolved it: by the
                // named component, or the first source.
                var source = string.IsNullOrWhiteSpace(mapping.SourceComponentId)
                    ? sources.FirstOrDefault()
                    : sources.FirstOrDefault(s => ConversionComponentSupport.SameId(s.Id, mapping.SourceComponentId));
                if (source != null && ConversionComponentSupport.SameId(source.Id, owner.Id))
                {
                    return mapping.TargetFieldId;
                }
            }

            return null;
        }

        /// <summary>
        /// Deletes depth-first. Each descendant is marked as handled, so orphan removal does not
        /// meet it again, and is deleted before its parent.
        /// </summary>
        private void DeleteTree(RunContext context, IComponentsProvider provider, string componentId, string language, int version)
        {
            foreach (var child in ConversionComponentSupport.GetChildren(provider, componentId))
            {
                context.Handled.Add(ConversionComponentSupport.ToGuid(child.Component.Id));
                DeleteTree(context, provider, child.Component.Id, language, version);
            }

            // A component that is no longer listed is skipped, so it is never deleted or journaled
            // twice.
            if (provider.GetComponent(componentId) == null)
            {
                return;
            }

            // The composition removes components only in the page's own language. Language
            // versions always use the provider's delete with restore data.
            if (context.Composed != null && string.IsNullOrWhiteSpace(language))
            {
                // A composing store removes the component through its composition.

                RemoveComposed(context, componentId, language, version);
                return;
            }

            var restore = ConversionComponentSupport.Sync(provider.DeleteComponent(componentId, false));
            // Language and version are kept on the entry, so the replay restores the component
            // through that language version's provider.
            context.Journal.Add(new ConversionJournalEntry { Kind = "deleted", ComponentId = componentId, Language = language, Version = version, RestoreData = DetachLayoutItem(restore, context.PageItem) });
        }

        /// <summary>
        /// The locale an item was made in by this conversion's composed
        /// steps — none where the item was not made here.
        /// </summary>
        private static string MadeLocaleOf(RunContext context, string storeId, Guid itemId)
        {
            // Always null on the direct path. Only composed receipts record items made here.
            if (context.Composed == null || itemId == Guid.Empty)
            {
                return null;
            }

            // The first made item with this id that resolves to a locale decides the answer.
            return context.Journal.SelectMany(entry => entry.CompositionReceipt?.Made ?? Array.Empty<ContractHistoryMadeItem>())
                .Where(made => made.ItemId == itemId)
                .Select(made => made.ToMade(storeId)?.Item.Locale)
                .FirstOrDefault(locale => locale != null);
        }

        /// <summary>
        /// Records the revision the store stated for an item's own write on
        /// the step that made the item at that coordinate, so the undo can
        /// fence its removal; where the store stated none, a warning says so.
        /// </summary>
        private static void FollowOwnWrite(RunContext context, string storeId, Guid itemId, MutationReceipt saved)
        {
            // Only composing runs with a touched coordinate are followed.
            if (context.Composed == null || itemId == Guid.Empty || saved == null || saved.Touched.Count == 0)
            {
                return;
            }

            var coordinate = saved.Touched[0];
            foreach (var entry in context.Journal)
            {
                foreach (var made in entry.CompositionReceipt?.Made ?? Array.Empty<ContractHistoryMadeItem>())
                {
                    if (made.ItemId != itemId)
                    {
                        continue;
                    }

                    var revision = made.ToMade(storeId);
                    if (revision == null)
                    {
                        continue;
                    }

                    // A made entry matches when store, item, locale and version agree. The locale
                    // comparison ignores case; the others are exact.
                    if (coordinate.ItemId == itemId && string.Equals(coordinate.StoreId, revision.Item.StoreId, StringComparison.Ordinal) && string.Equals(coordinate.Locale, revision.Item.Locale, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(coordinate.Version.Value, revision.Item.Version.Value, StringComparison.Ordinal))
                    {
                        if (saved.NewRevision != null)
                        {
                            made.Revision = saved.NewRevision.Value;
                        }
                        else
                        {
                            // Without a stated revision the made item's revision is not updated,
                            // and the warning tells the user that undo will not remove the item.
                            context.Warnings.Add("The store stated no revision for the new component's values, so the conversion's undo will refuse to remove it.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The revision to save the item's values against: the one recorded
        /// for the item when it was made here at this coordinate, or the one
        /// the session knows the coordinate holds — as long as the item was
        /// last saved at no other coordinate. Absent when the conversion cannot
        /// say, and the edit's own revision is used.
        /// </summary>
        private static RevisionToken KnownRevisionOf(RunContext context, string storeId, Guid itemId, ContentRef coordinate)
        {
            // Only items made by this run on a composing store have a revision the run can know.
            // Everything else is fenced on the edit's own revision.
            if (context.Composed == null || itemId == Guid.Empty || coordinate == null || MadeLocaleOf(context, storeId, itemId) == null)
            {
                return null;
            }

            var key = CoordinateKey(coordinate);
            // If the item was last saved at another coordinate, nothing is returned. For example,
            // after a save in "de", the first save in "en" uses the edit's revision.
            if (context.LastSaved.TryGetValue(itemId, out var last) && !string.Equals(last, key, StringComparison.Ordinal))
            {
                return null;
            }

            // The revision recorded on the step that made the item at this exact coordinate takes
            // precedence over the known revision.
            foreach (var made in context.Journal.SelectMany(entry => entry.CompositionReceipt?.Made ?? Array.Empty<ContractHistoryMadeItem>()))
            {
                if (made.ItemId != itemId)
                {
                    continue;
                }

                var revision = made.ToMade(storeId);
                if (revision != null && string.Equals(CoordinateKey(revision.Item), key, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(made.Revision))
                {
                    return RevisionToken.From(made.Revision);
                }
            }

            return context.Known.TryGetValue(key, out var known) ? known : null;
        }

        /// <summary>
        /// The revision an own write stated becomes the session's known
        /// revision for its coordinate; where the store stated none, the
        /// coordinate is known no longer.
        /// </summary>
        private static void KnowOwnWrite(RunContext context, Guid itemId, MutationReceipt saved)
        {
            // Same conditions as FollowOwnWrite: only a composing run with a touched coordinate is
            // recorded.
            if (context.Composed == null || itemId == Guid.Empty || saved == null || saved.Touched.Count == 0)
            {
                return;
            }

            var key = CoordinateKey(saved.Touched[0]);
            // The coordinate becomes the item's last saved one, which guards KnownRevisionOf for
            // its other coordinates.
            context.LastSaved[itemId] = key;
            if (saved.NewRevision != null)
            {
                context.Known[key] = saved.NewRevision;
            }
            else
            {
                // A save that stated no revision makes the coordinate unknown, so the next save
                // there is fenced on the edit's own revision.
                context.Known.Remove(key);
            }
        }

        private void RemoveComposed(RunContext context, string componentId, string language, int version)
        {
            // Removes through the composition and journals the receipt. Language and version are
            // copied onto the entry as given.
            var write = context.Composed.Remove(componentId);
            JournalComposed(context, new ConversionJournalEntry { Kind = "deleted", ComponentId = componentId, Language = language, Version = version, CompositionReceipt = write.Receipt }, write);
        }

        /// <summary>
        /// Why a failed run puts nothing back when its last page save stated
        /// no revision and the page then changed.
        /// </summary>
        internal const string UnstatedContentSaveReason = "the page changed after the new component's values were saved, and its store did not say whether that save changed it, so no step can be put back on a page the conversion knows";

        /// <summary>
        /// Stamps the current fence on the latest composed entry. Direct steps keep no revision.
        /// </summary>
        private static void NoteFence(RunContext context)
        {
            if (context.Composed == null)
            {
                return;
            }

            var last = context.Journal.LastOrDefault(entry => entry.CompositionReceipt != null);
            if (last != null)
            {
                last.PageRevision = context.Composed.Fence?.Value;
            }
        }

        /// <summary>
        /// Journals a composed step. The revision the write was fenced on becomes
        /// PageRevisionBefore, which Undo reads from the first composed entry when it records a
        /// return to the start.
        /// </summary>
        private void JournalComposed(RunContext context, ConversionJournalEntry entry, ComposedComponentWrite write = null)
        {
            if (write != null)
            {
                entry.PageRevisionBefore = write.FencedOn?.Value;
                entry.CompositionNote = write.Note;
            }

            context.Journal.Add(entry);
            NoteFence(context);
            // A composed write moves the fence with a revision the run knows, so an earlier save
            // without a stated revision no longer decides how the rollback goes.
            context.UnstatedContentSave = false;

            // The step's move is recorded as the session's own the moment it
            // lands, from the revision the write was fenced on.

            if (write?.FencedOn != null)
            {
                // The move is recorded from the fenced revision to the new fence. The replay can
                // then judge a later stale conflict by this session's own steps.
                NoteOwnStep(context.Composed?.Page, write.FencedOn, context.Composed?.Fence, context.Operation.SessionId, context.Operation);
            }
        }

        private void JournalStopped(RunContext context, ComposedStepStoppedException stopped)
        {
            // Each completed envelope becomes a "partial" entry, so the rollback restores it like
            // any other composed step.
            foreach (var envelope in stopped.Completed)
            {
                JournalComposed(context, new ConversionJournalEntry { Kind = "partial", CompositionReceipt = envelope });
            }

            if (stopped.Completed.Count == 0)
            {
                // An operation that touched nothing names the revision it
                // kept, so the remainder is undone against it rather than a
                // revision already past.

                NoteFence(context);
            }
        }

        /// <summary>
        /// Restore data that names the page itself as its layout item names
        /// none.
        /// </summary>
        private static RestoreComponentData DetachLayoutItem(RestoreComponentData restore, ContentItemDescriptor pageItem)
        {
            // Returns the restore data unchanged except for the layout item. A null restore stays
            // null.
            if (restore?.LayoutItemId == pageItem.Id)
            {
                restore.LayoutItemId = null;
            }

            return restore;
        }

        /// <summary>
        /// Gives the new datasource item the source's name unless that name is already used by a
        /// sibling, ignoring case. Any failure keeps the generated name and is logged at info level
        /// only.
        /// </summary>
        private void TryRename(RunContext context, IComponentsProvider provider, ComponentData created, string desiredName)
        {
            if (string.IsNullOrWhiteSpace(desiredName) || created?.DataSourceItem == null)
            {
                return;
            }

            try
            {
                var current = provider.GetComponent(created.Id)?.DataSourceItem;
                if (current == null || string.Equals(current.Name, desiredName, StringComparison.Ordinal))
                {
                    return;
                }

                // Without a parent there are no siblings to check, so the item keeps its generated
                // name.
                var siblings = current.ParentId == Guid.Empty ? null : ListingBridge.Wait(ContractPublishReads.ChildrenAsync(
                    current.StoreId ?? context.PageItem.StoreId, current.ParentId, current.Language ?? context.PageItem.LanguageName, 0, default(CancellationToken)));
                if (siblings == null)
                {
                    return;
                }

                if (siblings.Any(c => c.Reference.ItemId != current.Id && string.Equals(c.Name, desiredName, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }

                var previousName = current.Name;
                ConversionComponentSupport.Sync(provider.RenameComponent(created.Id, desiredName));
                // The previous name is journaled, so the replay can rename the item back.
                context.Journal.Add(new ConversionJournalEntry { Kind = "renamed", ComponentId = created.Id, PreviousName = previousName });
            }
            catch (Exception ex)
            {
                _traceLog.Info<ComponentConversionExecutor>("Component conversion: kept generated name: " + ex.Message);
            }
        }

        /// <summary>
        /// A final layout is kept per language, so the same conversion
        /// (replace the source and move its subtree) is replayed on the page's
        /// other language versions whose final layout holds the anchor.
        /// </summary>
        private void ReplicateToOtherLanguages(RunContext context, ConversionItem conversion, string anchorId)
        {
            // Walks the page's other language versions that may be written. It replays the
            // conversion in each one whose final layout still holds the anchor.
            var page = context.PageItem;
            foreach (var language in ContractComponentReads.LanguageVersionsOf(page))
            {
                if (string.Equals(language.LanguageName, page.LanguageName, StringComparison.OrdinalIgnoreCase) || !MayWritePageLanguage(page, language.LanguageName))
                {
                    continue;
                }

                IComponentsProvider langProvider;
                try
                {
                    // A version whose provider cannot be built is skipped. A null provider also
                    // skips it, through the anchor check below.
                    langProvider = GetLanguageProvider(context.LanguageProviders, page, language.LanguageName, language.Version);
                }
                catch
                {
                    continue;
                }

                var anchor = langProvider?.GetComponent(anchorId);
                if (anchor == null || !ConversionComponentSupport.IsFinalLayoutOwned(anchor))
                {
                    continue;
                }

                // Steps done before a failure stay journaled. The failure only adds a warning, and
                // the other languages still go ahead.
                try
                {
                    ReplicateConversion(context, langProvider, conversion, anchorId, null, language.LanguageName, language.Version);
                }
                catch (Exception ex)
                {
                    context.Warnings.Add(language.LanguageName + ": the layout could not be updated (" + ex.Message + ").");
                }
            }
        }

        private void ReplicateConversion(RunContext context, IComponentsProvider provider, ConversionItem conversion, string anchorId, string targetPlaceholderKey, string language, int version)
        {
            // The component just created on the converted page is the one copied here. Without a
            // rendering definition nothing is replicated.
            var sourceRendering = context.Provider.GetComponent(conversion.NewComponentId);
            if (sourceRendering?.RenderingDefinition == null)
            {
                return;
            }

            // The new rendering is captured from the converted page and
            // restored in this language version at the anchor's place.

            if (!(ConversionComponentSupport.Unwrap(context.Provider) is RenderingsComponentProvider renderings))
            {
                return;
            }

            // A nested call gets the matched placeholder of its parent. Top-level calls use the
            // anchor's place in this language version.
            var placement = targetPlaceholderKey != null
                ? new ComponentPlacement { PlaceholderKey = targetPlaceholderKey, Index = -1 }
                : ConversionComponentSupport.ResolvePlacement(provider, anchorId);
            if (placement == null)
            {
                return;
            }

            var rendering = renderings.CaptureRenderingRestore(sourceRendering.Id, conversion.TargetTypeId, placement.PlaceholderKey, placement.Index);
            if (rendering == null)
            {
                return;
            }

            // Restored under the same id as on the converted page, and journaled as layout-only so
            // the replay keeps a shared datasource alive.
            ConversionComponentSupport.Sync(provider.RestoreComponent(sourceRendering.Id, rendering));
            context.Journal.Add(new ConversionJournalEntry { Kind = "created", ComponentId = sourceRendering.Id, Language = language, Version = version, LayoutOnly = true });

            var targetPlaceholders = provider.GetPlaceholders(sourceRendering.Id) ?? new List<string>();
            foreach (var child in conversion.ChildActions ?? new List<ConversionChildAction>())
            {
                if (child == null || string.IsNullOrWhiteSpace(child.ComponentId) || provider.GetComponent(child.ComponentId) == null)
                {
                    continue;
                }

                var action = (child.Action ?? "move").ToLowerInvariant();
                // The nested conversion's placeholder is tried first. For converted children this
                // is the base name ConvertOne stored.
                var target = PlaceholderKeyMatcher.FindKey(targetPlaceholders, child.Conversion?.TargetPlaceholder ?? child.TargetPlaceholder);
                // Removed children, and children with no matching placeholder, are deleted with
                // their descendants in this language version.
                if (action == "remove" || target == null)
                {
                    DeleteTree(context, provider, child.ComponentId, language, version);
                    continue;
                }

                // A child whose nested conversion created a component is replicated into the
                // matched placeholder.
                if (action == "convert" && child.Conversion?.NewComponentId != null)
                {
                    ReplicateConversion(context, provider, child.Conversion, child.ComponentId, target, language, version);
                    continue;
                }

                var previous = ConversionComponentSupport.Sync(provider.MoveComponent(child.ComponentId, target, -1));
                context.Journal.Add(new ConversionJournalEntry { Kind = "moved", ComponentId = child.ComponentId, PreviousPosition = previous, Language = language, Version = version });
            }

            foreach (var sourceId in conversion.SourceComponentIds ?? new List<string>())
            {
                if (provider.GetComponent(sourceId) == null)
                {
                    continue;
                }

                // A source's children that no action moved are deleted first. The source itself is
                // deleted afterwards, with restore data.
                foreach (var child in ConversionComponentSupport.GetChildren(provider, sourceId).ToList())
                {
                    DeleteTree(context, provider, child.Component.Id, language, version);
                }

                var restore = ConversionComponentSupport.Sync(provider.DeleteComponent(sourceId, false));
                context.Journal.Add(new ConversionJournalEntry { Kind = "deleted", ComponentId = sourceId, Language = language, Version = version, RestoreData = DetachLayoutItem(restore, context.PageItem) });
            }
        }

        private IComponentsProvider GetLanguageProvider(Dictionary<string, IComponentsProvider> cache, ContentItemDescriptor page, string language, int version)
        {
            // Keyed by language and version, for example "de#3". A null provider is cached too, so
            // a missing version is not looked up again.
            var key = language + "#" + version;
            if (cache.TryGetValue(key, out var cached))
            {
                return cached;
            }

            // A positive version is asked for explicitly; otherwise no version is named.
            var pageItem = ContractComponentReads.Describe(page.StoreId, page.Id, language, version > 0 ? version : (int?)null);
            var provider = pageItem != null ? _componentsProviderFactory.GetProviderForPage(ContentItemReferences.ToLoadedContentItemReference(pageItem)) : null;
            cache[key] = provider;
            return provider;
        }

        /// <summary>
        /// Goes through the journal backwards, undoing each step. Composed
        /// steps are restored through the composition; once one is refused
        /// as stale it is judged against the session's own steps, and a step
        /// refused outright stops the replay. Other steps are undone from
        /// their recorded data.
        /// </summary>
        private ReplayResult ReplayBackwards(List<ConversionJournalEntry> journal, ContentItemDescriptor pageItem
            , IComponentsProvider provider, Dictionary<string, IComponentsProvider> languageProviders, IComposedComponentWrites composed
            , Func<RevisionToken, RevisionToken, bool> ownSteps
            , EditOperation row, Guid session)
        {
            // Undoes entries from last to first. Direct-step failures are collected, and the walk
            // continues with the next entry.
            var errors = new List<string>();
            if (journal == null)
            {
                return new ReplayResult(errors, 0, false);
            }

            // Once set, each earlier entry is reported as not undone and left alone.
            var stoppedReason = (string)null;
            var rolledBack = 0;
            var judged = false;
            // Walking backwards undoes the steps in reverse. For example, the sources are restored
            // before the new component is removed.
            for (var i = journal.Count - 1; i >= 0; i--)
            {
                var entry = journal[i];
                if (stoppedReason != null)
                {
                    errors.Add(entry.Kind + " " + entry.ComponentId + ": not undone (" + stoppedReason + ")");
                    continue;
                }

                try
                {
                    if (entry.CompositionReceipt != null)
                    {
                        if (composed == null)
                        {
                            stoppedReason = "the page's store no longer composes it through its composition";
                            errors.Add(entry.Kind + " " + entry.ComponentId + ": " + stoppedReason);
                            // Remaining counts the entries from the start up to and including this
                            // one. For example, with five entries and a stop at index 2, three
                            // remain.
                            rolledBack = i + 1;
                            continue;
                        }

                        // The fence before the restore, so the restore's own move can be recorded
                        // as an own step.
                        var before = composed.Fence;
                        try
                        {
                            try
                            {
                                if (judged)
                                {
                                    // Once a step was judged, the earlier steps
                                    // are restored under the same rule.

                                    composed.RestoreUnderRule(entry.CompositionReceipt, entry.CompositionNote, ownSteps);
                                }
                                else
                                {
                                    composed.Restore(entry.CompositionReceipt);
                                }
                            }
                            catch (ContentRevisionConflictException conflict) when (!judged && ownSteps != null && conflict.Kind == ContentRevisionConflictKind.Changed)
                            {
                                // The page changed after the conversion's own
                                // write: the step is restored where the change
                                // was the session's own.

                                judged = true;
                                before = composed.Fence;
                                composed.RestoreUnderRule(entry.CompositionReceipt, entry.CompositionNote, ownSteps);
                            }

                            // The undo's own moves of the page are recorded too, so a later
                            // judgment sees them as this session's steps.
                            NoteOwnStep(composed.Page, before, composed.Fence, session, row);
                        }
                        catch (Exception refused) when (!(refused is OperationCanceledException))
                        {
                            // A refused composed step stops the replay. Earlier steps would
                            // otherwise be restored onto a page in an unknown state.
                            stoppedReason = "an earlier step of the undo was refused";
                            rolledBack = i + 1;
                            errors.Add(entry.Kind + " " + entry.ComponentId + ": " + refused.Message);
                            _traceLog.Warn<ComponentConversionExecutor>("Component conversion replay step " + entry.Kind + " " + entry.ComponentId + " refused; the replay stops: " + refused.Message);
                        }

                        continue;
                    }

                    // Entries that name a language are undone through that language version's
                    // provider, taken from the cache.
                    var restoreProvider = string.IsNullOrWhiteSpace(entry.Language) ? provider : GetLanguageProvider(languageProviders, pageItem, entry.Language, entry.Version);
                    if (restoreProvider == null)
                    {
                        errors.Add(entry.Language + ": page version not found");
                        continue;
                    }

                    switch (entry.Kind)
                    {
                        case "created":
                            // A created component that is already gone is skipped.
                            if (restoreProvider.GetComponent(entry.ComponentId) != null)
                            {
                                // Removing a layout-only copy must not take the
                                // shared datasource with it: a datasource the
                                // removal deleted is imported again.

                                var removed = ConversionComponentSupport.Sync(restoreProvider.DeleteComponent(entry.ComponentId, false));
                                if (removed?.SerializedDatasourceItems is string serialized)
                                {
                                    var items = JsonConvert.DeserializeObject<ItemYamlSerializer.SerializedItems>(serialized);
                                    var root = items?.Items?.FirstOrDefault();
                                    // For a layout-only copy, a datasource that the removal
                                    // deleted from the store is imported again. The page's
                                    // original language still uses that datasource.
                                    if (entry.LayoutOnly && root != null && !ContractComponentReads.Exists(pageItem.StoreId, root.Id))
                                    {
                                        new ItemYamlSerializer().ImportItem(JsonConvert.DeserializeObject<ItemYamlSerializer.SerializedItems>(removed.SerializedDatasourceItems), root.Id, pageItem.StoreId, true);
                                    }
                                }
                            }

                            break;
                        case "moved":
                            var position = entry.PreviousPosition;
                            // The position splits at the last colon. For example, "main:content:2"
                            // goes back to placeholder "main:content" at index 2. A position with
                            // no colon, or one with a non-numeric index, is not moved.
                            var separator = position?.LastIndexOf(':') ?? -1;
                            if (separator > 0 && int.TryParse(entry.PreviousPosition.Substring(separator + 1), out var index))
                            {
                                ConversionComponentSupport.Sync(restoreProvider.MoveComponent(entry.ComponentId, entry.PreviousPosition.Substring(0, separator), index));
                            }

                            break;
                        case "deleted":
                            // A deleted component is restored only if it is still missing, and
                            // only from its restore data. It is then checked to be back on the
                            // page.
                            if (entry.RestoreData != null && restoreProvider.GetComponent(entry.ComponentId) == null)
                            {
                                ConversionComponentSupport.Sync(restoreProvider.RestoreComponent(entry.ComponentId, entry.RestoreData));
                                if (ConversionComponentSupport.ResolvePlacement(restoreProvider, entry.ComponentId) == null)
                                {
                                    errors.Add("'" + entry.ComponentId + "' was restored but is not on the page" + (string.IsNullOrWhiteSpace(entry.Language) ? string.Empty : " in " + entry.Language));
                                }
                            }

                            break;
                        case "comments":
                            // Applies the journaled anchors with the reverse flag, moving the
                            // comments back to their old anchors.
                            _commentStore?.Apply(pageItem.StoreId, pageItem.Id, entry.Comments, true);
                            break;
                        case "renamed":
                            if (!string.IsNullOrWhiteSpace(entry.PreviousName) && restoreProvider.GetComponent(entry.ComponentId) != null)
                            {
                                ConversionComponentSupport.Sync(restoreProvider.RenameComponent(entry.ComponentId, entry.PreviousName));
                            }

                            break;
                    }
                }
                catch (Exception ex)
                {
                    errors.Add(entry.Kind + " " + entry.ComponentId + ": " + ex.Message);
                    _traceLog.Warn<ComponentConversionExecutor>("Component conversion replay step " + entry.Kind + " " + entry.ComponentId + " failed: " + ex.Message);
                }
            }

            return new ReplayResult(errors, rolledBack, judged);
        }

        /// <summary>
        /// What a replay left: its errors, how many steps remain not undone,
        /// and whether it judged.
        /// </summary>
        private sealed class ReplayResult
        {
            /// <summary>
            /// Remaining is the length of the journal prefix left not undone. KeptAfterRollback
            /// keeps exactly that prefix.
            /// </summary>
            internal ReplayResult(List<string> errors, int remaining, bool judged)
            {
                Errors = errors;
                Remaining = remaining;
                Judged = judged;
            }

            /// <summary>
            /// A new empty result on every access, so no list is shared between runs.
            /// </summary>
            internal static ReplayResult None => new ReplayResult(new List<string>(), 0, false);

            /// <summary>The replay put nothing back, for a reason that already says so.</summary>
            internal static ReplayResult Untouched(int count, string reason)
            {
                // One error carrying the reason, and every step counted as remaining.
                return new ReplayResult(new List<string> { "nothing was put back (" + reason + ")" }, count, false);
            }

            internal List<string> Errors { get; }

            internal int Remaining { get; }

            internal bool Judged { get; }
        }

        private static List<ConversionJournalEntry> KeptAfterRollback(RunContext context, ReplayResult rollback)
        {
            // Only composing runs with steps left keep a journal. Direct steps are either undone
            // or reported in the message.
            if (context.Composed == null || rollback.Remaining <= 0)
            {
                return null;
            }

            var kept = context.Journal.Take(rollback.Remaining).ToList();
            var lastComposed = kept.LastOrDefault(entry => entry.CompositionReceipt != null);
            if (lastComposed == null)
            {
                return null;
            }

            // The page's current fence becomes the revision the kept journal's undo starts from.
            if (context.Composed.Fence is RevisionToken fence)
            {
                lastComposed.PageRevision = fence.Value;
            }

            return kept;
        }

        private static string BuildTitle(ConvertComponentOperation operation)
        {
            // For example, merge mode with target "Card" gives "Merge components into one to
            // Card". Three conversions in "each" mode give "Convert 3 components to Card".
            var count = operation.Conversions.Count;
            var detail = operation.Conversions.Select(c => c.TargetTypeName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
            var target = string.IsNullOrWhiteSpace(detail) ? string.Empty : " to " + detail;
            if (operation.Mode == "merge")
            {
                return "Merge components into one" + target;
            }

            return count == 1 ? "Convert component" + target : $"Convert {count} components{target}";
        }

        /// <summary>
        /// Enters the account the operation names, so the writes are
        /// attributed to it — unless an authenticated subject is already
        /// ambient. Null where there is nothing to enter.
        /// </summary>
        private static IDisposable EnterOperationUser(EditOperation operation)
        {
            // Returns null when an authenticated subject is already ambient, when the operation
            // names no account, or when entering the account fails. Callers then run under
            // whatever subject is ambient.
            ContentSubject ambient = null;
            try
            {
                ambient = ContentSubjects.DescribeAmbient();
            }
            catch (Exception)
            {
                // No ambient subject to judge; the operation's account is entered.

            }

            if (ambient != null && ambient.IsAuthenticated)
            {
                return null;
            }

            var name = operation?.User?.Name;
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            try
            {
                return ContentSubjects.ImpersonateAccount(name);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
