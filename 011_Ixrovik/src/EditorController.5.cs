/*
 * Serves editor endpoints that change an item's template, stream field-action and indicator
 * results, list field types with their serializers, and report placeholder insert options with
 * thumbnails. Requests pass IsAuthorized first. Session-bound endpoints then resolve the session
 * through _sessions and reject it with SessionRevokedResult when IsValidSession fails. The
 * streaming endpoints set the status and content type, write each chunk as one JSON line through
 * SendChunkAsync, and return EmptyResult because the body is written directly. SendChunkAsync is
 * the shared write path and is serialized by _sendChunkLock. Access checks go through
 * ContractAccess, with a null answer treated as denied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.WebSockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Ixrovik.Models;
using Ixrovik.Ai;
using Ixrovik.Operations;
using Ixrovik;
using Ixrovik.Utils;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Security;
using Ixrovik.ComponentProviders;
using Ixrovik.Content.Layout;
using Ixrovik.Hosting;
using Ixrovik.Reviews;
using Ixrovik.Security;
using Ixrovik.TreeIndicators;
using Ixrovik.Users;

namespace Ixrovik
{
    public partial class EditorController : BaseController
    {
		/// <summary>
		/// Runs its checks in a fixed order: authorization, license, session, then the item's
		/// existence, before anything is written. NewTemplateId must parse as a GUID because
		/// Guid.Parse throws otherwise.
		/// </summary>
		[HttpPost]
		public async Task<ActionResult> ChangeTemplate(Guid sessionId, [System.Web.Http.FromBody] ChangeTemplateRequest changeTemplateRequest)
		{
			if (!IsAuthorized())
			{
				return new HttpUnauthorizedResult();
			}
			try
			{
				// Only UnauthorizedAccessException from the license check becomes a logged 403;
				// any other exception propagates.
				EnsureValidLicense();
			}
			catch (UnauthorizedAccessException ex)
			{
				_traceLog.Warn<EditorController>("License validation failed: " + ex.Message);
				return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
			}

			// GetOrAddSession can create the session entry, so validity is checked on whatever it
			// returns.
			var session = _sessions.GetOrAddSession(sessionId);
			if (!IsValidSession(session))
			{
				return SessionRevokedResult();
			}

			// The stored item supplies the Id placed on the operation; the request's Item is kept
			// as MainItem.
			ContentItemDescriptor item = ReadStoreContent(changeTemplateRequest.Item);
			if (item == null)
			{
				return ErrorResult(HttpStatusCode.BadRequest, "Item does not exist");
			}

			var changes = new ChangeTemplateOperation
			{
				Type = "change-template",
				MainItem = changeTemplateRequest.Item,
				ItemId = item.Id,
				NewTemplateId = Guid.Parse(changeTemplateRequest.NewTemplateId),
				Date = DateTime.UtcNow,
				Description = "Change template"
			};
			// A null return means success; any other string is sent back as the body of a 400.
			string result = await _editService.Execute(changes, session);
			if (result != null)
			{
				return ErrorResult(HttpStatusCode.BadRequest, result);
			}

			return new HttpStatusCodeResult(HttpStatusCode.OK);
		}

		/// <summary>
		/// Streams newline-separated JSON: each progress chunk from the edit service becomes one
		/// line, and the final result is written last as a line of its own. Property names are
		/// camel-cased.
		/// </summary>
		[HttpPost]
		public async Task<ActionResult> ExecuteFieldAction(Guid sessionId, [System.Web.Http.FromBody] ExecuteFieldActionRequest request)
		{
			if (!IsAuthorized())
			{
				return new HttpUnauthorizedResult();
			}
			var session = _sessions.GetOrAddSession(sessionId);
			if (!IsValidSession(session))
			{
				return SessionRevokedResult();
			}

			var serializerSettings = new JsonSerializerSettings
			{
				ContractResolver = new CamelCasePropertyNamesContractResolver()
			};

            // The status and content type are set before the first write, because flushing a chunk
            // sends the headers.
            Response.StatusCode = 200;
            Response.ContentType = "application/json";
            // Closing this writer at the end also closes Response.OutputStream, which is why
            // EmptyResult is returned afterwards.
            var streamWriter = new StreamWriter(Response.OutputStream);

			// Execute the AI action, passing the streamWriter to SendChunkAsync
			var result = await _editService.ExecuteFieldAction(
				request.Item,
				request.FieldId,
				request.PageItem,
				request.Action,
				request.SelectedText,
				request.Parameters,
				async (chunk) => await SendChunkAsync(streamWriter, JsonConvert.SerializeObject(chunk, serializerSettings)),
				session);

			// The result line is written only after ExecuteFieldAction completes, so a client can
			// take the last line as the outcome.
			await SendChunkAsync(streamWriter, JsonConvert.SerializeObject(result, serializerSettings));

            await streamWriter.FlushAsync();
			streamWriter.Close();

			return new EmptyResult();
		}

		private string GetRequestBrowserId()
		{
			return BrowserIdentityCookie.Resolve(HttpContext);
		}

		/// <summary>
		/// Answers 403 with SessionRevokedHeaderName set to "true". The null-conditionals let it
		/// run when no response or header collection is available.
		/// </summary>
		private ActionResult SessionRevokedResult()
		{
			Response?.Headers?.Set(SessionRevokedHeaderName, "true");
			return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
		}

		/// <summary>
		/// Sets the same header, then accepts the WebSocket upgrade. The socket handler closes the
		/// connection with the given reason, and the action answers 101.
		/// </summary>
		private ActionResult AcceptAndCloseSessionRevokedAsync(string reason)
		{
			Response?.Headers?.Set(SessionRevokedHeaderName, "true");
			HttpContext.AcceptWebSocketRequest(context => Websockets.CloseSessionRevokedAsync(context.WebSocket, reason));
			return new HttpStatusCodeResult(HttpStatusCode.SwitchingProtocols);
		}

		/// <summary>
		/// A session is valid when it and both user names exist, the session user is the ambient
		/// user or a matching preview reviewer, and the session is allowed for the browser. For
		/// example, a session owned by "A" and requested by "B" passes only when the session user
		/// is a limited preview user, a preview user is logged in, and the signed-in reviewer
		/// equals the session user's email or name, ignoring case.
		/// </summary>
		private bool IsValidSession(EditSession session, string browserId = null)
		{
			if (session == null || string.IsNullOrEmpty(session.User?.Name) || string.IsNullOrEmpty(AmbientUser.UserName))
			{
				return false;
			}
			if (session.User.Name != AmbientUser.UserName)
			{
				// When _reviewAccessService is null, the reviewer is null and the comparisons run
				// against null.
				string signedInReviewer = _reviewAccessService?.GetReviewerEmailFromContext();
				bool isPreviewUserSession = session.User.IsLimitedPreviewUser
					&& Ixrovik.Reviews.PreviewUserHelper.IsPreviewUserLoggedIn()
					&& (string.Equals(signedInReviewer, session.User.Email, StringComparison.OrdinalIgnoreCase)
						|| string.Equals(signedInReviewer, session.User.Name, StringComparison.OrdinalIgnoreCase));

				if (!isPreviewUserSession)
				{
					return false;
				}
			}

			// A caller that already knows the browser id can pass it; otherwise it is read from
			// the request's identity cookie.
			browserId = browserId ?? GetRequestBrowserId();
			return _sessions.IsSessionAllowedForBrowser(session, browserId);
		}

		/// <summary>
		/// The semaphore keeps concurrent chunk callbacks from interleaving their lines in the
		/// shared response stream. Each chunk gets a trailing newline and is pushed through the
		/// writer, the output stream and the response so the client receives it at once. The lock
		/// is released in finally even when the write throws.
		/// </summary>
		private async Task SendChunkAsync(StreamWriter streamWriter, string chunk)
		{
			await _sendChunkLock.WaitAsync().ConfigureAwait(false);
			try
			{
				await streamWriter.WriteAsync(chunk + "\n").ConfigureAwait(false);
				await streamWriter.FlushAsync().ConfigureAwait(false);

				// .NET/ASP.NET can buffer the Response.OutputStream, so flush it as well.
				// Swallow exceptions to avoid tripping SendChunkAsync.
				try { await Response.OutputStream.FlushAsync().ConfigureAwait(false); } catch { }

				try { Response.Flush(); } catch { }
			}
			finally
			{
				_sendChunkLock.Release();
			}
		}
		
		#region Indicators

		/// <summary>
		/// A null store is passed through to the indicator service, and null properties are left
		/// out of the JSON.
		/// </summary>
		[HttpGet]
		public ActionResult IndicatorProviders(string store = null)
		{
			if (!IsAuthorized())
			{
				return new HttpUnauthorizedResult();
			}

			var providers = _indicatorService.GetProviders(store);
			var settings = new JsonSerializerSettings
			{
				ContractResolver = new CamelCasePropertyNamesContractResolver(),
				NullValueHandling = NullValueHandling.Ignore
			};
			return Content(JsonConvert.SerializeObject(providers, settings), "application/json");
		}
		
		/// <summary>
		/// Lists every field type below the Field Types root with its serializer, grouped by the folder it sits in.
		/// </summary>
		[HttpGet]
		public ActionResult FieldTypeSerializers()
		{
			if (!IsAuthorized())
			{
				return new HttpUnauthorizedResult();
			}

			// Makes two passes over the tree. First, each immediate child of the root is a group,
			// and its field-type descendants are added in name order under that group's name. Then
			// every descendant of the root that is not a field-type row and whose name was not
			// taken is added under "Other". The final sort by group and then name is
			// case-insensitive, so "Other" is placed alphabetically among the real groups.
			try
			{
				var fieldTypeRoot = FieldTypesRoot(out var fieldTypeKey);
				// A Field Types root that cannot be resolved yields an empty list, not an error.
				if (fieldTypeRoot == null)
				{
					return JsonResult(new List<FieldTypeSerializerResponse>());
				}

				var results = new List<FieldTypeSerializerResponse>();
				var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

				foreach (var typeFolder in FieldTypeChildren(fieldTypeRoot))
				{
					foreach (var item in FieldTypeDescendants(typeFolder.Reference)
						.Where(t => IsFieldTypeRow(t, fieldTypeKey))
						.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
					{
						// Names are deduplicated case-insensitively across groups, so a field type
						// found under two groups keeps the first group in child order.
						if (!seen.Add(item.Name)) continue;
						results.Add(BuildFieldTypeSerializerResponse(item, typeFolder.Name));
					}
				}

				foreach (var item in FieldTypeDescendants(fieldTypeRoot)
					.Where(t => !IsFieldTypeRow(t, fieldTypeKey))
					.Where(t => !seen.Contains(t.Name))
					.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
				{
					results.Add(BuildFieldTypeSerializerResponse(item, "Other"));
				}

				return JsonResult(results
					.OrderBy(r => r.Group, StringComparer.OrdinalIgnoreCase)
					.ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
					.ToList());
			}
			catch (Exception ex)
			{
				// The details go only to the log; the client gets a generic 400.
				_traceLog.Error<EditorController>("[FieldTypeSerializers] " + ex.Message, ex);
				return ErrorResult(HttpStatusCode.BadRequest, "Failed to load field type serializers.");
			}
		}

		private static bool HasContentAncestor(ContentItemDescriptor item, Guid ancestorId)
		{
			if (item == null)
			{
				return false;
			}
			// Both ancestor checks look up the ancestor ids by store and item id. A null list
			// counts as not having the ancestor.
			var ancestorIds = ContractBrowseTree.AncestorIdsOf(item.StoreId, item.Id);
			return ancestorIds != null && ancestorIds.Contains(ancestorId);
		}

		private static bool HasContentAncestorAt(ContentRef item, Guid ancestorId)
		{
			if (item == null)
			{
				return false;
			}
			var ancestorIds = ContractBrowseTree.AncestorIdsOf(item.StoreId, item.ItemId);
			return ancestorIds != null && ancestorIds.Contains(ancestorId);
		}
		
		/// <summary>
		/// Returns the message for the first affected item that fails a check, or null when every
		/// item passes or the sequence is empty. Items with no store, or with no locales reported,
		/// are skipped. The action text is inserted into the message, so "undo" gives "You don't
		/// have write access to undo this operation …".
		/// </summary>
		internal static string GetCrossSessionAccessError(IEnumerable<AffectedContentItem> affectedItems, string action)
		{
			foreach (var affected in affectedItems)
			{
				if (affected.Store != null && ContractItemReads.LocalesOf(affected.Store, affected.Id) != null)
				{
					// The locale of the coordinate taken with no locale and version 0 is used for
					// both checks. The display name falls back to the braced item id.
					var trunk = ContractBrowseTree.CoordinateAt(affected.Store, affected.Id, null, 0);
					string locale = trunk?.Locale;
					string asset = ContractBrowseTree.DescribeAt(trunk)?.Name ?? ContentIdFormat.Braced(affected.Id);
					// Write access is needed on the item and on its language.
					if (!ContractAccess.MayEdit(affected.Store, affected.Id, locale, 0).GetValueOrDefault())
					{
						return $"You don't have write access to {action} this operation (affects item: {asset})";
					}
					if (!ContractBrowseTree.MayWriteLocale(trunk))
					{
						return $"You don't have language write access to {action} this operation (affects item: {asset}, language: {locale})";
					}
				}
			}
		   return null;
		}
		#endregion

		// Both overloads return false for a null item or row.
		internal static bool CanContent(ContentItemDescriptor item, ContentAccessRight right)
		{
			// Both overloads pass the row's store, id, locale and version to CanContentAt.
			return item != null && CanContentAt(item.StoreId, item.Id, item.LanguageName, item.Version, right);
		}

		internal static bool CanContent(ContractRow row, ContentAccessRight right)
		{
			return row != null && CanContentAt(row.StoreId, row.ItemId, row.Locale, row.Version, right);
		}

		/// <summary>
		/// GetValueOrDefault turns a null answer from ContractAccess into false, and any right not
		/// listed is denied. Create ignores the version, and LanguageRead uses only the store and
		/// locale.
		/// </summary>
		private static bool CanContentAt(string storeId, Guid itemId, string locale, int version, ContentAccessRight right)
		{
			switch (right)
			{
				case ContentAccessRight.Create: return ContractAccess.MayCreate(storeId, itemId, locale).GetValueOrDefault();
				case ContentAccessRight.Write: return ContractAccess.MayEdit(storeId, itemId, locale, version).GetValueOrDefault();
				// Read means readable with no subject given.
				case ContentAccessRight.Read: return ContractAccess.MayRead(storeId, itemId, locale, (ContentSubject)null).GetValueOrDefault();
				case ContentAccessRight.LanguageRead: return ContractAccess.MayReadLocale(storeId, locale).GetValueOrDefault();
				default: return false;
			}
		}

		private static IReadOnlyList<ContentStub> ChildStubsOf(ContentRef parent)
		{
			// Blocks on the asynchronous child listing through ListingBridge.Wait. A null listing
			// becomes an empty list.
			return ListingBridge.Wait(ContractPublishReads.ChildrenOfAsync(parent)) ?? (IReadOnlyList<ContentStub>)Array.Empty<ContentStub>();
		}

		private static async Task<IReadOnlyList<ContentStub>> UploadSiblingsOfAsync(ContentRef parent)
		{
			// Stores that list their children in pages yield no siblings here.
			if (parent == null || ContractBrowseTree.ListsInPages(parent.StoreId))
			{
				return Array.Empty<ContentStub>();
			}
			var siblings = await ContractPublishReads.ChildrenOfAsync(parent);
			return siblings ?? (IReadOnlyList<ContentStub>)Array.Empty<ContentStub>();
		}

		/// <summary>
		/// The Field Types root of the "core" store, or null when the store or its Field Types place cannot be resolved.
		/// </summary>
		/// <param name="fieldTypeKey">The type key of the field type definition template, or null when the store
		/// or the template is unknown.</param>
		internal static ContentRef FieldTypesRoot(out string fieldTypeKey)
		{
			// The type key is computed only when the store resolves and the template id is not
			// empty. The root also needs the store's Field Types place, so the key can be set
			// while the root is null.
			var storeId = ContractBrowseTree.StoreIdNamed(RichTextSystemProfileStore);
			var fieldTypeTemplate = Ixrovik.Content.WellKnownNativeTypes.FieldTypeDefinition;
			fieldTypeKey = storeId != null && fieldTypeTemplate != Guid.Empty ? ContractTypes.KeyOf(storeId, fieldTypeTemplate) : null;
			string place = Ixrovik.Content.StorePlaces.Of(storeId, Ixrovik.Content.StorePlace.FieldTypes);
			return storeId != null && place != null ? ContractBrowseTree.ResolvePlace(storeId, place) : null;
		}

		/// <summary>Immediate children of a group folder or field type item; empty when they cannot be read.</summary>
		internal static IReadOnlyList<ContentStub> FieldTypeChildren(ContentRef parent)
		{
			// Any exception while listing gives an empty list, so an unreadable folder is skipped
			// rather than failing FieldTypeSerializers.
			try
			{
				return ListingBridge.Wait(ContractPublishReads.ChildrenOfAsync(parent)) ?? (IReadOnlyList<ContentStub>)Array.Empty<ContentStub>();
			}
			catch (Exception)
			{
				return Array.Empty<ContentStub>();
			}
		}

		/// <summary>Whether the row is of the field type definition type.</summary>
		internal static bool IsFieldTypeRow(ContentStub row, string fieldTypeKey)
		{
			// A null row, schema or key never matches, and the comparison is ordinal. With a null
			// key no row qualifies, so FieldTypeSerializers places every descendant under "Other".
			return fieldTypeKey != null && string.Equals(row?.Schema?.TypeKey, fieldTypeKey, StringComparison.Ordinal);
		}

		/// <summary>All descendants of the root, depth first.</summary>
		internal static IEnumerable<ContentStub> FieldTypeDescendants(ContentRef root)
		{
			// Yields lazily in pre-order: each child comes before its own subtree, so root → A →
			// A1, B gives A, A1, B. Every enumeration reads the children again.
			if (root == null)
			{
				yield break;
			}
			foreach (var child in FieldTypeChildren(root))
			{
				yield return child;
				foreach (var grandchild in FieldTypeDescendants(child.Reference))
				{
					yield return grandchild;
				}
			}
		}

		private FieldTypeSerializerResponse BuildFieldTypeSerializerResponse(ContentStub fieldTypeItem, string groupName)
		{
			// The serializer is looked up by the item's name. With none found, the response
			// reports "Default raw string", a null full type and HasCustomSerializer false.
			var serializerType = _fieldSerializer.GetSerializerType(fieldTypeItem.Name);
			return new FieldTypeSerializerResponse
			{
				Group = groupName,
				Name = fieldTypeItem.Name,
				ItemId = fieldTypeItem.Reference.ItemId.ToString("D"),
				Path = fieldTypeItem.Place,
				SerializerType = serializerType?.Name ?? "Default raw string",
				SerializerFullType = serializerType?.FullName,
				HasCustomSerializer = serializerType != null
			};
		}
		
        /// <summary>
        /// Writes indicator chunks as NDJSON. A null request falls back to no item ids, null
        /// providers and database, and language "en". Because the status is set to 200 before any
        /// work, a failure is reported as a final error chunk with Type "error", not as an HTTP
        /// error status.
        /// </summary>
        [HttpPost]
		public async Task<ActionResult> Indicators([JsonModelBinder] IndicatorsRequest request)
		{
			if (!IsAuthorized())
			{
				return new HttpUnauthorizedResult();
			}

			var serializerSettings = new JsonSerializerSettings
			{
				ContractResolver = new CamelCasePropertyNamesContractResolver(),
				NullValueHandling = NullValueHandling.Ignore
			};

			Response.StatusCode = 200;
			Response.ContentType = "application/x-ndjson";
			var streamWriter = new StreamWriter(Response.OutputStream);

			try
			{
				var itemIds = request?.ItemIds ?? new List<string>();
				var providerIds = request?.Providers?.ToArray();
				var language = request?.Language ?? "en";
				var database = request?.Database;

				var items = _indicatorService.LoadItems(itemIds, language, database);
				// The context carries the request's session id and the ambient account name to the
				// indicator providers.
				var context = new IndicatorContext
				{
					SessionId = request?.SessionId,
					UserName = AmbientAccounts.DescribeAmbient()?.Name
				};

				await _indicatorService.GetIndicatorsStreamAsync(items, providerIds, language, async (chunk) =>
				{
					await SendChunkAsync(streamWriter, JsonConvert.SerializeObject(chunk, serializerSettings));
				}, context);
			}
			catch (Exception ex)
			{
				_traceLog.Error<EditorController>("Error in Indicators endpoint: " + ex.Message, ex);
				var errorChunk = new IndicatorErrorChunk { Type = "error", Message = ex.Message };
				await SendChunkAsync(streamWriter, JsonConvert.SerializeObject(errorChunk, serializerSettings));
			}

			// The writer is flushed and closed on both the success and the error path.
			await streamWriter.FlushAsync();
			streamWriter.Close();

			return new EmptyResult();
		}

        [HttpPost]
		public async Task<ActionResult> PlaceholderInsertOptions([System.Web.Http.FromBody] GetPlaceholderInsertOptionsRequest request)
		{
			if(!IsAuthorized())
			{
				return new HttpUnauthorizedResult();
			}

			// The read operation is disposed when the action returns, on every exit path below.
			await using var operation = await OpenContentReadOperationAsync();

			// A null key list ends the action with a null result before the page item is read.
			if (request.PlaceholderKeys == null)
			{
				return null;
			}

			var result = new List<Models.PlaceholderInsertOptionsDto>();

			var item = Ixrovik.Content.EditorContentReadRequests.ReadItem(operation, request.PageItem);
			if (item == null)
			{
				return new HttpStatusCodeResult(HttpStatusCode.NotFound);
			}
			var componentsProvider = operation.Components.GetProviderForPage(ContentItemReferences.ToLoadedContentItemReference(item));
			// With no components provider, the empty list is returned rather than an error.
			if (componentsProvider == null)
			{
				// The page store serves no components at all, so there is nothing a placeholder can offer.
				return JsonResult(result);
			}

			// Write access to the page is checked once. Each placeholder then combines it with its
			// own IsEditable, which counts as true when there are no settings: an editable page
			// with IsEditable false gives false, and with no settings gives true.
			bool editable = ContractAccess.MayEdit(item.StoreId, item.Id, item.LanguageName, item.Version).GetValueOrDefault();

			// Only "shared", in any case, selects Shared; any other value, null included, selects
			// Final.
			Ixrovik.ComponentProviders.LayoutMode mode = string.Equals(request.LayoutMode, "shared", StringComparison.OrdinalIgnoreCase) ? Ixrovik.ComponentProviders.LayoutMode.Shared : Ixrovik.ComponentProviders.LayoutMode.Final;

			List<string> ignoredPlaceholders = _ixrovikSettings.GetIgnoredPlaceholders();

			foreach (var placeholderKey in request.PlaceholderKeys)
			{
				// An ignored placeholder still gets an entry with its settings and reference
				// field, but with an empty insert option list.
				bool isIgnored = ignoredPlaceholders.Any(ignored => string.Equals(ignored, placeholderKey, StringComparison.OrdinalIgnoreCase));

				PlaceholderSettings phs = componentsProvider.GetPlaceholderSettings(placeholderKey);
				IList<Ixrovik.ComponentProviders.ComponentType> componentDefinitions = componentsProvider.GetInsertOptions(new GetInsertOptionsRequest(placeholderKey, mode)) ?? new List<Ixrovik.ComponentProviders.ComponentType>();

				Models.PlaceholderReferenceFieldDto referenceField = null;
				// A reference field is reported only when both ids are present, each as an
				// upper-case braced GUID.
				if (phs?.ReferenceFieldItemId is Guid referenceItemId && phs.ReferenceFieldId is Guid referenceFieldId)
				{
					referenceField = new Models.PlaceholderReferenceFieldDto
					{
						ItemId = referenceItemId.ToString("B").ToUpperInvariant(),
						FieldId = referenceFieldId.ToString("B").ToUpperInvariant(),
					};
				}

				Models.PlaceholderInsertOptionsDto dto = new Models.PlaceholderInsertOptionsDto
				{
					Key = placeholderKey,
					Editable = editable && (phs?.IsEditable ?? true),
					PlaceholderSettingsItem = DescribeEditorItem(ReadAuthorizedComponentDataSource(operation, phs?.PlaceholderSettingsItem)),
					ReferenceField = referenceField,
					IsShared = phs?.IsShared,
					Origin = OriginName(phs?.Origin),
					OriginLocale = phs?.OriginLocale,
					InsertOptions = isIgnored ? new List<Models.InsertOptionDto>() : componentDefinitions.Select(x => new Models.InsertOptionDto
					{
						Name = x.Name,
						TypeId = x.Id,
						Icon = x.Icon,
						Group = x.GroupName,
						Thumbnail = ResolveAuthorizedInsertOptionThumbnail(operation, item, x),
					}).ToList(),
				};
				result.Add(dto);
			}

			return JsonResult(result);
		}

		/// <summary>
		/// Resolves the thumbnail of an insert option: the component's own thumbnail, otherwise, for stores with a
		/// registered layout reader, the thumbnail field of the component item or of its template, read from the
		/// page's store and only where the user may read the item.
		/// </summary>
		internal static string ResolveAuthorizedInsertOptionThumbnail(EditorContentReadOperation operation, ContentItemDescriptor page, Ixrovik.ComponentProviders.ComponentType component)
		{
			// Reads an item by id from the page's store in the page's language, with version 0.
			ContentItemDescriptor Read(Guid id) => EditorContentReadRequests.ReadItem(operation, new ItemDescriptor(id, page.LanguageName, 0) { Database = page.StoreId });
			string Thumbnail(ContentItemDescriptor owner)
			{
				// Thumbnails are taken only from items in the page's own store that the user may
				// read.
				if (owner == null || !string.Equals(owner.StoreId, page.StoreId, StringComparison.Ordinal) || !EditorAccessReferences.MayRead(operation, owner))
				{
					return null;
				}
				var presentation = ContractPublishReads.PresentationOf(owner.StoreId, owner.Id, owner.LanguageName, owner.Version);
				string thumbnailField = presentation?.Thumbnail;
				if (string.IsNullOrWhiteSpace(thumbnailField))
				{
					return null;
				}
				// The thumbnail field value is mapped to a media id, and only a readable media
				// item produces a preview address.
				var mediaReference = Ixrovik.Operations.StoreMediaFields.ThumbnailMediumOf(owner.StoreId, thumbnailField);
				var mediaItem = mediaReference is Guid mediaId ? Read(mediaId) : null;
				return mediaItem != null && mediaItem.IsMediaItem
					? EditorMediaPreviewAddresses.PreviewAddressOf(operation, mediaItem.StoreId, mediaItem.Id, mediaItem.LanguageName, mediaItem.Version, new ContentMediaPreviewOptions(null, null, null, null, false, null, true, true, Ixrovik.Hosting.RequestOrigin.Current))
					: null;
			}
			// The fallbacks run in order: the component's own thumbnail, then the component item,
			// then its template.
			if (!string.IsNullOrWhiteSpace(component?.Thumbnail))
			{
				return component.Thumbnail;
			}
			if (component == null || component.Id == Guid.Empty)
			{
				return null;
			}
			// The page is checked here because both Read and Thumbnail use it. Stores without a
			// layout reader get no item-based thumbnail.
			if (page == null || operation?.FindRegistration(page.StoreId)?.GetCapability<ILayoutReader>() == null)
			{
				return null;
			}
			var componentItem = Read(component.Id);
			if (componentItem == null)
			{
				return null;
			}
			// The template is read only when the component item itself has no usable thumbnail.
			return Thumbnail(componentItem) ?? Thumbnail(Read(componentItem.TemplateId));
		}
	}
}
