/*
 * Serves editor HTTP endpoints for system status, database migrations, workflow workbox listings,
 * rich text editor profiles, content editor warnings and YAML export of items. The migration
 * endpoints check login first and administrator rights second, and turn migration service
 * exceptions into ordinary JSON or text replies instead of error status codes. Both workbox
 * endpoints build their entries through GetWorkBoxItem, which uses GetWorkflow to read an item's
 * workflow state and commands. Export walks the requested items and writes each serialized item
 * into one shared StringWriter, with the item counter passed by reference. After each item it
 * measures the buffer's UTF-8 size, so a breach of the limit aborts the whole request.
 */
namespace Ixrovik
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;
    using System.Web.Mvc;
    using DocumentFormat.OpenXml.Packaging;
    using DocumentFormat.OpenXml.Validation;
    using Sitecore;
    using Sitecore.Configuration;
    using Sitecore.Data;
    using Sitecore.Data.Items;
    using Sitecore.DependencyInjection;
    using Sitecore.IO;
    using Sitecore.Pipelines;
    using Sitecore.Pipelines.GetContentEditorWarnings;
    using Sitecore.Resources.Media;
    using Sitecore.SecurityModel;
    using Sitecore.Shell.Web.UI.WebControls;
    using Sitecore.Workflows;
    using Sitecore.Data.Serialization.Yaml;
    using Sitecore.Data.Serialization.Compression;
    using System.IO;
    using System.Text;
    using System.IO.Compression;
    using Ixrovik.Export;
    using Ixrovik.Caching;
    using Ixrovik.ComponentProviders;
    using Ixrovik.Crawling;
    using Ixrovik.Enums;
    using Ixrovik.Extensions;
    using Ixrovik.Links;
    using Ixrovik.Models;
    using Ixrovik.Models.Items;
    using Ixrovik.Models.Workflow;
    using Ixrovik.Operations;
    using Ixrovik.Publishing;
    using Ixrovik.Relations;
    using Ixrovik.Resources;
    using Ixrovik.Reviews;
    using Ixrovik.Search;
    using Ixrovik.SitecoreExtensions;
    using Ixrovik.SitecoreExtensions.CustomMappers;
    using Ixrovik.SitecoreExtensions.Templates;
    using Ixrovik.Services;
    using Ixrovik.Utils;
    using System.Collections.Concurrent;

    public partial class EditorController : BaseController
    {
        [System.Web.Http.HttpGet]
        public async Task<ActionResult> Status()
        {
            // Refresh is forced only by "true" or "1", in any letter case. For example,
            // ?refresh=TRUE forces it, while ?refresh=yes or a missing parameter does not.
            var forceRefresh = string.Equals(Request.QueryString["refresh"], "true", StringComparison.OrdinalIgnoreCase)
                               || string.Equals(Request.QueryString["refresh"], "1", StringComparison.OrdinalIgnoreCase);

            // This is resolved from the service locator with an "as" cast, so it is null when
            // nothing is registered, and that null is passed on to the status builder.
            var embeddingIndexManager = ServiceLocator.ServiceProvider.GetService(typeof(IEmbeddingIndexManager)) as IEmbeddingIndexManager;

            // The second argument is the inverse of forceRefresh, so a forced refresh passes false
            // here.
            var licenseValidation = _licenseService.ValidateLicense(null, !forceRefresh);

            var status = await SystemStatusBuilder.BuildAsync(
                _editOperationSqlStore,
                _userBrowseHistoryStore,
                _userPreferencesStore,
                _migrationService,
                forceRefresh,
                _ixrovikSettings,
                embeddingIndexManager,
                licenseValidation);

            return JsonResult(status);
        }

        public ActionResult MigrationStatus()
        {
            // Anonymous callers get 401 and logged-in non-administrators get 403. The login check
            // must come first, because Context.User is only meaningful once the caller is
            // authenticated.
            if (!IsAuthorized()) return ErrorResult(HttpStatusCode.Unauthorized, "Please login as admin!");
            if (!Context.User.IsAdministrator) return ErrorResult(HttpStatusCode.Forbidden, "Please login as admin!");

            try
            {
                // With no migration service the null-conditional yields null, and that null is
                // what goes to JsonResult.
                var status = _migrationService?.GetMigrationStatus();
                return JsonResult(status);
            }
            catch (Exception ex)
            {
                // A failure is reported as a normal JSON payload with empty lists and no pending
                // migrations, not as an error status, so clients have to check ErrorMessage.
                return JsonResult(new MigrationStatus
                {
                    ErrorMessage = ex.Message,
                    HasPendingMigrations = false,
                    PendingMigrations = new List<string>(),
                    AppliedMigrations = new List<string>()
                });
            }
        }

        [System.Web.Http.HttpPost]
        public ActionResult RunMigrations()
        {
            if (!IsAuthorized()) return ErrorResult(HttpStatusCode.Unauthorized, "Please login as admin!");
            if (!Context.User.IsAdministrator) return ErrorResult(HttpStatusCode.Forbidden, "Please login as admin!");

            try
            {
                // This is null when no migration service is available, in the same way as
                // MigrationStatus.
                var result = _migrationService?.PerformUpgrade();
                return JsonResult(result);
            }
            catch (Exception ex)
            {
                // Failures come back as JSON with Success false and no executed migrations, not as
                // an HTTP error.
                return JsonResult(new MigrationResult
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                    ExecutedMigrations = new List<string>()
                });
            }
        }

        public ActionResult MigrationScript()
        {
            // Unlike the other migration endpoints, this one answers in plain text.
            // TrySkipIisCustomErrors stops IIS from replacing the 401 or 403 body with its own
            // error page.
            if (!IsAuthorized())
            {
                Response.TrySkipIisCustomErrors = true;
                Response.StatusCode = 401;
                return Content("Please login as admin!", "text/plain");
            }
            if (!Context.User.IsAdministrator)
            {
                Response.TrySkipIisCustomErrors = true;
                Response.StatusCode = 403;
                return Content("Please login as admin!", "text/plain");
            }

            try
            {
                // When the service is absent, the reply is a single "--" prefixed line, so the
                // output keeps the same comment-line form as a script.
                var script = _migrationService?.GetMigrationScript() ?? "-- No migration service available";
                return Content(script, "text/plain");
            }
            catch (Exception ex)
            {
                // Errors are also returned with the default status code, as one "--" prefixed text
                // line.
                return Content($"-- Error generating script: {ex.Message}", "text/plain");
            }
        }

        [System.Web.Http.HttpPost]
        public async Task<ActionResult> Workbox(ItemDescriptor[] itemDescriptors)
        {
            // A null array is treated as empty. The review access service filters the descriptors
            // before lookup, and descriptors that do not resolve to an item are dropped, so the
            // result can be shorter than the request.
            var authorizedDescriptors = await _reviewAccessService.FilterAuthorizedItems(itemDescriptors ?? Array.Empty<ItemDescriptor>(), null);
            var items = authorizedDescriptors
                .Select(Helper.GetItem)
                .Where(x => x != null)
                .ToList();
            var workboxItems = items.Select(GetWorkBoxItem).ToList();

            return JsonResult(workboxItems);
        }

        [System.Web.Http.HttpPost]
        public ActionResult WorkboxDescendants(ItemDescriptor rootItem)
        {
            // A null root or an unresolved item returns an empty list, with TotalCount and
            // IsTruncated left unset.
            if (rootItem == null)
            {
                return JsonResult(new WorkboxDescendantsResponse { Items = new List<WorkboxItem>() });
            }

            var item = Helper.GetItem(rootItem);
            if (item == null)
            {
                return JsonResult(new WorkboxDescendantsResponse { Items = new List<WorkboxItem>() });
            }

            const int MaxItemsReturned = 100;
            var allWorkboxItems = new List<WorkboxItem>();
            var totalCount = 0;

            // The root item comes first, followed by all of its descendants. The whole subtree is
            // walked even after the cap is reached, so TotalCount covers every matching item.
            var allDescendantsIncludingSelf = new[] { item }.Concat(item.Axes.GetDescendants());
            
            foreach (var currentItem in allDescendantsIncludingSelf)
            {
                var workflow = GetWorkflow(currentItem);
                if (workflow == null)
                {
                    continue;
                }

                // Items with no workflow, no state or a final state are skipped, so only items
                // still moving through a workflow are counted.
                var workflowState = workflow.GetState(currentItem);
                if (workflowState == null || workflowState.FinalState)
                {
                    continue;
                }

                totalCount++;

                // Only the first 100 matches are built into entries, but counting goes on. For
                // example, 250 pending items give 100 entries, TotalCount 250 and IsTruncated
                // true.
                if (allWorkboxItems.Count < MaxItemsReturned)
                {
                    var workboxItem = GetWorkBoxItem(currentItem);
                    allWorkboxItems.Add(workboxItem);
                }
            }

            return JsonResult(new WorkboxDescendantsResponse
            {
                Items = allWorkboxItems,
                TotalCount = totalCount,
                IsTruncated = totalCount > MaxItemsReturned
            });
        }

        /// <summary>
        /// IsPublished is true only when every publish status message equals "Published". All() on
        /// an empty collection returns true, so an item with no status messages counts as
        /// published.
        /// </summary>
        private static WorkboxItem GetWorkBoxItem(Item item)
        {
            var publishStatuses = PublishWarningHelper.GetPublishStatusMessages(item);
            var workboxItem = new WorkboxItem
            {
                Item = Helper.GetItemDescriptor(item),
                IsPublished = publishStatuses.Values.All(x => x == "Published"),
                PublishStatus = publishStatuses,
                Name = item.Name,
                Path = item.Paths.Path
            };
            // IsPublishable is assigned only when a workflow state exists: false for a non-final
            // state, true for a final one. Items without a workflow or state keep the WorkboxItem
            // default.
            var isPublishable = true;

            var workflow = GetWorkflow(item);

            if (workflow != null)
            {
                var workflowState = workflow.GetState(item);
                if (workflowState != null)
                {
                    if (!workflowState.FinalState) isPublishable = false;
                    workboxItem.IsPublishable = isPublishable;
                    workboxItem.WorkflowState = workflowState.DisplayName;
                    workboxItem.IsFinalState = workflowState.FinalState;
                    // Commands whose display name starts with "__" are hidden from the returned
                    // list.
                    workboxItem.WorkflowCommands = workflow.GetCommands(item).Where(x => !x.DisplayName.StartsWith("__")).Select(MapWorkflowCommandDto).ToList();
                }
            }
            return workboxItem;
        }

        private static WorkflowCommandDto MapWorkflowCommandDto(WorkflowCommand command)
        {
            return new WorkflowCommandDto
            {
                Id = command.CommandID,
                Name = command.DisplayName
            };
        }

        [System.Web.Http.HttpPost]
        public ActionResult RichTextProfile(string profile, string contextItemId)
        {
            // Security is disabled so that the profile items in master and core can be read
            // whatever the current user's rights are.
            using (new SecurityDisabler())
            {
                Item richTextProfileItem = null;
                // Lookup order is the page-specific profile from the component provider of the
                // context page, then the named profile from core. Even when a context item is
                // given, the fallback still uses the supplied profile name.
                if (!string.IsNullOrEmpty(contextItemId))
                {
                    var page = Database.GetDatabase("master").GetItem(contextItemId);
                    var contentType = page != null ? _componentsProviderFactory.GetProviderForPageItem(page) : null;
                    if (contentType != null)
                    {
                        richTextProfileItem = contentType.GetRichTextProfile(profile);
                    }
                }
                if (richTextProfileItem == null)
                {
                    // An empty profile name falls back to the configured default editor profile.
                    if (string.IsNullOrEmpty(profile))
                        profile = Settings.GetSetting("HtmlEditor.DefaultProfile");

                    richTextProfileItem = Database.GetDatabase("core").GetItem(profile);
                }
                // The result is 404 when neither the page provider nor core yields a profile item.
                if (richTextProfileItem == null) return new HttpNotFoundResult();

                // Children are split by template into toolbars and option folders. Children with
                // any other template are ignored.
                var toolbarsItems = richTextProfileItem.Children.Where(x => x.TemplateID == Ids.RichTextToolbarTemplateId).ToList();
                var optionsItems = richTextProfileItem.Children.Where(x => x.TemplateID == Ids.FolderTemplateId).ToList();

                return JsonResult(new RichTextProfileDto
                {
                    Toolbars = toolbarsItems.Select(MapRichTextToolbar).ToList(),
                    Options = optionsItems.Select(MapOptionsFolder).ToList()
                });
            }
        }

        private RichTextToolbarDto MapRichTextToolbar(Item toolbarItem)
        {
            // A divider child becomes a button named "Divider". Every other button takes its name
            // from its Click field.
            return new RichTextToolbarDto
            {
                Buttons = toolbarItem.Children.Select(x => new RichTextButtonDto
                {
                    Name = x.TemplateID == Ids.RichTextToolbarDividerTemplateId ? "Divider" : x["Click"]
                }).ToList()
            };
        }

        private OptionsFolderDto MapOptionsFolder(Item optionsFolderItem)
        {
            // Each child of an options folder contributes its Header and Value fields as one list
            // entry.
            return new OptionsFolderDto
            {
                Name = optionsFolderItem.Name,
                Options = optionsFolderItem.Children.Select(x => new RichTextEditorListItemDto
                {
                    Header = x["Header"],
                    Value = x["Value"],
                }).ToList()
            };
        }

        /// <summary>
        /// Returns null for a null item or for a database without a workflow provider. Both workbox
        /// methods rely on this null to skip items outside any workflow.
        /// </summary>
        public static IWorkflow GetWorkflow(Item item)
        {
            if (item == null)
            {
                return null;
            }

            var workflowProvider = item.Database.WorkflowProvider;
            if (workflowProvider == null)
            {
                return null;
            }

            var workflow = workflowProvider.GetWorkflow(item);
            return workflow;
        }

        [System.Web.Http.HttpPost]
        public ActionResult ContentEditorWarnings([System.Web.Http.FromBody] ItemDescriptor itemDescriptor)
        {
            // An anonymous caller gets a bare 401 and an unresolved item gets 404, both before the
            // pipeline runs.
            if (!IsAuthorized()) return new HttpUnauthorizedResult();
            var item = Helper.GetItem(itemDescriptor);
            if (item == null) return new HttpStatusCodeResult(HttpStatusCode.NotFound);

            var warnings = GetContentEditorWarnings(item);
            return JsonResult(warnings);
        }

        private List<ContentEditorWarning> GetContentEditorWarnings(Item item)
        {
            // The getContentEditorWarnings pipeline processors fill args.Warnings. Each warning is
            // then copied into a ContentEditorWarning DTO in pipeline order.
            var args = new GetContentEditorWarningsArgs(item);
            CorePipeline.Run("getContentEditorWarnings", args);

            var result = new List<ContentEditorWarning>();
            foreach (var warning in args.Warnings)
            {
                result.Add(new ContentEditorWarning
                {
                    Title = warning.Title,
                    Text = warning.Text,
                    Icon = warning.Icon,
                    IsExclusive = warning.IsExclusive,
                });
            }

            return result;
        }

        [System.Web.Http.HttpPost]
        public ActionResult ExportItems([System.Web.Http.FromBody] ExportItemsRequest request)
        {
            // Checks run in order: login, then license, then request contents. This way an
            // unlicensed caller gets 403 before the request is even validated.
            if (!IsAuthorized()) return new HttpUnauthorizedResult();
            
            try
            {
                // License failure is signalled by UnauthorizedAccessException, which is logged and
                // mapped to 403.
                EnsureValidLicense();
            }
            catch (UnauthorizedAccessException ex)
            {
                _traceLog.Warn<EditorController>($"License validation failed: {ex.Message}");
                return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
            }
            
            if (request == null || request.Items == null || request.Items.Length == 0)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "No items specified for export");
            }

            try
            {
                var database = Database.GetDatabase("master");
                var homeItem = database.GetRootItem();
                // The limit is read from settings for the master root item and converted to bytes
                // as a long. For example, 5120 KB becomes 5,242,880 bytes.
                var maxSizeKB = _ixrovikSettings.GetMaxImportExportSizeKB(homeItem);
                var maxSizeBytes = maxSizeKB * 1024L;

                var serializer = new ItemYamlSerializer();
                // Only the exact string "latest" selects a single version. Any other value,
                // including null, passes false.
                var singleVersion = request.VersionOption == "latest";
                // Subitems are included unless the request explicitly sets false.
                var includeSubitems = request.IncludeSubitems ?? true;
                var itemCount = 0;

                using (var stringWriter = new StringWriter())
                {
                    foreach (var itemDescriptor in request.Items)
                    {
                        var item = Helper.GetItem(itemDescriptor);
                        // Unresolved descriptors are skipped silently. If every one is skipped,
                        // itemCount stays 0 and the request fails with 400 below.
                        if (item == null)
                        {
                            continue;
                        }

                        try
                        {
                            if (includeSubitems)
                            {
                                SerializeTreeWithSizeLimit(item, serializer, stringWriter, singleVersion, ref itemCount, maxSizeBytes);
                            }
                            else
                            {
                                SerializeSingleItemWithSizeLimit(item, serializer, stringWriter, singleVersion, ref itemCount, maxSizeBytes);
                            }
                        }
                        catch (SizeLimitExceededException)
                        {
                            // The measured size includes the item that crossed the limit, so it is
                            // reported above the limit. For example, with a 1024 KB limit the
                            // message may say 1100.5 KB.
                            var currentYaml = stringWriter.ToString();
                            var currentSize = Encoding.UTF8.GetByteCount(currentYaml);
                            var exceededKB = (double)currentSize / 1024.0;
                            return ErrorResult(HttpStatusCode.BadRequest, 
                                $"Export aborted: size limit of {maxSizeKB} KB exceeded (reached {exceededKB:F1} KB). Select fewer items and try again.");
                        }
                    }

                    if (itemCount == 0)
                    {
                        return ErrorResult(HttpStatusCode.BadRequest, "No items found to export");
                    }

                    var yamlContent = stringWriter.ToString();

                    return JsonResult(new ExportItemsResult
                    {
                        Yaml = yamlContent,
                        ItemCount = itemCount
                    });
                }
            }
            catch (SizeLimitExceededException)
            {
                // maxSizeKB is scoped inside the try block, so this outer handler reads the limit
                // again to build its message.
                var database = Database.GetDatabase("master");
                var homeItem = database.GetRootItem();
                var maxSizeKB = _ixrovikSettings.GetMaxImportExportSizeKB(homeItem);
                return ErrorResult(HttpStatusCode.BadRequest, 
                    $"Export aborted: size limit of {maxSizeKB} KB exceeded. Select fewer items and try again.");
            }
            catch (Exception ex)
            {
                _traceLog.Error<EditorController>($"Error exporting items: {ex.Message}", ex);
                return ErrorResult(HttpStatusCode.InternalServerError, $"Failed to export items: {ex.Message}");
            }
        }

        /// <summary>
        /// Serializes depth-first in pre-order. A filtered item returns before recursing, so its
        /// whole subtree is left out.
        /// </summary>
        private void SerializeTreeWithSizeLimit(Item item, ItemYamlSerializer serializer, StringWriter stringWriter, bool singleVersion, ref int itemCount, long maxSizeBytes)
        {
            if (_exportFilters.Any(filter => filter.ShouldSkipItem(item)))
            {
                return;
            }

            var serializedItem = serializer.SerializeSingleItem(item, singleVersion);
            // Path and database name are set on the serialized record before it is written, so
            // they appear in each item's YAML.
            serializedItem.Path = item.Paths.Path;
            serializedItem.DatabaseName = item.Database.Name;

            // A blank line separates each item from the previous one. The shared counter makes
            // this work across separate requested roots too.
            if (itemCount > 0)
            {
                stringWriter.WriteLine();
            }

            // A new YamlWriter wraps the same shared StringWriter for each item.
            var yamlWriter = new YamlWriter(stringWriter);
            serializedItem.WriteYaml(yamlWriter);
            itemCount++;

            // The whole buffer is re-measured after every write, and the check comes after
            // writing. The limit can therefore be overshot by up to one item before the exception
            // stops the export.
            var currentYaml = stringWriter.ToString();
            var currentSize = Encoding.UTF8.GetByteCount(currentYaml);
            if (currentSize > maxSizeBytes)
            {
                throw new SizeLimitExceededException();
            }

            foreach (Item child in item.Children)
            {
                SerializeTreeWithSizeLimit(child, serializer, stringWriter, singleVersion, ref itemCount, maxSizeBytes);
            }
        }

        /// <summary>
        /// Works like the tree version but does not recurse. A filtered item adds nothing and
        /// leaves itemCount unchanged.
        /// </summary>
        private void SerializeSingleItemWithSizeLimit(Item item, ItemYamlSerializer serializer, StringWriter stringWriter, bool singleVersion, ref int itemCount, long maxSizeBytes)
        {
            if (_exportFilters.Any(filter => filter.ShouldSkipItem(item)))
            {
                return;
            }

            var serializedItem = serializer.SerializeSingleItem(item, singleVersion);
            serializedItem.Path = item.Paths.Path;
            serializedItem.DatabaseName = item.Database.Name;

            if (itemCount > 0)
            {
                stringWriter.WriteLine();
            }

            var yamlWriter = new YamlWriter(stringWriter);
            serializedItem.WriteYaml(yamlWriter);
            itemCount++;

            var currentYaml = stringWriter.ToString();
            var currentSize = Encoding.UTF8.GetByteCount(currentYaml);
            if (currentSize > maxSizeBytes)
            {
                throw new SizeLimitExceededException();
            }
        }
    }
}
