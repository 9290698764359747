/*
 * Serves the editor's HTTP endpoints: creating items, creating and deleting versions one at a time
 * or in a batch, checking seat capacity, listing and disconnecting seat holders for
 * administrators, and opening realtime channels over WebSocket or Server-Sent Events. Most write
 * endpoints follow one order: authorization, license check, request validation, then one of two
 * paths. The session path fetches the session by id, rejects it if invalid, and runs the edit
 * service inside an EditSessionContextSwitcher; the sessionless path writes directly. Realtime
 * endpoints go through a gate from the service locator, which returns an error, the session and a
 * revoked flag, and ToActionResult turns the gate error into an HTTP result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.DependencyInjection;
using Ixrovik.Realtime;
using FromBodyAttribute = System.Web.Http.FromBodyAttribute;
using FromUriAttribute = System.Web.Http.FromUriAttribute;

namespace Ixrovik
{
	/// <summary>
	/// Editor controller for managing content editing sessions and operations
	/// </summary>
	public partial class EditorController : BaseController
	{
		/// <summary>
		/// Creates a child under the request's Parent from a type key, a template id or a branch
		/// id. The target is resolved before any write, the permission check is made against the
		/// resolved target, and the write goes through the edit service when a session id is given
		/// or through the store contract otherwise. Once the license check has passed, any
		/// exception becomes a 400 carrying the exception message.
		/// </summary>
		[HttpPost]
		public async Task<ActionResult> CreateItem([FromBody] CreateItemRequest createItemRequest, Guid? sessionId = null)
		{
			if (!IsAuthorized())
			{
				return new HttpUnauthorizedResult();
			}

			try
			{
				// Only UnauthorizedAccessException is caught here; it becomes a 403 with a fixed
				// message, and the detail goes only to the trace log.
				EnsureValidLicense();
			}
			catch (UnauthorizedAccessException eula)
			{
				_traceLog.Warn<EditorController>($"License validation failed: {eula.Message}");
				return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
			}

			try
			{
				// A blank or whitespace-only TypeKey becomes null, so later checks need only a
				// null test; for example "  " counts as no key.
				string typeKey = string.IsNullOrWhiteSpace(createItemRequest.TypeKey) ? null : createItemRequest.TypeKey;
				
				// At least one target is required; BranchId counts as absent when it is null or
				// Guid.Empty, the same two-part test used throughout this method.
				if (typeKey == null && createItemRequest.TemplateId == Guid.Empty && (createItemRequest.BranchId == null || createItemRequest.BranchId == Guid.Empty))
					return ErrorResult(HttpStatusCode.BadRequest, "Either TypeKey, TemplateId or BranchId must be provided");

				// The parent is read from the store first because its StoreId, Id, LanguageName
				// and Version drive resolution, the permission check and the sessionless writes.
				var parentItem = ReadStoreContent(createItemRequest.Parent);
				
				if (parentItem == null)
				{
					return ErrorResult(HttpStatusCode.BadRequest, "Parent item not found");
				}

				// Resolve and validate before any write so a failure writes nothing.
				string resolvedProviderKey = null;
				// A type key is resolved only when neither TemplateId nor BranchId was sent; an
				// explicit template or branch wins and the key is then not used further.
				if (typeKey != null && createItemRequest.TemplateId == Guid.Empty
					&& (createItemRequest.BranchId == null || createItemRequest.BranchId == Guid.Empty))
				{
					Guid typeId;
					Guid? branchId;
					string resolveError;
					// On failure the resolver's error text is returned as a 400, and nothing has
					// been written yet.
					if (!EditService.TryResolveCreateTarget(
						Operations.ContractAccess.Stores, parentItem.StoreId, typeKey,
						parentItem.Id, parentItem.LanguageName, parentItem.Version,
						out typeId, out branchId, out resolveError))
						return ErrorResult(HttpStatusCode.BadRequest, resolveError);
					// If the key resolves to a branch B, BranchId becomes B and
					// resolvedProviderKey stays null. Otherwise the key is kept as the provider
					// key and TemplateId is set to the resolved type id.
					if (branchId != null && branchId != Guid.Empty)
						createItemRequest.BranchId = branchId;
					else
					{
						// Declare the key and let the store write decide which kind it provides.
						resolvedProviderKey = typeKey;
						createItemRequest.TemplateId = typeId;
					}
				}
				// Runs when there is no provider key and no branch, but there is a template id. If
				// TypeById finds no type with that id in the parent's store but IsStoreBranchItem
				// accepts it, the id is reused as BranchId; TemplateId keeps its value.
				if (resolvedProviderKey == null && (createItemRequest.BranchId == null || createItemRequest.BranchId == Guid.Empty)
					&& createItemRequest.TemplateId != Guid.Empty
					&& Operations.ContractTypes.TypeById(parentItem.StoreId, createItemRequest.TemplateId) == null
					&& EditService.IsStoreBranchItem(Operations.ContractAccess.Stores, parentItem.StoreId, createItemRequest.TemplateId))
				{
					// An explicit TemplateId naming a store branch item creates from that branch.
					createItemRequest.BranchId = createItemRequest.TemplateId;
				}

				// The permission check follows the resolved target: MayCreateItemAs with the
				// provider key, otherwise MayCreateItem with the template id. When creating from a
				// branch it passes Guid.Empty instead of a type.
				var userMayCreate = resolvedProviderKey != null
					? Operations.ContractAccess.MayCreateItemAs(
						parentItem.StoreId, parentItem.Id, parentItem.LanguageName, resolvedProviderKey)
					: Operations.ContractAccess.MayCreateItem(
						parentItem.StoreId, parentItem.Id, parentItem.LanguageName,
						(createItemRequest.BranchId != null && createItemRequest.BranchId != Guid.Empty)
							? Guid.Empty
							: createItemRequest.TemplateId);
				// Only a value equal to true passes; anything else returns a 403 naming the
				// parent.
				if (userMayCreate != true)
				{
					return ErrorResult(HttpStatusCode.Forbidden, $"You do not have permission to create items in '{parentItem.Name}'.");
				}
				// With a session id, the session is fetched or added by id and refused through
				// SessionRevokedResult if IsValidSession fails.
				if (sessionId.HasValue)
				{
					var session = _sessions.GetOrAddSession(sessionId.Value);

					if (!IsValidSession(session, null))
					{
						return SessionRevokedResult();
					}

					// The switcher stays in place across the awaited create and the building of
					// the response, so both run with this session as context.
					using (new EditSessionContextSwitcher(session))
					{
						// Parent.Id is parsed with Guid.Parse; a value that is not a Guid throws
						// FormatException, which the outer catch turns into a 400.
						var targetDescriptor = await _editService.CreateContentItemAsync(
							Guid.Parse(createItemRequest.Parent.Id),
							createItemRequest.TemplateId,
							createItemRequest.Name,
							session,
							session.User,
							createItemRequest.Parent,
							null,
							null,
							createItemRequest.BranchId,
							null,
							null,
							typeKey: resolvedProviderKey);
						return JsonResult(DescribeEditorItem(targetDescriptor));
					}
				}
				else
				{
					// Without a session, write through the store contract.
					var createdDescriptor = createItemRequest.BranchId != null && createItemRequest.BranchId != Guid.Empty
						? ReadStoreContent(SessionlessCreateFromBranch(
							parentItem, createItemRequest.BranchId.Value, createItemRequest.Name))
						: ReadStoreContent(
							resolvedProviderKey != null
								? SessionlessCreate(parentItem, resolvedProviderKey, createItemRequest.Name)
								: SessionlessCreateFromBranch(
									parentItem, createItemRequest.TemplateId, createItemRequest.Name));
					// The sessionless write above picks one of three calls. A branch id goes to
					// SessionlessCreateFromBranch, a provider key goes to SessionlessCreate, and
					// otherwise the template id is passed to SessionlessCreateFromBranch in the
					// branch position. A null read-back throws, and the catch reports it as a 400.
					if (createdDescriptor == null)
						throw new Exception("Could not create item");
					return JsonResult(DescribeEditorItem(createdDescriptor));
				}
			}
			catch (Exception ex)
			{
				// The log uses null-conditional access so it cannot throw itself, for instance
				// when a missing body caused a NullReferenceException above.
				_traceLog.Error<EditorController>($"CreateItem failed. Parent='{createItemRequest?.Parent?.Id}', Template='{createItemRequest?.TemplateId}', Name='{createItemRequest?.Name}'.", ex);
				return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
			}
		}

		/// <summary>Sessionless creation from a branch through the store contract under the
		/// selected parent: a branch declaring the well-known Folder type creates a folder
		/// child, every other branch a regular item.</summary>
		internal static ItemDescriptor SessionlessCreateFromBranch(ContentItemDescriptor parentItem, Guid branchId, string name)
		{
			if (parentItem == null)
				throw new ArgumentNullException(nameof(parentItem));
			// BackendFor picks the contract backend for the parent's store; the trailing text
			// describes the write being made.
			var contract = EditorContractMutations.BackendFor(
				ContractBrowseTree.Stores, parentItem.StoreId, "item created from the branch");
			// ExactCoordinate maps the parent's id, language and version to a store reference. A
			// null result throws before any write, which is why the message can say nothing was
			// written.
			var parentRef = EditorContractMutations.ExactCoordinate(contract,
				parentItem.StoreId, parentItem.Id, parentItem.LanguageName, parentItem.Version)
				?? throw new ContentWriteUnavailableException(
					"The parent has no version the store " + parentItem.StoreId
					+ " can create under; nothing was written.");
			// The branch's declared kind decides the kind of the created item.
			var branch = ContractBrowseTree.Describe(parentItem.StoreId, branchId);
			// If Describe returns null for the branch, isFolder is false and the regular Create
			// path is used.
			var isFolder = branch != null && ContractTypes.IsWellKnown(
				parentItem.StoreId, branch.Type, ContentWellKnownType.Folder);
			var createdRef = isFolder
				? EditorContractMutations.CreateFromBranch(contract, parentRef, branchId, name,
					null, "item created from the branch")
				: EditorContractMutations.Create(contract, parentRef, branchId, name,
					null, "item created from the branch");
			// The returned version comes from the contract's persisted form of the created
			// reference's version, and Database comes from the created reference rather than from
			// the parent.
			return new ItemDescriptor(createdRef.ItemId, createdRef.Locale,
				contract.Editable.PersistedVersionOf(createdRef.Version))
			{ Database = createdRef.StoreId };
		}

		/// <summary>Sessionless creation through the store contract of a child by type key.</summary>
		internal static ItemDescriptor SessionlessCreate(ContentItemDescriptor parentItem, string typeKey, string name)
		{
			// A null parent throws ArgumentNullException before any backend is resolved.
			if (parentItem == null)
				throw new ArgumentNullException(nameof(parentItem));
			var contract = EditorContractMutations.BackendFor(
				ContractBrowseTree.Stores, parentItem.StoreId, "item");
			var parentRef = EditorContractMutations.ExactCoordinate(contract,
				parentItem.StoreId, parentItem.Id, parentItem.LanguageName, parentItem.Version)
				?? throw new ContentWriteUnavailableException(
					"The parent has no version the store " + parentItem.StoreId
					+ " can create under; nothing was written.");
			// CreateByKey passes the type key to the store, which decides what kind of item to
			// create; this matches the provider-key path in CreateItem.
			var createdRef = EditorContractMutations.CreateByKey(
				contract, parentRef, typeKey, name, null, "item");
			return new ItemDescriptor(createdRef.ItemId, createdRef.Locale,
				contract.Editable.PersistedVersionOf(createdRef.Version))
			{ Database = createdRef.StoreId };
		}

		/// <summary>
		/// Adds a new version of Item, optionally in the language given by Language, either through
		/// the session's edit service or through CreateVersionAsync. Exceptions from either call
		/// are not caught in this method.
		/// </summary>
		[HttpPost]
		public async Task<ActionResult> CreateVersion([FromBody] CreateVersionRequest createVersionRequest, Guid? sessionId = null)
		{
			if (!IsAuthorized())
			{
				return new HttpUnauthorizedResult();
			}

			try
			{
				EnsureValidLicense();
			}
			catch (UnauthorizedAccessException eula)
			{
				_traceLog.Warn<EditorController>($"License validation failed: {eula.Message}");
				return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
			}
			
			// Request validation comes after the license check, so an unlicensed caller gets a 403
			// even when the body is empty.
			if (createVersionRequest?.Item == null)
			{
				return ErrorResult(HttpStatusCode.BadRequest, "Item is required.");
			}
			
			// The request is logged before the write, so a failed create still records who asked
			// and for which item.
			_traceLog.Info<EditorController>(
				$"[CreateVersion] requested by user={BaseController.AmbientUser.UserName ?? "unknown"} sessionId={sessionId?.ToString() ?? "none"} " +
				$"itemId={createVersionRequest.Item.Id} lang={createVersionRequest.Item.Language} requestedVersion={createVersionRequest.Item.Version} targetLang={createVersionRequest.Language ?? "(same)"}");
			if (sessionId != null)
			{
				var session = _sessions.GetOrAddSession(sessionId.Value);

				if (!IsValidSession(session, null))
				{
					return SessionRevokedResult();
				}

				using (new EditSessionContextSwitcher(session))
				{
					var descriptor = await _editService.CreateContentVersionAsync(createVersionRequest.Item, session, null, createVersionRequest.Item, null, null, createVersionRequest.Language);
					// The descriptor is read with null-conditional access in the log;
					// DescribeEditorItem receives it unchanged.
					_traceLog.Info<EditorController>($"[CreateVersion] created version={descriptor?.Version} for itemId={createVersionRequest.Item.Id} lang={descriptor?.LanguageName} sessionId={sessionId.Value}");
					return JsonResult(DescribeEditorItem(descriptor));
				}
			}
			else
			{
				var descriptor = await _editService.CreateVersionAsync(createVersionRequest.Item, createVersionRequest.Language);
				_traceLog.Info<EditorController>($"[CreateVersion] created version={descriptor?.Version} for itemId={createVersionRequest.Item.Id} lang={descriptor?.LanguageName} sessionId=none");
				return JsonResult(DescribeEditorItem(descriptor));
			}
		}

		/// <summary>
		/// Creates one new version per entry in the item's own language. Successes are collected in
		/// Created and failures in Skipped, so a bad entry does not stop the rest. After validation
		/// and the session check, the result is always a JSON response.
		/// </summary>
		[HttpPost]
		public async Task<ActionResult> CreateVersionsBatch([FromBody] BatchCreateVersionRequest request, Guid? sessionId = null)
		{
			if (!IsAuthorized())
			{
				return new HttpUnauthorizedResult();
			}

			// A null request, a null list or an empty list is rejected before any logging or
			// session lookup.
			if (request == null || request.Items == null || request.Items.Count == 0)
			{
				return ErrorResult(HttpStatusCode.BadRequest, "Items array is required and cannot be empty.");
			}

			_traceLog.Info<EditorController>(
				$"[CreateVersionsBatch] requested by user={BaseController.AmbientUser.UserName ?? "unknown"} sessionId={sessionId?.ToString() ?? "none"} " +
				$"items={request.Items.Count}");

			var response = new BatchCreateVersionResponse
			{
				Created = new List<BatchVersionResult>(),
				Skipped = new List<BatchVersionError>()
			};

			// The session is resolved once and reused for every entry; if it is invalid, the whole
			// batch is refused before any write.
			EditSession session = null;

			if (sessionId.HasValue)
			{
				session = _sessions.GetOrAddSession(sessionId.Value);
				if (!IsValidSession(session, null))
				{
					return SessionRevokedResult();
				}
			}

			// Entries are awaited one after another, so Created and Skipped keep the request's
			// order within each list.
			foreach (var itemDescriptor in request.Items)
			{
				try
				{
					// An entry without Id or Language is skipped without calling the edit service,
					// and missing values are recorded as "unknown".
					if (string.IsNullOrEmpty(itemDescriptor.Id) || string.IsNullOrEmpty(itemDescriptor.Language))
					{
						response.Skipped.Add(new BatchVersionError
						{
							ItemId = itemDescriptor.Id ?? "unknown",
							Language = itemDescriptor.Language ?? "unknown",
							Error = "Item ID and language are required."
						});
						continue;
					}

					ContentItemDescriptor descriptor;

					if (session != null)
					{
						// The switcher wraps only this entry's call, so the session context is set
						// and released per item.
						using (new EditSessionContextSwitcher(session))
						{
							descriptor = await _editService.CreateContentVersionAsync(itemDescriptor, session, null, itemDescriptor, null, null, null);
						}
					}
					else
					{
						descriptor = await _editService.CreateVersionAsync(itemDescriptor, null);
					}

					response.Created.Add(new BatchVersionResult
					{
						ItemId = itemDescriptor.Id,
						Language = itemDescriptor.Language,
						Version = descriptor.Version
					});

					_traceLog.Info<EditorController>($"[CreateVersionsBatch] created version={descriptor.Version} itemId={itemDescriptor.Id} lang={itemDescriptor.Language} sessionId={sessionId?.ToString() ?? "none"}");
				}
				catch (Exception ex)
				{
					// The exception message becomes the entry's Error text and is logged at Info
					// level, not as an error.
					response.Skipped.Add(new BatchVersionError
					{
						ItemId = itemDescriptor.Id ?? "unknown",
						Language = itemDescriptor.Language ?? "unknown",
						Error = ex.Message
					});

					_traceLog.Info<EditorController>($"[CreateVersionsBatch] skipped itemId={itemDescriptor.Id ?? "unknown"} lang={itemDescriptor.Language ?? "unknown"} sessionId={sessionId?.ToString() ?? "none"} error={ex.Message}");
				}
			}

			return JsonResult(response);
		}

		/// <summary>
		/// Removes the version described by Item, through RemoveVersionAsync under the session or
		/// DeleteVersionAsync without one. Success returns JSON true, and exceptions propagate.
		/// </summary>
		[HttpPost]
		public async Task<ActionResult> DeleteVersion([FromBody] DeleteVersionRequest createVersionRequest, Guid? sessionId = null)
		{
			if (!IsAuthorized())
			{
				return new HttpUnauthorizedResult();
			}
			try
			{
				EnsureValidLicense();
			}
			catch (UnauthorizedAccessException eula)
			{
				_traceLog.Warn<EditorController>($"License validation failed: {eula.Message}");
				return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
			}
			
			if (createVersionRequest?.Item == null)
			{
				return ErrorResult(HttpStatusCode.BadRequest, "Item is required.");
			}
			if (sessionId != null)
			{
				var session = _sessions.GetOrAddSession(sessionId.Value);

				if (!IsValidSession(session, null))
				{
					return SessionRevokedResult();
				}

				using (new EditSessionContextSwitcher(session))
				{
					await _editService.RemoveVersionAsync(createVersionRequest.Item, session, null, createVersionRequest.Item, null, null);
				}
				return JsonResult(true);
			}
			else
			{
				await _editService.DeleteVersionAsync(createVersionRequest.Item);

				return JsonResult(true);
			}
		}

		/// <summary>
		/// The input stream is rewound to position 0 so the whole body is read even if the stream
		/// was already consumed. Disposing the StreamReader also disposes the request stream.
		/// </summary>
		private static string GetBody(HttpRequestBase request)
		{
			var stream = request.InputStream;
			stream.Position = 0;
			using (var reader = new StreamReader(stream))
			{
				return reader.ReadToEnd();
			}
		}

		[HttpGet]
		public ActionResult CheckConnectionAvailability([FromUri] Guid sessionId)
		{
			if (!IsAuthorized())
			{
				return new HttpUnauthorizedResult();
			}

			// The current count is taken before the limit check because both responses report it.
			var license = _licenseService.GetLicense();
			var currentUsers = _sessions.GetActiveLicenseUserCount(true);
			
			// Check if we can establish this connection
			if (license?.MaxConcurrentUsers.HasValue == true)
			{
				// Reconnect from a tab this user already has: never blocked.
				var selfPresence = _sessions.GetUser();
				// A user who already has an active connection skips the limit check entirely.
				var isReconnectingUser = selfPresence != null && _sessions.UserHasActiveConnection(selfPresence.Name, true);
				if (!isReconnectingUser)
				{
					var maxUsers = license.MaxConcurrentUsers.Value;

					// The limit counts as reached when the current count equals it; for example,
					// max 5 with 5 current denies, while 4 current allows.
					if (currentUsers >= maxUsers)
					{
						return JsonResult(new CheckConnectionAvailabilityResponse
						{
							Allowed = false,
							CurrentUsers = currentUsers,
							MaxUsers = maxUsers,
							Message = $"Maximum concurrent users exceeded ({currentUsers}/{maxUsers}). Please wait for another user to disconnect or upgrade your license."
						});
					}
				}
			}

			// Without a configured limit, MaxUsers is null and Allowed is true.
			return JsonResult(new CheckConnectionAvailabilityResponse
			{
				Allowed = true,
				CurrentUsers = currentUsers,
				MaxUsers = license?.MaxConcurrentUsers
			});
		}

		/// <summary>Active license seats grouped by user name (admin UI).</summary>
		[HttpGet]
		public ActionResult ActiveLicenseUsers()
		{
			if (!IsAuthorized())
			{
				return new HttpUnauthorizedResult();
			}

			if (!EnsureAdministrator())
			{
				return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
			}

			// The calling administrator's own name is passed so their rows are left out of the
			// summary.
			var excludeUserName = AmbientUser.UserName;
			var rows = _sessions.GetActiveLicenseUserSummaries(excludeUserName);
			return JsonResult(rows);
		}

		/// <summary>Notify and disconnect all editor sessions for a named user (admin).</summary>
		[HttpPost]
		public async Task<ActionResult> DisconnectLicenseUser([FromBody] DisconnectLicenseUserRequest request)
		{
			if (!IsAuthorized())
			{
				return new HttpUnauthorizedResult();
			}

			if (!EnsureAdministrator())
			{
				return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
			}

			// The name is trimmed, so " alice " targets "alice"; a name that is empty after
			// trimming is a 400.
			var targetName = request?.UserName?.Trim();
			if (string.IsNullOrEmpty(targetName))
			{
				return ErrorResult(HttpStatusCode.BadRequest, "userName is required.");
			}

			var adminName = AmbientUser.UserName;
			// The self check ignores case, so "Admin" matches "admin". It is skipped when the
			// caller has no user name.
			if (!string.IsNullOrEmpty(adminName)
				&& string.Equals(targetName, adminName, StringComparison.OrdinalIgnoreCase))
			{
				return ErrorResult(HttpStatusCode.BadRequest, "Cannot disconnect your own user; close the editor or use another session.");
			}

			var sessions = _sessions.GetConnectedLicenseSessionsForUser(targetName);
			// With no connected sessions, no notification is sent and Disconnected is 0.
			if (sessions.Count == 0)
			{
				return JsonResult(new DisconnectLicenseUserResponse { Disconnected = 0 });
			}

			_traceLog.Info<EditorController>($"[DisconnectLicenseUser] admin={AmbientUser.UserName ?? "(unknown)"}, target={targetName}, sessionCount={sessions.Count}");
			await _sessions.NotifyAndDisconnectSessionsAsync(sessions, "Disconnected by administrator", _ixrovikSettings.IsolateSessions());
			// Disconnected counts sessions, not users; one user with three tabs reports 3.
			return JsonResult(new DisconnectLicenseUserResponse { Disconnected = sessions.Count });
		}

		/// <summary>
		/// Opens the session through the gate and applies the browser identity cookie only when
		/// there is no error. The gate may report Revoked without an error, so callers check Error
		/// first and then Revoked.
		/// </summary>
		private async Task<RealtimeSessionGate> OpenRealtimeSessionAsync(Guid sessionId)
		{
			var result = await ResolveRealtimeConnectionGate().OpenAsync(sessionId, CreateRealtimeConnectionRequest());
			if (result.Error == null)
				BrowserIdentityCookie.Apply(HttpContext, result.BrowserIdentityCookie);
			return new RealtimeSessionGate
			{
				Error = ToActionResult(result.Error),
				Session = result.Session,
				Revoked = result.Revoked
			};
		}

		/// <summary>
		/// The send check is synchronous; session is assigned from the gate result even when an
		/// error is returned.
		/// </summary>
		private ActionResult ValidateRealtimeSend(Guid sessionId, out EditSession session)
		{
			var result = ResolveRealtimeConnectionGate()
				.ValidateSend(sessionId, CreateRealtimeConnectionRequest());
			if (result.Error == null)
				BrowserIdentityCookie.Apply(HttpContext, result.BrowserIdentityCookie);
			session = result.Session;
			return ToActionResult(result.Error);
		}

		/// <summary>
		/// IsAuthorized is passed without being called, so the gate decides when to evaluate it.
		/// </summary>
		private RealtimeConnectionRequest CreateRealtimeConnectionRequest()
		{
			return new RealtimeConnectionRequest
			{
				IsAuthorized = IsAuthorized,
				Csrf = CreateCsrfFacts(Request),
				BrowserIdentity = BrowserIdentityCookie.ResolveRequest(HttpContext),
			};
		}

		/// <summary>
		/// The gate is looked up from the service locator on every call; a missing registration
		/// throws InvalidOperationException.
		/// </summary>
		private static RealtimeConnectionGate ResolveRealtimeConnectionGate()
		{
			return ServiceLocator.ServiceProvider.GetService(typeof(RealtimeConnectionGate))
				as RealtimeConnectionGate
				?? throw new InvalidOperationException("RealtimeConnectionGate is not registered.");
		}

		/// <summary>
		/// A null error maps to null, meaning proceed. A revoked session maps to
		/// SessionRevokedResult, a 401 to HttpUnauthorizedResult, and any other code to a status
		/// result with the gate's description. TrySkipIisCustomErrors lets IIS send that
		/// description instead of its own error page.
		/// </summary>
		private ActionResult ToActionResult(RealtimeGateError error)
		{
			if (error == null)
				return null;
			if (error.SessionRevoked)
				return SessionRevokedResult();
			if (error.StatusCode == (int)HttpStatusCode.Unauthorized)
				return new HttpUnauthorizedResult();
			Response.TrySkipIisCustomErrors = true;
			return new HttpStatusCodeResult(error.StatusCode, error.Description);
		}
		
		/// <summary>
		/// Checks, in order, that this is a WebSocket request, that the transport is enabled, and
		/// that the gate accepts the session. A revoked session goes to
		/// AcceptAndCloseSessionRevokedAsync with the reason "session-revoked-ownership" instead of
		/// the normal handler.
		/// </summary>
		public async Task<ActionResult> Socket([FromUri] Guid sessionId)
		{
			if (!HttpContext.IsWebSocketRequest)
			{
				return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
			}
			if (!_ixrovikSettings.EnableWebSocketTransport())
			{
				return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "WebSocket transport disabled");
			}
			var gate = await OpenRealtimeSessionAsync(sessionId);
			if (gate.Error != null)
				return gate.Error;
			if (gate.Revoked)
				return AcceptAndCloseSessionRevokedAsync("session-revoked-ownership");
			// The setting is read once before accepting, and the handler lambda captures it
			// together with the gate's session; the action itself returns 101.
			var isolateSessions = _ixrovikSettings.IsolateSessions();
			HttpContext.AcceptWebSocketRequest(context => Websockets.HandleWebSocket(context.WebSocket, gate.Session, _sessions, isolateSessions));
			return new HttpStatusCodeResult(HttpStatusCode.SwitchingProtocols);
		}

		/// <summary>Server-Sent Events outbound channel.</summary>
		[HttpGet]
		public async Task<ActionResult> RealtimeStream([FromUri] Guid sessionId)
		{
			// An empty session id is rejected before the settings or the gate are consulted.
			if (sessionId == Guid.Empty)
			{
				return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "sessionId is required");
			}
			if (!_ixrovikSettings.EnableSseFallbackTransport())
			{
				Response.TrySkipIisCustomErrors = true;
				return new HttpStatusCodeResult((int)HttpStatusCode.NotFound, "SSE transport disabled");
			}
			var gate = await OpenRealtimeSessionAsync(sessionId);
			if (gate.Error != null)
				return gate.Error;

			// Response is kept in a local variable so the write callback always uses this
			// request's response object.
			var session = gate.Session;
			var response = Response;
			// The SSE response is configured before any bytes are written to the output stream.
			ConfigureSseResponse();

			// Unlike Socket, a revoked session is not turned away here; the revoked flag goes to
			// the stream runner together with the session.
			var gateResult = new RealtimeSessionGateResult
			{
				Session = session,
				Revoked = gate.Revoked,
			};
			// Each chunk is written and then flushed twice. Flush failures are ignored, so only
			// the write itself can fail the callback. ClientDisconnectedToken cancels the stream
			// when the client goes away.
			await (ServiceLocator.ServiceProvider.GetService(typeof(RealtimeSseStream)) as RealtimeSseStream
				?? throw new InvalidOperationException("RealtimeSseStream is not registered."))
				.RunAsync(
					sessionId,
					gateResult,
					async (bytes, cancellationToken) =>
					{
					await response.OutputStream.WriteAsync(bytes, 0, bytes.Length, cancellationToken);
					try
					{
						await response.OutputStream.FlushAsync(cancellationToken);
					}
					catch
					{
					}

					try
					{
						response.Flush();
					}
					catch
					{
					}
					},
					response.ClientDisconnectedToken,
					_ixrovikSettings.IsolateSessions());

			// The body has already been streamed, so an empty result is returned.
			return new EmptyResult();
		}

		/// <summary>Whether this session is revoked and whether another seat may be used (polling fallback).</summary>
		[HttpGet]
		public ActionResult RealtimeStatus([FromUri] Guid sessionId)
		{
			if (!IsAuthorized())
			{
				return new HttpUnauthorizedResult();
			}

			if (sessionId == Guid.Empty)
			{
				return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "sessionId is required");
			}

			var session = _sessions.GetSessionIfExists(sessionId);
			// An unknown session id reports Revoked as false rather than an error.
			var revoked = session != null && session.IsRevoked;

			// Available stays true when there is no limit or when the user already has a
			// connection. Otherwise it uses the same rule as CheckConnectionAvailability: current
			// count below the limit.
			var available = true;
			var license = _licenseService.GetLicense();
			if (license?.MaxConcurrentUsers.HasValue == true)
			{
				// A user already connected in another tab is not rejected for seat capacity.
				var selfPresence = _sessions.GetUser();
				var isReconnectingUser = selfPresence != null && _sessions.UserHasActiveConnection(selfPresence.Name, true);
				if (!isReconnectingUser)
				{
					var maxUsers = license.MaxConcurrentUsers.Value;
					var currentUsers = _sessions.GetActiveLicenseUserCount(true);
					available = currentUsers < maxUsers;
				}
			}

			return JsonResult(new RealtimeStatusResponse
			{
				Available = available,
				Revoked = revoked,
				TransportSupported = true
			});
		}
	}
}
