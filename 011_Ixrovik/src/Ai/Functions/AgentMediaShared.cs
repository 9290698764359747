using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Ai.Clients;
using Ixrovik.Content.Contracts;
using Ixrovik.FieldSerializers;
using Ixrovik.Hosting;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Settings;
using Ixrovik.Utils;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// The resolution of where a new medium is made: the folder target the store
    /// addresses its media by (null when the store files every medium flatly), the
    /// folder row already on hand when one was resolved through the store's own
    /// reader, the store to make it in, and the locale to make it in.
    /// </summary>
    internal sealed class AgentMediaPlace
    {
        private AgentMediaPlace(string storeId, string locale, AgentItemRow folder)
        {
            StoreId = storeId;
            Locale = locale;
            Folder = folder;
            // A folder row fixes the id and path; with no row both stay null and the place is
            // flat. The path falls back to the row's name when the row carries no path.
            FolderId = folder?.Id;
            FolderPath = folder?.Path ?? folder?.Name;
        }

        /// <summary>
        /// Takes the store and locale from the target itself, so no folder row is held and
        /// FolderTarget later reports version 0.
        /// </summary>
        private AgentMediaPlace(MediaFolderTarget folder)
        {
            StoreId = folder.StoreId;
            Locale = folder.Locale;
            FolderId = folder.Id;
            FolderPath = folder.Path;
        }

        /// <summary>The place inside the given folder target; null when there is none.</summary>
        public static AgentMediaPlace InFolder(MediaFolderTarget folder)
        {
            if (folder != null)
                return new AgentMediaPlace(folder);

            return null;
        }

        /// <summary>
        /// The place a finished editor job is confirmed into, from the target folder
        /// the operator committed to: the store's type keeps its media in folders
        /// or files every medium flatly, and a job names the store and, at most,
        /// the folder it means - a folder argument beside a flat store is a
        /// contradiction, never a destination to ignore.
        /// </summary>
        public static AgentMediaPlace ForEditorJob(string storeId, MediaFolderTarget folder, bool folderNamed, string language, out string error)
        {
            error = null;

            // Placement decides the whole answer: folder stores demand a target, flat stores
            // refuse one, any other placement refuses the upload.
            switch (ContractAgentMedia.PlacementOf(storeId))
            {
                case MediaPlacement.Folder:
                    if (folder != null)
                        return new AgentMediaPlace(folder);

                    error = $"targetFolderId is required: the store '{storeId}' keeps its media in folders.";
                    return null;

                case MediaPlacement.Store:
                    // Naming a folder at all is refused for a flat store, even when it resolved to
                    // nothing, so a named but missing folder never silently lands flat.
                    if (folderNamed || folder != null)
                    {
                        error = ContractAgentMedia.FolderRefusal(storeId, "targetFolderId");
                        return null;
                    }

                    // Passing a null folder argument and no default function makes Resolve take
                    // only its flat-store path, which picks the locale.
                    return Resolve(storeId, null, "targetFolderId", language, null, out error);

                default:
                    error = $"The store '{storeId}' takes no upload.";
                    return null;
            }
        }

        /// <summary>The folder the place commits the operation to; null for a flat store.</summary>
        public MediaFolderTarget FolderTarget => FolderId == null
            ? null
            : new MediaFolderTarget(StoreId, FolderId.Value, Locale, Folder?.Version ?? 0, FolderPath);

        public Guid? FolderId { get; }
        public string FolderPath { get; }
        public string StoreId { get; }
        public string Locale { get; }
        public AgentItemRow Folder { get; }

        /// <summary>How keeper-facing messages name the place, once a target is committed.</summary>
        public string Description => FolderId == null
            ? $"the media of store '{StoreId}'"
            : $"'{FolderPath}'";

        /// <summary>The target-write scope of the operation that commits to this place: a create under the folder, nothing for a flat store.</summary>
        public AllowableScope AllowableScope => FolderId == null
            ? null
            : new AllowableScope { ParentItemId = FolderId.Value.ToString(), ParentItemPath = FolderPath, OperationType = "create" };

        /// <summary>
        /// Resolves the requested store and, for a folder-addressed store, the folder the
        /// new medium is made in. The default folder function is a last-resort fallback,
        /// consulted only when no target folder is named.
        /// </summary>
        public static AgentMediaPlace Resolve(
            string requestedStore,
            string folderArgument,
            string folderArgumentName,
            string language,
            Func<string, AgentItemRow> defaultFolder,
            out string error)
        {
            error = null;

            if (string.IsNullOrWhiteSpace(requestedStore))
            {
                error = "store is required: the exact content store the new medium is made in, as get-items reports it.";
                return null;
            }

            var storeId = ContractAgentReads.StoreIdNamed(requestedStore.Trim());
            if (storeId == null)
            {
                error = $"The store '{requestedStore.Trim()}' is not a registered content store.";
                return null;
            }

            switch (ContractAgentMedia.PlacementOf(storeId))
            {
                case MediaPlacement.Folder:
                {
                    AgentItemRow folder;

                    if (!string.IsNullOrWhiteSpace(folderArgument))
                    {
                        if (!MediaFunctionSupport.TryParseItemId(folderArgument, out var folderId))
                        {
                            error = $"Invalid {folderArgumentName}.";
                            return null;
                        }

                        // The described row is read in the requested language first; with no
                        // language, or when that read finds nothing, the bare row by id is used.
                        folder = string.IsNullOrWhiteSpace(language)
                            ? null
                            : ContractAgentReads.Describe(storeId, folderId, language);

                        folder ??= ContractAgentReads.ItemById(storeId, folderId);

                        if (folder == null)
                        {
                            error = $"Target folder not found in store '{storeId}'.";
                            return null;
                        }
                    }
                    else
                    {
                        // The default folder is consulted only when no folder argument was given;
                        // an unparsable or missing named folder never falls back to it.
                        folder = defaultFolder?.Invoke(storeId);

                        if (folder == null)
                        {
                            error = $"{folderArgumentName} is required: the store '{storeId}' keeps its media in folders, so name the media folder the new medium goes into.";
                            return null;
                        }
                    }

                    // Applies to both the named and the default folder, so a default function
                    // cannot route a medium into a non-media folder.
                    if (!MediaFunctionSupport.IsMediaFolder(folder))
                    {
                        error = $"The target folder must be a media folder of store '{storeId}'.";
                        return null;
                    }

                    // The locale comes from the folder row, not the requested language, so the
                    // medium is made in the folder's locale.
                    return new AgentMediaPlace(storeId, folder.Locale, folder);
                }

                case MediaPlacement.Store:
                    if (!string.IsNullOrWhiteSpace(folderArgument))
                    {
                        error = ContractAgentMedia.FolderRefusal(storeId, folderArgumentName);
                        return null;
                    }

                    // The store's default locale wins; the requested language is used only when
                    // the store declares none, and with neither the upload fails.
                    var locale = ContractAgentReads.ReadBackend(storeId)?.DefaultLocale;

                    if (string.IsNullOrWhiteSpace(locale))
                        locale = language;

                    if (string.IsNullOrWhiteSpace(locale))
                    {
                        error = $"The store '{storeId}' declares no locale to write the new medium's texts in.";
                        return null;
                    }

                    return new AgentMediaPlace(storeId, locale, null);

                default:
                    error = $"The store '{storeId}' takes no upload.";
                    return null;
            }
        }

        /// <summary>Whether the caller's scope lets a medium be made at this place now.</summary>
        public bool MayCreate() => FolderId.HasValue
            ? AgentAccess.MayCreate(StoreId, FolderId.Value, Locale)
            : true;
    }

    /// <summary>
    /// Makes a medium through UploadMediaOperation and reads it back, the committing
    /// half the upload function and the assisted process share: the result names what
    /// a field comes to hold - the canonical reference value of image and media-list
    /// fields, the id where a field takes the id itself.
    /// </summary>
    internal static class AgentMediaUploads
    {
        /// <summary>
        /// Uploads through the edit service on behalf of the call's context and returns
        /// the medium as it reads back now.
        /// </summary>
        public static Task<Made> UploadAsync(
            EditService editService,
            AgentFunctionCallContext context,
            User user,
            string operationId,
            AgentMediaPlace place,
            string baseName,
            string fileName,
            string mimeType,
            byte[] data,
            string alternateText = null,
            bool generated = false)
        {
            // Checked here as well as in the overload because OperationUser below reads the
            // session's user.
            if (context?.Session == null)
                throw new InvalidOperationException("No active edit session found; the medium was not made.");

            return UploadAsync(
                editService,
                context.Session,
                OperationUser(context, user),
                context.CurrentToolCall?.ToolCallId,
                operationId,
                place,
                baseName,
                fileName,
                mimeType,
                data,
                alternateText,
                generated);
        }

        /// <summary>
        /// Uploads on behalf of an operator through the edit service and returns the
        /// medium as it reads back now.
        /// </summary>
        public static async Task<Made> UploadAsync(
            EditService editService,
            EditSession session,
            User operationUser,
            string toolCallId,
            string operationId,
            AgentMediaPlace place,
            string baseName,
            string fileName,
            string mimeType,
            byte[] data,
            string alternateText = null,
            bool generated = false)
        {
            if (editService == null)
                throw new InvalidOperationException("No edit service is composed; the medium cannot be made.");

            if (place == null)
                throw new ArgumentNullException(nameof(place));

            if (data == null || data.Length == 0)
                throw new InvalidOperationException("The medium has no content.");

            if (session == null)
                throw new InvalidOperationException("No active edit session found; the medium was not made.");
            if (operationUser == null)
                throw new ArgumentNullException(nameof(operationUser));

            // Flat stores take the proposed name as is; a generated image is named with a fallback
            // base and capped by MaxItemNameLength (default 100); other folder uploads take a name
            // the folder allows.
            var name = place.FolderId == null
                ? ContractAgentMedia.ProposeName(place.StoreId, baseName)
                : generated
                    ? GeneratedImageMediaName.Create(
                        ContractAgentMedia.ProposeName(
                            place.StoreId,
                            string.IsNullOrWhiteSpace(baseName) ? "ai-generated-image" : baseName),
                        HostSettings.GetIntSetting("MaxItemNameLength", 100))
                    : await MediaFunctionSupport.UploadNameAsync(place.StoreId, place.FolderId.Value, place.Locale, baseName);

            // Guarantees a non-empty item name, e.g. an empty proposal becomes "medium".
            if (string.IsNullOrWhiteSpace(name))
                name = "medium";

            // The file name keeps only the original extension: "photo.PNG" with name "beach" gives
            // "beach.PNG"; with no file name the extension is empty.
            var extension = System.IO.Path.GetExtension(fileName ?? string.Empty);

            var operation = new UploadMediaOperation
            {
                Id = string.IsNullOrWhiteSpace(operationId) ? Guid.NewGuid().ToString() : operationId,
                Type = "upload-media",
                ToolCallId = toolCallId,
                User = operationUser,
                StoreId = place.StoreId,
                Locale = place.Locale,
                FolderId = place.FolderId,
                Name = name,
                FileName = name + extension,
                MimeType = string.IsNullOrWhiteSpace(mimeType) ? "application/octet-stream" : mimeType,
                AlternateText = alternateText,
                Data = data,
            };

            // A non-empty string is the failure text; the operation object is then read for what
            // the store confirmed.
            var failure = await editService.Execute(operation, session, false, true, false, default);

            if (!string.IsNullOrWhiteSpace(failure))
                throw new InvalidOperationException(failure);

            // An empty id or missing store means nothing was confirmed, so no Made is returned for
            // it.
            if (operation.ItemId == Guid.Empty || string.IsNullOrWhiteSpace(operation.MediumStoreId))
                throw new InvalidOperationException("The store confirmed no medium.");

            return new Made
            {
                Id = operation.ItemId,
                StoreId = operation.MediumStoreId,
                Locale = operation.MediumLocale,
                MimeType = operation.MediumMimeType,
                Size = operation.MediumSize,
                Row = ContractAgentReads.Describe(operation.MediumStoreId, operation.ItemId, operation.MediumLocale),
                Operation = operation,
            };
        }

        internal sealed class Made
        {
            public Guid Id { get; set; }
            public string StoreId { get; set; }
            public string Locale { get; set; }
            public string MimeType { get; set; }
            public long Size { get; set; }
            public AgentItemRow Row { get; set; }
            public string BracedId => ContentIdFormat.Braced(Id);
            public UploadMediaOperation Operation { get; set; }
        }

        /// <summary>The canonical reference value of the medium at its read-back storage location, null off storage.</summary>
        public static string ImageFieldValue(Made made)
        {
            var reference = AssetReferenceOf(made);

            return reference == null
                ? null
                : CanonicalFieldValues.FormatImage(new CanonicalImage(reference, null, null, null, null));
        }

        /// <summary>
        /// The medium's asset reference, when the store names it in the medium's own
        /// store; null otherwise.
        /// </summary>
        private static ContentReferenceValue AssetReferenceOf(Made made)
        {
            if (made == null)
                return null;

            try
            {
                var references = ContractAgentReads.ReadBackend(made.StoreId)?.Browse?.ReferenceOf(
                    new ContentRef(made.StoreId, made.Id, made.Locale, VersionSelector.Current),
                    ContentReferenceKind.Asset);

                // Only an asset reference in the medium's own store counts; a reference into
                // another store is treated as none.
                return references is { Kind: ContentReferenceKind.Asset } && string.Equals(references.Store, made.StoreId, StringComparison.Ordinal)
                    ? references
                    : null;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                return null;
            }
        }

        /// <summary>The result-text tail naming the medium: its store, and the field notation when the store carries a reference.</summary>
        public static string ResultSuffix(Made made)
        {
            var reference = AssetReferenceOf(made);

            return $" Store: '{made.StoreId}'." + (reference == null
                ? string.Empty
                : " To show it in an image field, set that field with edit-fields to exactly " +
                    CanonicalFieldValues.FormatImage(new CanonicalImage(reference, null, null, null, null)) +
                    " (copied as written). A media list field takes it as an element of its JSON array, like " +
                    CanonicalFieldValues.FormatReferenceList(new[] { reference }) + " for this medium alone.");
        }

        private static User OperationUser(AgentFunctionCallContext context, User user)
        {
            // A passed user is kept but always flagged Ai, and gains the agent id when it has
            // none.
            var operationUser = user ?? new User
            {
                Name = context.Session.User?.Name ?? "unknown",
                Ai = true,
                AgentId = context.Agent?.Id.ToString(),
            };

            operationUser.Ai = true;

            if (string.IsNullOrWhiteSpace(operationUser.AgentId) && context.Agent != null)
                operationUser.AgentId = context.Agent.Id.ToString();

            return operationUser;
        }
    }
}
