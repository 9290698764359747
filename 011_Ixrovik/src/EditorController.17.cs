/*
 * Serves two editor endpoints: one lists the children of a content item that the reader may see,
 * and one returns a page's editable component layout together with each component's
 * personalization rules. Children checks the caller and the requested roles, opens a read
 * operation, and resolves the item, falling back to its navigation parent. A guest tree of any
 * kind other than Listing answers the request directly. Otherwise the item and then each listed
 * child row pass the review access filter. GetEditablePageComponents requires the page to resolve
 * to exactly the requested coordinate and to be both readable and writable. It then loads the
 * layout through the page's provider and attaches rules and any active rule ids from the session.
 */
namespace Ixrovik;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Content.Security;
using Ixrovik.Hosting;
using Ixrovik.Media;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Personalization;
using Ixrovik.Providers;
using Ixrovik.Reviews;
using ItemDescriptor = Ixrovik.Operations.ItemDescriptor;

#pragma warning disable CS8618

public partial class EditorController
{
    /// <summary>
    /// Lists the children of an item that the current reader is authorized to see.
    /// </summary>
    public async Task<ActionResult> Children(string database, Guid itemId, string language,
        string include = null, int? pageSize = null, string continuation = null, string roles = null)
    {
        // The caller is checked before roles are parsed, so an unauthenticated request gets 401
        // even when it also names an unknown role.
        if (!IsAuthorized()) return new HttpUnauthorizedResult();
        // The single roles string is wrapped in a one-element array, and null is passed as null;
        // an unrecognized role is echoed back in the 400 message.
        if (!TryParseWellKnownRoles(roles == null ? null : new[] { roles }, out var wellKnownRoles, out var unknownRole))
        {
            return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Unknown well-known role '" + unknownRole + "'.");
        }

        // Because of await using, the operation is disposed on every return below, including the
        // error results.
        await using var operation = await OpenContentReadOperationAsync();

        if (!ContentMediaPreview.ValidStore(database) || !ContentMediaPreview.ValidLocale(language))
        {
            return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "An explicit store and locale are required.");
        }

        // Both reads use the same descriptor with version 0; the navigation parent is consulted
        // only when ReadItem returns null.
        var item = EditorContentReadRequests.ReadItem(operation, new ItemDescriptor(itemId, language, 0) { Database = database })
            ?? EditorContentReadRequests.ReadNavigationParent(operation, new ItemDescriptor(itemId, language, 0) { Database = database });

        var guestTree = await _reviewAccessService.GuestTreeAsync(database, itemId, language);
        // The guest tree is checked before the null-item test, so a non-Listing guest tree answers
        // even when item is null. A Listing tree falls through to the normal path.
        if (guestTree != null && guestTree.Kind != ReviewAccessService.GuestTreeKind.Listing)
        {
            return await GuestTreeResultAsync(operation, guestTree, database, language, item, include, wellKnownRoles);
        }

        if (item == null)
        {
            return ErrorResult(HttpStatusCode.NotFound, $"Store '{database}' could not resolve item '{itemId}' (language '{language}').");
        }

        // The item itself must pass the filter before anything is listed; if the filter returns
        // nothing, the result is 403 and no children are read.
        var authorizedItem = await _reviewAccessService.FilterAuthorizedItems(new[] { DescribeEditorItem(item) }, null);
        if (authorizedItem.Count == 0)
        {
            return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Access denied");
        }

        // The setting defaults to true when it is absent.
        var checkHasChildren = HostSettings.GetBoolSetting("ContentEditor.CheckHasChildrenOnTreeNodes", true);

        ContentPageRequest pageRequest;
        try
        {
            // When pageSize is omitted it becomes 100. An ArgumentException raised while building
            // the request is returned as a 400 carrying its message.
            pageRequest = new ContentPageRequest(pageSize.GetValueOrDefault(100), continuation, null, null, null);
        }
        catch (ArgumentException e)
        {
            return ErrorResult(HttpStatusCode.BadRequest, e.Message);
        }

        AuthorizedChildrenPage children;
        try
        {
            // An ArgumentException is treated as a bad continuation only when a continuation was
            // supplied; without one it propagates. A listing failure is logged together with any
            // inner message and returned as 502.
            children = await GetAuthorizedChildrenAsync(operation,
                new ContentRef(item.StoreId, item.Id, item.LanguageName, VersionSelector.Current),
                wellKnownRoles, pageRequest);
        }
        catch (ArgumentException e) when (continuation != null)
        {
            return ErrorResult(HttpStatusCode.BadRequest, "The listing did not issue this continuation: " + e.Message);
        }
        catch (ContentListingFailedException e)
        {
            _traceLog.Warn<EditorController>($"Children: the store '{e.StoreId}' could not list the children of '{itemId}': "
                + e.Message + (e.InnerException == null ? string.Empty : " | " + e.InnerException.Message));
            return ErrorResult(HttpStatusCode.BadGateway, e.Message, ListingFailedReason);
        }

        var rows = children.Rows;
        // The continuation header is written only when another page exists.
        if (children.Continuation != null)
        {
            Response.Headers[ListingContinuationHeader] = children.Continuation;
        }
        // The total is sent only together with a continuation, and it is formatted with the
        // invariant culture.
        if (children.Continuation != null && children.Total.HasValue)
        {
            Response.Headers[ListingTotalHeader] = children.Total.Value.ToString(CultureInfo.InvariantCulture);
        }

        // This second filter works on the rows of the page already fetched. A page can therefore
        // hold fewer rows than pageSize: for example, 100 rows with 3 of them denied leaves 97,
        // while the continuation header is still set.
        var authorizedChildren = await _reviewAccessService.FilterAuthorizedItems(
            rows.Select(row => row.ToWireDescriptor()).ToArray(), null);
        // Ids are compared as strings ignoring case, so the Guid's ToString form matches
        // descriptor ids in any casing; the rows keep their listing order.
        var authorizedChildIds = new HashSet<string>(authorizedChildren.Select(x => x.Id), StringComparer.OrdinalIgnoreCase);
        var visibleRows = rows.Where(row => authorizedChildIds.Contains(row.ItemId.ToString())).ToList();

        // The include value is comma-separated with empty entries dropped, so "idPath,,x" gives
        // ["idPath","x"]. The "idPath" match is case-sensitive.
        var includes = include?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
        var idPath = includes.Contains("idPath") ? IdPathOf(item) : null;

        var treeRows = await BuildAuthorizedTreeRowsAsync(operation, visibleRows, children.ChildrenAnsweredForReader,
            checkHasChildren, includes, idPath, wellKnownRoles);
        return JsonResult(treeRows);
    }

    /// <summary>
    /// Returns the editable component layout of a page with the personalization rules of each component.
    /// </summary>
    public async Task<ActionResult> GetEditablePageComponents(EditablePageComponentsRequest request, Guid? sessionId = null)
    {
        if (!IsAuthorized()) return new HttpUnauthorizedResult();

        var pageItemId = default(Guid);
        // && binds tighter than ||, so the last condition rejects any Kind other than exactly
        // "shared" or "final". A negative version is also rejected, while version 0 is allowed.
        if (request?.PageItem == null
            || !request.PageItem.TryGetId(out pageItemId)
            || string.IsNullOrWhiteSpace(request.PageItem.Database)
            || string.IsNullOrWhiteSpace(request.PageItem.Language)
            || request.PageItem.Version < 0
            || request.Kind != "shared" && request.Kind != "final")
        {
            return ErrorResult(HttpStatusCode.BadRequest, "An explicit store/item/locale/version and shared or final layout kind are required.");
        }

        var storeId = request.PageItem.Database;
        ContentCapabilitySet capabilities;
        try
        {
            // An unregistered store, a null _contentStores, or a KeyNotFoundException from
            // CapabilitiesOf all give null capabilities, which leads to 404.
            capabilities = _contentStores?.RegistrationOf(storeId) == null
                ? null
                : _contentStores.CapabilitiesOf(storeId).Capabilities;
        }
        catch (KeyNotFoundException)
        {
            capabilities = null;
        }
        if (capabilities == null)
        {
            return new HttpStatusCodeResult(HttpStatusCode.NotFound, "Unknown content store.");
        }

        var page = ReadStoreContent(request.PageItem);
        if (page == null)
        {
            return new HttpStatusCodeResult(HttpStatusCode.NotFound);
        }
        // The page read must echo the exact requested coordinate under ordinal comparison. For
        // example, if version 2 is requested and version 3 comes back, the result is 400 rather
        // than the wrong layout.
        if (!string.Equals(page.StoreId, request.PageItem.Database, StringComparison.Ordinal)
            || page.Id != pageItemId
            || !string.Equals(page.LanguageName, request.PageItem.Language, StringComparison.Ordinal)
            || page.Version != request.PageItem.Version)
        {
            return ErrorResult(HttpStatusCode.BadRequest, "The requested layout coordinate was not resolved exactly.");
        }
        // Editing requires both read access and the Write right.
        if (!HasReadAccess(page) || !CanContent(page, ContentAccessRight.Write))
        {
            return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
        }

        try
        {
            // A provider that does not implement IEditableComponentLayoutProvider is answered with
            // the unpaired response, not with an error.
            var layoutProvider = _componentsProviderFactory.GetProviderForPage(
                ContentItemReferences.ToLoadedContentItemReference(page)) as IEditableComponentLayoutProvider;
            if (layoutProvider == null)
            {
                return UnpairedComposition(page, request.Kind, "This page has no paired component layout reader.");
            }

            EditableComponentLayout layout;
            try
            {
                layout = await layoutProvider.GetEditableComponentLayoutAsync(
                    request.Kind == "shared" ? LayoutKind.Shared : LayoutKind.Final, CancellationToken.None);
            }
            catch (ContentWriteUnavailableException e)
            {
                return UnpairedComposition(page, request.Kind, e.Message);
            }
            if (layout == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.NotFound);
            }

            var rulesExtension = RulesExtensionOf(page.StoreId);
            // Component ids must be unique ignoring case, because ToDictionary throws on a
            // duplicate key.
            var rulesByComponentId = layout.Components.ToDictionary(
                component => component.Id,
                component => PersonalizationRulesOf(component, rulesExtension),
                StringComparer.OrdinalIgnoreCase);

            // The route is bound to the snapshot revision that is also returned in the response.
            await BindCompositionRouteAsync(page, layout.Snapshot.Revision);

            var ruleElements = await new RulesElementProvider().GetElementsAsync(page.StoreId);
            // The session is looked up only when an id was supplied; it stays null when the id is
            // absent or no session exists.
            var session = sessionId.HasValue ? _sessions.GetSessionIfExists(sessionId.Value) : null;
            foreach (var entry in rulesByComponentId)
            {
                MarkUnsupportedRuleElements(entry.Value, ruleElements);
                var ruleKey = ActivePersonalizationRules.BuildKey(request.PageItem, entry.Key);
                // ActiveRuleId is set only for a valid session, a non-blank key and a stored
                // entry; otherwise the value from the rules extension stays as it is.
                if (session != null && IsValidSession(session, null) && !string.IsNullOrWhiteSpace(ruleKey)
                    && session.ActivePersonalizationRules.TryGetValue(ruleKey, out var activeRuleId))
                {
                    entry.Value.ActiveRuleId = activeRuleId;
                }
            }

            return JsonResult(new EditableCompositionResponse
            {
                Coordinate = layout.Snapshot.Coordinate,
                Kind = request.Kind,
                Revision = layout.Snapshot.Revision,
                ReadOnlyReason = layout.Snapshot.ReadOnlyReason,
                UnversionedStore = ContentStoreVersioning.IsUnversioned(capabilities),
                Layout = layout.Snapshot.Layout,
                Components = layout.Components,
                RulesByComponentId = rulesByComponentId,
                Slots = SlotsOf(layoutProvider),
                SlotParents = SlotParentsOf(layoutProvider, layout.Components),
                SlotLanguages = SlotLanguagesOf(layoutProvider, layout.Components),
            });
        }
        catch (ContentWriteException e)
        {
            // A ContentWriteException thrown by any step inside the try is mapped by
            // ContentWriteErrorResult.
            return ContentWriteErrorResult(e);
        }
    }

    /// <summary>The component's personalization rules as the client edits them, read through the store's rules extension.</summary>
    private static PersonalizationRuleSetDto PersonalizationRulesOf(ComponentData component, Ixrovik.Extensions.Personalization.IPersonalizationRulesExtension rulesExtension)
        => ClientRulesOf(rulesExtension, component?.RenderingDefinition?.RulesXml);
}
