/*
 * Runs the workflow command named "Approve" on every language and version of a review's directly
 * included items that the approval service reports as approved. ExecuteWorkflowOnApprovedItems
 * loads the review and then its collection items, and builds one approval context from all of
 * them. It then walks only the items without subitems, expanding each into contract rows. Each
 * approved row is handed to ExecuteWorkflowActionAsync, which goes through the store's workflow
 * extension step by step and returns a result instead of throwing. Counts and error texts collect
 * in a WorkflowExecutionSummary that is returned in every case.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Workflow;
using Ixrovik.Operations;
using Ixrovik.Services;

namespace Ixrovik.Reviews;

public class ReviewWorkflowService
{
    private readonly ReviewStore _reviewStore;
    private readonly ItemCollectionStore _collectionStore;
    private readonly ItemApprovalService _approvalService;
    private readonly IContentExtensions _extensions;

    public ReviewWorkflowService(ReviewStore reviewStore, ItemCollectionStore collectionStore, ItemApprovalService approvalService, IContentExtensions? extensions = null)
    {
        _reviewStore = reviewStore;
        _collectionStore = collectionStore;
        _approvalService = approvalService;
        // The null-forgiving operator only silences the compiler: _extensions stays null when no
        // extensions are passed, and ExecuteWorkflowActionAsync handles that with ?. and reports
        // the store as unsupported.
        _extensions = extensions!;
    }

    /// <summary>
    /// Executes workflow actions on approved items in a review
    /// </summary>
    public async Task<WorkflowExecutionSummary> ExecuteWorkflowOnApprovedItems(Guid reviewId)
    {
        // Errors starts empty so that every early return, including review not found, gives a
        // summary that callers can read without a null check.
        var summary = new WorkflowExecutionSummary
        {
            ReviewId = reviewId,
            SuccessCount = 0,
            FailureCount = 0,
            Errors = new System.Collections.Generic.List<string>()
        };

        try
        {
            // Get the review to find the collection
            var review = await _reviewStore.GetReviewAsync(reviewId);
            if (review == null)
            {
                summary.Errors.Add($"Review {reviewId} not found");
                return summary;
            }

            // Get all items in the collection
            var collectionItems = await _collectionStore.GetCollectionItemsAsync(review.CollectionId);

            // Only process direct items (not subitems)
            var directItems = collectionItems.Where(ci => ci.IncludeSubitems == false).ToList();

            if (!directItems.Any())
            {
                TraceLogResolver.Resolve().Debug<ReviewWorkflowService>($"No direct items found in review {reviewId} for workflow execution");
                return summary;
            }

            // Built once for the whole review and reused for every row, so it is not rebuilt per
            // item or per row.
            var approvalContext = await _approvalService.CreateReviewContextAsync(review, collectionItems, null);

            // For each direct item, check approval status and execute workflow if approved
            foreach (var collectionItem in directItems)
            {
                try
                {
                    // Check the approval status of the item
                    foreach (ContractRow contractRow in ReviewContentCoordinates.Resolve(collectionItem))
                    {
                        int versionNumber = contractRow.Version;
                        var approvalStatus = _approvalService.GetApprovalStatusForReview(
                            approvalContext,
                            collectionItem.Store,
                            collectionItem.ItemId,
                            contractRow.Locale,
                            versionNumber,
                            true);
                        // Only the exact, case-sensitive status text "Approved" lets a row
                        // through; any other value, including null, is logged and skipped without
                        // counting as a failure.
                        if (approvalStatus != "Approved")
                        {
                            TraceLogResolver.Resolve().Debug<ReviewWorkflowService>($"Skipping item {collectionItem.ItemId} (language: {collectionItem.Language}, version: {versionNumber}) - status: {approvalStatus}");
                            continue;
                        }

                        // Execute the Approve workflow action on the item for the specific language and version
                        var result = await ExecuteWorkflowActionAsync(contractRow, "Approve");
                        if (result.Success)
                        {
                            summary.SuccessCount++;
                            TraceLogResolver.Resolve().Debug<ReviewWorkflowService>($"Successfully executed workflow action 'Approve' on item {collectionItem.ItemId} (language: {collectionItem.Language}, version: {versionNumber})");
                        }
                        else
                        {
                            summary.FailureCount++;
                            summary.Errors.Add($"Failed to execute workflow action on item {collectionItem.ItemId} (language: {collectionItem.Language}, version: {versionNumber}): {result.ErrorMessage}");
                            TraceLogResolver.Resolve().Warn<ReviewWorkflowService>($"Failed to execute workflow action on item {collectionItem.ItemId}: {result.ErrorMessage}");
                        }
                    }

                }
                catch (Exception ex)
                {
                    // An exception for one item adds one failure and moves on to the next item;
                    // rows of that item that ran before the exception keep their counts.
                    summary.FailureCount++;
                    var error = $"Error processing item {collectionItem.ItemId} (language: {collectionItem.Language}): {ex.Message}";
                    summary.Errors.Add(error);
                    TraceLogResolver.Resolve().Error<ReviewWorkflowService>(error, ex);
                }
            }
        }
        catch (Exception ex)
        {
            // A failure outside the per-item loop, such as loading the review or collection or
            // building the context, ends processing. The returned summary still holds whatever was
            // counted up to that point.
            var error = $"Error executing workflow actions for review {reviewId}: {ex.Message}";
            summary.Errors.Add(error);
            TraceLogResolver.Resolve().Error<ReviewWorkflowService>(error, ex);
        }

        return summary;
    }


    /// <summary>
    /// Executes a specific workflow action on an item
    /// </summary>
    private async Task<WorkflowActionResult> ExecuteWorkflowActionAsync(ContractRow item, string commandName)
    {
        // Starts as a failure so every early return below only needs to set ErrorMessage.
        var result = new WorkflowActionResult { Success = false };

        try
        {
            // Workflow support is looked up for the row's store; if no extension is registered for
            // it, or there are no extensions at all, the result is an error.
            var workflows = _extensions?.Of<IWorkflowCommandsExtension>(item.StoreId);
            if (workflows is null)
            {
                result.ErrorMessage = "The reviewed store does not support workflow execution.";
                return result;
            }

            var subject = item.Stub.Reference;
            // The checks run in order: a workflow must be assigned, its state must be known, the
            // state must offer commands, and one command must match commandName.
            if (!workflows.HasWorkflow(subject))
            {
                result.ErrorMessage = "Item does not have a workflow assigned";
                return result;
            }

            var currentState = workflows.StateOf(subject);
            if (currentState is null)
            {
                result.ErrorMessage = "Could not determine current workflow state";
                return result;
            }

            var commands = workflows.CommandsOf(subject);
            if (commands.Count == 0)
            {
                result.ErrorMessage = $"No workflow commands available in current state '{currentState.Name}'";
                return result;
            }

            // Find the command by name
            var command = commands.FirstOrDefault(c => c.Name == commandName);
            if (command == null)
            {
                result.ErrorMessage = $"Workflow command '{commandName}' not found in current state '{currentState.Name}'. Available commands: {string.Join(", ", commands.Select(c => c.Name))}";
                return result;
            }

            // Execute the workflow command with the command ID
            var executionResult = workflows.Execute(subject, command.Id, "Workflow action executed automatically when review was approved");
            // A null result and one with Succeeded false both count as failure; the result's
            // message is used when present.
            if (executionResult is { Succeeded: true })
            {
                result.Success = true;
                return result;
            }

            result.ErrorMessage = executionResult?.Message ?? "Workflow execution returned null result";
        }
        catch (Exception ex)
        {
            result.ErrorMessage = $"Exception executing workflow action: {ex.Message}";
            TraceLogResolver.Resolve().Error<ReviewWorkflowService>($"Exception executing workflow action '{commandName}' on item {item.ItemId}: {ex.Message}", ex);
        }

        return result;
    }
}

public class WorkflowExecutionSummary
{
    public Guid ReviewId { get; set; }
    public int SuccessCount { get; set; }
    public int FailureCount { get; set; }
    public System.Collections.Generic.List<string> Errors { get; set; } = null!;
}

public class WorkflowActionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
