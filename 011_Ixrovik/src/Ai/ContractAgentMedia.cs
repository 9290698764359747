using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Ixrovik.Agents;
using Ixrovik.CaptureSidecar;
using Ixrovik.Content.Contracts;
using Ixrovik.Security;
using Ixrovik.UrlProviders;

namespace Ixrovik.Ai;

/// <summary>
/// The ONE door for what a store says about a MEDIA item (its bytes, their facts, upload), where the owning store serves the
/// well-known <see cref="IContentMedia"/> face. It publishes nothing of its own and keeps NO parallel auth path: there is no state-backed branch and no
/// adapter between two models — where the face serves the item the store answers, and where it does not the caller learns the store owns no such face. Reading and uploading stay two separately granted acts.
/// </summary>
public static class ContractAgentMedia
{
    /// <summary>The <see cref="IContentMedia"/> face of the named store, or <c>null</c> when that store serves no such face.</summary>
    public static IContentMedia FaceOf(string storeId) =>
        Backend(storeId)?.Media;

    /// <summary>True when a store serving the well-known media face is identifiable — every published media act needs one.</summary>
    public static bool StorePublishesMedia(string storeId) =>
        FaceOf(storeId) is not null;

    /// <summary>
    /// How the store governing the named tree shapes the folders of the tree it keeps its media in — nothing at all when that store keeps no media tree, serves no declared Contract capability set of its own or names no tree, so its publishing acts refuse the act whole rather than naming a tree back.
    /// </summary>
    public static MediaPlacement PlacementOf(string storeId)
    {
        // A blank or whitespace store id names no store, so no capability lookup is attempted.
        if (string.IsNullOrWhiteSpace(storeId))
            return MediaPlacement.None;
        try
        {
            // Reading media roots is the gate: a store that cannot name its media tree gets None
            // even if it could create folders.
            var capabilities = ContractAgentReads.Stores?.CapabilitiesOf(storeId);
            if (capabilities is null || !capabilities.Supports(ContentOperation.ReadMediaRoots))
                return MediaPlacement.None;
            // Shaped when the store can also create media folders; Flattened when it keeps media
            // but cannot make folders, which is the case FolderRefusal words for the caller.
            return capabilities.Supports(ContentOperation.MediaFolders) ? MediaPlacement.Folder : MediaPlacement.Store;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure reading capabilities reads as None, so publishing acts refuse whole;
            // cancellation still propagates.
            return MediaPlacement.None;
        }
    }

    /// <summary>The named text for an act whose named store keeps its media without folders, so the caller learns the folder may stay out rather than be refused it.</summary>
    public static string FolderRefusal(string storeId, string argumentName) =>
        $"The store '{storeId}' keeps its media without folders: leave {argumentName} out, and the store places the new medium itself.";

    /// <summary>
    /// The contract reference the named store files the named media folder under, or <c>null</c> when either carries nothing — one named identifier, so the folder the act places under and the store answering the act are the same value by construction rather than the store's identity being asked for again.
    /// </summary>
    public static ContentRef FolderReference(string storeId, Guid folderId, string locale)
    {
        // All three parts must be present; a missing store, an empty folder id or a blank locale
        // yields null rather than a partial reference.
        if (string.IsNullOrWhiteSpace(storeId) || folderId == Guid.Empty || string.IsNullOrWhiteSpace(locale))
            return null;
        // The folder reference carries the same store id the act runs against, always at the
        // current version.
        return new ContentRef(storeId, folderId, locale, VersionSelector.Current);
    }

    /// <summary>
    /// Uploads the medium through the store's media face. <c>null</c> when the named store serves no such face — one home across every store.
    /// </summary>
    public static Task<MutationOutcome> UploadAsync(ContentMediaUpload request, CancellationToken cancellationToken = default)
    {
        if (request is null)
            throw new ArgumentNullException(nameof(request));
        var face = FaceOf(request.StoreId);
        // A null outcome here is what RequireFacts turns into the "serves no media face" refusal.
        if (face is null)
            return Task.FromResult<MutationOutcome>(null);
        return Upload(face, request, cancellationToken);
    }

    /// <summary>
    /// Kept as a separate async method so the argument and face checks above run synchronously and
    /// throw before any task exists.
    /// </summary>
    private static async Task<MutationOutcome> Upload(IContentMedia face, ContentMediaUpload request, CancellationToken cancellationToken) =>
        await face.UploadAsync(request, cancellationToken).ConfigureAwait(false);

    /// <summary>Reads the created media's facts from a confirmed <see cref="MutationOutcome.Succeeded"/> receipt.</summary>
    public static ContentMediaFacts RequireFacts(MutationOutcome outcome) =>
        outcome switch
        {
            MutationOutcome.Succeeded succeeded => succeeded.Receipt.Media
                                                   ?? throw new InvalidOperationException("The store confirmed the upload but issued no media facts."),
            MutationOutcome.Rejected rejected => throw new InvalidOperationException("The store refused the upload: " + rejected.Message),
            MutationOutcome.Partial partial => throw new InvalidOperationException(
                "The upload stopped part way: " + string.Join("; ", partial.Remaining.Select(step => step.Description)) + " did not complete."),
            MutationOutcome.Uncertain uncertain => throw new InvalidOperationException($"The store could not confirm the upload (probe {uncertain.Probe})."),
            MutationOutcome.Conflict => throw new InvalidOperationException("The store answered that the upload target changed while it was written; nothing was uploaded."),
            null => throw new InvalidOperationException("The target store serves no media face; it takes no upload."),
            _ => throw new InvalidOperationException("The store answered the upload with " + outcome.GetType().Name + ".")
        };

    /// <summary>Reads the media's bytes through the store's media face; <c>null</c> when the store serves no such face.</summary>
    public static ContentMediaBinary OpenBinary(AgentItemRow row)
    {
        if (row is null)
            return null;
        IContentMedia face = FaceOf(row.StoreId);
        if (face is null)
            return null;
        try
        {
            // Any failure opening the binary, cancellation included, reads as no binary.
            return face.OpenBinary(row.Stub.Reference);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Reads a binary's bytes in full; <c>null</c> for a null binary.</summary>
    public static byte[] ReadAll(ContentMediaBinary binary)
    {
        if (binary is null)
            return null;
        using Stream stream = binary.Open();
        // A binary whose Open yields no stream reads as null, the same as no binary.
        if (stream is null)
            return null;
        using var memory = new MemoryStream();
        // Copies the whole stream into memory, so the size of the medium bounds the memory used.
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>
    /// The serving extension of a media row — normalised to lower case without a leading dot, or <c>null</c> when unknown. The binary's serving name answers first (its facts may not say it), then the store's facts.
    /// </summary>
    public static string ExtensionOf(AgentItemRow row, ContentMediaBinary binary = null)
    {
        if (row is null)
            return null;
        // The binary's file name answers first; an empty extension from it falls through to the
        // store's facts.
        string fromFileName = binary?.FileName is null ? null : Path.GetExtension(binary.FileName);
        string raw = string.IsNullOrEmpty(fromFileName) ? FactsOf(row)?.Extension : fromFileName;
        raw ??= string.Empty;
        // Example: " .JPG " becomes "jpg"; an all-blank or dot-only value becomes null.
        string normalized = raw.Trim().TrimStart('.').ToLowerInvariant();
        return normalized.Length == 0 ? null : normalized;
    }

    /// <summary>The media's descriptive facts through the store's media face; <c>null</c> when there is no such face.</summary>
    public static ContentMediaFacts FactsOf(AgentItemRow row)
    {
        if (row is null)
            return null;
        try
        {
            return FaceOf(row.StoreId)?.FactsOf(row.Stub.Reference);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// The store's transient preview/serving address for the media under the named options, through its media face. Every face names the store's own serving method ("by address") — whether or not a frontend route ("by URL") exists. <c>null</c> when there is no such face.
    /// </summary>
    public static string PreviewAddressOf(AgentItemRow row, ContentMediaPreviewOptions options)
    {
        // Missing options are a caller error and throw, while a missing row only answers null.
        if (options is null)
            throw new ArgumentNullException(nameof(options));
        if (row is null)
            return null;
        try
        {
            return FaceOf(row.StoreId)?.PreviewAddressOf(row.Stub.Reference, options);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>Whether the owning store agrees that the row is of the well-known type — false for a row naming no type, for a store without a type face, and on any read failure.</summary>
    public static bool IsOfWellKnownType(AgentItemRow row, ContentWellKnownType wellKnown) =>
        row is not null && IsOfWellKnownType(row.StoreId, row.TypeKey, wellKnown);

    /// <summary>Whether the named store agrees that the named type is of the well-known type — false for an unnamed type, for a store without a type face, and on any read failure.</summary>
    public static bool IsOfWellKnownType(string storeId, string typeKey, ContentWellKnownType wellKnown)
    {
        // An unnamed type never matches, so no store is consulted.
        if (string.IsNullOrEmpty(typeKey))
            return false;
        IContentTypes types = Backend(storeId)?.Types;
        if (types is null)
            return false;
        try
        {
            // Any read failure, cancellation included, is reported as "not of the type".
            return types.IsOfWellKnownType(storeId, typeKey, wellKnown);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The store's published name proposal for the sanitised requested name, in the sole publishing language. System normalisation stays outside the contract. The identity of
    /// the name DOMAIN is the proposing store's concern — this act presupposes a store-local domain with no ownership lookup of any kind.
    /// </summary>
    public static string ProposeName(string storeId, string requestedName)
    {
        IContentMutations mutations = Backend(storeId)?.Mutations;
        // Without a mutations face the requested name comes back unchanged, with null read as
        // empty.
        if (mutations is null)
            return requestedName ?? string.Empty;
        try
        {
            // A null proposal from the store reads as an empty name, not the requested one.
            return mutations.ProposeName(requestedName) ?? string.Empty;
        }
        catch (Exception)
        {
            // A failing proposal falls back to the requested name, the same as having no face.
            return requestedName ?? string.Empty;
        }
    }

    /// <summary>
    /// The one field of the edited version of the item under the identifier the caller names — the value as the store's native read yields it (a media field's lossless reference string among
    /// them the media branch decodes), or <c>null</c> when the store has neither the field nor the version. Only the media branch consumes these values, so an Item-kinded store serving no such branch asks nothing here.
    /// </summary>
    public static FieldValue NativeFieldById(string storeId, Guid itemId, string locale, int version, Guid fieldId)
    {
        // A negative version or any empty identifier answers null before a backend is sought.
        if (fieldId == Guid.Empty || string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty || string.IsNullOrWhiteSpace(locale) || version < 0)
            return null;
        ContentBackend backend = Backend(storeId);
        IContentBrowse browse = backend?.Browse;
        // No own backend, or no own browse, serves no field.
        if (backend is null || browse is null)
            return null;
        try
        {
            // The persisted version number is turned into the store's own selector, so the read
            // targets that exact version rather than the current one.
            var reference = new ContentRef(storeId, itemId, locale, backend.Editable.SelectorForPersistedVersion(version));
            // Fields are listed without inheritance and in definition order, and only the one with
            // the matching id is kept; no match answers null.
            return browse.FieldsOf(reference, new ContentFieldListing(ContentFieldInheritance.OwnValuesOnly, ContentFieldOrder.AsStoreEnumerates, true))
                       ?.FirstOrDefault(field => field.FieldId == fieldId);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The type key of the named field, read only. <c>null</c> when the store has no such field (the kind then falls through
    /// to the item's own render form default), there is no store at all, or the read fails.
    /// </summary>
    public static string FieldTypeKeyOf(string storeId, Guid itemId, string locale, Guid fieldId)
    {
        if (fieldId == Guid.Empty)
            return null;
        try
        {
            // Any missing link in the chain, no type or no such field, answers null.
            return ContractAgentReads.TypeOf(storeId, itemId, locale)?.Field(fieldId)?.TypeKey;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static ContentBackend Backend(string storeId) =>
        ContractAgentReads.ReadBackend(storeId);
}
