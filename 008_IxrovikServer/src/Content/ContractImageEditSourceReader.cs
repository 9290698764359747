/*
 * Gathers the source image bytes for an AI image edit, reading only from the one store the request
 * names, and picks a folder for the result. ReadAsync fills one list in a fixed order: uploaded
 * agent documents, then media item ids, then, only when nothing has loaded yet, a primary item or
 * one of its image fields. An optional field-context hint sets which item and field the result is
 * for. Every refusal comes back as an ImageEditSources with Error set rather than as an exception.
 * GetTargetFolderAsync is independent of ReadAsync and shares only the _reads wrapper, which is
 * built once from the stores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Editor;
using Ixrovik.Extensions.Media;
using Ixrovik.Services;
using Ixrovik.Utils;

namespace Ixrovik.Server.Content;

// The image-edit source selection run against a store's provider: an AI image run that must
// never cross into another store. It supplies the editor's IImageEditSourceReader, reading
// items, fields and media bytes through the store contracts.
internal sealed class ContractImageEditSourceReader : IImageEditSourceReader
{
    /// <summary>
    /// Every item, field, parent and byte lookup goes through this wrapper, and each call passes
    /// the store id explicitly.
    /// </summary>
    private readonly ContractImageReads _reads;
    private readonly Ixrovik.Ai.Functions.ISchemaRestrictionGuard _schemaRestrictionGuard;
    private readonly ITraceLog _traceLog;
    /// <summary>
    /// Optional; when it is null, any DocumentIds on the request are ignored without an error.
    /// </summary>
    private readonly IAgentDocumentRepository _agentDocumentRepository;

    public ContractImageEditSourceReader(
        IContentStores stores,
        Ixrovik.Ai.Functions.ISchemaRestrictionGuard schemaRestrictionGuard,
        ITraceLog traceLog,
        IAgentDocumentRepository agentDocumentRepository = null)
    {
        _reads = new ContractImageReads(stores);
        _schemaRestrictionGuard = schemaRestrictionGuard ?? throw new ArgumentNullException(nameof(schemaRestrictionGuard));
        _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
        _agentDocumentRepository = agentDocumentRepository;
    }

    public async Task<ImageEditSources> ReadAsync(ImageEditSourceRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The id must match its trimmed form exactly, so a padded id such as " main " is refused
        // rather than trimmed.
        if (string.IsNullOrWhiteSpace(request.StoreId) || request.StoreId != request.StoreId.Trim())
        {
            return new ImageEditSources { Error = "An exact store is required." };
        }

        // A context item requires ContextStoreId to equal StoreId ordinally; a null ContextStoreId
        // fails this check too.
        if (!string.IsNullOrEmpty(request.ContextItemId)
            && !string.Equals(request.ContextStoreId, request.StoreId, StringComparison.Ordinal))
        {
            return new ImageEditSources { Error = "The field context belongs to another or unknown store." };
        }

        // An unknown store gets the same "Item not found" answer as a missing item.
        if (_reads.Backend(request.StoreId) is null)
        {
            return new ImageEditSources { Error = "Item not found" };
        }

        var storeId = request.StoreId;
        var language = request.Language ?? string.Empty;
        // Null, zero or negative versions all become 0. For example, Version 3 stays 3, while
        // Version -1 becomes 0.
        var revision = request.Version.HasValue && request.Version.Value > 0 ? request.Version.Value : 0;

        var images = new List<byte[]>();
        ContentItemDescriptor sourceMediaItem = null;
        ContentFieldDescriptor fieldDescriptor = null;
        ContentItemDescriptor contextItem = null;
        ContentItemDescriptor fieldItem = null;

        // Agent documents (uploaded images) are carried as plain byte arrays, never store items.
        if (request.DocumentIds is { Count: > 0 } && _agentDocumentRepository is not null)
        {
            _traceLog.Info<ContractImageEditSourceReader>($"Loading {request.DocumentIds.Count} images from agent documents");

            foreach (var documentId in request.DocumentIds)
            {
                // An id such as "<guid>.png" is reduced to its guid part before parsing. Ids that
                // still fail to parse are skipped silently.
                var normalizedId = Path.GetFileNameWithoutExtension(documentId) ?? documentId;
                if (!Guid.TryParse(normalizedId, out var documentGuid))
                {
                    continue;
                }

                var document = await _agentDocumentRepository.GetDocumentByIdAsync(documentGuid);
                // A missing or foreign document aborts the whole read and discards any images
                // already gathered.
                if (document is null || !Agents.AgentDocumentAccessPolicy.BelongsToAgent(request.AgentId, document.AgentId))
                {
                    return new ImageEditSources { Error = "Document not found or access denied." };
                }

                // The "image/" prefix check is case-sensitive. Documents with no bytes or another
                // content type are only logged and skipped.
                if (document.FileContent is not null
                    && document.ContentType?.StartsWith("image/") == true)
                {
                    images.Add(document.FileContent);
                    _traceLog.Info<ContractImageEditSourceReader>($"Loaded agent document image: {document.FileName} ({document.FileSize} bytes)");
                }
                else
                {
                    _traceLog.Info<ContractImageEditSourceReader>($"Agent document {documentId} not found or not an image - skipping");
                }
            }
        }

        // A field context hint: the caller named the field the picture is being generated for
        // (item id + field id) but not the picture itself.
        if (!string.IsNullOrEmpty(request.ContextFieldId) && !string.IsNullOrEmpty(request.ContextItemId))
        {
            _traceLog.Info<ContractImageEditSourceReader>($"AI Image Edit: Using field context - FieldId={request.ContextFieldId}, ItemId={request.ContextItemId}");
            // Unparseable hint ids skip the hint silently, and a missing item is only logged. When
            // the item is found, it becomes both contextItem and fieldItem, and a
            // restriction-guard refusal returns the guard's message.
            if (TryParseId(request.ContextItemId, out var contextId)
                && TryParseId(request.ContextFieldId, out var contextFieldGuid))
            {
                var directItem = _reads.Item(storeId, contextId, language, revision);
                if (directItem is not null)
                {
                    contextItem = directItem;
                    fieldDescriptor = _reads.FieldById(directItem, contextFieldGuid);
                    fieldItem = contextItem;
                    if (!_schemaRestrictionGuard.IsFieldAllowed(contextItem, fieldDescriptor, out var contextRestriction))
                    {
                        return new ImageEditSources { Error = contextRestriction };
                    }
                    _traceLog.Info<ContractImageEditSourceReader>($"AI Image Edit: Found image field '{fieldDescriptor.Name}' on item '{directItem.Name}'");
                }
                else
                {
                    _traceLog.Info<ContractImageEditSourceReader>($"AI Image Edit: Item {ContentIdFormat.Braced(contextId)} not found");
                }
            }
        }

        // Unparseable, missing or unreadable media ids are skipped. The first one that loads
        // becomes sourceMediaItem.
        if (request.MediaItemIds is { Count: > 0 })
        {
            _traceLog.Info<ContractImageEditSourceReader>($"Loading {request.MediaItemIds.Count} images from media library");

            foreach (var mediaItemId in request.MediaItemIds)
            {
                if (TryParseId(mediaItemId, out var mediaGuid))
                {
                    var mediaItem = _reads.Item(storeId, mediaGuid, language, revision);
                    if (mediaItem is not null)
                    {
                        var data = ImageData(mediaItem);
                        if (data is not null)
                        {
                            images.Add(data);
                            sourceMediaItem ??= mediaItem;
                            _traceLog.Info<ContractImageEditSourceReader>($"Loaded media library image: {mediaItem.Name}");
                        }
                    }
                }
            }
        }

        // ItemId wins over ComponentId when both are set.
        var primaryItemId = !string.IsNullOrEmpty(request.ItemId) ? request.ItemId : request.ComponentId;

        // This fallback runs only when the earlier sources produced no images. When it runs, it
        // replaces any contextItem set by the field hint.
        if (images.Count == 0 && !string.IsNullOrEmpty(primaryItemId))
        {
            if (!TryParseId(primaryItemId, out var primaryGuid))
            {
                return new ImageEditSources { Error = "Invalid item ID" };
            }

            var primaryItem = _reads.Item(storeId, primaryGuid, language, revision);
            if (primaryItem is null)
            {
                return new ImageEditSources { Error = "Item not found" };
            }

            contextItem = primaryItem;

            if (!string.IsNullOrEmpty(request.Field))
            {
                // Field may be a guid, looked up by id, or anything else, looked up by name.
                fieldDescriptor = TryParseId(request.Field, out var fieldGuid)
                    ? _reads.FieldById(primaryItem, fieldGuid)
                    : _reads.FieldByName(primaryItem, request.Field);

                if (fieldDescriptor is null)
                {
                    return new ImageEditSources { Error = "Field not found" };
                }

                fieldItem = contextItem;

                // The shape check comes before the restriction guard, so a non-image field is
                // reported as such even when the guard would also refuse it.
                if (Operations.StoreMediaFields.ShapeOf(storeId,
                        Operations.StoreMediaFields.FactsOf(fieldDescriptor)) != MediaFieldShape.Medium)
                {
                    return new ImageEditSources { Error = "Field is not an image field" };
                }

                if (!_schemaRestrictionGuard.IsFieldAllowed(contextItem, fieldDescriptor, out var fieldRestriction))
                {
                    return new ImageEditSources { Error = fieldRestriction };
                }

                // The field's value is resolved to its primary image id. A null or Guid.Empty
                // result means the field holds no image.
                var imageId = Operations.StoreMediaFields.PrimaryImageOf(storeId,
                    Operations.StoreMediaFields.FactsOf(fieldDescriptor), fieldDescriptor.Value);
                if (imageId is not { } realImageId || realImageId == Guid.Empty)
                {
                    return new ImageEditSources
                    {
                        Error = "No image found in field. Consider generating an image instead."
                    };
                }

                // The source is the image the field names: a dangling reference resolves to
                // nothing and is reported, never substituted with another image.
                sourceMediaItem = _reads.Item(storeId, realImageId, null, 0);
                if (sourceMediaItem is null)
                {
                    return new ImageEditSources { Error = "Source media item not found" };
                }
            }
            else
            {
                // Without a field, the item itself must be an image media item.
                if (!_reads.IsImage(primaryItem))
                {
                    return new ImageEditSources
                    {
                        Error = "Item is not an image media item. Provide field to edit a picture field."
                    };
                }

                sourceMediaItem = primaryItem;
            }

            // A null result here means reading the bytes threw an exception, which ImageData has
            // already logged.
            var loadedImage = ImageData(sourceMediaItem);
            if (loadedImage is null)
            {
                return new ImageEditSources { Error = "Could not extract image data from source image" };
            }

            images.Add(loadedImage);
        }

        // Reached when nothing was requested, or when every requested document or media id was
        // skipped.
        if (images.Count == 0)
        {
            return new ImageEditSources
            {
                Error = "No source images provided. Specify documentIds, mediaItemIds, or itemId with field."
            };
        }

        // FieldItem is reported only when a field descriptor resolved; otherwise both FieldItem
        // and FieldId are null.
        return new ImageEditSources
        {
            Success = true,
            Images = images,
            SourceMediaItem = sourceMediaItem,
            ContextItem = contextItem,
            FieldItem = fieldDescriptor is null ? null : fieldItem,
            FieldId = fieldDescriptor?.Id
        };
    }

    /// <summary>
    /// Returns null instead of an error for a blank or padded store id, a source item from another
    /// store, or an unknown store.
    /// </summary>
    public async Task<ContentItemDescriptor> GetTargetFolderAsync(
        string storeId, Guid? configuredFolderId, ContentItemDescriptor sourceMediaItem, string language)
    {
        if (string.IsNullOrWhiteSpace(storeId)
            || storeId != storeId.Trim()
            || (sourceMediaItem is not null && !string.Equals(sourceMediaItem.StoreId, storeId, StringComparison.Ordinal)))
        {
            return null;
        }

        if (_reads.Backend(storeId) is null)
        {
            return null;
        }

        var languageName = language ?? string.Empty;

        // The configured folder first, then the source image's parent, then the store's single
        // media root; anything else resolves to no target.
        ContentItemDescriptor target = null;
        // The configured folder is read at the default revision. If it is missing, the next choice
        // is tried rather than failing.
        if (configuredFolderId is { } configured && configured != Guid.Empty)
        {
            target = _reads.Item(storeId, configured, languageName);
        }

        // The second choice is the source image's parent, which is used only when a source image
        // was given.
        target ??= sourceMediaItem is null ? null : _reads.ParentOf(sourceMediaItem);

        if (target is null)
        {
            var roots = await _reads.MediaRootsOfAsync(storeId).ConfigureAwait(false);
            // A store with zero roots, or with several, has no unambiguous root, so no target is
            // chosen.
            if (roots is null || roots.Count != 1)
            {
                return null;
            }

            target = _reads.Item(storeId, roots[0].Reference.ItemId, languageName);
        }

        return target;
    }

    /// <summary>
    /// Any exception from the byte read is logged and turned into null, so callers only need a null
    /// check.
    /// </summary>
    private byte[] ImageData(ContentItemDescriptor mediaItem)
    {
        try
        {
            return _reads.BytesOf(mediaItem);
        }
        catch (Exception ex)
        {
            _traceLog.Error<ContractImageEditSourceReader>("Error extracting image data from media item", ex);
            return null;
        }
    }

    /// <summary>
    /// Blank or null input returns false without calling Guid.TryParse. The out value is always
    /// Guid.Empty on failure.
    /// </summary>
    private static bool TryParseId(string value, out Guid id)
    {
        id = Guid.Empty;
        // Guid.TryParse accepts both braced and plain hyphenated forms, so ids written with
        // ContentIdFormat.Braced parse back here.
        return !string.IsNullOrWhiteSpace(value) && Guid.TryParse(value, out id);
    }
}
