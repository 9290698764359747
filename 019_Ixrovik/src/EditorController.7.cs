/*
 * Imports items from YAML, either under a target item or back under their original parents, and
 * holds shared helpers for the editor controller. ImportItems runs authorization, license, size
 * and permission checks, then parses the YAML and checks for conflicts in the chosen mode. With
 * security disabled, it then restores each root item together with its descendants and reports a
 * result for each item. EditOperationModelBinder turns a JSON body into the EditOperation subtype
 * named by its "type" property. GetCachedItem memoizes item lookups in a dictionary the caller
 * supplies, and GetItemNameNumber reads a trailing number from names such as "Placeholder 7".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Services;
using Ixrovik.Utils;
using Ixrovik.Utils.Yaml;
using Sitecore;
using Sitecore.Collections;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Data.Query;
using Sitecore.Data.SqlServer;
using Sitecore.Data.Templates;
using Sitecore.Data.Validators;
using Sitecore.Exceptions;
using Sitecore.Globalization;
using Sitecore.IO;
using Sitecore.Install;
using Sitecore.Install.Framework;
using Sitecore.Install.Items;
using Sitecore.Install.Security;
using Sitecore.Install.Utils;
using Sitecore.Jobs;
using Sitecore.Layouts;
using Sitecore.Links;
using Sitecore.Links.UrlBuilders;
using Sitecore.Publishing;
using Sitecore.SecurityModel;
using Sitecore.StringExtensions;
using Sitecore.Text;
using Sitecore.Web;
using Sitecore.Web.Authentication;
using Sitecore.Web.UI.HtmlControls;
using Sitecore.Web.UI.XamlSharp.Continuations;

namespace Ixrovik;

public partial class EditorController : BaseController
{
    /// <summary>
    /// Imports items from YAML serialization
    /// </summary>
    /// <param name="request">Import items request containing YAML content and target item ID</param>
    /// <returns>JSON action result containing information about the imported items</returns>
    [System.Web.Http.HttpPost]
    public ActionResult ImportItems([FromBody] ImportItemsRequest request)
    {
        // Authorization is checked first, so callers who fail it get 401 before any license,
        // request or database work happens.
        if (!IsAuthorized()) return new HttpUnauthorizedResult();

        try
        {
            // EnsureValidLicense signals failure by throwing; only UnauthorizedAccessException is
            // turned into 403 here, and any other exception escapes the action because this sits
            // outside the main try.
            EnsureValidLicense();
        }
        catch (UnauthorizedAccessException ex)
        {
            _traceLog.Warn<EditorController>($"License validation failed: {ex.Message}");
            return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
        }

        // Validate request
        if (request == null || string.IsNullOrWhiteSpace(request.Yaml))
        {
            // A null request and empty or whitespace YAML get the same 400 response.
            return ErrorResult(HttpStatusCode.BadRequest, "No YAML content provided");
        }

        // A target is required in both modes, even when items go back to their original parents,
        // because it supplies the database that every lookup and restore uses.
        if (request.TargetItem == null)
        {
            return ErrorResult(HttpStatusCode.BadRequest, "No target item specified");
        }

        // From here on, any exception not handled further in becomes a 500 that includes the
        // exception message.
        try
        {
            // Validate size before processing
            var maxSizeKB = _ixrovikSettings.GetMaxImportExportSizeKB(Database.GetDatabase("master").GetRootItem());
            // The limit is read from settings against the master database root item, and the long
            // literal makes the product a long. Example: 512 KB gives 524288 bytes.
            var maxSizeBytes = maxSizeKB * 1024L;
            // Size is measured in UTF-8 bytes, not characters, so a multi-byte character counts
            // more than once toward the limit.
            var actualSizeBytes = Encoding.UTF8.GetByteCount(request.Yaml);

            if (actualSizeBytes > maxSizeBytes)
            {
                // Reported in KB with one decimal: 600000 bytes gives 585.9375, printed as 585.9.
                var actualSizeKB = actualSizeBytes / 1024.0;
                return ErrorResult(HttpStatusCode.BadRequest, $"Import YAML exceeds the maximum allowed size of {maxSizeKB} KB (actual: {actualSizeKB:F1} KB). Split the YAML and try again.");
            }

            // Get target item
            Item targetItem = Helper.GetItem(request.TargetItem);
            if (targetItem == null)
            {
                // Helper.GetItem returning null for the descriptor gives 404.
                return ErrorResult(HttpStatusCode.NotFound, "Target item not found");
            }

            // Check if user has access to create items under target item
            if (!targetItem.Access.CanCreate())
            {
                // Create permission on the target is checked here, before the SecurityDisabler
                // block below, because access checks are off inside that block.
                return ErrorResult(HttpStatusCode.Forbidden, "You do not have permission to create items under the target item");
            }

            // Deserialize YAML to get items
            ItemYamlSerializer serializer = new ItemYamlSerializer();
            // The callback only logs a document that fails to parse, with its document index; it
            // does not stop the import.
            var parsedResult = serializer.ParseYamlItems(
                request.Yaml,
                (docIndex, ex) => _traceLog.Warn<EditorController>($"Failed to read YAML item from document {docIndex}: {ex.Message}"));

            var serializedItems = parsedResult.Items;

            // An empty item list, whatever the cause, is rejected with 400 before any validation
            // or writes.
            if (serializedItems.Items.Count == 0)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "No valid items found in YAML");
            }

            // Validate items based on restore mode
            if (request.RestoreToOriginalParents)
            {
                // Restore mode - validate parents exist and items don't exist
                var missingParents = new List<string>();
                // These lists hold readable messages, not items; they only feed the error
                // responses built below.
                var existingItems = new List<string>();
                var deniedParents = new List<string>();

                // Restore mode checks every serialized item, not just roots. Its parent must
                // already exist in the target's database and allow create, and its own ID must not
                // already be in use.
                foreach (var item in serializedItems.Items)
                {
                    // Check if parent exists
                    var parentItem = targetItem.Database.GetItem(new ID(item.ParentId));
                    if (parentItem == null)
                    {
                        var itemName = item.Name ?? item.Id.ToString();
                        // The expected parent path is the item's path up to its last slash, so
                        // /sitecore/content/Home/Page gives /sitecore/content/Home; with no path
                        // or no slash it is Unknown.
                        var expectedPath = item.Path != null && item.Path.Contains('/')
                            ? item.Path.Substring(0, item.Path.LastIndexOf('/'))
                            : "Unknown";
                        missingParents.Add($"{itemName} (parent ID: {item.ParentId}, expected path: {expectedPath})");
                    }
                    else if (!parentItem.Access.CanCreate())
                    {
                        // A parent that exists but refuses create is recorded separately. Because
                        // of the else, a missing parent is never also checked for access.
                        var itemName = item.Name ?? item.Id.ToString();
                        deniedParents.Add($"{itemName} (parent ID: {item.ParentId}, parent path: {parentItem.Paths.Path})");
                    }

                    // Check if item already exists
                    var existingItem = targetItem.Database.GetItem(new ID(item.Id));
                    // The ID check runs regardless of the parent checks, so one item can appear in
                    // both the missing-parent list and the existing-item list.
                    if (existingItem != null)
                    {
                        var itemName = item.Name ?? item.Id.ToString();
                        existingItems.Add($"{itemName} (ID: {item.Id}, existing path: {existingItem.Paths.Path})");
                    }
                }

                // Missing parents and existing IDs are joined into one 400 message. Each list
                // shows at most 10 entries, so 13 entries print 10 followed by "... and 3 more".
                var validationErrors = new List<string>();
                if (missingParents.Count > 0)
                {
                    var parentsList = string.Join("; ", missingParents.Take(10));
                    if (missingParents.Count > 10)
                        parentsList += $" ... and {missingParents.Count - 10} more";
                    validationErrors.Add($"Missing parents ({missingParents.Count}): {parentsList}");
                }

                if (existingItems.Count > 0)
                {
                    var existingList = string.Join("; ", existingItems.Take(10));
                    if (existingItems.Count > 10)
                        existingList += $" ... and {existingItems.Count - 10} more";
                    validationErrors.Add($"Items already exist ({existingItems.Count}): {existingList}");
                }

                if (validationErrors.Count > 0)
                {
                    var errorMessage = "Cannot restore to original parents. " + string.Join(" ", validationErrors);
                    return ErrorResult(HttpStatusCode.BadRequest, errorMessage);
                }

                // Permission failures reach this 403 only when there were no missing parents or
                // existing IDs, because those return 400 first.
                if (deniedParents.Count > 0)
                {
                    var deniedList = string.Join("; ", deniedParents.Take(10));
                    if (deniedParents.Count > 10)
                        deniedList += $" ... and {deniedParents.Count - 10} more";
                    return ErrorResult(HttpStatusCode.Forbidden, $"You do not have permission to create items under the original parents ({deniedParents.Count}): {deniedList}");
                }
            }
            else
            {
                // Non-restore mode - validate that root items don't exist
                var rootItems = serializedItems.Items.Where(x => !serializedItems.Items.Any(y => y.Id == x.ParentId)).ToList();

                // Root items are those whose ParentId matches no ID in the batch: for A under P
                // and B under A, only A is a root. In this mode only roots are checked for
                // existing IDs, not their descendants.
                var existingRootItems = new List<string>();
                foreach (var rootItem in rootItems)
                {
                    var existingItem = targetItem.Database.GetItem(new ID(rootItem.Id));
                    if (existingItem != null)
                    {
                        var itemName = rootItem.Name ?? rootItem.Id.ToString();
                        existingRootItems.Add($"{itemName} (ID: {rootItem.Id}, existing path: {existingItem.Paths.Path})");
                    }
                }

                // Any existing root ID stops the whole import with 400 before anything is created,
                // using the same 10-entry truncation.
                if (existingRootItems.Count > 0)
                {
                    var existingList = string.Join("; ", existingRootItems.Take(10));
                    if (existingRootItems.Count > 10)
                        existingList += $" ... and {existingRootItems.Count - 10} more";
                    var errorMessage = $"Cannot import: {existingRootItems.Count} root item(s) already exist in database. Conflicting items: {existingList}";
                    return ErrorResult(HttpStatusCode.BadRequest, errorMessage);
                }
            }

            // createdItems feeds CreatedItems and ItemCount in the response; itemResults feeds the
            // per-item results and the success and failure counts.
            var createdItems = new List<ItemDescriptor>();
            var itemResults = new List<ImportItemResult>();

            // SecurityDisabler turns off Sitecore access checks for the restore, so every
            // permission check the import relies on has to happen before this block.
            using (new SecurityDisabler())
            {
                // Find root items (items whose ParentId is not in the list of items)
                var rootItems = serializedItems.Items.Where(x => !serializedItems.Items.Any(y => y.Id == x.ParentId)).ToList();

                // Restore each root item with its descendants
                foreach (var rootItem in rootItems)
                {
                    // The result starts as a failure and becomes a success only once the restore
                    // returns an item; every failure path below adds it to itemResults.
                    var itemResult = new ImportItemResult
                    {
                        ItemId = rootItem.Id.ToString(),
                        ItemName = rootItem.Name ?? "Unknown",
                        ItemPath = rootItem.Path ?? "Unknown",
                        Success = false
                    };

                    // Each root item is restored in its own try, so a failure is recorded and the
                    // loop moves on to the next root.
                    try
                    {
                        // Get template item by ID
                        var templateItem = targetItem.Database.GetItem(new ID(rootItem.TemplateId));
                        // The root's template must already exist in the target database; if it
                        // does not, this root is recorded as failed and skipped.
                        if (templateItem == null)
                        {
                            itemResult.ErrorMessage = $"Template not found: {rootItem.TemplateId}";
                            itemResults.Add(itemResult);
                            continue;
                        }

                        // Set the target item as the parent of the current root item, unless restoring to original parents
                        var modifiedSerializedItems = new ItemYamlSerializer.SerializedItems
                        {
                            Items = new List<ItemYamlSerializer.SerializedItem>()
                        };

                        // Every item in the batch is copied into a fresh SerializedItems for each
                        // root, so changing one root's ParentId never alters serializedItems or
                        // the copies made for other roots.
                        foreach (var item in serializedItems.Items)
                        {
                            // ParentId rule: restore mode keeps every parent as it is. Otherwise
                            // only the current root is placed under the target item, and the other
                            // items keep parents that point at items in the batch.
                            var modifiedItem = new ItemYamlSerializer.SerializedItem
                            {
                                Id = item.Id,
                                Name = item.Name,
                                TemplateId = item.TemplateId,
                                // Set the parent for the current root item, or preserve original parent for children
                                ParentId = (request.RestoreToOriginalParents)
                                    ? item.ParentId // Use original parent when restoring to original parents
                                    : (item.Id == rootItem.Id) ? targetItem.ID.Guid : item.ParentId,
                                Path = item.Path,
                                DatabaseName = item.DatabaseName,
                                BranchId = item.BranchId
                            };

                            // Copy shared fields
                            foreach (var sharedField in item.SharedFields)
                            {
                                modifiedItem.SharedFields.Add(new YamlFieldValue
                                {
                                    Id = sharedField.Id,
                                    Value = sharedField.Value
                                });
                            }

                            // Copy languages and versions
                            foreach (var language in item.Languages)
                            {
                                // Languages, versions and field values are rebuilt level by level
                                // into new YamlLanguage, YamlVersion and YamlFieldValue objects
                                // rather than reusing the parsed ones.
                                var modifiedLanguage = new YamlLanguage
                                {
                                    Language = language.Language
                                };

                                foreach (var version in language.Versions)
                                {
                                    var modifiedVersion = new YamlVersion
                                    {
                                        VersionNumber = version.VersionNumber
                                    };

                                    foreach (var field in version.Fields)
                                    {
                                        modifiedVersion.Fields.Add(new YamlFieldValue
                                        {
                                            Id = field.Id,
                                            Value = field.Value
                                        });
                                    }

                                    modifiedLanguage.Versions.Add(modifiedVersion);
                                }

                                modifiedItem.Languages.Add(modifiedLanguage);
                            }

                            // Each copied item joins this root's batch whether or not it lies
                            // under the root, so RestoreItem always receives every parsed item.
                            modifiedSerializedItems.Items.Add(modifiedItem);
                        }

                        // Restore the item with its descendants
                        Item createdItem = serializer.RestoreItem(modifiedSerializedItems, rootItem.Id, targetItem.Database);

                        // RestoreItem gets the copied batch, the root ID and the target database;
                        // a non-null result counts as success for this root.
                        if (createdItem != null)
                        {
                            // Track all created items including descendants
                            var createdItemIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                            // First, add all descendant items from the original serialized items that should have been created
                            foreach (var serializedItem in modifiedSerializedItems.Items)
                            {
                                // The HashSet is created per root and compares IDs
                                // case-insensitively; it only stops the same ID being reported
                                // twice within this root's pass.
                                var itemId = serializedItem.Id.ToString();
                                if (!createdItemIds.Contains(itemId))
                                {
                                    try
                                    {
                                        // Try to get the actual created item descriptor
                                        var actualCreatedItem = targetItem.Database.GetItem(new ID(serializedItem.Id));
                                        if (actualCreatedItem != null)
                                        {
                                            var createdItemDescriptor = new ItemDescriptor(actualCreatedItem);
                                            createdItems.Add(createdItemDescriptor);

                                            // Add result for this descendant item
                                            itemResults.Add(new ImportItemResult
                                            {
                                                ItemId = itemId,
                                                ItemName = actualCreatedItem.Name,
                                                ItemPath = actualCreatedItem.Paths.Path,
                                                Success = true,
                                                CreatedItem = createdItemDescriptor
                                            });

                                            // An ID is marked only after a successful lookup,
                                            // which lets the root check below spot a root that
                                            // could not be found.
                                            createdItemIds.Add(itemId);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _traceLog.Warn<EditorController>($"Could not retrieve restored item {serializedItem.Id}: {ex.Message}");
                                    }
                                }
                            }

                            // Then add the root item if it wasn't already included
                            var rootItemId = rootItem.Id.ToString();
                            // The root normally appears in the pass above. This branch adds the
                            // root's own success result only when RestoreItem returned an item but
                            // the root was not found by ID afterwards.
                            if (!createdItemIds.Contains(rootItemId))
                            {
                                itemResult.Success = true;
                                itemResult.CreatedItem = new ItemDescriptor(createdItem);
                                itemResults.Add(itemResult);
                            }                           
                        }
                        else
                        {
                            // A null return from RestoreItem is recorded as a failure even though
                            // no exception was thrown.
                            itemResult.ErrorMessage = "Failed to restore item: RestoreItem returned null";
                            itemResults.Add(itemResult);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The error is logged with the full exception, and the inner exception's
                        // message, when present, is added in parentheses to the message sent back
                        // to the caller.
                        _traceLog.Error<EditorController>($"Failed to restore item {rootItem.Id}: {ex.Message}", ex);
                        itemResult.ErrorMessage = $"Failed to restore item: {ex.Message}";
                        if (ex.InnerException != null)
                        {
                            itemResult.ErrorMessage += $" ({ex.InnerException.Message})";
                        }
                        itemResults.Add(itemResult);
                    }
                }
            }

            // Calculate statistics
            int successCount = itemResults.Count(r => r.Success);
            // Counts come from itemResults, so they include the failures of skipped roots and a
            // success for every item found by lookup; ItemCount counts createdItems instead.
            int failureCount = itemResults.Count(r => !r.Success);
            // The summary mentions failures only when there is at least one; 5 successes and 2
            // failures gives "Imported 5 item(s), 2 item(s) failed".
            string summary = failureCount == 0
                ? $"Successfully imported {successCount} item(s)"
                : $"Imported {successCount} item(s), {failureCount} item(s) failed";

            // Prepare response
            var response = new ImportItemsResult
            {
                CreatedItems = createdItems.ToArray(),
                ItemCount = createdItems.Count,
                SuccessCount = successCount,
                FailureCount = failureCount,
                Results = itemResults,
                Summary = summary
            };

            return JsonResult(response);
        }
        catch (Exception ex)
        {
            // Exceptions that escape the per-root handlers, for example from settings, parsing or
            // validation lookups, end up here as a 500.
            _traceLog.Error<EditorController>($"Error importing items: {ex.Message}", ex);
            return ErrorResult(HttpStatusCode.InternalServerError, $"Failed to import items: {ex.Message}");
        }
    }

    private static readonly ID SxaVariantDefinitionTemplateId = new ID("{FB3E3034-33F8-4CE8-BE98-DD05010F4C22}");

    /// <summary>
    /// Matching ignores case, so "dynamicplaceholderid" is also in the set.
    /// </summary>
    private static readonly HashSet<string> BlockedRenderingParameterNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "DynamicPlaceholderId",
        "RenderingIdentifier",
        "CacheClearingBehavior",
        "Reset Caching Options"
    };

    /// <summary>
    /// Field type names that allow a single selection; matching ignores case.
    /// </summary>
    private static readonly HashSet<string> SelectRenderingParameterFieldTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Droplink",
        "Droplist",
        "Grouped Droplink",
        "Grouped Droplist",
        "Droptree"
    };

    /// <summary>
    /// Field type names that allow several selections; matching ignores case.
    /// </summary>
    private static readonly HashSet<string> MultiSelectRenderingParameterFieldTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Checklist",
        "Multilist",
        "Treelist",
        "TreelistEx"
    };

    /// <summary>
    /// A cache named Ixrovik.Generators.Simple, given the generator, generator parameter and
    /// parameter option template IDs, and GetGeneratorsList as its delegate.
    /// </summary>
    private static readonly SimpleItemCache<Item, IList<Item>> GeneratorsCache = new SimpleItemCache<Item, IList<Item>>(
        "Ixrovik.Generators.Simple",
        new ID[] { Ids.AiGeneratorTemplateId, Ids.AiGeneratorParameterTemplateId, Ids.AiGeneratorParameterOptionTemplateId },
        false,
        GetGeneratorsList);

    /// <summary>
    /// Unlike the response classes below, this one has no JsonProperty names on its properties.
    /// </summary>
    public class GetSharedComponentTargetResponse
    {
        public bool Supported { get; set; }
        public string RootFolderId { get; set; }
        public string RootFolderPath { get; set; }
        public bool AllowUserSelection { get; set; }
    }

    /// <summary>
    /// JsonProperty pins each JSON name to camelCase; MaxUsers is nullable, unlike CurrentUsers.
    /// </summary>
    public class CheckConnectionAvailabilityResponse
    {
        [JsonProperty("allowed")]
        public bool Allowed { get; set; }

        [JsonProperty("currentUsers")]
        public int CurrentUsers { get; set; }

        [JsonProperty("maxUsers")]
        public int? MaxUsers { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// The body carries only the user name, under the JSON name userName.
    /// </summary>
    public class DisconnectLicenseUserRequest
    {
        [JsonProperty("userName")]
        public string UserName { get; set; }
    }

    /// <summary>
    /// Disconnected is a count, not a flag.
    /// </summary>
    public class DisconnectLicenseUserResponse
    {
        [JsonProperty("disconnected")]
        public int Disconnected { get; set; }
    }

    /// <summary>
    /// Extends ItemDescriptor, so the item's identity fields come from the base type and only the
    /// two include flags are added.
    /// </summary>
    public class GetLanguagesAndVersionsRequest : ItemDescriptor
    {
        public bool IncludePublishingRestrictions { get; set; }
        public bool IncludePublishingTargets { get; set; }
    }

    /// <summary>
    /// ModelBinder for handling <see cref="EditOperation"/> derived types.
    /// </summary>
    public class EditOperationModelBinder : IModelBinder
    {
        /// <summary>
        /// Binds model with proper <see cref="EditOperation"/> derived type based on type
        /// discriminator.
        /// </summary>
        /// <param name="controllerContext">Controller context.</param>
        /// <param name="bindingContext">Model binding context.</param>
        /// <returns><see cref="EditOperation"/> derived type.</returns>
        public object BindModel(ControllerContext controllerContext,
            ModelBindingContext bindingContext)
        {
            // Only bindings for EditOperation itself are handled; any other model type gets the
            // boolean false back instead of a model.
            if (bindingContext.ModelType !=
                typeof(EditOperation))
            {
                return false;
            }

            // An empty or whitespace body yields a null model rather than an error.
            string body = GetBody(controllerContext.HttpContext.Request);
            if (string.IsNullOrWhiteSpace(body)) return null;

            JObject jObject;

            // Deserialize the request body into a JObject, with custom DateParseHandling to prevent Json.Net from parsing
            // string date values into DateTime objects.
            using (var textReader = new StringReader(body))
            using (var jsonReader = new JsonTextReader(textReader)
            {
                DateParseHandling = DateParseHandling.None
            })
            {
                // JObject.Load throws on malformed JSON, and that exception leaves the binder.
                jObject = JObject.Load(jsonReader);
            }

            EditOperation operation = ParseOperation(jObject);

            return operation;
        }

        private EditOperation ParseOperation(JObject jObject)
        {
            // The type value is matched exactly and with case; a missing type reads as null, which
            // matches no case and falls through to the default.
            string type = jObject.Value<string>("type");

            switch (type)
            {
                case "rename-item":
                    // Each case deserializes the same JObject, with default serializer settings,
                    // into the subtype that the type value names.
                    return jObject.ToObject<RenameItemOperation>();
                case "change-template":
                    return jObject.ToObject<ChangeTemplateOperation>();
                case "edit-field":
                    return jObject.ToObject<EditFieldOperation>();
                case "add-component":
                    return jObject.ToObject<AddComponentOperation>();
                case "move-component":
                    return jObject.ToObject<MoveComponentsOperation>();
                case "link-component":
                    return jObject.ToObject<LinkComponentOperation>();
                case "duplicate-components":
                    return jObject.ToObject<DuplicateComponentsOperation>();
                case "remove-component":
                    return jObject.ToObject<RemoveComponentsOperation>();
                case "synchronize-components":
                    return jObject.ToObject<SynchronizeComponentsOperation>();
                case "create-item":
                    return jObject.ToObject<CreateItemOperation>();
                case "delete-items":
                    // Need to bind case-insensitive for backwards compatibility
                    var canUndo = jObject.Value<bool?>("canUndo") ?? jObject.Value<bool?>("CanUndo");
                    var settings = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() };
                    // Only this case uses a camel-case contract resolver, and CanUndo is then
                    // overwritten with the value read above.
                    var deleteItemsOperation = jObject.ToObject<DeleteItemsOperation>(JsonSerializer.Create(settings));
                    // When neither spelling is present, undo defaults to true.
                    deleteItemsOperation.CanUndo = canUndo ?? true;
                    return deleteItemsOperation;
                case "add-version":
                    return jObject.ToObject<AddVersionOperation>();
                case "remove-version":
                    return jObject.ToObject<RemoveVersionOperation>();
                case "copy-items":
                    return jObject.ToObject<CopyItemsOperation>();
                case "move-items":
                    return jObject.ToObject<MoveItemsOperation>();
                case "import-items":
                    return jObject.ToObject<ImportItemsOperation>();
                case "publish-item":
                    return jObject.ToObject<PublishItemOperation>();
                case "convert-to-shared":
                    return jObject.ToObject<ConvertToSharedOperation>();
                case "update-rendering-parameters":
                    return jObject.ToObject<UpdateRenderingParametersOperation>();
                default:
                    // An unknown type throws, so a bad request fails during model binding instead
                    // of reaching the action.
                    throw new ArgumentException("Invalid operation type");
            }
        }
    }

    private sealed class SizeLimitExceededException : Exception
    {
    }

    /// <summary>
    /// Gets the item for a descriptor, using the given cache keyed by id, language and version.
    /// </summary>
    /// <param name="descriptor">Item descriptor.</param>
    /// <param name="itemCache">Cache of already resolved items.</param>
    /// <returns>The resolved item, or null.</returns>
    private static Item GetCachedItem(ItemDescriptor descriptor, Dictionary<string, Item> itemCache)
    {
        // A null descriptor or an empty Id returns null without touching the cache.
        if (descriptor == null || string.IsNullOrEmpty(descriptor.Id))
            return null;

        // Key example: id X, language en and version 2 give "X|en|2"; a null language or version
        // leaves that segment empty.
        string cacheKey = $"{descriptor.Id}|{descriptor.Language}|{descriptor.Version}";
        if (itemCache.TryGetValue(cacheKey, out Item cachedItem))
            return cachedItem;

        Item item = Helper.GetItem(descriptor);
        // Null results are cached as well, so a missing item is looked up only once per cache; the
        // caller owns the dictionary and how long it lives.
        itemCache[cacheKey] = item;
        return item;
    }

    /// <summary>
    /// Checks whether the item name matches the configured name, optionally followed by a number.
    /// </summary>
    /// <param name="itemName">Item name being checked.</param>
    /// <param name="name">Actual (configured) item name.</param>
    /// <returns>0 if item name does not match, 1 for an exact match, otherwise the trailing number.</returns>
    internal static int GetItemNameNumber(string itemName, string name)
    {
        // Extract any existing number e.g. Placeholder 7 -> 7
        int lastSpaceIndex = itemName.LastIndexOf(' ');

        // Item name doesnt contain a space (Placeholder)
        if (lastSpaceIndex <= 0)
            return itemName == name ? 1 : 0;

        // Item like Placeholder 7 shouldnt match Placeholder
        if (itemName.Substring(0, lastSpaceIndex).Trim() != name)
            return 0;

        // "Placeholder 7" gives 7, while a tail that is not a number, as in "Placeholder x", gives
        // 0.
        if (int.TryParse(itemName.Substring(lastSpaceIndex + 1), out int existingNumber))
            return existingNumber;

        return 0;
    }
}
