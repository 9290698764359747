/*
 * Serves editor POST endpoints. Every endpoint checks authorization before it reads any content.
 * The largest path builds a component's rendering-parameter schema: page item, then the page's
 * components provider, then the component, then its rendering item and that item's parameters
 * template, then the template's type, then its filtered and sorted fields. Each field gets its
 * option list from site queries, grid siblings or the field's lookup source. The remaining
 * endpoints map picked ids, single items, canonical references and rendered hrefs to references or
 * items, and return the icon catalog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Content.Contracts;
using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Newtonsoft.Json;
using Ixrovik.DependencyInjection;
using Ixrovik.EditorModel;
using Ixrovik.Models;
using Ixrovik.Utils;

namespace Ixrovik
{
    public partial class EditorController : BaseController
    {
        /// <summary>
        /// Returns the parameter schema of one component on a page. A missing page item or provider
        /// answers 404. A missing component, rendering item, template field or template type
        /// answers 200 with an empty field list, so the client shows no settings instead of an
        /// error.
        /// </summary>
        [HttpPost]
        public ActionResult GetRenderingParameters([System.Web.Http.FromBody] GetRenderingParametersRequest request)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            // A page item that cannot be read here ends the request before any provider lookup.
            var pageItem = ReadStoreTypedContent(request.PageItem);
            if (pageItem == null)
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.NotFound, "Page item not found");
            }

            var componentsProvider = _componentsProviderFactory.GetProviderForPage(ContentItemReferences.ToLoadedContentItemReference(pageItem));
            if (componentsProvider == null)
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.NotFound, "No component provider found for page");
            }

            // A component that the provider does not know and a component with no rendering item
            // are handled the same way.
            var component = componentsProvider.GetComponent(request.ComponentId);
            if (component?.RenderingItem == null)
            {
                return JsonResult(new RenderingParametersSchemaResponse
                {
                    ParametersTemplateId = null,
                    Fields = new List<RenderingParameterFieldDto>()
                });
            }

            // The rendering item is described in the page's store, so its "Parameters Template"
            // field is read from that store.
            var renderingItem = DescribeProviderContent(component.RenderingItem, pageItem.StoreId);
            var renderingParametersTemplateField = renderingItem == null
                ? null
                : Operations.ContractPublishReads.FieldValueOf(renderingItem.Reference, ParametersTemplateFieldName);
            // A blank template field means the rendering declares no parameters at all.
            if (string.IsNullOrWhiteSpace(renderingParametersTemplateField?.CanonicalValue))
            {
                return JsonResult(new RenderingParametersSchemaResponse
                {
                    ParametersTemplateId = null,
                    Fields = new List<RenderingParameterFieldDto>()
                });
            }

            // The template is resolved first and the type is then looked up by the resolved store
            // and item id. If resolution fails, the type lookup is skipped.
            var parametersTemplate = ParametersTemplateOf(renderingItem.Reference, renderingParametersTemplateField);
            var parametersType = parametersTemplate == null
                ? null
                : Operations.ContractTypes.TypeById(parametersTemplate.StoreId, parametersTemplate.ItemId);
            // The configured template is still reported when its type is missing. That is the
            // braced item id when the reference resolved, or else the raw field value.
            if (parametersType == null)
            {
                return JsonResult(new RenderingParametersSchemaResponse
                {
                    ParametersTemplateId = parametersTemplate != null
                        ? ContentIdFormat.Braced(parametersTemplate.ItemId)
                        : renderingParametersTemplateField.CanonicalValue,
                    Fields = new List<RenderingParameterFieldDto>()
                });
            }

            // The stored parameters use query-string form. For example "Size=2&Color=red" yields
            // "2" for Size, and any name absent from it yields null. A definition with no
            // parameters parses as empty.
            var currentRenderingParameters = HttpUtility.ParseQueryString(component.RenderingDefinition?.Parameters ?? string.Empty);
            // The current value of each field is passed along so that grid parameters can list the
            // siblings of the item already chosen.
            var fields = RenderingParameterFields(
                parametersType,
                field => GetRenderingParameterOptions(pageItem, renderingItem, field, currentRenderingParameters[field.Name]));

            // Here the id is written with Guid.ToString(), in hyphenated form without braces.
            return JsonResult(new RenderingParametersSchemaResponse
            {
                ParametersTemplateId = parametersTemplate.ItemId.ToString(),
                Fields = fields
            });
        }

        // Editable rendering-parameter fields of a type, ordered by section and then by field sort order.
        // A null options delegate yields empty option lists.
        internal static List<RenderingParameterFieldDto> RenderingParameterFields(
            ContentTypeView parametersType,
            Func<ContentTypeFieldView, List<LookupItemDto>> options)
        {
            // A null type gives an empty schema rather than an exception.
            if (parametersType == null)
            {
                return new List<RenderingParameterFieldDto>();
            }
            // OrderBy and ThenBy are stable, so fields with equal keys keep the type's own order.
            // A field with no section order sorts last (int.MaxValue), and one with no sort order
            // sorts first within its section (0). For example, orders (1,5), (none,0) and (1,0)
            // come out as (1,0), (1,5), then (none,0).
            return parametersType.Fields
                .Where(IsEditableRenderingParameterField)
                .OrderBy(GetRenderingParameterSectionSortOrder)
                .ThenBy(GetRenderingParameterSortOrder)
                .Select(field => new RenderingParameterFieldDto
                {
                    Name = field.Name,
                    Title = GetRenderingParameterTitle(field),
                    SectionTitle = GetRenderingParameterSectionTitle(field),
                    Type = field.NativeType,
                    InputType = GetRenderingParameterInputType(field),
                    Options = options?.Invoke(field) ?? new List<LookupItemDto>()
                })
                .ToList();
        }

        // A Rendering's "Parameters Template" holds a reference to the parameters template item, resolved against the
        // rendering's own store and locale; a bare guid setting (no reference) is read as the template's id.
        private static ContentRef ParametersTemplateOf(ContentRef rendering, FieldValue setting)
        {
            // Either argument missing means no template can be named.
            if (rendering == null || setting == null)
            {
                return null;
            }
            // A real reference is resolved through the rendering's own store browse in the
            // rendering's locale. A missing store or browse gives null through the
            // null-conditionals.
            var reference = setting.Reference;
            if (reference != null)
            {
                // A failed resolution answers null, so the caller falls back to reporting the raw
                // field value.
                try
                {
                    return Operations.ContractBrowseTree.Stores?.Resolve(rendering.StoreId)?.Browse
                        ?.ResolveReference(reference, rendering.Locale);
                }
                catch (Exception)
                {
                    return null;
                }
            }
            // The fallback applies only to single-reference fields. The value is trimmed, and
            // Guid.TryParse accepts both braced and plain forms. An all-zero guid is rejected.
            if (setting.Kind == ContentFieldKind.SingleReference
                && Guid.TryParse((setting.CanonicalValue ?? string.Empty).Trim(), out var itemId)
                && itemId != Guid.Empty)
            {
                // The template is assumed to live in the rendering's store and locale, at its
                // current version.
                return new ContentRef(rendering.StoreId, itemId, rendering.Locale, VersionSelector.Current);
            }
            return null;
        }

        // Whether a parameters field is an authorable rendering setting at all.
        private static bool IsEditableRenderingParameterField(ContentTypeFieldView field)
        {
            // A field is editable exactly when no exclusion reason is found for it.
            return string.IsNullOrWhiteSpace(GetRenderingParameterExclusionReason(field));
        }

        /// <summary>
        /// Checks run in order and the first match names the reason. Null means the field is
        /// editable. Name-based exclusions come before the input-type check, so a field named
        /// "Placeholder" is excluded even if it would render as text.
        /// </summary>
        private static string GetRenderingParameterExclusionReason(ContentTypeFieldView field)
        {
            if (field == null)
            {
                return "missing-field";
            }
            // The double-underscore prefix is matched ordinally, so the case of the letters plays
            // no part here.
            if (field.Name.StartsWith("__", StringComparison.Ordinal))
            {
                return "system-template-field";
            }
            if (BlockedRenderingParameterNames.Contains(field.Name))
            {
                return "blocked-system-parameter";
            }
            if (string.Equals(field.Name, "Placeholder", StringComparison.OrdinalIgnoreCase))
            {
                return "layout-placeholder-parameter";
            }
            // A datasource parameter is excluded either by its native type or by the name "Data
            // Source", in any letter case.
            if (string.Equals(field.NativeType, "Query Datasource", StringComparison.OrdinalIgnoreCase)
                || string.Equals(field.Name, "Data Source", StringComparison.OrdinalIgnoreCase))
            {
                return "datasource-parameter";
            }
            // A Custom field is excluded only when its lookup source starts with "type="; a Custom
            // field with any other source goes on to the input-type check.
            if (string.Equals(field.NativeType, "Custom", StringComparison.OrdinalIgnoreCase)
                && (field.LookupSource ?? string.Empty).StartsWith("type=", StringComparison.OrdinalIgnoreCase)
            )
            {
                return "code-editor-field";
            }
            // A new input type added to GetRenderingParameterInputType stays excluded until it is
            // also listed here.
            var inputType = GetRenderingParameterInputType(field);
            bool supported = inputType == "text" || inputType == "checkbox" || inputType == "select" || inputType == "multiselect" || inputType == "droptree";
            if (!supported)
            {
                return "unsupported-input-type:" + inputType;
            }
            return null;
        }

        /// <summary>
        /// The field is not null-checked, since only fields that passed the editable filter (which
        /// rejects null) reach this. Falls back from presentation title to display name to raw
        /// name.
        /// </summary>
        private static string GetRenderingParameterTitle(ContentTypeFieldView field)
        {
            var presentation = field.Presentation;
            if (!string.IsNullOrWhiteSpace(presentation?.Title))
            {
                return presentation.Title;
            }
            if (!string.IsNullOrWhiteSpace(field.DisplayName))
            {
                return field.DisplayName;
            }
            return field.Name;
        }

        private static string GetRenderingParameterSectionTitle(ContentTypeFieldView field)
        {
            // Fields with no presentation section are grouped under "General".
            return field?.Presentation?.Section ?? "General";
        }

        private static int GetRenderingParameterSectionSortOrder(ContentTypeFieldView field)
        {
            // int.MaxValue pushes fields without a section order behind every ordered section.
            return field?.Presentation?.SectionOrder ?? int.MaxValue;
        }

        /// <summary>
        /// Missing sort order counts as 0, ahead of any positive order.
        /// </summary>
        private static int GetRenderingParameterSortOrder(ContentTypeFieldView field)
        {
            return field?.Presentation?.SortOrder ?? 0;
        }

        // Picks the UI widget for a rendering-parameter field, mostly from its backing native type;
        // "FieldNames" (a select) and "GridParameters" (a droptree) are special-cased by name.
        private static string GetRenderingParameterInputType(ContentTypeFieldView field)
        {
            // A null field defaults to a plain text input.
            if (field == null)
            {
                return "text";
            }

            // The native type is trimmed before comparing, so " Checkbox " still matches. The
            // checks are ordered, so a Checkbox field named "FieldNames" becomes a checkbox, not a
            // select.
            var nativeType = (field.NativeType ?? string.Empty).Trim();
            var hasLookupSource = !string.IsNullOrWhiteSpace(field.LookupSource);

            if (string.Equals(nativeType, "Checkbox", StringComparison.OrdinalIgnoreCase))
            {
                return "checkbox";
            }

            if (string.Equals(field.Name, "FieldNames", StringComparison.OrdinalIgnoreCase))
            {
                return "select";
            }

            if (string.Equals(nativeType, "Grid Parameters", StringComparison.OrdinalIgnoreCase)
                || string.Equals(field.Name, "GridParameters", StringComparison.OrdinalIgnoreCase))
            {
                return "droptree";
            }

            // The multiselect set is tested before the select set, so a type listed in both
            // becomes a multiselect.
            if (MultiSelectRenderingParameterFieldTypes.Contains(nativeType))
            {
                return "multiselect";
            }

            if (SelectRenderingParameterFieldTypes.Contains(nativeType))
            {
                return "select";
            }

            // A field whose type is in neither set, but which has a lookup source, is shown as a
            // tree picker. Without a source it is plain text.
            if (hasLookupSource)
            {
                return "droptree";
            }

            return "text";
        }

        // Braced item id for rendering-parameter value options.
        private static string FormatRenderingParameterOptionId(ContentItemDescriptor item)
        {
            // A null item gives a null id rather than throwing.
            return item == null ? null : ContentIdFormat.Braced(item.Id);
        }

        private static string FormatRenderingParameterOptionId(ContentStub option)
        {
            // Stubs are identified by the item id of their reference, written in braced form.
            return option == null ? null : ContentIdFormat.Braced(option.Reference.ItemId);
        }

        /// <summary>
        /// Option lists are built per field and the branches are tried in order. Any exception is
        /// logged and turned into an empty list, so one bad field source cannot abort the whole
        /// schema response built in RenderingParameterFields.
        /// </summary>
        private List<LookupItemDto> GetRenderingParameterOptions(ContentItemDescriptor pageItem, ContentStub renderingItem, ContentTypeFieldView field, string currentValue)
        {
            if (pageItem == null || renderingItem == null || field == null)
            {
                return new List<LookupItemDto>();
            }

            try
            {
                // "FieldNames": the variant definitions of this rendering under the site's
                // Presentation/Rendering Variants/<renderingName>.
                if (string.Equals(field.Name, "FieldNames", StringComparison.OrdinalIgnoreCase))
                {
                    // The rendering's name is inserted into the selector path, so only variants
                    // stored under a folder of exactly that name are found. The query runs through
                    // the page store's query extension.
                    var fieldNamesSelector =
                        $"ancestor::*[@@templatename='Site']/Presentation/Rendering Variants/{renderingItem.Name}/*[@@templateid='{SxaVariantDefinitionTemplateId}']";
                    // Each option shows the item's display name, or its name when the display name
                    // is blank.
                    return SelectFromPage(pageItem, fieldNamesSelector)
                        .Select(item => new LookupItemDto
                        {
                            Id = FormatRenderingParameterOptionId(item),
                            Name = string.IsNullOrWhiteSpace(item.DisplayName) ? item.Name : item.DisplayName
                        })
                        .ToList();
                }

                // "GridParameters" (or any field of native type "Grid Parameters"): the siblings of the currently
                // set item, falling back to the siblings of the grid definition's default value.
                if (string.Equals(field.NativeType, "Grid Parameters", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(field.Name, "GridParameters", StringComparison.OrdinalIgnoreCase))
                {
                    // Grid options depend on the value already set, so changing the current grid
                    // parameter changes which sibling set is offered.
                    return ResolveGridParameterOptionItems(pageItem, currentValue)
                        .Select(item => new LookupItemDto
                        {
                            Id = FormatRenderingParameterOptionId(item),
                            Name = string.IsNullOrWhiteSpace(item.DisplayName) ? item.Name : item.DisplayName
                        })
                        .ToList();
                }

                var lookupSource = field.LookupSource ?? string.Empty;
                // A field with no lookup source has nothing to list.
                if (string.IsNullOrWhiteSpace(lookupSource))
                {
                    return new List<LookupItemDto>();
                }

                // A field's `DataSource` (or, failing that, `StartSearchLocation`) parameter, when present, is authoritative;
                // otherwise the raw source is used as it stands.
                var dataSourcePath = EditorFieldSourceParameters.Extract("DataSource", lookupSource).Trim();
                // DataSource is preferred over StartSearchLocation. When neither gives a non-blank
                // value, the whole source string is used as the lookup path.
                if (string.IsNullOrWhiteSpace(dataSourcePath))
                {
                    dataSourcePath = EditorFieldSourceParameters.Extract("StartSearchLocation", lookupSource).Trim();
                }
                if (string.IsNullOrWhiteSpace(dataSourcePath))
                {
                    dataSourcePath = lookupSource;
                }

                // The asynchronous lookup runs relative to the page item, and ListingBridge.Wait
                // makes this method block until it finishes. A null result counts as no options.
                var options = Operations.ListingBridge.Wait(Operations.ContractBrowseRows.LookupOptionsAsync(pageItem, dataSourcePath));
                if (options == null)
                {
                    return new List<LookupItemDto>();
                }
                return options
                    .Select(item => new LookupItemDto
                    {
                        Id = FormatRenderingParameterOptionId(item),
                        Name = string.IsNullOrWhiteSpace(item.DisplayName) ? item.Name : item.DisplayName
                    })
                    .ToList();
            }
            catch (Exception ex)
            {
                // Only the field name, the rendering name and the exception message are logged.
                // The caller still gets an empty list.
                _traceLog.Warn<EditorController>($"Failed to resolve rendering parameter options for field '{field.Name}' on rendering '{renderingItem.Name}'. {ex.Message}");
                return new List<LookupItemDto>();
            }
        }

        // Options for a "GridParameters" rendering parameter: the siblings of the item named by the
        // field's current (then default) value.
        private IReadOnlyList<ContentStub> ResolveGridParameterOptionItems(ContentItemDescriptor pageItem, string currentValue)
        {
            // Because ?? short-circuits, the default value is looked up only when the current
            // value yields nothing. The current value yields nothing when it is not a guid, names
            // no item, names an item with no parent, or gives a null child list. When both
            // attempts fail, the result is an empty array, never null.
            return GridSiblingsOf(pageItem, currentValue)
                ?? GridSiblingsOf(pageItem, GetDefaultGridParametersValue(pageItem))
                ?? Array.Empty<ContentStub>();
        }

        private static IReadOnlyList<ContentStub> GridSiblingsOf(ContentItemDescriptor pageItem, string itemId)
        {
            // A null or unparseable id answers null, which lets the caller fall back to the
            // default grid value.
            if (pageItem == null || !Guid.TryParse(itemId, out var id))
            {
                return null;
            }
            // The item is looked up in the page's store. The options are its parent's children,
            // which include the item itself.
            var self = Operations.ContractBrowseTree.Describe(pageItem.StoreId, id);
            return self?.Parent == null
                ? null
                : Operations.ListingBridge.Wait(Operations.ContractPublishReads.ChildrenOfAsync(self.Parent));
        }

        // The grid definition's `DefaultGridParameters` field: the item the rendering defaults to.
        private string GetDefaultGridParametersValue(ContentItemDescriptor pageItem)
        {
            // With no grid definition for the page's site and device, there is no default to
            // offer.
            var grid = GetSxaGridDefinition(pageItem);
            if (grid == null)
            {
                return null;
            }
            var selection = Operations.ContractPublishReads.FieldValueOf(grid.Reference, "DefaultGridParameters");
            if (selection?.CanonicalValue == null)
            {
                return null;
            }
            // A reference-kind value is reduced to its target. Any other value is returned raw,
            // and GridSiblingsOf accepts it only if it parses as a guid.
            if (selection.Kind == ContentFieldKind.Reference && ContentReferenceValue.TryParse(selection.CanonicalValue, out var reference))
            {
                return reference.Target;
            }
            return selection.CanonicalValue;
        }

        // The device-specific grid settings item, resolved the SXA way: the site's "Grid Mapping" field maps device id → item id.
        private ContentStub GetSxaGridDefinition(ContentItemDescriptor pageItem)
        {
            // Only the first settings item under the page's site ancestor is used.
            var siteSettings = SelectFromPage(pageItem, "ancestor::*[@@templatename='Site']/*[@@templatename='Settings']")
                .FirstOrDefault();
            if (siteSettings == null)
            {
                return null;
            }
            var pageContext = QueryContextOf(pageItem);
            // The default device comes from the page store's device extension. A missing page
            // context, extension or device stops the lookup with null.
            var defaultDeviceId = pageContext == null ? null : _extensions?.Of<Ixrovik.Extensions.Presentation.IDefaultDeviceExtension>(pageContext.StoreId)?.DefaultDeviceOf(pageContext);
            if (!defaultDeviceId.HasValue)
            {
                return null;
            }
            var gridMapping = Operations.ContractPublishReads.FieldValueOf(siteSettings.Reference, "Grid Mapping");
            // The mapping must be stored as a key-value list and parse cleanly. Any other kind or
            // a parse failure answers null.
            if (gridMapping == null || gridMapping.Kind != ContentFieldKind.KeyValueList || !Ixrovik.FieldSerializers.CanonicalFieldValues.TryParseKeyValueList(gridMapping.CanonicalValue, out var mapping))
            {
                return null;
            }
            // Device keys are compared with SameId, so a key stored braced or in another letter
            // case still matches the braced device id.
            var match = mapping.FirstOrDefault(pair => SameId(pair.Key, ContentIdFormat.Braced(defaultDeviceId.Value)));
            // A matched value that is blank or not a guid gives no grid definition.
            return !string.IsNullOrWhiteSpace(match.Value) && Guid.TryParse(match.Value, out var gridId)
                ? Operations.ContractBrowseTree.Describe(pageItem.StoreId, gridId)
                : null;
        }

        /// <summary>
        /// Two values that both parse as guids are compared as guids, so "{0A…}" and "0a…" are
        /// equal. Otherwise the strings are compared ignoring case.
        /// </summary>
        private static bool SameId(string left, string right)
        {
            return Guid.TryParse(left, out var leftGuid) && Guid.TryParse(right, out var rightGuid)
                ? leftGuid == rightGuid
                : string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        // Queries evaluate against the page item's context.
        private IReadOnlyList<ContentStub> SelectFromPage(ContentItemDescriptor pageItem, string expression)
        {
            // A missing query context or a store without a query extension gives an empty array,
            // so callers can chain LINQ without null checks.
            var queryContext = QueryContextOf(pageItem);
            return (queryContext == null ? null : _extensions?.Of<Ixrovik.Extensions.Query.IQueryLanguageExtension>(queryContext.StoreId)?.Select(queryContext, expression)) ?? Array.Empty<ContentStub>();
        }

        private static ContentRef QueryContextOf(ContentItemDescriptor pageItem)
        {
            // A query context needs a non-empty id, store and language name. It always targets the
            // current version.
            return pageItem != null && pageItem.Id != Guid.Empty
                && !string.IsNullOrWhiteSpace(pageItem.StoreId)
                && !string.IsNullOrWhiteSpace(pageItem.LanguageName)
                ? new ContentRef(pageItem.StoreId, pageItem.Id, pageItem.LanguageName, VersionSelector.Current)
                : null;
        }

        // Picked item ids answered with their references of the requested kind, resolved in the
        // owning item's content database and language.
        [System.Web.Mvc.HttpPost]
        public ActionResult ReferenceOf([System.Web.Http.FromBody] ReferenceOfRequest request)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }
            // The owning item supplies the database and language that every pick is resolved in.
            if (request?.Item == null)
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "The item whose field holds the picks is required");
            }
            if (!Operations.ContractPickReferences.TryParseKind(request.Kind, out var referenceKind))
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "The reference kind the field holds (Entry or Asset) is required");
            }
            // A missing id list is treated as empty and answers an empty reference list.
            var ids = request.Ids ?? new List<string>();
            // More than 200 ids are refused before any lookup is made.
            if (ids.Count > 200)
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "Too many picked ids in one request");
            }
            var references = Operations.ContractPickReferences.ReferencesOf(request.Item.Database, ids, request.Item.Language, referenceKind);
            // Ids and references are paired by position, so ReferencesOf must return its results
            // in the order of the ids and at least as many of them. For example, ids [a,b] pair
            // with references[0] and references[1].
            return JsonResult(new ReferenceOfResponse
            {
                References = ids.Select((id, index) => new PickedReferenceDto { Id = id, Reference = references[index] }).ToList()
            });
        }

        // A reference to one item named outside any loaded page context, in the named store. An id naming no
        // item of that store answers not-found. The kind picks an entry or an asset reference.
        [System.Web.Mvc.HttpPost]
        public ActionResult ContentReference([System.Web.Http.FromBody] ContentReferenceRequest request)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }
            // The item id is trimmed before parsing, and an all-zero guid counts as missing.
            if (request == null || string.IsNullOrWhiteSpace(request.Store) || !Guid.TryParse(request.ItemId?.Trim(), out var id) || id == Guid.Empty)
            {
                return ErrorResult(System.Net.HttpStatusCode.BadRequest, "The store and the id of the picked item are required.");
            }
            if (!Operations.ContractPickReferences.TryParseKind(request.Kind, out var referenceKind))
            {
                return ErrorResult(System.Net.HttpStatusCode.BadRequest, "The reference kind (Entry or Asset) is required.");
            }
            // An unknown store name gives no store id, and the request then answers not-found
            // rather than bad-request.
            var store = Operations.ContractBrowseTree.StoreIdNamed(request.Store);
            var reference = store == null ? null : Operations.ContractPickReferences.ReferenceOf(store, id, request.Locale, referenceKind);
            // The kind is lowercased into the message, as in "no entry reference".
            return reference != null
                ? JsonResult(new ContentReferenceResponse { Reference = reference })
                : ErrorResult(System.Net.HttpStatusCode.NotFound, "The store names no " + referenceKind.ToString().ToLowerInvariant() + " reference for this item.");
        }

        // One canonical reference resolved to its target item in the requested locale.
        [System.Web.Mvc.HttpPost]
        public ActionResult ContentResolveReference([System.Web.Http.FromBody] ResolveReferenceRequest request)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }
            // The parsed reference is used only to validate the input and report its kind.
            // Resolution takes the raw string together with the requested locale.
            var reference = Operations.ContractPickReferences.ParseLinkReference(request?.Reference);
            if (reference == null)
            {
                return ErrorResult(System.Net.HttpStatusCode.BadRequest, "A canonical reference (ixrovik:<kind>/<store>/<target>) is required.");
            }
            var resolved = Operations.ContractPickReferences.ResolveReference(request.Reference, request.Locale);
            // The id is written in "D" form, hyphenated without braces. Any kind other than Asset
            // is reported as "Entry".
            return resolved != null
                ? JsonResult(new ResolvedReferenceResponse { Id = resolved.ItemId.ToString("D"), Database = resolved.StoreId, Language = resolved.Locale, Kind = reference.Kind == ContentReferenceKind.Asset ? "Asset" : "Entry" })
                : ErrorResult(System.Net.HttpStatusCode.NotFound, "The link's target could not be found.");
        }

        // The canonical link of each rendered href, by the named store's rendered-link extension;
        // an href it can't map answers null.
        [System.Web.Mvc.HttpPost]
        public ActionResult ContentRenderedLinks([System.Web.Http.FromBody] RenderedLinksRequest request)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }
            var hrefs = request?.Hrefs;
            // A missing href list is rejected, while an empty list is accepted and answers an
            // empty list.
            if (request == null || string.IsNullOrWhiteSpace(request.Store) || hrefs == null)
            {
                return ErrorResult(System.Net.HttpStatusCode.BadRequest, "The store and the rendered link hrefs are required.");
            }
            // Both the count and each href's length are capped. Null hrefs skip the length check.
            if (hrefs.Count > MaxRenderedLinks || hrefs.Any(href => href != null && href.Length > MaxRenderedLinkLength))
            {
                return ErrorResult(System.Net.HttpStatusCode.BadRequest, "Too many rendered links, or a link too long, in one request.");
            }
            // An unnamed store, or one with no rendered-link extension, answers null for every href.
            var store = Operations.ContractBrowseTree.StoreIdNamed(request.Store);
            var renderedLinks = store == null ? null : _extensions?.Of<Ixrovik.Extensions.Links.IRenderedLinkExtension>(store);
            // The answer has one entry per href in input order. Null or empty hrefs, an unknown
            // store and a missing extension all give null entries, so clients can match results by
            // index.
            return JsonResult(new RenderedLinksResponse { Links = hrefs.Select(href => renderedLinks != null && !string.IsNullOrEmpty(href) ? renderedLinks.CanonicalLinkOf(href) : null).ToList() });
        }
        
        /// <summary>
        /// Returns the picker icons from the icon catalog service.
        /// </summary>
        [HttpPost]
        public ActionResult GetIcons(Guid sessionId)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            try
            {
                // The catalog is fetched from the service provider on each call. A missing
                // registration throws here and is reported below.
                var icons = ServiceLocator.ServiceProvider.GetRequiredService<Ixrovik.Integrations.IContentIconCatalog>().GetPickerIcons();
                return JsonResult(icons);
            }
            catch (Exception e)
            {
                // The error is logged with the exception, and its message is also returned in the
                // 500 response body.
                _traceLog.Error<EditorController>("Error getting icons: " + e.Message, e);
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, "Failed to retrieve icons: " + e.Message);
            }
        }
    }
}
