/*
 * Reads, creates, updates and deletes project template items in a Sitecore database and maps them
 * to ProjectTemplateDefinition objects that carry a flat, ordered list of task templates. Reads
 * walk the configured template roots, keep items whose template name matches, filter by the
 * context user's read access and map item fields into definitions. A save first normalizes the
 * request's tasks and validates their parent chains. It then writes the project template's own
 * fields and makes sure a Tasks folder exists. Next it upserts task items depth-first by parent,
 * writes dependency fields in a second pass once every task item exists, and finally deletes task
 * items the request no longer lists. Permission checks use Sitecore.Context.User and are skipped
 * when it is null, and a null database falls back to "master".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Ixrovik.Models;
using Ixrovik.Tasks;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Security.Accounts;

namespace Ixrovik.Ai
{
    public static class ProjectTemplateHelper
    {
        /// <summary>
        /// Order matters here: GetWritableTemplateRoot takes the first root the user may create
        /// under, so new templates land under Settings before System. Roots that do not exist in
        /// the database are skipped, and IsUnderTemplateRoot uses the same list to decide whether
        /// an item counts as a project template.
        /// </summary>
        private static readonly string[] TemplateRootPaths = new[]
        {
            "/sitecore/system/Ixrovik/Settings/Project Templates",
            "/sitecore/system/Ixrovik/System/Project Templates",
        };

        /// <summary>
        /// Items are recognized by comparing their template name, case-insensitively, to these
        /// names. The paths below are used only to resolve the template items that new project
        /// templates, Tasks folders and task templates are created from.
        /// </summary>
        private const string ProjectTemplateTemplateName = "Project Template";
        private const string TasksFolderTemplateName = "Tasks";
        private const string TaskTemplateTemplateName = "Task Template";
        private const string ProjectTemplateTemplatePath = "/sitecore/templates/Ixrovik/Task Board/Project Template";
        private const string TasksFolderTemplatePath = "/sitecore/templates/Ixrovik/Task Board/Tasks";
        private const string TaskTemplateTemplatePath = "/sitecore/templates/Ixrovik/Task Board/Task Template";

        /// <summary>
        /// Checkbox fields are written as "1" for true and an empty string for false, and read back
        /// as true only when the value is exactly "1".
        /// </summary>
        private const string DisabledFieldName = "Disabled";
        private const string HideFromCreateDialogFieldName = "Hide from Create Dialog";
        private const string OpenInWizardModeFieldName = "Open in Wizard Mode";
        private const string DefaultCostLimitFieldName = "Default Cost Limit";
        private const string TitleFieldName = "Title";
        private const string DescriptionFieldName = "Description";
        private const string AgentProfileFieldName = "Agent Profile";
        private const string DefaultAssigneeTypeFieldName = "Default Assignee Type";
        private const string DefaultAssigneeFieldName = "Default Assignee";
        private const string PriorityFieldName = "Priority";
        private const string DependenciesFieldName = "Dependencies";
        private const string SortOrderFieldName = "Sort Order";
        private const string GraphLayoutFieldName = "Graph Layout";
        /// <summary>
        /// Any stored or requested orientation other than "vertical" is replaced by this value.
        /// </summary>
        private const string DefaultGraphOrientation = "horizontal";
        /// <summary>
        /// Equal to the second entry of TemplateRootPaths; templates at or below it are reported
        /// with IsSystem set.
        /// </summary>
        private const string SystemProjectTemplatesRootPath = "/sitecore/system/Ixrovik/System/Project Templates";

        /// <summary>
        /// Returns readable templates from every root, keyed by item ID so each item appears once,
        /// sorted by Name with an invariant case-insensitive comparison. It returns an empty list
        /// when no database resolves or no root exists, and leaves out disabled templates unless
        /// includeDisabled is true.
        /// </summary>
        public static List<ProjectTemplateDefinition> GetProjectTemplates(Database database, bool includeDisabled = false)
        {
            Database effectiveDatabase = database ?? Sitecore.Data.Database.GetDatabase("master");
            if (effectiveDatabase == null)
                return new List<ProjectTemplateDefinition>();

            var roots = GetTemplateRoots(effectiveDatabase);
            if (!roots.Any())
                return new List<ProjectTemplateDefinition>();

            var currentUser = Sitecore.Context.User;
            var templatesById = new Dictionary<Guid, ProjectTemplateDefinition>();

            foreach (var root in roots)
            {
                // GetDescendants reaches every depth, so templates kept in subfolders under a root
                // are found as well.
                foreach (Item item in root.Axes.GetDescendants().Where(IsProjectTemplateItem))
                {
                    if (item == null)
                        continue;

                    // With no context user the read check is skipped and every matching item is
                    // kept.
                    if (currentUser != null && !item.Security.CanRead(currentUser))
                        continue;

                    var mapped = MapProjectTemplate(item);
                    if (mapped == null)
                        continue;

                    if (mapped.Disabled && !includeDisabled)
                        continue;

                    templatesById[item.ID.Guid] = mapped;
                }
            }

            return templatesById.Values
                .OrderBy(template => template.Name, StringComparer.InvariantCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Every miss gives null rather than an exception: an empty ID, no database, an item that
        /// is missing, of another template, outside the roots or unreadable, or one that is
        /// disabled when includeDisabled is false.
        /// </summary>
        public static ProjectTemplateDefinition GetProjectTemplateById(Database database, Guid projectTemplateId, bool includeDisabled = false)
        {
            if (projectTemplateId == Guid.Empty)
                return null;

            Database effectiveDatabase = database ?? Sitecore.Data.Database.GetDatabase("master");
            if (effectiveDatabase == null)
                return null;

            var item = effectiveDatabase.GetItem(new ID(projectTemplateId));
            // The root check keeps an item with the right template name that lives elsewhere in
            // the content tree from being returned.
            if (!IsProjectTemplateItem(item) || !IsUnderTemplateRoot(item))
                return null;

            var currentUser = Sitecore.Context.User;
            if (currentUser != null && !item.Security.CanRead(currentUser))
                return null;

            var mapped = MapProjectTemplate(item);
            if (mapped == null || (mapped.Disabled && !includeDisabled))
                return null;

            return mapped;
        }

        /// <summary>
        /// Creates or updates one project template and its whole task tree from the request, then
        /// returns the stored state mapped afresh. Missing request or name, an unknown or foreign
        /// ID, an unsupported assignee type, invalid hierarchy or dependencies, and missing write
        /// or create rights each end in an exception.
        /// </summary>
        public static ProjectTemplateDefinition SaveProjectTemplate(Database database, UpsertProjectTemplateRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            Database effectiveDatabase = database ?? Sitecore.Data.Database.GetDatabase("master");
            if (effectiveDatabase == null)
                throw new InvalidOperationException("Could not resolve Sitecore master database");

            if (string.IsNullOrWhiteSpace(request.Name))
                throw new ArgumentException("Project template name is required");

            // All three template items are resolved before any item is created or changed, so a
            // missing template fails the save before anything is written.
            var projectTemplateTemplate = GetRequiredTemplateItem(effectiveDatabase, ProjectTemplateTemplatePath, ProjectTemplateTemplateName);
            var tasksFolderTemplate = GetRequiredTemplateItem(effectiveDatabase, TasksFolderTemplatePath, TasksFolderTemplateName);
            var taskTemplateTemplate = GetRequiredTemplateItem(effectiveDatabase, TaskTemplateTemplatePath, TaskTemplateTemplateName);

            // An ID that matches no item falls through to the create branch, which then reuses
            // that ID for the new item.
            Item existingItem = request.ProjectTemplateId.HasValue && request.ProjectTemplateId.Value != Guid.Empty
                ? effectiveDatabase.GetItem(new ID(request.ProjectTemplateId.Value))
                : null;

            Item projectTemplateItem;
            if (existingItem != null)
            {
                // An ID that points at an item which is not a project template under a configured
                // root is rejected instead of being overwritten.
                if (!IsProjectTemplateItem(existingItem) || !IsUnderTemplateRoot(existingItem))
                    throw new ArgumentException("Project template not found");

                EnsureWritable(existingItem);
                // The rename picks a name unique among siblings, so a clash gets a numeric suffix
                // rather than failing.
                RenameItemIfNeeded(existingItem, request.Name);
                projectTemplateItem = existingItem;
            }
            else
            {
                var root = GetWritableTemplateRoot(effectiveDatabase);
                if (root == null)
                    throw new InvalidOperationException("Could not resolve a writable project template root");

                // New templates go under the first root the user may create under, with a name
                // made unique among that root's children.
                var itemName = BuildUniqueChildName(root, request.Name);
                // Reusing a client-supplied ID keeps references to the template stable between
                // creation and later edits.
                var itemId = request.ProjectTemplateId.HasValue && request.ProjectTemplateId.Value != Guid.Empty
                    ? new ID(request.ProjectTemplateId.Value)
                    : ID.NewID;

                projectTemplateItem = ItemManager.AddFromTemplate(itemName, projectTemplateTemplate.ID, root, itemId);
                if (projectTemplateItem == null)
                    throw new InvalidOperationException("Failed to create project template item");
            }

            // Normalization gives every task an ID, so knownTaskIds covers all of them and graph
            // layout nodes for tasks outside the request are dropped. Hierarchy validation runs
            // here, before any field of this item is written.
            var normalizedTaskTemplates = NormalizeTaskTemplates(request.TaskTemplates);
            ValidateTaskTemplateDefinitions(normalizedTaskTemplates);
            var knownTaskIds = new HashSet<Guid>(normalizedTaskTemplates.Select(task => task.Id).Where(id => id != Guid.Empty));
            var normalizedGraphLayout = NormalizeGraphLayout(request.GraphLayout, projectTemplateItem.ID.Guid, knownTaskIds);

            // EndEdit sits in finally, so the edit is always closed even when a field assignment
            // throws.
            projectTemplateItem.Editing.BeginEdit();
            try
            {
                projectTemplateItem[DescriptionFieldName] = NormalizeMultiline(request.Description);
                // Written with the invariant culture, which ParseDecimal tries first when reading
                // the value back.
                projectTemplateItem[DefaultCostLimitFieldName] = request.DefaultCostLimit.HasValue
                    ? request.DefaultCostLimit.Value.ToString(CultureInfo.InvariantCulture)
                    : string.Empty;
                projectTemplateItem[DisabledFieldName] = request.Disabled ? "1" : string.Empty;
                projectTemplateItem[HideFromCreateDialogFieldName] = request.HideFromCreateDialog ? "1" : string.Empty;
                projectTemplateItem[OpenInWizardModeFieldName] = request.OpenInWizardMode ? "1" : string.Empty;
                // SerializeGraphLayout returns an empty string for a null layout or one without
                // nodes, which clears the field.
                projectTemplateItem[GraphLayoutFieldName] = SerializeGraphLayout(normalizedGraphLayout);
            }
            finally
            {
                projectTemplateItem.Editing.EndEdit();
            }

            // Order matters: task items must exist before dependencies are written, because those
            // are checked and stored against the upserted items. Deletion runs last and keeps
            // every ID just upserted, so nothing written in this save is removed.
            var tasksFolder = EnsureTasksFolder(projectTemplateItem, tasksFolderTemplate);
            var taskItemsById = UpsertTaskTemplateItems(tasksFolder, taskTemplateTemplate, normalizedTaskTemplates);
            ApplyTaskTemplateDependencies(taskItemsById, normalizedTaskTemplates);
            DeleteRemovedTaskTemplates(tasksFolder, new HashSet<Guid>(taskItemsById.Keys));

            // Re-reading from the item makes the result reflect what was stored, including
            // IsSystem, the parsed layout and the task list in stored order.
            return MapProjectTemplate(projectTemplateItem);
        }

        /// <summary>
        /// Unlike the getters, every failure here throws: an empty ID, no database, an item that is
        /// not a project template under a root, or a user without write access.
        /// </summary>
        public static void DeleteProjectTemplate(Database database, Guid projectTemplateId)
        {
            if (projectTemplateId == Guid.Empty)
                throw new ArgumentException("Project template ID is required");

            Database effectiveDatabase = database ?? Sitecore.Data.Database.GetDatabase("master");
            if (effectiveDatabase == null)
                throw new InvalidOperationException("Could not resolve Sitecore master database");

            var item = effectiveDatabase.GetItem(new ID(projectTemplateId));
            if (!IsProjectTemplateItem(item) || !IsUnderTemplateRoot(item))
                throw new ArgumentException("Project template not found");

            EnsureWritable(item);
            item.Delete();
        }

        /// <summary>
        /// Resolves the roots in TemplateRootPaths order and leaves out any path that has no item.
        /// </summary>
        private static List<Item> GetTemplateRoots(Database database)
        {
            return TemplateRootPaths
                .Select(path => database.GetItem(path))
                .Where(item => item != null)
                .ToList();
        }

        /// <summary>
        /// With no context user the first existing root is returned; with no writable root the
        /// result is null.
        /// </summary>
        private static Item GetWritableTemplateRoot(Database database)
        {
            var currentUser = Sitecore.Context.User;
            return GetTemplateRoots(database)
                .FirstOrDefault(root => currentUser == null || root.Security.CanCreate(currentUser));
        }

        /// <summary>
        /// Matching uses the template name, not its ID, so any template named "Project Template",
        /// in any letter case, qualifies.
        /// </summary>
        private static bool IsProjectTemplateItem(Item item)
        {
            return item != null && string.Equals(item.TemplateName, ProjectTemplateTemplateName, StringComparison.InvariantCultureIgnoreCase);
        }

        private static bool IsTaskTemplateItem(Item item)
        {
            return item != null && string.Equals(item.TemplateName, TaskTemplateTemplateName, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// True for a root itself or anything below it. The "/" appended before StartsWith stops a
        /// sibling such as "/sitecore/system/Ixrovik/Settings/Project Templates Archive" from
        /// matching the Settings root.
        /// </summary>
        private static bool IsUnderTemplateRoot(Item item)
        {
            if (item == null)
                return false;

            return TemplateRootPaths.Any(path =>
                item.Paths.FullPath.StartsWith(path + "/", StringComparison.InvariantCultureIgnoreCase)
                || string.Equals(item.Paths.FullPath, path, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Uses the same prefix-plus-slash rule as IsUnderTemplateRoot, but only against the System
        /// root.
        /// </summary>
        private static bool IsSystemProjectTemplate(Item item)
        {
            if (item == null)
                return false;

            return item.Paths.FullPath.StartsWith(SystemProjectTemplatesRootPath + "/", StringComparison.InvariantCultureIgnoreCase)
                || string.Equals(item.Paths.FullPath, SystemProjectTemplatesRootPath, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Throws UnauthorizedAccessException when a context user exists and lacks write access;
        /// with no user the check passes.
        /// </summary>
        private static void EnsureWritable(Item item)
        {
            var currentUser = Sitecore.Context.User;
            if (currentUser != null && !item.Security.CanWrite(currentUser))
                throw new UnauthorizedAccessException("You do not have permission to modify this project template");
        }

        /// <summary>
        /// Looks the template up by path; templateName only feeds the error message.
        /// </summary>
        private static Item GetRequiredTemplateItem(Database database, string templatePath, string templateName)
        {
            var templateItem = database.GetItem(templatePath);
            if (templateItem == null)
                throw new InvalidOperationException($"Could not resolve template '{templateName}'");

            return templateItem;
        }

        /// <summary>
        /// Builds the definition from raw field values. Checkboxes are true only for "1", a cost
        /// limit that cannot be parsed becomes null, and task templates come back flattened in tree
        /// order.
        /// </summary>
        private static ProjectTemplateDefinition MapProjectTemplate(Item item)
        {
            if (item == null)
                return null;

            return new ProjectTemplateDefinition
            {
                Id = item.ID.Guid,
                Name = item.Name,
                Description = NormalizeMultiline(item[DescriptionFieldName]),
                Disabled = item[DisabledFieldName] == "1",
                HideFromCreateDialog = item[HideFromCreateDialogFieldName] == "1",
                OpenInWizardMode = item[OpenInWizardModeFieldName] == "1",
                IsSystem = IsSystemProjectTemplate(item),
                DefaultCostLimit = ParseDecimal(item[DefaultCostLimitFieldName]),
                GraphLayout = ParseGraphLayout(item[GraphLayoutFieldName], item.ID.Guid),
                TaskTemplates = GetTaskTemplates(item),
            };
        }

        /// <summary>
        /// Only the first child whose template name is Tasks is read; with no such folder the list
        /// is empty.
        /// </summary>
        private static List<TaskTemplateDefinition> GetTaskTemplates(Item projectTemplateItem)
        {
            var tasksFolder = projectTemplateItem?.Children.FirstOrDefault(child =>
                string.Equals(child.TemplateName, TasksFolderTemplateName, StringComparison.InvariantCultureIgnoreCase));

            if (tasksFolder == null)
                return new List<TaskTemplateDefinition>();

            return GetTaskTemplatesRecursive(tasksFolder).ToList();
        }

        /// <summary>
        /// Yields tasks in pre-order: each task is followed by all of its descendants before its
        /// next sibling. Siblings are sorted by Sort Order, where unparsable values count as 0,
        /// then by title. For example, A (sort 0) with child A1 and B (sort 100) gives A, A1, B.
        /// </summary>
        private static IEnumerable<TaskTemplateDefinition> GetTaskTemplatesRecursive(Item parentItem)
        {
            if (parentItem == null)
                yield break;

            var childTaskItems = parentItem.Children
                .Where(IsTaskTemplateItem)
                .OrderBy(item => ParseInt(item[SortOrderFieldName]))
                .ThenBy(GetTaskTemplateTitle, StringComparer.InvariantCultureIgnoreCase)
                .ToList();

            foreach (var childTaskItem in childTaskItems)
            {
                var mapped = MapTaskTemplate(childTaskItem);
                if (mapped != null)
                    yield return mapped;

                foreach (var descendant in GetTaskTemplatesRecursive(childTaskItem))
                    yield return descendant;
            }
        }

        /// <summary>
        /// Sort key for siblings: the trimmed Title field, or the item name when Title is blank.
        /// </summary>
        private static string GetTaskTemplateTitle(Item item)
        {
            if (item == null)
                return string.Empty;

            var title = item[TitleFieldName];
            return string.IsNullOrWhiteSpace(title) ? item.Name : title.Trim();
        }

        /// <summary>
        /// Maps one task item. When neither an assignee type nor an assignee ID is stored but Agent
        /// Profile holds a GUID, the assignee becomes "Agent" with that GUID. A stored assignee
        /// type that NormalizeAssigneeType does not accept makes it throw, so mapping the template
        /// fails.
        /// </summary>
        private static TaskTemplateDefinition MapTaskTemplate(Item item)
        {
            if (item == null)
                return null;

            var title = item[TitleFieldName];
            if (string.IsNullOrWhiteSpace(title))
                title = item.Name;

            var defaultAgentProfileId = ParseReferencedId(item[AgentProfileFieldName]);
            var defaultAssigneeType = NormalizeAssigneeType(item[DefaultAssigneeTypeFieldName]);
            var defaultAssigneeId = NormalizeIdentifier(item[DefaultAssigneeFieldName]);
            if (string.IsNullOrWhiteSpace(defaultAssigneeType)
                && string.IsNullOrWhiteSpace(defaultAssigneeId)
                && defaultAgentProfileId.HasValue)
            {
                defaultAssigneeType = "Agent";
                // Guid.ToString() without a format gives the hyphenated form without braces, which
                // differs from the braced uppercase form stored in the Agent Profile field.
                defaultAssigneeId = defaultAgentProfileId.Value.ToString();
            }

            return new TaskTemplateDefinition
            {
                Id = item.ID.Guid,
                Title = title.Trim(),
                Description = NormalizeMultiline(item[DescriptionFieldName]),
                Disabled = item[DisabledFieldName] == "1",
                AgentProfileId = defaultAgentProfileId,
                AssigneeType = defaultAssigneeType,
                AssigneeId = defaultAssigneeId,
                Priority = string.IsNullOrWhiteSpace(item[PriorityFieldName]) ? null : item[PriorityFieldName].Trim(),
                SortOrder = ParseInt(item[SortOrderFieldName]),
                ParentTaskId = IsTaskTemplateItem(item.Parent) ? (Guid?)item.Parent.ID.Guid : null,
                DependencyIds = ParseReferencedIds(item[DependenciesFieldName]),
            };
        }

        /// <summary>
        /// Reuses the first Tasks child if one exists; otherwise it checks create rights on the
        /// project template and adds a folder named "Tasks" with a new ID.
        /// </summary>
        private static Item EnsureTasksFolder(Item projectTemplateItem, Item tasksFolderTemplate)
        {
            var existingFolder = projectTemplateItem?.Children.FirstOrDefault(child =>
                string.Equals(child.TemplateName, TasksFolderTemplateName, StringComparison.InvariantCultureIgnoreCase));

            if (existingFolder != null)
                return existingFolder;

            var currentUser = Sitecore.Context.User;
            if (projectTemplateItem == null || (currentUser != null && !projectTemplateItem.Security.CanCreate(currentUser)))
                throw new UnauthorizedAccessException("You do not have permission to create template tasks");

            var tasksFolder = ItemManager.AddFromTemplate(
                TasksFolderTemplateName,
                tasksFolderTemplate.ID,
                projectTemplateItem,
                ID.NewID);

            if (tasksFolder == null)
                throw new InvalidOperationException("Failed to create the task template folder");

            return tasksFolder;
        }

        /// <summary>
        /// Creates, moves, renames and fills task items so that the tree under the Tasks folder
        /// matches the definitions, and returns the items keyed by definition ID. Existing items
        /// are indexed over the whole subtree, so a task whose parent changed is found and moved
        /// instead of recreated. Definitions are grouped by the key from
        /// ProjectTemplateTaskHierarchy.GetParentGroupKey, and each group is sorted by SortOrder
        /// then Title. Recursion starts from Guid.Empty for the Tasks folder.
        /// </summary>
        private static Dictionary<Guid, Item> UpsertTaskTemplateItems(
            Item tasksFolder,
            Item taskTemplateTemplate,
            IReadOnlyList<TaskTemplateDefinition> taskTemplates)
        {
            var existingItemsById = GetTaskTemplateItems(tasksFolder)
                .ToDictionary(item => item.ID.Guid, item => item);
            var currentUser = Sitecore.Context.User;
            var orderedTaskTemplates = (taskTemplates ?? Array.Empty<TaskTemplateDefinition>())
                .Where(task => task != null && task.Id != Guid.Empty)
                .ToList();
            var childDefinitionsByParentId = orderedTaskTemplates
                .GroupBy(task => ProjectTemplateTaskHierarchy.GetParentGroupKey(task.ParentTaskId))
                .ToDictionary(
                    group => group.Key,
                    group => group
                        .OrderBy(task => task.SortOrder)
                        .ThenBy(task => task.Title, StringComparer.InvariantCultureIgnoreCase)
                        .ToList());
            var result = new Dictionary<Guid, Item>();

            // Handles one parent: each child is created or moved under parentItem, renamed,
            // filled, and then recursed into, so a parent item always exists before its children
            // are placed under it.
            void UpsertChildren(Item parentItem, Guid parentTaskId)
            {
                if (!childDefinitionsByParentId.TryGetValue(parentTaskId, out var childDefinitions))
                    return;

                for (int index = 0; index < childDefinitions.Count; index++)
                {
                    var definition = childDefinitions[index];
                    var definitionId = definition.Id != Guid.Empty ? definition.Id : Guid.NewGuid();
                    // A blank title becomes "Task n", where n is the 1-based position within the
                    // sorted sibling group; the third untitled sibling becomes "Task 3". The same
                    // text is written to the Title field.
                    var title = string.IsNullOrWhiteSpace(definition.Title) ? $"Task {index + 1}" : definition.Title.Trim();
                    // Passing definitionId leaves the item's own current name out of the clash
                    // check, so an unchanged name is not suffixed.
                    var itemName = BuildUniqueChildName(parentItem, title, definitionId);

                    if (!existingItemsById.TryGetValue(definitionId, out var taskItem))
                    {
                        if (currentUser != null && !parentItem.Security.CanCreate(currentUser))
                            throw new UnauthorizedAccessException("You do not have permission to create template tasks");

                        // The item is created with the definition's ID, so later saves, parent
                        // lookups and dependency references match it.
                        taskItem = ItemManager.AddFromTemplate(itemName, taskTemplateTemplate.ID, parentItem, new ID(definitionId));
                        if (taskItem == null)
                            throw new InvalidOperationException($"Failed to create task template '{title}'");
                    }
                    else
                    {
                        EnsureWritable(taskItem);

                        // A changed parent means a move, which needs create rights on the new
                        // parent. The item is fetched again after MoveTo to work with it at its
                        // new location.
                        if (taskItem.Parent == null || taskItem.Parent.ID != parentItem.ID)
                        {
                            if (currentUser != null && !parentItem.Security.CanCreate(currentUser))
                                throw new UnauthorizedAccessException("You do not have permission to move template tasks");

                            taskItem.MoveTo(parentItem);
                            taskItem = parentItem.Database.GetItem(taskItem.ID);
                            if (taskItem == null)
                                throw new InvalidOperationException($"Failed to move task template '{title}'");
                        }

                        // Renaming after the move checks uniqueness against the new siblings.
                        RenameItemIfNeeded(taskItem, itemName);
                    }

                    // An explicit AgentProfileId wins; otherwise an "Agent" assignee whose ID
                    // parses as a GUID supplies it. The fallback below matches MapTaskTemplate, so
                    // what is written reads back the same way.
                    var defaultAgentProfileId = ResolveTaskTemplateAgentProfileId(definition);
                    var defaultAssigneeType = NormalizeAssigneeType(definition.AssigneeType);
                    var defaultAssigneeId = NormalizeIdentifier(definition.AssigneeId);
                    if (string.IsNullOrWhiteSpace(defaultAssigneeType)
                        && string.IsNullOrWhiteSpace(defaultAssigneeId)
                        && defaultAgentProfileId.HasValue)
                    {
                        defaultAssigneeType = "Agent";
                        defaultAssigneeId = defaultAgentProfileId.Value.ToString();
                    }

                    taskItem.Editing.BeginEdit();
                    try
                    {
                        taskItem[TitleFieldName] = title;
                        taskItem[DescriptionFieldName] = NormalizeMultiline(definition.Description);
                        taskItem[DisabledFieldName] = definition.Disabled ? "1" : string.Empty;
                        // Stored in braced uppercase "B" form; TryParseGuid strips the braces when
                        // the value is read back.
                        taskItem[AgentProfileFieldName] = defaultAgentProfileId?.ToString("B").ToUpperInvariant() ?? string.Empty;
                        taskItem[DefaultAssigneeTypeFieldName] = defaultAssigneeType ?? string.Empty;
                        taskItem[DefaultAssigneeFieldName] = defaultAssigneeId ?? string.Empty;
                        taskItem[PriorityFieldName] = string.IsNullOrWhiteSpace(definition.Priority) ? string.Empty : definition.Priority.Trim();
                        taskItem[SortOrderFieldName] = definition.SortOrder.ToString(CultureInfo.InvariantCulture);
                    }
                    finally
                    {
                        taskItem.Editing.EndEdit();
                    }

                    // Recorded before recursing so the returned map holds parents and children
                    // alike.
                    result[definitionId] = taskItem;
                    UpsertChildren(taskItem, definitionId);
                }
            }

            UpsertChildren(tasksFolder, Guid.Empty);

            return result;
        }

        /// <summary>
        /// Runs in two passes. The first checks every dependency and throws on an empty ID, a
        /// self-reference, an unknown task or a cycle, before any dependency field is written. The
        /// second writes each task's dependencies as pipe-separated, braced, uppercase IDs.
        /// </summary>
        private static void ApplyTaskTemplateDependencies(
            IReadOnlyDictionary<Guid, Item> taskItemsById,
            IReadOnlyList<TaskTemplateDefinition> taskTemplates)
        {
            var taskLookup = taskTemplates
                .Where(task => task.Id != Guid.Empty)
                .ToDictionary(task => task.Id, task => task);
            var dependencies = new List<(Guid TaskId, Guid DependsOnTaskId)>();

            foreach (var taskTemplate in taskTemplates)
            {
                if (taskTemplate.Id == Guid.Empty)
                    continue;

                foreach (var dependencyId in (taskTemplate.DependencyIds ?? new List<Guid>()).Distinct())
                {
                    if (dependencyId == Guid.Empty)
                        throw new ArgumentException($"Task template '{taskTemplate.Title}' contains an empty dependency");

                    if (dependencyId == taskTemplate.Id)
                        throw new ArgumentException($"Task template '{taskTemplate.Title}' cannot depend on itself");

                    if (!taskLookup.ContainsKey(dependencyId))
                        throw new ArgumentException($"Task template '{taskTemplate.Title}' depends on a task that does not exist");

                    // Checked against the edges accepted so far plus this one. For example, with
                    // A→B already accepted, adding B→A gives the path B, A, B and is rejected.
                    if (WouldCreateCycle(dependencies, taskTemplate.Id, dependencyId))
                        throw new ArgumentException($"Task template dependencies contain a cycle for task '{taskTemplate.Title}'");

                    dependencies.Add((taskTemplate.Id, dependencyId));
                }
            }

            foreach (var taskTemplate in taskTemplates)
            {
                // Definitions with no upserted item are skipped, since there is no item to write
                // to.
                if (taskTemplate.Id == Guid.Empty || !taskItemsById.TryGetValue(taskTemplate.Id, out var taskItem))
                    continue;

                var dependencyValue = string.Join("|", (taskTemplate.DependencyIds ?? new List<Guid>())
                    .Where(id => id != Guid.Empty)
                    .Distinct()
                    .Select(id => id.ToString("B").ToUpperInvariant()));

                taskItem.Editing.BeginEdit();
                try
                {
                    taskItem[DependenciesFieldName] = dependencyValue;
                }
                finally
                {
                    taskItem.Editing.EndEdit();
                }
            }
        }

        /// <summary>
        /// Deletes every task item in the subtree whose ID is not in retainedTaskIds, after a write
        /// check on each. Sorting by descending full path length visits a nested task before any
        /// ancestor, because a descendant's path is always longer.
        /// </summary>
        private static void DeleteRemovedTaskTemplates(Item tasksFolder, ISet<Guid> retainedTaskIds)
        {
            var existingTaskItems = GetTaskTemplateItems(tasksFolder)
                .OrderByDescending(item => item.Paths.FullPath.Length)
                .ToList();

            foreach (var existingTaskItem in existingTaskItems)
            {
                if (retainedTaskIds.Contains(existingTaskItem.ID.Guid))
                    continue;

                EnsureWritable(existingTaskItem);
                existingTaskItem.Delete();
            }
        }

        /// <summary>
        /// Returns the explicit non-empty AgentProfileId, otherwise the GUID of an "Agent"
        /// assignee, otherwise null.
        /// </summary>
        private static Guid? ResolveTaskTemplateAgentProfileId(TaskTemplateDefinition definition)
        {
            if (definition == null)
                return null;

            if (definition.AgentProfileId.HasValue && definition.AgentProfileId.Value != Guid.Empty)
                return definition.AgentProfileId.Value;

            if (string.Equals(NormalizeAssigneeType(definition.AssigneeType), "Agent", StringComparison.OrdinalIgnoreCase)
                && TryParseGuid(definition.AssigneeId, out var assigneeId))
            {
                return assigneeId;
            }

            return null;
        }

        /// <summary>
        /// Includes task items at any depth, including ones nested under other tasks.
        /// </summary>
        private static IEnumerable<Item> GetTaskTemplateItems(Item root)
        {
            if (root == null)
                return Enumerable.Empty<Item>();

            return root.Axes.GetDescendants().Where(IsTaskTemplateItem);
        }

        /// <summary>
        /// Follows each task's parent chain up to the top. It throws when a task is its own parent,
        /// when an ancestor is not in the list, or when the chain revisits a task. For example,
        /// with A's parent B and B's parent A, the walk from A adds B, then fails on A. Two
        /// definitions with the same ID make ToDictionary throw.
        /// </summary>
        private static void ValidateTaskTemplateDefinitions(IReadOnlyList<TaskTemplateDefinition> taskTemplates)
        {
            var taskLookup = (taskTemplates ?? Array.Empty<TaskTemplateDefinition>())
                .Where(task => task != null && task.Id != Guid.Empty)
                .ToDictionary(task => task.Id, task => task);

            foreach (var taskTemplate in taskLookup.Values)
            {
                if (!taskTemplate.ParentTaskId.HasValue || taskTemplate.ParentTaskId.Value == Guid.Empty)
                    continue;

                if (taskTemplate.ParentTaskId.Value == taskTemplate.Id)
                    throw new ArgumentException($"Task template '{taskTemplate.Title}' cannot be its own parent");

                var visited = new HashSet<Guid> { taskTemplate.Id };
                Guid? currentParentId = taskTemplate.ParentTaskId;
                while (currentParentId.HasValue && currentParentId.Value != Guid.Empty)
                {
                    if (!taskLookup.TryGetValue(currentParentId.Value, out var parentTask))
                        throw new ArgumentException($"Task template '{taskTemplate.Title}' has a parent task that does not exist");

                    if (!visited.Add(currentParentId.Value))
                        throw new ArgumentException($"Task template hierarchy contains a cycle for task '{taskTemplate.Title}'");

                    currentParentId = parentTask.ParentTaskId;
                }
            }
        }

        /// <summary>
        /// Turns request DTOs into definitions. Nulls are dropped, missing IDs get new GUIDs, blank
        /// text becomes null, and empty parent, agent and dependency IDs are removed. A zero
        /// SortOrder becomes the entry's position among non-null entries times 100, so the third
        /// entry with SortOrder 0 becomes 200; an explicit 0 cannot be told apart from an unset
        /// value. An unsupported assignee type throws through NormalizeAssigneeType.
        /// </summary>
        private static IReadOnlyList<TaskTemplateDefinition> NormalizeTaskTemplates(IEnumerable<TaskTemplateDto> taskTemplates)
        {
            return (taskTemplates ?? Array.Empty<TaskTemplateDto>())
                .Where(task => task != null)
                .Select((task, index) => new TaskTemplateDefinition
                {
                    Id = task.Id != Guid.Empty ? task.Id : Guid.NewGuid(),
                    Title = string.IsNullOrWhiteSpace(task.Title) ? null : task.Title.Trim(),
                    Description = NormalizeMultiline(task.Description),
                    Disabled = task.Disabled,
                    AgentProfileId = task.AgentProfileId.HasValue && task.AgentProfileId.Value != Guid.Empty ? task.AgentProfileId : null,
                    AssigneeType = NormalizeAssigneeType(task.AssigneeType),
                    AssigneeId = NormalizeIdentifier(task.AssigneeId),
                    Priority = string.IsNullOrWhiteSpace(task.Priority) ? null : task.Priority.Trim(),
                    SortOrder = task.SortOrder != 0 ? task.SortOrder : index * 100,
                    ParentTaskId = task.ParentTaskId.HasValue && task.ParentTaskId.Value != Guid.Empty ? task.ParentTaskId : null,
                    DependencyIds = (task.DependencyIds ?? new List<Guid>())
                        .Where(id => id != Guid.Empty)
                        .Distinct()
                        .ToList(),
                })
                .OrderBy(task => task.SortOrder)
                .ThenBy(task => task.Title, StringComparer.InvariantCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Returns null for a null layout, which later clears the stored field. Nodes are kept only
        /// for known task IDs, and only the first node for each TaskId. The template ID and a UTC
        /// timestamp are stamped on, and the viewport is copied field by field.
        /// </summary>
        private static ProjectTemplateGraphLayoutDefinition NormalizeGraphLayout(ProjectTemplateGraphLayoutDto layout, Guid projectTemplateId, ISet<Guid> validTaskIds)
        {
            if (layout == null)
                return null;

            return new ProjectTemplateGraphLayoutDefinition
            {
                ProjectTemplateId = projectTemplateId,
                UpdatedAt = DateTime.UtcNow,
                Orientation = NormalizeGraphOrientation(layout.Orientation),
                Nodes = (layout.Nodes ?? new List<TaskGraphLayoutNode>())
                    .Where(node => node != null && validTaskIds.Contains(node.TaskId))
                    .GroupBy(node => node.TaskId)
                    .Select(group => group.First())
                    .ToList(),
                Viewport = layout.Viewport == null ? null : new TaskGraphLayoutViewport
                {
                    X = layout.Viewport.X,
                    Y = layout.Viewport.Y,
                    Zoom = layout.Viewport.Zoom
                }
            };
        }

        /// <summary>
        /// Any deserialization failure gives null instead of an exception. A parsed layout gets the
        /// item's own ID, a non-null node list and a normalized orientation.
        /// </summary>
        private static ProjectTemplateGraphLayoutDefinition ParseGraphLayout(string rawValue, Guid projectTemplateId)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
                return null;

            try
            {
                var layout = JsonConvert.DeserializeObject<ProjectTemplateGraphLayoutDefinition>(rawValue);
                if (layout == null)
                    return null;

                layout.ProjectTemplateId = projectTemplateId;
                layout.Nodes = layout.Nodes ?? new List<TaskGraphLayoutNode>();
                layout.Orientation = NormalizeGraphOrientation(layout.Orientation);
                return layout;
            }
            catch
            {
                return null;
            }
        }

        private static string SerializeGraphLayout(ProjectTemplateGraphLayoutDefinition layout)
        {
            if (layout == null)
                return string.Empty;

            // A layout without nodes is stored as empty, so a viewport or orientation on its own
            // is not persisted.
            if (layout.Nodes == null || layout.Nodes.Count == 0)
                return string.Empty;

            return JsonConvert.SerializeObject(layout);
        }

        /// <summary>
        /// "vertical" in any letter case stays "vertical"; everything else, null included, becomes
        /// the default.
        /// </summary>
        private static string NormalizeGraphOrientation(string orientation)
        {
            return string.Equals(orientation, "vertical", StringComparison.OrdinalIgnoreCase)
                ? "vertical"
                : DefaultGraphOrientation;
        }

        /// <summary>
        /// Renames only when the unique name differs. The comparison is case-sensitive, so a change
        /// of letter case alone is applied.
        /// </summary>
        private static void RenameItemIfNeeded(Item item, string desiredName)
        {
            if (item == null)
                return;

            Item parent = item.Parent;
            var normalizedName = BuildUniqueChildName(parent, desiredName, item.ID.Guid);
            if (string.Equals(item.Name, normalizedName, StringComparison.InvariantCulture))
                return;

            using (new SmartEditContext(item, true, false, true))
            {
                item.Name = normalizedName;
            }
        }

        /// <summary>
        /// Sanitizes the name through ItemUtil.ProposeValidItemName, with blank input becoming
        /// "Untitled". It then appends the first free numeric suffix starting at 2, comparing names
        /// case-insensitively and ignoring the child with existingId. With siblings "Review" and
        /// "Review 2", the result is "Review 3". With a null parent the sanitized name is returned
        /// unchecked.
        /// </summary>
        private static string BuildUniqueChildName(Item parent, string desiredName, Guid? existingId = null)
        {
            var normalizedName = ItemUtil.ProposeValidItemName(string.IsNullOrWhiteSpace(desiredName) ? "Untitled" : desiredName.Trim());
            if (parent == null)
                return normalizedName;

            var existingNames = parent.Children
                .Where(child => child != null && (!existingId.HasValue || child.ID.Guid != existingId.Value))
                .Select(child => child.Name)
                .ToHashSet(StringComparer.InvariantCultureIgnoreCase);

            if (!existingNames.Contains(normalizedName))
                return normalizedName;

            var suffix = 2;
            while (existingNames.Contains($"{normalizedName} {suffix}"))
                suffix++;

            return $"{normalizedName} {suffix}";
        }

        /// <summary>
        /// Maps the value to one of three canonical forms: "Agent", "user" (from "user" or "Human")
        /// and "Role", in any letter case. Blank input gives null, and anything else throws
        /// ArgumentException.
        /// </summary>
        private static string NormalizeAssigneeType(string rawValue)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
                return null;

            var normalized = rawValue.Trim();
            if (string.Equals(normalized, "Agent", StringComparison.OrdinalIgnoreCase))
                return "Agent";
            if (string.Equals(normalized, "user", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "Human", StringComparison.OrdinalIgnoreCase))
                return "user";
            if (string.Equals(normalized, "Role", StringComparison.OrdinalIgnoreCase))
                return "Role";

            throw new ArgumentException($"Unsupported assignee type '{rawValue}'");
        }

        private static string NormalizeIdentifier(string rawValue)
        {
            return string.IsNullOrWhiteSpace(rawValue) ? null : rawValue.Trim();
        }

        /// <summary>
        /// Blank text becomes null; CRLF pairs become LF and the result is trimmed, while a lone CR
        /// is left as it is.
        /// </summary>
        private static string NormalizeMultiline(string rawValue)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
                return null;

            return rawValue.Replace("\r\n", "\n").Trim();
        }

        private static Guid? ParseReferencedId(string rawValue)
        {
            return TryParseGuid(rawValue, out var guid) ? guid : (Guid?)null;
        }

        /// <summary>
        /// Splits on CR, LF, pipe and comma, silently skips entries that are not GUIDs, and removes
        /// duplicates while keeping first-seen order.
        /// </summary>
        private static List<Guid> ParseReferencedIds(string rawValue)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
                return new List<Guid>();

            var values = new List<Guid>();
            foreach (var entry in rawValue.Split(new[] { '\r', '\n', '|', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = entry.Trim();
                if (string.IsNullOrWhiteSpace(trimmed))
                    continue;

                if (TryParseGuid(trimmed, out var guid))
                    values.Add(guid);
            }

            return values.Distinct().ToList();
        }

        /// <summary>
        /// Strips leading opening braces and trailing closing braces before Guid.TryParse; blank
        /// input returns false with Guid.Empty.
        /// </summary>
        private static bool TryParseGuid(string value, out Guid guid)
        {
            guid = Guid.Empty;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            var sanitized = value.Trim().TrimStart('{').TrimEnd('}');
            return Guid.TryParse(sanitized, out guid);
        }

        /// <summary>
        /// The invariant culture is tried first and wins whenever it succeeds; the current culture
        /// is used only when invariant parsing fails. NumberStyles.Number allows group separators,
        /// so "12,5" is read invariantly as 125.
        /// </summary>
        private static decimal? ParseDecimal(string rawValue)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
                return null;

            if (decimal.TryParse(rawValue.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var invariant))
                return invariant;

            if (decimal.TryParse(rawValue.Trim(), out var current))
                return current;

            return null;
        }

        /// <summary>
        /// Blank or unparsable input returns 0, which sorts such tasks alongside those with Sort
        /// Order 0.
        /// </summary>
        private static int ParseInt(string rawValue)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
                return 0;

            if (int.TryParse(rawValue.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var invariant))
                return invariant;

            if (int.TryParse(rawValue.Trim(), out var current))
                return current;

            return 0;
        }

        /// <summary>
        /// Builds an adjacency map from the accepted edges plus the candidate, then runs a
        /// depth-first search from taskId. Searching from taskId alone is enough: the accepted
        /// edges were already acyclic, so any new cycle has to run through the new edge and
        /// therefore through taskId. The map is rebuilt on every call.
        /// </summary>
        private static bool WouldCreateCycle(IEnumerable<(Guid TaskId, Guid DependsOnTaskId)> dependencies, Guid taskId, Guid dependsOnTaskId)
        {
            var adjacency = new Dictionary<Guid, HashSet<Guid>>();
            foreach (var dependency in dependencies)
            {
                if (!adjacency.TryGetValue(dependency.TaskId, out var edges))
                {
                    edges = new HashSet<Guid>();
                    adjacency[dependency.TaskId] = edges;
                }

                edges.Add(dependency.DependsOnTaskId);
            }

            if (!adjacency.TryGetValue(taskId, out var currentEdges))
            {
                currentEdges = new HashSet<Guid>();
                adjacency[taskId] = currentEdges;
            }

            currentEdges.Add(dependsOnTaskId);

            var visited = new HashSet<Guid>();
            var stack = new HashSet<Guid>();

            // Reaching a node again while it is still on the current path means a cycle; reaching
            // one that is already finished does not.
            bool Visit(Guid current)
            {
                if (!visited.Add(current))
                    return stack.Contains(current);

                stack.Add(current);
                if (adjacency.TryGetValue(current, out var next))
                {
                    foreach (var candidate in next)
                    {
                        if (Visit(candidate))
                            return true;
                    }
                }

                // Leaving the path here lets later branches revisit this node without a false
                // cycle.
                stack.Remove(current);
                return false;
            }

            return Visit(taskId);
        }
    }
}
