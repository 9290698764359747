/*
 * Serves the editor's admin maintenance endpoints and the Workbox item list. Every admin action
 * checks IsAuthorized first, answering 401, then IsAmbientAdministrator, answering 403.
 * SettingsCutover picks a lifecycle verb, resolves its stores from the service provider per
 * request, and turns failures into coded JSON errors. The migration actions share
 * RunMigrationMaintenance, which turns a missing service or an exception into a failed
 * MigrationResult. Workbox filters the requested items through review access, maps them to their
 * publishing owners, adds referenced and dynamic-rendering items, and removes duplicates by a
 * lowercase id|language|version key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Mvc;

using Microsoft.Extensions.DependencyInjection;

using Newtonsoft.Json.Linq;

using Ixrovik.Agents.Memory;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;
using Ixrovik.Export;
using Ixrovik.Extensions.DynamicRenderings;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Reviews;
using Ixrovik.Services;
using Ixrovik.Settings.Cutover;
using Ixrovik.Settings.Sql;
using Ixrovik.Users;

namespace Ixrovik
{
   public partial class EditorController : BaseController
   {
      /// <summary>
      ///     The settings cutover lifecycle: status, dry-run, inventory precheck, import (stage/resolve),
      ///     verify, diff, guard, cutover, finalize, rollback and reset.
      ///     Admin only, like the rest of the maintenance surface.
      /// </summary>
      /// <remarks>
      ///     Errors go through the standard coded-error response.
      /// </remarks>
      [HttpPost]
      public ActionResult SettingsCutover(SettingsCutoverRequest request)
      {
         // A caller that is not logged in gets 401. A logged-in caller who is not the ambient
         // administrator gets 403 from the next check, so the order of the two checks decides
         // which status is returned.
         if (!IsAuthorized())
         {
            return ErrorResult(HttpStatusCode.Unauthorized, "Please login as admin!");
         }

         if (!IsAmbientAdministrator())
         {
            return ErrorResult(HttpStatusCode.Forbidden, "Please login as admin!");
         }

         // A missing body becomes an empty request, so the verb falls back to "status". The verb
         // is trimmed and lowercased, so " Dry-Run " matches "dry-run".
         request = request ?? new SettingsCutoverRequest();
         var verb = (request.Verb ?? "status").Trim().ToLowerInvariant();
         // Read-only diagnostics (status, dry-run) need no confirmation; every lifecycle action
         // must be explicitly confirmed.
         if (verb != "status" && verb != "dry-run" && request.BreakGlass != "settings-cutover-break-glass")
         {
            // The break-glass value is compared exactly and case-sensitively. This check runs
            // before services are resolved and before the verb is validated, so an unknown verb
            // sent without break-glass gets 403 rather than 400.
            return SettingsCutoverError(
               HttpStatusCode.Forbidden,
               "settings-cutover-break-glass-required",
               "Set breakGlass to 'settings-cutover-break-glass' for an operator lifecycle action.");
         }

         try
         {
            // Required services throw when they are not registered, and the general catch turns
            // that into 503. The host import source is optional; when it is null, dry-run, import
            // and cutover fall back to the SQL store path.
            var provider = ServiceLocator.ServiceProvider;
            var state = provider.GetRequiredService<SettingsBackendCutoverStateStore>();
            var store = provider.GetRequiredService<SqlSettingsImportStore>();
            var importSource = provider.GetService<IHostSettingsImportSource>();
            switch (verb)
            {
               case "status":
                  // If no cutover state has been recorded yet, a default state object is returned
                  // instead of a null body.
                  return JsonResult(state.Read() ?? new SettingsBackendCutoverState());

               case "dry-run":
                  // A host import source reports the dry run itself.
                  if (importSource != null)
                  {
                     return JsonResult(importSource.DryRun(request.Candidates));
                  }
                  // The documents are materialized once because both the preview and the
                  // classifier plan enumerate them. The lazy projection would build new document
                  // objects on each pass.
                  var previewDocuments = SnapshotDocuments(request.Candidates).ToList();
                  return JsonResult(SettingsImportPreview.From(
                     "operator-supplied candidates",
                     previewDocuments,
                     provider.GetRequiredService<SettingsImportClassifier>().Plan(previewDocuments, null)));

               case "precheck":
                  var currentState = provider.GetRequiredService<ISettingsBackendState>();
                  // A missing inventory is checked as an empty one, against the defaults checksum
                  // and floor of the current backend state.
                  var precheck = provider.GetRequiredService<SettingsInventoryPrecheckService>().Precheck(
                     request.Inventory ?? new SettingsWriterInventory(),
                     currentState.DefaultsChecksum,
                     currentState.Floor);
                  if (!precheck.IsValid)
                  {
                     // An invalid precheck still returns its full result so the caller can see
                     // why, but with status 409.
                     Response.StatusCode = (int)HttpStatusCode.Conflict;
                  }
                  return JsonResult(precheck);

               case "import":
                  // A decision switches import from staging to resolving one staged entry. That
                  // needs an active batch; without one, the exception is returned as a 409 coded
                  // error.
                  if (request.Decision != null)
                  {
                     var batch = state.Read();
                     if (batch?.ActiveBatchId == null)
                     {
                        throw new SettingsCutoverException("settings-import-no-batch", "There is no active import batch.");
                     }
                     store.Resolve(batch.ActiveBatchId.Value, request.Area, request.Id, request.Decision.Value);
                     // Resolved echoes the area and the id in hyphenated "D" form, joined by a
                     // slash.
                     return JsonResult(new SettingsImportResolvedResponse
                     {
                        Resolved = request.Area + "/" + request.Id.ToString("D"),
                        Decision = request.Decision.Value
                     });
                  }
                  if (importSource != null)
                  {
                     // Host path: the host import source stages the candidates.
                     return JsonResult(new SettingsImportBatchResponse { BatchId = importSource.Import(request.Candidates) });
                  }
                  // Without a host source, the candidates are classified and the classified set is
                  // staged. The store returns the new batch id.
                  return JsonResult(new SettingsImportBatchResponse
                  {
                     BatchId = store.Stage(
                        provider.GetRequiredService<SettingsImportClassifier>().Classify(SnapshotDocuments(request.Candidates)))
                  });

               case "verify":
                  // Verify and diff make the same store call and differ only in the flag passed.
                  return JsonResult(store.Verify(true));

               case "diff":
                  return JsonResult(store.Verify(false));

               case "guard":
                  return JsonResult(store.Guard());

               case "cutover":
                  // Complete selects the final cutover. Otherwise either the host source runs the
                  // cutover with the settle time and strict flag, or the store promotes with both
                  // arguments null.
                  if (request.Complete)
                  {
                     // Final cutover.
                     return JsonResult(store.CompleteCutover());
                  }
                  // A host import source runs the cutover itself; otherwise the store promotes.
                  return JsonResult(importSource != null
                     ? importSource.Cutover(request.SettleSeconds, request.Strict)
                     : store.Promote(null, null));

               case "finalize":
                  return JsonResult(store.Finalize(request.FinalizeConfirmation));

               case "rollback":
                  // Complete selects the full rollback over the ordinary rollback.
                  return JsonResult(request.Complete ? store.CompleteRollback() : store.Rollback());

               case "reset":
                  return JsonResult(store.Reset());

               default:
                  return SettingsCutoverError(HttpStatusCode.BadRequest, "settings-cutover-verb", "Unknown settings cutover verb.");
            }
         }
         catch (SettingsCutoverException exception)
         {
            // Lifecycle exceptions map to 409 with their own code. Any other exception maps to 503
            // under a fixed code but keeps the exception message.
            return SettingsCutoverError(HttpStatusCode.Conflict, exception.Code, exception.Message);
         }
         catch (Exception exception)
         {
            return SettingsCutoverError(HttpStatusCode.ServiceUnavailable, "settings-cutover-failed", exception.Message);
         }
      }

      /// <summary>
      /// Skipping IIS custom errors keeps IIS from replacing this JSON body with its own error page
      /// for the non-200 status.
      /// </summary>
      private ActionResult SettingsCutoverError(HttpStatusCode status, string code, string message)
      {
         Response.TrySkipIisCustomErrors = true;
         Response.StatusCode = (int)status;
         return JsonResult(new CodedErrorResponse
         {
            Error = code,
            Message = message
         });
      }

      /// <summary>
      /// Null candidates give an empty sequence. The projection is lazy and copies only area, id
      /// and JSON into each document.
      /// </summary>
      private static IEnumerable<SettingsDocument> SnapshotDocuments(IEnumerable<SettingsImportCandidate> values)
      {
         return (values ?? Enumerable.Empty<SettingsImportCandidate>()).Select(value => new SettingsDocument
         {
            Area = value.Area,
            Id = value.Id,
            Json = value.Json
         });
      }

      /// <summary>
      /// Returns the migration script as plain text (admin only).
      /// </summary>
      public ActionResult MigrationScript()
      {
         // Admin only: the script reveals the deployment's managed schema.
         if (!IsAuthorized())
         {
            // This endpoint answers in plain text, so auth failures set the status by hand instead
            // of using the JSON error helper.
            Response.TrySkipIisCustomErrors = true;
            Response.StatusCode = (int)HttpStatusCode.Unauthorized;
            return Content("Please login as admin!", "text/plain");
         }

         if (!IsAmbientAdministrator())
         {
            Response.TrySkipIisCustomErrors = true;
            Response.StatusCode = (int)HttpStatusCode.Forbidden;
            return Content("Please login as admin!", "text/plain");
         }

         try
         {
            // A missing migration service and a failed generation both return a SQL comment line
            // as text. The failure path leaves the status code unchanged.
            var script = _migrationService?.GetMigrationScript() ?? "-- No migration service available";
            return Content(script, "text/plain");
         }
         catch (Exception ex)
         {
            return Content($"-- Error generating script: {ex.Message}", "text/plain");
         }
      }

      /// <summary>
      /// Re-runs the named migration (admin only).
      /// </summary>
      [HttpPost]
      public ActionResult RerunMigration([JsonModelBinder] JToken request)
      {
         // The re-run executes the shipped migration script, so it needs the same admin
         // authority as the rest of the maintenance surface: the ambient administrator,
         // not merely any logged-in context.
         if (!IsAuthorized())
         {
            return ErrorResult(HttpStatusCode.Unauthorized, "Please login as admin!");
         }

         if (!IsAmbientAdministrator())
         {
            return ErrorResult(HttpStatusCode.Forbidden, "Please login as admin!");
         }

         // When the body is not a JSON object, the name passed is null. When the service is
         // absent, the lambda yields null and the wrapper reports "No migration service
         // available".
         return RunMigrationMaintenance(() => _migrationService?.RerunMigration(ReadMigrationName(request)));
      }

      /// <summary>
      /// Records acceptance of the shipped migration checksum for the named migration (admin only).
      /// </summary>
      [HttpPost]
      public ActionResult AcceptMigrationChecksum([JsonModelBinder] JToken request)
      {
         if (!IsAuthorized())
         {
            return ErrorResult(HttpStatusCode.Unauthorized, "Please login as admin!");
         }

         if (!IsAmbientAdministrator())
         {
            return ErrorResult(HttpStatusCode.Forbidden, "Please login as admin!");
         }

         return RunMigrationMaintenance(() => _migrationService?.AcceptMigrationChecksum(ReadMigrationName(request)));
      }

      /// <summary>
      /// Adopts the shipped checksums for all migrations (admin only), refused while the schema checks report problems.
      /// </summary>
      [HttpPost]
      public ActionResult AdoptMigrationChecksums()
      {
         if (!IsAuthorized())
         {
            return ErrorResult(HttpStatusCode.Unauthorized, "Please login as admin!");
         }

         if (!IsAmbientAdministrator())
         {
            return ErrorResult(HttpStatusCode.Forbidden, "Please login as admin!");
         }

         return RunMigrationMaintenance(() =>
         {
            // Adopting asserts that the shipped scripts ran on this database, which cannot be
            // claimed while the schema checks report problems.
            var sp = ServiceLocator.ServiceProvider;
            // The schema health check covers the injected SQL stores, the user and agent stores
            // looked up from the provider, and the migration service.
            var activity = SystemStatusBuilder.GetDbSchemaStatus(
               _editOperationSqlStore,
               _userBrowseHistoryStore,
               _userPreferencesStore,
               sp.GetService(typeof(UserAvatarStore)) as UserAvatarStore,
               sp.GetService(typeof(UserDirectoryStore)) as UserDirectoryStore,
               sp.GetService(typeof(AgentMemoryStore)) as AgentMemoryStore,
               _migrationService,
               true);
            // While the checks are unhealthy nothing is adopted, and each schema error is listed
            // on its own line after the explanation.
            if (!activity.IsHealthy)
            {
               return new MigrationResult
               {
                  Success = false,
                  ErrorMessage =
                     "Checksums were not adopted because the schema checks report problems. Adopting asserts that the shipped scripts ran on this database, which cannot be claimed while these remain:\n" +
                     string.Join("\n", activity.ErrorMessages),
                  ExecutedMigrations = new List<string>()
               };
            }

            // A null service yields null here, which the wrapper turns into its no-service
            // failure.
            return _migrationService?.AdoptMigrationChecksums();
         });
      }

      private static string ReadMigrationName(JToken request)
      {
         // Only an object body can carry a name. Arrays, scalars, null and an object without
         // "migration" all yield null.
         return request?.Type == JTokenType.Object ? request.Value<string>("migration") : null;
      }

      private ActionResult RunMigrationMaintenance(Func<MigrationResult> action)
      {
         try
         {
            // Every outcome is returned as a JSON MigrationResult with the default status.
            // Success, absence and exceptions are told apart only by Success and ErrorMessage.
            var result = action() ?? new MigrationResult
            {
               Success = false,
               ErrorMessage = "No migration service available",
               ExecutedMigrations = new List<string>()
            };
            return JsonResult(result);
         }
         catch (Exception ex)
         {
            return JsonResult(new MigrationResult
            {
               Success = false,
               ErrorMessage = ex.Message,
               ExecutedMigrations = new List<string>()
            });
         }
      }

      private static ContentItemDescriptor ReadGatedContent(ItemDescriptor descriptor)
      {
         // Reads through the typed service-contract read rather than the gated read.
         return ReadStoreTypedContent(descriptor);
      }

      /// <summary>
      /// Reads one content item through the gated contract read; null on a miss.
      /// </summary>
      private static ContentItemDescriptor ReadStoreContent(ItemDescriptor descriptor)
      {
         return ContractGatedReads.Read(descriptor);
      }

      /// <summary>
      /// Reads one content item through the service contract read; null on a miss.
      /// </summary>
      private static ContentItemDescriptor ReadStoreTypedContent(ItemDescriptor descriptor)
      {
         return ContractServiceReads.Read(descriptor, null, false);
      }

      /// <summary>
      /// Whether the current user may read the item.
      /// </summary>
      private static bool CanReadContent(ContentItemDescriptor item)
      {
         // A null item counts as unreadable, and so does a null answer from the access check.
         return item != null && ContractAccess.MayReadPair(item.StoreId, item.Id, item.LanguageName, null).GetValueOrDefault();
      }

      /// <summary>
      /// Depth-first walk over the item's readable content descendants only (absent or unreadable ones are skipped, not descended into).
      /// </summary>
      private async Task<bool> VisitReadableContentDescendantsAsync(ContentItemDescriptor root, Func<ContentItemDescriptor, bool> visit)
      {
         // One contract read for the direct children, then recurse depth-first.
         var children = await ContractPublishReads.ChildrenAsync(root.StoreId, root.Id, root.LanguageName, root.Version)
            ?? Array.Empty<ContentStub>();
         foreach (var reference in children)
         {
            // Each child is read at its persisted version, or 0 when none is known, in the child
            // reference's own store.
            var child = ReadStoreContent(new ItemDescriptor(reference.Reference.ItemId, reference.Reference.Locale,
               ContractPublishReads.PersistedVersionOf(reference).GetValueOrDefault())
            {
               Database = reference.Reference.StoreId
            });
            // A missing or unreadable child is skipped together with its whole subtree.
            if (!CanReadContent(child))
            {
               continue;
            }
            // When visit returns false the walk stops. The false value passes up through every
            // recursion level, so no further siblings are visited.
            if (!visit(child))
            {
               return false;
            }
            if (!await VisitReadableContentDescendantsAsync(child, visit))
            {
               return false;
            }
         }
         return true;
      }

      /// <summary>
      /// Maps the descriptor to the descriptor of its publishing owner; null when the item or its owner is missing.
      /// </summary>
      private ItemDescriptor ToPublishingDescriptor(ItemDescriptor descriptor)
      {
         // If the item cannot be read, it has no owner to map to.
         var content = ReadStoreContent(descriptor);
         if (content == null)
         {
            return null;
         }

         var owner = ContractBrowseTree.PublishingOwnerOf(ContractBrowseTree.CoordinateAt(
            content.StoreId, content.Id, content.LanguageName, content.Version));
         if (owner == null)
         {
            return null;
         }

         // When the item owns itself, the original descriptor is returned unchanged, keeping the
         // requested version. Otherwise the owner is given at its latest version, or 0 when none
         // is found.
         if (owner.ItemId == content.Id)
         {
            return descriptor;
         }

         var ownerVersion = ContractItemReads.LatestVersionOf(owner.StoreId, owner.ItemId, owner.Locale).GetValueOrDefault();
         return new ItemDescriptor(owner.ItemId, owner.Locale, ownerVersion) { Database = owner.StoreId };
      }

      [HttpPost]
      public async Task<ActionResult> Workbox([JsonModelBinder] JToken request)
      {
         // A logged-in preview user may also use the Workbox.
         if (!IsAuthorized() && !PreviewUserHelper.IsPreviewUserLoggedIn())
         {
            return new HttpUnauthorizedResult();
         }

         var workboxRequest = ParseWorkboxRequest(request);
         // Items and rendered items are filtered separately, and a missing list counts as empty.
         var authorizedDescriptors = await _reviewAccessService.FilterAuthorizedItems(workboxRequest.Items ?? new List<ItemDescriptor>(), null);
         var authorizedRenderedDescriptors = await _reviewAccessService.FilterAuthorizedItems(workboxRequest.RenderedItems ?? new List<ItemDescriptor>(), null);
         // Items are mapped to their publishing owners and dropped when they are missing. The
         // owners are filtered again, since an owner can differ from the item that passed the
         // first check.
         var normalizedItems = authorizedDescriptors
            .Select(ToPublishingDescriptor)
            .Where(x => x != null)
            .ToList();
         var normalizedRenderedItems = await _reviewAccessService.FilterAuthorizedItems(normalizedItems, null);
         var items = normalizedRenderedItems
            .Select(ReadStoreContent)
            .Where(x => x != null)
            .ToList();

         // Items referenced by the rendered items and dynamic-rendering related items are added
         // after the directly requested ones.
         items.AddRange(await GetReferencedItemsFromRenderedItemsAsync(authorizedRenderedDescriptors));
         var publishParts = GetDynamicRenderingPublishParts(authorizedRenderedDescriptors);
         items.AddRange(publishParts.Items);
         // One entry per item.
         var result = items
            .Where(x => x != null)
            .Where(x => publishParts.Keys.Contains(GetWorkboxItemKey(x)) || !ShouldSkipWorkboxItem(x))
            .GroupBy(x => GetWorkboxItemKey(x))
            .Select(x => x.First())
            .Select(GetWorkBoxItem)
            .ToList();

         return JsonResult(result);
      }

      private static WorkboxRequest ParseWorkboxRequest(JToken request)
      {
         // A null or JSON-null body yields an empty request.
         if (request == null || request.Type == JTokenType.Null)
         {
            return new WorkboxRequest();
         }

         // A bare array is read as Items only, with no rendered items.
         if (request.Type == JTokenType.Array)
         {
            return new WorkboxRequest
            {
               Items = request.ToObject<List<ItemDescriptor>>() ?? new List<ItemDescriptor>()
            };
         }

         // Scalars and any other token types yield an empty request.
         if (request.Type != JTokenType.Object)
         {
            return new WorkboxRequest();
         }

         var json = (JObject)request;
         var items = GetPropertyIgnoreCase(json, "items");
         var renderedItems = GetPropertyIgnoreCase(json, "renderedItems");

         return new WorkboxRequest
         {
            Items = items?.ToObject<List<ItemDescriptor>>() ?? new List<ItemDescriptor>(),
            RenderedItems = renderedItems?.ToObject<List<ItemDescriptor>>() ?? new List<ItemDescriptor>()
         };
      }

      private static JToken GetPropertyIgnoreCase(JObject obj, string propertyName)
      {
         if (obj == null)
         {
            return null;
         }

         // JObject names are case-sensitive, so "Items" and "items" can both be present; the first
         // one in property order wins.
         return obj.Properties()
            .FirstOrDefault(x => string.Equals(x.Name, propertyName, StringComparison.OrdinalIgnoreCase))?
            .Value;
      }

      private async Task<List<ContentItemDescriptor>> GetReferencedItemsFromRenderedItemsAsync(IEnumerable<ItemDescriptor> renderedItemDescriptors)
      {
         var result = new List<ContentItemDescriptor>();
         // References are deduplicated per store, language and target id, so a target reached from
         // several rendered items in the same store and language is read only once.
         var seenReferences = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

         var renderedItems = (renderedItemDescriptors ?? Enumerable.Empty<ItemDescriptor>())
            .Select(ReadStoreContent)
            .Where(x => x != null);

         foreach (var renderedItem in renderedItems)
         {
            var refs = await ContractItemReads.ReferencesOfAsync(renderedItem.StoreId, renderedItem.Id, renderedItem.LanguageName);
            if (refs != null)
            {
               foreach (var row in refs.Rows)
               {
                  var referencedId = row.Target.ItemId;
                  // Empty target ids are skipped before being recorded as seen.
                  if (referencedId == Guid.Empty || !seenReferences.Add(GetReferencedItemScanKey(renderedItem, referencedId)))
                  {
                     continue;
                  }

                  var referencedItem = ResolveReferencedItem(renderedItem, referencedId);
                  if (CanReadContent(referencedItem))
                  {
                     result.Add(referencedItem);
                  }
               }
            }
         }

         return result;
      }

      private (List<ContentItemDescriptor> Items, HashSet<string> Keys) GetDynamicRenderingPublishParts(IEnumerable<ItemDescriptor> renderedItemDescriptors)
      {
         var items = new List<ContentItemDescriptor>();
         // Keys can be compared ordinally because GetWorkboxItemKey already lowercases its parts;
         // processed scan keys are compared ignoring case.
         var keys = new HashSet<string>(StringComparer.Ordinal);
         var processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
         var renderedItems = (renderedItemDescriptors ?? Enumerable.Empty<ItemDescriptor>())
            .Select(ReadStoreContent)
            .Where(x => x != null && !string.IsNullOrEmpty(x.StoreId) && !string.IsNullOrEmpty(x.LanguageName));

         foreach (var renderedItem in renderedItems)
         {
            // A store that has no dynamic-renderings extension adds nothing.
            var dynamicRenderings = _extensions?.Of<IDynamicRenderingsExtension>(renderedItem.StoreId);
            if (dynamicRenderings == null)
            {
               continue;
            }

            // Related items are asked for the current version of the rendered item.
            var source = new ContentRef(renderedItem.StoreId, renderedItem.Id, renderedItem.LanguageName, VersionSelector.Current);
            foreach (var related in dynamicRenderings.PublishRelatedItems(source) ?? Array.Empty<ContentRef>())
            {
               // Related items from another store are dropped. The dedup key adds the related
               // locale, for example store|lang|id|fr, so one id in two locales is read twice.
               if (related == null
                  || !string.Equals(related.StoreId, renderedItem.StoreId, StringComparison.Ordinal)
                  || !processed.Add(GetReferencedItemScanKey(renderedItem, related.ItemId) + "|" + related.Locale))
               {
                  continue;
               }

               var descriptor = ReadStoreContent(new ItemDescriptor(related.ItemId, related.Locale, 0)
               {
                  Database = related.StoreId
               });
               if (CanReadContent(descriptor))
               {
                  items.Add(descriptor);
                  // Keys record which items came from dynamic renderings; Workbox uses them to let
                  // these items past the skip filters.
                  keys.Add(GetWorkboxItemKey(descriptor));
               }
            }
         }

         return (items, keys);
      }

      private static string GetReferencedItemScanKey(ContentItemDescriptor sourceItem, Guid referencedId)
      {
         // A missing store or language becomes an empty segment, giving a key such as "||<id>".
         return string.Join("|",
            sourceItem.StoreId ?? string.Empty,
            sourceItem.LanguageName ?? string.Empty,
            referencedId.ToString("D"));
      }

      /// <summary>
      /// Resolves a referenced content item by id in the source item's store and language.
      /// </summary>
      private ContentItemDescriptor ResolveReferencedItem(ContentItemDescriptor sourceItem, Guid referencedId)
      {
         // With no source, no source store or an empty id, nothing is read.
         if (sourceItem == null || string.IsNullOrEmpty(sourceItem.StoreId) || referencedId == Guid.Empty)
         {
            return null;
         }

         // The target is read in the source item's store and language, with version 0.
         return ReadStoreContent(new ItemDescriptor(referencedId, sourceItem.LanguageName, 0)
         {
            Database = sourceItem.StoreId
         });
      }

      private static string GetWorkboxItemKey(ContentItemDescriptor item)
      {
         // Id and language are lowercased, so "EN" and "en" share a key, while version 2 and
         // version 3 of the same item stay separate: "<id>|en|2" and "<id>|en|3".
         return string.Join("|",
             item.Id.ToString("D").ToLowerInvariant(),
             item.LanguageName?.ToLowerInvariant() ?? string.Empty,
             item.Version.ToString());
      }

      private bool ShouldSkipWorkboxItem(ContentItemDescriptor item)
      {
         // Template-tree items, and items the export filters exclude, are skipped.
         return item == null || IsTemplateTreeItem(item) || ItemExportTraversal.ShouldSkipContentItem(item, _exportFilters);
      }
   }
}
