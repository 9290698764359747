/*
 * Serves the template builder's endpoints. It lists field types grouped by folder, lists the
 * configured agent skills, validates and creates templates, and loads and updates existing ones.
 * Create and update first run a validator that collects every problem into a list. The validator
 * also returns the authoring extension and item it resolved, so the action reuses them instead of
 * looking them up again. AuthoringOf turns a request's item descriptor into a store-specific
 * extension plus a content reference. DefinitionOf maps request sections into an authoring
 * definition, and SectionOf maps loaded sections back into the shape the requests use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Http;
using System.Web.Mvc;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.TemplateAuthoring;
using Ixrovik.Operations;
using Ixrovik.Settings;

namespace Ixrovik.TemplateBuilder
{
    /// <summary>
    /// With session state off, concurrent requests from one editor aren't serialized on the session
    /// lock. Templates are read and written through the store's template authoring extension.
    /// </summary>
    [System.Web.Mvc.SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public class TemplateBuilderController : BaseController
    {
        /// <summary>
        /// Receives an info line for each preflight and create, and an error line with the
        /// exception for every caught failure.
        /// </summary>
        private readonly ITraceLog _traceLog;
        /// <summary>
        /// Used only by update, to put sections and fields into request order.
        /// </summary>
        private readonly EditService _editService;
        /// <summary>
        /// May be null; AuthoringOf then resolves no extension, so every lookup ends in a "not
        /// found" error.
        /// </summary>
        private readonly IContentExtensions _extensions;
        /// <summary>
        /// May be null; the skills endpoint then answers with an empty list.
        /// </summary>
        private readonly ITemplateBuilderSettingsStore _settingsStore;
        private readonly IAgentSkillStore _skillStore;

        /// <summary>
        /// Only the last three dependencies have null defaults, and none of the arguments is
        /// checked, so the first two are stored as given.
        /// </summary>
        public TemplateBuilderController(ITraceLog traceLog, EditService editService, IContentExtensions extensions = null,
            ITemplateBuilderSettingsStore settingsStore = null, IAgentSkillStore skillStore = null)
        {
            this._traceLog = traceLog;
            this._editService = editService;
            this._extensions = extensions;
            this._settingsStore = settingsStore;
            this._skillStore = skillStore;
        }

        /// <summary>
        /// Returns field type names grouped by the folders directly under the Field Types root,
        /// plus a trailing "Other" group. For example, rows "Text", "text" and "Date" under one
        /// group yield Types ["Date", "Text"] or ["Date", "text"], depending on which spelling
        /// comes first.
        /// </summary>
        [System.Web.Http.HttpGet]
        public ActionResult TemplateBuilderFieldTypes()
        {
            // The role check runs before any store access.
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            try
            {
                // Field types are read from the core store's Field Types place.
                var fieldTypesRoot = EditorController.FieldTypesRoot(out var fieldTypeKey);
                // A missing root gives an empty list rather than an error.
                if (fieldTypesRoot == null)
                    return JsonResult(new List<TemplateBuilderFieldTypeGroupResponse>());

                var groups = new List<TemplateBuilderFieldTypeGroupResponse>();
                // Names are compared ignoring case, so "Other" also leaves out a name that a group
                // lists in different casing.
                var categorizedTypeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var group in EditorController.FieldTypeChildren(fieldTypesRoot))
                {
                    // Descendants are read rather than children, so rows nested deeper inside a
                    // group still count for it. Only items that IsFieldTypeRow accepts for the key
                    // are kept, and blank names are dropped.
                    var groupTypeNames = EditorController.FieldTypeDescendants(group.Reference)
                        .Where(item => EditorController.IsFieldTypeRow(item, fieldTypeKey))
                        .Select(item => item.Name)
                        .Where(name => !string.IsNullOrWhiteSpace(name))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // Groups with no field types are left out of the response.
                    if (groupTypeNames.Count == 0)
                        continue;

                    // Records every name placed in a group, so the "Other" pass can skip it.
                    foreach (var name in groupTypeNames)
                        categorizedTypeNames.Add(name);

                    groups.Add(new TemplateBuilderFieldTypeGroupResponse
                    {
                        Name = group.Name,
                        Types = groupTypeNames
                    });
                }

                // "Other" collects field types found anywhere under the root but in no named
                // group, for example those placed directly under the root. A name listed in two
                // groups shows in both but never in "Other".
                var otherTypeNames = EditorController.FieldTypeDescendants(fieldTypesRoot)
                    .Where(item => EditorController.IsFieldTypeRow(item, fieldTypeKey))
                    .Select(item => item.Name)
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Where(name => !categorizedTypeNames.Contains(name))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // "Other" is added only when it has names, and always after the named groups,
                // which keep the order FieldTypeChildren returns.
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
                // The message is prefixed with the action name so log lines can be told apart.
                _traceLog.Error<TemplateBuilderController>("[TemplateBuilderFieldTypes] " + ex.Message, ex);
                // The caller gets a generic message. The exception detail goes only to the log.
                return ErrorResult(HttpStatusCode.BadRequest, "Failed to load field types.");
            }
        }

        /// <summary>
        /// Lists the skills whose ids the template builder settings name, as id and key pairs
        /// sorted by key.
        /// </summary>
        [System.Web.Http.HttpGet]
        public ActionResult TemplateBuilderSkills()
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            try
            {
                // Settings are read on every request, so a change takes effect without a restart.
                var settings = _settingsStore?.Get();
                if (settings == null || _skillStore == null)
                    return JsonResult(new List<TemplateBuilderSkillResponse>());

                // The skill ids come from the template builder settings. Only skills the catalog
                // still holds are kept; disabled skills are not in the catalog read.
                var configuredIds = new HashSet<Guid>((settings.SkillIds ?? new List<Guid>()).Where(id => id != Guid.Empty));
                // Example: configured ids {A, B} with a catalog holding A and C returns only A.
                // Grouping on the "D" string keeps the first skill per id, so a duplicated catalog
                // entry shows once.
                var skills = _skillStore.GetAll()
                    .Where(skill => configuredIds.Contains(skill.Id.Value))
                    .Select(skill => new TemplateBuilderSkillResponse
                    {
                        Id = skill.Id.Value.ToString("D"),
                        Name = skill.Key
                    })
                    .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .OrderBy(item => item.Name, StringComparer.InvariantCultureIgnoreCase)
                    .ToList();

                return JsonResult(skills);
            }
            catch (Exception ex)
            {
                // The caller gets a fixed message; the exception goes only to the log.
                _traceLog.Error<TemplateBuilderController>("[TemplateBuilderSkills] " + ex.Message, ex);
                return ErrorResult(HttpStatusCode.BadRequest, "Failed to load template builder skills.");
            }
        }

        /// <summary>
        /// Lets the client check a create request without writing anything. Apart from the role
        /// check, it answers with a validation result object.
        /// </summary>
        [System.Web.Http.HttpPost]
        public ActionResult TemplateBuilderPreflight([FromBody] TemplateBuilderCreateRequest request)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            // The resolved extension and parent are discarded; only the error list is used.
            var errors = ValidateTemplateBuilderRequest(request, out _, out _);

            // Preflight always answers with a result object, not an error status. The request may
            // be null, so the log line is built null-safely.
            _traceLog.Info<TemplateBuilderController>("[TemplateBuilderPreflight] user=" + (AmbientUser.UserName ?? "unknown") + " " +
                $"parentId={request?.Parent?.Id ?? "none"} success={errors.Count == 0} errors={errors.Count}");

            // Success is true exactly when no error was collected, and Errors lists every message
            // at once.
            return JsonResult(new TemplateBuilderValidationResponse
            {
                Success = errors.Count == 0,
                Errors = errors
            });
        }

        /// <summary>
        /// Creates a template under a parent in the template tree.
        /// </summary>
        [System.Web.Http.HttpPost]
        public ActionResult TemplateBuilderCreate([FromBody] TemplateBuilderCreateRequest request)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            // Create reruns the same checks as preflight and joins all errors with " | ".
            var errors = ValidateTemplateBuilderRequest(request, out var authoring, out var parent);
            // For example, a request missing both parent and name gets "Parent is required. |
            // Template name is required."
            if (errors.Count > 0)
                return ErrorResult(HttpStatusCode.BadRequest, string.Join(" | ", errors));

            // Runs only after validation passed, so request, parent and its reference are non-null
            // here.
            _traceLog.Info<TemplateBuilderController>("[TemplateBuilderCreate] user=" + (AmbientUser.UserName ?? "unknown") + " parent=" + parent.Reference.ItemId + " name=" + request.Name);

            try
            {
                // The same trimmed name is what validation checked for duplicates. The extension
                // removes what it made when the run fails.
                var result = authoring.Create(parent.Reference, DefinitionOf(request.Name.Trim(), request.Icon, request.BaseTemplateIds,
                    request.Sections, request.CreateStandardValues, request.OpenStandardValues));
                // A null result, or one without a Template descriptor, is treated as a failed
                // create.
                if (result?.Template == null)
                    return ErrorResult(HttpStatusCode.BadRequest, "Failed to create template item.");

                // The standard values descriptor is returned only when the caller asked to open
                // it, even if the item was created.
                return JsonResult(new TemplateBuilderCreateResponse
                {
                    Template = result.Template,
                    StandardValues = request.OpenStandardValues ? result.StandardValues : null,
                    Warnings = new List<string>()
                });
            }
            catch (Exception ex)
            {
                // Unlike the field type and skill endpoints, this one appends the exception
                // message to the error it returns.
                _traceLog.Error<TemplateBuilderController>("[TemplateBuilderCreate] " + ex.Message, ex);

                // The exception message is passed back to the caller here.
                return ErrorResult(HttpStatusCode.BadRequest, "Template builder failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads a template's name, icon, base templates and sections. It checks the item, the
        /// template flag and the tree, but unlike update it does not check write access.
        /// </summary>
        [System.Web.Http.HttpPost]
        public ActionResult TemplateBuilderGet([FromBody] TemplateBuilderLoadRequest request)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();
            // A missing descriptor or blank id is rejected before any store lookup.
            if (request?.Template == null || string.IsNullOrWhiteSpace(request.Template.Id))
                return ErrorResult(HttpStatusCode.BadRequest, "Template is required.");

            var authoring = AuthoringOf(request.Template, out var reference);
            // A descriptor that did not resolve leaves reference null, so Find is not called.
            var templateItem = reference == null ? null : authoring?.Find(reference);
            if (templateItem == null)
                return ErrorResult(HttpStatusCode.BadRequest, "Template item not found.");
            // Only real template items in the template tree can be loaded.
            if (!templateItem.IsTemplate)
                return ErrorResult(HttpStatusCode.BadRequest, "Selected item is not a template.");
            if (!templateItem.IsInTemplateTree)
                return ErrorResult(HttpStatusCode.BadRequest, "Template must be in the template tree.");

            // Loads through the item's own reference, not the one built from the request.
            var load = authoring.Load(templateItem.Reference);
            if (load?.Template == null)
                return ErrorResult(HttpStatusCode.BadRequest, "Template item not found.");

            // Null sections become an empty list, and each section is mapped back through
            // SectionOf.
            return JsonResult(new TemplateBuilderLoadResponse
            {
                Template = load.Template,
                Parent = load.Parent,
                Name = load.Name,
                Icon = load.Icon,
                BaseTemplateIds = load.BaseTemplateIds,
                Sections = (load.Sections ?? new List<TemplateAuthoringSection>()).Select(SectionOf).ToList(),
                HasStandardValues = load.HasStandardValues
            });
        }

        /// <summary>
        /// Rewrites an existing template from the request, including its sections and fields.
        /// </summary>
        [System.Web.Http.HttpPost]
        public ActionResult TemplateBuilderUpdate([FromBody] TemplateBuilderUpdateRequest request)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            // Update has its own validator; its name check excludes the template itself.
            var errors = ValidateTemplateBuilderUpdateRequest(request, out var authoring, out var templateItem);
            if (errors.Count > 0)
                return ErrorResult(HttpStatusCode.BadRequest, string.Join(" | ", errors));

            // A blank name is passed to Update as null, and openStandardValues is always false
            // here. The reorder callback hands each parent, index and ordered list to the edit
            // service.
            try
            {
                // Sections and fields the request leaves out are deleted, and the ones it sends are
                // put in request order through the edit service.
                var result = authoring.Update(templateItem.Reference,
                    DefinitionOf(string.IsNullOrWhiteSpace(request.Name) ? null : request.Name.Trim(), request.Icon, request.BaseTemplateIds, request.Sections, request.CreateStandardValues, false),
                    (parent, index, ordered) => _editService.ReorderItems(parent, index, ordered));

                // Result may be null, in which case Template and StandardValues are sent back as
                // null.
                return JsonResult(new TemplateBuilderCreateResponse
                {
                    Template = result?.Template,
                    StandardValues = result?.StandardValues,
                    Warnings = new List<string>()
                });
            }
            catch (Exception ex)
            {
                _traceLog.Error<TemplateBuilderController>("[TemplateBuilderUpdate] " + ex.Message, ex);
                // As in create, the exception message is included in the returned error.
                return ErrorResult(HttpStatusCode.BadRequest, "Template builder update failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Create validation. Missing parent or name ends it early. Otherwise tree, access,
        /// duplicate-name and section checks all run and add to the same list, so a caller sees
        /// every problem in one answer.
        /// </summary>
        private List<string> ValidateTemplateBuilderRequest(TemplateBuilderCreateRequest request,
            out ITemplateAuthoringExtension authoring, out TemplateAuthoringItem parentItem)
        {
            var errors = new List<string>();
            authoring = null;
            parentItem = null;

            // Both required checks run before the early return, so both errors can appear
            // together.
            if (request?.Parent == null || string.IsNullOrWhiteSpace(request.Parent.Id))
                errors.Add("Parent is required.");

            if (string.IsNullOrWhiteSpace(request?.Name))
                errors.Add("Template name is required.");

            // The lookups below are reached only when parent and name are present.
            if (errors.Count > 0)
                return errors;

            // Reached only with a non-null request, parent id and name.
            authoring = AuthoringOf(request.Parent, out var reference);
            parentItem = reference == null ? null : authoring?.Find(reference);
            // Returns at once, because every later check needs the parent item.
            if (parentItem == null)
            {
                errors.Add("Parent item not found.");
                return errors;
            }

            if (!parentItem.IsInTemplateTree)
                errors.Add("Parent must be in the template tree.");

            // The create right is checked for the signed-in person on the parent, not only the
            // role check in IsAuthorized.
            if (!ContractBrowseTree.MayCreate(parentItem.Reference))
                errors.Add("You do not have create access on the selected parent.");

            // The name is trimmed and compared with the parent's existing children.
            if (authoring.HasChildNamed(parentItem.Reference, request.Name.Trim(), null))
                errors.Add("An item with that name already exists under the selected parent.");

            // Section and field rules are shared with update.
            ValidateSections(request.Sections, errors);

            return errors;
        }

        /// <summary>
        /// Update validation. The template is required and must resolve. Type, tree, write access,
        /// name and section problems are then all collected; a blank name skips the name check.
        /// </summary>
        private List<string> ValidateTemplateBuilderUpdateRequest(TemplateBuilderUpdateRequest request,
            out ITemplateAuthoringExtension authoring, out TemplateAuthoringItem templateItem)
        {
            var errors = new List<string>();
            authoring = null;
            templateItem = null;

            // Only the template is required; the name may be left blank.
            if (request?.Template == null || string.IsNullOrWhiteSpace(request.Template.Id))
                errors.Add("Template is required.");

            if (errors.Count > 0)
                return errors;

            authoring = AuthoringOf(request.Template, out var reference);
            templateItem = reference == null ? null : authoring?.Find(reference);
            if (templateItem == null)
            {
                errors.Add("Template item not found.");
                // Returns at once, because every later check reads the template item.
                return errors;
            }

            // Both the template flag and the tree are checked, and both errors can be reported
            // together.
            if (!templateItem.IsTemplate)
                errors.Add("Selected item is not a template.");

            if (!templateItem.IsInTemplateTree)
                errors.Add("Template must be in the template tree.");

            var template = templateItem.Reference;
            // Anything other than true, including null, counts as no write access.
            if (ContractAccess.MayEdit(template.StoreId, template.ItemId, template.Locale, 0) != true)
                errors.Add("You do not have write access on the selected template.");

            // The template itself is excluded, so keeping its current name passes the check.
            if (!string.IsNullOrWhiteSpace(request.Name) && templateItem.Parent != null
                && authoring.HasChildNamed(templateItem.Parent, request.Name.Trim(), template))
                errors.Add("An item with that name already exists under the parent.");

            // Sections are validated even when earlier checks failed, so all errors come back
            // together.
            ValidateSections(request.Sections, errors);

            return errors;
        }

        /// <summary>
        /// Null sections or fields are treated as empty. A nameless section adds an error and its
        /// fields are not checked. Each nameless field adds the same message again. Example: fields
        /// "Title" and " title" in section "Main" give "Duplicate field name detected in section
        /// 'Main': 'title'."
        /// </summary>
        private static void ValidateSections(IEnumerable<TemplateBuilderSectionRequest> sections, List<string> errors)
        {
            foreach (var section in sections ?? Enumerable.Empty<TemplateBuilderSectionRequest>())
            {
                if (string.IsNullOrWhiteSpace(section?.Name))
                {
                    errors.Add("Each section must have a name.");
                    continue;
                }

                // A new set is made per section, so one field name may appear in several sections.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var field in section.Fields ?? Enumerable.Empty<TemplateBuilderFieldRequest>())
                {
                    if (string.IsNullOrWhiteSpace(field?.Name))
                    {
                        errors.Add("Each field must have a name.");
                        continue;
                    }

                    // Duplicates are found after trimming and without regard to case, so " Title"
                    // and "title" collide. The check covers only the current section.
                    if (!names.Add(field.Name.Trim()))
                        errors.Add("Duplicate field name detected in section '" + section.Name.Trim() + "': '" + field.Name.Trim() + "'.");
                }
            }
        }

        /// <summary>
        /// The template authoring extension of the store the descriptor names, and the reference it
        /// reads the item at; both null when the id or the store does not resolve.
        /// </summary>
        private ITemplateAuthoringExtension AuthoringOf(ItemDescriptor descriptor, out ContentRef reference)
        {
            // Reference is cleared first, so it is null on every early return.
            reference = null;
            // The descriptor's Database value selects the store; a null descriptor gives a null
            // store id and returns here.
            var storeId = ContractBrowseTree.StoreIdNamed(descriptor?.Database);
            // The id must parse as a GUID and must not be Guid.Empty; otherwise no extension is
            // resolved.
            if (storeId == null || !Guid.TryParse(descriptor.Id, out var itemId) || itemId == Guid.Empty)
                return null;

            // The extension is looked up per store, and the reference is built only when one
            // exists. Callers therefore see both null or both set.
            var authoring = _extensions?.Of<ITemplateAuthoringExtension>(storeId);
            if (authoring != null)
                reference = new ContentRef(storeId, itemId, descriptor.Language, VersionSelector.Current);
            return authoring;
        }

        /// <summary>
        /// Sections and fields with a blank name are dropped; names are trimmed.
        /// </summary>
        private static TemplateAuthoringDefinition DefinitionOf(string name, string icon, List<string> baseTemplateIds,
            IEnumerable<TemplateBuilderSectionRequest> sections, bool createStandardValues, bool openStandardValues)
        {
            // Validation already rejects blank section and field names, so the filtering here
            // matters only for input that reaches it unvalidated. The icon is trimmed, a blank
            // icon becomes null, and null base template ids become an empty list.
            return new TemplateAuthoringDefinition
            {
                Name = name,
                Icon = string.IsNullOrWhiteSpace(icon) ? null : icon.Trim(),
                BaseTemplateIds = baseTemplateIds ?? new List<string>(),
                Sections = (sections ?? Enumerable.Empty<TemplateBuilderSectionRequest>())
                    .Where(section => !string.IsNullOrWhiteSpace(section?.Name))
                    .Select(section => new TemplateAuthoringSection
                    {
                        Name = section.Name.Trim(),
                        Fields = (section.Fields ?? Enumerable.Empty<TemplateBuilderFieldRequest>())
                            .Where(field => !string.IsNullOrWhiteSpace(field?.Name))
                            .Select(field => new TemplateAuthoringField
                            {
                                Name = field.Name.Trim(),
                                Type = field.Type,
                                Source = field.Source,
                                Shared = field.Shared,
                                Unversioned = field.Unversioned,
                                Validation = field.Validation,
                                Title = field.Title,
                                ShortDescription = field.ShortDescription,
                                SortOrder = field.SortOrder,
                                DefaultValue = field.DefaultValue
                            })
                            .ToList()
                    })
                    .ToList(),
                CreateStandardValues = createStandardValues,
                OpenStandardValues = openStandardValues
            };
        }

        /// <summary>
        /// The inverse of DefinitionOf for sections. It copies the same ten field properties, so a
        /// loaded template can be sent back without losing them. Names are not trimmed here, and
        /// null fields become an empty list.
        /// </summary>
        private static TemplateBuilderSectionRequest SectionOf(TemplateAuthoringSection section)
        {
            return new TemplateBuilderSectionRequest
            {
                Name = section.Name,
                Fields = (section.Fields ?? new List<TemplateAuthoringField>()).Select(field => new TemplateBuilderFieldRequest
                {
                    Name = field.Name,
                    Type = field.Type,
                    Source = field.Source,
                    Shared = field.Shared,
                    Unversioned = field.Unversioned,
                    Validation = field.Validation,
                    Title = field.Title,
                    ShortDescription = field.ShortDescription,
                    SortOrder = field.SortOrder,
                    DefaultValue = field.DefaultValue
                }).ToList()
            };
        }

        /// <summary>
        /// Returned by preflight in place of an error status.
        /// </summary>
        public class TemplateBuilderValidationResponse
        {
            public bool Success { get; set; }
            public List<string> Errors { get; set; }
        }

        /// <summary>
        /// Returned by both create and update. Warnings is always an empty list from the actions
        /// shown.
        /// </summary>
        public class TemplateBuilderCreateResponse
        {
            public ItemDescriptor Template { get; set; }
            public ItemDescriptor StandardValues { get; set; }
            public List<string> Warnings { get; set; }
        }

        /// <summary>
        /// Sections reuse the request type, so the loaded sections match what an update request
        /// sends.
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
        /// Name is the group folder's item name, or "Other" for ungrouped types.
        /// </summary>
        public class TemplateBuilderFieldTypeGroupResponse
        {
            public string Name { get; set; }
            public List<string> Types { get; set; }
        }

        /// <summary>
        /// Id is the skill GUID in "D" format, and Name is the skill's Key.
        /// </summary>
        public class TemplateBuilderSkillResponse
        {
            public string Id { get; set; }
            public string Name { get; set; }
        }
    }
}
