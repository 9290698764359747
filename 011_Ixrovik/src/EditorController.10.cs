#nullable disable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web.Mvc;
using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Editor;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Security;
using Ixrovik.Sites;
using Ixrovik.Utils;

namespace Ixrovik
{
    public partial class EditorController : BaseController
    {
        // Authorized tree-children build. When the listing already answered the
        // children question for the reader and no roles were asked, HasChildren is
        // taken from the listing row instead of a per-item check.
        internal static async Task<List<ItemDto>> BuildAuthorizedTreeRowsAsync(
            EditorContentReadOperation operation,
            IReadOnlyList<ContractRow> rows,
            bool childrenAnsweredForReader,
            bool checkForChildren,
            string[] includes,
            string idPathPrefix,
            IReadOnlyList<ContentWellKnownType> roles)
        {
            // Per-item child checks are skipped only when both the listing answered for this
            // reader and no roles were given. With a role filter, the listing's children flag may
            // count rows of other types, so each item is checked again.
            var childrenFromListing = checkForChildren && childrenAnsweredForReader
                && (roles == null || roles.Count == 0);

            var data = new List<ItemDto>();
            // One row per item: duplicate rows for the same item id are collapsed to the first.
            foreach (var duplicates in rows.GroupBy(x => x.ItemId))
            {
                // Collapsing is done before the build, so an id that appears twice costs one
                // authorization and one build. Later duplicates, including their version, are
                // ignored.
                var row = duplicates.First();
                // A per-item children check runs only when children were asked for and the
                // listing's answer is not being reused. This keeps one lookup per row off the
                // common unfiltered path.
                var item = await describeItemAsync(operation, row, checkForChildren && !childrenFromListing,
                    roles, includes, idPathPrefix);

                if (childrenFromListing)
                {
                    // This overwrites whatever describeItemAsync set, so the listing
                    // row is the single source of HasChildren here. It relies on the check having
                    // been skipped on the call above.
                    item.HasChildren = row.Stub.HasChildren;
                }

                data.Add(item);
            }

            return data;
        }

        // The requested well-known types, comma-joined across repeated k=v pairs; an
        // unrecognized name fails rather than being dropped (a typo is not a wider set).
        internal static bool TryParseWellKnownRoles(
            string[] names,
            out IReadOnlyList<ContentWellKnownType> roles,
            out string unknown)
        {
            var parsed = new List<ContentWellKnownType>();
            unknown = null;

            // Null input, null entries and blank pieces all yield no roles, and the result is true
            // with an empty list. For example, ["Page, ,Folder", null] gives Page and Folder.
            foreach (var name in (names ?? Array.Empty<string>())
                         .SelectMany(value => (value ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                         .Select(value => value.Trim())
                         .Where(value => value.Length > 0))
            {
                // Enum.TryParse would also accept numbers ("9000"), so all-digit names are rejected.
                if (!Enum.TryParse(name, true, out ContentWellKnownType role)
                    || !Enum.IsDefined(typeof(ContentWellKnownType), role)
                    || name.All(char.IsDigit))
                {
                    // Any roles parsed before the bad name are discarded, so a caller never acts
                    // on a partial set.
                    roles = Array.Empty<ContentWellKnownType>();
                    unknown = name;
                    return false;
                }

                // Duplicates are dropped while first-seen order is kept. "Page,page,Folder" gives
                // [Page, Folder] because matching ignores case.
                if (!parsed.Contains(role))
                {
                    parsed.Add(role);
                }
            }

            roles = parsed;
            return true;
        }

        // Ancestor chain from the content root down to the item, as braced item-id guids.
        // Null when the chain cannot be resolved.
        internal static string IdPathOf(ContentItemDescriptor item)
        {
            if (item == null)
            {
                return null;
            }

            var ancestors = ContractBrowseTree.AncestorIdsOf(item.StoreId, item.Id);

            if (ancestors == null)
            {
                return null;
            }

            var path = new StringBuilder();

            // The ancestors come nearest-first, so they are walked from the end to put the root
            // first. For ancestors [parent, root] and item X the path is /{root}/{parent}/{X}.
            for (var index = ancestors.Count - 1; index >= 0; index--)
            {
                path.Append('/').Append(ContentIdFormat.Braced(ancestors[index]));
            }

            return path.Append('/').Append(ContentIdFormat.Braced(item.Id)).ToString();
        }

        // Authorized tree-children page off the public browse listing: rows the reader may
        // read, plus navigation-only rows. Throws ContentListingFailedException when the
        // upstream fetch fails.
        //
        // roles is optional. Without roles the page is restricted to tree types; with roles
        // it is restricted to rows matching the requested types.
        internal static async Task<AuthorizedChildrenPage> GetAuthorizedChildrenAsync(
            EditorContentReadOperation operation,
            ContentRef parent,
            IReadOnlyList<ContentWellKnownType> roles = null,
            ContentPageRequest page = null)
        {
            var rows = new List<ContractRow>();

            // A null operation throws, but a null parent returns an empty page. The order of these
            // checks keeps a missing parent from masking a missing operation.
            if (operation == null)
            {
                throw new ArgumentNullException(nameof(operation));
            }

            if (parent == null)
            {
                // Both empty results report no continuation, no total and false for
                // children-answered. The caller then falls back to per-item checks instead of
                // trusting the listing.
                return new AuthorizedChildrenPage(rows, null, null, false);
            }

            var byRole = roles != null && roles.Count > 0;

            var childPage = await ContractBrowseTree.TreeChildrenPageAsync(
                parent.StoreId, parent.ItemId, parent.Locale, page ?? ContentPageRequest.First);

            if (childPage == null)
            {
                return new AuthorizedChildrenPage(rows, null, null, false);
            }

            foreach (var stub in childPage.Rows)
            {
                // Rows from another store or locale are dropped even though the listing was asked
                // for this parent. The comparisons are ordinal, so locales that differ only in
                // case do not match.
                if (stub == null
                    || !string.Equals(stub.Reference.StoreId, parent.StoreId, StringComparison.Ordinal)
                    || !string.Equals(stub.Reference.Locale, parent.Locale, StringComparison.Ordinal)
                    || !(byRole
                        ? RowMatchesRoles(stub.Reference.StoreId, stub.Type, roles)
                        : EditRootPolicy.IsTreeType(stub.Type)))
                {
                    continue;
                }

                var childVersion = ContractBrowseRows.VersionNumberOf(stub.Reference);

                // A missing version number becomes 0 both here and in the stored row. Access is
                // therefore checked against the same version the row carries.
                var childRef = EditorAccessReferences.Of(
                    operation, stub.Reference.StoreId, stub.Reference.ItemId, stub.Reference.Locale, childVersion ?? 0);

                if (childRef == null)
                {
                    continue;
                }

                // Navigation-only rows are kept even when the reader may not read them, so the
                // tree can still lead to readable descendants. Row count therefore does not equal
                // readable count.
                if (operation.Access.MayRead(childRef, null) || stub.NavigationOnly)
                {
                    rows.Add(new ContractRow(stub, childVersion ?? 0));
                }
            }

            return new AuthorizedChildrenPage(
                rows, childPage.Continuation, childPage.Total, childPage.ChildrenAnsweredForReader);
        }

        // Whether a role-filtered set has at least one reader-readable member, using the
        // same listing and readability decision as GetAuthorizedChildrenAsync.
        //
        // Listing failure fails open (true).
        internal static async Task<bool> HasAuthorizedChildAsync(
            EditorContentReadOperation operation,
            ContentRef parent,
            IReadOnlyList<ContentWellKnownType> roles)
        {
            AuthorizedChildrenPage page;

            try
            {
                page = await GetAuthorizedChildrenAsync(operation, parent, roles);
            }
            catch (ContentListingFailedException)
            {
                // Failing open means a listing outage shows an expander that may open empty,
                // instead of hiding content that exists.
                return true;
            }

            // A continuation counts as a possible child even when this page's rows were all
            // filtered out, because later pages may still hold readable rows.
            return page.Rows.Count > 0 || page.Continuation != null;
        }

        // A row matches a role filter when its type is known and its store declares that type
        // to be at least one of the requested well-known types.
        private static bool RowMatchesRoles(string storeId, string type, IReadOnlyList<ContentWellKnownType> roles)
        {
            return !string.IsNullOrEmpty(type)
                && roles.Any(role => ContractTypes.IsWellKnown(storeId, type, role));
        }

        // Which listing rows the unfiltered tree shows.
        private static class EditRootPolicy
        {
            // A row whose type the store could not name is left out of the tree; every typed
            // row is shown.
            internal static bool IsTreeType(string type)
            {
                return !string.IsNullOrEmpty(type);
            }
        }

        private static string TypeLabelOf(ContentStub stub)
        {
            // A display name equal to the raw type carries no label.
            return string.Equals(stub.Schema.DisplayName, stub.Type, StringComparison.Ordinal)
                ? string.Empty
                : stub.Schema.DisplayName;
        }

        // ContentItemReference from the public listing row.
        private static ContentItemReference PageReferenceOf(ContractRow row)
        {
            return new ContentItemReference
            {
                Id = row.ItemId,
                StoreId = row.StoreId,
                Language = row.Locale,
                Version = row.Version,
                Name = row.Name,
                Path = row.Place,
                TemplateName = row.TypeName,
                ParentId = row.Stub.Parent?.ItemId ?? Guid.Empty
            };
        }

        // Privileged content scope for a review grant: only when the grant bypasses item
        // security or names a store root for a logged-in preview user; otherwise null.
        private static IDisposable ReviewScopeGrant(Reviews.ReviewAccessService.AuthorizedDescriptor authorized)
        {
            // The elevated scope is entered only for bypass grants or store roots under a preview
            // login. Returning null is allowed because a using statement accepts a null resource
            // and then disposes nothing.
            if (authorized?.BypassItemSecurity != true && !IsReviewedStoreRoot(authorized))
            {
                return null;
            }

            return SystemContentScope.Enter();
        }

        // Whether the authorized descriptor names a root of its store while a preview
        // user is logged in.
        private static bool IsReviewedStoreRoot(Reviews.ReviewAccessService.AuthorizedDescriptor authorized)
        {
            var descriptor = authorized?.Descriptor;

            if (descriptor is null
                || !Guid.TryParse(descriptor.Id, out var itemId)
                || !Reviews.PreviewUserHelper.IsPreviewUserLoggedIn())
            {
                return false;
            }

            try
            {
                // Any failure while resolving store roots denies elevation rather than surfacing
                // the error.
                return ContractBrowseTree.StoreRootIdsOf(descriptor.Database).Contains(itemId);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Reads the authorized descriptor's item under the reviewer's grant.
        private static ContentItemDescriptor ReadUnderReviewScope(
            EditorContentReadOperation operation,
            Reviews.ReviewAccessService.AuthorizedDescriptor authorized)
        {
            using (ReviewScopeGrant(authorized))
            {
                return EditorContentReadRequests.ReadItem(operation, authorized?.Descriptor);
            }
        }

        // Initial item payload: items the caller may not read are filtered out, the rest
        // are built per item under their review grant and serialized in order (null
        // models are written as null entries).
        [HttpPost]
        public async Task<ActionResult> Items([System.Web.Http.FromBody] ItemsRequest request)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            await using var operation = await OpenContentReadOperationAsync();

            var items = request?.Items ?? Array.Empty<ItemDescriptor>();
            var pageItem = request?.PageItem;
            var isPreviewUser = Reviews.PreviewUserHelper.IsPreviewUserLoggedIn();
            var authorizedItems = await _reviewAccessService.FilterAuthorizedItemsDetailed(items, pageItem);

            // Preview pages only request their own reviewable item; an empty
            // intersection is not a valid state for that request shape.
            if (authorizedItems.Count == 0 && items is { Length: > 0 } && isPreviewUser)
            {
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Access denied to requested items");
            }

            var grants = new Dictionary<ContentItemDescriptor, Reviews.ReviewAccessService.AuthorizedDescriptor>();

            List<ContentItemDescriptor> resolvedItems;
            try
            {
                // Resolved items are keyed by instance in both maps. An item read twice under
                // different grants gets two entries, each with its own grant.
                resolvedItems = [];
                foreach (var authorized in authorizedItems)
                {
                    // Items that resolve to null are left out entirely, not written as nulls, so
                    // output positions do not line up with request positions.
                    var resolved = ReadUnderReviewScope(operation, authorized);

                    if (resolved is not null)
                    {
                        resolvedItems.Add(resolved);
                        grants[resolved] = authorized;
                    }
                }
            }
            catch (ContentWriteException exception)
            {
                return ContentWriteErrorResult(exception);
            }

            var space = AmbientSites.GetByName("shell");

            using (AmbientSites.Enter(space))
            {
                var context = new ItemSerializationContext();

                // Per item, so each build step carries the item's review grant;
                // ungranted items stay on the normal scope.
                List<Content.Editor.EditorItemModel> models = [];
                try
                {
                    foreach (var item in resolvedItems)
                    {
                        Content.Editor.EditorItemModel model;
                        // Only the model build runs under the grant. The contract overlay below
                        // runs in the caller's normal scope.
                        using (ReviewScopeGrant(grants.GetValueOrDefault(item)))
                        {
                            model = await operation.EditableItemModels.BuildEditableAsync(item);
                        }

                        await ApplyContractOverlayAsync(model, item);
                        models.Add(model);
                    }
                }
                catch (ContentWriteException exception)
                {
                    return ContentWriteErrorResult(exception);
                }

                Response.ContentType = "application/json";
                // The body is written directly to the output stream. After the first
                // WriteStartArray a later failure cannot be turned into an error status.
                using var writer = new Utf8JsonWriter(Response.OutputStream);
                writer.WriteStartArray();

                foreach (var model in models)
                {
                    if (model is null)
                    {
                        writer.WriteNullValue();
                    }
                    else
                    {
                        _editorItemPayloadWriter.WriteItem(writer, model);
                    }
                }

                writer.WriteEndArray();

                // This result sets only the status. The body has already been written above.
                return new HttpStatusCodeResult(HttpStatusCode.OK);
            }
        }

        // Tree item records: lightweight records for items without their field payload.
        [HttpPost]
        public async Task<ActionResult> ItemStubs([System.Web.Http.FromBody] ItemStubsRequest request)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            await using var operation = await OpenContentReadOperationAsync();

            var items = request?.Items ?? [];
            var pageItem = request?.PageItem;
            var authorizedItems = await _reviewAccessService.FilterAuthorizedItemsDetailed(items, pageItem);
            var existingVersionsOnly = request?.ExistingVersionsOnly ?? false;
            var stubGrants = new Dictionary<ContentItemDescriptor, Reviews.ReviewAccessService.AuthorizedDescriptor>();

            List<ContentItemDescriptor> resolvedItems;
            try
            {
                // The projection is lazy until ToList, so the grants map is filled while the list
                // is built. Items filtered out by version never receive a grant entry.
                resolvedItems = authorizedItems
                    .Select(authorized => (Descriptor: authorized?.Descriptor, Authorized: authorized, Item: ReadUnderReviewScope(operation, authorized)))
                    .Where(read => read.Item is not null && (!existingVersionsOnly || HasRequestedVersion(read.Item, read.Descriptor)))
                    .Select(read =>
                    {
                        stubGrants[read.Item] = read.Authorized;
                        return read.Item;
                    })
                    .ToList();
            }
            catch (ContentWriteException exception)
            {
                return ContentWriteErrorResult(exception);
            }

            var space = AmbientSites.GetByName("shell");

            using (AmbientSites.Enter(space))
            {
                var context = new ItemSerializationContext();

                // Per item, as in Items: stub resolution reads the item's own tree
                // under its review grant.
                var models = resolvedItems.Select(item =>
                {
                    // Each stub is built under its own item's grant. The model builder reads
                    // security, so a missing grant yields the caller-visible view.
                    using (ReviewScopeGrant(stubGrants.GetValueOrDefault(item)))
                    {
                        return BuildAuthorizedStub(operation, item, AmbientSites.Current, context);
                    }
                }).ToList();

                Response.ContentType = "application/json";
                using var writer = new Utf8JsonWriter(Response.OutputStream);
                writer.WriteStartArray();

                foreach (var model in models)
                {
                    if (model is null)
                    {
                        writer.WriteNullValue();
                    }
                    else
                    {
                        _editorItemPayloadWriter.WriteItem(writer, model);
                    }
                }

                writer.WriteEndArray();

                return new HttpStatusCodeResult(HttpStatusCode.OK);
            }
        }

        // Whether the requested version exists for the item. No requested version, or no
        // known version list, counts as present.
        private static bool HasRequestedVersion(ContentItemDescriptor item, ItemDescriptor descriptor)
        {
            // A version of 0 or below means "no specific version", so the existing-versions filter
            // keeps the item.
            if (descriptor is null || descriptor.Version <= 0)
            {
                return true;
            }

            var versions = ContractItemReads.VersionNumbersOf(item.StoreId, item.Id, item.LanguageName);

            // An unknown version list counts as present, so the filter never drops an item it
            // cannot check.
            return versions is null || versions.Contains(descriptor.Version);
        }

        // Stub record: the item model without fields, projected onto the row's own
        // display, icon, workflow and security state.
        internal static Content.Editor.EditorItemModel BuildAuthorizedStub(
            EditorContentReadOperation operation,
            Ixrovik.Content.ContentItemDescriptor item,
            SiteDescriptor site,
            ItemSerializationContext context)
        {
            var model = operation.ItemModels.Build(item, site, context, false, false);

            if (model is null)
            {
                return null;
            }

            ProjectStubRow(operation, item, model);

            return model;
        }

        // Row-shaped stub projection: name, path, parent, icons, workflow state and
        // security read at the item's own version.
        internal static void ProjectStubRow(
            EditorContentReadOperation operation,
            Ixrovik.Content.ContentItemDescriptor item,
            Content.Editor.EditorItemModel model)
        {
            if (operation == null)
            {
                throw new ArgumentNullException(nameof(operation));
            }

            if (item is null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            if (model is null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            // All security and the name are read at this exact coordinate, so versions that differ
            // in display name or rights project differently.
            var overlay = ContractBrowseTree.CoordinateAt(item.StoreId, item.Id, item.LanguageName, item.Version);
            var viewedStub = ContractBrowseTree.DescribeAt(overlay);

            if (viewedStub is not null)
            {
                model.Name = viewedStub.Name;

                if (viewedStub.Place is not null)
                {
                    model.Path = viewedStub.Place;
                }

                if (viewedStub.Parent is not null)
                {
                    model.ParentId = viewedStub.Parent.ItemId.ToString();
                }
            }

            var language = item.LanguageName;
            var presentation = ContractBrowseTree.PresentationOf(item.StoreId, item.Id, language);
            // The version is formatted with the invariant culture and the id in "D" form, so the
            // icon key does not change with server locale.
            var linkPath = item.StoreId + "/" + item.Id.ToString("D") + "/" + language + "/" + item.Version.ToString(CultureInfo.InvariantCulture);

            model.Icon = Helper.IconUrlFor(linkPath, presentation, false);
            model.LargeIcon = Helper.IconUrlFor(linkPath, presentation, true);

            var state = model.State ??= new Content.Editor.EditorItemStateModel();
            var workflow = ContractItemReads.WorkflowOf(item.StoreId, item.Id, language, item.Version);

            state.HasWorkflow = workflow is not null;
            // With no workflow the state name is null. An existing workflow without a name gives
            // an empty string, so the client can tell the two apart.
            state.WorkflowState = workflow is not null ? workflow.StateName ?? string.Empty : null;
            state.IsFinalState = workflow is not null && workflow.IsFinal;

            var canWriteItem = ContractBrowseTree.MayEdit(overlay);

            model.Security = new Content.Editor.EditorItemSecurityModel
            {
                CanWrite = canWriteItem,
                CanCreate = ContractBrowseTree.MayCreate(overlay),
                CanDelete = ContractBrowseTree.MayDelete(overlay),
                CanRename = ContractBrowseTree.MayRename(overlay)
            };

            var canWriteLanguage = ContractBrowseTree.MayWriteLocale(overlay);

            var canWriteInWorkflow = ContractBrowseTree.MayWriteInWorkflow(overlay);

            state.CanWriteItem = canWriteItem;
            state.CanWriteLanguage = canWriteLanguage;
            state.CanWriteWorkflow = canWriteInWorkflow;
            // Writability needs item, locale and workflow rights together. Any one of them being
            // false makes the item read-only in the editor.
            state.CanWrite = state.CanWriteItem && state.CanWriteLanguage && state.CanWriteWorkflow;
        }

        private void SerializeItem(
            Ixrovik.Content.ContentItemDescriptor item,
            Utf8JsonWriter writer,
            ItemSerializationContext context,
            bool includeFields,
            bool bypassItemSecurity)
        {
            var model = _editorItemModelBuilder.Build(item, AmbientSites.Current, context, includeFields, bypassItemSecurity);

            _editorItemPayloadWriter.WriteItem(writer, model);
        }

        /// <summary>
        /// Returns all the languages and versions for the given item
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> GetLanguagesAndVersions([System.Web.Http.FromBody] GetLanguagesAndVersionsRequest itemDescriptor)
        {
            // Preview users pass here without full editor authorization, so the review filter
            // below is the real gate.
            if (!IsAuthorized() && !Reviews.PreviewUserHelper.IsPreviewUserLoggedIn())
            {
                return new HttpUnauthorizedResult();
            }

            var admitted = await _reviewAccessService.FilterAuthorizedItemsDetailed(
                [itemDescriptor], null);

            if (!admitted.Any())
            {
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Access denied");
            }

            // Only the first admitted entry's grant applies. One descriptor is sent, so there is
            // at most one.
            using (ReviewScopeGrant(admitted[0]))
            {
                return WriteLanguagesAndVersions(itemDescriptor);
            }
        }

        private ActionResult WriteLanguagesAndVersions(GetLanguagesAndVersionsRequest itemDescriptor)
        {
            var item = ReadStoreContent(itemDescriptor);

            if (item is null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.NotFound);
            }

            var menu = HeaderLanguageMenu.For(item);

            Response.ContentType = "application/json";

            using (var writer = new Utf8JsonWriter(Response.OutputStream))
            {
                WriteLanguagesAndVersionsPayload(writer, item, menu, itemDescriptor);
            }

            return new HttpStatusCodeResult(HttpStatusCode.OK);
        }
    }
}
