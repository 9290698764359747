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
        // Lookup options for a link field's source, resolved for the loaded item in its database and locale:
        // linked entries are browsed below the source (or found by its query), other kinds come from the asset references.
        [System.Web.Mvc.HttpPost, Ixrovik.Content.PrefetchForItself]
        public async System.Threading.Tasks.Task<ActionResult> GetLookupSources([System.Web.Http.FromBody] GetDropLinkOptionsRequest request)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }
            var loaded = LoadedItem(request);
            if (loaded == null || request?.Reference == null || string.IsNullOrWhiteSpace(request.Reference.Source))
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "Item and a reference are required");
            }

            if (request.Reference.Kind == DropLinkReferenceKind.LinkedEntries)
            {
                // A custom source's query carries no children template list of its own.
                var isCustomSearch = !string.IsNullOrWhiteSpace(EditorFieldSourceParameters.Extract("Query", request.Reference.Source));
                // When the source carries a Query parameter, the child-template filter is dropped
                // from option descriptions. The reference lookup itself still receives the
                // request's templates.
                var browseTemplates = isCustomSearch ? null : request.ChildrenTemplates;

                // The named role's effective parameters, handed to each option's preview.
                var effectiveRole = string.IsNullOrWhiteSpace(request.Role)
                    ? null
                    : AddsContracts.ResolveEffectiveRole(loaded.Database, loaded.Id, loaded.Language.Name, request.Role);
                var roleParameters = effectiveRole?.Parameters;
                IReadOnlyList<string> linksReferences;
                try
                {
                    var optionIds = await LinkedEntriesReferencesAsync(loaded.Database, loaded.Id, loaded.Language.Name,
                        request.Reference.Source, request.FilterHidden, request.ChildrenTemplates).ConfigureAwait(false);

                    // The options list is filled as a side effect of the describe callback, so it
                    // must be read only after ResolveDescriptorsAsync has completed.
                    var options = new List<DropLinkOptionDto>(optionIds.Count);
                    linksReferences = await ResolveDescriptorsAsync(optionIds,
                        describe: ids => AddDataContentManager.DescribeLookupOptionsDto(ids, browseTemplates, item =>
                        {
                            var dto = new DropLinkOptionDto();
                            dto.Id = item.TryGetValue("ItemId", out var id) ? id?.ToString() ?? string.Empty : string.Empty;
                            dto.Name = item.TryGetValue("Name", out var name) ? name?.ToString() : null;
                            dto.DisplayName = item.TryGetValue("DisplayName", out var displayName) ? displayName?.ToString() : null;
                            dto.Icon = item.TryGetValue("SourceIcon", out var icon) ? icon?.ToString() : null;
                            dto.Template = item.TryGetValue("SourceTemplate", out var template) ? template?.ToString() : null;
                            dto.Path = item.TryGetValue("Path", out var path) ? path?.ToString() : null;
                            // Only a boxed bool counts; any other stored type reads as false for
                            // localise and as null for has-children.
                            dto.ReferenceLocalise = item.TryGetValue("ReferenceLocalise", out var localise) ? localise as bool? ?? false : false;
                            dto.HasChildren = item.TryGetValue("SourceHasChildren", out var hasChildren) ? hasChildren as bool? : null;
                            options.Add(dto);
                        }),
                        convert: id => LookupOptionPreviewConverter.ConvertLookupOption(loaded.Database, loaded.Id, loaded.Language.Name, id, new LookupOptionPreviewOptions { Role = request.Role, RoleParameters = roleParameters }));
                    return JsonResult(new DropLinkReferenceEvaluationResponse { References = linksReferences, Options = options });
                }
                finally
                {
                    // Release the variant read cache once the candidates are resolved.
                    AddDataContentManager.ClearEditingVariantReadCache();
                }
            }

            // Every kind other than linked entries is resolved as asset references, one container
            // stub per id, with the stubs fetched concurrently.
            var assetReferences = await LookupAssetReferencesAsync(loaded.Database, loaded.Id, loaded.Language.Name, request.Reference.Source).ConfigureAwait(false);
            var references = await System.Threading.Tasks.Task.WhenAll(assetReferences
                .Select(id => Helpers.PublishCache.DescribeContainerStubAsync(loaded.Database, id)));
            return JsonResult(new DropLinkReferenceEvaluationResponse { References = references });
        }
    }
}
