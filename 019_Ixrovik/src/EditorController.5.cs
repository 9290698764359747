/*
 * Serves the editor's JSON endpoints for tree children, full or stub item data, language and
 * version lists with publishing data, field generator buttons, media uploads and session
 * keep-alive. Nearly every endpoint first passes the requested item descriptors through
 * _reviewAccessService.FilterAuthorizedItems and works only on what comes back. Item payloads are
 * streamed straight to Response.OutputStream with a Utf8JsonWriter, inside a switch to the "shell"
 * site context. The private helpers are shared between endpoints: GetFilteredChildren feeds both
 * Children and GetItemDto, and SerializeItem backs both Items and ItemStubs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Utils;
using Ixrovik.Reviews;
using Sitecore;
using Sitecore.Abstractions;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Publishing;
using Sitecore.Publishing.Pipelines.Publish;
using Sitecore.Resources;
using Sitecore.Resources.Media;
using Sitecore.Security.Authentication;
using Sitecore.Security.Domains;
using Sitecore.Sites;
using Sitecore.Workflows;
using Sitecore.Workflows.Simple;
using HttpGetAttribute = System.Web.Http.HttpGetAttribute;
using HttpPostAttribute = System.Web.Http.HttpPostAttribute;
using FromUriAttribute = System.Web.Http.FromUriAttribute;
using FromBodyAttribute = System.Web.Http.FromBodyAttribute;

namespace Ixrovik
{
    public partial class EditorController : BaseController
    {
        /// <summary>
        /// Returns the children of one item as ItemDto objects, keeping only children the review
        /// access service allows and, when templateIds is given, only children whose template
        /// ItemSerializer.InheritsFrom accepts. The include list is comma separated, so
        /// "path,idPath" adds both path forms to each DTO.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> Children([FromUri] Guid itemId, [FromUri] Guid[] templateIds, [FromUri] string language, [FromUri] string include, [FromUri] string database = "master")
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }
            // A blank database argument falls back to "master", the same as when the argument is
            // left out.
            var databaseName = string.IsNullOrWhiteSpace(database) ? "master" : database;
            Item item;

            // An empty language or "*" loads the item without naming a language, so the database
            // picks it; any other value must parse as a language name.
            if (string.IsNullOrWhiteSpace(language) || language == "*")
            {
                item = Database.GetDatabase(databaseName).GetItem(ID.Parse(itemId));
            }
            else
            {
                item = Database.GetDatabase(databaseName).GetItem(ID.Parse(itemId), Language.Parse(language));
            }

            if (item == null)
            {
                // A missing item gives a null result rather than a status code, unlike the access
                // failure below, which gives 403.
                return null;
            }
            // Check review access for parent
            var parentDescriptor = new ItemDescriptor(item);
            // The parent is checked on its own first, so a caller without access to it gets 403
            // even if some of its children would pass.
            var authorizedParent = await _reviewAccessService.FilterAuthorizedItems(new[] { parentDescriptor }, null);
            if (authorizedParent.Count == 0)
            {
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Access denied");
            }
            // When this setting is false, GetItemDto reports HasChildren as true for every node
            // instead of loading each child's own children.
            var checkForChildren = Settings.GetBoolSetting("ContentEditor.CheckHasChildrenOnTreeNodes", true);
            // Null templateIds stays null, and GetFilteredChildren reads null as "no template
            // filter".
            var templateIDs = templateIds?.Select(ID.Parse).ToList();
            var items = GetFilteredChildren(item, templateIDs);

            // Filter children by access
            var childDescriptors = items.Select(x => new ItemDescriptor(x)).ToArray();
            var authorizedChildren = await _reviewAccessService.FilterAuthorizedItems(childDescriptors, null);
            // The authorized descriptors come back as string ids, so they are matched against each
            // child's Guid.ToString() ignoring case; a child whose id is not in the set is
            // dropped.
            var authorizedChildIds = new HashSet<string>(authorizedChildren.Select(x => x.Id), StringComparer.OrdinalIgnoreCase);
            var authorizedItems = items.Where(x => authorizedChildIds.Contains(x.ID.Guid.ToString())).ToList();
            var includes = include?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
            // Grouping by ID keeps only the first item for any ID that occurs more than once, so
            // each child appears a single time in the result.
            var data = authorizedItems.GroupBy(x => x.ID).Select(x => GetItemDto(x.First(), templateIDs, checkForChildren, includes)).ToList();
            return JsonResult(data);
        }

        /// <summary>
        /// Streams the full serialized form of each authorized item, fields included, as one JSON
        /// array. PageItem is passed to the access service as context for deciding which items are
        /// allowed.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> Items([FromBody] ItemsRequest request)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }
            // A null request or null item list becomes an empty array, which leads to an empty
            // JSON array.
            var itemDescriptors = request?.Items ?? new ItemDescriptor[0];
            var pageItem = request?.PageItem;
            var isPreviewUser = PreviewUserHelper.IsPreviewUserLoggedIn();
            
            // Filter authorized items - preview users can only access their allowed items
            var authorizedDescriptors = await _reviewAccessService.FilterAuthorizedItems(itemDescriptors, pageItem);
            
            // If preview user and no items authorized, return forbidden
            if (authorizedDescriptors.Count == 0 && itemDescriptors != null && itemDescriptors.Length > 0)
            {
                // Only preview users get 403 when every requested item is refused; other users get
                // an empty array in the same case.
                if (isPreviewUser)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Access denied to requested items");
                }
            }
            
            // Descriptors that Helper.GetItem cannot resolve are dropped here, so the array may
            // hold fewer entries than were requested.
            var items = authorizedDescriptors.Select(Helper.GetItem).Where(x=>x!=null).ToList();
            
            // Serialize the items in the shell context, in particular to get a proper Site item.
            var shellSite = SiteContextFactory.GetSiteContext("shell");
            using (new SiteContextSwitcher(shellSite))
            {
                var context = new ItemSerializationContext();
                // The JSON body is written directly to the response stream, and the returned 200
                // result adds no body of its own.
                Response.ContentType = "application/json";
                
                // write json using system.text.json
                using var writer = new System.Text.Json.Utf8JsonWriter(Response.OutputStream);
                writer.WriteStartArray();
                foreach (var item in items)
                {
                    if (item == null)
                        writer.WriteNullValue();
                    else
                        SerializeItem(item, writer, context, true);
                }
                writer.WriteEndArray();
                return new HttpStatusCodeResult(HttpStatusCode.OK);
            }
        }
        
        /// <summary>
        /// Same flow as Items, but each entry carries only the basic, locking and access attributes
        /// and no field values. There is also no preview-user 403 here: when nothing is authorized,
        /// the caller simply gets an empty array.
        /// </summary>
        [HttpPost]
                public async Task<ActionResult> ItemStubs([FromBody] ItemStubsRequest request)
                {
                    if (!IsAuthorized())
                    {
                        return new HttpUnauthorizedResult();
                    }
                    
                    var itemDescriptors = request?.Items ?? Array.Empty<ItemDescriptor>();
                    var pageItem = request?.PageItem;
                    
                    // Filter authorized items - preview users can only access their allowed items
                    var authorizedDescriptors = await _reviewAccessService.FilterAuthorizedItems(itemDescriptors, pageItem);
                    
                    var items = authorizedDescriptors.Select(Helper.GetItem).Where(x=>x!=null).ToList();
                    
                    // Serialize the items in the shell context, in particular to get a proper Site item.
                    var shellSite = SiteContextFactory.GetSiteContext("shell");
                    using (new SiteContextSwitcher(shellSite))
                    {
                        var context = new ItemSerializationContext();
                        Response.ContentType = "application/json";
                        
                        // write json using system.text.json
                        using var writer = new System.Text.Json.Utf8JsonWriter(Response.OutputStream);
                        writer.WriteStartArray();
                        foreach (var item in items)
                        {
                            if (item == null)
                                writer.WriteNullValue();
                            else
                                SerializeItem(item, writer, context, false);
                        }
                        writer.WriteEndArray();
                        return new HttpStatusCodeResult(HttpStatusCode.OK);
                    }
                }

                /// <summary>
                /// Writes one item as a JSON object. includeFields decides whether the editor field
                /// list is added, which is the only difference between the Items and ItemStubs
                /// output.
                /// </summary>
                private void SerializeItem(Item item, System.Text.Json.Utf8JsonWriter writer, ItemSerializationContext context, bool includeFields)
                {
                    writer.WriteStartObject();
                    _itemSerializer.WriteBasicItemAttributes(writer, item, true, true);
                    _itemSerializer.WriteLockingAndAccessAttributes(writer, item);
                    if (includeFields)
                    {
                        // ReadAll loads every field defined for the item, so the list passed on
                        // holds all template fields, not just the ones already loaded.
                        item.Fields.ReadAll();
                        // Context.Site here is the shell site, because both callers wrap this call
                        // in a SiteContextSwitcher.
                        _itemSerializer.WriteFieldsForEditor(writer, item.Fields.ToList(), Context.Site, context);
                    }
                    writer.WriteEndObject();
                }

        /// <summary>
        /// A null templateSelection returns every direct child. Otherwise a child is kept only when
        /// ItemSerializer.InheritsFrom accepts it for the given template IDs.
        /// </summary>
        private static List<Item> GetFilteredChildren(Item item, List<ID> templateSelection)
        {
            var children = item.Children.Where(x => templateSelection == null || ItemSerializer.InheritsFrom(x, templateSelection)).ToList();

            return children;
        }

        /// <summary>
        /// Writes one JSON object holding a languages array, optional itemPublishingRestrictions
        /// and publishingTargets sections, and a versions array. The two flags on the request
        /// decide whether the optional sections are written at all.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> GetLanguagesAndVersions([FromBody] GetLanguagesAndVersionsRequest itemDescriptor)
        {
            var authorized = await _reviewAccessService.FilterAuthorizedItems(new[] { itemDescriptor }, null);
            if (authorized.Count == 0) return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Access denied");
            // The item is loaded only after the access check passes, so an unknown item that fails
            // the check gets 403 rather than 404.
            var item = _editService.GetItem(itemDescriptor);

            if (item == null) return new HttpStatusCodeResult(HttpStatusCode.NotFound);
            Response.ContentType = "application/json";

            using var writer = new System.Text.Json.Utf8JsonWriter(Response.OutputStream);
            var languages = item.Languages;
            writer.WriteStartObject();

            writer.WriteStartArray("languages");
            foreach (var lang in languages)
            {
                writer.WriteStartObject();
                writer.WriteString("languageCode", lang.Name);
                // When there is no country code, the language code is used in its place, and
                // either is lowercased, so the client always gets a lowercase code.
                writer.WriteString("countryCode", (LanguageUtils.GetCountryCode(lang) ?? LanguageUtils.GetLanguageCode(lang)).ToLowerInvariant());
                // Only the text before the first colon of the display name is kept, e.g. "A:B"
                // becomes "A"; a name with no colon is kept whole.
                writer.WriteString("name", lang.GetDisplayName().Split(new[] { ':' })[0]);
                // This is the count of versions in that language, so a language with no versions
                // reports 0.
                writer.WriteNumber("versions", item.Versions.GetVersionNumbers(lang).Length);
                writer.WriteString("icon", Images.GetThemedImageSource(lang.GetIcon(item.Database)));
                writer.WriteEndObject();
            }
            writer.WriteEndArray();

            // Optionally include publishing restrictions for this item/language.
            if (itemDescriptor.IncludePublishingRestrictions)
            {
                writer.WritePropertyName("itemPublishingRestrictions");
                writer.WriteStartObject();

                // Item-level restrictions are read from the item as loaded, and each helper writes
                // both a value and the field's ID so the client can edit that field later.
                WritePublishingCheckboxField(writer, item,
                    fieldName: "__Never publish",
                    valuePropertyName: "neverPublish",
                    fieldIdPropertyName: "neverPublishFieldId");

                WritePublishingDateField(writer, item,
                    fieldName: "__Publish",
                    valuePropertyName: "publish",
                    fieldIdPropertyName: "publishFieldId");

                WritePublishingDateField(writer, item,
                    fieldName: "__Unpublish",
                    valuePropertyName: "unpublish",
                    fieldIdPropertyName: "unpublishFieldId");
                
                writer.WriteEndObject();
            }

            if (itemDescriptor.IncludePublishingTargets)
            {
                writer.WriteStartArray("publishingTargets");
                foreach (var target in PublishItemService.GetPublishingTargets(item))
                {
                    writer.WriteStartObject();
                    writer.WriteString("name", target.Name);
                    writer.WriteString("targetDatabase", target.TargetDatabase);
                    writer.WriteString("status", target.Status);
                    writer.WriteString("message", target.Message);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }

            writer.WriteStartArray("versions");
            // Versions are listed for the loaded item's language; per-version restrictions are
            // read from each version item, not from the item loaded above.
            foreach (var ver in item.Versions.GetVersions())
            {
                var updated = ver.Statistics.Updated;
                // A version that has never been updated reports DateTime.MinValue, so its creation
                // time is used instead.
                if (updated == DateTime.MinValue) updated = ver.Statistics.Created;
                writer.WriteStartObject();
                writer.WriteNumber("version", ver.Version.Number);
                // write "updated" using raw JSON value to conserve compatibility with browsers
                writer.WritePropertyName("updated");
                // The date is serialized by Newtonsoft.Json and inserted as a raw value, so its
                // JSON format follows Newtonsoft's date settings rather than System.Text.Json's.
                writer.WriteRawValue(JsonConvert.SerializeObject(updated));
                writer.WriteString("updatedBy", ver.Statistics.UpdatedBy);

                // Optionally include per-version publishing restrictions.
                if (itemDescriptor.IncludePublishingRestrictions)
                {
                    writer.WritePropertyName("publishingRestrictions");
                    writer.WriteStartObject();

                    WritePublishingCheckboxField(writer, ver,
                        fieldName: "__Hide version",
                        valuePropertyName: "hideVersion",
                        fieldIdPropertyName: "hideVersionFieldId");

                    WritePublishingDateField(writer, ver,
                        fieldName: "__Valid from",
                        valuePropertyName: "validFrom",
                        fieldIdPropertyName: "validFromFieldId");

                    WritePublishingDateField(writer, ver,
                        fieldName: "__Valid to",
                        valuePropertyName: "validTo",
                        fieldIdPropertyName: "validToFieldId");

                    writer.WriteEndObject();
                }

                writer.WriteEndObject();
            }
            writer.WriteEndArray();

            writer.WriteEndObject();

            return new HttpStatusCodeResult(HttpStatusCode.OK);
        }

        /// <summary>
        /// Writes a boolean for a checkbox-style field and its ID. A field that is not found gives
        /// false with a null ID, and so does a field with an empty value.
        /// </summary>
        private static void WritePublishingCheckboxField(System.Text.Json.Utf8JsonWriter writer, Item item, string fieldName, string valuePropertyName, string fieldIdPropertyName)
        {
            var field = item.Fields[fieldName];
            if (field == null)
            {
                writer.WriteBoolean(valuePropertyName, false);
                writer.WriteNull(fieldIdPropertyName);
                return;
            }

            var raw = field.Value ?? string.Empty;
            var normalized = raw.Trim().ToLowerInvariant();
            // The value is trimmed and lowercased first, so " TRUE " and "Yes" count as checked,
            // while "0", "" or any other text count as unchecked.
            var isChecked = normalized == "1" || normalized == "true" || normalized == "yes";
            writer.WriteBoolean(valuePropertyName, isChecked);
            writer.WriteString(fieldIdPropertyName, field.ID.Guid.ToString());
        }

        /// <summary>
        /// Writes a date field's raw stored string and its ID without parsing the date. A missing
        /// field gives null for both properties, while a blank value gives a null value but still
        /// writes the ID.
        /// </summary>
        private static void WritePublishingDateField(System.Text.Json.Utf8JsonWriter writer, Item item, string fieldName, string valuePropertyName, string fieldIdPropertyName)
        {
            var field = item.Fields[fieldName];
            if (field == null)
            {
                writer.WriteNull(valuePropertyName);
                writer.WriteNull(fieldIdPropertyName);
                return;
            }

            var raw = field.Value;
            if (string.IsNullOrWhiteSpace(raw))
            {
                writer.WriteNull(valuePropertyName);
            }
            else
            {
                // The raw string goes out unchanged, so the client must parse the stored date
                // format itself.
                writer.WriteString(valuePropertyName, raw);
            }
            writer.WriteString(fieldIdPropertyName, field.ID.Guid.ToString());
        }

        /// <summary>
        /// Returns the generator buttons for one field of an item, after the item passes the review
        /// access check. An item that cannot be resolved gives 400 rather than 404.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> FieldButtons([FromBody] FieldDescriptor fieldDescriptor)
        {
            var authorized = await _reviewAccessService.FilterAuthorizedItems(new[] { fieldDescriptor.Item }, null);
            if (authorized.Count == 0) return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Access denied");
            var item = Helper.GetItem(fieldDescriptor.Item);
            if (item == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            // FieldId is parsed as a Sitecore ID and used to pick the field from the item's field
            // collection.
            var field = item.Fields[ID.Parse(fieldDescriptor.FieldId)];
            return JsonResult(GetButtons(field));
        }

        /// <summary>
        /// Creates a media item in the master database under the folder named by the folder
        /// argument, using only the first uploaded file. Every outcome is returned as an
        /// UploadImageResponse with Success and Message, never as an error status.
        /// </summary>
        [HttpPost]
        public ActionResult Upload(string folder)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            if (Request.Files.Count > 0)
            {
                // Switch to site context to fix a known bug with incorrect uploader source folders
                using var tmp = new SiteContextSwitcher(SiteContextFactory.GetSiteContext("shell"));

                var file = Request.Files[0];

                // A file that is present but has zero length falls through to the "No file
                // uploaded." response.
                if (file != null && file.ContentLength > 0)
                {
                    if (ID.TryParse(folder, out ID folderId))
                    {
                        try
                        {
                            // 1. Ensure filename is safe
                            var proposedName = ItemUtil.ProposeValidItemName(Path.GetFileNameWithoutExtension(file.FileName));
                            var database = Factory.GetDatabase("master");
                            var folderItem = database.GetItem(folderId);

                            // 2. Ensure no name clash
                            if (folderItem.Children[proposedName] != null)
                            {
                                // On a clash a number is added, one above the highest
                                // CountOccurrences result among the folder's children; e.g. if
                                // that maximum is 2, "photo" becomes "photo 3".
                                var num = folderItem.Children.Any() ? folderItem.Children.Max(x => CountOccurrences(x.Name, proposedName)) : 0;
                                proposedName = proposedName + " " + (num + 1);
                            }

                            // 3. Create from local file
                            var mco = new MediaCreatorOptions
                            {
                                FileBased = false,
                                IncludeExtensionInItemName = false,
                                OverwriteExisting = false,
                                Versioned = false,
                                Destination = $"{folderId}/{proposedName}",
                                Database = database
                            };

                            var creator = new MediaCreator();
                            var img = creator.CreateFromStream(file.InputStream, file.FileName, mco);

                            return JsonResult(new UploadImageResponse { Success = true, Message = "Image uploaded successfully.", Id = img.ID.Guid });
                        }
                        catch (Exception ex)
                        {
                            // Any exception from lookup or creation is reported as a failed
                            // response carrying the exception message.
                            return JsonResult(new UploadImageResponse { Success = false, Message = ex.Message });
                        }
                    }
                    else
                    {
                        return JsonResult(new UploadImageResponse { Success = false, Message = "Invalid folder ID." });
                    }
                }
            }

            return JsonResult(new UploadImageResponse { Success = false, Message = "No file uploaded." });
        }

        /// <summary>
        /// Builds the tree-node DTO for one item. Paths are filled only when includes contains the
        /// exact, case-sensitive strings "path" or "idPath".
        /// </summary>
        private static ItemDto GetItemDto(Item x, List<ID> templateSelection, bool checkForChildren, string[] includes)
        {
            var d = new ItemDto
            {
                Name = x.Name,
                DisplayName = x.DisplayName,
                Id = x.ID.Guid,
                HasChildren = !checkForChildren || GetFilteredChildren(x, templateSelection).Count > 0,
                TemplateId = x.TemplateID.Guid,
                TemplateName = x.TemplateName,
                Icon = Helper.GetItemIcon(x),
                Language = x.Language.Name,
                Version = x.Version.Number,
                HasLayout = Helper.HasLayout(x),
                Path = includes.Contains("path") ? x.Paths.Path : null,
                IdPath = includes.Contains("idPath") ? x.Paths.LongID : null,
            };

            // Only image media items get the thumbnail and preview URLs (140 and 500 pixel
            // bounds), the download URL and the raw Width, Height, Size, Updated and UpdatedBy
            // field strings.
            if (ItemSerializer.IsImageMediaItem(x))
            {
                d.ThumbUrl = Helper.GetImageUrl(x, 140, 140);
                d.PreviewUrl = Helper.GetImageUrl(x, 500, 500);
                d.DownloadUrl = MediaManager.GetMediaUrl(new MediaItem(x), Helper.GetEditorMediaUrlBuilderOptions(null, null));
                d.Width = x["Width"];
                d.Height = x["Height"];
                d.Size = x["Size"];
                d.Updated = x[FieldIDs.Updated];
                d.UpdatedBy = x[FieldIDs.UpdatedBy];
            }

            return d;
        }

        /// <summary>
        /// Keeps an editor session alive once the request is authorized and the browser is still
        /// allowed for the current user. Otherwise it returns the session-revoked result without
        /// renewing anything.
        /// </summary>
        public ActionResult KeepAlive()
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }
            if (!_sessions.IsBrowserAllowedForUser(Context.User?.Name, GetRequestBrowserId()))
            {
                return SessionRevokedResult();
            }

            var ticketId = _ticketManager.GetCurrentTicketId();
            // Relogin on the current ticket id renews the login ticket, so an editor with the page
            // open is not logged out.
            _ticketManager.Relogin(ticketId);
            return Content("OK");
        }

        /// <summary>
        /// Builds the generator buttons for a field. The generator list is cached per field item
        /// Uri under the "generators" key, and the filtering for this particular field is done on
        /// every call.
        /// </summary>
        public List<FieldEditButton> GetButtons(Field field)
        {
            var generatorItems = MicroCache.GetCachedValue(
                "generators",
                field.Item.Uri,
                () => _ixrovikSettings.GetIxrovikSettingsItems(field.InnerItem)
                    .SelectMany(GeneratorsCache.GetValue));

            return generatorItems
                .Where(x => GeneratorApplies(x, field))
                .Select(x => new FieldEditButton
                {
                    Id = x.ID.Guid.ToString(),
                    Label = x["Label"],
                    Action = x.ID.Guid.ToString(),
                    Description = x["Description"],
                    Icon = Helper.GetItemIcon(x),
                    IsGenerator = true,
                    Parameters = GetGeneratorParameters(x)
                })
                .ToList();
        }

        /// <summary>
        /// A generator applies when its "Field Types" value contains the field type's mapped id, or
        /// its "Fields" value contains the field's ID. Both are case-insensitive substring checks
        /// on the raw field text.
        /// </summary>
        private bool GeneratorApplies(Item generatorItem, Field field)
        {
            if (generatorItem == null) return false;

            if (_fieldTypeIds.TryGetValue(field.TypeKey, out string fieldTypeId))
            {
                return generatorItem["Field Types"].IndexOf(fieldTypeId, StringComparison.OrdinalIgnoreCase) >= 0 || generatorItem["Fields"].IndexOf(field.ID.ToString(), StringComparison.OrdinalIgnoreCase) >= 0;
            }
            else
            {
                // A field type with no entry in _fieldTypeIds is logged and excluded, so such a
                // field shows no generator buttons at all.
                _traceLog.Error<FieldSerializer>($"Could not get field type item for field {field.ID}");
                return false;
            }

        }

        /// <summary>
        /// Builds the parameter list from the generator's children that use the parameter template,
        /// in the order of their sort order. Options are added only for "select" and "radio"
        /// parameters.
        /// </summary>
        private List<GeneratorParameter> GetGeneratorParameters(Item generatorItem)
        {
            var parameters = new List<GeneratorParameter>();
            
            // Get parameter child items
            var parameterItems = generatorItem.Children
                .Where(x => x.TemplateID == Ids.AiGeneratorParameterTemplateId)
                .OrderBy(x => x.Appearance.Sortorder);
            
            foreach (var paramItem in parameterItems)
            {
                var parameter = new GeneratorParameter
                {
                    Id = paramItem.Name,
                    Label = paramItem["Label"] ?? paramItem.DisplayName,
                    Type = string.IsNullOrEmpty(paramItem["Type"]) ? "text" : paramItem["Type"],
                    Required = paramItem["Required"] == "1",
                    DefaultValue = paramItem["Default Value"],
                    Instructions = paramItem["Instructions"]
                };
                
                // Parse Rows value as integer for textarea
                if (int.TryParse(paramItem["Rows"], out var rows) && rows > 0)
                {
                    parameter.Rows = rows;
                }
                
                // If this is a select or radio parameter, get its options
                if (parameter.Type == "select" || parameter.Type == "radio")
                {
                    // Options come from children with the option template, also in sort order, and
                    // Value and Label fall back to the option's name and display name.
                    var optionItems = paramItem.Children
                        .Where(x => x.TemplateID == Ids.AiGeneratorParameterOptionTemplateId)
                        .OrderBy(x => x.Appearance.Sortorder);
                    
                    foreach (var optionItem in optionItems)
                    {
                        parameter.Options.Add(new ParameterOption
                        {
                            Value = optionItem["Value"] ?? optionItem.Name,
                            Label = optionItem["Label"] ?? optionItem.DisplayName
                        });
                    }
                }
                
                parameters.Add(parameter);
            }
            
            return parameters;
        }

        /// <summary>
        /// Collects every descendant of the settings item at any depth that uses the generator
        /// template, not just its direct children.
        /// </summary>
        private static IList<Item> GetGeneratorsList(Item settingsItem)
        {
            return settingsItem.Axes.GetDescendants()
                .Where(x => x.TemplateID == Ids.AiGeneratorTemplateId)
                .ToList();
        }
    }
}
