/*
 * Imports items from a YAML payload into a content store, reports pending publication schedules
 * for an item as JSON, and lists the stores that keep version history. The import action runs a
 * strict sequence before it writes anything: authorization, license, request shape, payload size,
 * target item and create right, YAML parsing, then rejection of duplicate or already stored IDs
 * and checks on parents. Only after all of that does it open a system content scope and import
 * each top-level item from its own reparented deep copy. Per-item outcomes are gathered into a
 * single JSON summary. The schedule action streams its answer through WritePublicationSchedules
 * instead of building a result object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Security;
using Ixrovik.Search;
using Ixrovik.Utils;
using Newtonsoft.Json;
using System.Text.Json;
using System.Text;
using ImageMagick;
using Ixrovik.Utils.Yaml;
using Ixrovik.Models;
using Microsoft.Data.SqlClient;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Security;
using Ixrovik.Operations;
using Ixrovik.Security;
using ItemDescriptor = Ixrovik.Operations.ItemDescriptor;
using ImportItemResult = Ixrovik.Models.ImportItemResult;
using System.Diagnostics;
using HtmlAgilityPack;
using ContentStub = Ixrovik.Content.Contracts.ContentStub;
using System.ComponentModel;
using FromBodyAttribute = System.Web.Http.FromBodyAttribute;

namespace Ixrovik
{
    public partial class EditorController : BaseController
    { 
        /// <summary>
        /// Each guard returns as soon as it fails, so the store is touched only after every check
        /// has passed. The item-level failures that occur inside the import loop do not abort the
        /// request; they become entries with Success false in the per-item results.
        /// </summary>
        [HttpPost]
        public ActionResult ImportItems([FromBody] ImportItemsRequest request)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            // Validate license
            try
            {
                // A failed license check shows up as UnauthorizedAccessException and becomes a
                // 403. Any other exception type thrown here is not caught at this point and leaves
                // the action.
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
                // A null body and blank YAML, including whitespace only, get the same 400
                // response.
                return ErrorResult(HttpStatusCode.BadRequest, "No YAML content provided");
            }

            if (request.TargetItem == null)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "No target item specified");
            }
            
            try
            {
                // The limit is measured in UTF-8 bytes, not characters, so multi-byte text reaches
                // it sooner. For example, a limit of 512 KB is 524288 bytes, and a 600000-byte
                // payload is refused with the actual size shown as 585.9 KB.
                var maxSizeKB = _ixrovikSettings.GetMaxImportExportSizeKB();
                // The long literal keeps the multiplication in long arithmetic, so a large KB
                // setting cannot overflow.
                var maxSizeBytes = maxSizeKB * 1024L;
                var yamlSizeBytes = Encoding.UTF8.GetByteCount(request.Yaml);
                if (yamlSizeBytes > maxSizeBytes)
                {
                    return ErrorResult(HttpStatusCode.BadRequest,
                        $"Import YAML exceeds the maximum allowed size of {maxSizeKB} KB (actual: {yamlSizeBytes / 1024d:F1} KB). Split the YAML and try again.");
                }
                // Import items under this parent requires create on it.
                // Resolve target item
                var targetItem = ReadGatedContent(request.TargetItem);
                // The target is read through the gated read, and a null result is reported as 404
                // before any permission check is made.
                if (targetItem == null)
                {
                    return ErrorResult(HttpStatusCode.NotFound, "Target item not found");
                }
                // Creating under the target is the only right checked on it. When items are
                // restored to their original parents, each of those parents is checked separately
                // further down.
                if (!CanContent(targetItem, ContentAccessRight.Create))
                {
                    return ErrorResult(HttpStatusCode.Forbidden, "You do not have permission to create items under the target item");
                }
                // Parse and validate YAML
                var serializer = new ItemYamlSerializer();
                // The callback only logs each parse failure, using a one-based position, so the
                // first item is reported as item 1. The request goes on with whatever items the
                // parser returns.
                var parseResult = serializer.ParseYamlItems(request.Yaml, (index, ex) =>
                {
                    _traceLog.Warn<EditorController>(
                        $"Failed to parse item {index + 1} in YAML import: {ex.Message}");
                });
                var serializedItems = parseResult.Items;
                
                // If every item failed to parse, or the YAML held none, the request stops here
                // with a 400.
                if (serializedItems.Items.Count == 0)
                {
                    return ErrorResult(HttpStatusCode.BadRequest, "No valid items found in YAML");
                }
                
                // Validate that YAML doesn't contain duplicate item IDs
                var duplicateIds = serializedItems.Items
                    .GroupBy(i => i.Id)
                    .Where(g => g.Count() > 1)
                    .Select(g => g.Key)
                    .ToList();
                
                // Each repeated ID appears once in the message, and at most ten are listed.
                if (duplicateIds.Count > 0)
                {
                    return ErrorResult(HttpStatusCode.BadRequest, 
                        $"Cannot import YAML containing duplicate item IDs: {string.Join(", ", duplicateIds.Take(10))}");
                }
                
                // Item IDs are checked in the target item's store.
                // Check if any of the item IDs already exist in database
                var existingItemsList = serializedItems.Items
                    .Select(s => new { Serialized = s, Existing = Ixrovik.Operations.ContractExportReads.Describe(targetItem.StoreId, s.Id) })
                    .Where(x => x.Existing != null)
                    .ToList();

                // Every serialized item, at any depth, is looked up in the target item's store. A
                // single match rejects the whole import; the message lists up to ten conflicts and
                // counts the rest, so 13 conflicts show ten plus "... and 3 more".
                if (existingItemsList.Count > 0)
                {
                    var existingItemsInfo = string.Join("; ", existingItemsList.Take(10).Select(i => 
                        $"{i.Existing.Name} (ID: {i.Serialized.Id}, Path: {i.Existing.Place})"));
                    if (existingItemsList.Count > 10)
                    {
                        existingItemsInfo += $" ... and {existingItemsList.Count - 10} more";
                    }
                    return ErrorResult(HttpStatusCode.BadRequest, 
                        $"Cannot import: {existingItemsList.Count} item ID(s) already exist in the database. Conflicting items: {existingItemsInfo}");
                }
                
                // If RestoreToOriginalParents is enabled, validate that all parent items exist
                ContentStub targetParent = null;
                // Only items whose parent is not itself in the YAML need an existing parent. Each
                // one must find that parent in the target store and have create rights on it.
                // Missing and unwritable parents are collected separately so that both can be
                // reported in a single 400.
                if (request.RestoreToOriginalParents)
                {
                    var missingParentsInfo = new List<string>();
                    var unauthorizedParentsInfo = new List<string>();
                    var serializedIds = new HashSet<Guid>(serializedItems.Items.Select(i => i.Id));
                    foreach (var serializedItem in serializedItems.Items.Where(i => !serializedIds.Contains(i.ParentId)))
                    {
                        // Parent must exist in the target store and allow creating items under it.
                        var parentItem = ContractExportReads.Describe(targetItem.StoreId, serializedItem.ParentId);
                        
                        if (parentItem == null)
                        {
                            // The expected parent path is the serialized path cut at its last
                            // slash. For example, "/a/b/c" gives "/a/b", and a path that is null
                            // or has no slash gives "Unknown".
                            var itemName = serializedItem.Name ?? serializedItem.Id.ToString();
                            var itemPath = serializedItem.Path != null && serializedItem.Path.Contains('/')
                                ? serializedItem.Path.Substring(0, serializedItem.Path.LastIndexOf('/')) 
                                : "Unknown";
                            
                            missingParentsInfo.Add($"{itemName} (parent ID: {serializedItem.ParentId}, expected path: {itemPath})");
                        }
                        else if (ContractAccess.MayCreate(
                                     parentItem.Reference.StoreId,
                                     parentItem.Reference.ItemId,
                                     parentItem.Reference.Locale) != true)
                        {
                            var itemName = serializedItem.Name ?? serializedItem.Id.ToString();
                            unauthorizedParentsInfo.Add($"{itemName} (parent path: {parentItem.Place} is not writable)");
                        }
                    }
                    
                    var errorMessages = new List<string>();
                    
                    if (missingParentsInfo.Count > 0)
                    {
                        // The same ten-entry truncation as the conflict message is used, with the
                        // remainder given as a count.
                        var missingDetails = string.Join("; ", missingParentsInfo.Take(10));
                        if (missingParentsInfo.Count > 10)
                        {
                            missingDetails += $" ... and {missingParentsInfo.Count - 10} more";
                        }
                        errorMessages.Add($"Missing parents ({missingParentsInfo.Count}): {missingDetails}");
                    }
                    
                    if (unauthorizedParentsInfo.Count > 0)
                    {
                        var unauthorizedDetails = string.Join("; ", unauthorizedParentsInfo.Take(10));
                        if (unauthorizedParentsInfo.Count > 10)
                        {
                            unauthorizedDetails += $" ... and {unauthorizedParentsInfo.Count - 10} more";
                        }
                        errorMessages.Add($"Unauthorized parents ({unauthorizedParentsInfo.Count}): {unauthorizedDetails}");
                    }
                    
                    // Missing and unauthorized parents are joined into one message, so a single
                    // response reports both kinds.
                    if (errorMessages.Count > 0)
                    {
                        return ErrorResult(HttpStatusCode.BadRequest,
                            $"Cannot restore to original parents. {string.Join(" ", errorMessages)}");
                    }
                }
                else
                {
                    // Check if root items already exist
                    var rootItems = serializedItems.Items.Where(i => i.ParentId == targetItem.Id).ToList();
                    var existingRootItems = new List<string>();
                    
                    foreach (var rootItem in rootItems)
                    {
                        var existingItem = ContractExportReads.Describe(targetItem.StoreId, rootItem.Id);
                        
                        if (existingItem != null)
                        {
                            var itemName = rootItem.Name ?? rootItem.Id.ToString();
                            existingRootItems.Add($"{itemName} (ID: {rootItem.Id}, existing path: {existingItem.Place})");
                        }
                    }
                    
                    if (existingRootItems.Count > 0)
                    {
                        var existingInfo = string.Join("; ", existingRootItems.Take(10));
                        if (existingRootItems.Count > 10)
                        {
                            existingInfo += $" ... and {existingRootItems.Count - 10} more";
                        }
                        return ErrorResult(HttpStatusCode.BadRequest, 
                            $"Cannot import: {existingRootItems.Count} root item(s) already exist in database. Conflicting items: {existingInfo}");
                    }
                }
                
                // Import items with security checks disabled to allow creation of any item type
                var createdItems = new List<ItemDescriptor>();
                // createdItems holds descriptors of the items found after import. importResults
                // holds one or more entries per top-level item, both successes and failures, and
                // is the source of the counts in the summary.
                var importResults = new List<ImportItemResult>();
                
                // Disable security checks to allow importing items of types that might not be in the allowed list
                using (SystemContentScope.Enter())
                {
                    // Import top-level items only; their descendants come with them
                    var itemsToImport = serializedItems.Items
                        .Where(i => !serializedItems.Items.Any(other => other.Id == i.ParentId))
                        .ToList();
                    
                    // The placeholder starts with Success false. It is added to the results only
                    // on a failure path, or when the item cannot be found again after import.
                    foreach (var itemToRestore in itemsToImport)
                    {
                        // Initialize result entry - will be updated with item info once import succeeds
                        // Create it with placeholder info first, then update it
                        var result = new ImportItemResult
                        {
                            ItemId = itemToRestore.Id.ToString(),
                            ItemName = itemToRestore.Name ?? "Unknown",
                            ItemPath = itemToRestore.Path ?? "Unknown",
                            Success = false
                        };
                        
                        try
                        {
                            // Check if template exists (from serialized data)
                            if (!ContractExportReads.TypeIsDefined(targetItem.StoreId, itemToRestore.TemplateId, targetItem.LanguageName))
                            {
                                result.ErrorMessage = $"Template not found: {itemToRestore.TemplateId}";
                                importResults.Add(result);
                                continue;
                            }
                            
                            // Adjust ParentId if RestoreToOriginalParents is false (keep on target item)
                            var serializedItemsCopy = new ItemYamlSerializer.SerializedItems
                            {
                                Items = new List<ItemYamlSerializer.SerializedItem>()
                            };
                            foreach (var si in serializedItems.Items)
                            {
                                var siCopy = new ItemYamlSerializer.SerializedItem
                                {
                                    Id = si.Id,
                                    Name = si.Name,
                                    TemplateId = si.TemplateId,
                                    ParentId = request.RestoreToOriginalParents 
                                        ? si.ParentId 
                                        : (si.Id == itemToRestore.Id ? targetItem.Id : si.ParentId),
                                    Path = si.Path,
                                    DatabaseName = si.DatabaseName,
                                    BranchId = si.BranchId
                                };
                                foreach (var f in si.SharedFields) siCopy.SharedFields.Add(new YamlFieldValue { Id = f.Id, Value = f.Value });
                                foreach (var lang in si.Languages)
                                {
                                    var langCopy = new YamlLanguage { Language = lang.Language };
                                    foreach (var v in lang.Versions)
                                    {
                                        var vc = new YamlVersion { VersionNumber = v.VersionNumber };
                                        foreach (var f in v.Fields) vc.Fields.Add(new YamlFieldValue { Id = f.Id, Value = f.Value });
                                        langCopy.Versions.Add(vc);
                                    }
                                    siCopy.Languages.Add(langCopy);
                                }
                                serializedItemsCopy.Items.Add(siCopy);
                            }
                            
                            // Always use forceID: false to preserve existing items and their children
                            // IDs are checked to prevent duplicates, so forceID is not necessary and can cause issues
                            var restoredItem = serializer.ImportItem(serializedItemsCopy, itemToRestore.Id, targetItem.StoreId, false);

                            // A null from the importer becomes a failed result for this item, and
                            // the loop continues with the next top-level item.
                            if (restoredItem == null)
                            {
                                result.ErrorMessage = "Failed to restore item: RestoreItem returned null";
                                importResults.Add(result);
                                continue;
                            }
                            
                            // Retrieve created items and build results
                            var createdItemIds = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase); // Track which items have been added to createdItems
                            
                            // Process all items created by ImportItem using serializedItemsCopy.Items
                            foreach (var importedItemInfo in serializedItemsCopy.Items)
                            {
                                var itemIdStr = importedItemInfo.Id.ToString();
                                if (createdItemIds.Contains(itemIdStr))
                                    continue;
                                
                                try
                                {
                                    var createdItemStub = ContractExportReads.Describe(targetItem.StoreId, importedItemInfo.Id);
                                    if (createdItemStub != null)
                                    {
                                        var createdItem = DescribeEditorItem(
                                            ContractExportReads.DescriptorOf(createdItemStub, importedItemInfo.TemplateId));
                                        createdItems.Add(createdItem);
                                        importResults.Add(new ImportItemResult
                                        {
                                            ItemId = itemIdStr,
                                            ItemName = createdItemStub.Name,
                                            ItemPath = createdItemStub.Place,
                                            Success = true,
                                            CreatedItem = createdItem
                                        });
                                        createdItemIds.Add(itemIdStr);
                                    }
                                }
                                
                                catch (Exception ex)
                                {
                                    _traceLog.Warn<EditorController>($"Could not retrieve restored item {importedItemInfo.Id}: {ex.Message}");
                                }
                            }
                            
                            // Ensure the main restored item is also included (in case ImportItem didn't process it)
                            var restoredItemIdStr = itemToRestore.Id.ToString();
                            // If the scan did not find the main item, the placeholder is marked as
                            // a success and given a descriptor built from the importer's return
                            // value. This item then appears in the results but is not added to
                            // createdItems.
                            if (!createdItemIds.Contains(restoredItemIdStr))
                            {
                                result.Success = true;
                                result.CreatedItem = ItemDescriptors.From(restoredItem);
                                importResults.Add(result);
                            }
                        }   

                        catch (Exception ex)
                        {
                            // The message carries the outer exception text, followed by the inner
                            // exception's text in parentheses when there is one, for example
                            // "Failed to restore item: X (Y)".
                            _traceLog.Error<EditorController>($"Failed to restore item {itemToRestore.Id}: {ex.Message}", ex);
                            result.ErrorMessage = $"Failed to restore item: {ex.Message}";
                            if (ex.InnerException != null)
                            {
                                result.ErrorMessage += $" ({ex.InnerException.Message})";
                            }
                            importResults.Add(result);
                        }
                    }
                }
                
                // For example, four successes and one failure give "Imported 4 item(s), 1 item(s)
                // failed". With no failures the summary reads "Successfully imported N item(s)",
                // and N can be 0.
                var successCount = importResults.Count(r => r.Success);
                var failureCount = importResults.Count(r => !r.Success);
                var summaryMessage = failureCount > 0 
                    ? $"Imported {successCount} item(s), {failureCount} item(s) failed"
                    : $"Successfully imported {successCount} item(s)";
                
                // ItemCount is taken from createdItems. Entries added through the main-item
                // fallback therefore count toward SuccessCount but not toward ItemCount.
                return JsonResult(new ImportItemsResult
                {
                    CreatedItems = createdItems.ToArray(),
                    ItemCount = createdItems.Count,
                    SuccessCount = successCount,
                    FailureCount = failureCount,
                    Results = importResults,
                    Summary = summaryMessage
                });
            }
            
            catch (Exception e)
            {
                // Any exception that escapes the checks or the loop is logged and returned as a
                // 500 carrying its message.
                _traceLog.Error<EditorController>($"Error importing items: {e.Message}", e);
                return ErrorResult(HttpStatusCode.InternalServerError, $"Failed to import items: {e.Message}");
            }
        }

        /// <summary>
        /// Gets all scheduled publications for an item.
        /// <para>
        /// Returns <c>scheduling: false</c> when the item's store does not declare
        /// publication scheduling, which is how the client omits the scheduling UI.
        /// Publishing access on the item is required.
        /// </para>
        /// </summary>
        /// <param name="itemDescriptor"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<ActionResult> GetPublicationSchedules([FromBody] ItemDescriptor itemDescriptor)
        {
            // These checks run in order, each with its own bare status code: 401, then 400 for a
            // missing descriptor, then 404, then 403.
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            if (itemDescriptor == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            // The item is read through the store read, not the gated read used by the import.
            var item = ReadStoreContent(itemDescriptor);

            if (item == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.NotFound);
            }

            // Read access and publishing access are both required.
            if (!HasReadAccess(item) || !CanContent(item, ContentAccessRight.Publish))
            {
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
            }

            // The schedule read is scoped by the store, the item ID and the item's language.
            var read = await ContractPublicationSchedules.ReadAsync(item.StoreId, item.Id, item.LanguageName);

            // Written as UTF-8 JSON directly into the response stream.
            Response.ContentType = "application/json";
            // Disposing the writer flushes its buffered bytes into the response stream. That flush
            // happens before the 200 status result is returned, and the result itself adds no
            // body.
            using (var writer = new System.Text.Json.Utf8JsonWriter(Response.OutputStream))
            {
                WritePublicationSchedules(writer, read);
            }

            return new HttpStatusCodeResult(HttpStatusCode.OK);
        }

        /// <summary>
        /// Writes the schedules JSON: scheduling (whether the store declares it),
        /// scopes[] (name list) and schedules[] with key, action, at, scope and language;
        /// a refused answer writes its unavailableReason instead.
        /// </summary>
        internal static void WritePublicationSchedules(
            System.Text.Json.Utf8JsonWriter writer,
            PublicationScheduleRead read)
        {
            // The object always contains scheduling. When the store does not declare scheduling,
            // or there is no answer, the output is just {"scheduling":false}, or
            // {"scheduling":true} when it is declared but unanswered.
            writer.WriteStartObject();
            writer.WriteBoolean("scheduling", read.Declared);

            if (read.Declared && read.Answer is not null)
            {
                if (read.Answer.IsRefused)
                {
                    // Refused: report the reason.
                    writer.WriteString("unavailableReason", read.Answer.RefusalReason);
                }
                else
                {
                    writer.WriteStartArray("scopes");
                    // The scopes are tested in the fixed order Item, Locale, Version against the
                    // flags in Scopes. For example, Item combined with Version writes two names in
                    // that order.
                    foreach (var scope in new[]
                             {
                                 PublicationScheduleScopes.Item,
                                 PublicationScheduleScopes.Locale,
                                 PublicationScheduleScopes.Version
                             })
                    {
                        if ((read.Answer.Scopes & scope) != 0)
                        {
                            writer.WriteStringValue(ContractPublicationSchedules.NameOf(scope));
                        }
                    }

                    writer.WriteEndArray();

                    writer.WriteStartArray("schedules");
                    // Each pending schedule becomes one object. Its instant is formatted by
                    // FormatPublishingInstant, and its language comes from the schedule target's
                    // locale, not from the request.
                    foreach (var schedule in read.Answer.Pending)
                    {
                        writer.WriteStartObject();
                        writer.WriteString("key", schedule.Key);
                        writer.WriteString("action", ContractPublicationSchedules.NameOf(schedule.Action));
                        writer.WriteString("at", FormatPublishingInstant(schedule.At));
                        writer.WriteString("scope", ContractPublicationSchedules.NameOf(schedule.Scope));
                        writer.WriteString("language", schedule.Target.Locale);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndArray();
                }
            }
            writer.WriteEndObject();
        }

        /// <summary>
        /// Maps the field value origin to the client's tokens: own, otherLocale, none;
        /// other origins use their enum name, and no origin yields null.
        /// </summary>
        internal static string OriginName(FieldValueOrigin? origin) => origin switch
        {
            null => null,
            FieldValueOrigin.None => "none",
            FieldValueOrigin.Own => "own",
            FieldValueOrigin.OtherLocale => "otherLocale",
            _ => origin.ToString()
        };

        /// <summary>
        /// Lists the stores that keep version history — the version-history web
        /// UI renders a store selector only when this returns more than one,
        /// and every store capability reading routes with the selected id.
        /// Empty when no content stores are available.
        /// </summary>
        [HttpGet]
        public ActionResult VersionHistoryStores()
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            // Only the stores that keep version history are listed.
            var stores = (_contentStores?.Stores ?? Enumerable.Empty<Ixrovik.Content.ContentStore>())
                .Where(store => store != null && KeepsVersionHistory(store.Id))
                .Select(store => store.Id)
                .ToArray();

            // A missing store registry or store list gives an empty array, and null store entries
            // are skipped before the version-history test. The result holds only store IDs, in the
            // registry's order.
            return JsonResult(new VersionHistoryStoresResponse
            {
                Stores = stores
            });
        }
    }
}
