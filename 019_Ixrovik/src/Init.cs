/*
 * Sets up the module when Process is called from a Sitecore pipeline. If the master database is
 * missing, it logs a warning and does nothing else. Otherwise it ensures an ASP.NET role, copies
 * bundled .dat item files into App_Data, swaps the MVC JSON value provider factory, registers the
 * module's MVC routes, attaches an event broadcaster to master and starts two background services.
 * The three setup helpers catch and log their own exceptions, so a failure in them does not stop
 * route registration. Route order matters, because ASP.NET routing uses the first registered route
 * that matches a URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Security;
using Ixrovik.AiSearch;
using Ixrovik.Agents;
using Ixrovik.Operations;
using Ixrovik.Mvc;
using Sitecore.Configuration;
using Sitecore.Pipelines;
using Sitecore;

namespace Ixrovik
{
    /// <summary>
    /// Keeps only the dependencies passed to its constructor. The routes and value provider
    /// factories it changes live in the process-wide RouteTable and ValueProviderFactories
    /// collections, not in this instance.
    /// </summary>
    public class Init
    {
        /// <summary>
        /// The doubled backslash makes the role sitecore\Ixrovik. The log messages below spell the
        /// name out separately, so a rename must change both.
        /// </summary>
        private const string IxrovikRoleName = "sitecore\\Ixrovik";

        /// <summary>
        /// Started at the very end of Process. Init calls only Start on it and never stops it.
        /// </summary>
        private readonly RealTimeEmbeddingIndexer _realTimeEmbeddingIndexer;
        private readonly AgentPersistentLogRetentionService _agentPersistentLogRetentionService;
        private readonly ITraceLog _traceLog;

        /// <summary>
        /// Stores the dependencies without checking them for null. A null indexer or retention
        /// service would show up only as a NullReferenceException at the end of Process, after
        /// every route has been registered.
        /// </summary>
        public Init(RealTimeEmbeddingIndexer realTimeEmbeddingIndexer, AgentPersistentLogRetentionService agentPersistentLogRetentionService, ITraceLog traceLog)
        {
            _realTimeEmbeddingIndexer = realTimeEmbeddingIndexer;
            _agentPersistentLogRetentionService = agentPersistentLogRetentionService;
            _traceLog = traceLog;
        }

        /// <summary>
        /// The master check comes first because every later step depends on it: the role, the file
        /// copy, the routes, the broadcaster and the background services are all skipped when it
        /// fails.
        /// </summary>
        public virtual void Process(PipelineArgs args) {

            // The false argument makes the factory return null for an unknown database instead of
            // throwing, which is what lets this check work as a plain null test.
            if(Sitecore.Configuration.Factory.GetDatabase("master", false) == null)
            {
                _traceLog.Warn("No master database - ixrovik disabled.");
                return;
            }

            // These three helpers each catch Exception internally. A failed role check, file copy
            // or factory swap is logged, and route registration below still runs.
            EnsureIxrovikRole();
            CopyModuleItemsToDataFolder();
            ReplaceMvcJsonValueProviderFactory();
            // Matches only the bare /ixrovik URL; paths with more segments fall through to later
            // routes. RouteCollection rejects a route name that is already registered, so a second
            // run of Process would throw at this first duplicate name.
            RouteTable.Routes.MapRoute("ixrovik.proxy", "ixrovik", new { controller = "Ixrovik", action = "Index"}, new [] { "Ixrovik" });
            RouteTable.Routes.MapRoute("ixrovik.render", "ixrovik/render", new { controller = "Ixrovik", action = "Render" }, new[] { "Ixrovik" });
            // The namespaces array limits controller lookup to Ixrovik.Reviews. A controller with
            // the same name in another namespace is not chosen for these three routes.
            RouteTable.Routes.MapRoute("ixrovik.review-preview-login", "ixrovik/review-preview-login", new { controller = "ReviewPreviewLogin", action = "Index" }, new[] { "Ixrovik.Reviews" });
            RouteTable.Routes.MapRoute("ixrovik.comments", "ixrovik/comments/{action}", new { controller = "Comments", action = "Index" }, new[] { "Ixrovik.Reviews" });
            RouteTable.Routes.MapRoute("ixrovik.reviews", "ixrovik/reviews/{action}", new { controller = "Reviews", action = "Index" }, new[] { "Ixrovik.Reviews" });
            RouteTable.Routes.MapRoute("ixrovik.userinfo", "ixrovik/userinfo", new { controller = "Ixrovik", action = "UserInfo" }, new[] { "Ixrovik" });
            RouteTable.Routes.MapRoute("ixrovik.savepreferences", "ixrovik/savepreferences", new { controller = "Ixrovik", action = "SavePreferences" }, new[] { "Ixrovik" });
            RouteTable.Routes.MapRoute("ixrovik.settings", "ixrovik/settings", new { controller = "Ixrovik", action = "settings" }, new[] { "Ixrovik" });
            RouteTable.Routes.MapRoute("ixrovik.sampleprompts", "ixrovik/sampleprompts", new { controller = "Ixrovik", action = "sampleprompts" }, new[] { "Ixrovik" });
            RouteTable.Routes.MapRoute("ixrovik.helptopics", "ixrovik/helptopics", new { controller = "Ixrovik", action = "helptopics" }, new[] { "Ixrovik" });
            RouteTable.Routes.MapRoute("ixrovik.manual.toc", "ixrovik/manual/toc", new { controller = "Ixrovik", action = "manualtoc" }, new[] { "Ixrovik" });
            // Registered after manual/toc, so ixrovik/manual/toc reaches manualtoc while any other
            // ixrovik/manual/x reaches manualsection with id set to x. Because it comes before the
            // static-file route, a dotted id such as manual/intro.md still lands here.
            RouteTable.Routes.MapRoute("ixrovik.manual.section", "ixrovik/manual/{id}", new { controller = "Ixrovik", action = "manualsection" }, new[] { "Ixrovik" });
            RouteTable.Routes.MapRoute("ixrovik.aitexteditprompts", "ixrovik/aitexteditprompts", new { controller = "Ixrovik", action = "aitexteditprompts" }, new[] { "Ixrovik" });
            RouteTable.Routes.MapRoute("ixrovik.homequickactions", "ixrovik/homequickactions", new { controller = "Ixrovik", action = "homequickactions" }, new[] { "Ixrovik" });
            RouteTable.Routes.MapRoute("ixrovik.status", "ixrovik/status", new { controller = "Ixrovik", action = "Status" }, new [] {"Ixrovik"});
            RouteTable.Routes.MapRoute("ixrovik.license-status", "ixrovik/license-status", new { controller = "Ixrovik", action = "license-status" }, new[] { "Ixrovik" });
            RouteTable.Routes.MapRoute("ixrovik.license-request", "ixrovik/license-request", new { controller = "Ixrovik", action = "license-request" }, new[] { "Ixrovik" });
            RouteTable.Routes.MapRoute("ixrovik.license-verify-code", "ixrovik/license-verify-code", new { controller = "Ixrovik", action = "license-verify-code" }, new[] { "Ixrovik" });
            RouteTable.Routes.MapRoute("ixrovik.license-store", "ixrovik/license-store", new { controller = "Ixrovik", action = "license-store" }, new[] { "Ixrovik" });
            RouteTable.Routes.MapRoute("ixrovik.license-clear-cache", "ixrovik/license-clear-cache", new { controller = "Ixrovik", action = "license-clear-cache" }, new[] { "Ixrovik" });
            // URL matching in ASP.NET routing ignores case, so ixrovik/client also reaches the
            // Client action.
            RouteTable.Routes.MapRoute("ixrovik.client", "ixrovik/Client", new { controller = "Ixrovik", action = "Client" }, new [] {"Ixrovik"});
            RouteTable.Routes.MapRoute("ixrovik.reconnect", "ixrovik/reconnect", new { controller = "Ixrovik", action = "Reconnect" }, new[] { "Ixrovik" });
            // Routes ending in {action} take the segment after the prefix as the action name and
            // fall back to Index when it is absent. For example, ixrovik/suggested-edits alone
            // runs Index.
            RouteTable.Routes.MapRoute("ixrovik.suggestededits", "ixrovik/suggested-edits/{action}", new { controller = "SuggestedEdits", action = "Index" }, new[] { "Ixrovik.SuggestedEdits" });
            RouteTable.Routes.MapRoute("ixrovik.favorites", "ixrovik/favorites/{action}", new { controller = "Favorites", action = "Index" }, new[] { "Ixrovik.UserFavorites" });
            RouteTable.Routes.MapRoute("ixrovik.ai", "ixrovik/ai/{action}", new { controller = "Ai", action = "Index" }, new [] { "Ixrovik.Ai" });
            RouteTable.Routes.MapRoute("ixrovik.search-index", "ixrovik/index/{action}", new { controller = "Index", action = "Index" }, new[] { "Ixrovik.Search" });
            RouteTable.Routes.MapRoute("ixrovik.setup", "ixrovik/setup/{action}", new { controller = "Setup", action = "Index" }, new[] { "Ixrovik.Setup" });
            RouteTable.Routes.MapRoute("ixrovik.agent", "ixrovik/agent/{action}", new { controller = "Agent", action = "Index" }, new [] { "Ixrovik.Ai" });
            RouteTable.Routes.MapRoute("ixrovik.dictionary", "ixrovik/dictionary/{action}", new { controller = "Dictionary", action = "Index" }, new[] { "Ixrovik.Dictionary" });
            RouteTable.Routes.MapRoute("ixrovik.customcommands", "ixrovik/customCommands", new { controller = "CustomCommands", action = "Index" }, new[] { "Ixrovik.CustomCommands" });
            // The default action here is Get rather than Index, so ixrovik/notifications with no
            // further segment runs Get.
            RouteTable.Routes.MapRoute("ixrovik.notifications", "ixrovik/notifications/{action}", new { controller = "Notification", action = "Get" }, new[] { "Ixrovik.Notifications" });
            // The name default has no matching URL segment, so it adds no route value. This
            // three-segment URL could not be caught by the two-segment tasks/{action} route below
            // in any case.
            RouteTable.Routes.MapRoute("ixrovik.tasks.orchestrator.status", "ixrovik/tasks/orchestrator/status", new { controller = "Tasks", action = "OrchestratorStatus", name = UrlParameter.Optional }, new[] { "Ixrovik.Tasks" });
            RouteTable.Routes.MapRoute("ixrovik.tasks.orchestrator.run", "ixrovik/tasks/orchestrator/run", new { controller = "Tasks", action = "OrchestratorRun" }, new[] { "Ixrovik.Tasks" });
            // The default action is Projects, so ixrovik/tasks alone runs Projects. The URL
            // ixrovik/tasks/orchestrator lands here with the action named orchestrator, not on the
            // two routes above.
            RouteTable.Routes.MapRoute("ixrovik.tasks", "ixrovik/tasks/{action}", new { controller = "Tasks", action = "Projects" }, new[] { "Ixrovik.Tasks" });
            // Passes no namespaces argument, so controller lookup for this route is not limited to
            // the Ixrovik namespace. The catch-all pathInfo takes everything after the name,
            // slashes included.
            RouteTable.Routes.MapRoute("ixrovikConfigurableProxy", "ixrovik/proxy/{name}/{*pathInfo}",
                new { controller = "Ixrovik", action = "ConfigurableProxy", name = UrlParameter.Optional });
            // These routes map hyphenated URLs to PascalCase Editor actions. Without them, the
            // later ixrovik/{action} catch-all would pass the hyphenated segment itself, such as
            // migration-status, as the action name.
            RouteTable.Routes.MapRoute("ixrovik.migration-status", "ixrovik/migration-status", new { controller = "Editor", action = "MigrationStatus" }, new [] { "Ixrovik" });
            RouteTable.Routes.MapRoute("ixrovik.run-migrations", "ixrovik/run-migrations", new { controller = "Editor", action = "RunMigrations" }, new [] { "Ixrovik" });
            RouteTable.Routes.MapRoute("ixrovik.migration-script", "ixrovik/migration-script", new { controller = "Editor", action = "MigrationScript" }, new [] { "Ixrovik" });
            // Outside the /ixrovik prefix, so IgnoreAlpacaEditorProcessor does not abort it.
            RouteTable.Routes.MapRoute("ixrovik.api.ai.image-job", "api/ai/image-job", new { controller = "Editor", action = "StartImageJob" }, new[] { "Ixrovik" });

            // Serve static files from the Ixrovik folder (must come before ixrovik/{action})
            RouteTable.Routes.MapRoute("ixrovik.static-file", "ixrovik/{*pathInfo}", 
                new { controller = "Ixrovik", action = "Ixrovik" }, 
                new { pathInfo = @".*\..*" }, // require something that looks like file extension
                new [] { "Ixrovik" });

            // Template Builder endpoints
            RouteTable.Routes.MapRoute("ixrovik.templatebuilder.fieldtypes", "ixrovik/templateBuilderFieldTypes", new { controller = "TemplateBuilder", action = "TemplateBuilderFieldTypes" }, new [] { "Ixrovik.TemplateBuilder" });
            // Dotless paths like these pass the static-file route above, whose anchored constraint
            // needs a dot somewhere in pathInfo. For example, ixrovik/templateBuilderGet gets
            // through, but ixrovik/manual.pdf is taken by the static-file route.
            RouteTable.Routes.MapRoute("ixrovik.templatebuilder.skills", "ixrovik/templateBuilderSkills", new { controller = "TemplateBuilder", action = "TemplateBuilderSkills" }, new[] { "Ixrovik.TemplateBuilder" });
            // Each template builder URL is a single fixed segment mapped to a same-named action in
            // Ixrovik.TemplateBuilder. The catch-all further down would otherwise send these URLs
            // to the Editor controller.
            RouteTable.Routes.MapRoute("ixrovik.templatebuilder.preflight", "ixrovik/templateBuilderPreflight", new { controller = "TemplateBuilder", action = "TemplateBuilderPreflight" }, new[] { "Ixrovik.TemplateBuilder" });
            RouteTable.Routes.MapRoute("ixrovik.templatebuilder.create", "ixrovik/templateBuilderCreate", new { controller = "TemplateBuilder", action = "TemplateBuilderCreate" }, new[] { "Ixrovik.TemplateBuilder" });
            RouteTable.Routes.MapRoute("ixrovik.templatebuilder.get", "ixrovik/templateBuilderGet", new { controller = "TemplateBuilder", action = "TemplateBuilderGet" }, new[] { "Ixrovik.TemplateBuilder" });
            RouteTable.Routes.MapRoute("ixrovik.templatebuilder.update", "ixrovik/templateBuilderUpdate", new { controller = "TemplateBuilder", action = "TemplateBuilderUpdate" }, new[] { "Ixrovik.TemplateBuilder" });
            
            // Catch-all for any other two-segment ixrovik path. It must stay after every specific
            // ixrovik/x route, because it would otherwise take them. Routes registered after it
            // only see dotless paths under ixrovik/, since the static-file route claims paths
            // with a dot first.
            RouteTable.Routes.MapRoute("ixrovik.editor", "ixrovik/{action}", new { controller = "Editor" }, new[] { "Ixrovik" });
            
            // Serve editor assets via proxy
            RouteTable.Routes.MapRoute("ixrovikEditorAssetsProxy", "ixrovik-editor-assets/{*pathInfo}",
                new { controller = "Ixrovik", action = "AssetsProxy" });

            // Proxy headless assets
            RouteTable.Routes.MapRoute("ixrovikHeadlessAssetsProxy", "ixrovik-headless-assets/{*pathInfo}",
                new { controller = "Ixrovik", action = "HeadlessAssetsProxy" });

            // Proxy editor apps
            RouteTable.Routes.MapRoute("ixrovikEditorAppsProxy", "ixrovik/apps/{*pathInfo}",
                new { controller = "Ixrovik", action = "AppsProxy" });

            // Proxy Next.js HMR requests
            RouteTable.Routes.MapRoute("NextJsWebpackHmr", "_next/webpack-hmr",
                new { controller = "Ixrovik", action = "NextJsHmrProxy" });

            // Serve Next.js runtime files requested from /ixrovik/_next/*
            RouteTable.Routes.MapRoute("IxrovikStaticNext", "ixrovik/_next/{*pathInfo}",
                new { controller = "Ixrovik", action = "IxrovikNext" });

            // Attach the operation-logger EventBroadcaster to the master database event queue.
            DependencyResolver.Current.GetService<EventBroadcaster>()?.Attach("master");

            // Start background services
            _realTimeEmbeddingIndexer.Start();
            // Reached only when master exists and every route is in place. Unlike the three setup
            // helpers, an exception thrown by either Start call propagates out of Process.
            _agentPersistentLogRetentionService.Start();
        }

        /// <summary>
        /// Works through the ASP.NET Roles API and so through whatever role provider the site
        /// configures. Because it checks before creating, repeated calls change nothing once the
        /// role exists. Any provider exception is logged and swallowed.
        /// </summary>
        private void EnsureIxrovikRole()
        {
            try
            {
                if (!System.Web.Security.Roles.RoleExists(IxrovikRoleName))
                {
                    System.Web.Security.Roles.CreateRole(IxrovikRoleName);
                    _traceLog.Info("Created missing role 'sitecore\\Ixrovik'.");
                }
            }
            catch (System.Exception ex)
            {
                _traceLog.Error<Init>("Failed to ensure role 'sitecore\\Ixrovik' exists.", ex);
            }
        }

        /// <summary>
        /// Copies item .dat files shipped under sitecore modules/ixrovik/items/master and /core
        /// into App_Data/items/master and /core. It does nothing if the other module's items
        /// assembly is already loaded. A missing web root or source folder ends the method quietly
        /// with a log line. Any exception, including one from CopyDatFiles, is logged here and ends
        /// the whole copy.
        /// </summary>
        private void CopyModuleItemsToDataFolder()
        {
            try
            {
                // Skip copying DAT files if Qipina is loaded
                if (IsQipinaLoaded())
                {
                    _traceLog.Info("Qipina is loaded - skipping Ixrovik DAT file deployment");
                    return;
                }

                // Get the web root path
                var webRootPath = System.Web.Hosting.HostingEnvironment.MapPath("~/");
                if (string.IsNullOrEmpty(webRootPath))
                {
                    _traceLog.Warn("Could not determine web root path for copying module items");
                    return;
                }

                // Source path: [root]/sitecore modules/ixrovik/items
                var sourceItemsPath = System.IO.Path.Combine(webRootPath, "sitecore modules", "ixrovik", "items");
                
                // Destination path: [root]/App_Data/items
                var destinationBasePath = System.IO.Path.Combine(webRootPath, "App_Data", "items");

                // Check if source path exists
                if (!System.IO.Directory.Exists(sourceItemsPath))
                {
                    _traceLog.Info($"Module items folder not found at: {sourceItemsPath} - skipping item installation");
                    return;
                }

                // Ensure destination base path exists
                if (!System.IO.Directory.Exists(destinationBasePath))
                {
                    System.IO.Directory.CreateDirectory(destinationBasePath);
                }

                // Copy master database items
                var sourceMasterPath = System.IO.Path.Combine(sourceItemsPath, "master");
                var destinationMasterPath = System.IO.Path.Combine(destinationBasePath, "master");
                // Master is copied before core. CopyDatFiles has no catch of its own, so an I/O
                // error while copying master skips core entirely.
                CopyDatFiles(sourceMasterPath, destinationMasterPath, "master");

                // Copy core database items
                var sourceCorePath = System.IO.Path.Combine(sourceItemsPath, "core");
                var destinationCorePath = System.IO.Path.Combine(destinationBasePath, "core");
                CopyDatFiles(sourceCorePath, destinationCorePath, "core");

                // Logged whenever no exception occurred, including when CopyDatFiles found a
                // source folder missing or empty and copied nothing.
                _traceLog.Info("Ixrovik module items copied to App_Data folder successfully");
            }
            catch (System.Exception ex)
            {
                _traceLog.Error<Init>("Failed to copy module items to App_Data folder", ex);
            }
        }

        /// <summary>
        /// Copies each top-level .dat file when the destination lacks it or the source has a later
        /// UTC write time; subfolders and other file types are ignored. Example: a source written
        /// at 10:05 over a copy from 10:00 is overwritten. Equal times, or a copy newer than the
        /// source, leave the destination as is.
        /// </summary>
        private void CopyDatFiles(string sourcePath, string destinationPath, string databaseName)
        {
            // Check if source path exists
            if (!System.IO.Directory.Exists(sourcePath))
            {
                _traceLog.Debug<Init>($"Source path not found for {databaseName} database: {sourcePath}");
                return;
            }

            // Ensure destination path exists
            if (!System.IO.Directory.Exists(destinationPath))
            {
                System.IO.Directory.CreateDirectory(destinationPath);
            }

            // Get all .dat files from the source directory (top level only)
            var datFiles = System.IO.Directory.GetFiles(sourcePath, "*.dat", System.IO.SearchOption.TopDirectoryOnly);
            
            if (datFiles.Length == 0)
            {
                _traceLog.Debug<Init>($"No DAT files found in {sourcePath}");
                return;
            }

            // Copy each .dat file
            foreach (var sourceFile in datFiles)
            {
                var fileName = System.IO.Path.GetFileName(sourceFile);
                var destinationFile = System.IO.Path.Combine(destinationPath, fileName);

                var shouldCopy = !System.IO.File.Exists(destinationFile);

                if (!shouldCopy)
                {
                    var sourceWriteUtc = System.IO.File.GetLastWriteTimeUtc(sourceFile);
                    var destinationWriteUtc = System.IO.File.GetLastWriteTimeUtc(destinationFile);
                    shouldCopy = sourceWriteUtc > destinationWriteUtc;
                }

                if (shouldCopy)
                {
                    // File.Copy gives the copy the source's last write time. On the next startup
                    // the times compare equal and the file is skipped.
                    System.IO.File.Copy(sourceFile, destinationFile, overwrite: true);
                    _traceLog.Debug<Init>($"Copied {fileName} to {databaseName} database items folder");
                }
                else
                {
                    _traceLog.Debug<Init>($"Skipped {fileName} (already up to date)");
                }
            }
        }

        /// <summary>
        /// Checks if the Qipina module is loaded in the application.
        /// </summary>
        private static bool IsQipinaLoaded()
        {
            // Scans only assemblies already loaded into the current AppDomain, so an assembly
            // sitting in bin but not yet loaded counts as absent. FullName has the form "Name,
            // Version=...", so the comma in the prefix matches the simple name exactly. A name
            // that continues past the prefix with more text, such as a further dotted part, does
            // not match.
            return AppDomain.CurrentDomain.GetAssemblies()
                .Any(a => a.FullName.StartsWith("Alpaca.Qipina.Items,"));
        }

        /// <summary>
        /// Finds the MVC default by the type's short name instead of its type, and removes only the
        /// first match. The large-payload factory is appended to the end of the list. An exception
        /// is logged rather than thrown, so route registration in Process still continues.
        /// </summary>
        private void ReplaceMvcJsonValueProviderFactory()
        {
            try
            {
                // Gets the value provider factory with the Type class name "JsonValueProviderFactory"
                var jsonValueProviderFactory = ValueProviderFactories.Factories.FirstOrDefault(f => f.GetType().Name == "JsonValueProviderFactory");
                
                // If found, remove the default MVC json value provider factory
                if (jsonValueProviderFactory != null)
                {
                    ValueProviderFactories.Factories.Remove(jsonValueProviderFactory);
                    _traceLog.Debug<Init>("Removed default JsonValueProviderFactory");
                }

                // Add custom JSON value provider factory with significantly higher size limits
                ValueProviderFactories.Factories.Add(new LargeJsonValueProviderFactory());
                _traceLog.Debug<Init>("Registered LargeJsonValueProviderFactory for large JSON payload support");
            }
            catch (Exception ex)
            {
                _traceLog.Error<Init>("Failed to replace JsonValueProviderFactory", ex);
            }
        }
    }
}
