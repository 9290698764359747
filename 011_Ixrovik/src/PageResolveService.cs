using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Changes;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Security;
using Ixrovik.Extensions.Canvas;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.PublicSites;
using Ixrovik.Reviews;
using Ixrovik.Security;
using Ixrovik.Sites;
using Ixrovik.UrlProviders;

namespace Ixrovik
{
    /// <summary>The totalized exact page-resolution outcome.</summary>
    public sealed class PageResolveOutcome
    {
        public PageResolveStatus Status { get; internal set; }
        /// <summary>Why an indeterminate lookup refused, when it did.</summary>
        public ContentPathRefusal PathRefusal { get; internal set; }
        public ResolvePageResult Result { get; internal set; }
        // Retained for a degraded preview, where no wire result survives the
        // downgrade; ordinary HTTP callers use Result.
        public ContractRow Row { get; internal set; }
    }

    /// <summary>Resolve one exact content coordinate to the spec payload.</summary>
    /// <remarks>
    /// Controller-facing and non-throwing. The controller owns response
    /// selection, streaming, cache, and localization headers only.
    /// </remarks>
    public sealed class PageResolveService
    {
        private readonly IPageResolver _pageResolver;
        private readonly ReviewAccessService _reviewAccessService;
        private readonly EditUrlService _editUrlService;
        private readonly IPublicSiteSelectionService _publicSiteSelectionService;
        private readonly EditService _editService;
        private readonly IContentExtensions _extensions;
        private readonly ITraceLog _traceLog;

        public PageResolveService(IPageResolver pageResolver, ReviewAccessService reviewAccessService,
            EditUrlService editUrlService, IPublicSiteSelectionService publicSiteSelectionService,
            EditService editService, IContentExtensions extensions, ITraceLog traceLog)
        {
            _pageResolver = pageResolver;
            _reviewAccessService = reviewAccessService;
            _editUrlService = editUrlService;
            _publicSiteSelectionService = publicSiteSelectionService;
            _editService = editService;
            _extensions = extensions;
            _traceLog = traceLog;
        }

        static internal (string EditUrl, string PreviewUrl, EditingHostSelection Selection) PageUrls(EditUrlService editUrlService, ContractRow row, string site)
        {
            return (
                editUrlService.BuildEditUrl(row, "edit", site),
                editUrlService.BuildEditUrl(row, "preview", site),
                BaseEditUrlProvider.SelectionFor(row, site));
        }

        public async Task<PageResolveOutcome> ResolveAsync(ResolvePageRequest request)
        {
            ResolvedPage page = _pageResolver.ResolvePage(request);

            bool elevated = false;
            // The design editor can preview an unpublished version of an item
            // the preview user's own individually dealt role set cannot read.
            // The content-editor policy said so explicitly (OR semantics:
            // either grant suffices). Bind the preview user and answer the
            // identical question from the store's committed truth; the grant
            // never escapes this synchronous frame.
            if (page.Row == null && PreviewUserHelper.IsPreviewUserLoggedIn())
            {
                ResolvedPage asGranted = page;
                using (SystemContentScope.Enter())
                {
                    // The system scope covers only this lookup; the later awaited check runs
                    // outside it.
                    asGranted = _pageResolver.ResolvePage(request);
                }
                if (asGranted.Row != null &&
                    (await _reviewAccessService.FilterAuthorizedItemsDetailed(
                        new[] { asGranted.Row.ToWireDescriptor() }, null))
                    .Any(entry => entry.BypassItemSecurity))
                {
                    page = asGranted;
                    elevated = true;
                }
            }

            if (page.Row == null)
            {
                return new PageResolveOutcome
                { Status = PageResolveStatus.NotFound, PathRefusal = page.PathRefusal };
            }
            List<ReviewAccessService.AuthorizedDescriptor> authorization = await _reviewAccessService
                .FilterAuthorizedItemsDetailed(new[] { page.Row.ToWireDescriptor() }, null);
            // An empty authorization list means the row is forbidden, distinct from NotFound and
            // from Hidden below.
            if (authorization.Count == 0)
            {
                return new PageResolveOutcome { Status = PageResolveStatus.Forbidden };
            }
            // Either store verdict may have granted the read: the review OR
            // the preview user's dealt roles (which committed its own verdict
            // with the elevation bit of the identical question).
            elevated |= authorization.Any(entry => entry.BypassItemSecurity);
            // A null using target is allowed, so unelevated requests run with no scope.
            using (elevated ? SystemContentScope.Enter() : null)
            {
                // Read is checked after authorization, so a reviewable row lacking read right
                // reports Hidden.
                if (!EditorController.CanContent(page.Row, ContentAccessRight.Read))
                {
                    return new PageResolveOutcome { Status = PageResolveStatus.Hidden };
                }

                string editUrl = null;
                string previewUrl = null;
                EditingHostSelection renderingHost = null;
                // URL building failures are logged and leave the URLs null rather than failing
                // resolution.
                try
                {
                    (editUrl, previewUrl, renderingHost) = PageUrls(_editUrlService, page.Row, page.Site?.Name ?? request.SiteName);
                }
                catch (Exception exception)
                {
                    _traceLog.Error<EditorController>("Failed to build edit URL: " + exception.Message);
                }
                // If building failed, the rendering host falls back to the cached selection for
                // the same row and site.
                renderingHost = renderingHost ?? BaseEditUrlProvider.GetCachedSelection(page.Row, page.Site?.Name ?? request.SiteName);

                PublicSiteResolution publicSite;
                try
                {
                    publicSite = PublicSiteSelectionRows.Resolve(
                        _publicSiteSelectionService,
                        page.Row,
                        request.SiteName,
                        string.IsNullOrWhiteSpace(request.SiteName) ? SiteSelectionMode.Best : SiteSelectionMode.Exact);
                }
                catch (Exception exception)
                {
                    _traceLog.Warn<EditorController>("Failed to resolve published URL: " + exception.Message);
                    // A publication lookup failure still yields a resolved page, carrying the
                    // message as a warning.
                    publicSite = new PublicSiteResolution
                    {
                        Warnings = new List<string> { "Failed to resolve published URL: " + exception.Message }
                    };
                }

                // The rendering host origin supplies a published URL only when site selection
                // produced none.
                if (publicSite.PublishedUrl == null && renderingHost?.PublicOrigin != null)
                {
                    EditorController.ApplyRenderingHostPublishedUrl(publicSite, renderingHost, page);
                }
                // The single resource's route-named fields, in every shape
                // the URL carries: named, and where the resource defines one
                // such field twice, id-qualified. Wins over the field-name
                // match so every URL shape yields the same enabled set.
                IReadOnlyDictionary<string, Guid?> routeFields = BaseEditUrlProvider.RouteFieldsOf(page.Row, renderingHost?.Route);

                return new PageResolveOutcome
                {
                    Status = PageResolveStatus.Resolved,
                    Row = page.Row,
                    Result = new ResolvePageResult
                    {
                        PageItem = page.Row.ToWireDescriptor(),
                        Site = new SiteDto { Name = page.Site.Name },
                        ComponentsProviderSettings = _editService.GetComponentsProviderSettings(page.Row),
                        EditUrl = editUrl,
                        PreviewUrl = previewUrl,
                        RenderingHost = EditorController.ToRenderingHostDto(renderingHost),
                        EditUrlFieldNames = routeFields.Keys.ToList(),
                        EditUrlFieldIds = routeFields.Values
                            .Where(id => id.HasValue)
                            .Select(id => id.Value.ToString("D"))
                            .ToList(),
                        PublishedUrl = publicSite.PublishedUrl,
                        PublicSite = EditorController.ToPublicSiteDto(publicSite),
                        RenderContext = RenderContextDto.Of(
                            _extensions?.Of<IRenderRequestExtension>(page.Row.StoreId)?.Convention)
                    }
                };
            }
        }
    }
}
