/*
 * Turns selected goal issues into new tasks, one task per bundle, and links each issue to the task
 * made from its bundle. CreateAsync first checks the request's shape and authorizes the actor on
 * the goal. It then opens one transaction that locks the goal. Inside it, a repeated operation key
 * replays the stored response; otherwise every selection is checked again against the current
 * issue rows before tasks, links, issue updates and history are written. A hash of the request
 * content is stored with the serialized response, so a retry with the same key gets back the same
 * tasks. Dry runs stop after the checks and write nothing; only non-dry runs broadcast after the
 * transaction.
 */
namespace Ixrovik.Tasks;

using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json;
using Ixrovik.Ai;
using Models;

public sealed class IssueTaskService
{
    readonly IssueService _issues;
    readonly TaskStore _tasks;
    public IssueTaskService(IssueService issues, TaskStore tasks) { _issues=issues; _tasks=tasks; }

    public async Task<CreateIssueTasksResponse> CreateAsync(CreateIssueTasksRequest request, GoalActorContext actor)
    {
        // Allows 1 to 200 bundles; a null request or null bundle list fails here too.
        if (request?.Bundles == null || request.Bundles.Count == 0 || request.Bundles.Count > 200) throw new ArgumentException("Supply 1–200 task bundles");
        // Dry runs persist nothing, so only real runs need a key to make retries idempotent.
        if (!request.DryRun && request.OperationKey == Guid.Empty) throw new ArgumentException("An operationKey is required for retry-safe task creation");
        IssueService.CheckBody(request);
        // Priority is matched case-sensitively, so "high" is rejected while "High" passes; titles
        // may be up to 255 characters and descriptions up to 32000.
        foreach (var b in request.Bundles){ if(b==null||string.IsNullOrWhiteSpace(b.Title)||b.Title.Length>255||(b.Description?.Length??0)>32000||b.Issues==null||b.Issues.Count==0) throw new ArgumentException("Each bundle needs a title and selected issues"); if(!new[]{"Low","Medium","High","Critical"}.Contains(b.Priority)) throw new ArgumentException("Unknown task priority"); }
        var selected=request.Bundles.SelectMany(b=>b.Issues).ToList();
        // Distinctness is checked across all bundles, not within one: with three selections naming
        // only two issue ids, the distinct count of 2 differs from 3 and the request fails.
        if(selected.Count>500||selected.Any(s=>s==null)||selected.Select(s=>s.IssueId).Distinct().Count()!=selected.Count) throw new ArgumentException("Select at most 500 distinct issues");
        // A definition that reports an issue configuration error blocks creation, and its message
        // is passed back to the caller.
        var goal=await _issues.AuthorizeAsync(request.GoalId,actor,true).ConfigureAwait(false);var definition=await _issues.DefinitionAsync(goal).ConfigureAwait(false);if(definition?.IssueConfigurationError!=null)throw new ArgumentException(definition.IssueConfigurationError);
        // Only goals created from a template need issue actions explicitly enabled; goals without
        // a template skip this check.
        if(goal.SourceGoalTemplateId!=null&&!(definition?.IssueActions?.Enabled==true))throw new ArgumentException("Issue actions are not enabled");
        // The hash covers only goal, batch and bundles, not DryRun or OperationKey, so the same
        // key reused with different bundles is caught as a conflict below.
        var hash=IssueLifecycle.Hash("content-v1",IssueStore.Json(IssueTaskOperationContent.Of(request)));
        var response=await _issues.Store.TransactionAsync(async (db,tx)=>{
            // Locking the goal first makes concurrent requests for the same goal run the replay
            // lookup and the version checks one after another.
            await IssueStore.LockGoalAsync(db,tx,goal.GoalId);
            // A key already recorded with the same hash returns the stored response and creates no
            // new tasks.
            if(!request.DryRun)using(var cmd=IssueStore.Command(db,tx,"SELECT RequestHash,ResponseJson FROM [Ixrovik.Tasks.GoalIssueTaskOperations] WHERE GoalId=@goal AND OperationKey=@key",new object[]{"@goal",goal.GoalId,"@key",request.OperationKey})) using(var r=await cmd.ExecuteReaderAsync()) if(await r.ReadAsync()){if(r.GetString(0)!=hash)throw new IssueConflictException("OperationConflict","Operation key was already used with different bundles");
                    var replay=JsonConvert.DeserializeObject<CreateIssueTasksResponse>(r.GetString(1));
                    // Only stored responses with CoordinateVersion 1 are replayed; any other
                    // stored response is rejected as a conflict.
                    if (replay?.CoordinateVersion != 1) throw new IssueConflictException("LegacyOperation", "Legacy operation response cannot be replayed as qualified content");
                    return replay;
                }
            // Links are loaded so that the active-link test below sees tasks already tied to each
            // issue.
            var rows=await IssueStore.ReadGoalAsync(db,tx,goal.GoalId);await IssueStore.ReadLinksAsync(db,tx,rows);
            foreach(var selection in selected){if(rows.FirstOrDefault(i=>i.IssueId==selection.IssueId)is not{} c)throw new ArgumentException("Every selected issue must belong to the requested goal");
                _issues.AuthorizeIssueContent(c,actor);
                // A selection passes only when the client's version equals the current one, the
                // issue is still unresolved and it has no active task link; otherwise the conflict
                // carries the current issue so the client can refresh.
                if(c.Version==selection.Version&&IssueLifecycle.Unresolved(c.Disposition)&&!c.TaskLinks.Any(l=>l.Active))continue;throw new IssueConflictException("IssueSelectionConflict","Refresh the selection; an issue changed or already has a task",new(){c});}
            // A dry run returns the echoed bundles and an empty task list after all checks have
            // passed, before any write.
            var response=new CreateIssueTasksResponse{CoordinateVersion=1,DryRun=request.DryRun,Bundles=request.Bundles};if(request.DryRun)return response;
            // TaskKey is not set here; the result below copies whatever value the task holds after
            // CreateTaskAsync.
            foreach(var bundle in request.Bundles){var task=new TaskItem{TaskId=Guid.NewGuid(),ProjectId=goal.ProjectId,TaskType="Task",Title=bundle.Title.Trim(),Description=bundle.Description,Priority=bundle.Priority,Status="Todo",BatchId=request.BatchId,CreatedBy=actor.UserName,SortOrder=0};await _tasks.CreateTaskAsync(task,db,tx);
                // The link stores the new task id as both the current and the original task, plus
                // a snapshot of the title; the issue's disposition is left unchanged and only its
                // update stamp is set.
                foreach(var selection in bundle.Issues){var issue=rows.First(i=>i.IssueId==selection.IssueId);await IssueStore.ExecuteAsync(db,tx,"INSERT INTO [Ixrovik.Tasks.GoalIssueTaskLinks](LinkId,IssueId,TaskId,OriginalTaskId,TaskTitle,Active,CreatedBy)\n                            VALUES(NEWID(),@issue,@task,@task,@title,1,@actor)","@issue",issue.IssueId,"@task",task.TaskId,"@title",task.Title,"@actor",actor.UserName);issue.UpdatedAt=DateTime.UtcNow;issue.UpdatedBy=actor.UserName;issue.UpdatedByType=actor.ActorType;
                    await IssueStore.SaveAsync(db,tx,issue,false);await IssueStore.HistoryAsync(db,tx,issue,"TaskLinked",issue.Disposition,actor.UserName,actor.ActorType,null,task.TaskId);}
                response.Tasks.Add(new IssueTaskResult{TaskId=task.TaskId,TaskKey=task.TaskKey,Title=task.Title,IssueIds=bundle.Issues.Select(i=>i.IssueId).ToList()});
            }
            // The operation record is written last, inside the same transaction, so a rollback
            // leaves no record and a retry with the key runs in full.
            await IssueStore.ExecuteAsync(db,tx,"INSERT INTO [Ixrovik.Tasks.GoalIssueTaskOperations](GoalId,OperationKey,RequestHash,ResponseJson) VALUES(@goal,@key,@hash,@response)","@goal",goal.GoalId,"@key",request.OperationKey,"@hash",hash,"@response",IssueStore.Json(response));
            await IssueStore.BumpAsync(db,tx,goal.GoalId);return response;
        },false).ConfigureAwait(false);if(!request.DryRun){await _issues.BroadcastAsync(goal.GoalId,goal.ProjectId).ConfigureAwait(false);
            // Only members of type "User" are notified, once per created task; notification errors
            // are swallowed so the committed response is still returned.
            try{foreach(var m in await _tasks.GetProjectMembersAsync(goal.ProjectId).ConfigureAwait(false)){if(m.MemberType!="User")continue;foreach(var t in response.Tasks)Websockets.BroadcastTaskCreated(t.TaskId.ToString(),goal.ProjectId.ToString(),"Todo",m.MemberIdentifier);}}catch{} }return response;
    }
}
/// <summary>
/// Shape that is hashed for idempotency: goal, batch and bundles only.
/// </summary>
[PreserveNames]
sealed class IssueTaskOperationContent
{
    public Guid GoalId{get;set;}public Guid? BatchId{get;set;}public List<IssueTaskBundle> Bundles{get;set;}
    public static IssueTaskOperationContent Of(CreateIssueTasksRequest request)=>new(){GoalId=request.GoalId,BatchId=request.BatchId,Bundles=request.Bundles};
}
