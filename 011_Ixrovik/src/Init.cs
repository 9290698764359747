/*
 * Registers the Ixrovik module with an ASP.NET MVC site at startup. Process first freezes the
 * native adapter registry and copies the auto-reviewer flag into AgentModes. It then stops with a
 * warning when no IContentStores service can be resolved, so on that path no role, route or
 * background service is set up. Otherwise it makes sure a membership role exists, replaces MVC's
 * JSON value provider factory, and maps a long ordered list of routes into the global RouteTable.
 * Finally it calls AttachStores on the EventBroadcaster and Attach on the
 * SettingsCacheInvalidator, then starts the injected services. Routes match in registration order,
 * so the sequence of MapRoute calls is part of the behavior: literal paths sit above the
 * parameterized and catch-all routes that could otherwise take them.
 */
using Ixrovik.Ai;
using Ixrovik.AiSearch;
using Ixrovik.Cluster;
using Ixrovik.CaptureSidecar;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Dictionary;
using Ixrovik.DependencyInjection;
using Ixrovik.Mcp.Server;
using Ixrovik.Mvc;
using Ixrovik.Notifications;
using Ixrovik.Reviews;
using Ixrovik.Search;
using Ixrovik.Setup;
using Ixrovik.Settings.ItemBacked;
using Ixrovik.SpellCheck;
using Ixrovik.ComponentConversion;
using Ixrovik.Analytics;
using Ixrovik.Tasks;
using Ixrovik.Renderings;
using Ixrovik.UserFavorites;
using Ixrovik.SuggestedEdits;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Ixrovik.Users;
using System.Web.Routing;
using System.Web.Security;
using Ixrovik;
using Ixrovik.Operations;
using Ixrovik.Settings;
using Ixrovik.Agents;
using Ixrovik.Agents.Execution;

namespace Ixrovik
{
    /// <summary>
    /// Holds six injected references and no other state. Its work acts on process-wide MVC and
    /// ASP.NET globals (the route table, the role provider, the value provider factories), so its
    /// effects outlast the instance.
    /// </summary>
    public class Init
    {
        /// <summary>
        /// The five service fields are used only at the end of Process, each through ?., so a null
        /// one is skipped. _traceLog has no such guard and is dereferenced on the disabled path and
        /// in both helpers, so it must not be null.
        /// </summary>
        private readonly RealTimeEmbeddingIndexer _realTimeEmbeddingIndexer;
        private readonly AgentPersistentLogRetentionService _agentPersistentLogRetentionService;
        private readonly IUserDirectoryMaintenance _userDirectoryMaintenanceService;
        private readonly McpMaintenanceService _mcpMaintenanceService;
        private readonly SpellCheckDictionaryCatalog _spellCheckDictionaryCatalog;
        private readonly ITraceLog _traceLog;

        /// <summary>
        /// Recomputed on every read by passing "Ixrovik" to AccountNames.Qualify. EnsureIxrovikRole
        /// reads it for the existence check, for the create call and for each log message.
        /// </summary>
        private static string IxrovikRoleName => AccountNames.Qualify("Ixrovik");

        /// <summary>
        /// Only stores the references. Nothing is validated or started here, so constructing an
        /// Init has no side effects until Process runs.
        /// </summary>
        public Init(RealTimeEmbeddingIndexer realTimeEmbeddingIndexer, AgentPersistentLogRetentionService agentPersistentLogRetentionService, IUserDirectoryMaintenance userDirectoryMaintenanceService, SpellCheckDictionaryCatalog spellCheckDictionaryCatalog, McpMaintenanceService mcpMaintenanceService, ITraceLog traceLog)
        {
            _realTimeEmbeddingIndexer = realTimeEmbeddingIndexer;
            _agentPersistentLogRetentionService = agentPersistentLogRetentionService;
            _userDirectoryMaintenanceService = userDirectoryMaintenanceService;
            _mcpMaintenanceService = mcpMaintenanceService;
            _spellCheckDictionaryCatalog = spellCheckDictionaryCatalog;
            _traceLog = traceLog;
        }

        /// <summary>
        /// Meant to run once per application. Every MapRoute below uses a fixed route name, and
        /// RouteCollection throws ArgumentException when a route name is already present, so a
        /// second call on the enabled path would fail at the first route. The args parameter is
        /// never read. Because the method is virtual, a subclass can replace the whole sequence.
        /// </summary>
        public virtual void Process(object args)
        {
            // Freezing the registry and setting AutoModeEnabled both happen before the catalog
            // check. They therefore take effect even when the module then disables itself.
            NativeAdapterRegistry.Freeze();
            AgentModes.AutoModeEnabled = AutoReviewerAvailability.IsEnabled;

            // Without a content store catalog the method returns here. No route is mapped, so
            // "ixrovik/" URLs fall to whatever other routes the site has, and none of the
            // background services at the end are started.
            if (!ContentCatalogAvailable())
            {
                _traceLog.Warn("No content store catalog - ixrovik disabled.");
                return;
            }

            // The role check and the JSON factory swap each catch and log their own exceptions. A
            // failure in either one still lets route registration continue.
            EnsureIxrovikRole();
            // ValueProviderFactories.Factories is global to MVC. This change therefore applies to
            // model binding for every controller in the site, not only the Ixrovik ones.
            ReplaceMvcJsonValueProviderFactory();

            // Maps the bare "ixrovik" path to IxrovikController.Index. The namespace array on this
            // route and most routes below is stored in the route's data tokens. It tells MVC's
            // controller factory which namespaces to search first for the controller.
            RouteTable.Routes.MapRoute(
              "ixrovik.proxy",
              "ixrovik",
              new { controller = "Ixrovik", action = "Index" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.review-preview-login",
              "ixrovik/review-preview-login",
              new { controller = "ReviewPreviewLogin", action = "Index" },
              new[] { "Ixrovik.Reviews" }
            );

            // Routes with an {action} segment carry an MvcActionHttpMethodConstraint built from
            // the controller type. As the editor catch-all's comment describes, it admits only
            // actions the controller accepts for the request's method. Routing checks constraints
            // against the parsed values merged with defaults, so "ixrovik/comments" is tested as
            // action Index. A request that fails the constraint moves on to later routes.
            RouteTable.Routes.MapRoute(
              "ixrovik.comments",
              "ixrovik/comments/{action}",
              new { controller = "Comments", action = "Index" },
              new { action = new MvcActionHttpMethodConstraint(typeof(CommentsController)) },
              new[] { "Ixrovik.Reviews" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.review-settings",
              "ixrovik/review-settings/{action}",
              new { controller = "ReviewSettings", action = "Index" },
              new { action = new MvcActionHttpMethodConstraint(typeof(ReviewSettingsController)) },
              new[] { "Ixrovik.Reviews" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.reviews",
              "ixrovik/reviews/{action}",
              new { controller = "Reviews", action = "Index" },
              new { action = new MvcActionHttpMethodConstraint(typeof(ReviewsController)) },
              new[] { "Ixrovik.Reviews" }
            );

            // Unlike its neighbours, this route passes no namespace array. MVC therefore looks for
            // AuthConfigController across all loaded namespaces, and two classes with that name
            // would make the lookup ambiguous.
            RouteTable.Routes.MapRoute(
                "ixrovik.config",
                "ixrovik/config",
                new { controller = "AuthConfig", action = "Index" }
              );

            // These literal single-segment routes and the ones that follow each pin one
            // IxrovikController action. URL matching and action selection are case-insensitive, so
            // "ixrovik/UserInfo" and action "settings" resolve the same way as other casings.
            RouteTable.Routes.MapRoute(
              "ixrovik.userinfo",
              "ixrovik/userinfo",
              new { controller = "Ixrovik", action = "UserInfo" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.users",
              "ixrovik/users",
              new { controller = "Ixrovik", action = "Users" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.savepreferences",
              "ixrovik/savepreferences",
              new { controller = "Ixrovik", action = "SavePreferences" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.settings",
              "ixrovik/settings",
              new { controller = "Ixrovik", action = "settings" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.root-settings",
              "ixrovik/root-settings/{action}",
              new { controller = "RootSettings", action = "Index" },
              new { action = new MvcActionHttpMethodConstraint(typeof(Ixrovik.Settings.RootSettingsController)) },
              new[] { "Ixrovik.Settings" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.helptopics",
              "ixrovik/helptopics",
              new { controller = "Ixrovik", action = "helptopics" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.manual.toc",
              "ixrovik/manual/toc",
              new { controller = "Ixrovik", action = "manualtoc" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.manual.search",
              "ixrovik/manual/search",
              new { controller = "Ixrovik", action = "manualsearch" },
              new[] { "Ixrovik" }
            );

            // Must stay below the toc and search routes. "ixrovik/manual/toc" is taken by the
            // literal route above, while "ixrovik/manual/intro" reaches this route with id
            // "intro". The id has no default, so "ixrovik/manual" alone does not match here.
            RouteTable.Routes.MapRoute(
              "ixrovik.manual.section",
              "ixrovik/manual/{id}",
              new { controller = "Ixrovik", action = "manualsection" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.aitexteditprompts",
              "ixrovik/aitexteditprompts",
              new { controller = "Ixrovik", action = "aitexteditprompts" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.homequickactions",
              "ixrovik/homequickactions",
              new { controller = "Ixrovik", action = "homequickactions" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.status",
              "ixrovik/status",
              new { controller = "Ixrovik", action = "Status" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.health",
              "ixrovik/health",
              new { controller = "Ixrovik", action = "Health" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.cluster-instances-delete",
              "ixrovik/cluster/instances/delete",
              new { controller = "Ixrovik", action = "clusterinstancesdelete" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.cluster-instances",
              "ixrovik/cluster/instances",
              new { controller = "Ixrovik", action = "clusterinstances" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.rendering-hosts",
              "ixrovik/rendering-hosts",
              new { controller = "Ixrovik", action = "renderinghosts" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.public-sites-save",
              "ixrovik/public-sites/save",
              new { controller = "Ixrovik", action = "publicsitessave" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.public-sites-delete",
              "ixrovik/public-sites/delete",
              new { controller = "Ixrovik", action = "publicsitesdelete" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.public-sites",
              "ixrovik/public-sites",
              new { controller = "Ixrovik", action = "publicsites" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.agent-tools",
              "ixrovik/agent-tools",
              new { controller = "Ixrovik", action = "agenttools" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.content-integrations",
              "ixrovik/content-integrations",
              new { controller = "Ixrovik", action = "contentintegrations" },
              new[] { "Ixrovik" }
            );

            // The license action names contain hyphens, which a C# method name cannot. The
            // controller can only serve them through an action name that maps onto a method with a
            // different name.
            RouteTable.Routes.MapRoute(
              "ixrovik.license-status",
              "ixrovik/license-status",
              new { controller = "Ixrovik", action = "license-status" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.license-request",
              "ixrovik/license-request",
              new { controller = "Ixrovik", action = "license-request" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.license-verify-code",
              "ixrovik/license-verify-code",
              new { controller = "Ixrovik", action = "license-verify-code" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.license-store",
              "ixrovik/license-store",
              new { controller = "Ixrovik", action = "license-store" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.license-clear-cache",
              "ixrovik/license-clear-cache",
              new { controller = "Ixrovik", action = "license-clear-cache" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.client",
              "ixrovik/Client",
              new { controller = "Ixrovik", action = "Client" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.reconnect",
              "ixrovik/reconnect",
              new { controller = "Ixrovik", action = "Reconnect" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.suggestededits",
              "ixrovik/suggested-edits/{action}",
              new { controller = "SuggestedEdits", action = "Index" },
              new { action = new MvcActionHttpMethodConstraint(typeof(SuggestedEditsController)) },
              new[] { "Ixrovik.SuggestedEdits" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.favorites",
              "ixrovik/favorites/{action}",
              new { controller = "Favorites", action = "Index" },
              new { action = new MvcActionHttpMethodConstraint(typeof(FavoritesController)) },
              new[] { "Ixrovik.UserFavorites" }
            );

            // Defaults pick the action when the segment is absent. "ixrovik/analytics" binds Page,
            // "ixrovik/spellcheck" binds Status, "ixrovik/component-conversion" binds Plan and
            // "ixrovik/renderings" binds PageState. Each default is still checked by its
            // controller's constraint.
            RouteTable.Routes.MapRoute(
              "ixrovik.analytics",
              "ixrovik/analytics/{action}",
              new { controller = "Analytics", action = "Page" },
              new { action = new MvcActionHttpMethodConstraint(typeof(AnalyticsController)) },
              new[] { "Ixrovik.Analytics" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.spellcheck",
              "ixrovik/spellcheck/{action}",
              new { controller = "SpellCheck", action = "Status" },
              new { action = new MvcActionHttpMethodConstraint(typeof(SpellCheckController)) },
              new[] { "Ixrovik.SpellCheck" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.component-conversion",
              "ixrovik/component-conversion/{action}",
              new { controller = "ComponentConversion", action = "Plan" },
              new { action = new MvcActionHttpMethodConstraint(typeof(ComponentConversionController)) },
              new[] { "Ixrovik.ComponentConversion" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.renderings",
              "ixrovik/renderings/{action}",
              new { controller = "DynamicRenderings", action = "PageState" },
              new { action = new MvcActionHttpMethodConstraint(typeof(DynamicRenderingsController)) },
              new[] { "Ixrovik.Renderings" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.ai",
              "ixrovik/ai/{action}",
              new { controller = "Agent", action = "Index" },
              new { action = new MvcActionHttpMethodConstraint(typeof(AgentController)) },
              new[] { "Ixrovik.Ai" }
            );

            // This is distinct from the bare "ixrovik" route. "ixrovik/index" resolves to
            // IndexController in Ixrovik.Search with action Index, not to IxrovikController.
            RouteTable.Routes.MapRoute(
              "ixrovik.search-index",
              "ixrovik/index/{action}",
              new { controller = "Index", action = "Index" },
              new { action = new MvcActionHttpMethodConstraint(typeof(IndexController)) },
              new[] { "Ixrovik.Search" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.setup",
              "ixrovik/setup/{action}",
              new { controller = "Setup", action = "Index" },
              new { action = new MvcActionHttpMethodConstraint(typeof(SetupController)) },
              new[] { "Ixrovik.Setup" }
            );

            // The default action here is Profiles. AgentSettingsController is searched for in the
            // root Ixrovik namespace rather than in a sub-namespace, unlike most {action} routes.
            RouteTable.Routes.MapRoute(
              "ixrovik.agent-settings",
              "ixrovik/agent-settings/{action}",
              new { controller = "AgentSettings", action = "Profiles" },
              new { action = new MvcActionHttpMethodConstraint(typeof(AgentSettingsController)) },
              new[] { "Ixrovik" }
            );

            // Both "ixrovik/ai/{action}" and "ixrovik/agent/{action}" go to the same
            // AgentController. Changing the controller's actions affects both prefixes.
            RouteTable.Routes.MapRoute(
              "ixrovik.agent",
              "ixrovik/agent/{action}",
              new { controller = "Agent", action = "Index" },
              new { action = new MvcActionHttpMethodConstraint(typeof(AgentController)) },
              new[] { "Ixrovik.Ai" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.dictionary",
              "ixrovik/dictionary/{action}",
              new { controller = "Dictionary", action = "Index" },
              new { action = new MvcActionHttpMethodConstraint(typeof(DictionaryController)) },
              new[] { "Ixrovik.Dictionary" }
            );

            // A single literal path with no action segment and no route constraint. Any HTTP
            // method reaches CustomCommandsController.Index as far as routing is concerned.
            RouteTable.Routes.MapRoute(
              "ixrovik.customcommands",
              "ixrovik/customCommands",
              new { controller = "CustomCommands", action = "Index" },
              new[] { "Ixrovik.CustomCommands" }
            );

            // "ixrovik/notifications" with no further segment binds action Get, subject to the
            // controller constraint.
            RouteTable.Routes.MapRoute(
              "ixrovik.notifications",
              "ixrovik/notifications/{action}",
              new { controller = "Notification", action = "Get" },
              new { action = new MvcActionHttpMethodConstraint(typeof(NotificationController)) },
              new[] { "Ixrovik.Notifications" }
            );

            // The "ixrovik/tasks/{action}" route below takes exactly one segment after "tasks", so
            // it cannot match "tasks/orchestrator/run". OrchestratorRun therefore needs its own
            // literal route, and the relative order of the two does not matter.
            RouteTable.Routes.MapRoute(
              "ixrovik.tasks.orchestrator.run",
              "ixrovik/tasks/orchestrator/run",
              new { controller = "Tasks", action = "OrchestratorRun" },
              new[] { "Ixrovik.Tasks" }
            );

            // "ixrovik/tasks" alone binds action Projects, which must pass the TasksController
            // constraint like any explicit action.
            RouteTable.Routes.MapRoute(
              "ixrovik.tasks",
              "ixrovik/tasks/{action}",
              new { controller = "Tasks", action = "Projects" },
              new { action = new MvcActionHttpMethodConstraint(typeof(TasksController)) },
              new[] { "Ixrovik.Tasks" }
            );

            // Both internal routes go to InternalClusterController. Deliver is a fixed path with
            // no constraint, while "ixrovik/internal/agents" defaults to Run and checks any other
            // action against the controller.
            RouteTable.Routes.MapRoute(
              "ixrovik.internal.realtime.deliver",
              "ixrovik/internal/realtime/deliver",
              new { controller = "InternalCluster", action = "Deliver" },
              new[] { "Ixrovik.Cluster" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.internal.agents",
              "ixrovik/internal/agents/{action}",
              new { controller = "InternalCluster", action = "Run" },
              new { action = new MvcActionHttpMethodConstraint(typeof(InternalClusterController)) },
              new[] { "Ixrovik.Cluster" }
            );

            // The proxy routes come before the static-file catch-all, so proxied paths that
            // contain dots still reach the proxy actions. "pathInfo" is optional:
            // "ixrovik/proxy/x" matches with an empty remainder.
            RouteTable.Routes.MapRoute(
              "ixrovikConfigurableProxy",
              "ixrovik/proxy/{name}/{*pathInfo}",
              new { controller = "Ixrovik", action = "ConfigurableProxy", pathInfo = UrlParameter.Optional }
            );

            // Both proxy routes need every named segment before the remainder.
            // "ixrovik/preview/abc/site/css/app.css" binds token "abc", name "site" and pathInfo
            // "css/app.css". "ixrovik/preview/abc" has no name segment, so it matches neither
            // proxy route. The catch-all keeps slashes, so nested paths arrive as one value.
            RouteTable.Routes.MapRoute(
              "ixrovikPreviewProxy",
              "ixrovik/preview/{token}/{name}/{*pathInfo}",
              new { controller = "Ixrovik", action = "PreviewProxy", pathInfo = UrlParameter.Optional }
            );

            // No method constraint, so both GET and POST reach MigrationStatus.
            RouteTable.Routes.MapRoute(
              "ixrovik.migration-status",
              "ixrovik/migration-status",
              new { controller = "Editor", action = "MigrationStatus" },
              new[] { "Ixrovik" }
            );

            // With a POST constraint, a GET to this path does not match here. Routing moves on to
            // later routes, including the generic "ixrovik/{action}" editor route.
            RouteTable.Routes.MapRoute(
              "ixrovik.run-migrations",
              "ixrovik/run-migrations",
              new { controller = "Editor", action = "RunMigrations" },
              new { httpMethod = new HttpMethodConstraint("POST") },
              new[] { "Ixrovik" }
            );

            // POST-only like run-migrations. A GET to "ixrovik/settings-cutover" skips this route
            // and can still land on the editor catch-all, which takes it only if EditorController
            // allows GET for that action name.
            RouteTable.Routes.MapRoute(
              "ixrovik.settings-cutover",
              "ixrovik/settings-cutover",
              new { controller = "Editor", action = "SettingsCutover" },
              new { httpMethod = new HttpMethodConstraint("POST") },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.migration-script",
              "ixrovik/migration-script",
              new { controller = "Editor", action = "MigrationScript" },
              new[] { "Ixrovik" }
            );

            // These two-segment POST routes have no fallback among the routes mapped directly
            // here. A GET to "ixrovik/migration-checksums/rerun" fails this route, has no dot for
            // the static-file route, and has too many segments for the editor catch-all.
            RouteTable.Routes.MapRoute(
              "ixrovik.migration-checksums-rerun",
              "ixrovik/migration-checksums/rerun",
              new { controller = "Editor", action = "RerunMigration" },
              new { httpMethod = new HttpMethodConstraint("POST") },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.migration-checksums-accept",
              "ixrovik/migration-checksums/accept",
              new { controller = "Editor", action = "AcceptMigrationChecksum" },
              new { httpMethod = new HttpMethodConstraint("POST") },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.migration-checksums-adopt",
              "ixrovik/migration-checksums/adopt",
              new { controller = "Editor", action = "AdoptMigrationChecksums" },
              new { httpMethod = new HttpMethodConstraint("POST") },
              new[] { "Ixrovik" }
            );

            // The rules endpoints carry no method constraint, so any method reaches them. The
            // content routes further down are POST-only instead.
            RouteTable.Routes.MapRoute(
              "ixrovik.rules-elements",
              "ixrovik/rules/elements",
              new { controller = "Editor", action = "RulesElements" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.rules-get",
              "ixrovik/rules/get",
              new { controller = "Editor", action = "RulesGet" },
              new[] { "Ixrovik" }
            );

            // POST-only. With two segments, a GET for this path cannot fall back to the
            // single-segment editor route; the same holds for the three content routes that
            // follow.
            RouteTable.Routes.MapRoute(
              "ixrovik.components-editable",
              "ixrovik/components/editable",
              new { controller = "Editor", action = "GetEditablePageComponents" },
              new { httpMethod = new HttpMethodConstraint("POST") },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.content-reference",
              "ixrovik/content/reference",
              new { controller = "Editor", action = "ContentReference" },
              new { httpMethod = new HttpMethodConstraint("POST") },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.content-resolve-reference",
              "ixrovik/content/resolve-reference",
              new { controller = "Editor", action = "ContentResolveReference" },
              new { httpMethod = new HttpMethodConstraint("POST") },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.content-rendered-links",
              "ixrovik/content/rendered-links",
              new { controller = "Editor", action = "ContentRenderedLinks" },
              new { httpMethod = new HttpMethodConstraint("POST") },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.rules-active",
              "ixrovik/rules/active",
              new { controller = "Editor", action = "RulesActive" },
              new[] { "Ixrovik" }
            );

            // The "api/ai/..." routes are also outside the "ixrovik/" prefix, so they share URL
            // space with the rest of the site.
            RouteTable.Routes.MapRoute(
              "ixrovik.api.ai.image-models",
              "api/ai/image-models",
              new { controller = "Editor", action = "ImageModels" },
              new[] { "Ixrovik" }
            );

            // No method constraint, so both GET and POST reach StartImageJob.
            // "api/ai/image-job/default-folder" has one more segment and never matches this route,
            // so the order of the two does not matter.
            RouteTable.Routes.MapRoute(
              "ixrovik.api.ai.image-job",
              "api/ai/image-job",
              new { controller = "Editor", action = "StartImageJob" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.api.ai.image-job-default-folder",
              "api/ai/image-job/default-folder",
              new { controller = "Editor", action = "DefaultImageFolder" },
              new[] { "Ixrovik" }
            );

            // The three editor-bridge paths are literal, so each matches only its exact script
            // name. Any other dotted file under "ixrovik/editor-bridge/v1/" goes to the
            // static-file catch-all instead.
            RouteTable.Routes.MapRoute(
              "ixrovik.editor-bridge-runtime",
              "ixrovik/editor-bridge/v1/ixrovik-bridge.js",
              new { controller = "EditorBridge", action = "Runtime" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.editor-bridge-html2canvas",
              "ixrovik/editor-bridge/v1/html2canvas-pro.min.js",
              new { controller = "EditorBridge", action = "Html2Canvas" },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.editor-bridge-snapdom",
              "ixrovik/editor-bridge/v1/snapdom.min.js",
              new { controller = "EditorBridge", action = "Snapdom" },
              new[] { "Ixrovik" }
            );

            // McpRoutes.Register adds its routes to the same collection at this point. They are
            // tried after everything above and before the capture-service route and the catch-alls
            // below.
            McpRoutes.Register(RouteTable.Routes);

            // There is no default action, so "ixrovik/capture-service" without a segment does not
            // match this route.
            RouteTable.Routes.MapRoute(
              "ixrovik.capture-service",
              "ixrovik/capture-service/{action}",
              new { controller = "CaptureService" },
              new { action = new MvcActionHttpMethodConstraint(typeof(CaptureServiceController)) },
              new[] { "Ixrovik.CaptureSidecar" }
            );

            // This catch-all takes any path under "ixrovik/" whose remainder contains a dot,
            // which makes it a file request. Routes match in registration order, so every dotted
            // path that should go elsewhere has to be registered above this one. That is why the
            // editor-bridge ".js" routes and the proxy routes come earlier.
            RouteTable.Routes.MapRoute(
                "ixrovik.static-file",
                "ixrovik/{*pathInfo}",
                new { controller = "Ixrovik", action = "Ixrovik" },
                new { pathInfo = @".*\..*" },
                new[] { "Ixrovik" }
              );

            // These literal paths are registered after the static-file catch-all, which does not
            // take them because they contain no dot. Its constraint is anchored to the whole
            // value, so "templateBuilderGet" fails it, while "a/b.js" or even "v1.2/page" passes.
            // They also sit above the editor catch-all, as its comment requires.
            RouteTable.Routes.MapRoute(
              "ixrovik.templatebuilder.fieldtypes",
              "ixrovik/templateBuilderFieldTypes",
              new { controller = "TemplateBuilder", action = "TemplateBuilderFieldTypes" },
              new[] { "Ixrovik.TemplateBuilder" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.templatebuilder.skills",
              "ixrovik/templateBuilderSkills",
              new { controller = "TemplateBuilder", action = "TemplateBuilderSkills" },
              new[] { "Ixrovik.TemplateBuilder" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.templatebuilder.preflight",
              "ixrovik/templateBuilderPreflight",
              new { controller = "TemplateBuilder", action = "TemplateBuilderPreflight" },
              new[] { "Ixrovik.TemplateBuilder" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.templatebuilder.create",
              "ixrovik/templateBuilderCreate",
              new { controller = "TemplateBuilder", action = "TemplateBuilderCreate" },
              new[] { "Ixrovik.TemplateBuilder" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.templatebuilder.get",
              "ixrovik/templateBuilderGet",
              new { controller = "TemplateBuilder", action = "TemplateBuilderGet" },
              new[] { "Ixrovik.TemplateBuilder" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.templatebuilder.update",
              "ixrovik/templateBuilderUpdate",
              new { controller = "TemplateBuilder", action = "TemplateBuilderUpdate" },
              new[] { "Ixrovik.TemplateBuilder" }
            );

            // The realtime routes are two-segment and bound to one method each: stream and status
            // take only GET, send only POST. A request with the other method matches none of these
            // routes, and the single-segment editor route cannot take it either.
            RouteTable.Routes.MapRoute(
              "ixrovik.realtime.stream",
              "ixrovik/realtime/stream",
              new { controller = "Editor", action = "RealtimeStream" },
              new { httpMethod = new HttpMethodConstraint("GET") },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.realtime.send",
              "ixrovik/realtime/send",
              new { controller = "Editor", action = "RealtimeSend" },
              new { httpMethod = new HttpMethodConstraint("POST") },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.realtime.status",
              "ixrovik/realtime/status",
              new { controller = "Editor", action = "RealtimeStatus" },
              new { httpMethod = new HttpMethodConstraint("GET") },
              new[] { "Ixrovik" }
            );

            // GET-only. A POST to "ixrovik/avatar" fails here and reaches the editor catch-all,
            // which serves it only if EditorController accepts "avatar" for POST. upload-avatar
            // below is the mirror case for a GET.
            RouteTable.Routes.MapRoute(
              "ixrovik.avatar",
              "ixrovik/avatar",
              new { controller = "Ixrovik", action = "Avatar" },
              new { httpMethod = new HttpMethodConstraint("GET") },
              new[] { "Ixrovik" }
            );

            RouteTable.Routes.MapRoute(
              "ixrovik.upload-avatar",
              "ixrovik/upload-avatar",
              new { controller = "Ixrovik", action = "UploadAvatar" },
              new { httpMethod = new HttpMethodConstraint("POST") },
              new[] { "Ixrovik" }
            );

            // Catch-all for single-segment paths such as "ixrovik/xyz", limited to actions that
            // EditorController accepts for the request's HTTP method. Every literal single-segment
            // route (avatar, status, health and so on) must stay above this one, or this route
            // could take its requests.
            RouteTable.Routes.MapRoute(
              "ixrovik.editor",
              "ixrovik/{action}",
              new { controller = "Editor" },
              new { action = new MvcActionHttpMethodConstraint(typeof(EditorController)) },
              new[] { "Ixrovik" }
            );

            // "ixrovik-editor-assets" is a different first segment from "ixrovik", so the
            // static-file catch-all never sees these paths and dotted file names reach
            // AssetsProxy. With no namespace array, IxrovikController is searched for in every
            // namespace.
            RouteTable.Routes.MapRoute(
                "ixrovikEditorAssetsProxy",
                "ixrovik-editor-assets/{*pathInfo}",
                new { controller = "Ixrovik", action = "AssetsProxy" }
            );
            RouteTable.Routes.MapRoute(
                "ixrovikEditorAppsProxy",
                "ixrovik/apps/{*pathInfo}",
                new { controller = "Ixrovik", action = "AppsProxy" }
            );
            // This path sits at the site root, outside the "ixrovik/" prefix, so it takes that
            // URL for the whole site.
            RouteTable.Routes.MapRoute(
                "NextJsWebpackHmr",
                "_next/webpack-hmr",
                new { controller = "Ixrovik", action = "NextJsHmrProxy" }
            );
            // This route and the apps proxy route are registered after the static-file catch-all.
            // Any path under them that contains a dot (for example a chunk ending in ".js") is
            // matched by "ixrovik.static-file" first and goes to the Ixrovik action. These two
            // routes only receive dotless paths.
            RouteTable.Routes.MapRoute(
                "IxrovikStaticNext",
                "ixrovik/_next/{*pathInfo}",
                new { controller = "Ixrovik", action = "IxrovikNext" }
            );

            // Listeners are attached only after all routes exist. When MVC's resolver returns null
            // for a type, ?. skips the call, so a missing EventBroadcaster or
            // SettingsCacheInvalidator passes without notice. This uses DependencyResolver, while
            // ContentCatalogAvailable asks ServiceLocator.
            DependencyResolver.Current.GetService<EventBroadcaster>()?.AttachStores();
            DependencyResolver.Current.GetService<SettingsCacheInvalidator>()?.Attach();
            // The services are started last, in this order, once per Process call. None of these
            // calls is inside a try, so an exception from Start or WarmUp leaves Process after
            // every route is already mapped and skips the services that follow it.
            _realTimeEmbeddingIndexer?.Start();
            _agentPersistentLogRetentionService?.Start();
            _userDirectoryMaintenanceService?.Start();
            _mcpMaintenanceService?.Start();
            _spellCheckDictionaryCatalog?.WarmUp();
        }

        /// <summary>
        /// Returns false both when ServiceLocator.ServiceProvider is null and when it resolves no
        /// IContentStores. Being internal and static, it can be called without an Init instance.
        /// </summary>
        internal static bool ContentCatalogAvailable()
        {
            return ServiceLocator.ServiceProvider?.GetService(typeof(IContentStores)) != null;
        }

        /// <summary>
        /// Creates the role named by IxrovikRoleName only when Roles reports it missing. Any
        /// exception is logged and swallowed, including the one the Roles API throws when the role
        /// manager is not enabled, so startup continues without the role.
        /// </summary>
        private void EnsureIxrovikRole()
        {
            try
            {
                if (!Roles.RoleExists(IxrovikRoleName))
                {
                    Roles.CreateRole(IxrovikRoleName);
                    // Logged only when a role was actually created; an existing role produces no
                    // log line.
                    _traceLog.Info($"Created missing role '{IxrovikRoleName}'.");
                }
            }
            catch (Exception ex)
            {
                _traceLog.Error<Init>($"Failed to ensure role '{IxrovikRoleName}' exists.", ex);
            }
        }

        private void ReplaceMvcJsonValueProviderFactory()
        {
            try
            {
                // Finds the built-in factory by its simple type name, not by type. The first
                // factory in the list whose class is named JsonValueProviderFactory is removed,
                // whatever its namespace, and only that first match is removed.
                var defaultFactory = ValueProviderFactories.Factories.FirstOrDefault(f => f.GetType().Name == "JsonValueProviderFactory");
                // When no such factory is present, for example after an earlier call already
                // removed it, nothing is removed, but the large factory is still added below.
                if (defaultFactory != null)
                {
                    ValueProviderFactories.Factories.Remove(defaultFactory);
                    _traceLog.Debug<Init>("Removed default JsonValueProviderFactory");
                }
                // Appended to the end of the list rather than put in the removed factory's slot.
                // Factories are consulted in order, so for a key that a factory still in the list
                // also supplies, that factory's value wins over the JSON body's.
                ValueProviderFactories.Factories.Add(new LargeJsonValueProviderFactory());
                _traceLog.Debug<Init>("Registered LargeJsonValueProviderFactory for large JSON payload support");
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed. If the failure comes after the removal,
                // the list is left with no JSON factory of either kind.
                _traceLog.Error<Init>("Failed to replace JsonValueProviderFactory", ex);
            }
        }
    }
}
