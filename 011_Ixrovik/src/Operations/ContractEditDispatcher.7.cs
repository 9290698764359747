using Ixrovik.Content.Contracts;
using Ixrovik.Content;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Ixrovik.Operations
{
    public sealed partial class ContractEditDispatcher
    {
        private LegacyChange RecordOf(
            EditOperation operation,
            ContentOperation shape,
            ReplayDirection direction,
            string storeId,
            ContentBackend backend,
            out string refusal)
        {
            refusal = null;
            // Conditional structural rows take their own path before the per-type switch and never
            // reach the cases below.
            if (IsConditionalStructuralRow(operation))
            {
                return ConditionalRecordOf(operation, direction, storeId, backend, out refusal);
            }

            var reverseable = direction == ReplayDirection.Undo;
            var recordedLanguage = operation.MainItem?.Language;

            switch (operation)
            {
                // Every member of a moved batch names the data that made it move.
                case MoveItemsOperation movement when movement.ItemIds != null && movement.ItemIds.Count > 0:
                    {
                        // A reverse needs somewhere to go back to: a member whose origin the row did
                        // not keep names no original parent.
                        var originOf = (movement.OriginalParentIds ?? new Dictionary<Guid, Guid>())
                            .Where(pair => pair.Value != Guid.Empty && pair.Value != pair.Key)
                            .ToDictionary(pair => pair.Key, pair => pair.Value);

                        // Origins equal to the item itself or to the empty id were filtered out
                        // above, so a batch that kept only such entries cannot be reversed.
                        if (reverseable && originOf.Count == 0)
                        {
                            return null;
                        }

                        // A forward move needs a container to go to.
                        if (!reverseable && movement.TargetParentId == Guid.Empty)
                        {
                            return null;
                        }

                        // The whole batch fences on its first member only, and only that member's
                        // latest version guards the write.
                        var reference = Latest(backend, storeId, movement.ItemIds[0], recordedLanguage, out refusal);
                        if (reference.Reference == null)
                        {
                            return null;
                        }

                        return new LegacyChange(
                            ContentOperation.Move,
                            reference.Reference,
                            reference.Token,
                            direction,
                            items: movement.ItemIds,
                            previousParents: originOf.Count == 0 ? null : originOf,
                            newParent: movement.TargetParentId == Guid.Empty ? null : movement.TargetParentId,
                            newPosition: movement.TargetIndex);
                    }

                case ConvertToSharedOperation sharing:
                    if (sharing.DatasourceItemId == Guid.Empty || sharing.OriginalParentId == Guid.Empty)
                    {
                        return null;
                    }

                    // A folder id that does not parse, or that parses to the empty id, leaves the
                    // container null rather than refusing the row.
                    Guid? container = Guid.TryParse(sharing.TargetFolderId, out var targetFolder) &&
                                      targetFolder != Guid.Empty
                        ? targetFolder
                        : null;
                    var bound = Latest(backend, storeId, sharing.DatasourceItemId, recordedLanguage, out refusal);
                    if (bound.Reference == null)
                    {
                        return null; // nothing in this store to point the reverse at
                    }

                    string boundName = null;
                    try
                    {
                        // A failure to read the name is swallowed, so sharing still records with
                        // recordedName null.
                        boundName = backend.Browse.Describe(bound.Reference)?.Name;
                    }
                    catch (Exception)
                    {
                        // The name only backs the forward target's sibling fence.
                    }

                    return new LegacyChange(
                        ContentOperation.MoveWithNewName,
                        bound.Reference,
                        bound.Token,
                        direction,
                        previousName: string.IsNullOrWhiteSpace(sharing.OriginalDatasourceName)
                            ? null
                            : sharing.OriginalDatasourceName,
                        newName: string.IsNullOrWhiteSpace(boundName) ? null : boundName,
                        previousParents: new Dictionary<Guid, Guid> { { sharing.DatasourceItemId, sharing.OriginalParentId } },
                        newParent: container);

                case DeleteItemsOperation trashing:
                    {
                        var deleted = new List<Guid>();
                        foreach (var item in trashing.Items ?? new List<ItemDescriptor>())
                        {
                            // One unreadable or empty id refuses the whole delete rather than
                            // dropping that member; a partial put-back would restore the wrong
                            // set.
                            if (item == null || !item.TryGetId(out var parsed) || parsed == Guid.Empty)
                            {
                                return null;
                            }

                            // Duplicate ids keep their first position, so deleted[0] is always the
                            // first valid item in the row.
                            if (!deleted.Contains(parsed))
                            {
                                deleted.Add(parsed);
                            }
                        }

                        if (deleted.Count == 0)
                        {
                            return null;
                        }

                        // A reverse with no tree to restore has no way to put the rows back.
                        if (reverseable && string.IsNullOrWhiteSpace(trashing.SerializedItems))
                        {
                            return null;
                        }

                        // Items[0] is non-null here: any null item returned early in the loop
                        // above.
                        var lead = trashing.Items[0];
                        var language = string.IsNullOrWhiteSpace(lead.Language) ? recordedLanguage : lead.Language;

                        // A reverse brings the recorded rows back before it can fence anything. A
                        // forward has no such step and must fence the recorded version.
                        ContentRef target;
                        RevisionToken token = null;
                        // A recorded version is fenced exactly, but a reverse asks only for the
                        // address, because the restore overwrites whatever the item holds.
                        if (lead.Version > 0)
                        {
                            (target, token) = Exact(backend, storeId, deleted[0], language, lead.Version,
                                needsRevision: !reverseable, out refusal);
                        }
                        else if (reverseable)
                        {
                            // No version to fence: the delete named none. Undo needs no fence — the
                            // write that puts the rows back supersedes whatever they hold — and for
                            // that write any selector names the item, in the row's own locale when the
                            // delete names one and the default language otherwise.
                            target = ItemAlone(backend, storeId, deleted[0], language, out refusal);
                        }
                        else
                        {
                            (target, token) = Latest(backend, storeId, deleted[0], language, out refusal);
                        }

                        if (target == null)
                        {
                            return null;
                        }

                        return new LegacyChange(
                            ContentOperation.Delete,
                            target,
                            reverseable ? LegacyChange.AbsentTarget : token,
                            direction,
                            items: deleted,
                            archive: string.IsNullOrWhiteSpace(trashing.SerializedItems) ? null : trashing.SerializedItems,
                            permanent: trashing.HardDelete);
                    }

                case AddVersionOperation added:
                    // A reverse with no positive NewVersion has no added version to remove; the
                    // forward direction does not need it and goes on.
                    if (reverseable && added.NewVersion <= 0)
                    {
                        return null; // nothing added survives to remove
                    }

                    // A row whose version went in in another language has no change body to replay:
                    // replaying it would add a version in the wrong language, so it is refused by
                    // both directions.
                    if (added.AddsInAnotherLanguage())
                    {
                        refusal = AddVersionOtherLanguageRefusal;
                        return null;
                    }

                    // The reverse removes exactly the version the add wrote, addressed by the
                    // coordinate the row was recorded under. A row whose parts disagree has no
                    // single version to remove and is refused.
                    if (!HistoryTargetCoordinates.TryGet(added, out var addedTarget) ||
                        added.Item == null || !added.Item.TryGetId(out var anonymityCheck) ||
                        anonymityCheck != addedTarget.Item.ItemId ||
                        !string.Equals(added.Item.Language, addedTarget.Locale, StringComparison.Ordinal) ||
                        added.Item.Version != addedTarget.Version || addedTarget.Version <= 0)
                    {
                        refusal = AddVersionTargetRefusal;
                        return null;
                    }

                    var addStore = ServedStoreId(addedTarget.Item.StoreId);
                    // The coordinate's store must be the very store being replayed, so a row
                    // recorded elsewhere never removes a version here.
                    if (addStore == null || !string.Equals(addStore, storeId, StringComparison.Ordinal))
                    {
                        refusal = AddVersionTargetRefusal;
                        return null;
                    }

                    var addResult = Exact(backend, storeId, addedTarget.Item.ItemId, addedTarget.Locale, addedTarget.Version,
                        needsRevision: true, out refusal);
                    var addedReference = addResult.Reference; var addedToken = addResult.Token;
                    if (addedReference == null)
                    {
                        return null;
                    }

                    return new LegacyChange(
                        ContentOperation.RemoveVersion,
                        addedReference,
                        addedToken,
                        direction,
                        addedVersion: added.NewVersion > 0 ? added.NewVersion : null);

                case RemoveVersionOperation removedVersion:
                    if (reverseable && string.IsNullOrWhiteSpace(removedVersion.SerializedVersionData))
                    {
                        return null; // nothing to add back
                    }

                    // The recorded version is where the put-back belongs: the item may have been
                    // edited since, and a reverse that took whatever came last would put back a
                    // different state than the one that was removed.
                    {
                        // The row's own ItemId comes first, and the body's parsed id only when
                        // that is empty; the number falls back the same way, so either source
                        // alone can fill each.
                        var recordedId = removedVersion.ItemId != Guid.Empty
                            ? removedVersion.ItemId
                            : removedVersion.Item != null && removedVersion.Item.TryGetId(out var parsedBody)
                                ? parsedBody
                                : Guid.Empty;
                        var recordedNumber = removedVersion.Version > 0
                            ? removedVersion.Version
                            : removedVersion.Item != null ? removedVersion.Item.Version : 0;
                        if (recordedId == Guid.Empty || recordedNumber <= 0)
                        {
                            return null;
                        }

                        var addresses = string.IsNullOrWhiteSpace(removedVersion.Item?.Language)
                            ? recordedLanguage
                            : removedVersion.Item.Language;
                        var selected = Exact(backend, storeId, recordedId, addresses, recordedNumber,
                            needsRevision: !reverseable, out refusal);
                        var target = selected.Reference;
                        if (target == null)
                        {
                            return null;
                        }

                        return new LegacyChange(
                            ContentOperation.AddVersion,
                            target,
                            reverseable ? LegacyChange.AbsentTarget : selected.Token,
                            direction,
                            archive: string.IsNullOrWhiteSpace(removedVersion.SerializedVersionData)
                                ? null
                                : removedVersion.SerializedVersionData);
                    }

                case ChangeTemplateOperation changedTemplate:
                    if (changedTemplate.ItemId == Guid.Empty || changedTemplate.OldTemplateId == Guid.Empty || changedTemplate.NewTemplateId == Guid.Empty)
                    {
                        return null;
                    }

                    // A template changes an item's type, so both ids must resolve to their
                    // keys — an id that no template reachable from here answers for is one
                    // this store refuses.
                    var oldTemplateKey = StoreTypeKeyOf(backend, storeId, changedTemplate.OldTemplateId);
                    var newTemplateKey = StoreTypeKeyOf(backend, storeId, changedTemplate.NewTemplateId);
                    if (oldTemplateKey == null || newTemplateKey == null)
                    {
                        refusal = "The store names no item type for a template this change recorded, so it cannot put it back.";
                        return null;
                    }

                    // A positive recorded version is fenced exactly. Without one, or when that
                    // exact read fails, the latest version is used instead, and the refusal is
                    // overwritten by that read.
                    var templateResult = operation.MainItem?.Version is int templateVersion && templateVersion > 0
                        ? Exact(backend, storeId, changedTemplate.ItemId, recordedLanguage, templateVersion, needsRevision: true, out refusal)
                        : (null, null);
                    var templateReference = templateResult.Reference; var templateToken = templateResult.Token;
                    if (templateReference == null)
                    {
                        (templateReference, templateToken) = Latest(backend, storeId, changedTemplate.ItemId, recordedLanguage, out refusal);
                    }

                    if (templateReference == null)
                    {
                        return null;
                    }

                    return new LegacyChange(
                        ContentOperation.ChangeType,
                        templateReference,
                        templateToken,
                        direction,
                        previousTypeKey: oldTemplateKey,
                        newTypeKey: newTemplateKey);

                // What the handler puts back is what was copied, cloned, imported: exactly the items its
                // own confirmation handed to the tree.
                case CopyItemsOperation _:
                case CloneItemsOperation _:
                case ImportItemsOperation _:
                    {
                        var created = CreatedItemsOf(operation);
                        if (created == null || created.Count == 0 || created.Any(id => id == Guid.Empty))
                        {
                            return null;
                        }

                        // Distinct keeps the first occurrence, so the fence is the first created
                        // id even when the row repeats ids.
                        var createdIds = created.Distinct().ToList();
                        var (createdReference, createdToken) = Latest(backend, storeId, createdIds[0], recordedLanguage,
                            out refusal, out var holdsVersion);
                        if (createdReference != null)
                        {
                            return new LegacyChange(
                                shape,
                                createdReference,
                                createdToken,
                                direction,
                                createdItems: createdIds);
                        }

                        // The item held a version the read could not fence on: nothing to stand in for it.
                        if (holdsVersion)
                        {
                            return null;
                        }

                        var alone = ItemAlone(backend, storeId, createdIds[0], recordedLanguage, out refusal);
                        if (alone == null)
                        {
                            return null;
                        }

                        // VersionlessTarget marks a write that fences on no revision because the
                        // item holds no version to fence on.
                        return new LegacyChange(
                            shape,
                            alone,
                            LegacyChange.VersionlessTarget,
                            direction,
                            createdItems: createdIds);
                    }

                default:
                    return null;
            }
        }

        private static List<Guid> CreatedItemsOf(EditOperation operation)
        {
            switch (operation)
            {
                case CopyItemsOperation handler:
                    return handler.CreatedItemIds;
                case CloneItemsOperation handler:
                    return handler.CreatedItemIds;
                case ImportItemsOperation handler:
                    return handler.CreatedItemIds;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The item with no version to name — a selector of Current, left to the store's own tip.
        /// </summary>
        /// <remarks>
        /// How a row answers where nothing names a version to fence on at all: in the row's own
        /// language, or the store's default one when the row names none.
        /// </remarks>
        private static ContentRef ItemAlone(ContentBackend backend, string storeId, Guid itemId, string locale, out string refusal)
        {
            // The row's own language wins; the store's default is used only when the row names
            // none, and if both are blank the item cannot be addressed and is refused.
            var language = !string.IsNullOrWhiteSpace(locale) ? locale : backend.DefaultLocale;
            if (itemId == Guid.Empty || string.IsNullOrWhiteSpace(language))
            {
                refusal = LegacyTargetUnreadRefusal;
                return null;
            }
            refusal = null;
            // VersionSelector.Current leaves the choice of version to the store's tip at write
            // time, so this reference carries no fence.
            return new ContentRef(storeId, itemId, language, VersionSelector.Current);
        }

        /// <summary>
        /// The target an outcome reports back, falling back to the target the record fenced on.
        /// </summary>
        private static ContentRef RecordedReference(LegacyChange record, MutationOutcome outcome)
        {
            // Only a record that names no version takes the outcome's first touched target; a
            // versioned record keeps the target it fenced on, even when the write touched others.
            return !record.NamesVersion && outcome is MutationOutcome.Succeeded { Receipt.Touched.Count: > 0 } success
                ? success.Receipt.Touched[0]
                : record.Target;
        }

        private static string StoreNameOf(EditOperation operation)
        {
            // A version row's own Item database is preferred over the recorded coordinates,
            // because version rows carry the item they changed.
            var global = (operation as RemoveVersionOperation)?.Item?.Database
                         ?? (operation as AddVersionOperation)?.Item?.Database;

            return !string.IsNullOrWhiteSpace(global)
                ? global
                : operation.RecordedTargetCoordinate?.Item.StoreId
                  ?? operation.ExpectedCoordinate?.Item.StoreId
                  ?? operation.MainItem?.Database;
        }

        /// <summary>
        /// The newest persisted version the store holds for an item in a language, or null when it
        /// cannot be named.
        /// </summary>
        internal int? LatestPersistedVersionOf(string storeName, Guid itemId, string locale)
        {
            var storeId = ServedStoreId(storeName);
            if (storeId == null)
            {
                return null;
            }

            try
            {
                var backend = _stores.Resolve(storeId);
                if (backend?.Browse == null)
                {
                    return null;
                }

                var reference = Latest(backend, storeId, itemId, locale, out _).Reference;
                // The backend's selector is mapped back to a persisted version number. Any
                // exception in that path yields null rather than a wrong number.
                return reference == null ? null : backend.Editable.PersistedVersionOf(reference.Version);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The served store id a row names it by, however the row names it.
        /// </summary>
        private string ServedStoreId(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            try
            {
                // A descriptor's id is preferred over the name itself; a raw name is used only
                // when the backend resolves it as an id.
                var store = _stores.StoreNamed(name);
                if (!string.IsNullOrWhiteSpace(store?.Id))
                {
                    return store.Id;
                }

                // A name no descriptor answers for may still be a store the backend recognises outright,
                // and only an id its store answers is served.
                return _stores.Resolve(name) != null ? name : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The item and the highest version the store holds on it, or null when nothing is left there
        /// to fence a write on.
        /// </summary>
        private static (ContentRef Reference, RevisionToken Token) Latest(ContentBackend backend, string storeId, Guid itemId, string locale, out string refusal)
        {
            return Latest(backend, storeId, itemId, locale, out refusal, out _);
        }

        /// <summary>
        /// The same fence as <see cref="Latest(ContentBackend, string, Guid, string, out string)"/>, and
        /// whether the item held a version of its own in any locale the find could answer from — the
        /// difference between a version the read could not fence on and a read that never saw the item
        /// at all.
        /// </summary>
        private static (ContentRef Reference, RevisionToken Token) Latest(ContentBackend backend, string storeId, Guid itemId, string locale, out string refusal, out bool holdsVersion)
        {
            refusal = LegacyTargetUnreadRefusal;
            holdsVersion = false;
            if (itemId == Guid.Empty)
            {
                return (null, null);
            }

            var locales = new List<string>();
            if (!string.IsNullOrWhiteSpace(locale))
            {
                locales.Add(locale);
            }

            // Every other locale the item names: a sharing row carries none, and a move row's language
            // is whichever one the move happened to be written with.
            try
            {
                foreach (var other in backend.Browse.LocalesOf(storeId, itemId) ?? Array.Empty<string>())
                {
                    if (!string.IsNullOrWhiteSpace(other) &&
                        !locales.Contains(other, StringComparer.OrdinalIgnoreCase))
                    {
                        locales.Add(other);
                    }
                }
            }
            catch (Exception)
            {
                // The recorded language already gave the read a chance.
            }

            foreach (var localeCandidate in locales)
            {
                try
                {
                    var versions = backend.Browse.VersionsOf(
                        new ContentRef(storeId, itemId, localeCandidate, VersionSelector.Current), localeCandidate);
                    // The last entry of the list is taken as the newest version. An item with
                    // versions but no revision on the newest one falls through to the next locale
                    // and still reports holdsVersion.
                    var latest = versions == null || versions.Count == 0 ? null : versions[versions.Count - 1];
                    var revision = latest?.Revision;
                    if (latest != null)
                    {
                        holdsVersion = true;
                    }

                    if (latest == null || revision == null)
                    {
                        continue; // nothing under it — try the item's other languages
                    }

                    refusal = null;
                    return (new ContentRef(storeId, itemId, localeCandidate, latest.Selector), revision);
                }
                catch (Exception)
                {
                }
            }

            // Nothing answered with a revision, so the refusal set on entry still stands as the
            // reason.
            return (null, null);
        }

        /// <summary>
        /// The item at a version addressed as a persisted draft's 1-based position, and the revision to
        /// fence on when <paramref name="needsRevision"/> asks for one.
        /// </summary>
        /// <remarks>
        /// A non-positive <c>number</c> names no version at all and is refused like any read that finds
        /// nothing. A <c>needsRevision</c> reader that finds no revision for the version is refused too,
        /// since nothing could be fenced on the write that follows.
        /// </remarks>
        private static (ContentRef Reference, RevisionToken Token) Exact(ContentBackend backend, string storeId, Guid itemId, string locale, int number, bool needsRevision, out string refusal)
        {
            refusal = LegacyTargetUnreadRefusal;
            if (itemId == Guid.Empty || string.IsNullOrWhiteSpace(locale) || number <= 0)
            {
                return (null, null);
            }

            try
            {
                // The number is a 1-based persisted-draft position, so 3 means the third persisted
                // version; the backend turns it into its own selector.
                var selector = backend.Editable.SelectorForPersistedVersion(number);
                var reference = new ContentRef(storeId, itemId, locale, selector);
                // A reverse that puts rows back needs no fence, so the reference is handed back
                // without reading versions at all.
                if (!needsRevision)
                {
                    refusal = null;
                    return (reference, null);
                }

                var versions = backend.Browse.VersionsOf(reference, locale);
                // The revision must come from the entry whose selector matches exactly. A version
                // that is not in the list is refused rather than fenced on a neighbouring one.
                var revision = versions?.FirstOrDefault(candidate => candidate.Selector.Equals(selector))?.Revision;
                if (revision == null)
                {
                    return (null, null);
                }

                refusal = null;
                return (reference, revision);
            }
            catch (Exception)
            {
                return (null, null);
            }
        }
    }
}
