using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Ixrovik.Operations;

/// <summary>The live write bar of the editor's whole-backend operations. Every primitive resolves
/// the backend the exact store names, fails closed without the capability the operation needs,
/// states the change its receipt must confirm, and refuses any answer short of success.</summary>
internal static class EditorContractMutations
{
    /// <summary>The backend the exact store names, failing closed when the registry serves no mutation face.</summary>
    internal static Content.Contracts.ContentBackend BackendFor(Content.Contracts.IContentStores? stores,
        string storeId, string purpose)
    {
        // A blank store id names no backend, so fail before asking the registry.
        if (String.IsNullOrWhiteSpace(storeId))
        {
            throw new Content.ContentWriteUnavailableException("No exact store names the " + purpose
                + "; nothing was written.");
        }
        Content.Contracts.ContentBackend? backend;
        try
        {
            // A throwing registry and an absent one both end in the same refusal below.
            backend = stores?.Resolve(storeId);
        }
        catch (Exception)
        {
            backend = null;
        }
        if (backend is null)
        {
            throw new Content.ContentWriteUnavailableException("No contract backend serves " + storeId
                + "; the " + purpose + " was not written.");
        }
        if (backend.Mutations is null)
        {
            throw new Content.ContentWriteUnavailableException("The store " + storeId
                + " publishes no mutation face; the " + purpose + " was not written.");
        }
        return backend;
    }

    /// <summary>The exact coordinate a location names with the persisted version, or null when
    /// the version cannot be named or a moving coordinate resolves to no exact one of the same item:
    /// a write that must land targets what was read, so an unnameable coordinate writes nothing
    /// rather than guessing.</summary>
    internal static Content.Contracts.ContentRef? ExactCoordinate(Content.Contracts.ContentBackend backend,
        string storeId, Guid itemId, string locale, int version)
    {
        // Empty locale or item id can't name a coordinate, so no exact reference exists.
        if (String.IsNullOrWhiteSpace(locale) || itemId == Guid.Empty)
        {
            return null;
        }
        Content.Contracts.VersionSelector selector;
        try
        {
            // A version the editable face can't select ends in null rather than an exception, so
            // callers choose how to refuse.
            selector = backend.Editable.SelectorForPersistedVersion(version);
        }
        catch (Exception)
        {
            return null;
        }
        var exact = new Content.Contracts.ContentRef(storeId, itemId, locale, selector);
        // A coordinate already pinned to one version needs no lookup.
        if (!exact.IsMoving)
        {
            return exact;
        }
        var description = backend.Browse?.Describe(exact);
        var resolved = description?.Reference;
        // A moving selector is accepted only when the store resolves it to a pinned version of the
        // same item in the same store; otherwise writing would target something other than what
        // was read.
        return resolved is not null && !resolved.IsMoving && resolved.ItemId == itemId
            && String.Equals(resolved.StoreId, storeId, StringComparison.Ordinal)
            ? resolved
            : null;
    }

    /// <summary>Creates an item from the store's issued type operand under a parent the store
    /// serves, returning the item it created. With a requested identity supplied, the backend must
    /// declare that it establishes that identity, and an answer carrying a different identity is
    /// refused.</summary>
    internal static Content.Contracts.ContentRef Create(Content.Contracts.ContentBackend backend,
        Content.Contracts.ContentRef parent, Guid nativeTypeId, string name,
        Guid? requestedItemId, string purpose)
    {
        if (parent is null || parent.IsMoving)
        {
            throw new Content.ContentWriteUnavailableException("The " + purpose
                + " names no exact parent; nothing was written.");
        }
        // An empty requested identity counts as none, so Guid.Empty never reaches the store as a
        // wish.
        requestedItemId = requestedItemId is Guid ncj && ncj == Guid.Empty ? null : requestedItemId;
        // Refuse before any write when the store can't honour the identity, rather than let it
        // assign another.
        if (requestedItemId is not null && !Content.Contracts.MutationOperations.HonoursRequestedIdentity(
            backend.Capabilities, Content.Contracts.ContentOperation.Create))
        {
            throw new Content.ContentWriteUnavailableException("The store " + parent.StoreId
                + " does not declare creation under a requested identity; the " + purpose
                + " was not written.");
        }
        var typeKey = TypeKey(backend, parent.StoreId, nativeTypeId);
        if (typeKey is null)
        {
            throw new Content.ContentWriteUnavailableException("The store " + parent.StoreId
                + " issues no type for the " + purpose + "; nothing was written.");
        }
        return CreateByKey(backend, parent, typeKey, name, requestedItemId, purpose);
    }

    /// <summary>As <see cref="Create"/>, under the store's issued type operand directly, for the
    /// callers that already hold the operand.</summary>
    internal static Content.Contracts.ContentRef CreateByKey(Content.Contracts.ContentBackend backend,
        Content.Contracts.ContentRef parent, string typeKey, string name, Guid? requestedItemId, string purpose)
    {
        if (parent is null || parent.IsMoving)
        {
            throw new Content.ContentWriteUnavailableException("The " + purpose
                + " names no exact parent; nothing was written.");
        }
        if (String.IsNullOrWhiteSpace(typeKey))
        {
            throw new Content.ContentWriteUnavailableException("The " + purpose
                + " names no type; nothing was written.");
        }
        requestedItemId = requestedItemId is Guid ncj && ncj == Guid.Empty ? null : requestedItemId;
        if (requestedItemId is not null && !Content.Contracts.MutationOperations.HonoursRequestedIdentity(
            backend.Capabilities, Content.Contracts.ContentOperation.Create))
        {
            throw new Content.ContentWriteUnavailableException("The store " + parent.StoreId
                + " does not declare creation under a requested identity; the " + purpose
                + " was not written.");
        }
        // A Conflict answer falls to the default branch here and is reported as unconfirmed, not
        // as a revision conflict as in Confirmed.
        var outcome = backend.Mutations!.CreateAsync(new Content.Contracts.ContentCreation(
            parent, typeKey, name, requestedItemId: requestedItemId)).ConfigureAwait(false).GetAwaiter().GetResult();
        switch (outcome)
        {
            case Content.Contracts.MutationOutcome.Succeeded created:
                // The first touched reference is taken as the created item; an empty receipt
                // counts as unconfirmed.
                var made = created.Receipt.Touched.Count > 0 ? created.Receipt.Touched[0] : null;
                // Success alone isn't enough: the made item must be exact, in the parent's store,
                // and carry any requested identity.
                if (made is null || made.IsMoving
                    || !String.Equals(made.StoreId, parent.StoreId, StringComparison.Ordinal)
                    || (requestedItemId is Guid requested && made.ItemId != requested))
                {
                    throw new Content.ContentWriteException("The store could not confirm the " + purpose
                        + " it created. Inspect the result before retrying.");
                }
                return made;
            // NotPermitted comes first so it becomes a read-only error; any other rejection kind
            // falls to the next case.
            case Content.Contracts.MutationOutcome.Rejected rejected
                when rejected.Kind == Content.Contracts.MutationOutcome.RejectionKind.Authorization:
                throw new Content.ContentReadOnlyException("The store refused the " + purpose
                    + ": " + rejected.Message);
            case Content.Contracts.MutationOutcome.Rejected rejected:
                throw new Content.ContentWriteException("The store refused the " + purpose
                    + " (" + rejected.Kind + "): " + rejected.Message);
            // The create may have landed, so the message asks for inspection instead of a blind
            // retry.
            case Content.Contracts.MutationOutcome.Uncertain uncertain:
                throw new Content.ContentWriteException("The store could not confirm the " + purpose
                    + " (Uncertain: " + uncertain.Probe + "). Inspect the result before retrying.");
            default:
                throw new Content.ContentWriteException("The store could not confirm the " + purpose
                    + " (" + (outcome?.GetType().Name ?? "no answer") + "). Inspect the result before retrying.");
        }
    }

    /// <summary>Expands the store's branch operand under a parent the store serves, returning the
    /// root the expansion created. With a requested identity the backend must declare that it
    /// establishes the supplied identity and the hierarchy is created under that root.</summary>
    internal static Content.Contracts.ContentRef CreateFromBranch(Content.Contracts.ContentBackend backend,
        Content.Contracts.ContentRef parent, Guid nativeBranchId, string name, Guid? requestedItemId, string purpose)
    {
        if (parent is null || parent.IsMoving)
        {
            throw new Content.ContentWriteUnavailableException("The " + purpose
                + " names no exact parent; nothing was written.");
        }
        // As in CreateByKey, an empty requested identity counts as none before the capability
        // check.
        requestedItemId = requestedItemId is Guid ncj && ncj == Guid.Empty ? null : requestedItemId;
        if (requestedItemId is not null && !Content.Contracts.MutationOperations.HonoursRequestedIdentity(
            backend.Capabilities, Content.Contracts.ContentOperation.CreateFromBranch))
        {
            throw new Content.ContentWriteUnavailableException("The store " + parent.StoreId
                + " does not declare a branch expansion under a requested identity; the " + purpose
                + " was not written.");
        }
        // Branch ids go through the same type-key lookup as item types.
        var branchKey = TypeKey(backend, parent.StoreId, nativeBranchId);
        if (branchKey is null)
        {
            throw new Content.ContentWriteUnavailableException("The store " + parent.StoreId
                + " issues no branch for the " + purpose + "; nothing was written.");
        }
        var outcome = backend.Mutations!.CreateFromBranchAsync(new Content.Contracts.ContentBranchCreation(
            parent, branchKey, name, requestedItemId)).ConfigureAwait(false).GetAwaiter().GetResult();
        return Made(outcome, parent.StoreId, requestedItemId, purpose);
    }

    /// <summary>Names the revision the target must carry for a change: the editing view's revision
    /// when the subject may edit it, otherwise the revision the version summary carries when the
    /// store cannot load it for editing. An exact coordinate the store can neither edit nor
    /// summarise names no revision, so nothing is written.</summary>
    internal static (Content.Contracts.ContentRef Reference, Content.Contracts.RevisionToken Revision) ChangeExpectation(
        Content.Contracts.ContentBackend backend, string storeId, Guid itemId, string locale, int version, string purpose)
    {
        var exact = ExactCoordinate(backend, storeId, itemId, locale, version)
            ?? throw new Content.ContentWriteUnavailableException("The store " + storeId
                + " serves no exact version of the " + purpose + "; nothing was written.");
        Content.Contracts.EditingView? view;
        try
        {
            // Loading for editing both checks the subject may edit and yields the revision to
            // expect.
            view = backend.Editable.LoadForEditingAsync(exact).ConfigureAwait(false).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is Content.ContentWriteException or NotSupportedException)
        {
            // The summary matching the exact version selector supplies the committed revision when
            // editing can't be loaded.
            var summary = backend.Browse?.VersionsOf(exact, exact.Locale)
                ?.FirstOrDefault(candidate => candidate.Selector.Equals(exact.Version));
            var committed = summary?.Revision
                ?? throw new Content.ContentWriteUnavailableException("The store " + storeId
                    + " answers no revision for the " + purpose + ", so nothing was written.");
            return (exact, committed);
        }
        // A loaded view with no revision or a moving reference means the subject can't edit this
        // version.
        if (view is null || view.Revision is null || view.Reference.IsMoving)
        {
            throw new Content.ContentReadOnlyException("The " + purpose
                + " is not editable for the acting subject; nothing was written.");
        }
        return (view.Reference, view.Revision);
    }

    /// <summary>Removes the exact coordinate, trashing or permanently removing per the request.</summary>
    internal static void Delete(Content.Contracts.ContentBackend backend, Content.Contracts.ContentRef target,
        Content.Contracts.RevisionToken expected, bool permanent, string purpose)
    {
        _ = Confirmed(
            backend.Mutations!.DeleteAsync(new Content.Contracts.ContentDeletion(target, expected, permanent)).ConfigureAwait(false).GetAwaiter().GetResult(),
            purpose);
    }

    /// <summary>Gives the exact coordinate a new name. Returns the item's coordinate as the store
    /// keeps it after the rename.</summary>
    internal static Content.Contracts.ContentRef Rename(Content.Contracts.ContentBackend backend,
        Content.Contracts.ContentRef target, Content.Contracts.RevisionToken expected, string newName, string purpose)
    {
        var receipt = Confirmed(
            backend.Mutations!.RenameAsync(new Content.Contracts.ContentRename(target, expected, newName)).ConfigureAwait(false).GetAwaiter().GetResult(),
            purpose).Receipt;
        // Without a touched reference the old coordinate is returned as it stands.
        return receipt.Touched.FirstOrDefault() ?? target;
    }

    /// <summary>Duplicates the exact source and its descendants under the parent the store serves,
    /// requesting the identities the old-to-new map names and recording in it the copies the store
    /// made, when the store declares such a copy. Returns the new root copy.</summary>
    internal static Content.Contracts.ContentRef CopyWithIdentities(Content.Contracts.ContentBackend backend,
        Content.Contracts.ContentRef source, Content.Contracts.ContentRef parent, string name,
        IDictionary<string, string>? idMap, string purpose)
    {
        // Both ends must be exact so the copy reads and lands where the caller looked.
        if (source is null || source.IsMoving || parent is null || parent.IsMoving)
        {
            throw new Content.ContentWriteUnavailableException("The " + purpose
                + " names no exact source or parent; nothing was copied.");
        }
        // Both capabilities are required: a plain copy that ignored the requested identities would
        // break the map.
        if (!backend.Capabilities.Supports(Content.Contracts.ContentOperation.Copy)
            || !backend.Capabilities.Supports(Content.Contracts.ContentOperation.CopyWithIdentity))
        {
            throw new Content.ContentWriteUnavailableException("The store " + parent.StoreId
                + " does not declare a copy under requested identities; the " + purpose + " was not copied.");
        }
        var mappedSources = new Dictionary<Guid, Guid>();
        var createdIdentities = new HashSet<Guid>();
        // A null map still copies, with no requested identities.
        foreach (var entry in idMap ?? new Dictionary<string, string>())
        {
            // Entries that don't parse, use empty ids, map to themselves, repeat an old id or
            // reuse a new id are dropped silently; for example a second entry aiming at an already
            // claimed new id is skipped.
            if (Guid.TryParse(entry.Key, out var oldId) && Guid.TryParse(entry.Value, out var newId)
                && oldId != Guid.Empty && newId != Guid.Empty && oldId != newId
                && !mappedSources.ContainsKey(oldId) && createdIdentities.Add(newId))
            {
                mappedSources[oldId] = newId;
            }
        }
        var outcome = Confirmed(backend.Mutations!.CopyAsync(new Content.Contracts.ContentCopy(
            source, parent, name, includeDescendants: true,
            requestedIdentities: mappedSources)).ConfigureAwait(false).GetAwaiter().GetResult(), purpose);
        var made = outcome.Receipt.Touched.Count > 0 ? outcome.Receipt.Touched[0] : null;
        if (made is null || made.IsMoving
            || !String.Equals(made.StoreId, parent.StoreId, StringComparison.Ordinal)
            || (mappedSources.TryGetValue(source.ItemId, out var rootIdentity) && made.ItemId != rootIdentity))
        {
            throw new Content.ContentWriteException("The store could not confirm the " + purpose
                + " it copied. Inspect the result before retrying.");
        }
        // Copies the store made are recorded back into the caller's map as strings.
        if (idMap is not null)
        {
            foreach (var copy in backend.Mutations!.CopiesMadeBy(outcome.Receipt))
            {
                var key = copy.SourceItemId.ToString();
                // Existing entries win, so requested mappings are never overwritten by what the
                // store reports.
                if (!idMap.ContainsKey(key))
                {
                    idMap[key] = copy.Copy.ItemId.ToString();
                }
            }
        }
        return made;
    }

    /// <summary>Moves the item to another parent while giving it a new name.</summary>
    internal static Content.Contracts.ContentRef MoveWithNewName(Content.Contracts.ContentBackend backend,
        Content.Contracts.ContentRef target, Content.Contracts.RevisionToken expected, Content.Contracts.ContentRef newParent,
        string newName, string purpose)
    {
        if (newParent is null || newParent.IsMoving)
        {
            throw new Content.ContentWriteUnavailableException("The " + purpose
                + " names no exact destination; nothing was moved.");
        }
        // Checked before the write so a store that can only move unchanged names refuses instead
        // of dropping the new name.
        if (!backend.Capabilities.Supports(Content.Contracts.ContentOperation.MoveWithNewName))
        {
            throw new Content.ContentWriteUnavailableException("The store " + target.StoreId
                + " does not declare a move that gives the item a new name; the " + purpose
                + " was not moved.");
        }
        var receipt = Confirmed(
            backend.Mutations!.MoveAsync(new Content.Contracts.ContentMove(target, expected, newParent, newName))
                .ConfigureAwait(false).GetAwaiter().GetResult(),
            purpose).Receipt;
        // Falls back to the pre-move coordinate when the receipt names none, which no longer
        // reflects the new parent.
        return receipt.Touched.FirstOrDefault() ?? target;
    }

    /// <summary>A made item the store confirms in the given store and, when one was requested,
    /// under the requested identity.</summary>
    private static Content.Contracts.ContentRef Made(Content.Contracts.MutationOutcome outcome, string storeId,
        Guid? identity, string purpose)
    {
        var confirmed = Confirmed(outcome, purpose);
        var made = confirmed.Receipt.Touched.Count > 0 ? confirmed.Receipt.Touched[0] : null;
        if (made is null || made.IsMoving
            || !String.Equals(made.StoreId, storeId, StringComparison.Ordinal)
            || (identity is Guid requested && made.ItemId != requested))
        {
            throw new Content.ContentWriteException("The store could not confirm the " + purpose
                + " it created. Inspect the result before retrying.");
        }
        return made;
    }

    /// <summary>The succeeded outcome the store confirmed, failing closed on every other answer.</summary>
    internal static Content.Contracts.MutationOutcome.Succeeded Confirmed(Content.Contracts.MutationOutcome outcome, string purpose)
    {
        switch (outcome)
        {
            case Content.Contracts.MutationOutcome.Succeeded succeeded:
                return succeeded;
            // A revision mismatch gets its own exception so callers can reload and retry against
            // the current revision.
            case Content.Contracts.MutationOutcome.Conflict:
                throw new Content.ContentRevisionConflictException();
            case Content.Contracts.MutationOutcome.Rejected rejected
                when rejected.Kind == Content.Contracts.MutationOutcome.RejectionKind.Authorization:
                throw new Content.ContentReadOnlyException("The store refused the " + purpose
                    + ": " + rejected.Message);
            case Content.Contracts.MutationOutcome.Rejected rejected:
                throw new Content.ContentWriteException("The store refused the " + purpose
                    + " (" + rejected.Kind + "): " + rejected.Message);
            case Content.Contracts.MutationOutcome.Uncertain uncertain:
                throw new Content.ContentWriteException("The store could not confirm the " + purpose
                    + " (Uncertain: " + uncertain.Probe + "). Inspect the result before retrying.");
            // Unknown outcome types and a null answer both fail closed.
            default:
                throw new Content.ContentWriteException("The store could not confirm the " + purpose
                    + " (" + (outcome?.GetType().Name ?? "no answer") + "). Inspect the result before retrying.");
        }
    }

    /// <summary>The store's own type key for a native type identifier, or null when the operand
    /// issues none. The exact store names the type; the editor keeps the identifier as given and
    /// never reinterprets it.</summary>
    private static string? TypeKey(Content.Contracts.ContentBackend backend, string storeId, Guid nativeId)
    {
        // An empty id or a backend without a type face issues no key.
        if (nativeId == Guid.Empty || backend.Types is null)
        {
            return null;
        }
        try
        {
            var key = backend.Types.TypeKeyOf(storeId, nativeId);
            // A blank key is treated like none, so a type key is never empty.
            return String.IsNullOrWhiteSpace(key) ? null : key;
        }
        catch (Exception)
        {
            return null;
        }
    }

}
