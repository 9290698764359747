using System;
using System.Threading;
using System.Threading.Tasks;
using global::Ixrovik.Content;
using global::Ixrovik.Content.Contracts;
using global::Ixrovik.DependencyInjection;

namespace Ixrovik.Operations
{
    /// <summary>
    /// The one seam every read of a medium's body wears.
    ///
    /// Every face builds the same surface around it — the thumbnail address, the byte
    /// counts, the upload and replace outcomes, a refusal nobody misreads as an empty
    /// answer — so that surface lives here, once.
    ///
    /// A medium that stores no facts, or whose store publishes no media face, is a
    /// <b>refusal</b>, never a zero and never "not there": an editor shown a zero-byte
    /// medium, or a medium its store cannot answer for, would write that back into the
    /// item.
    /// </summary>
    public static class ContractMediaReads
    {
        /// <summary>
        /// The registry media faces resolve through.
        /// </summary>
        public static IContentStores Stores
        {
            // The getter passes the stored registry through PersonReadRoute.InScope on every read,
            // so what callers see may differ from what the setter stored.
            get { return PersonReadRoute.InScope(Registry.Value); }
            set { Registry.Value = value; }
        }

        /// <summary>
        /// The medium face of the named store, or null when there is none to ask — no
        /// registry wired, a store with no such name, a store that publishes no face.
        /// </summary>
        public static IContentMedia FaceOf(string storeId)
        {
            // A blank id cannot name a store, so the registry is not asked at all.
            if (string.IsNullOrWhiteSpace(storeId))
            {
                return null;
            }

            // Every resolve failure becomes null, so callers only ever see "no face" and state
            // their own refusal.
            try
            {
                return Stores?.Resolve(storeId)?.Media;
            }
            catch (Exception)
            {
                /* No host, no media: the caller falls to the editing path or states the refusal. */
                return null;
            }
        }

        /// <summary>
        /// The fence a medium's replace carries: the token the editor was handed with the
        /// preview it drew, or one loaded for the purpose when none was handed over.
        ///
        /// Returns the token, or the reason there is none: a store that cannot be read must
        /// not dress its silence up as a fence.
        /// </summary>
        public static async Task<(RevisionToken Fence, string Refusal)> ReplaceFenceAsync(
            ContentRef medium, string shown, CancellationToken cancellationToken = default)
        {
            if (medium == null)
            {
                throw new ArgumentNullException(nameof(medium));
            }

            // A token handed over with the preview is used as is, so the fence stays on the
            // version the editor actually saw and no load is spent.
            if (!string.IsNullOrWhiteSpace(shown))
            {
                return (RevisionToken.From(shown), null);
            }

            IEditableContent logbook;
            try
            {
                // Cancellation is let through while every other failure becomes a refusal, so a
                // cancelled replace is never reported as an unreadable medium.
                logbook = Stores?.Resolve(medium.StoreId)?.Editable;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                return (null, UnreadRefusal);
            }

            // Without an editing face there is no token and no refusal either: both halves are
            // null and the replace goes ahead unfenced.
            if (logbook == null)
            {
                /* No editing face: nothing can refuse the save that names it. */
                return (null, null);
            }

            try
            {
                EditingView view = await logbook
                    .LoadForEditingAsync(medium, cancellationToken)
                    .ConfigureAwait(false);
                // A load that returns no view is treated as unreadable, not as "no revision".
                if (view == null)
                {
                    return (null, UnreadRefusal);
                }

                // A view without a revision is the store declining to state a version, which is a
                // different refusal from a failed read.
                return view.ReadRevision == null ? (null, UnstatedRefusal) : (view.ReadRevision, null);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                return (null, UnreadRefusal);
            }
        }

        /// <summary>The refusal when the medium could not be read to fence its replace.</summary>
        public const string UnreadRefusal =
            "The medium could not be read, so its replace cannot be fenced on the version you saw; nothing was replaced. Reload and try again.";

        /// <summary>The refusal when the store states no revision of the medium to fence on.</summary>
        public const string UnstatedRefusal =
            "The medium's store states no version of it to fence its replace on, so nothing was replaced. Replace the file in the content store.";

        /// <summary>
        /// A medium pinned to one persisted version: the version the caller shows is the one
        /// its thumbnail drew and its editor opened. Nothing is pinned without a shown version
        /// or without an editing face to name it.
        /// </summary>
        public static ContentRef AtShownVersion(ContentRef described, int? shownVersion)
        {
            if (described == null)
            {
                throw new ArgumentNullException(nameof(described));
            }

            // With no shown version the reference keeps whatever selector it already carries.
            if (!shownVersion.HasValue)
            {
                return described;
            }

            try
            {
                IEditableContent edit = Stores?.Resolve(described.StoreId)?.Editable;
                // Only a store with an editing face can turn the shown number into a
                // persisted-version selector; otherwise the described reference comes back
                // unchanged.
                return edit == null ? described : described.WithVersion(edit.SelectorForPersistedVersion(shownVersion.Value));
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // A resolve failure leaves the reference unpinned instead of failing the caller.
                return described;
            }
        }

        /// <summary>
        /// Whether the named store takes uploaded bodies — a media face and the declared
        /// capability together. A store that cannot be resolved does not take uploads.
        /// </summary>
        public static bool TakesUpload(string storeId)
        {
            if (string.IsNullOrWhiteSpace(storeId))
            {
                return false;
            }

            try
            {
                ContentBackend backend = Stores?.Resolve(storeId);
                // A media face alone is not enough: the capability must also be declared for the
                // store to count as taking uploads.
                return backend?.Media != null
                    && backend.Capabilities.Supports(ContentOperation.MediaUpload);
            }
            catch (Exception)
            {
                /* No host, no uploads: the caller refuses, and nothing is started. */
                return false;
            }
        }

        /// <summary>
        /// Whether the named store declares that it keeps its media inside folders.
        /// </summary>
        public static bool KeepsMediaInFolders(string storeId)
        {
            if (string.IsNullOrWhiteSpace(storeId))
            {
                return false;
            }

            try
            {
                // A store with no capabilities entry gives null here, which the ?? turns into
                // false.
                return Stores?.CapabilitiesOf(storeId)?
                    .Supports(ContentOperation.MediaFolders) ?? false;
            }
            catch (Exception)
            {
                /* No host, nothing to refuse the folder with: the editor's own gate stands. */
                return false;
            }
        }

        /// <summary>
        /// The folder type a fresh medium folder is born as, answerable <b>only</b> from the store's
        /// media face: a store with no face, no folders, or no declared type tells the caller which
        /// clause stops it from making a folder.
        /// </summary>
        internal static string FolderTypeKeyOf(ContentBackend backend, string purpose, out string refusal)
        {
            if (backend == null)
            {
                throw new ArgumentNullException(nameof(backend));
            }

            // Reading the folder type is guarded, so a throwing media face is handled the same as
            // one that answers no type.
            ContentMediaFolderType type;
            try
            {
                type = backend.Media?.FolderType();
            }
            catch (Exception)
            {
                type = null;
            }

            // The clauses are checked from the broadest to the narrowest, so the refusal always
            // names the first one that blocks the folder: no face, no type, no folders, then no
            // type key.
            refusal = null;
            if (backend.Media == null)
            {
                refusal = "The store " + backend.StoreId + " publishes no media face, so it keeps no " + purpose + ".";
            }
            else if (type == null)
            {
                refusal = "The store " + backend.StoreId + " answers no media-folder type, so the " + purpose + " cannot be made.";
            }
            else if (!type.KeepsFolders)
            {
                refusal = "The store " + backend.StoreId + " keeps its media without folders, so it keeps no " + purpose + ".";
            }
            else if (type.TypeKey == null)
            {
                refusal = "The store " + backend.StoreId + " keeps media folders that carry no type, so the editor cannot make the " + purpose + "; create it in the CMS.";
            }

            if (refusal != null)
            {
                return null;
            }

            return type.TypeKey;
        }

        /// <summary>Send a body to its store: null when there is no medium face to send it to.</summary>
        public static async Task<MutationOutcome> UploadAsync(
            ContentMediaUpload request, CancellationToken cancellationToken = default)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // A null result means there was no face to send to, and FailureOf reads that null as
            // "takes no upload".
            IContentMedia media = FaceOf(request.StoreId);
            if (media == null)
            {
                return null;
            }

            return await media.UploadAsync(request, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>Send a medium's replacement body to its store: null when there is no medium face to send it to.</summary>
        public static async Task<MutationOutcome> ReplaceAsync(
            ContentRef medium, ContentMediaReplacement replacement, CancellationToken cancellationToken = default)
        {
            if (medium == null)
            {
                throw new ArgumentNullException(nameof(medium));
            }

            if (replacement == null)
            {
                throw new ArgumentNullException(nameof(replacement));
            }

            // A null result means there was no face to send to, and ReplaceFailureOf reads that
            // null as "does not replace".
            IContentMedia media = FaceOf(medium.StoreId);
            if (media == null)
            {
                return null;
            }

            return await media.ReplaceAsync(medium, replacement, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Honest words for whatever kept a replace from taking hold; null only when it took hold.
        /// The store's own words when it gave any, and a plain statement of the outcome otherwise;
        /// an unconfirmed replace whose undo is unavailable is also logged as a warning.
        /// </summary>
        public static string ReplaceFailureOf(MutationOutcome outcome)
        {
            switch (outcome)
            {
                case null:
                    return "This content store does not replace media files.";
                case MutationOutcome.Succeeded:
                    return null;
                case MutationOutcome.Rejected refused:
                    return refused.Message;
                case MutationOutcome.Conflict:
                    return "The file changed at the same time; reload it and try again.";
                case MutationOutcome.Partial partial:
                    // The total is the completed plus the remaining steps; for example 2 completed
                    // and 1 remaining reads "2 of 3 steps".
                    return "The new file was sent but not finished (" + partial.Completed.Count + " of "
                        + (partial.Completed.Count + partial.Remaining.Count) + " steps); try again.";
                case MutationOutcome.Uncertain uncertain:
                    // Only an undo marked unavailable is logged; every uncertain replace still
                    // gets the same message telling the editor to reload.
                    switch (uncertain.Receipt.Undo)
                    {
                        case UndoAvailability.Unavailable unavailable:
                            TraceLogResolver.Resolve().Warn<MutationOutcome>(
                                "[Ixrovik] media replace " + uncertain.Probe.Value
                                + " not confirmed: " + unavailable.Reason);
                            break;
                    }
                    return "The new file was sent but its store did not confirm it; reload to see which file it holds.";
                default:
                    return "The file was not replaced.";
            }
        }

        /// <summary>
        /// The bytes a reference identifies, or null when no media face can answer for it.
        /// The caller owns the returned handle and must dispose it.
        /// </summary>
        public static ContentMediaBinary OpenBinary(ContentRef reference)
        {
            if (reference == null)
            {
                return null;
            }

            IContentMedia media = FaceOf(reference.StoreId);
            if (media == null)
            {
                return null;
            }

            try
            {
                // Exceptions are swallowed here, so a failing store and a missing face both reach
                // the caller as null.
                return media.OpenBinary(reference);
            }
            catch (Exception)
            {
                /* A store that cannot answer for its own medium: the caller reports that, it is not absence. */
                return null;
            }
        }

        /// <summary>
        /// The thumbnail address for a reference, or null when there is none — nothing
        /// resolvable for it, no registry, or no store that renders a file's preview.
        /// </summary>
        public static string PreviewAddressOf(ContentRef reference, ContentMediaPreviewOptions options = null)
        {
            if (reference == null)
            {
                return null;
            }

            IContentMedia media = FaceOf(reference.StoreId);
            if (media == null)
            {
                return null;
            }

            try
            {
                // Null options fall back to the default preview options.
                return media.PreviewAddressOf(
                    reference, options ?? ContentMediaPreviewOptions.Default);
            }
            catch (Exception)
            {
                /* A media face that cannot answer: no address, and the caller says so. */
                return null;
            }
        }

        /// <summary>
        /// Measurements of the bytes a reference identifies; null when no registry is wired,
        /// no store answers to the reference's <see cref="ContentRef.StoreId"/>, or the
        /// store cannot answer. A null is "not known", never a zero —
        /// an editor shown a zero-byte image would accept it.
        /// </summary>
        public static ContentMediaFacts FactsOf(ContentRef reference)
        {
            if (reference == null)
            {
                return null;
            }

            IContentMedia media = FaceOf(reference.StoreId);
            if (media == null)
            {
                return null;
            }

            try
            {
                return media.FactsOf(reference);
            }
            catch (Exception)
            {
                /* A store that cannot answer for its own medium: null, it is not absence. */
                return null;
            }
        }

        /// <summary>
        /// The name the store would store the <paramref name="requestedName"/> under — the check
        /// an upload is judged against before any body is sent. No store id, no registry wired,
        /// no mutation face, or a store that cannot answer returns
        /// <paramref name="requestedName"/> unchanged.
        /// </summary>
        public static string ProposeName(string storeId, string requestedName)
        {
            if (string.IsNullOrWhiteSpace(storeId))
            {
                // With no store to ask, a null requested name comes back as an empty string, so
                // this method never returns null.
                return requestedName ?? string.Empty;
            }

            IContentMutations mutations;
            try
            {
                mutations = Stores?.Resolve(storeId)?.Mutations;
            }
            catch (Exception)
            {
                return requestedName ?? string.Empty;
            }

            if (mutations == null)
            {
                return requestedName ?? string.Empty;
            }

            try
            {
                // A null proposal from the store is turned into an empty string, not into the
                // requested name.
                return mutations.ProposeName(requestedName) ?? string.Empty;
            }
            catch (Exception)
            {
                /* A store that cannot answer: the requested name stands, and the body decides. */
                return requestedName ?? string.Empty;
            }
        }

        /// <summary>The facts a mutation stored; null when it did not succeed or stored none.</summary>
        public static ContentMediaFacts FactsOf(MutationOutcome outcome)
        {
            // Any outcome other than Succeeded, null included, yields null.
            return (outcome as MutationOutcome.Succeeded)?.Receipt.Media;
        }

        /// <summary>
        /// Honest words for whatever kept an upload from taking hold; null when it took hold.
        /// </summary>
        public static string FailureOf(MutationOutcome outcome)
        {
            switch (outcome)
            {
                case null:
                    return "This content store takes no upload.";
                case MutationOutcome.Succeeded:
                    return null;
                case MutationOutcome.Rejected refused:
                    return refused.Message;
                case MutationOutcome.Conflict:
                    return "The upload conflicted with a concurrent change; try again.";
                case MutationOutcome.Partial partial:
                    // For example 1 completed and 2 remaining reads "1 of 3 steps".
                    return "The upload completed " + partial.Completed.Count + " of "
                        + (partial.Completed.Count + partial.Remaining.Count)
                        + " steps; the store holds a partially created medium.";
                case MutationOutcome.Uncertain probed:
                    return "The upload was sent but not acknowledged (probe " + probed.Probe.Value + ").";
                default:
                    return "The upload did not complete.";
            }
        }

        /// <summary>
        /// One shared slot holds the registry for the whole process; Stores reads it and writes it.
        /// </summary>
        private static readonly LocatedOnce<IContentStores> Registry = new LocatedOnce<IContentStores>();
    }
}
