/*
 * Imports items from YAML text under a target item, in two forms that run the same steps: the
 * first reports failure through a flag and an out error, and the second returns an error string,
 * reports progress and stops on cancellation. Both check the target and the caller's rights, parse
 * the YAML into items and pick as roots the items whose parent is not in the batch. For each root
 * they hand a fresh copy of the whole parsed set to ItemYamlSerializer.ImportItem inside a system
 * content scope. They then read each item back, record the ones found as created, and write
 * counts, titles and per-item results onto the operation object. Small helpers count export
 * descendants, summarize name lists and parse rendering parameter strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Ixrovik.Content;
using Ixrovik.Export;
using Ixrovik.Security;
using Ixrovik.Utils;
using Ixrovik.Utils.Yaml;

namespace Ixrovik.Operations;

public partial class EditService
{
    /// <summary>
    /// Returns true with error set when it stops early or an exception escapes, and false once the
    /// import loop has finished, even if some roots failed; per-root failures are reported through
    /// importOp.Results and FailureCount rather than through error.
    /// </summary>
    protected virtual bool ExecuteImportItemsOperation(ImportItemsOperation importOp, bool isRedo, out string error)
    {
        // Starts null so that a false return carries no message.
        error = null;

        try
        {
            // Validate YAML content
            if (string.IsNullOrWhiteSpace(importOp.Yaml))
            {
                error = "No YAML content provided";
                return true;
            }

            // Validate target item
            if (importOp.TargetItem == null)
            {
                error = "No target item specified";
                return true;
            }

            // Get target item
            var targetItem = GetContentItem(importOp.TargetItem);
            // A descriptor that does not resolve to an item yields null and ends the import before
            // anything is written.
            if (targetItem == null)
            {
                error = "Target item not found";
                return true;
            }

            // Placing children requires create-under rights on the target parent.
            if (!ContractMayCreateUnder(targetItem))
            {
                error = "You do not have permission to create items under the target item";
                return true;
            }

            // When the target store refuses imports, stop before writing anything.
            var importRefusal = ItemYamlSerializer.ImportRefusalOf(targetItem.StoreId);
            // ImportRefusalOf gives null when the store accepts imports; otherwise its message
            // becomes the error as is.
            if (importRefusal != null)
            {
                error = importRefusal;
                return true;
            }

            // Deserialize YAML to items
            var serializer = new ItemYamlSerializer();

            // Support multi-document YAML (from multi-select exports)
            // Each document is a complete serialized item
            var documents = serializer.ParseYamlItems(
                importOp.Yaml,
                (docIndex, ex) => _traceLog.Warn<EditService>($"Failed to read YAML item from document {docIndex}: {ex.Message}"));

            // Documents that fail to read are reported through the callback above as warnings, so
            // one bad document does not end the whole import.
            var items = documents.Items;

            // An empty list ends the import with an error, whether the YAML held no items or none
            // of them could be read.
            if (items.Items.Count == 0)
            {
                error = "No valid items found in YAML";
                return true;
            }

            // Find the actual root items — items whose ParentId is NOT another
            // item in this batch. When no explicit parents are included, there
            // may be multiple roots (e.g. /Design and /Content).
            var rootItems = items.Items.Where(x =>
                !items.Items.Any(y => y.Id == x.ParentId)
            ).ToList();

            // Roots were chosen above by parent Id: for A (parent X), B (parent A) and C (parent
            // Y), the roots are A and C, because B's parent is in the batch. createdIds collects
            // Ids read back after import across all roots, and results gets one entry per item
            // read back plus one per failed root.
            var createdIds = new List<Guid>();
            var results = new List<ImportItemResult>();

            // Run as system context to bypass security restrictions
            using (SystemContentScope.Enter())
            {
                // The create-under check above ran under the caller's own context before this
                // scope was entered; the using block ends the scope even when an exception escapes
                // the loop.
                foreach (var rootItem in rootItems)
                {
                    // The entry starts as a failure and is added to results only when the root
                    // fails or when the root cannot be read back below, so a root that is read
                    // back appears once, through its read-back entry.
                    var result = new ImportItemResult
                    {
                        ItemId = rootItem.Id.ToString(),
                        ItemName = rootItem.Name ?? "Unknown",
                        ItemPath = rootItem.Path ?? "Unknown",
                        Success = false
                    };

                    try
                    {
                        // Validate template exists
                        if (!ImportTemplateIsDefined(targetItem.StoreId, targetItem.LanguageName, rootItem.TemplateId))
                        {
                            result.ErrorMessage = $"Template not found: {rootItem.TemplateId}";
                            results.Add(result);
                            continue;
                        }

                        // Build item set for this root from all parsed items.
                        var itemSetForRoot = new ItemYamlSerializer.SerializedItems { Items = new List<ItemYamlSerializer.SerializedItem>() };
                        // The whole parsed set, not only this root's subtree, is copied for each
                        // root; new objects are built so that rewriting this root's ParentId
                        // leaves the parsed items unchanged for the next root.
                        foreach (var item in items.Items)
                        {
                            // Unless RestoreToOriginalParents is set, only the root is moved under
                            // the target: importing A with child B under T gives A.ParentId = T.Id
                            // while B.ParentId stays A.Id. With the flag set, every item keeps its
                            // exported parent, and the target supplies only the store, language
                            // and permission check.
                            var itemClone = new ItemYamlSerializer.SerializedItem
                            {
                                Id = item.Id,
                                Name = item.Name,
                                TemplateId = item.TemplateId,
                                ParentId = importOp.RestoreToOriginalParents ? item.ParentId : (item.Id == rootItem.Id ? targetItem.Id : item.ParentId),
                                Path = item.Path,
                                DatabaseName = item.DatabaseName,
                                BranchId = item.BranchId
                            };

                            // Clone fields
                            foreach (var field in item.SharedFields)
                            {
                                itemClone.SharedFields.Add(new YamlFieldValue { Id = field.Id, Value = field.Value });
                            }

                            // Languages and their versions are copied level by level, each
                            // version's field values into new YamlFieldValue objects.
                            foreach (var lang in item.Languages)
                            {
                                var langClone = new YamlLanguage { Language = lang.Language };
                                foreach (var version in lang.Versions)
                                {
                                    var versionClone = new YamlVersion { VersionNumber = version.VersionNumber };
                                    foreach (var field in version.Fields)
                                    {
                                        versionClone.Fields.Add(new YamlFieldValue { Id = field.Id, Value = field.Value });
                                    }
                                    langClone.Versions.Add(versionClone);
                                }
                                itemClone.Languages.Add(langClone);
                            }

                            itemSetForRoot.Items.Add(itemClone);
                        }

                        // Restore using the core YAML serializer
                        // echoId=true to preserve UUIDs
                        var desc = serializer.ImportItem(itemSetForRoot, rootItem.Id, targetItem.StoreId, replaceExisting: true);

                        if (desc != null)
                        {
                            // Record every item actually restored by this tree,
                            // not just the requested root.
                            var addedForThisRoot = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            foreach (var itemSpec in itemSetForRoot.Items)
                            {
                                var itemIdStr = itemSpec.Id.ToString();
                                if (addedForThisRoot.Contains(itemIdStr))
                                {
                                    continue;
                                }

                                try
                                {
                                    // Items are read back from the target store in the target's
                                    // language; one that returns null is left out of createdIds,
                                    // and one that throws is only logged as a warning.
                                    var restored = ReadStoreItemById(targetItem.StoreId, itemSpec.Id, targetItem.LanguageName);
                                    if (restored != null)
                                    {
                                        createdIds.Add(itemSpec.Id);
                                        results.Add(new ImportItemResult
                                        {
                                            ItemId = itemIdStr,
                                            ItemName = restored.Name,
                                            ItemPath = restored.Path,
                                            Success = true,
                                            CreatedItem = ItemDescriptors.From(restored)
                                        });
                                        addedForThisRoot.Add(itemIdStr);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _traceLog.Warn<EditService>(
                                        $"Could not retrieve restored item {itemSpec.Id}: {ex.Message}");
                                }
                            }

                            // Safety net: ensure the root item is still counted
                            // even when it could not be re-read.
                            var rootIdStr = rootItem.Id.ToString();
                            // Reached when the root itself was not read back; it is still recorded
                            // as created, described by the value ImportItem returned, so an import
                            // with a non-null result always leaves a success entry for its root.
                            if (!addedForThisRoot.Contains(rootIdStr))
                            {
                                createdIds.Add(rootItem.Id);
                                result.Success = true;
                                result.CreatedItem = ItemDescriptors.From(desc);
                                results.Add(result);
                            }
                        }
                        else
                        {
                            // No item of this root is recorded, and the root counts as one
                            // failure.
                            result.ErrorMessage = "Failed to restore item: RestoreItem returned null";
                            results.Add(result);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches failures from the template check, the copying and the import;
                        // the message includes one level of inner exception, as "Failed to restore
                        // item: outer (inner)".
                        _traceLog.Error<EditService>($"Failed to restore item {rootItem.Id}: {ex.Message}", ex);
                        result.ErrorMessage = $"Failed to restore item: {ex.Message}";
                        if (ex.InnerException != null)
                        {
                            result.ErrorMessage += $" ({ex.InnerException.Message})";
                        }
                        results.Add(result);
                    }
                }
            }

            // These properties are written only after the loop, so an exception that reaches the
            // outer catch leaves them as they were.
            importOp.CreatedItemIds = createdIds;
            // Counts cover result entries, not roots: a root whose three items are all read back
            // adds three successes, while a root with a missing template adds one failure.
            importOp.SuccessCount = results.Count(r => r.Success);
            importOp.FailureCount = results.Count(r => !r.Success);
            importOp.Results = results;

            // Update title and summary with final counts
            // Keep user-friendly titles without technical details
            if (importOp.FailureCount == 0)
            {
                importOp.Title = $"Import {importOp.SuccessCount} item(s)";
                importOp.Summary = $"Successfully imported {importOp.SuccessCount} item(s)";
            }
            else
            {
                // Example: 3 successes and 1 failure give the title "Import 3 item(s), 1 failed".
                importOp.Title = $"Import {importOp.SuccessCount} item(s), {importOp.FailureCount} failed";
                importOp.Summary = $"Imported {importOp.SuccessCount} item(s), {importOp.FailureCount} item(s) failed";
            }
            importOp.Description = $"Target: {targetItem.Path}";
        }
        catch (Exception ex)
        {
            // Any exception outside the per-root handler, such as one from parsing, becomes the
            // error and returns true.
            error = ex.Message;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Runs the same steps as ExecuteImportItemsOperation but returns the error message, or null on
    /// success; it also reports progress through context, checks for cancellation before each root
    /// and sets CanUndo.
    /// </summary>
    protected virtual string ExecuteImportItemsOperationWithProgress(ImportItemsOperation importOp, bool isRedo, LongRunningOperationContext context)
    {
        try
        {
            // Validate YAML content
            if (string.IsNullOrWhiteSpace(importOp.Yaml))
            {
                return "No YAML content provided";
            }

            // Validate target item
            if (importOp.TargetItem == null)
            {
                return "No target item specified";
            }

            // Progress uses fixed points: 5 validating, 10 parsing, 15 parsed, 20 before the
            // roots, 20 to 90 across the roots and 100 when done.
            context.ReportProgress(5, "Validating target item...");

            // Get target item
            var targetItem = GetContentItem(importOp.TargetItem);
            if (targetItem == null)
            {
                return "Target item not found";
            }

            // Placing children requires create-under rights on the target parent.
            if (!ContractMayCreateUnder(targetItem))
            {
                return "You do not have permission to create items under the target item";
            }

            // When the target store refuses imports, stop before writing anything.
            var importRefusal = ItemYamlSerializer.ImportRefusalOf(targetItem.StoreId);
            if (importRefusal != null)
            {
                return importRefusal;
            }

            context.ReportProgress(10, "Parsing YAML content...");

            // Deserialize YAML to items
            var serializer = new ItemYamlSerializer();

            // Support multi-document YAML (from multi-select exports)
            var documents = serializer.ParseYamlItems(
                importOp.Yaml,
                (docIndex, ex) => _traceLog.Warn<EditService>($"Failed to read YAML item from document {docIndex}: {ex.Message}"));

            var items = documents.Items;

            // The count shown comes from the parsed documents and is reported before the empty
            // check below.
            context.ReportProgress(15, $"Found {documents.DocumentCount} item(s) in YAML...");

            if (items.Items.Count == 0)
            {
                return "No valid items found in YAML";
            }

            // Find the actual root items — items whose ParentId is NOT another
            // item in this batch. When no explicit parents are included, there
            // may be multiple roots (e.g. /Design and /Content).
            var rootItems = items.Items.Where(x =>
                !items.Items.Any(y => y.Id == x.ParentId)
            ).ToList();

            var createdIds = new List<Guid>();
            var results = new List<ImportItemResult>();
            // Progress steps by root, not by item, so a root with a large subtree still counts as
            // one step.
            var totalItems = rootItems.Count;

            // The last two arguments give the step done so far and the total, starting at 0 of the
            // root count.
            context.ReportProgress(20, $"Importing {totalItems} root item(s)...", 0, totalItems);

            // Run as system context to bypass security restrictions
            using (SystemContentScope.Enter())
            {
                for (int i = 0; i < rootItems.Count; i++)
                {
                    // Checked before each root, so a root already being imported runs to the end;
                    // a cancellation leaves the method before createdIds and the counts are
                    // written onto importOp.
                    context.ThrowIfCancellationRequested();
                    var rootItem = rootItems[i];

                    // Calculate progress (20% to 90% range for item processing)
                    var progress = 20 + (int)((i + 1) / (double)totalItems * 70);
                    context.ReportProgress(progress, $"Importing '{rootItem.Name}'...", i + 1, totalItems);

                    var result = new ImportItemResult
                    {
                        ItemId = rootItem.Id.ToString(),
                        ItemName = rootItem.Name ?? "Unknown",
                        ItemPath = rootItem.Path ?? "Unknown",
                        Success = false
                    };

                    try
                    {
                        // Validate template exists
                        if (!ImportTemplateIsDefined(targetItem.StoreId, targetItem.LanguageName, rootItem.TemplateId))
                        {
                            result.ErrorMessage = $"Template not found: {rootItem.TemplateId}";
                            results.Add(result);
                            continue;
                        }

                        // Build item set for this root from all parsed items.
                        var itemSetForRoot = new ItemYamlSerializer.SerializedItems { Items = new List<ItemYamlSerializer.SerializedItem>() };
                        foreach (var item in items.Items)
                        {
                            var itemClone = new ItemYamlSerializer.SerializedItem
                            {
                                Id = item.Id,
                                Name = item.Name,
                                TemplateId = item.TemplateId,
                                ParentId = importOp.RestoreToOriginalParents ? item.ParentId : (item.Id == rootItem.Id ? targetItem.Id : item.ParentId),
                                Path = item.Path,
                                DatabaseName = item.DatabaseName,
                                BranchId = item.BranchId
                            };

                            // Clone fields
                            foreach (var field in item.SharedFields)
                            {
                                itemClone.SharedFields.Add(new YamlFieldValue { Id = field.Id, Value = field.Value });
                            }

                            foreach (var lang in item.Languages)
                            {
                                var langClone = new YamlLanguage { Language = lang.Language };
                                foreach (var version in lang.Versions)
                                {
                                    var versionClone = new YamlVersion { VersionNumber = version.VersionNumber };
                                    foreach (var field in version.Fields)
                                    {
                                        versionClone.Fields.Add(new YamlFieldValue { Id = field.Id, Value = field.Value });
                                    }
                                    langClone.Versions.Add(versionClone);
                                }
                                itemClone.Languages.Add(langClone);
                            }

                            itemSetForRoot.Items.Add(itemClone);
                        }

                        // Restore using the core YAML serializer
                        // echoId=true to preserve UUIDs
                        var desc = serializer.ImportItem(itemSetForRoot, rootItem.Id, targetItem.StoreId, replaceExisting: true);

                        if (desc != null)
                        {
                            // Record every item actually restored by this tree so
                            // undo can remove the whole set.
                            var addedForThisRoot = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            foreach (var itemSpec in itemSetForRoot.Items)
                            {
                                var itemIdStr = itemSpec.Id.ToString();
                                if (addedForThisRoot.Contains(itemIdStr))
                                {
                                    continue;
                                }

                                try
                                {
                                    var restored = ReadStoreItemById(targetItem.StoreId, itemSpec.Id, targetItem.LanguageName);
                                    if (restored != null)
                                    {
                                        createdIds.Add(itemSpec.Id);
                                        results.Add(new ImportItemResult
                                        {
                                            ItemId = itemIdStr,
                                            ItemName = restored.Name,
                                            ItemPath = restored.Path,
                                            Success = true,
                                            CreatedItem = ItemDescriptors.From(restored)
                                        });
                                        addedForThisRoot.Add(itemIdStr);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _traceLog.Warn<EditService>(
                                        $"Could not retrieve restored item {itemSpec.Id}: {ex.Message}");
                                }
                            }

                            // Safety net: ensure the root item is still counted
                            // even when it could not be re-read.
                            var rootIdStr = rootItem.Id.ToString();
                            // The root counts as created through the value ImportItem returned
                            // even when reading it back failed.
                            if (!addedForThisRoot.Contains(rootIdStr))
                            {
                                createdIds.Add(rootItem.Id);
                                result.Success = true;
                                result.CreatedItem = ItemDescriptors.From(desc);
                                results.Add(result);
                            }
                        }
                        else
                        {
                            result.ErrorMessage = "Failed to restore item: RestoreItem returned null";
                            results.Add(result);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The message includes one level of inner exception, and the loop goes on
                        // with the next root.
                        _traceLog.Error<EditService>($"Failed to restore item {rootItem.Id}: {ex.Message}", ex);
                        result.ErrorMessage = $"Failed to restore item: {ex.Message}";
                        if (ex.InnerException != null)
                        {
                            result.ErrorMessage += $" ({ex.InnerException.Message})";
                        }
                        results.Add(result);
                    }
                }
            }

            importOp.CreatedItemIds = createdIds;
            importOp.SuccessCount = results.Count(r => r.Success);
            importOp.FailureCount = results.Count(r => !r.Success);
            importOp.Results = results;

            // Update title and summary with final counts
            // Keep user-friendly titles without technical details
            if (importOp.FailureCount == 0)
            {
                importOp.Title = $"Import {importOp.SuccessCount} item(s)";
                importOp.Summary = $"Successfully imported {importOp.SuccessCount} item(s)";
            }
            else
            {
                importOp.Title = $"Import {importOp.SuccessCount} item(s), {importOp.FailureCount} failed";
                importOp.Summary = $"Imported {importOp.SuccessCount} item(s), {importOp.FailureCount} item(s) failed";
            }

            importOp.Description = $"Target: {targetItem.Path}";
            // Undo is offered only when at least one item was recorded, so a run where every root
            // failed cannot be undone.
            importOp.CanUndo = createdIds.Count > 0;

            // The final step count is the number of result entries, which may exceed the root
            // count used during the loop.
            context.ReportProgress(100, importOp.Summary, results.Count, results.Count);

            // Only a run with failures and no success returns an error; a partial success returns
            // null and leaves the failures in Results. With no roots at all, both counts are 0 and
            // null is returned.
            if (importOp.FailureCount > 0 && importOp.SuccessCount == 0)
            {
                return importOp.Summary;
            }

            return null; // Success
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that cancellation reaches the caller as cancellation; the general catch
            // below would otherwise turn it into an error string.
            throw;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Counts how many descendants an item has that would be included in an export,
    /// applying the configured export filters.
    /// Returns 0 for a null item or for stores that list their tree in pages.
    /// </summary>
    private async Task<int> CountDescendantsWithFilterAsync(ContentItemDescriptor item)
    {
        if (item == null || ContractBrowseTree.ListsInPages(item.StoreId))
        {
            return 0;
        }

        // The service's _exportFilters decide which descendants are counted.
        return await ItemExportTraversal.CountFilteredDescendantsAsync(item, _exportFilters);
    }

    /// <summary>
    /// Combines a list of friendly names into a single preview string.
    /// For up to <paramref name="maxItems"/> entries all are included as-is,
    /// e.g. "Header, Footer, HomePage". For more than <paramref name="maxItems"/>,
    /// only the first few are shown with a "(+N more)" suffix appended.
    ///
    /// Returns null for an empty/null input so the caller can keep its own
    /// generic fallback.
    /// </summary>
    private static string SummarizeList(IEnumerable<string> values, int maxItems = 3)
    {
        if (values == null)
        {
            return null;
        }

        // Blank entries are dropped before counting, so they neither appear in the preview nor add
        // to the "more" number.
        var list = values.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        if (list.Count == 0)
        {
            return null;
        }

        if (list.Count <= maxItems)
        {
            return string.Join(", ", list);
        }

        var preview = string.Join(", ", list.Take(maxItems));
        // Example: "Header", "", "Footer", "HomePage", "Logo", "Nav" with maxItems 3 leaves five
        // names and gives "Header, Footer, HomePage (+2 more)".
        return $"{preview} (+{list.Count - maxItems} more)";
    }

    /// <summary>
    /// Turns a query-string style parameter string into a dictionary whose keys match without
    /// regard to case; a null or empty string gives an empty dictionary.
    /// </summary>
    private static Dictionary<string, string> ParseRenderingParameters(string parameters)
    {
        // ParseQueryString URL-decodes keys and values, so "Size=Large&Color=%23fff" gives Size
        // "Large" and Color "#fff".
        var parsed = HttpUtility.ParseQueryString(parameters ?? string.Empty);
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Segments without a name, such as a bare "flag", come back under a null key and are
        // skipped; a repeated key gives its values joined with commas by the collection, so
        // "a=1&a=2" yields "1,2".
        foreach (var key in parsed.AllKeys.Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            result[key] = parsed[key];
        }

        return result;
    }
}
