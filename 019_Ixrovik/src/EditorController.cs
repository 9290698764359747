/*
 * Handles the editor's HTTP POST actions in Sitecore MVC: resolving a page to edit and preview
 * URLs, running workflow commands, validating items, locking items and fields, running and undoing
 * edit operations, and queuing AI image jobs. Every action except Resolve first calls
 * BaseController.IsAuthorized. Actions that change content then check the license or the "ai"
 * feature, look up the caller's edit session in EditSessions and reject revoked sessions. The work
 * itself is handed to EditService, ImageGenerator, ReviewAccessService and the operation store.
 * The only state shared across requests on this side is the static field-type map built in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using System.Web.SessionState;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.ComponentProviders;
using Ixrovik.Export;
using Ixrovik.Licensing;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Reviews;
using Ixrovik.Services;
using Ixrovik.TreeIndicators;
using Ixrovik.UrlProviders;
using Ixrovik.Utils;
using Sitecore;
using Sitecore.Abstractions;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Data.Validators;
using Sitecore.DependencyInjection;
using Sitecore.SecurityModel;
using FromBodyAttribute = System.Web.Http.FromBodyAttribute;
using HttpPostAttribute = System.Web.Http.HttpPostAttribute;
using Language = Sitecore.Globalization.Language;

namespace Ixrovik
{
	[SessionState(SessionStateBehavior.Disabled)]
	public partial class EditorController : BaseController
	{
		private const string SessionRevokedHeaderName = "X-Ixrovik-Session-Revoked";
		private readonly EditService _editService;
		private readonly IDatabaseMigrationService _migrationService;
		private readonly ItemSerializer _itemSerializer;
		private readonly EditSessions _sessions;
		private readonly EditOperationSqlStore _editOperationSqlStore;
		private readonly UserBrowseHistoryStore _userBrowseHistoryStore;
		private readonly UserPreferencesStore _userPreferencesStore;
		private readonly IPageResolver _pageResolver;
		private readonly BaseTicketManager _ticketManager;
		/// <summary>
		/// Static map from each field type item's key to its ID string, shared by every controller
		/// instance. It is built once, by whichever constructor runs first while it is still null.
		/// </summary>
		private static Dictionary<string, string>? _fieldTypeIds;
		private readonly FieldSerializer _fieldSerializer;
		private readonly EditUrlService _editUrlService;
		private readonly ComponentsProviderFactory _componentsProviderFactory;
		private readonly ITraceLog _traceLog;
		private readonly IxrovikSettings _ixrovikSettings;
		private readonly ImageGenerator _imageGenerator;
		private readonly ReviewAccessService _reviewAccessService;
		private readonly IEnumerable<IItemExportFilter> _exportFilters;
		private readonly IndicatorService _indicatorService;
		/// <summary>
		/// Semaphore with a count of one, so at most one caller holds it at a time.
		/// </summary>
		private readonly SemaphoreSlim _sendChunkLock = new(1, 1);
		private readonly LicenseService _licenseService;

		public EditorController(
			EditService editService,
			ItemSerializer itemSerializer,
			EditSessions sessions,
			FieldSerializer fieldSerializer,
			EditOperationSqlStore editOperationSqlStore,
			UserBrowseHistoryStore userBrowseHistoryStore,
			UserPreferencesStore userPreferencesStore,
			IPageResolver pageResolver,
			BaseTicketManager ticketManager,
			EditUrlService editUrlService,
			ComponentsProviderFactory componentsProviderFactory,
			ITraceLog traceLog,
			IxrovikSettings ixrovikSettings,
			ImageGenerator imageGenerator,
			ReviewAccessService reviewAccessService,
			IEnumerable<IItemExportFilter> exportFilters,
			IndicatorService indicatorService,
			LicenseService licenseService)
		{
			_editOperationSqlStore = editOperationSqlStore;
			_userBrowseHistoryStore = userBrowseHistoryStore;
			_userPreferencesStore = userPreferencesStore;
			_traceLog = traceLog;
			_pageResolver = pageResolver;
			_ticketManager = ticketManager;
			_fieldSerializer = fieldSerializer;
			_editService = editService;
			_itemSerializer = itemSerializer;
			_sessions = sessions;
			_editUrlService = editUrlService;
			// Resolved through the service locator rather than injected; the "as" cast leaves the
			// field null when nothing of that type is registered.
			_migrationService = ServiceLocator.ServiceProvider.GetService(typeof(IDatabaseMigrationService)) as IDatabaseMigrationService;
			_componentsProviderFactory = componentsProviderFactory;
			_ixrovikSettings = ixrovikSettings;
			_imageGenerator = imageGenerator;
			_reviewAccessService = reviewAccessService;
			// A null filter sequence becomes an empty one, so code that enumerates the filters
			// needs no null check.
			_exportFilters = exportFilters ?? Enumerable.Empty<IItemExportFilter>();
			_indicatorService = indicatorService;
			_licenseService = licenseService;

			var db = Database.GetDatabase("core");
			if (_fieldTypeIds == null)
			{
				using (new SecurityDisabler())
				{
					// Security is disabled so the field type items are readable whatever the
					// current user's rights. Grouping by key keeps only the first item for
					// duplicate keys, which avoids ToDictionary throwing on repeated names.
					_fieldTypeIds = db.GetItem("/sitecore/system/field types")
						.Axes.GetDescendants()
						.Where(x => x.TemplateID == TemplateIDs.TemplateFieldType)
						.GroupBy(x => x.Key)
						.ToDictionary(x => x.Key, x => x.First().ID.ToString());
				}
			}
		}

		/// <summary>
		/// Performs no authorization check, unlike the other actions. Returns 404 when the request
		/// does not resolve to a page item.
		/// </summary>
		[HttpPost]
		public ActionResult Resolve(ResolvePageRequest request)
		{
			var resolvedPage = _pageResolver.ResolvePage(request);

			if (resolvedPage.PageItem == null)
			{
				return new HttpStatusCodeResult(HttpStatusCode.NotFound);
			}

			// Both URLs start as null so a failure in building them still yields a result. If only
			// the preview URL throws, the edit URL already built is kept and the preview URL stays
			// null.
			string editUrl = null;
			string previewUrl = null;
			try
			{
				editUrl = _editUrlService.BuildEditUrl(resolvedPage.PageItem, "edit", request.SiteName);
				previewUrl = _editUrlService.BuildEditUrl(resolvedPage.PageItem, "preview", request.SiteName);
			}
			catch (Exception ex)
			{
				_traceLog.Error<EditorController>("Failed to build edit URL: " + ex.Message);
			}

			return JsonResult(new ResolvePageResult
			{
				PageItem = new ItemDescriptor(resolvedPage.PageItem),
				Site = new SiteDto { Name = resolvedPage.Site.Name },
				ComponentsProviderSettings = _editService.GetComponentsProviderSettings(resolvedPage.PageItem),
				EditUrl = editUrl,
				PreviewUrl = previewUrl,
			});
		}

		/// <summary>
		/// Workflow outcomes, including thrown exceptions, come back as a 200 JSON body whose
		/// Succeeded flag carries the result. Only authorization and license failures produce error
		/// status codes.
		/// </summary>
		[HttpPost]
		public ActionResult ExecuteWorkflowCommand([FromBody] ExecuteWorkflowCommandRequest ec)
		{
			// Restrict access to authorized users
			if (!BaseController.IsAuthorized())
				return new HttpUnauthorizedResult();

			// EnsureValidLicense signals failure by throwing UnauthorizedAccessException, which is
			// turned into a 403 here.
			try
			{
				EnsureValidLicense();
			}
			catch (UnauthorizedAccessException ex)
			{
				_traceLog.Warn<EditorController>("License validation failed: " + ex.Message);
				return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
			}

			try
			{
				var workflowResult = _editService.ExecuteWorkflowCommand(ec.Item!, ec.CommandId, ec.Comment);
				// A null result from the service is reported as an unassigned workflow or a
				// missing item, not as an error status.
				return workflowResult != null
					? JsonResult(new OperationResultResponse { Succeeded = workflowResult.Succeeded, Message = workflowResult.Message })
					: JsonResult(new OperationResultResponse { Succeeded = false, Message = "Workflow execution failed: item not found or workflow not assigned." });
			}
			catch (Exception e)
			{
				// Null-conditional access keeps this log line from throwing even when the request
				// body or its item is null.
				Sitecore.Diagnostics.Log.Error($"ExecuteWorkflowCommand failed. CommandId='{ec?.CommandId}', ItemId='{ec?.Item?.Id}', Language='{ec?.Item?.Language}', Version='{ec?.Item?.Version}'.", e, this);

				return JsonResult(new OperationResultResponse { Succeeded = false, Message = e.Message });
			}
		}

		/// <summary>
		/// Descriptors the caller may not access are dropped silently rather than rejected. The
		/// response holds one entry per item that still resolves.
		/// </summary>
		[HttpPost]
		public async Task<ActionResult> Validate([FromBody] ItemDescriptor[] descriptors)
		{
			// Restrict access to authorized users
			if (!BaseController.IsAuthorized())
				return new HttpUnauthorizedResult();

			// Filter descriptors to only authorized ones
			// null session ID = search in all sessions (validation is allowed cross-session)
			var authorizedDescriptors = await _reviewAccessService.FilterAuthorizedItems(descriptors ?? [], null);
			// Helper.GetItem may yield null for descriptors that no longer resolve; those are
			// filtered out in the next step.
			var items = authorizedDescriptors.Select(Helper.GetItem).ToList();

			var tasks = items.Where(x => x != null)
				.Select(ValidateItem)
				.ToList();

			await Task.WhenAll(tasks);

			// Reading Result here does not block because WhenAll has already completed every task.
			// Output order follows the surviving items.
			return JsonResult(tasks.Select(x => x.Result).ToArray());
		}

		/// <summary>
		/// Wraps the synchronous validation of one item together with its descriptor. All the work
		/// happens in ValidateSingleItem.
		/// </summary>
		private async Task<ValidationResult> ValidateItem(Item item)
		{
			var result = new ValidationResult
			{
				Item = new ItemDescriptor(item),
				Results = ValidateSingleItem(item)
			};

			return result;
		}

		/// <summary>
		/// Builds the workflow-mode validators and then adds rule validators named by fields'
		/// Validator Bar setting. It runs every validator and returns one entry for each validator
		/// that reports invalid; an item that passes every check yields an empty list.
		/// </summary>
		private List<SingleValidationResult> ValidateSingleItem(Item item)
		{
			// Get standard validators
			var validators = ValidatorManager.BuildValidators(ValidatorsMode.Workflow, item);

			// Get the Validator Bar field ID used by the toolbar configuration
			var validatorBarFieldId = new ID("9C903E29-650D-4AF2-B9BD-526D5C14A1A5");

			// Collect custom validators from items selected in fields marked with Validator Bar
			var customValidators = new List<BaseValidator>();
			// For each field of the item, its definition item is looked up by the field's ID, and
			// its Validator Bar value is read from there.
			foreach (Field field in item.Fields)
			{
				var fieldDefinition = item.Database.GetItem(field.ID);
				if (fieldDefinition == null) continue;

				var validatorBarValue = fieldDefinition.Fields[validatorBarFieldId]?.Value;
				if (string.IsNullOrWhiteSpace(validatorBarValue)) continue;

				// Only a value that parses as an ID is used. Fields that already have a standard
				// validator are skipped, so a custom rule never duplicates one for the same field.
				if (ID.TryParse(validatorBarValue, out ID lookupSourcePathId))
				{
					// Check if there are already validators for this field
					if (validators.Any(v => v.FieldID == field.ID)) continue;

					var db = item.Database;
					var lookupSourceItem = db.GetItem(lookupSourcePathId);

					if (lookupSourceItem != null)
					{
						// If the lookup source path item is a validation rule, create a validator from it
						if (lookupSourceItem.TemplateName == "Validation Rule")
						{
							try
							{
								// A validator is built only when the referenced item's template
								// name is exactly "Validation Rule". It is then bound to the
								// current field so its results report that field.
								var validator = ValidatorManager.BuildValidator(lookupSourceItem, item);
								if (validator != null)
								{
									validator.FieldID = field.ID;
									customValidators.Add(validator);
								}
							}
							catch
							{
								// If we can't build the validator, skip it silently
							}
						}
					}
				}
			}

			// Add custom validators to the validators collection
			foreach (var customValidator in customValidators)
			{
				// Custom validators are appended only after the loop, so the duplicate check above
				// sees only the standard validators.
				validators.Add(customValidator);
			}

			var results = new List<SingleValidationResult>();
			foreach (BaseValidator validator in validators)
			{
				// Every validator runs; a validator that reports valid adds nothing to the
				// results.
				validator.Validate(new ValidatorOptions(true));
				if (!validator.IsValid)
				{
					results.Add(new SingleValidationResult
					{
						Validator = validator.Name,
						Message = ValidationMessageFormatter.Normalize(validator.Text),
						Result = validator.Result,
						FieldId = validator.FieldID?.Guid.ToString(),
						FieldName = validator.FieldID != null ? item.Database.GetItem(validator.FieldID).Name : null,
						ItemId = item.ID.Guid.ToString(),
						ItemName = item.Name,
					});
				}
			}

			return results;
		}

		/// <summary>
		/// Stops at the first descriptor the service fails to lock and returns 400. Locks already
		/// taken for earlier descriptors are not released here.
		/// </summary>
		[HttpPost]
		public ActionResult Lock([FromBody] ItemDescriptor[] descriptors)
		{
			// Restrict access to authorized users
			if (!BaseController.IsAuthorized())
				return new HttpUnauthorizedResult();

			foreach (var descriptor in descriptors)
				if (!_editService.Lock(descriptor))
					return new HttpStatusCodeResult(HttpStatusCode.BadRequest);

			return new HttpStatusCodeResult(HttpStatusCode.OK);
		}

		/// <summary>
		/// Returns 200 regardless of each unlock's outcome, since Unlock's return value is not
		/// checked.
		/// </summary>
		[HttpPost]
		public ActionResult Unlock([FromBody] ItemDescriptor[] descriptors)
		{
			// Restrict access to authorized users
			if (!BaseController.IsAuthorized())
				return new HttpUnauthorizedResult();

			foreach (var descriptor in descriptors)
				_editService.Unlock(descriptor);

			return new HttpStatusCodeResult(200);
		}

		[HttpPost]
		public ActionResult LockField([FromBody] LockFieldRequest lockFieldRequest)
		{
			// Restrict access to authorized users
			if (!BaseController.IsAuthorized())
				return new HttpUnauthorizedResult();

			// Looks up an existing session only and never creates one; an unknown session ID
			// yields 400.
			var session = _sessions.GetSessionIfExists(lockFieldRequest.SessionId);
			if (session == null)
				return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
			if (!IsValidSession(session))
				return SessionRevokedResult();

			var result = _editService.LockField(lockFieldRequest.Item, lockFieldRequest.FieldId, lockFieldRequest.SessionId);

			return JsonResult(result);
		}

		/// <summary>
		/// Same lookup as LockField, but an unknown session here yields 404.
		/// </summary>
		[HttpPost]
		public ActionResult ReleaseFieldLocks([FromBody] LockFieldRequest lockFieldRequest)
		{
			// Restrict access to authorized users
			if (!BaseController.IsAuthorized())
				return new HttpUnauthorizedResult();

			var session = _sessions.GetSessionIfExists(lockFieldRequest.SessionId);
			if (session == null)
				return new HttpStatusCodeResult(HttpStatusCode.NotFound);
			if (!IsValidSession(session))
				return SessionRevokedResult();

			// The session's own lock record is cleared before the service releases the stored
			// locks. The session list is then rebroadcast for that user, honoring the isolation
			// setting, so other editors see the field as free.
			session.FieldLock = null;
			_editService.ReleaseFieldLocks(lockFieldRequest.SessionId);
			_sessions.BroadcastSessions(session.User.Name, _ixrovikSettings.IsolateSessions());


			return JsonResult("Field lock released");
		}

		/// <summary>
		/// Lets one caller release the field lock held by another session, identified by
		/// SessionIdToUnlock.
		/// </summary>
		[HttpPost]
		public ActionResult ForceUnlockField([FromBody] ForceUnlockFieldRequest forceUnlockRequest)
		{
			// Restrict access to authorized users
			if (!BaseController.IsAuthorized())
				return new HttpUnauthorizedResult();

			// Only an existing session is looked up here; a missing target yields 404.
			var targetSession = _sessions.GetSessionIfExists(forceUnlockRequest.SessionIdToUnlock);
			if (targetSession == null)
				return new HttpStatusCodeResult(HttpStatusCode.NotFound, "Session not found");

			// Verify that the target session actually has the lock on the specified field
			if (targetSession.FieldLock == null ||
				targetSession.FieldLock.FieldId != forceUnlockRequest.FieldId ||
				targetSession.FieldLock.Item?.Id != forceUnlockRequest.Item?.Id)
			{
				// The request is rejected unless the target's lock matches both the field ID and
				// the item ID. Language and version are not compared.
				return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Session does not hold a lock on this field");
			}

			// Release the lock
			targetSession.FieldLock = null;
			// Release and broadcast follow the same order as ReleaseFieldLocks, with the broadcast
			// going to the target session's user.
			_editService.ReleaseFieldLocks(forceUnlockRequest.SessionIdToUnlock);
			_sessions.BroadcastSessions(targetSession.User.Name, _ixrovikSettings.IsolateSessions());


			return JsonResult("Field lock forcefully released");
		}

		/// <summary>
		/// GetOrAddSession creates the session when the ID is new, so the first edit from a client
		/// also registers it.
		/// </summary>
		[HttpPost]
		public async Task<ActionResult> Edit(Guid sessionId, [ModelBinder(typeof(EditOperationModelBinder))] EditOperation operation)
		{
			if (!BaseController.IsAuthorized())
				return new HttpStatusCodeResult(HttpStatusCode.Unauthorized);

			try
			{
				EnsureValidLicense();
			}
			catch (UnauthorizedAccessException ex)
			{
				_traceLog.Warn<EditorController>("License validation failed: " + ex.Message);
				return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
			}

			var session = _sessions.GetOrAddSession(sessionId);

			if (!IsValidSession(session))
				return SessionRevokedResult();

			// Handle long-running operations asynchronously
			if (operation.IsLongRunning)
			{
				// Status fields are set before Execute runs, so a long-running operation is
				// recorded and broadcast as executing from its start. Redo is disabled for it.
				operation.ExecutionStatus = "executing";
				operation.ExecutionStarted = DateTime.Now;
				operation.Progress = 0;
				operation.StatusMessage = "Starting...";
				operation.CanRedo = false;

				var error = await _editService.Execute(operation, session, false, true, broadcastToOtherSessions: true);
				if (error != null)
					return ErrorResult(HttpStatusCode.BadRequest, error);

				Ixrovik.Operations.UndoSupportHelper.PopulateUndoSupport(operation);

				// Undo is offered only once the operation is no longer executing. An operation
				// still running when Execute returns gets CanUndo false even when undo is
				// supported, and the response is 202 Accepted.
				operation.CanUndo = !operation.Undone && operation.UndoSupported && operation.ExecutionStatus != "executing";
				Response.StatusCode = 202;
				return JsonResult(operation);
			}
			else
			{
				// Short operations are not broadcast to other sessions and return 200 with the
				// finished operation.
				var error = await _editService.Execute(operation, session, false, true, broadcastToOtherSessions: false);
				if (error != null)
					return ErrorResult(HttpStatusCode.BadRequest, error);

				Ixrovik.Operations.UndoSupportHelper.PopulateUndoSupport(operation);

				operation.CanUndo = !operation.Undone && operation.UndoSupported;
				return JsonResult(operation);
			}
		}

		/// <summary>
		/// Checks run in this order: authorization, the "ai" feature, the session, then the request
		/// fields, item, field, model, image client and target folder. Each check returns its own
		/// error before anything is queued.
		/// </summary>
		[HttpPost]
		public async Task<ActionResult> StartImageJob([JsonModelBinder] StartImageJobRequest request, Guid sessionId)
		{
			if (!BaseController.IsAuthorized())
				return new HttpStatusCodeResult(HttpStatusCode.Unauthorized);

			if (!IsFeatureEnabled("ai", out string validationError))
			{
				return ErrorResult(HttpStatusCode.Forbidden, validationError);
			}

			var session = _sessions.GetOrAddSession(sessionId);
			if (!IsValidSession(session))
				return SessionRevokedResult();

			if (request == null)
				return ErrorResult(HttpStatusCode.BadRequest, "Request body is required");

			if (string.IsNullOrWhiteSpace(request.Prompt))
				return ErrorResult(HttpStatusCode.BadRequest, "Prompt is required");

			if (string.IsNullOrWhiteSpace(request.ItemId) || !ID.TryParse(request.ItemId, out ID itemId))
				return ErrorResult(HttpStatusCode.BadRequest, "Invalid itemId");

			if (string.IsNullOrWhiteSpace(request.FieldId) || !ID.TryParse(request.FieldId, out ID fieldId))
				return ErrorResult(HttpStatusCode.BadRequest, "Invalid fieldId");

			if (string.IsNullOrWhiteSpace(request.Language))
				return ErrorResult(HttpStatusCode.BadRequest, "Language is required");

			var database = Factory.GetDatabase("master");
			var lang = Language.Parse(request.Language);
			// A version of 0 or less selects the latest version; for example, a request with
			// version 3 loads version 3.
			var version = request.Version > 0 ? Sitecore.Data.Version.Parse(request.Version) : Sitecore.Data.Version.Latest;

			var item = database.GetItem(itemId, lang, version);
			if (item == null)
				return ErrorResult(HttpStatusCode.NotFound, "Item not found");

			var field = item.Fields[fieldId];
			if (field == null)
				return ErrorResult(HttpStatusCode.NotFound, "Field not found");

			// The page item falls back to the edited item when its ID is missing, does not parse,
			// or is not found in that language and version.
			Item? pageItem = null;
			if (!string.IsNullOrWhiteSpace(request.PageItemId) && ID.TryParse(request.PageItemId, out ID pageItemId))
			{
				pageItem = database.GetItem(pageItemId, lang, version);
			}

			// Contextual AI settings: prefer page context, then the opened item, then tenant root.
			pageItem ??= item;
			var settingsContextItem = pageItem ?? database.GetRootItem();

			var modelItem = _ixrovikSettings.GetDefaultImageModelItem(settingsContextItem);
			if (modelItem == null)
				return ErrorResult(HttpStatusCode.BadRequest, "AI image model not configured");

			var imageClient = ImageBaseClient.Create(modelItem, _traceLog);
			if (imageClient == null)
				return ErrorResult(HttpStatusCode.BadRequest, "Could not create image client from model configuration");

			if (string.IsNullOrWhiteSpace(request.TargetFolderId) || !ID.TryParse(request.TargetFolderId, out ID targetFolderId))
				return ErrorResult(HttpStatusCode.BadRequest, "targetFolderId is required");

			var targetFolder = database.GetItem(targetFolderId, lang);
			if (targetFolder == null)
				return ErrorResult(HttpStatusCode.BadRequest, "Target folder not found");

			// The folder's template must equal this exact template ID; a folder based on a derived
			// template is rejected.
			var mediaFolderTemplateId = ID.Parse("FE5DD826-48C6-436D-B87A-7C4210C7413B");
			if (targetFolder.TemplateID != mediaFolderTemplateId)
				return ErrorResult(HttpStatusCode.BadRequest, "Target folder must be a media folder");

			var mediaLibraryRootId = Sitecore.ItemIDs.MediaLibraryRoot;
			// The folder counts as inside the media library when it is the library root itself or
			// any of its ancestors is.
			var isUnderMediaLibrary = targetFolder.ID == mediaLibraryRootId ||
				targetFolder.Axes.GetAncestors().Any(a => a.ID == mediaLibraryRootId);
			if (!isUnderMediaLibrary)
				return ErrorResult(HttpStatusCode.BadRequest, "Target folder must be under the Media Library");

			// Supplying at least one source image switches the job from generating a new image to
			// editing existing images.
			bool isEditMode = request.SourceImages != null && request.SourceImages.Count > 0;

			// The key joins the item ID, field ID and field language. Edit mode inserts "_edit_"
			// before the language, while generation puts a single space there.
			string jobKey = isEditMode
				? field.Item.ID + "_" + field.ID + "_edit_" + field.Language
				: field.Item.ID + "_" + field.ID + " " + field.Language;

			List<byte[]> sourceImagesData = null;
			if (isEditMode)
			{
				sourceImagesData = new List<byte[]>();
				foreach (var src in request.SourceImages)
				{
					if (src == null || string.IsNullOrWhiteSpace(src.Base64)) continue;
					// Data URLs are reduced to their payload by cutting everything up to the first
					// comma; "data:image/png;base64,AAAA" becomes "AAAA".
					var b64 = src.Base64.Trim();
					var commaIdx = b64.IndexOf(',');
					if (commaIdx >= 0) b64 = b64.Substring(commaIdx + 1);
					try
					{
						sourceImagesData.Add(Convert.FromBase64String(b64));
					}
					catch
					{
						// One undecodable entry rejects the whole request, while null or blank
						// entries are simply skipped.
						return ErrorResult(HttpStatusCode.BadRequest, "Invalid base64 in SourceImages");
					}
				}
				// If every entry was skipped, no image is left to edit and the request fails.
				if (sourceImagesData.Count == 0)
					return ErrorResult(HttpStatusCode.BadRequest, "No valid SourceImages provided");
			}

			try
			{
				// Edit mode asks for a 1024x1024 result. Both calls pass the session user's name,
				// the target folder and the session.
				var enqueueTask = isEditMode
					? await _imageGenerator.EditImageIfNew(imageClient, field, pageItem, request.Prompt, sourceImagesData, null, "1024x1024", null, session.User.Name, targetFolder, session, null, request.VariantName)
					: await _imageGenerator.GenerateIfNew(imageClient, field, pageItem, request.Prompt, null, session.User.Name, targetFolder, session, null, request.VariantName);

				// A null task from the generator means a job for this field is already running.
				// This is reported as a 200 with status "already_running", not as an error.
				if (enqueueTask == null)
				{
					return JsonResult(new StartImageJobResponse
					{
						JobKey = jobKey,
						Status = "already_running",
						Message = "A job for this field is already in progress"
					});
				}

				return JsonResult(new StartImageJobResponse
				{
					JobKey = jobKey,
					Status = "queued",
					Message = "Job started"
				});
			}
			catch (Exception exception)
			{
				// Exceptions from queuing are logged, and their message is returned to the client
				// with a 500.
				_traceLog.Error<EditorController>("StartImageJob failed: " + exception.Message, exception);
				return ErrorResult(HttpStatusCode.InternalServerError, exception.Message);
			}
		}

		/// <summary>
		/// Operations are undone one by one in request order. The first failure returns its error
		/// at once, so operations already undone earlier in the same request stay undone but are
		/// missing from the response.
		/// </summary>
		[HttpPost]
		public async Task<ActionResult> Undo([FromBody] UndoRequest request, Guid sessionId)
		{
			// Restrict access to authorized users
			if (!BaseController.IsAuthorized())
				return new HttpUnauthorizedResult();

			var session = _sessions.GetOrAddSession(sessionId);
			if (!IsValidSession(session))
				return SessionRevokedResult();

			var undoneOperations = new List<EditOperation>();

			foreach (var editOperationId in request.EditOperationIds)
			{
				var editOperation = _editOperationSqlStore.GetEditOperation(editOperationId);

				if (editOperation == null)
					return ErrorResult(HttpStatusCode.NotFound, "Operation not found: " + editOperationId);

				if (editOperation.ExecutionStatus == "executing")
					return ErrorResult(HttpStatusCode.BadRequest, "Cannot undo an operation that is still executing");

				// Check undo permissions if the operation was postponed
				if (editOperation.SessionId != sessionId)
				{
					// The operation belongs to another session, so write rights on every affected
					// item are required unless the user is an administrator. Affected items
					// missing from master are skipped.
					var affectedItemIds = GetAffectedItemIds(editOperation, "undo");

					// If user is administrator, allow undo from postponed transaction
					if (!Sitecore.Context.User.IsAdministrator)
					{
						foreach (var itemId in affectedItemIds)
						{
							var item = Database.GetDatabase("master")
								.GetItem(Sitecore.Data.ID.Parse(itemId));

							if (item != null && !HasWriteAccess(item))
							{
								return ErrorResult(HttpStatusCode.Forbidden,
									$"You don't have write access to undo this operation (affects item: {item.Name})");
							}

							// Check language lock
							if (item != null && !item.Access.CanWriteLanguage())
							{
								return ErrorResult(HttpStatusCode.Forbidden,
									$"You don't have language write access to undo this operation (affects item: {item.Name}, language: {item.Language.Name})");
							}
						}
					}
				}

				// For long-running operations, undo in background
				if (editOperation.IsLongRunning)
				{
					// Long-running operations are undone through the background path and are not
					// awaited. Others are awaited through the regular undo.
					var (undoResult, undoError) = _editService.UndoInBackground(session, editOperationId, true);
					if (undoError != null)
						return ErrorResult(HttpStatusCode.BadRequest, undoError);

					undoneOperations.Add(undoResult);
				}
				else
				{
					var (undoResult, undoError) = await _editService.Undo(session, editOperationId, true);
					if (undoError != null)
						return ErrorResult(HttpStatusCode.BadRequest, undoError);

					undoneOperations.Add(undoResult);
				}
			}

			// Returns the undone operations in the order their IDs were given.
			return JsonResult(undoneOperations);
		}
	}
}
