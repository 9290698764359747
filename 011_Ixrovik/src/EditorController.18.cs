/*
 * Editor endpoints that serve the field-lookup dialog, count the other items that refer to given
 * items, and accept image uploads into media. Each action first checks authorization, then
 * validates its input. Bad input gets a status code, or in UploadImage a JSON answer with Success
 * false; otherwise the action returns a JSON payload. GetDropLinkOptions and GetLookupSources both
 * resolve the request's item through ReadStoreContent and ask _editService for the field's lookup
 * choices. The first also applies paging, text, type and scope filters, and builds richer rows
 * through ToLookupItem. UploadImage either replaces an existing media item's file or creates a new
 * item in a folder, with the shell site made ambient throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Mvc;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Sites;

namespace Ixrovik
{
    public partial class EditorController : BaseController
    {
        /// <summary>
        /// Lookup choices for a field, paged and optionally narrowed by text,
        /// content types and scope ("page", "shared" or "all").
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> GetDropLinkOptions(GetDropLinkOptionsRequest request)
        {
            if (!BaseController.IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            // When ReadStoreContent yields null, the request ends with 404 before any page or
            // scope handling.
            ContentItemDescriptor item = ReadStoreContent(request.Item);
            if (item == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.NotFound);
            }

            // The open page defaults to the field's own item (id, store, language). An explicit
            // request.Page overrides it, and its store and language fall back to the item's when
            // blank.
            Guid pageId = item.Id;
            string pageStore = item.StoreId;
            string pageLanguage = item.LanguageName;
            if (request.Page != null)
            {
                // An explicit page must carry a parsable, non-empty id. A page with only a store
                // or language is rejected with 400 and does not fall back to the item.
                if (!request.Page.TryGetId(out pageId) || pageId == Guid.Empty)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "page names the open page by its id.");
                }
                pageStore = String.IsNullOrWhiteSpace(request.Page.Database) ? item.StoreId : request.Page.Database;
                pageLanguage = String.IsNullOrWhiteSpace(request.Page.Language) ? item.LanguageName : request.Page.Language;
            }

            // Scope strings match exactly and case-sensitively. A missing scope passes null on.
            // "page" limits to content owned by the resolved open page at its current version. Any
            // other string, including "Page" or an empty string, gives 400.
            ContentLookupScope scope;
            switch (request.Scope)
            {
                case null:
                    scope = null;
                    break;
                case "all":
                    scope = ContentLookupScope.All;
                    break;
                case "shared":
                    scope = ContentLookupScope.Shared;
                    break;
                case "page":
                    scope = ContentLookupScope.OwnedBy(new ContentRef(pageStore, pageId, pageLanguage, VersionSelector.Current));
                    break;
                default:
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "scope is \"page\", \"shared\" or \"all\".");
            }

            // Blank type names are dropped. If none remain, null is sent below, so an all-blank
            // Types array is sent the same as omitting Types.
            List<string> types = request.Types?.Where(type => !String.IsNullOrWhiteSpace(type)).ToList();

            LookupChoices choices;
            try
            {
                // Pages are fixed at 100 options. A blank continuation is normalized to null, so
                // it is sent the same as no token.
                choices = await _editService.ResolveLookupSourceAsync(item, request.FieldId, new ContentPageRequest(
                    100,
                    String.IsNullOrWhiteSpace(request.Continuation) ? null : request.Continuation,
                    request.Text,
                    scope,
                    types != null && types.Count > 0 ? types : null));
            }
            catch (ArgumentException exception) when (!String.IsNullOrWhiteSpace(request.Continuation))
            {
                // The filter matches only when a continuation token was sent, and the exception
                // message then comes back as 400. Without a token, an ArgumentException propagates
                // out of the action.
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, exception.Message);
            }

            // Continuation and Total are copied from the choices, so the client can send
            // Continuation back as request.Continuation to get the next page.
            return JsonResult(new LookupSourcesResponse
            {
                Items = choices.Options.Select(option => ToLookupItem(option, pageId)).ToList(),
                Database = choices.Database,
                AllowsEmpty = choices.AllowsEmpty,
                Continuation = choices.Continuation,
                Total = choices.Total
            });
        }

        /// <summary>
        /// The items a field's source offers, with the store the picks are written against.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> GetLookupSources(GetDropLinkOptionsRequest request)
        {
            if (!BaseController.IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            ContentItemDescriptor item = ReadStoreContent(request.Item);
            if (item == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.NotFound);
            }

            // Unlike GetDropLinkOptions, no page, scope, text or paging is applied and only Id,
            // Name and the store are returned. An ArgumentException from the service is not caught
            // here.
            LookupChoices choices = await _editService.ResolveLookupSourceAsync(item, request.FieldId);
            return JsonResult(new LookupSourcesResponse
            {
                Items = choices.Options.Select(option => new LookupItemDto { Id = option.Id, Name = option.Name }).ToList(),
                Database = choices.Database
            });
        }

        // One lookup option as the dialog lists it; the owner is marked when it is the open page.
        private static LookupItemDto ToLookupItem(LookupSourceOption option, Guid pageId)
        {
            // Status is the publication value's text, or null when there is none. IsThisPage
            // compares only the owner's item id to pageId, so an owner with that id in another
            // store or language still counts as this page.
            return new LookupItemDto
            {
                Id = option.Id,
                Name = option.Name,
                Value = option.Value,
                Label = option.Label,
                TypeKey = option.TypeKey,
                TypeName = option.TypeName,
                Status = option.Publication?.ToString(),
                Updated = option.Updated,
                Owner = option.Owner == null ? null : new LookupOwnerDto
                {
                    Id = option.Owner.ItemId.ToString(),
                    Name = option.OwnerName,
                    IsThisPage = option.Owner.ItemId == pageId
                },
                Thumbnail = option.Thumbnail
            };
        }

        /// <summary>
        /// For each given item, the number of distinct other items referring to it
        /// (first page of referrers only; AtLeast is set when there are more).
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> GetReferrerCounts(GetReferrerCountsRequest request)
        {
            if (!BaseController.IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            // Here the page must be fully named: a null request or page, an unparsable or empty
            // id, or a blank store or language all give 400.
            var page = request?.Page;
            Guid pageId = Guid.Empty;
            if (page == null || !page.TryGetId(out pageId) || pageId == Guid.Empty
                || String.IsNullOrWhiteSpace(page.Database) || String.IsNullOrWhiteSpace(page.Language))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "page names the open page (id, store, language).");
            }

            // A null Ids becomes empty, empty GUIDs are dropped and duplicates removed before the
            // limit check. For example, three copies of one id count as one against
            // MaxReferrerCounts.
            List<Guid> ids = (request.Ids ?? new List<Guid>()).Where(id => id != Guid.Empty).Distinct().ToList();
            if (ids.Count > MaxReferrerCounts)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, $"At most {MaxReferrerCounts} items per request.");
            }

            // All ids are prefetched in one batch before the loop, which then queries referrers
            // one id at a time in the open page's store and language.
            await PersonReadPrefetch.PrefetchAsync(
                ids.Select(id => new ContentPrefetchName(id, page.Database, null, page.Language)),
                ContractBrowseRows.Stores,
                default).ConfigureAwait(false);

            List<ReferrerCountDto> counts = new List<ReferrerCountDto>(ids.Count);
            foreach (Guid id in ids)
            {
                // Only the first page of at most 1000 referrer rows is read per id, at the current
                // version.
                ContentLinkAnswer answer = await ContractBrowseRows.ReferrersAnswerAsync(
                    new ContentRef(page.Database, id, page.Language, VersionSelector.Current),
                    ContentLinkPageRequest.First(1000),
                    default).ConfigureAwait(false);

                // Others counts distinct source items, excluding the item itself and the open
                // page. For example, rows from A, A, the page and B give 2. If answer is null,
                // Others is null and AtLeast is false. AtLeast is true when more pages exist, and
                // Others is then a lower bound.
                counts.Add(new ReferrerCountDto
                {
                    Id = id.ToString(),
                    Others = answer?.Rows
                        .Select(row => row.Source.ItemId)
                        .Where(source => source != id && source != pageId)
                        .Distinct()
                        .LongCount(),
                    AtLeast = answer != null && !answer.IsLastPage
                });
            }

            return JsonResult(new ReferrerCountsResponse { Items = counts });
        }

        /// <summary>
        /// Upload an image into a media folder, or replace the file of an
        /// existing media item when <paramref name="replaceItemId"/> is given.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> UploadImage(string store, string folder, string replaceItemId, string language, int? version, bool replace, string expectedRevision)
        {
            if (!BaseController.IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            // store is checked only after authorization and is required for both the replace path
            // and the folder path.
            if (String.IsNullOrWhiteSpace(store))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "store is required: the content store of the media folder or media item");
            }

            // Only Request.Files[0] is ever used. With no file, or a null or empty first file,
            // control falls through to the final "No file uploaded." answer.
            if (Request.Files.Count > 0)
            {
                // The shell site stays ambient for the whole upload and is left when the using
                // block ends, including on the early returns inside it.
                using (AmbientSites.Enter(AmbientSites.GetByName("shell")))
                {
                    var file = Request.Files[0];
                    if (file != null && file.ContentLength > 0)
                    {
                        // The store name from the request is turned into the store id that both
                        // paths use.
                        string storeId = ContractBrowseTree.StoreIdNamed(store);

                        // A non-empty replaceItemId selects replacement. Every branch of that path
                        // returns, so folder and replace are then ignored.
                        if (!String.IsNullOrWhiteSpace(replaceItemId))
                        {
                            if (!Guid.TryParse(replaceItemId, out Guid mediaItemId))
                            {
                                return JsonResult(new UploadImageResponse
                                {
                                    Success = false,
                                    Message = "Invalid media item ID."
                                });
                            }

                            // Failures inside this try, whether lookup, permission or replace,
                            // come back as JSON with Success false, not as HTTP errors. Thrown
                            // exceptions are also written to the trace log with their type name
                            // and message.
                            try
                            {
                                ContentStub media = ContractBrowseTree.Describe(storeId, mediaItemId, language);
                                if (media == null)
                                {
                                    return JsonResult(new UploadImageResponse
                                    {
                                        Success = false,
                                        Message = "Media item not found."
                                    });
                                }

                                if (!ContractBrowseTree.MayEdit(media.Reference))
                                {
                                    return JsonResult(new UploadImageResponse
                                    {
                                        Success = false,
                                        Message = "Insufficient permissions to update this media item."
                                    });
                                }

                                // The target version comes from the optional version parameter
                                // through AtShownVersion. expectedRevision is handed to
                                // ReplaceMediaAsync along with the file.
                                MediaItemReceipt receipt = await ReplaceMediaAsync(media, ContractMediaReads.AtShownVersion(media.Reference, version), file, expectedRevision);
                                return JsonResult(new UploadImageResponse
                                {
                                    Success = true,
                                    Message = "Media item updated successfully.",
                                    Id = receipt.ItemId,
                                    Replaced = true
                                });
                            }
                            catch (Exception exception)
                            {
                                _traceLog.Warn<EditorController>($"Media replace of {replaceItemId} refused: {exception.GetType().Name}: {exception.Message}");
                                return JsonResult(new UploadImageResponse
                                {
                                    Success = false,
                                    Message = exception.Message
                                });
                            }
                        }

                        // A new upload needs a GUID folder id. The folder's existence is not
                        // checked here; the id is passed to UploadIntoFolderAsync.
                        if (!Guid.TryParse(folder, out Guid folderId))
                        {
                            return JsonResult(new UploadImageResponse
                            {
                                Success = false,
                                Message = "Invalid folder ID."
                            });
                        }

                        try
                        {
                            // The proposed media name is based on the file name without its
                            // extension, within the resolved store.
                            string name = ContractMediaReads.ProposeName(storeId, Path.GetFileNameWithoutExtension(file.FileName));
                            // Rewinding a seekable stream makes the upload read from its first
                            // byte, whatever has read it before.
                            if (file.InputStream.CanSeek)
                            {
                                file.InputStream.Position = 0;
                            }

                            // replace is passed straight through. The callback, when invoked with
                            // an item, writes the same file onto it through ReplaceMediaAsync with
                            // the same expectedRevision.
                            UploadImageResponse response = await UploadIntoFolderAsync(
                                storeId, folderId, name, file.FileName, file.ContentType, file.InputStream, file.ContentLength, replace,
                                created => ReplaceMediaAsync(created, created.Reference, file, expectedRevision));
                            return JsonResult(response);
                        }
                        catch (Exception exception)
                        {
                            // Unlike the replace path, exceptions here are answered but not
                            // trace-logged.
                            return JsonResult(new UploadImageResponse
                            {
                                Success = false,
                                Message = exception.Message
                            });
                        }
                    }
                }
            }

            // This answer is also reached when the first file is null or empty, not only when no
            // file was sent.
            return JsonResult(new UploadImageResponse
            {
                Success = false,
                Message = "No file uploaded."
            });
        }
    }
}
