/*
 * Serves editor requests that start AI image jobs, undo or redo recorded edit operations, and
 * report how an undo or redo would touch other people's work. Each action first checks
 * authorization and a valid edit session, then validates its input and returns an error result at
 * the first check that fails. StartImageJob resolves the item, field, image model and, for
 * folder-placed media, a target folder before handing the job to the image generator. Undo and
 * Redo handle operation ids one at a time and stop at the first refusal, so operations handled
 * earlier in the same request stay undone or redone. A refusal that needs consent to discard
 * others' later changes becomes a JSON question, and ConsentOf reads that consent from a later
 * request.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Serialization;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;
using Ixrovik.Models;
using Ixrovik.Operations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.SessionState;
using DateTime = System.DateTime;
using HttpPostAttribute = System.Web.Mvc.HttpPostAttribute;

namespace Ixrovik;

public partial class EditorController : BaseController
{

	/// <summary>
	/// Answers with a job key and a status of "queued" or "already_running". The key depends only
	/// on item, field, locale and whether this is an edit, so it is the same in both answers.
	/// </summary>
	[HttpPost]
	public async Task<ActionResult> StartImageJob([JsonModelBinder] StartImageJobRequest request, Guid sessionId)
	{
		if (!IsAuthorized()) return new HttpStatusCodeResult(HttpStatusCode.Unauthorized);

		string reason;
		// The "ai" feature must be enabled before any session or request data is looked at; the
		// reason text it reports is passed straight to the 403.
		if (!IsFeatureEnabled("ai", out reason))
			return ErrorResult(HttpStatusCode.Forbidden, reason);

		EditSession session = _sessions.GetOrAddSession(sessionId);
		if (!IsValidSession(session)) return SessionRevokedResult();

		if (request == null)
			return ErrorResult(HttpStatusCode.BadRequest, "Request body is required");
		if (string.IsNullOrWhiteSpace(request.Prompt))
			return ErrorResult(HttpStatusCode.BadRequest, "Prompt is required");
		// An id that is blank or is not a Guid gets the same 400 "Invalid itemId"; fieldId below
		// follows the same rule.
		if (string.IsNullOrWhiteSpace(request.ItemId) || !Guid.TryParse(request.ItemId, out var itemId))
			return ErrorResult(HttpStatusCode.BadRequest, "Invalid itemId");
		if (string.IsNullOrWhiteSpace(request.FieldId) || !Guid.TryParse(request.FieldId, out var fieldId))
			return ErrorResult(HttpStatusCode.BadRequest, "Invalid fieldId");
		if (string.IsNullOrWhiteSpace(request.Language))
			return ErrorResult(HttpStatusCode.BadRequest, "Language is required");
		if (string.IsNullOrWhiteSpace(request.Store))
			return ErrorResult(HttpStatusCode.BadRequest, "store is required: the content store of the item whose field receives the image");

		// An unknown store name is reported as a 404 "Item not found" rather than as a bad
		// request.
		var provider = ContractBrowseTree.StoreIdNamed(request.Store);
		if (provider == null)
			return ErrorResult(HttpStatusCode.NotFound, "Item not found");

		var language = Ixrovik.Content.LanguageNameFormat.Normalize(request.Language);
		// Zero or negative versions collapse to 0, so -3 becomes 0 while 2 stays 2.
		var version = request.Version > 0 ? request.Version : 0;

		var item = ContractBrowseTree.DescribeAt(ContractBrowseTree.CoordinateAt(provider, itemId, language, version));
		if (item == null)
			return ErrorResult(HttpStatusCode.NotFound, "Item not found");
		// The field must be declared on the resolved item itself, not merely exist somewhere.
		if (DeclaredFieldOf(item, fieldId) == null)
			return ErrorResult(HttpStatusCode.NotFound, "Field not found");

		ContentStub page = null;
		// PageItemId is optional: a blank, malformed or unresolvable page id falls back to the
		// item itself on the next line, never to an error.
		if (!string.IsNullOrWhiteSpace(request.PageItemId) && Guid.TryParse(request.PageItemId, out var pageItemId))
			page = ContractBrowseTree.DescribeAt(ContractBrowseTree.CoordinateAt(provider, pageItemId, language, version));
		page ??= item;

		var modelStore = ServiceLocator.ServiceProvider.GetRequiredService<Settings.IAiModelStore>();
		Settings.AiModelConfig imageModelConfig = null;
		if (!string.IsNullOrWhiteSpace(request.ModelId))
		{
			// An explicitly chosen model must parse, exist and be of Image kind; if it fails,
			// there is no fallback to the default model.
			if (!Guid.TryParse(request.ModelId, out var modelGuid))
				return ErrorResult(HttpStatusCode.BadRequest, "Invalid modelId");
			imageModelConfig = modelStore.Get(new Settings.SettingsId(modelGuid));
			if (imageModelConfig == null)
				return ErrorResult(HttpStatusCode.BadRequest, "Selected AI image model not found");
			if (imageModelConfig.Kind != Settings.AiModelKind.Image)
				return ErrorResult(HttpStatusCode.BadRequest, "Selected model is not an AI image model");
		}
		else
		{
			// No model selected: use the instance-level default image model.
			var defaultModelId = ServiceLocator.ServiceProvider.GetRequiredService<Settings.IRootSettingsStore>().Get().DefaultImageModelId;
			// An absent or empty default id leaves the config null, which the check below turns
			// into a 400.
			if (defaultModelId.HasValue && !defaultModelId.Value.IsEmpty)
				imageModelConfig = modelStore.Get(defaultModelId.Value);
		}

		if (imageModelConfig == null)
			return ErrorResult(HttpStatusCode.BadRequest, "AI image model not configured");

		// Create can return null for a config it cannot build a client from.
		ImageBaseClient imageClient = ImageBaseClient.Create(AiImageModel.FromConfig(imageModelConfig), _traceLog);
		if (imageClient == null)
			return ErrorResult(HttpStatusCode.BadRequest, "Could not create image client from model configuration");

		MediaFolderTarget target = null;
		// Only stores that place media in folders need a target: it must parse, exist in the
		// language, be a media folder, be a media root or sit under one, and allow the person to
		// create items.
		if (ContractAgentMedia.PlacementOf(provider) == MediaPlacement.Folder)
		{
			if (string.IsNullOrWhiteSpace(request.TargetFolderId) || !Guid.TryParse(request.TargetFolderId, out var targetFolderId))
				return ErrorResult(HttpStatusCode.BadRequest, "targetFolderId is required");
			var targetFolder = ContractBrowseTree.Describe(provider, targetFolderId, language);
			if (targetFolder == null)
				return ErrorResult(HttpStatusCode.BadRequest, "Target folder not found");
			if (!ContractTypes.IsWellKnown(provider, targetFolder.Type, ContentWellKnownType.MediaFolder))
				return ErrorResult(HttpStatusCode.BadRequest, "Target folder must be a media folder");
			// True when the folder is one of the store's media roots or has any of them as an
			// ancestor.
			var isUnderMediaLibrary = ContractBrowseTree.MediaRootIdsOf(provider)
				.Any(mediaRootId => targetFolder.Reference.ItemId == mediaRootId || HasContentAncestorAt(targetFolder.Reference, mediaRootId));
			if (!isUnderMediaLibrary)
				return ErrorResult(HttpStatusCode.BadRequest, "Target folder must be under the Media Library");
			if (!ContractBrowseTree.MayCreate(targetFolder.Reference))
				return ErrorResult(HttpStatusCode.Forbidden, "You do not have permission to save images in the selected folder. Choose a different folder.");
			target = MediaFolderTarget.From(ImageJobDescriptors.Of(targetFolder));
		}

		// Runs for every store, with or without a folder target; it is also told whether a target
		// folder id was sent at all, and a null result carries its reason in placeError.
		if (Ai.Functions.AgentMediaPlace.ForEditorJob(
			    provider, target, !string.IsNullOrWhiteSpace(request.TargetFolderId), language, out var placeError) == null)
			return ErrorResult(HttpStatusCode.BadRequest, placeError);

		var servingPerson = Ixrovik.Content.PersonReadRoute.ServingPerson();

		// Gives null for anything that is not two positive integers.
		var normalizedAspectRatio = NormalizeAspectRatio(request.AspectRatio);

		// A non-empty SourceImages list turns the job into an edit of those images instead of a
		// fresh generation.
		var isEdit = request.SourceImages != null && request.SourceImages.Count > 0;
		var jobKey = ImageGenerationQueue.GetJobKey(item.Reference.ItemId, fieldId, item.Reference.Locale, isEdit);

		var sourceDescriptor = ImageJobDescriptors.Of(item);
		var pageDescriptor = ImageJobDescriptors.Of(page);

		List<byte[]> sourceImagesBytes = null;
		if (isEdit)
		{
			sourceImagesBytes = new List<byte[]>();
			foreach (var si in request.SourceImages)
			{
				// Null or blank entries are skipped, not rejected.
				if (si == null || string.IsNullOrWhiteSpace(si.Base64))
					continue;
				var b64 = si.Base64.Trim();
				// A data URL prefix is dropped, so "data:image/png;base64,AAAA" decodes only
				// "AAAA".
				var comma = b64.IndexOf(',');
				if (comma >= 0)
					b64 = b64.Substring(comma + 1);
				try
				{
					sourceImagesBytes.Add(Convert.FromBase64String(b64));
				}
				catch
				{
					// One undecodable entry rejects the whole request, even if the others were
					// valid.
					return ErrorResult(HttpStatusCode.BadRequest, "Invalid base64 in SourceImages");
				}
			}

			// Reached when every entry was null or blank.
			if (sourceImagesBytes.Count == 0)
				return ErrorResult(HttpStatusCode.BadRequest, "No valid SourceImages provided");
		}

		try
		{
			// The edit path falls back to "1024x1024" when no valid ratio was given, while the
			// generate path passes null through. Both methods return null instead of a job when
			// one is already running for this field.
			var job = isEdit
				? await _imageGenerator.EditImageIfNew(imageClient, sourceDescriptor, fieldId, pageDescriptor, request.Prompt,
					sourceImagesBytes, target, servingPerson, null, normalizedAspectRatio ?? "1024x1024", null, session.User.Name,
					session, null, request.VariantName)
				: await _imageGenerator.GenerateIfNew(imageClient, sourceDescriptor, fieldId, pageDescriptor,
					request.Prompt, null, session.User.Name, target, servingPerson, session, null, request.VariantName,
					normalizedAspectRatio);

			if (job == null)
				return JsonResult(new StartImageJobResponse { JobKey = jobKey, Status = "already_running", Message = "A job for this field is already in progress" });

			return JsonResult(new StartImageJobResponse { JobKey = jobKey, Status = "queued", Message = "Job started" });
		}
		catch (Exception ex)
		{
			// Any failure while starting is logged and its message returned as a 500.
			_traceLog.Error<EditorController>($"StartImageJob failed: {ex.Message}", ex);
			return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
		}
	}

	/// <summary>
	/// Trims the value, splits on ':' and rebuilds it from the parsed integers: " 04:3 " gives
	/// "4:3", "16x9" gives null (one part), "0:1" and "-4:3" give null (not positive), and null
	/// gives null.
	/// </summary>
	private static string NormalizeAspectRatio(string value)
	{
		var parts = value?.Trim().Split(':');
		return parts?.Length == 2 && int.TryParse(parts[0], out var w) && int.TryParse(parts[1], out var h) && w > 0 && h > 0
			? $"{w}:{h}"
			: null;
	}

	/// <summary>
	/// Undoes the listed operations in order and returns them as a JSON list; the first refusal
	/// ends the request, while operations undone before it stay undone.
	/// </summary>
	[HttpPost]
	public async Task<ActionResult> Undo([FromBody]UndoRequest request, Guid sessionId)
	{
		if (!IsAuthorized()) return new HttpUnauthorizedResult();

		var session = _sessions.GetOrAddSession(sessionId);
		if (!IsValidSession(session)) return SessionRevokedResult();

		var undoneOperations = new List<EditOperation>();
		foreach (var operationId in request.EditOperationIds)
		{
			var operation = await Ixrovik.Content.PersonReadPrefetch.StoredAsync(_editOperationSqlStore.GetEditOperation(operationId));
			if (operation == null)
			{
				return ErrorResult(HttpStatusCode.NotFound, "Operation not found: " + operationId);
			}

			// An operation still running cannot be undone; its status is compared as the exact
			// string "executing".
			if (operation.ExecutionStatus == "executing")
			{
				return ErrorResult(HttpStatusCode.BadRequest, "Cannot undo an operation that is still executing");
			}

			// Fills in UndoSupported and UndoNotSupportedReason, which are read right after.
			UndoSupportHelper.PopulateUndoSupport(operation);
			if (!operation.UndoSupported)
			{
				// Refused before any attempt, so without this log the call would
				// fail as silently here as a completed operation always has.
				try
				{
					// A failure to log is swallowed so the refusal still returns its 400.
					_traceLog.Error<EditorController>($"[Ixrovik] Undo refused before execution for operation {operationId} ({operation.Type}): {operation.UndoNotSupportedReason}");
				}
				catch
				{
				}

				return ErrorResult(HttpStatusCode.BadRequest, operation.UndoNotSupportedReason);
			}

			// "Own" is the session the original operation ran in, not the one
			// making this request: the calling session is a new one every time
			// the editor is reopened. Treating those as external would demand a
			// per-session rights check the person cannot satisfy on any item.
			if (!EditOperationIdentity.IsOwnSessionRow(operation, session))
			{
				// Affected items are gathered for every foreign-session operation, but only a
				// non-administrator is checked against them.
				var undoAffected = await GetAffectedItemsAsync(operation, "undo");
				if (!IsAmbientAdministrator())
				{
					// A non-null message means the person lacks rights on some affected item,
					// answered with a 403.
					var undoAccessError = GetCrossSessionAccessError(undoAffected, "undo");
					if (undoAccessError != null)
					{
						return ErrorResult(HttpStatusCode.Forbidden, undoAccessError);
					}
				}
			}

			// Only a long-running operation the undo moves strictly forward to a
			// terminal state runs on a worker and is faked to complete: the redo
			// resolves its inverse by the very state the undo would unwind, so
			// faking the undo would strand the redo. Every other operation,
			// long-running or not, runs inline.
			if (operation.IsLongRunning && !EditService.RequiresDurableCompletion(operation))
			{
				// Not awaited: the call returns the operation and any error straight away and the
				// work continues on a worker.
				var (bgUndo, bgUndoError) = _editService.UndoInBackground(session, operationId);
				if (bgUndoError != null)
				{
					return ErrorResult(HttpStatusCode.BadRequest, bgUndoError);
				}

				undoneOperations.Add(bgUndo);
				continue;
			}

			// A candidate that has moved since it was read is a decision awaiting
			// the person: the operation stays as it was, the answer is a plain
			// response rather than a failure page.
			try
			{
				EditOperation undone;
				string undoneError;
				// The consent is in effect only for the inline Undo call and ends when the using
				// block disposes it.
				using (CompositionUndoConfirmation.Consent(ConsentOf(request)))
				{
					(undone, undoneError) = await _editService.Undo(session, operationId);
				}

				if (undoneError != null)
				{
					return ErrorResult(HttpStatusCode.BadRequest, undoneError);
				}

				undoneOperations.Add(undone);
			}
			catch (Content.UndoConfirmationRequiredException confirm)
			{
				// This exception is a question for the person, not a failure, so it becomes a
				// confirmation response.
				return UndoConfirmationResult(confirm, operation, sessionId);
			}
			catch (Content.ContentWriteException write)
			{
				try
				{
					_traceLog.Error<EditorController>($"[Ixrovik] Undo refused for operation {operationId} ({operation.Type}): {write.GetType().Name}: {write.Message}", write);
				}
				catch
				{
				}

				// Write refusals are logged, then turned into their own response shape instead of
				// a plain error.
				return ContentWriteErrorResult(write);
			}
		}

		return JsonResult(undoneOperations);
	}

	/// <summary>
	/// Mirrors Undo, but checks no undo support first, skips a null result instead of listing it,
	/// and logs a refused inline redo.
	/// </summary>
	[HttpPost]
	public async Task<ActionResult> Redo([FromBody]UndoRequest request, Guid sessionId)
	{
		if (!IsAuthorized()) return new HttpUnauthorizedResult();

		var session = _sessions.GetOrAddSession(sessionId);
		if (!IsValidSession(session)) return SessionRevokedResult();
		var redone = new List<EditOperation>();

		foreach (var operationId in request.EditOperationIds)
		{
			var operation = await Ixrovik.Content.PersonReadPrefetch.StoredAsync(_editOperationSqlStore.GetEditOperation(operationId));
			if (operation == null)
			{
				return ErrorResult(HttpStatusCode.NotFound, "Operation not found: " + operationId);
			}

			if (operation.ExecutionStatus == "executing")
			{
				return ErrorResult(HttpStatusCode.BadRequest, "Cannot redo an operation that is still executing");
			}

			if (!EditOperationIdentity.IsOwnSessionRow(operation, session))
			{
				var redoAffected = await GetAffectedItemsAsync(operation, "redo");
				if (!IsAmbientAdministrator())
				{
					var redoAccessError = GetCrossSessionAccessError(redoAffected, "redo");
					if (redoAccessError != null)
					{
						return ErrorResult(HttpStatusCode.Forbidden, redoAccessError);
					}
				}
			}

			if (operation.IsLongRunning && !EditService.RequiresDurableCompletion(operation))
			{
				var (redoneOp, redoError) = _editService.RedoInBackground(session, operationId);
				if (redoError != null)
				{
					return ErrorResult(HttpStatusCode.BadRequest, redoError);
				}

				// A background redo may yield no operation; only a non-null one is returned to the
				// caller.
				if (redoneOp != null)
				{
					redone.Add(redoneOp);
				}

				continue;
			}

			try
			{
				EditOperation redoneOp;
				string redoError;
				using (CompositionUndoConfirmation.Consent(ConsentOf(request)))
				{
					(redoneOp, redoError) = await _editService.Redo(session, operationId);
				}

				if (redoError != null)
				{
					try
					{
						// A logging failure is swallowed so the refusal still reaches the caller
						// as a 400.
						_traceLog.Error<EditorController>($"[Ixrovik] Redo refused for operation {operationId} ({operation.Type}): {redoError}");
					}
					catch
					{
					}

					return ErrorResult(HttpStatusCode.BadRequest, redoError);
				}

				if (redoneOp != null)
				{
					redone.Add(redoneOp);
				}
			}
			catch (Content.UndoConfirmationRequiredException confirm)
			{
				return UndoConfirmationResult(confirm, operation, sessionId);
			}
			catch (Content.ContentWriteException write)
			{
				try
				{
					_traceLog.Error<EditorController>($"[Ixrovik] Redo refused for operation {operationId} ({operation.Type}): {write.GetType().Name}: {write.Message}", write);
				}
				catch
				{
				}

				return ContentWriteErrorResult(write);
			}
		}

		return JsonResult(redone);
	}

	/// <summary>
	/// What the request said about discarding other people's later changes: the
	/// asking token, and the changes the person was shown. No discard is no
	/// consent at all.
	/// </summary>
	private static Content.DiscardConsent ConsentOf(UndoRequest request)
	{
		if (request == null || !request.DiscardOthersChanges || request.ConfirmedChanges == null)
		{
			return null;
		}

		var shown = new List<Content.DiscardedChange>();
		foreach (var change in request.ConfirmedChanges)
		{
			// A change whose kind is not recognised or whose component id is blank is dropped;
			// with two confirmed changes and one unknown kind, the consent holds one change.
			var kind = ContentWriteFailureResponse.KindOf(change?.Kind);
			if (kind.HasValue && !string.IsNullOrWhiteSpace(change.ComponentId))
			{
				shown.Add(new Content.DiscardedChange(kind.Value, change.ComponentId, change.State));
			}
		}

		// If no usable change remains, the result is null, treated the same as no consent.
		return shown.Count == 0 ? null : new Content.DiscardConsent(shown);
	}

	/// <summary>
	/// Turns a confirmation exception into a JSON answer that names the changes, who made them and
	/// the question to ask, sent with the status code the failure carries.
	/// </summary>
	private ActionResult UndoConfirmationResult(Content.UndoConfirmationRequiredException confirm, EditOperation operation, Guid sessionId)
	{
		var failure = ContentWriteFailureResponse.From(confirm);

		// Who made the later human changes: named at all the places the person
		// decides, any other editor's operation on the same item and since the
		// operation. A reader without rights on an item learns nothing; the
		// figure they are given still includes it.
		IReadOnlyList<UndoConfirmationRecord.Author> authors = Array.Empty<UndoConfirmationRecord.Author>();
		try
		{
			// Authors are only looked up when the operation's main item id parses as a Guid;
			// otherwise the question is asked with no names.
			if (Guid.TryParse(operation?.MainItem?.Id, out var mainItemId))
			{
				// Later operations by others on the changed items since the operation's cut-off
				// are read, with the calling session id and a limit of 20 passed to the store.
				authors = UndoConfirmationRecord.Authors(
					_editOperationSqlStore.GetLaterOperationsOfOthers(
						mainItemId,
						UndoConfirmationRecord.ContentItemIds(confirm.Changes),
						UndoConfirmationRecord.Since(operation, confirm.Undo),
						sessionId,
						20),
					confirm.Changes);
			}
		}
		catch (Exception naming)
		{
			// A failed lookup is logged and the confirmation still goes out with an empty author
			// list.
			try
			{
				_traceLog.Error<EditorController>($"[Ixrovik] The change record could not be read for a confirmation: {naming.Message}", naming);
			}
			catch
			{
			}
		}

		// The question text is built from the changes and the names of the authors found.
		failure.NameChangedBy(authors.Select(author => new UndoConfirmationAuthor
		{
			User = author.User,
			What = author.What,
			Date = author.Date
		}).ToList(),
			UndoConfirmationWords.Question(confirm.Changes, confirm.Change, confirm.Undo,
				authors.Select(author => author.User).ToList()));

		// The person is asked something: a rendered failure page is not that.
		Response.TrySkipIisCustomErrors = true;
		// Without TrySkipIisCustomErrors above, IIS could replace this JSON body with its own
		// error page for a non-success status.
		Response.StatusCode = failure.StatusCode;

		return JsonResult(failure);
	}

	/// <summary>
	/// Reports how many changes by others touch the items an undo or redo would affect, with a
	/// short sample of them.
	/// </summary>
	[HttpPost]
	public async Task<ActionResult> OperationImpact([FromBody]OperationImpactRequest request, Guid sessionId)
	{
		if (!IsAuthorized()) return new HttpUnauthorizedResult();

		var session = _sessions.GetOrAddSession(sessionId);
		if (!IsValidSession(session)) return SessionRevokedResult();

		// A null request is caught here as a missing operation id.
		if (string.IsNullOrEmpty(request?.OperationId))
		{
			return ErrorResult(HttpStatusCode.BadRequest, "Operation ID is required");
		}

		// Read straight from the store, without the StoredAsync step that Undo and Redo use.
		var operation = _editOperationSqlStore.GetEditOperation(request.OperationId);
		if (operation == null)
		{
			return ErrorResult(HttpStatusCode.NotFound, "Operation not found");
		}

		// The requested action, such as "undo" or "redo", is passed through as given to both
		// lookups.
		var affectedItemIds = await GetAffectedItemIdsAsync(operation, request.Action);
		var affectedSummary = await GetAffectedSummaryAsync(operation, request.Action);

		var ambient = Users.AmbientAccounts.DescribeAmbient();
		// The ambient account name, possibly null, and 5 as the sample limit are passed to the
		// store.
		var impact = _editOperationSqlStore.GetExternalOperationsImpact(operation, sessionId, ambient?.Name, affectedItemIds, 5);

		var response = new OperationImpactResponse
		{
			HasExternalChanges = impact.HasExternalChanges,
			ExternalChangesCount = impact.ExternalChangesCount,
			ExternalUsers = impact.ExternalUsers,
			AffectedSummary = affectedSummary,
			SampleOperations = impact.SampleOperations.Select(op => new OperationSummary
			{
				Id = op.Id,
				Type = op.Type,
				Title = op.Title,
				Username = op.User?.Name,
				Date = op.Date
			}).ToList()
		};

		return JsonResult(response);
	}

	/// <summary>
	/// Keeps each affected item id once, in first-seen order: items A, A, B give A, B.
	/// </summary>
	private async Task<List<Guid>> GetAffectedItemIdsAsync(EditOperation operation, string action)
	{
		var affected = await GetAffectedItemsAsync(operation, action);
		return affected.Select(item => item.Id).Distinct().ToList();
	}

}
