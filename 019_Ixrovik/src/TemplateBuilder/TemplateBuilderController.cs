/*
 * Exposes JSON endpoints for a template-building UI. They list field types and agent skills,
 * validate and create a new template with its sections, fields and standard values, load an
 * existing template back into the same request shape, and update it in place. Create and update
 * both run a validator first, then write items in the master database through Sitecore EditContext
 * blocks, collecting sections or fields that could not be created as warnings. Standard values
 * handling is shared through EnsureStandardValuesItem and RemoveStandardValuesItem, and update
 * hands child ordering to the injected EditService. Every public action checks IsAuthorized before
 * doing any work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.SessionState;
using Ixrovik.Operations;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Security.Accounts;

namespace Ixrovik.TemplateBuilder
{
    /// <summary>
    /// Session state is disabled for this controller, so these actions cannot read or write ASP.NET
    /// session values and requests are not serialized by a session lock.
    /// </summary>
    [System.Web.Mvc.SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public class TemplateBuilderController : BaseController
    {
        /// <summary>
        /// Path prefix that parents and edited templates must start with; IsTemplatesTreeItem
        /// compares it ignoring case, so the root itself also passes.
        /// </summary>
        private const string TemplatesRootPath = "/sitecore/templates";
        /// <summary>
        /// Template field that stores the ID of the standard values child; EnsureStandardValuesItem
        /// writes it and RemoveStandardValuesItem empties it.
        /// </summary>
        private const string StandardValuesFieldName = "__Standard values";
        /// <summary>
        /// Settings item in the master database whose Skills field lists the items returned by
        /// TemplateBuilderSkills; if this item is missing, that endpoint returns an empty list.
        /// </summary>
        private const string TemplateBuilderSettingsPath = "/sitecore/system/Ixrovik/Settings/Template Builder";
        private const string TemplateBuilderSkillsFieldName = "Skills";
        /// <summary>
        /// Compared case-insensitively against each referenced item's template name, so only items
        /// of this template are returned as skills.
        /// </summary>
        private const string AgentSkillTemplateName = "Agent Skill";
        /// <summary>
        /// Template given to every section item this controller adds, and the filter used to
        /// recognise existing sections when updating, loading or pruning.
        /// </summary>
        private static readonly ID TemplateSectionTemplateId = ID.Parse("E269FBB5-3750-427A-9149-7AA950B49301");
        /// <summary>
        /// Template given to every field item this controller adds under a section, and the filter
        /// used to find, load and prune existing fields.
        /// </summary>
        private static readonly ID TemplateFieldTemplateId = ID.Parse("455A3E98-A627-4B40-8035-E683A0331AC7");
        private readonly ITraceLog _traceLog;
        /// <summary>
        /// Used only by TemplateBuilderUpdate, which passes it field and section items in request
        /// order.
        /// </summary>
        private readonly EditService _editService;

        public TemplateBuilderController(ITraceLog traceLog, EditService editService)
        {
            this._traceLog = traceLog;
            this._editService = editService;
        }

        /// <summary>
        /// Returns field type names from the core database, grouped by the child folders of the
        /// field types root. Each group lists the distinct, non-blank names of its descendant field
        /// type items, sorted case-insensitively, and groups with no such names are dropped. A name
        /// can appear in more than one group, because de-duplication happens per group.
        /// </summary>
        [System.Web.Http.HttpGet]
        public ActionResult TemplateBuilderFieldTypes()
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            try
            {
                var database = Sitecore.Data.Database.GetDatabase("core");
                var fieldTypesRoot = database?.GetItem("/sitecore/system/field types");
                if (fieldTypesRoot == null)
                    return JsonResult(new List<TemplateBuilderFieldTypeGroupResponse>());

                var groups = new List<TemplateBuilderFieldTypeGroupResponse>();
                var categorizedTypeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (Item group in fieldTypesRoot.Children)
                {
                    var groupTypeNames = group.Axes.GetDescendants()
                        .Where(item => item.TemplateID == Sitecore.TemplateIDs.TemplateFieldType)
                        .Select(item => item.Name)
                        .Where(name => !string.IsNullOrWhiteSpace(name))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    if (groupTypeNames.Count == 0)
                        continue;

                    foreach (var name in groupTypeNames)
                        categorizedTypeNames.Add(name);

                    groups.Add(new TemplateBuilderFieldTypeGroupResponse
                    {
                        Name = group.Name,
                        Types = groupTypeNames
                    });
                }

                // Collects field types that are not already listed in any group. This mainly
                // catches items placed directly under the root, because a group's own item is not
                // among its descendants. For example, a field type item named Rich Text directly
                // under the root, with no same-named type inside a group, ends up in Other.
                var otherTypeNames = fieldTypesRoot.Axes.GetDescendants()
                    .Where(item => item.TemplateID == Sitecore.TemplateIDs.TemplateFieldType)
                    .Select(item => item.Name)
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Where(name => !categorizedTypeNames.Contains(name))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (otherTypeNames.Count > 0)
                {
                    groups.Add(new TemplateBuilderFieldTypeGroupResponse
                    {
                        Name = "Other",
                        Types = otherTypeNames
                    });
                }

                return JsonResult(groups);
            }
            catch (Exception ex)
            {
                // Any failure while reading the tree is logged with the exception and reported as
                // a 400 with a fixed message, without the exception text.
                _traceLog.Error<TemplateBuilderController>("[TemplateBuilderFieldTypes] " + ex.Message, ex);
                return ErrorResult(HttpStatusCode.BadRequest, "Failed to load field types.");
            }
        }

        /// <summary>
        /// Returns the agent skills referenced from the Template Builder settings item as ID and
        /// name pairs. References are parsed from the Skills field and each is resolved in the
        /// settings item's language. An item is kept only when it exists, uses the Agent Skill
        /// template, does not have Disabled set to 1 and is readable by the context user.
        /// </summary>
        [System.Web.Http.HttpGet]
        public ActionResult TemplateBuilderSkills()
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            try
            {
                var database = Sitecore.Data.Database.GetDatabase("master");
                var settingsItem = database?.GetItem(TemplateBuilderSettingsPath);
                if (settingsItem == null)
                    return JsonResult(new List<TemplateBuilderSkillResponse>());

                // When there is no context user, the read-access filter is skipped and every
                // otherwise matching skill is returned.
                var currentUser = Sitecore.Context.User;
                // Ids are emitted as hyphenated GUID text without braces (format D). Duplicates
                // are collapsed case-insensitively on that text before sorting by name, so a skill
                // referenced twice appears once.
                var skills = ParseReferencedIdsFromField(settingsItem[TemplateBuilderSkillsFieldName])
                    .Select(id => settingsItem.Database.GetItem(id, settingsItem.Language))
                    .Where(item => item != null)
                    .Where(item => item.TemplateName.Equals(AgentSkillTemplateName, StringComparison.InvariantCultureIgnoreCase))
                    .Where(item => item["Disabled"] != "1")
                    .Where(item => currentUser == null || item.Security.CanRead(currentUser))
                    .Select(item => new TemplateBuilderSkillResponse
                    {
                        Id = item.ID.Guid.ToString("D"),
                        Name = item.Name
                    })
                    .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .OrderBy(item => item.Name, StringComparer.InvariantCultureIgnoreCase)
                    .ToList();

                return JsonResult(skills);
            }
            catch (Exception ex)
            {
                _traceLog.Error<TemplateBuilderController>("[TemplateBuilderSkills] " + ex.Message, ex);
                return ErrorResult(HttpStatusCode.BadRequest, "Failed to load template builder skills.");
            }
        }

        /// <summary>
        /// Runs the same validation as TemplateBuilderCreate without writing anything. It always
        /// answers with a JSON body whose Success flag is true only when no errors were found,
        /// rather than with an error status.
        /// </summary>
        [System.Web.Http.HttpPost]
        public ActionResult TemplateBuilderPreflight([FromBody] TemplateBuilderCreateRequest request)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            var errors = ValidateTemplateBuilderRequest(request);

            // Logs the user, the requested parent and the error count; null propagation keeps this
            // line working when the body did not bind and request is null.
            _traceLog.Info<TemplateBuilderController>("[TemplateBuilderPreflight] user=" + (Sitecore.Context.User?.Name ?? "unknown") + " " +
                $"parentId={request?.Parent?.Id ?? "none"} success={errors.Count == 0} errors={errors.Count}");

            return JsonResult(new TemplateBuilderValidationResponse
            {
                Success = errors.Count == 0,
                Errors = errors
            });
        }

        /// <summary>
        /// Creates a template item under the requested parent, sets its icon and base templates,
        /// and adds each section and its fields in request order. Standard values are then created
        /// when asked for or when any field carries a default value. Validation messages are joined
        /// with ' | ' into a single 400 response. Sections or fields that cannot be created become
        /// warnings, and any exception deletes the partly built template.
        /// </summary>
        [System.Web.Http.HttpPost]
        public ActionResult TemplateBuilderCreate([FromBody] TemplateBuilderCreateRequest request)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            var errors = ValidateTemplateBuilderRequest(request);
            if (errors.Count > 0)
                return ErrorResult(HttpStatusCode.BadRequest, string.Join(" | ", errors));

            // The parent is fetched again because the validator returns only messages, not the
            // item it resolved.
            var database = Sitecore.Data.Database.GetDatabase("master");
            var parentItem = database?.GetItem(ID.Parse(request.Parent.Id));
            if (parentItem == null)
                return ErrorResult(HttpStatusCode.BadRequest, "Parent item not found.");

            _traceLog.Info<TemplateBuilderController>("[TemplateBuilderCreate] user=" + (Sitecore.Context.User?.Name ?? "unknown") + " parent=" + parentItem.Paths.Path + " name=" + request.Name);

            // Declared outside the try block so the catch block can delete whatever template was
            // already created.
            Item createdTemplateItem = null;
            Item standardValuesItem = null;
            var warnings = new List<string>();

            try
            {
                createdTemplateItem = parentItem.Add(request.Name.Trim(), new TemplateID(Sitecore.TemplateIDs.Template));
                if (createdTemplateItem == null)
                    return ErrorResult(HttpStatusCode.BadRequest, "Failed to create template item.");

                // Base template strings that are not valid IDs are dropped silently here; the
                // validator does not check them.
                var baseTemplateIds = ParseTemplateIds(request.BaseTemplateIds);

                using (new Sitecore.Data.Items.EditContext(createdTemplateItem))
                {
                    if (!string.IsNullOrWhiteSpace(request.Icon))
                        createdTemplateItem["__Icon"] = request.Icon.Trim();

                    // Base templates are stored as a pipe-separated list of ID strings in request
                    // order; with none, the field is not written.
                    if (baseTemplateIds.Count > 0)
                        createdTemplateItem["__Base template"] = string.Join("|", baseTemplateIds.Select(x => x.ToString()));
                }

                // Maps trimmed field name to the raw default value, ignoring case. If two sections
                // hold a field with the same name, the later default wins because the key is
                // overwritten.
                var defaultValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                foreach (var section in request.Sections ?? Enumerable.Empty<TemplateBuilderSectionRequest>())
                {
                    // Blank section names are skipped as a second guard; the validator has already
                    // rejected requests containing them.
                    if (string.IsNullOrWhiteSpace(section?.Name)) continue;

                    var sectionItem = createdTemplateItem.Add(section.Name.Trim(), new TemplateID(TemplateSectionTemplateId));
                    if (sectionItem == null)
                    {
                        warnings.Add("Skipped section '" + section.Name + "' because it could not be created.");
                        continue;
                    }

                    // Sort order counts only the fields actually created in this section, so
                    // skipped entries leave no gaps: for fields A, a blank name and B, A gets 0
                    // and B gets 1.
                    int order = 0;
                    foreach (var field in section.Fields ?? Enumerable.Empty<TemplateBuilderFieldRequest>())
                    {
                        if (string.IsNullOrWhiteSpace(field?.Name)) continue;

                        var fieldItem = sectionItem.Add(field.Name.Trim(), new TemplateID(TemplateFieldTemplateId));
                        if (fieldItem == null)
                        {
                            warnings.Add("Skipped field '" + field.Name + "' because it could not be created.");
                            continue;
                        }

                        using (new Sitecore.Data.Items.EditContext(fieldItem))
                        {
                            // A missing type falls back to Single-Line Text. Optional text
                            // properties are written only when non-blank, so the new item
                            // otherwise keeps its defaults.
                            fieldItem["Type"] = string.IsNullOrWhiteSpace(field.Type) ? "Single-Line Text" : field.Type.Trim();
                            if (!string.IsNullOrWhiteSpace(field.Source))
                                fieldItem["Source"] = field.Source.Trim();
                            if (!string.IsNullOrWhiteSpace(field.Validation))
                                fieldItem["Validation"] = field.Validation.Trim();
                            if (!string.IsNullOrWhiteSpace(field.Title))
                                fieldItem["Title"] = field.Title.Trim();
                            if (!string.IsNullOrWhiteSpace(field.ShortDescription))
                                fieldItem["__Short description"] = field.ShortDescription.Trim();
                            fieldItem["Sortorder"] = order.ToString();
                            fieldItem["Shared"] = field.Shared ? "1" : "0";
                            fieldItem["Unversioned"] = field.Unversioned ? "1" : "0";
                        }

                        order++;

                        // Defaults are collected here and written later to the standard values
                        // item, where only names that resolve to a field on that item are set.
                        if (!string.IsNullOrWhiteSpace(field.DefaultValue))
                            defaultValues[field.Name.Trim()] = field.DefaultValue;
                    }
                }

                // OpenStandardValues also forces creation, since the response can only point at a
                // standard values item that exists.
                bool shouldCreateStandardValues = request.CreateStandardValues || request.OpenStandardValues || defaultValues.Count > 0;
                if (shouldCreateStandardValues)
                {
                    standardValuesItem = EnsureStandardValuesItem(createdTemplateItem);

                    if (standardValuesItem != null && defaultValues.Count > 0)
                    {
                        using (new Sitecore.Data.Items.EditContext(standardValuesItem))
                        {
                            foreach (var kvp in defaultValues)
                            {
                                // Names that do not resolve to a field on the standard values item
                                // are skipped silently instead of being added.
                                if (standardValuesItem.Fields[kvp.Key] != null)
                                    standardValuesItem[kvp.Key] = kvp.Value;
                            }
                        }
                    }
                }

                // StandardValues is returned only when the caller asked to open it, even if the
                // item was created to hold defaults.
                return JsonResult(new TemplateBuilderCreateResponse
                {
                    Template = new ItemDescriptor(createdTemplateItem),
                    StandardValues = request.OpenStandardValues && standardValuesItem != null ? new ItemDescriptor(standardValuesItem) : null,
                    Warnings = warnings
                });
            }
            catch (Exception ex)
            {
                _traceLog.Error<TemplateBuilderController>("[TemplateBuilderCreate] " + ex.Message, ex);

                // Deleting the created template removes it together with the sections and fields
                // added beneath it. A failure here is logged separately, so the original error is
                // still the one reported.
                try
                {
                    if (createdTemplateItem != null)
                        createdTemplateItem.Delete();
                }
                catch (Exception rollbackEx)
                {
                    _traceLog.Error<TemplateBuilderController>("[TemplateBuilderCreate] rollback failed: " + rollbackEx.Message, rollbackEx);
                }

                // Unlike the read endpoints, this appends the exception message to the response
                // text.
                return ErrorResult(HttpStatusCode.BadRequest, "Template builder failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads an existing template into the same section and field shape used by create and
        /// update requests, so the UI can edit it and send it back. The item must be a template
        /// under the templates root. Base template IDs are read from the pipe-separated __Base
        /// template field, and entries that do not parse are dropped.
        /// </summary>
        [System.Web.Http.HttpPost]
        public ActionResult TemplateBuilderGet([FromBody] TemplateBuilderLoadRequest request)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();
            if (request?.Template == null || string.IsNullOrWhiteSpace(request.Template.Id))
                return ErrorResult(HttpStatusCode.BadRequest, "Template is required.");

            var database = Sitecore.Data.Database.GetDatabase("master");
            var templateItem = database?.GetItem(ID.Parse(request.Template.Id));
            if (templateItem == null)
                return ErrorResult(HttpStatusCode.BadRequest, "Template item not found.");
            if (templateItem.TemplateID != Sitecore.TemplateIDs.Template)
                return ErrorResult(HttpStatusCode.BadRequest, "Selected item is not a template.");
            if (!IsTemplatesTreeItem(templateItem))
                return ErrorResult(HttpStatusCode.BadRequest, "Template must be under /sitecore/templates.");

            var baseTemplateIds = ParseTemplateIdsFromField(templateItem["__Base template"])
                .Select(x => x.ToString())
                .ToList();

            // The standard values child is looked up by name; if it is absent, HasStandardValues
            // is false and every DefaultValue is null.
            var standardValuesItem = templateItem.Children["__Standard Values"];
            var sections = BuildTemplateSectionsFromItem(templateItem, standardValuesItem);

            return JsonResult(new TemplateBuilderLoadResponse
            {
                Template = new ItemDescriptor(templateItem),
                Parent = templateItem.Parent != null ? new ItemDescriptor(templateItem.Parent) : null,
                Name = templateItem.Name,
                Icon = templateItem["__Icon"],
                BaseTemplateIds = baseTemplateIds,
                Sections = sections,
                HasStandardValues = standardValuesItem != null
            });
        }

        /// <summary>
        /// Applies a full desired state to an existing template. It renames the template, sets icon
        /// and base templates, and matches or creates sections and fields by case-insensitive name.
        /// It then rewrites their properties, deletes those absent from the request, reorders the
        /// rest, and creates or removes standard values. Sections and fields missing from the
        /// request are deleted, so callers must send the complete structure. An exception is logged
        /// and reported as 400 without undoing earlier writes.
        /// </summary>
        [System.Web.Http.HttpPost]
        public ActionResult TemplateBuilderUpdate([FromBody] TemplateBuilderUpdateRequest request)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            var errors = ValidateTemplateBuilderUpdateRequest(request);
            if (errors.Count > 0)
                return ErrorResult(HttpStatusCode.BadRequest, string.Join(" | ", errors));

            var database = Sitecore.Data.Database.GetDatabase("master");
            var templateItem = database?.GetItem(ID.Parse(request.Template.Id));
            if (templateItem == null)
                return ErrorResult(HttpStatusCode.BadRequest, "Template item not found.");

            Item standardValuesItem = null;
            var warnings = new List<string>();

            try
            {
                using (new Sitecore.Data.Items.EditContext(templateItem))
                {
                    if (!string.IsNullOrWhiteSpace(request.Name))
                    {
                        var newName = request.Name.Trim();
                        // A new name that differs from the current one only in letter case leaves
                        // the item name unchanged, because the comparison ignores case.
                        if (!string.Equals(newName, templateItem.Name, StringComparison.OrdinalIgnoreCase))
                            templateItem.Name = newName;
                    }

                    // A blank icon keeps the existing one, whereas an empty base template list
                    // clears the field on the next line.
                    if (!string.IsNullOrWhiteSpace(request.Icon))
                        templateItem["__Icon"] = request.Icon.Trim();

                    var baseTemplateIds = ParseTemplateIds(request.BaseTemplateIds);
                    templateItem["__Base template"] = baseTemplateIds.Count > 0 ? string.Join("|", baseTemplateIds.Select(x => x.ToString())) : string.Empty;
                }

                var defaultValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var incomingSectionNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var sectionItems = new List<Item>();

                foreach (var section in request.Sections ?? Enumerable.Empty<TemplateBuilderSectionRequest>())
                {
                    if (string.IsNullOrWhiteSpace(section?.Name)) continue;

                    var sectionName = section.Name.Trim();
                    incomingSectionNames.Add(sectionName);
                    // An existing section with this name and the section template is reused,
                    // keeping its ID and fields; otherwise a new section is added.
                    var sectionItem = templateItem.Children.FirstOrDefault(x => x.TemplateID == TemplateSectionTemplateId && string.Equals(x.Name, sectionName, StringComparison.OrdinalIgnoreCase))
                        ?? templateItem.Add(sectionName, new TemplateID(TemplateSectionTemplateId));

                    if (sectionItem == null)
                    {
                        warnings.Add("Skipped section '" + sectionName + "' because it could not be created.");
                        continue;
                    }

                    sectionItems.Add(sectionItem);

                    // Tracks the field names sent for this section so that unmentioned fields can
                    // be pruned after the loop, and keeps the field items in request order for
                    // reordering.
                    var incomingFieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var fieldItems = new List<Item>();

                    foreach (var field in section.Fields ?? Enumerable.Empty<TemplateBuilderFieldRequest>())
                    {
                        if (string.IsNullOrWhiteSpace(field?.Name)) continue;

                        var fieldName = field.Name.Trim();
                        incomingFieldNames.Add(fieldName);

                        var fieldItem = sectionItem.Children.FirstOrDefault(x => x.TemplateID == TemplateFieldTemplateId && string.Equals(x.Name, fieldName, StringComparison.OrdinalIgnoreCase))
                            ?? sectionItem.Add(fieldName, new TemplateID(TemplateFieldTemplateId));

                        if (fieldItem == null)
                        {
                            warnings.Add("Skipped field '" + fieldName + "' because it could not be created.");
                            continue;
                        }

                        // Every property is rewritten, with blank request values clearing the
                        // stored value. Sortorder is not set here; the surviving field items go to
                        // ReorderItems below.
                        using (new Sitecore.Data.Items.EditContext(fieldItem))
                        {
                            fieldItem["Type"] = string.IsNullOrWhiteSpace(field.Type) ? "Single-Line Text" : field.Type.Trim();
                            fieldItem["Source"] = string.IsNullOrWhiteSpace(field.Source) ? string.Empty : field.Source.Trim();
                            fieldItem["Validation"] = string.IsNullOrWhiteSpace(field.Validation) ? string.Empty : field.Validation.Trim();
                            fieldItem["Title"] = string.IsNullOrWhiteSpace(field.Title) ? string.Empty : field.Title.Trim();
                            fieldItem["__Short description"] = string.IsNullOrWhiteSpace(field.ShortDescription) ? string.Empty : field.ShortDescription.Trim();
                            fieldItem["Shared"] = field.Shared ? "1" : "0";
                            fieldItem["Unversioned"] = field.Unversioned ? "1" : "0";
                        }

                        fieldItems.Add(fieldItem);

                        if (!string.IsNullOrWhiteSpace(field.DefaultValue))
                            defaultValues[fieldName] = field.DefaultValue;
                    }

                    // Pruning happens only within sections named in the request and only for
                    // children with the field template. A section sent with no valid fields loses
                    // all its fields.
                    foreach (var stale in sectionItem.Children.Where(x => x.TemplateID == TemplateFieldTemplateId).Where(x => !incomingFieldNames.Contains(x.Name)).ToList())
                        stale.Delete();

                    // Passes the surviving fields to EditService in request order, with a start
                    // index of 0.
                    _editService.ReorderItems(sectionItem, 0, fieldItems);
                }

                // Any section child whose name was not sent is deleted, so leaving a section out
                // of the request removes it from the template.
                foreach (var stale in templateItem.Children.Where(x => x.TemplateID == TemplateSectionTemplateId).Where(x => !incomingSectionNames.Contains(x.Name)).ToList())
                    stale.Delete();

                if (sectionItems.Count > 0)
                {
                    // The start index is the position of the first section among the template's
                    // current children, or 0 if there is none. For children [__Standard Values,
                    // Content, Meta], the index is 1.
                    var orderedChildren = templateItem.Children.ToList();
                    var insertIndex = orderedChildren.FindIndex(x => x.TemplateID == TemplateSectionTemplateId);
                    if (insertIndex < 0) insertIndex = 0;
                    _editService.ReorderItems(templateItem, insertIndex, sectionItems);
                }

                // Standard values are kept only when requested or needed for defaults. Otherwise
                // RemoveStandardValuesItem deletes any existing one, so an update that sends
                // neither removes standard values that were there before.
                if (request.CreateStandardValues || defaultValues.Count > 0)
                {
                    standardValuesItem = EnsureStandardValuesItem(templateItem);

                    if (standardValuesItem != null && defaultValues.Count > 0)
                    {
                        using (new Sitecore.Data.Items.EditContext(standardValuesItem))
                        {
                            foreach (var kvp in defaultValues)
                            {
                                if (standardValuesItem.Fields[kvp.Key] != null)
                                    standardValuesItem[kvp.Key] = kvp.Value;
                            }
                        }
                    }
                }
                else
                {
                    RemoveStandardValuesItem(templateItem);
                }

                // Unlike create, StandardValues is returned whenever the item exists after the
                // update.
                return JsonResult(new TemplateBuilderCreateResponse
                {
                    Template = new ItemDescriptor(templateItem),
                    StandardValues = standardValuesItem != null ? new ItemDescriptor(standardValuesItem) : null,
                    Warnings = warnings
                });
            }
            catch (Exception ex)
            {
                _traceLog.Error<TemplateBuilderController>("[TemplateBuilderUpdate] " + ex.Message, ex);
                return ErrorResult(HttpStatusCode.BadRequest, "Template builder update failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks a create request and returns every message found, or an empty list when the
        /// request is valid. A missing parent or name ends the check early, since the later steps
        /// need both. Otherwise the parent must exist in master, lie under the templates root,
        /// allow create for the current user, and have no child with the same trimmed name,
        /// ignoring case.
        /// </summary>
        private List<string> ValidateTemplateBuilderRequest(TemplateBuilderCreateRequest request)
        {
            var errors = new List<string>();

            if (request?.Parent == null || string.IsNullOrWhiteSpace(request.Parent.Id))
                errors.Add("Parent is required.");

            if (string.IsNullOrWhiteSpace(request?.Name))
                errors.Add("Template name is required.");

            if (errors.Count > 0)
                return errors;

            var database = Sitecore.Data.Database.GetDatabase("master");
            var parentItem = database?.GetItem(ID.Parse(request.Parent.Id));
            if (parentItem == null)
            {
                errors.Add("Parent item not found.");
                return errors;
            }

            if (!IsTemplatesTreeItem(parentItem))
                errors.Add("Parent must be under /sitecore/templates.");

            if (!parentItem.Access.CanCreate())
                errors.Add("You do not have create access on the selected parent.");

            var requestedName = request.Name.Trim();
            if (parentItem.Children.Any(x => string.Equals(x.Name, requestedName, StringComparison.OrdinalIgnoreCase)))
                errors.Add("An item with that name already exists under the selected parent.");

            // Every section needs a name, and field names must be unique within their section,
            // ignoring case and surrounding spaces. The same field name in two sections, or a
            // repeated section name, is not reported.
            foreach (var section in request.Sections ?? Enumerable.Empty<TemplateBuilderSectionRequest>())
            {
                if (string.IsNullOrWhiteSpace(section?.Name))
                {
                    errors.Add("Each section must have a name.");
                    continue;
                }

                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var field in section.Fields ?? Enumerable.Empty<TemplateBuilderFieldRequest>())
                {
                    if (string.IsNullOrWhiteSpace(field?.Name))
                    {
                        errors.Add("Each field must have a name.");
                        continue;
                    }

                    // HashSet.Add returns false for a repeat, so ' Title' and 'title' in one
                    // section yield one duplicate error.
                    if (!names.Add(field.Name.Trim()))
                        errors.Add("Duplicate field name detected in section '" + section.Name.Trim() + "': '" + field.Name.Trim() + "'.");
                }
            }

            return errors;
        }

        /// <summary>
        /// Mirrors the create validator for updates: the target must exist in master, be a template
        /// item under the templates root, and be writable by the current user.
        /// </summary>
        private List<string> ValidateTemplateBuilderUpdateRequest(TemplateBuilderUpdateRequest request)
        {
            var errors = new List<string>();

            if (request?.Template == null || string.IsNullOrWhiteSpace(request.Template.Id))
                errors.Add("Template is required.");

            if (errors.Count > 0)
                return errors;

            var database = Sitecore.Data.Database.GetDatabase("master");
            var templateItem = database?.GetItem(ID.Parse(request.Template.Id));
            if (templateItem == null)
            {
                errors.Add("Template item not found.");
                return errors;
            }

            if (templateItem.TemplateID != Sitecore.TemplateIDs.Template)
                errors.Add("Selected item is not a template.");

            if (!IsTemplatesTreeItem(templateItem))
                errors.Add("Template must be under /sitecore/templates.");

            if (!templateItem.Access.CanWrite())
                errors.Add("You do not have write access on the selected template.");

            // A rename is rejected only when another sibling already has the name. The template's
            // own ID is excluded, so keeping or recasing its current name passes.
            if (!string.IsNullOrWhiteSpace(request.Name))
            {
                var trimmedName = request.Name.Trim();
                var parent = templateItem.Parent;
                if (parent != null && parent.Children.Any(x => x.ID != templateItem.ID && string.Equals(x.Name, trimmedName, StringComparison.OrdinalIgnoreCase)))
                    errors.Add("An item with that name already exists under the parent.");
            }

            foreach (var section in request.Sections ?? Enumerable.Empty<TemplateBuilderSectionRequest>())
            {
                if (string.IsNullOrWhiteSpace(section?.Name))
                {
                    errors.Add("Each section must have a name.");
                    continue;
                }

                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var field in section.Fields ?? Enumerable.Empty<TemplateBuilderFieldRequest>())
                {
                    if (string.IsNullOrWhiteSpace(field?.Name))
                    {
                        errors.Add("Each field must have a name.");
                        continue;
                    }

                    if (!names.Add(field.Name.Trim()))
                        errors.Add("Duplicate field name detected in section '" + section.Name.Trim() + "': '" + field.Name.Trim() + "'.");
                }
            }

            return errors;
        }

        /// <summary>
        /// True when the item's path starts with the templates root path, ignoring case; a null
        /// item or path yields false.
        /// </summary>
        private static bool IsTemplatesTreeItem(Item item)
        {
            var path = item?.Paths?.Path;
            return !string.IsNullOrWhiteSpace(path) && path.StartsWith(TemplatesRootPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps request order and duplicates, silently drops strings that are not valid IDs, and
        /// treats a null list as empty.
        /// </summary>
        private static List<ID> ParseTemplateIds(IEnumerable<string> ids)
        {
            var parsed = new List<ID>();
            foreach (var id in ids ?? Enumerable.Empty<string>())
            {
                if (ID.TryParse(id, out var templateId))
                    parsed.Add(templateId);
            }

            return parsed;
        }

        /// <summary>
        /// Reads a pipe-separated value such as '{A}|{B}', trimming each part and dropping blank
        /// entries and entries that do not parse.
        /// </summary>
        private static List<ID> ParseTemplateIdsFromField(string fieldValue)
        {
            if (string.IsNullOrWhiteSpace(fieldValue))
                return new List<ID>();

            var values = fieldValue
                .Split('|')
                .Select(x => x?.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x));

            var parsed = new List<ID>();
            foreach (var value in values)
            {
                if (ID.TryParse(value, out var templateId))
                    parsed.Add(templateId);
            }

            return parsed;
        }

        /// <summary>
        /// Accepts IDs separated by line breaks, pipes or commas, and strips surrounding braces
        /// before parsing. Invalid entries are discarded and each ID is returned once.
        /// </summary>
        private static List<ID> ParseReferencedIdsFromField(string fieldValue)
        {
            if (string.IsNullOrWhiteSpace(fieldValue))
                return new List<ID>();

            var rawValues = fieldValue
                .Split(new[] { '\r', '\n', '|', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x?.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x));

            var parsed = new List<ID>();
            foreach (var rawValue in rawValues)
            {
                var normalizedValue = rawValue.Trim().TrimStart('{').TrimEnd('}');
                if (ID.TryParse(normalizedValue, out var referencedId))
                    parsed.Add(referencedId);
            }

            return parsed.Distinct().ToList();
        }

        /// <summary>
        /// Returns the template's __Standard Values child, creating it with the template itself as
        /// its item template when it is missing. It then points the template's __Standard values
        /// field at the child's ID. The field is rewritten on every call, even when the child
        /// already existed. Returns null for a null template or a failed create.
        /// </summary>
        private static Item EnsureStandardValuesItem(Item templateItem)
        {
            if (templateItem == null) return null;

            var standardValuesItem = templateItem.Children["__Standard Values"]
                ?? templateItem.Add("__Standard Values", new TemplateID(templateItem.ID));

            if (standardValuesItem != null)
            {
                using (new Sitecore.Data.Items.EditContext(templateItem))
                {
                    templateItem[StandardValuesFieldName] = standardValuesItem.ID.ToString();
                }
            }

            return standardValuesItem;
        }

        /// <summary>
        /// Clears the template's standard values field first, even when no standard values child
        /// exists, and then deletes the child if one is found.
        /// </summary>
        private static void RemoveStandardValuesItem(Item templateItem)
        {
            if (templateItem == null) return;

            var standardValuesItem = templateItem.Children["__Standard Values"];

            using (new Sitecore.Data.Items.EditContext(templateItem))
            {
                templateItem[StandardValuesFieldName] = string.Empty;
            }

            if (standardValuesItem == null) return;
            standardValuesItem.Delete();
        }

        /// <summary>
        /// Builds request-shaped sections from the template's section children in their existing
        /// child order, with fields ordered by numeric Sortorder. DefaultValue comes from the
        /// standard values item's field of the same name, and is null when there is no such item or
        /// field.
        /// </summary>
        private static List<TemplateBuilderSectionRequest> BuildTemplateSectionsFromItem(Item templateItem, Item standardValuesItem)
        {
            var sections = new List<TemplateBuilderSectionRequest>();

            foreach (var sectionItem in templateItem.Children.Where(x => x.TemplateID == TemplateSectionTemplateId))
            {
                var fields = new List<TemplateBuilderFieldRequest>();
                // OrderBy is stable, so fields with equal sort orders keep their child order, and
                // fields with unparsable values come after all numbered fields.
                foreach (var fieldItem in sectionItem.Children.Where(x => x.TemplateID == TemplateFieldTemplateId)
                    .OrderBy(x => ParseTemplateFieldSortOrder(x["Sortorder"])))
                {
                    fields.Add(new TemplateBuilderFieldRequest
                    {
                        Name = fieldItem.Name,
                        Type = fieldItem["Type"],
                        Source = fieldItem["Source"],
                        Shared = fieldItem["Shared"] == "1",
                        Unversioned = fieldItem["Unversioned"] == "1",
                        Validation = fieldItem["Validation"],
                        Title = fieldItem["Title"],
                        ShortDescription = fieldItem["__Short description"],
                        SortOrder = fieldItem["Sortorder"],
                        DefaultValue = standardValuesItem != null ? standardValuesItem.Fields[fieldItem.Name]?.Value : null
                    });
                }

                sections.Add(new TemplateBuilderSectionRequest
                {
                    Name = sectionItem.Name,
                    Fields = fields
                });
            }

            return sections;
        }

        /// <summary>
        /// Parses a Sortorder value and sends blank or non-numeric values to the end: '5' gives 5,
        /// while '' or 'x' give int.MaxValue.
        /// </summary>
        private static int ParseTemplateFieldSortOrder(string sortOrderRaw)
        {
            if (int.TryParse(sortOrderRaw, out var parsed))
                return parsed;

            return int.MaxValue;
        }

        /// <summary>
        /// Body of TemplateBuilderPreflight; Errors holds the validator messages and is empty when
        /// Success is true.
        /// </summary>
        public class TemplateBuilderValidationResponse
        {
            public bool Success { get; set; }
            public List<string> Errors { get; set; }
        }

        /// <summary>
        /// Shared response for create and update; StandardValues may be null, and Warnings lists
        /// sections or fields that could not be created.
        /// </summary>
        public class TemplateBuilderCreateResponse
        {
            public ItemDescriptor Template { get; set; }
            public ItemDescriptor StandardValues { get; set; }
            public List<string> Warnings { get; set; }
        }

        /// <summary>
        /// Body of TemplateBuilderGet; Sections reuses the request types so the loaded structure
        /// can be sent back in an update request.
        /// </summary>
        public class TemplateBuilderLoadResponse
        {
            public ItemDescriptor Template { get; set; }
            public ItemDescriptor Parent { get; set; }
            public string Name { get; set; }
            public string Icon { get; set; }
            public List<string> BaseTemplateIds { get; set; }
            public List<TemplateBuilderSectionRequest> Sections { get; set; }
            public bool HasStandardValues { get; set; }
        }

        /// <summary>
        /// One named group of field type names; the last group may be the Other group built from
        /// uncategorised types.
        /// </summary>
        public class TemplateBuilderFieldTypeGroupResponse
        {
            public string Name { get; set; }
            public List<string> Types { get; set; }
        }

        /// <summary>
        /// Id is the skill item's GUID in hyphenated D format without braces.
        /// </summary>
        public class TemplateBuilderSkillResponse
        {
            public string Id { get; set; }
            public string Name { get; set; }
        }
    }
}
