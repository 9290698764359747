using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Ixrovik.Utils;
using Ixrovik.Content;
using System.Web;
using System.IO;
using Ixrovik.Content.Contracts;
using Ixrovik.Models;
using Ixrovik.Serialization;
using Ixrovik.Services;
using Ixrovik.Operations;
using Ixrovik.Reviews;
using Ixrovik.Security;
using Ixrovik.Sites;
using Ixrovik.DependencyInjection;
using Ixrovik.Users;
using System.Net;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Web.SessionState;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Settings;
using System.Collections.Concurrent;
using System.Text.Json;

namespace Ixrovik
{
    public partial class EditorController : BaseController
    {
        private void WriteLanguagesAndVersionsPayload(
            Utf8JsonWriter writer,
            ContentItemDescriptor item,
            HeaderLanguageMenu languages,
            GetLanguagesAndVersionsRequest itemDescriptor)
        {
            writer.WriteStartObject();
            writer.WriteStartArray("languages");
            foreach (HeaderLanguageRow row in languages.Rows)
            {
                writer.WriteStartObject();
                writer.WriteString("languageCode", row.Code);
                writer.WriteString("countryCode", row.CountryCode);
                writer.WriteString("name", row.Name);
                writer.WriteNumber("versions", row.Versions);
                writer.WriteString("icon", row.Icon);
                if (row.CanWrite.HasValue)
                {
                    writer.WriteBoolean("canWrite", row.CanWrite.Value);
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            if (languages.UnavailableReason != null)
            {
                writer.WriteString("languagesUnavailable", languages.UnavailableReason);
            }
            if (itemDescriptor.IncludePublishingRestrictions)
            {
                // Read over the content contract: a store that serves no restrictions for the
                // item reports them unavailable.
                PublishingRestrictions publishingRestrictions = ContractItemReads.PublishingRestrictionsOf(item.StoreId, item.Id, item.LanguageName, item.Version);
                if (publishingRestrictions == null)
                {
                    writer.WriteString("itemPublishingRestrictionsUnavailable", PublishingRestrictionsUnavailableReason(item.StoreId));
                }
                else
                {
                    writer.WritePropertyName("itemPublishingRestrictions");
                    writer.WriteStartObject();
                    WritePublishingFlag(writer, "neverPublish", publishingRestrictions.NeverPublish);
                    WritePublishingInstant(writer, "publish", publishingRestrictions.PublishAt);
                    WritePublishingInstant(writer, "unpublish", publishingRestrictions.UnpublishAt);
                    WriteSettableRestrictions(writer, publishingRestrictions.Settable,
                        (PublishingRestrictionKinds.NeverPublish, "neverPublish"),
                        (PublishingRestrictionKinds.PublishAt, "publish"),
                        (PublishingRestrictionKinds.UnpublishAt, "unpublish"));
                    writer.WriteEndObject();
                }
            }
            if (itemDescriptor.IncludePublishingTargets)
            {
                writer.WriteStartArray("publishingTargets");
                foreach (PublishItemService.PublishTargetStatusInfo target in PublishItemService.GetPublishingTargets(item.StoreId, item.Id, item.LanguageName, item.Version))
                {
                    PublishTargetWire.Write(writer, target);
                }
                writer.WriteEndArray();
            }
            // When publishing targets are not requested, an empty map stands in, so the version
            // loop below never has to check for null.
            Dictionary<int, List<string>> publishedTargetsByVersion = itemDescriptor.IncludePublishingTargets
                ? GetPublishedTargetsByVersion(item.StoreId, item.Id, item.LanguageName, item.Version)
                : new Dictionary<int, List<string>>();
            // The versions the item's store serves; a store that serves none reports version
            // discovery unavailable.
            IReadOnlyList<int> versionNumbers = ContractItemReads.VersionNumbersOf(item.StoreId, item.Id, item.LanguageName);
            // A store that serves no versions still gets an empty "versions" array after this
            // reason, so clients can always read the array.
            if (versionNumbers == null)
            {
                writer.WriteString("versionsUnavailable", "The content store " + (item.StoreId ?? "(none)") + " does not serve this coordinate through its content backend, so its versions cannot be listed.");
            }
            writer.WriteStartArray("versions");
            // The statistics of the shown version are read once and reused in the loop below.
            ContentStatistics itemStatisticsContract = versionNumbers == null ? null : ContractItemReads.StatisticsOf(item.StoreId, item.Id, item.LanguageName, item.Version);
            foreach (int version in versionNumbers ?? System.Array.Empty<int>())
            {
                // The shown version reuses the statistics read above; every other version costs
                // its own read. A null result falls back to DateTime.MinValue below.
                ContentStatistics statistics = version == item.Version ? itemStatisticsContract : ContractItemReads.StatisticsOf(item.StoreId, item.Id, item.LanguageName, version);
                DateTime created = statistics?.Created ?? DateTime.MinValue;
                DateTime updated = statistics?.Updated ?? DateTime.MinValue;
                string updatedBy = statistics?.UpdatedBy ?? string.Empty;
                // DateTime.MinValue means "no date". Creation falls back to the update date, then
                // to the shown version's creation date. If none of these exist, it stays MinValue.
                if (created == DateTime.MinValue)
                {
                    // A version without a creation date takes its update date, else the shown
                    // version's creation date.
                    created = updated != DateTime.MinValue ? updated : itemStatisticsContract?.Created ?? DateTime.MinValue;
                }
                // After the step above, a version with only a creation date reports the same value
                // as updated. A version with neither date reports MinValue in both fields.
                if (updated == DateTime.MinValue)
                {
                    updated = created;
                }
                writer.WriteStartObject();
                writer.WriteNumber("version", version);
                // Rendered through Newtonsoft, in the date format the version list reads.
                writer.WritePropertyName("created");
                // With skipInputValidation set to false, the writer checks that the Newtonsoft
                // output is valid JSON before it embeds the text.
                writer.WriteRawValue(JsonConvert.SerializeObject(created), false);
                writer.WritePropertyName("updated");
                writer.WriteRawValue(JsonConvert.SerializeObject(updated), false);
                writer.WriteString("updatedBy", updatedBy);
                // The workflow state of each version, read from the item's store. A store that
                // does not serve it omits both members.
                var versionWorkflow = ContractItemReads.WorkflowOf(item.StoreId, item.Id, item.LanguageName, version);
                if (versionWorkflow != null)
                {
                    writer.WriteString("workflowState", versionWorkflow.StateName ?? string.Empty);
                    writer.WriteBoolean("isFinalState", versionWorkflow.IsFinal);
                }
                if (itemDescriptor.IncludePublishingTargets)
                {
                    // A version absent from the map reports isPublished false and an empty
                    // publishedTargets array, rather than leaving the members out.
                    List<string> publishTargetNames = publishedTargetsByVersion.TryGetValue(version, out List<string> names) ? names : new List<string>();
                    writer.WriteBoolean("isPublished", publishTargetNames.Count > 0);
                    writer.WriteStartArray("publishedTargets");
                    foreach (string publishTargetName in publishTargetNames)
                    {
                        writer.WriteStringValue(publishTargetName);
                    }
                    writer.WriteEndArray();
                }
                // Version-level restrictions use the names hideVersion, validFrom and validTo. The
                // item-level block above uses neverPublish, publish and unpublish.
                if (itemDescriptor.IncludePublishingRestrictions)
                {
                    PublishingRestrictions publishingRestrictions = ContractItemReads.PublishingRestrictionsOf(item.StoreId, item.Id, item.LanguageName, version);
                    if (publishingRestrictions == null)
                    {
                        writer.WriteString("publishingRestrictionsUnavailable", PublishingRestrictionsUnavailableReason(item.StoreId));
                    }
                    else
                    {
                        writer.WritePropertyName("publishingRestrictions");
                        writer.WriteStartObject();
                        WritePublishingFlag(writer, "hideVersion", publishingRestrictions.HideVersion);
                        WritePublishingInstant(writer, "validFrom", publishingRestrictions.ValidFrom);
                        WritePublishingInstant(writer, "validTo", publishingRestrictions.ValidTo);
                        WriteSettableRestrictions(writer, publishingRestrictions.Settable,
                            (PublishingRestrictionKinds.HideVersion, "hideVersion"),
                            (PublishingRestrictionKinds.ValidFrom, "validFrom"),
                            (PublishingRestrictionKinds.ValidTo, "validTo"));
                        writer.WriteEndObject();
                    }
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        /// <summary>
        /// The names of the publish targets each version of the item is published to, read from the
        /// publish status service; empty when that service is not registered.
        /// </summary>
        private static Dictionary<int, List<string>> GetPublishedTargetsByVersion(string databaseName, Guid itemId, string languageName, int version)
        {
            // A missing service provider or an unregistered service both yield an empty map, so
            // every version then reads as unpublished.
            return (ServiceLocator.ServiceProvider?.GetService(typeof(IPublishStatusService)) as IPublishStatusService)?.GetPublishedTargetsByVersion(databaseName, itemId, languageName, version)
                ?? new Dictionary<int, List<string>>();
        }

        /// <summary>
        /// The reason a store that does not serve publishing restrictions over the contract
        /// reports them unavailable.
        /// </summary>
        private static string PublishingRestrictionsUnavailableReason(string storeId)
        {
            return "The content store " + (storeId ?? "(none)") + " does not serve publishing restrictions for this coordinate through its content backend.";
        }

        private static void WritePublishingFlag(Utf8JsonWriter writer, string valuePropertyName, bool value)
        {
            writer.WriteBoolean(valuePropertyName, value);
        }

        // The settable restrictions in the given order: the name of each kind that is set.
        private static void WriteSettableRestrictions(Utf8JsonWriter writer, PublishingRestrictionKinds settable, params (PublishingRestrictionKinds Kind, string Name)[] half)
        {
            writer.WriteStartArray("settable");
            foreach ((PublishingRestrictionKinds kind, string name) in half)
            {
                // Settable is a flag set. Each kind is tested on its own, so a value with two
                // kinds set writes both names, in the order the pairs are given.
                if ((settable & kind) != PublishingRestrictionKinds.None)
                {
                    writer.WriteStringValue(name);
                }
            }
            writer.WriteEndArray();
        }

        // A missing instant is written as null and a dated one in the fixed-width UTC wire form.
        private static void WritePublishingInstant(Utf8JsonWriter writer, string valuePropertyName, DateTime? value)
        {
            // A null instant still writes its member, as JSON null, so the member is present
            // either way.
            if (!value.HasValue)
            {
                writer.WriteNull(valuePropertyName);
                return;
            }
            writer.WriteString(valuePropertyName, FormatPublishingInstant(value.Value));
        }

        /// <summary>
        /// The instant wire form: UTC with a fixed width and a literal <c>Z</c> suffix. A local
        /// instant is converted to UTC first.
        /// </summary>
        internal static string FormatPublishingInstant(DateTime value)
        {
            // Only Local values are converted. Utc and Unspecified values are formatted as they
            // stand, so an Unspecified value gets the Z suffix without any conversion. The
            // invariant culture keeps the digits and separators fixed.
            return (value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Returns the AI generator buttons applicable to the field described by the body.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> FieldButtons([System.Web.Http.FromBody] FieldDescriptor fieldDescriptor)
        {
            // A signed-in preview user may ask for buttons without being otherwise authorized.
            if (!IsAuthorized() && !PreviewUserHelper.IsPreviewUserLoggedIn())
            {
                return new HttpUnauthorizedResult();
            }

            // The read operation is disposed asynchronously when the action returns, whichever
            // branch returns.
            await using var operation = await OpenContentReadOperationAsync();

            // The access filter runs before the item is read. An item the caller may not see
            // answers 403 even if it does not exist.
            IReadOnlyList<ItemDescriptor> accessibleItems = await _reviewAccessService.FilterAuthorizedItems(new ItemDescriptor[] { fieldDescriptor.Item }, null);
            if (accessibleItems.Count == 0)
            {
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Access denied");
            }

            ContentItemDescriptor item = EditorContentReadRequests.ReadItem(operation, fieldDescriptor.Item);
            // An item that passed the access filter but cannot be read answers 400.
            if (item is null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            Guid fieldGuid = fieldDescriptor.FieldId;

            string fieldTypeKey = FieldTypeKeyOf(item, fieldGuid);
            // A field the item's type does not declare, including an empty field id, answers 403,
            // the same as a field the caller may not access.
            if (fieldTypeKey is null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Field access denied");
            }

            return JsonResult(GetButtons(fieldTypeKey, fieldGuid));
        }

        /// <summary>
        /// The type key of the field as the item's content type declares it, or null when the
        /// type does not declare the field.
        /// </summary>
        internal static string FieldTypeKeyOf(ContentItemDescriptor item, Guid fieldId)
        {
            return DeclaredFieldOf(item, fieldId)?.TypeKey;
        }

        /// <summary>
        /// The declaration of a field from the item's type as serving contract information reports
        /// it, or null when that information is absent, unreadable or does not declare the field.
        /// </summary>
        internal static ContentTypeFieldView DeclaredFieldOf(ContentItemDescriptor item, Guid fieldId)
        {
            // An empty field id never matches a declared field.
            if (item is null || fieldId == Guid.Empty)
            {
                return null;
            }

            try
            {
                // The type is looked up by the item itself first, then by its template id, then by
                // its type key. The first non-null result wins.
                ContentTypeView type = ContractTypes.TypeOf(item)
                    ?? ContractTypes.TypeById(item.StoreId, item.TemplateId)
                    ?? ContractTypes.TypeByKey(item.StoreId, item.TypeKey);
                // Null field entries are skipped. If a field id appears twice, the first
                // declaration wins.
                return type?.Fields?.FirstOrDefault(candidate => candidate != null && candidate.FieldId == fieldId);
            }
            catch (Exception)
            {
                // An unreadable layout answers like a type that declares nothing.
                return null;
            }
        }

        /// <summary>
        /// The declaration of a field as serving contract information reports it: the layout of the
        /// item's content type in the item's content store.
        /// </summary>
        internal static ContentTypeFieldView DeclaredFieldOf(ContentStub item, Guid fieldId)
        {
            if (item is null || fieldId == Guid.Empty)
            {
                return null;
            }

            try
            {
                // A stub is resolved by its type key alone, in the store of its reference.
                ContentTypeView type = ContractTypes.TypeByKey(item.Reference.StoreId, item.Type);
                return type?.Fields?.FirstOrDefault(candidate => candidate != null && candidate.FieldId == fieldId);
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// Accepts a multipart image upload into a media folder of the named content store, or as a
        /// replacement of an existing media item. The store is required.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> Upload(string folder, string replaceItemId = null, bool replace = false, string store = null, string expectedRevision = null, string language = null, int? version = null)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            // The store is checked before any file is inspected. A missing store answers 400 even
            // when no file was sent.
            if (string.IsNullOrWhiteSpace(store))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "store is required: the content store of the media folder or media item");
            }

            if (Request.Files.Count > 0)
            {
                // The upload runs in the shell site, so the host-wide stores are used rather than
                // those resolved from the host address.
                using var fullTransportScope = AmbientSites.Enter(AmbientSites.GetByName("shell"));
                // Only the first posted file is used; any further files are ignored.
                HttpPostedFileBase file = Request.Files[0];
                // A null or empty file falls through to "No file uploaded."
                if (file != null && file.ContentLength > 0)
                {
                    string storeId = ContractBrowseTree.StoreIdNamed(store);

                    // A replace id takes precedence over the folder. When one is given, the folder
                    // argument is never read.
                    if (!string.IsNullOrWhiteSpace(replaceItemId))
                    {
                        if (!Guid.TryParse(replaceItemId, out Guid replaceId))
                        {
                            return JsonResult(new UploadImageResponse { Success = false, Message = "Invalid media item ID." });
                        }

                        try
                        {
                            // The language argument selects the stub. A null language is passed
                            // through as it stands.
                            ContentStub target = ContractBrowseTree.Describe(storeId, replaceId, language);
                            if (target is null)
                            {
                                return JsonResult(new UploadImageResponse { Success = false, Message = "Media item not found." });
                            }
                            if (!ContractBrowseTree.MayEdit(target.Reference))
                            {
                                return JsonResult(new UploadImageResponse { Success = false, Message = "Insufficient permissions to update this media item." });
                            }

                            // The version argument picks which version of the media item is
                            // replaced. A null version is passed through to the media read.
                            MediaItemReceipt receipt = await ReplaceMediaAsync(target, ContractMediaReads.AtShownVersion(target.Reference, version));
                            return JsonResult(new UploadImageResponse
                            {
                                Success = true,
                                Message = "Media item updated successfully.",
                                Id = receipt.ItemId,
                                Replaced = true
                            });
                        }
                        catch (Exception replaceError)
                        {
                            _traceLog.Warn<EditorController>($"Media replace of {replaceItemId} refused: {replaceError.GetType().Name}: {replaceError.Message}");
                            return JsonResult(new UploadImageResponse { Success = false, Message = replaceError.Message });
                        }
                    }

                    if (Guid.TryParse(folder, out Guid folderItemId))
                    {
                        try
                        {
                            // The folder's own spelling of the name the upload dialog proposed; a vanished item keeps it as typed.
                            var itemName = ContractMediaReads.ProposeName(storeId, Path.GetFileNameWithoutExtension(file.FileName));
                            // The stream is rewound when possible, so the upload reads from the
                            // start even if something read it earlier. A non-seekable stream is
                            // passed on at its current position.
                            if (file.InputStream.CanSeek)
                            {
                                file.InputStream.Position = 0;
                            }
                            // ReplaceMediaAsync is passed in so the folder logic does not depend
                            // on the controller instance.
                            var response = await UploadIntoFolderAsync(storeId, folderItemId, itemName, file.FileName, file.ContentType, file.InputStream, file.ContentLength, replace, ReplaceMediaAsync);
                            return JsonResult(response);
                        }
                        catch (Exception ex)
                        {
                            // Folder upload failures are returned as the exception message,
                            // without logging.
                            return JsonResult(new UploadImageResponse { Success = false, Message = ex.Message });
                        }
                    }

                    // A folder argument that is not a GUID ends here.
                    return JsonResult(new UploadImageResponse { Success = false, Message = "Invalid folder ID." });
                }
            }

            return JsonResult(new UploadImageResponse { Success = false, Message = "No file uploaded." });
        }

        /// <summary>
        /// Uploads a file into a media folder: an existing item of the same name is replaced only
        /// after confirmation and with edit rights, a new item needs create rights on the folder.
        /// </summary>
        internal static async Task<UploadImageResponse> UploadIntoFolderAsync(
            string storeId,
            Guid folderItemId,
            string itemName,
            string fileName,
            string mimeType,
            Stream data,
            long declaredSize,
            bool replace,
            Func<ContentStub, Task<MediaItemReceipt>> replaceExisting)
        {
            ContentStub folderItem = ContractBrowseTree.Describe(storeId, folderItemId, null);
            if (folderItem is null)
            {
                return new UploadImageResponse { Success = false, Message = "Folder not found." };
            }

            // Names are compared ignoring case, so "Logo" and "logo" count as the same item. If
            // several children match, the first one is used.
            ContentStub existingChild = (await UploadSiblingsOfAsync(folderItem.Reference))
                .FirstOrDefault(child => string.Equals(child.Name, itemName, StringComparison.OrdinalIgnoreCase));
            if (existingChild is not null)
            {
                // Without replace, a name clash is never written. The response carries the
                // existing item's id and name so the caller can confirm.
                if (!replace)
                {
                    // An item of that name already exists: the caller has to confirm the replacement.
                    return new UploadImageResponse
                    {
                        Success = false,
                        Message = "A media item with this name already exists.",
                        RequiresReplaceConfirmation = true,
                        ExistingId = existingChild.Reference.ItemId,
                        ExistingName = existingChild.Name
                    };
                }

                // Replacing an item needs edit rights on that item, not create rights on the
                // folder.
                if (!ContractBrowseTree.MayEdit(existingChild.Reference))
                {
                    return new UploadImageResponse { Success = false, Message = "Insufficient permissions to update this media item." };
                }

                MediaItemReceipt receipt = await replaceExisting(existingChild).ConfigureAwait(false);
                return new UploadImageResponse
                {
                    Success = true,
                    Message = "Media item updated successfully.",
                    Id = receipt.ItemId,
                    Replaced = true
                };
            }

            // Create rights are checked only for a new item, and only after the name clash check.
            if (!ContractBrowseTree.MayCreate(folderItem.Reference))
            {
                return new UploadImageResponse { Success = false, Message = "Insufficient permissions to upload to this folder." };
            }

            // An upload without a content type is stored as generic binary data.
            string contentType = string.IsNullOrWhiteSpace(mimeType) ? "application/octet-stream" : mimeType;
            // A negative declared size is passed on as null, meaning the size is unknown; zero
            // passes through as zero.
            long? size = declaredSize < 0 ? null : declaredSize;

            ContentMediaUpload upload;
            // Stores that take no direct upload, or that keep media in folders, get the upload
            // addressed by the folder's own reference. Only the other stores need the folder to be
            // a well-known media folder.
            if (!ContractMediaReads.TakesUpload(storeId) || ContractMediaReads.KeepsMediaInFolders(storeId))
            {
                // Uploaded beside the folder's own reference.
                upload = new ContentMediaUpload(folderItem.Reference, itemName, fileName, contentType, data, size);
            }
            else if (ContractTypes.IsWellKnown(storeId, folderItem.Type, ContentWellKnownType.MediaFolder))
            {
                // Addressed through the store and the folder's locale.
                upload = ContentMediaUpload.Into(storeId, folderItem.Reference.Locale, itemName, fileName, contentType, data, size);
            }
            else
            {
                // Anything other than a media folder is refused.
                return new UploadImageResponse { Success = false, Message = "Folder not found." };
            }

            var uploadOutcome = await ContractMediaReads.UploadAsync(upload).ConfigureAwait(false);
            ContentMediaFacts created = ContractMediaReads.FactsOf(uploadOutcome);
            // Null facts mean the upload failed. The failure text comes from the outcome itself.
            if (created == null)
            {
                return new UploadImageResponse { Success = false, Message = ContractMediaReads.FailureOf(uploadOutcome) };
            }
            return new UploadImageResponse { Success = true, Message = "Image uploaded successfully.", Id = created.Reference.ItemId };
        }

        [HttpPost]
        public ActionResult KeepAlive()
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            // Extends the host sign-in ticket of the current request.
            HostSignInTickets.Current?.Extend();

            // For a preview user, the user is read through the session store so that session stays
            // active as well.
            if (PreviewUserHelper.IsPreviewUserLoggedIn())
            {
                _sessions.GetUser();
            }
            return Content("OK");
        }



        /// <summary>
        /// Returns the buttons of the AI generators that apply to fields of the given type key or to
        /// the field itself.
        /// </summary>
        public List<FieldEditButton> GetButtons(string fieldTypeKey, Guid fieldGuid)
        {
            // If the generator store is not registered, or holds no generators, no buttons are
            // returned and no field type lookup happens.
            var generators = ServiceLocator.ServiceProvider.GetService<IAiGeneratorStore>()?.GetAll() ?? new List<AiGeneratorConfig>();
            if (generators.Count == 0)
            {
                return new List<FieldEditButton>();
            }

            var matched = MatchingGenerators(generators, _fieldTypeIds, fieldTypeKey, fieldGuid, unmapped =>
            {
                // Each unmapped field type is logged once; further occurrences are suppressed.
                if (UnmappedGeneratorFieldTypes.TryAdd(unmapped, 0))
                {
                    _traceLog.Error<FieldSerializer>(
                        "Could not resolve field type '" + unmapped + "' for field " + ContentIdFormat.Braced(fieldGuid) + "; AI generator buttons by field type are unavailable for this type. Further occurrences will be suppressed.");
                }
            });

            return matched.Select(x => new FieldEditButton
            {
                Id = x.Id.Value.ToString(),
                Label = x.Label,
                Action = x.Id.Value.ToString(),
                Description = x.Description,
                Icon = Helper.ResolveIconUrl(x.Icon),
                IsGenerator = true,
                Parameters = GetGeneratorParameters(x)
            }).ToList();
        }

        /// <summary>
        /// The generators applicable to a field: those configured for the field's type, resolved
        /// from its type key through the field type ids, and those configured for the field itself.
        /// A type key without a mapping is reported through <paramref name="unmapped"/>.
        /// </summary>
        internal static IReadOnlyList<AiGeneratorConfig> MatchingGenerators(IReadOnlyList<AiGeneratorConfig> generators, IReadOnlyDictionary<string, string> fieldTypeIds, string fieldTypeKey, Guid fieldGuid, Action<string> unmapped)
        {
            Guid? fieldTypeGuid = null;
            // With a null or empty mapping, nothing is reported and only generators configured for
            // this exact field can match.
            if (fieldTypeIds is { Count: > 0 })
            {
                // A null type key is looked up as the empty string. A mapped id that is not a
                // valid GUID counts as unmapped too.
                if (fieldTypeIds.TryGetValue(fieldTypeKey ?? string.Empty, out var fieldTypeId) && Guid.TryParse(fieldTypeId, out var parsedFieldTypeGuid))
                {
                    fieldTypeGuid = parsedFieldTypeGuid;
                }
                else
                {
                    unmapped?.Invoke(fieldTypeKey ?? string.Empty);
                }
            }

            // Null generators are skipped. A generator listed both by field type and by field id
            // is returned once.
            return generators.Where(x => x != null && ((fieldTypeGuid.HasValue && x.FieldTypeIds.Contains(fieldTypeGuid.Value)) || x.FieldIds.Contains(fieldGuid))).ToList();
        }

        private static List<GeneratorParameter> GetGeneratorParameters(AiGeneratorConfig generator)
        {
            return generator.Parameters.Select(parameter =>
            {
                var result = new GeneratorParameter
                {
                    Id = parameter.Key,
                    Label = parameter.Label ?? parameter.Key,
                    Type = string.IsNullOrEmpty(parameter.Type) ? "text" : parameter.Type,
                    Required = parameter.Required,
                    DefaultValue = parameter.DefaultValue,
                    Instructions = parameter.Instructions,
                    Rows = parameter.Rows
                };

                // Options are copied only for select and radio parameters. Other types leave
                // Options unset, whatever their configuration holds.
                if (result.Type == "select" || result.Type == "radio")
                {
                    result.Options = parameter.Options.Select(option => new ParameterOption
                    {
                        Value = option.Value ?? option.Key,
                        Label = option.Label ?? option.Key
                    }).ToList();
                }

                return result;
            }).ToList();
        }


        /// <summary>
        /// Gets the current migration status for the database.
        /// </summary>
        /// <returns>JSON result with migration status information</returns>
        public ActionResult MigrationStatus()
        {
            if (!IsAuthorized())
                return ErrorResult(HttpStatusCode.Unauthorized, "Please login as admin!");
            // Signed in but not an administrator answers 403; not signed in at all answers 401.
            if (!IsAmbientAdministrator())
                return ErrorResult(HttpStatusCode.Forbidden, "Please login as admin!");

            try
            {
                // With no migration service, the result is a JSON null.
                var status = _migrationService?.GetMigrationStatus();
                return JsonResult(status);
            }
            catch (Exception ex)
            {
                // A failure is reported in the body with no pending migrations, so it cannot be
                // mistaken for pending work.
                return JsonResult(new MigrationStatus
                {
                    ErrorMessage = ex.Message,
                    HasPendingMigrations = false,
                    PendingMigrations = new List<string>(),
                    AppliedMigrations = new List<string>()
                });
            }
        }

        /// <summary>
        /// Performs database migrations to upgrade the schema.
        /// </summary>
        /// <returns>JSON result with migration operation results</returns>
        [HttpPost]
        public ActionResult RunMigrations()
        {
            if (!IsAuthorized())
                return ErrorResult(HttpStatusCode.Unauthorized, "Please login as admin!");
            if (!IsAmbientAdministrator())
                return ErrorResult(HttpStatusCode.Forbidden, "Please login as admin!");

            try
            {
                var result = _migrationService?.PerformUpgrade();
                // The backfill runs only after an upgrade that reports success. A null result,
                // from a missing service, skips it.
                if (result?.Success == true)
                    AccountIdBackfillAfterMigrations.Run();
                return JsonResult(result);
            }
            catch (Exception ex)
            {
                // Exceptions from the upgrade or from the backfill both end here with an empty
                // executed list, even if some migrations had already run.
                return JsonResult(new MigrationResult
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                    ExecutedMigrations = new List<string>()
                });
            }
        }
    }
}
