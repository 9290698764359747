/*
 * Serves the editor's AJAX calls for redoing stored edit operations, previewing what an undo or
 * redo will touch, deleting, moving, copying, duplicating and retemplating items, and streaming
 * field actions and tree indicators. Every public action calls IsAuthorized first. Actions that
 * change content also call EnsureValidLicense. Session-bound actions then resolve an EditSession
 * and require IsValidSession before passing work to _editService, _editOperationSqlStore or
 * _indicatorService. The two streaming actions write newline-terminated JSON straight to
 * Response.OutputStream through SendChunkAsync, whose lock keeps concurrent callbacks from
 * interleaving lines, and return EmptyResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Ixrovik.Ai;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.TreeIndicators;
using Sitecore;
using Sitecore.Data;
using Sitecore.Data.DataProviders;
using Sitecore.Data.Eventing.Remote;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Data.Serialization;
using Sitecore.Data.Serialization.ObjectModel;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Publishing;
using Sitecore.Publishing.Pipelines.Publish;
using Sitecore.SecurityModel;
using HttpGetAttribute = System.Web.Http.HttpGetAttribute;
using HttpPostAttribute = System.Web.Http.HttpPostAttribute;

namespace Ixrovik
{
  /// <summary>
  /// This controller encompasses all operations that are performed via AJAX from the Ixrovik editor.
  /// NOTE: All public methods will be exposed via http irrespective of whether they are decorated as actions and should
  /// therefore implement their own authorization logic as a measure of precaution.
  /// </summary>
  public partial class EditorController : BaseController
  {
    /// <summary>
    /// Redoes the listed operations one at a time, in request order. The first missing, executing,
    /// forbidden or failing operation returns an error at once. Any operations earlier in the list
    /// have already been redone by then, and the error response does not report them.
    /// </summary>
    [HttpPost]
    public async Task<ActionResult> Redo([FromBody] UndoRequest request, Guid sessionId)
    {
      if (!IsAuthorized())
      {
        return new HttpUnauthorizedResult();
      }

      // The session must belong to the current user and be allowed for this browser before any
      // operation is looked up.
      var session = _sessions.GetOrAddSession(sessionId);
      if (!IsValidSession(session)) return SessionRevokedResult();

      var result = new List<EditOperation>();

      foreach (string editOperationId in request.EditOperationIds)
      {
        var operation = _editOperationSqlStore.GetEditOperation(editOperationId);
        if (operation == null)
        {
          return ErrorResult(HttpStatusCode.NotFound, "Operation not found: " + editOperationId);
        }

        // Return error for non-redoable operations
        if (operation.ExecutionStatus == "executing")
        {
          return ErrorResult(HttpStatusCode.BadRequest, "Cannot redo an operation that is still executing");
        }

        // Check write authorization for redo from other session
        // Owner can always redo their own operations
        if (operation.SessionId != sessionId)
        {
          // Affected ids are computed for the redo direction. For a DeleteItemsOperation, for
          // example, this means the deleted items plus their current descendants in master.
          var affectedItemIds = GetAffectedItemIds(operation, "redo");
          // Administrators skip the per-item checks. Items that no longer resolve in master are
          // skipped, so they never block a redo.
          if (!Sitecore.Context.User.IsAdministrator)
          {
            foreach (var itemId in affectedItemIds)
            {
              var item = Sitecore.Data.Database.GetDatabase("master").GetItem(Sitecore.Data.ID.Parse(itemId));
              if (item != null && !HasWriteAccess(item))
              {
                return ErrorResult(HttpStatusCode.Forbidden, $"You don't have write access to redo this operation (affects item: {item.Name})");
              }
              if (item != null && !item.Access.CanWriteLanguage())
              {
                return ErrorResult(HttpStatusCode.Forbidden, $"You don't have language write access to redo this operation (affects item: {item.Name}, language: {item.Language.Name})");
              }
            }
          }
        }

        // Handle long-running operations in background
        if (operation.IsLongRunning)
        {
          // Long-running operations are handed to RedoInBackground and not awaited here. Any
          // operation it returns is still added so the client can track it.
          var (op, error) = _editService.RedoInBackground(session, editOperationId);
          if (error != null)
            return ErrorResult(HttpStatusCode.BadRequest, error);
          if (op != null)
            result.Add(op);
        }
        else
        {
          var (op, error) = await _editService.Redo(session, editOperationId);
          if (error != null)
            return ErrorResult(HttpStatusCode.BadRequest, error);
          if (op != null)
            result.Add(op);
        }
      }

      // Only non-null operations are included, in request order.
      return JsonResult(result);
    }

    /// <summary>
    /// Gets impact analysis for an edit operation (undo or redo)
    /// Returns information about external operations that occurred after this operation
    /// </summary>
    [HttpPost]
    public ActionResult OperationImpact([FromBody] OperationImpactRequest request, Guid sessionId)
    {
      if (!IsAuthorized())
      {
        return new HttpUnauthorizedResult();
      }

      var session = _sessions.GetOrAddSession(sessionId);
      if (!IsValidSession(session)) return SessionRevokedResult();

      // A null body or an empty OperationId is rejected. A null Action is allowed and is treated
      // as redo further down.
      if (string.IsNullOrEmpty(request?.OperationId))
      {
        return ErrorResult(HttpStatusCode.BadRequest, "Operation ID is required");
      }

      var operation = _editOperationSqlStore.GetEditOperation(request.OperationId);
      if (operation == null)
      {
        return ErrorResult(HttpStatusCode.NotFound, "Operation not found");
      }

      var affectedItemIds = GetAffectedItemIds(operation, request.Action);
      var affectedSummary = GetAffectedSummary(operation, request.Action);

      // Current user is excluded so they don't warn about their own later operations
      var externalOps = _editOperationSqlStore.GetExternalOperationsImpact(
          operation,
          sessionId,
          Sitecore.Context.User?.Name,
          affectedItemIds,
          5);

      // Sample operations are reduced to id, type, title, username and date. A sample with no user
      // gets a null Username.
      var response = new OperationImpactResponse
      {
        HasExternalChanges = externalOps.HasExternalChanges,
        ExternalChangesCount = externalOps.ExternalChangesCount,
        ExternalUsers = externalOps.ExternalUsers,
        AffectedSummary = affectedSummary,
        SampleOperations = externalOps.SampleOperations.Select(op => new OperationSummary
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
    /// Gets the item IDs affected by an undo or redo operation
    /// </summary>
    private List<Guid> GetAffectedItemIds(EditOperation operation, string action)
    {
      var result = new List<Guid>();
      // Only "undo", compared case-insensitively, counts as undo. Null or any other text counts as
      // redo. Each typed branch below matches one direction only, and the other direction falls
      // through to the main-item default. For example, undoing a DeleteItemsOperation returns just
      // the MainItem id.
      var isUndo = action?.ToLowerInvariant() == "undo";

      // CreateItemOperation
      if (operation is CreateItemOperation createOp && isUndo)
      {
        // Undoing a create affects the created item
        if (!string.IsNullOrEmpty(createOp.CreatedItemId) && Guid.TryParse(createOp.CreatedItemId, out var createdId))
        {
          // The created id is added even when the item no longer exists. Descendants are read from
          // master now, so they reflect the current tree rather than the tree at creation time.
          result.Add(createdId);

          // Also check for descendants in the datastore
          var createdItem = Sitecore.Data.Database.GetDatabase("master").GetItem(Sitecore.Data.ID.Parse(createdId));
          if (createdItem != null)
          {
            AddDescendantIds(createdItem, result);
          }
        }
        return result;
      }

      // DeleteItemsOperation
      if (operation is DeleteItemsOperation deleteOp && !isUndo)
      {
        // Redoing a delete affects the deleted items
        if (deleteOp.Items != null)
        {
          foreach (var item in deleteOp.Items)
          {
            if (Guid.TryParse(item.Id, out var itemGuid))
            {
              result.Add(itemGuid);
              // An entry whose Id parses but which no longer resolves still contributes its own
              // id, just without descendants.
              var sitecoreItem = Helper.GetItem(item);
              if (sitecoreItem != null)
              {
                AddDescendantIds(sitecoreItem, result);
              }
            }
          }
        }
        return result;
      }

      // AddComponentOperation
      if (operation is AddComponentOperation addCompOp && isUndo)
      {
        // Undoing an add component affects the new component
        if (!string.IsNullOrEmpty(addCompOp.ComponentId) && Guid.TryParse(addCompOp.ComponentId, out var compId))
        {
          result.Add(compId);
        }
        return result;
      }

      // DuplicateComponentsOperation
      if (operation is DuplicateComponentsOperation dupOp && isUndo)
      {
        if (dupOp.ComponentIds != null)
        {
          foreach (var componentId in dupOp.ComponentIds)
          {
            if (Guid.TryParse(componentId, out var compId))
              result.Add(compId);
          }
        }
        return result;
      }

      // LinkComponentOperation
      if (operation is LinkComponentOperation linkOp && isUndo)
      {
        if (!string.IsNullOrEmpty(linkOp.ComponentId) && Guid.TryParse(linkOp.ComponentId, out var linkedCompId))
        {
          result.Add(linkedCompId);
        }
        return result;
      }

      // AddVersionOperation
      if (operation is AddVersionOperation addVersionOp && isUndo)
      {
        // The ItemId is added as is, without the Guid.Empty check used in the IPromoteItemId
        // branch.
        result.Add(addVersionOp.ItemId);
        return result;
      }

      // RemoveVersionOperation
      if (operation is RemoveVersionOperation removeVersionOp && !isUndo)
      {
        result.Add(removeVersionOp.ItemId);
        return result;
      }

      // CopyItemsOperation
      if (operation is CopyItemsOperation copyOp && isUndo)
      {
        if (copyOp.CreatedItemIds != null)
        {
          foreach (var createdId in copyOp.CreatedItemIds)
          {
            result.Add(createdId);
            var createdItem = Sitecore.Data.Database.GetDatabase("master").GetItem(Sitecore.Data.ID.Parse(createdId));
            if (createdItem != null)
            {
              AddDescendantIds(createdItem, result);
            }
          }
        }
        return result;
      }

      // Default: main item
      if (operation.MainItem != null && Guid.TryParse(operation.MainItem.Id, out var mainItemGuid))
      {
        // Only a MainItem whose Id parses as a Guid is used. Otherwise the list may stay empty.
        result.Add(mainItemGuid);
      }

      // Operations exposing a typed ItemId; an empty id is skipped
      if (operation is IPromoteItemId promote && promote.ItemId != Guid.Empty)
      {
        // The Contains check stops an ItemId equal to the main item from appearing twice.
        if (!result.Contains(promote.ItemId)) result.Add(promote.ItemId);
      }

      return result;
    }

    /// <summary>
    /// Recursively adds descendant item IDs
    /// </summary>
    private void AddDescendantIds(Sitecore.Data.Items.Item item, List<Guid> itemIds)
    {
      // Walks the tree depth-first, adding each child before its own children. Recursion depth
      // equals tree depth, and ids are not deduplicated.
      foreach (Sitecore.Data.Items.Item child in item.Children)
      {
        itemIds.Add(child.ID.Guid);
        AddDescendantIds(child, itemIds);
      }
    }

    /// <summary>
    /// Gets a human-readable summary of what the undo/redo operation affects
    /// </summary>
    private string GetAffectedSummary(EditOperation operation, string action)
    {
      var isUndo = action?.ToLowerInvariant() == "undo";

      // CreateItemOperation
      if (operation is CreateItemOperation createOp && isUndo)
      {
        var itemName = createOp.Name ?? "item";
        // Count potential descendants
        if (!string.IsNullOrEmpty(createOp.CreatedItemId) && Guid.TryParse(createOp.CreatedItemId, out var createdId))
        {
          var createdItem = Sitecore.Data.Database.GetDatabase("master").GetItem(Sitecore.Data.ID.Parse(createdId));
          if (createdItem != null)
          {
            // Counts all descendants at any depth. For an item named Home with three descendants
            // the result is "This will delete 'Home' and 3 descendant(s)".
            var descendantCount = createdItem.Axes.GetDescendants().Length;
            if (descendantCount > 0)
              return $"This will delete '{itemName}' and {descendantCount} descendant(s)";
          }
        }
        return $"This will delete '{itemName}'";
      }

      // DeleteItemsOperation
      if (operation is DeleteItemsOperation deleteOp && !isUndo)
      {
        var items = deleteOp.Items ?? new List<ItemDescriptor>();
        // The count covers every entry, but names come only from entries that still resolve in
        // master. With five entries and four resolvable items named A, B, C and D, the result is
        // "This will delete 5 item(s) again (A, B, C...)".
        var count = items.Count;
        var itemNames = new List<string>();
        foreach (var item in items)
        {
          if (item == null || string.IsNullOrEmpty(item.Id))
          {
            continue;
          }

          if (!Guid.TryParse(item.Id, out var itemGuid))
          {
            continue;
          }

          var sitecoreItem = Sitecore.Data.Database.GetDatabase("master").GetItem(Sitecore.Data.ID.Parse(itemGuid));
          if (sitecoreItem != null)
            itemNames.Add(sitecoreItem.Name);
        }

        // A single resolved name produces the single-name message, even when count is larger.
        if (itemNames.Count == 1)
          return $"This will delete '{itemNames[0]}' again";
        if (itemNames.Count > 1)
        {
          var namesList = string.Join(", ", itemNames.Take(3));
          return $"This will delete {count} item(s) again ({namesList}{(itemNames.Count > 3 ? "..." : "")})";
        }
        return $"This will delete {count} item(s) again";
      }

      // CopyItemsOperation
      if (operation is CopyItemsOperation copyOp && isUndo)
      {
        var createdIds = copyOp.CreatedItemIds ?? new List<Guid>();
        var count = createdIds.Count;
        if (count == 1)
        {
          // A single copy is named only if it still exists. Otherwise the count message is used.
          var item = Sitecore.Data.Database.GetDatabase("master").GetItem(Sitecore.Data.ID.Parse(createdIds[0]));
          if (item != null)
            return $"This will delete '{item.Name}'";
        }
        return $"This will delete {count} copied item(s)";
      }

      // AddComponentOperation
      if (operation is AddComponentOperation addCompOp && isUndo)
      {
        // Falls back to ComponentId when ComponentName is null.
        return $"This will remove the component '{addCompOp.ComponentName ?? addCompOp.ComponentId}'";
      }

      // AddVersionOperation
      if (operation is AddVersionOperation && isUndo)
      {
        return "This will remove the added version";
      }

      // Every other operation type and direction gets a generic sentence.
      return isUndo
        ? "This will undo the operation"
        : "This will redo the operation";
    }

    [HttpPost]
    public ActionResult DeleteItems(ItemDescriptor[] items)
    {
      if (!IsAuthorized())
      {
        return new HttpUnauthorizedResult();
      }

      // Check license before operation
      try
      {
        // EnsureValidLicense reports failure by throwing UnauthorizedAccessException, which
        // becomes a logged 403. Any other exception propagates unchanged.
        EnsureValidLicense();
      }
      catch (UnauthorizedAccessException ex)
      {
        _traceLog.Warn<EditorController>($"License validation failed: {ex.Message}");
        return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
      }

      var impacted = _editService.DeleteItems(items, false);

      return JsonResult(impacted);
    }

    /// <summary>
    /// Checks if the specified items are referenced by other items before deletion
    /// </summary>
    /// <param name="items">Item descriptors to check</param>
    /// <returns>List of ItemReferenceInfo for items that have incoming links</returns>
    [HttpPost]
    public ActionResult CheckItemReferences(ItemDescriptor[] items)
    {
      if (!IsAuthorized())
      {
        return new HttpUnauthorizedResult();
      }

      // Unlike deletion, no license or session check comes before this call.
      var result = _editService.GetItemReferences(items);

      return JsonResult(result);
    }

    [HttpPost]
    public ActionResult MoveItems(MoveOrCopyItemsRequest moveItemsRequest)
    {
      if (!IsAuthorized())
      {
        return new HttpUnauthorizedResult();
      }

      // Check license before operation
      try
      {
        EnsureValidLicense();
      }
      catch (UnauthorizedAccessException ex)
      {
        _traceLog.Warn<EditorController>($"License validation failed: {ex.Message}");
        return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
      }

      Item targetItem = Helper.GetItem(moveItemsRequest.Target);
      if (targetItem == null)
      {
        return ErrorResult(HttpStatusCode.BadRequest, "Target item does not exist");
      }

      // Every item must resolve. One unresolved descriptor rejects the whole request before
      // anything is reordered.
      var items = moveItemsRequest.Items.Select(Helper.GetItem).ToList();
      if (items.Any(x => x == null))
      {
        return ErrorResult(HttpStatusCode.BadRequest, "Items not found");
      }
      _editService.ReorderItems(targetItem, moveItemsRequest.Index, items);

      // Success returns a bare 200 with no body.
      return new HttpStatusCodeResult(HttpStatusCode.OK);
    }

    [HttpPost]
    public async Task<ActionResult> CopyItems(Guid sessionId, [FromBody] MoveOrCopyItemsRequest moveItemsRequest)
    {
      if (!IsAuthorized())
      {
        return new HttpUnauthorizedResult();
      }

      // Check license before operation
      try
      {
        EnsureValidLicense();
      }
      catch (UnauthorizedAccessException ex)
      {
        _traceLog.Warn<EditorController>($"License validation failed: {ex.Message}");
        return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
      }

      var session = _sessions.GetOrAddSession(sessionId);
      if (!IsValidSession(session)) return SessionRevokedResult();

      Item targetItem = Helper.GetItem(moveItemsRequest.Target);
      if (targetItem == null)
      {
        return ErrorResult(HttpStatusCode.BadRequest, "Target item does not exist");
      }

      // As in MoveItems, one unresolved item rejects the whole copy before it starts.
      var items = moveItemsRequest.Items.Select(Helper.GetItem).ToList();
      if (items.Any(x => x == null))
      {
        return ErrorResult(HttpStatusCode.BadRequest, "Items not found");
      }

      try
      {
        var sourceItemIds = items.Select(x => x.ID.Guid).ToList();
        // A negative Index is passed as null, so -1 becomes null, while 0 and above pass through
        // unchanged.
        var resultItems = await _editService.CopyItemsAsync(
          sourceItemIds,
          targetItem.ID.Guid,
          moveItemsRequest.Index >= 0 ? moveItemsRequest.Index : (int?)null,
          session,
          session.User,
          mainItem: new Operations.ItemDescriptor(targetItem),
          correctItemIdMappings: null,
          parent: null,
          databaseContext: null,
          sameParentAndDatabaseOnly: true);

        var resultItemDescriptors = resultItems.Select(x => new ItemDescriptor(x));

        return JsonResult(resultItemDescriptors);
      }
      catch (Exception ex)
      {
        // Any exception from the copy becomes a 500 carrying the exception message.
        return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
      }
    }

    [HttpPost]
    public async Task<ActionResult> DuplicateItem(Guid sessionId, [FromBody] DuplicateItemsRequest duplicateItemRequest)
    {
      if (!IsAuthorized())
      {
        return new HttpUnauthorizedResult();
      }

      // Check license before operation
      try
      {
        EnsureValidLicense();
      }
      catch (UnauthorizedAccessException ex)
      {
        _traceLog.Warn<EditorController>($"License validation failed: {ex.Message}");
        return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
      }

      var session = _sessions.GetOrAddSession(sessionId);
      if (!IsValidSession(session)) return SessionRevokedResult();

      Item item = Helper.GetItem(duplicateItemRequest.Item);
      if (item == null)
      {
        return ErrorResult(HttpStatusCode.BadRequest, "Target item does not exist");
      }

      try
      {
        // The source item itself is passed as the main item descriptor for the duplicate
        // operation.
        var copy = await _editService.DuplicateItemAsync(item.ID.Guid, duplicateItemRequest.Name, session, session.User, new Operations.ItemDescriptor(item));

        return JsonResult(new Operations.ItemDescriptor(copy));
      }
      catch (Exception ex)
      {
        return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
      }
    }

    [HttpPost]
    public async Task<ActionResult> ChangeTemplate(Guid sessionId, [FromBody] ChangeTemplateRequest changeTemplateRequest)
    {
      if (!IsAuthorized())
      {
        return new HttpUnauthorizedResult();
      }

      // Check license before operation
      try
      {
        EnsureValidLicense();
      }
      catch (UnauthorizedAccessException ex)
      {
        _traceLog.Warn<EditorController>($"License validation failed: {ex.Message}");
        return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
      }

      var session = _sessions.GetOrAddSession(sessionId);
      if (!IsValidSession(session)) return SessionRevokedResult();

      Item item = Helper.GetItem(changeTemplateRequest.Item);
      if (item == null)
      {
        return ErrorResult(HttpStatusCode.BadRequest, "Item does not exist");
      }

      // Guid.Parse throws on a missing or malformed NewTemplateId, and this action does not catch
      // that. The Date is local time from DateTime.Now.
      var operation = new ChangeTemplateOperation
      {
        Type = "change-template",
        MainItem = changeTemplateRequest.Item,
        ItemId = item.ID.Guid,
        NewTemplateId = Guid.Parse(changeTemplateRequest.NewTemplateId),
        Date = DateTime.Now,
        Description = "Change template"
      };

      // Execute returns null on success or an error string, which becomes a 400.
      var error = await _editService.Execute(operation, session, false);
      if (error != null)
        return ErrorResult(HttpStatusCode.BadRequest, error);

      return new HttpStatusCodeResult(HttpStatusCode.OK);
    }

    /// <summary>
    /// Executes a UI field action, streaming chunks as they arrive,
    /// then sends the final result.
    /// </summary>
    [HttpPost]
    public async Task<ActionResult> ExecuteFieldAction(Guid sessionId, [FromBody] ExecuteFieldActionRequest request)
    {
      if (!IsAuthorized())
      {
        return new HttpUnauthorizedResult();
      }

      var session = _sessions.GetOrAddSession(sessionId);
      if (!IsValidSession(session)) return SessionRevokedResult();

      var serializerSettings = new JsonSerializerSettings
      {
        ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
      };

      // Status and content type are set before the first write, because they can no longer change
      // once output has been flushed.
      Response.StatusCode = 200;
      Response.ContentType = "application/json";
      var streamWriter = new System.IO.StreamWriter(Response.OutputStream);

      // Each chunk from the callback is written as its own JSON line as it arrives. The final
      // response is written last.
      var response = await _editService.ExecuteFieldAction(
          request.Item,
          request.FieldId,
          request.PageItem,
          request.Action,
          request.SelectedText,
          request.Parameters,
          async chunk =>
          {
            await SendChunkAsync(streamWriter, Newtonsoft.Json.JsonConvert.SerializeObject(chunk, serializerSettings));
          },
          session);

      await SendChunkAsync(streamWriter, Newtonsoft.Json.JsonConvert.SerializeObject(response, serializerSettings));
      await streamWriter.FlushAsync();
      streamWriter.Close();

      // EmptyResult keeps MVC from appending anything to the streamed body.
      return new EmptyResult();
    }

    private string GetRequestBrowserId()
    {
      return BrowserIdentityCookie.Resolve(HttpContext);
    }

    private ActionResult SessionRevokedResult()
    {
      // The header lets the client tell a revoked session apart from other 403 responses.
      Response?.Headers?.Set(SessionRevokedHeaderName, "true");
      return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
    }

    private bool IsValidSession(EditSession session, string browserId = null)
    {
      // Both user names must be non-empty and equal, so a session with no user is never valid.
      var validSessionOwner = session != null &&
        !string.IsNullOrEmpty(session.User?.Name) &&
        !string.IsNullOrEmpty(Sitecore.Context.User?.Name) &&
        session.User.Name == Sitecore.Context.User?.Name;

      if (!validSessionOwner)
        return false;

      // When no browserId is passed, the id resolved from the request's browser identity cookie is
      // used.
      browserId = browserId ?? GetRequestBrowserId();
      return _sessions.IsSessionAllowedForBrowser(session, browserId);
    }

    private async Task SendChunkAsync(System.IO.StreamWriter streamWriter, string chunk)
    {
      // The lock makes each write and flush one unit, so callbacks firing concurrently cannot
      // interleave partial lines.
      await _sendChunkLock.WaitAsync().ConfigureAwait(false);
      try
      {
        await streamWriter.WriteAsync(chunk + "\n").ConfigureAwait(false);
        await streamWriter.FlushAsync().ConfigureAwait(false);

        // Flushing the writer, then the output stream, then Response pushes each line out
        // immediately. Errors from the last two flushes are swallowed so a failed flush does not
        // end the stream.
        try { await Response.OutputStream.FlushAsync().ConfigureAwait(false); } catch { }
        try { Response.Flush(); } catch { }
      }
      finally
      {
        _sendChunkLock.Release();
      }
    }
    /// <summary>
    /// Returns the available tree indicator providers.
    /// </summary>
    [HttpGet]
    public ActionResult IndicatorProviders()
    {
      if (!IsAuthorized()) return new HttpUnauthorizedResult();

      var providers = _indicatorService.GetProviders();
      // Uses camelCase names and leaves out null properties.
      var serializerSettings = new JsonSerializerSettings
      {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        NullValueHandling = NullValueHandling.Ignore
      };

      return Content(JsonConvert.SerializeObject(providers, serializerSettings), "application/json");
    }

    /// <summary>
    /// NDJSON stream of tree-node indicators. Each chunk is sent as its own line
    /// (terminated with "\n") so the client can parse them progressively as they arrive.
    /// </summary>
    [HttpPost]
    public async Task<ActionResult> Indicators([JsonModelBinder] IndicatorsRequest request)
    {
      if (!IsAuthorized()) return new HttpUnauthorizedResult();

      var serializerSettings = new JsonSerializerSettings
      {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        NullValueHandling = NullValueHandling.Ignore
      };

      Response.StatusCode = 200;
      Response.ContentType = "application/x-ndjson";
      var streamWriter = new System.IO.StreamWriter(Response.OutputStream);

      try
      {
        // A missing body gives an empty id list, null providers and language "en".
        var itemIdList = request?.ItemIds ?? new System.Collections.Generic.List<string>();
        var providerIds = request?.Providers?.ToArray();
        var language = request?.Language ?? "en";

        // A language name that fails to parse throws inside the try, so it is reported as an error
        // chunk.
        var lang = Language.Parse(language);
        var items = _indicatorService.LoadItems(itemIdList, language);

        var context = new IndicatorContext
        {
          SessionId = request?.SessionId,
          UserName = Sitecore.Context.User?.Name
        };

        await _indicatorService.GetIndicatorsStreamAsync(items, providerIds, lang, async (chunk) =>
        {
          await SendChunkAsync(streamWriter, Newtonsoft.Json.JsonConvert.SerializeObject(chunk, serializerSettings));
        }, context);
      }
      catch (Exception ex)
      {
        _traceLog.Error<EditorController>($"Error in Indicators endpoint: {ex.Message}", ex);
        // Earlier chunks may already have gone out with status 200, so failures are reported in
        // the stream as a last line of type "error".
        await SendChunkAsync(streamWriter, Newtonsoft.Json.JsonConvert.SerializeObject(new IndicatorErrorChunk { Type = "error", Message = ex.Message }, serializerSettings));
      }

      await streamWriter.FlushAsync();
      streamWriter.Close();

      return new EmptyResult();
    }

  }
}
