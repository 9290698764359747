/*
 * Prepares and sends thumbnail and type-defaults changes to a content backend. Prepare and
 * PrepareTypeHeldThumbnail capture the backend, exact target and expected revision in a Prepared.
 * SetThumbnail and LinkTypeDefaults send that revision with the change, block on the async call,
 * and let Confirmed throw on any non-success answer. Prepare throws when a write is impossible,
 * while PrepareTypeHeldThumbnail returns null.
 */
using System;

namespace Ixrovik.Operations;

internal static class EditorContractBookkeeping
{
    /// <summary>
    /// Holds the revision read at preparation, so a Conflict answer at send time surfaces through
    /// Confirmed as ContentRevisionConflictException.
    /// </summary>
    internal sealed class Prepared
    {
        internal Prepared(Content.Contracts.ContentBackend backend,
            Content.Contracts.ContentRef target,
            Content.Contracts.RevisionToken expected)
        {
            Backend = backend;
            Target = target;
            Expected = expected;
        }

        internal Content.Contracts.ContentBackend Backend { get; }

        internal Content.Contracts.ContentRef Target { get; }

        internal Content.Contracts.RevisionToken Expected { get; }
    }

    internal static Prepared Prepare(Content.Contracts.IContentStores stores, string storeId,
        Guid itemId, string locale, int version,
        Content.Contracts.ContentOperation operation, string purpose)
    {
        var backend = EditorContractMutations.BackendFor(stores, storeId, purpose);
        // The capability check runs before ChangeExpectation loads the item, so an unsupported
        // operation fails first.
        if (!backend.Capabilities.Supports(operation))
        {
            throw new Content.ContentWriteUnavailableException("The content store " + storeId + " does not declare "
                + operation + ", so it keeps no " + purpose + "; nothing was written.");
        }
        var (target, expected) = EditorContractMutations.ChangeExpectation(backend, storeId, itemId, locale, version, purpose);
        return new Prepared(backend, target, expected);
    }

    internal static Prepared? PrepareTypeHeldThumbnail(Content.Contracts.IContentStores? stores,
        string? storeId, Guid typeItemId, string? locale)
    {
        // Unlike Prepare, a blank store id or locale or an empty item id yields null instead of
        // throwing.
        if (String.IsNullOrWhiteSpace(storeId)
            || typeItemId == Guid.Empty
            || String.IsNullOrWhiteSpace(locale))
        {
            return null;
        }
        Content.Contracts.ContentBackend? backend;
        try
        {
            backend = stores?.Resolve(storeId);
        }
        catch (Exception)
        {
            backend = null;
        }
        // Mutations is checked here because SetThumbnail dereferences it with the null-forgiving
        // operator.
        if (backend?.Mutations is null
            || backend.Browse is null
            || !backend.Capabilities.Supports(Content.Contracts.ContentOperation.LinkTypeDefaults))
        {
            return null;
        }
        // Version 0 is passed on; a moving coordinate is accepted only if it resolves to an exact
        // one of the same item.
        var target = EditorContractMutations.ExactCoordinate(backend, storeId!, typeItemId, locale!, version: 0);
        if (target is null)
        {
            return null;
        }
        Content.Contracts.ContentPresentation? presentation;
        try
        {
            presentation = backend.Browse.PresentationOf(target);
        }
        catch (Exception)
        {
            return null;
        }
        // The thumbnail's own revision, not the item's, becomes the expected revision; no such
        // revision yields null.
        if (presentation?.ThumbnailRevision is not { } expected)
        {
            return null;
        }
        return new Prepared(backend, target, expected);
    }

    internal static void SetThumbnail(Prepared prepared, Content.Contracts.ContentRef? medium,
        string? alternateText, string purpose)
    {
        if (prepared is null)
        {
            throw new ArgumentNullException(nameof(prepared));
        }
        // Blocks synchronously on the async call; the receipt is discarded once Confirmed accepts
        // success.
        _ = EditorContractMutations.Confirmed(
            prepared.Backend.Mutations!.SetThumbnailAsync(new Content.Contracts.ContentThumbnailChange(
                prepared.Target, prepared.Expected, medium, alternateText)).ConfigureAwait(false).GetAwaiter().GetResult(),
            purpose);
    }

    internal static void LinkTypeDefaults(Prepared prepared, Guid holderItemId, string purpose)
    {
        if (prepared is null)
        {
            throw new ArgumentNullException(nameof(prepared));
        }
        // Same pattern as SetThumbnail, sending the holder item id with the prepared target and
        // revision.
        _ = EditorContractMutations.Confirmed(
            prepared.Backend.Mutations!.LinkTypeDefaultsAsync(new Content.Contracts.ContentTypeDefaultsLink(
                prepared.Target, prepared.Expected, holderItemId)).ConfigureAwait(false).GetAwaiter().GetResult(),
            purpose);
    }
}
