/*
 * Declares one cancellable asynchronous review that maps a review request to a review result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Agents.Execution;

public interface IAutoApprovalReviewer
{
    Task<AutoReviewResult> ReviewAsync(AutoReviewRequest request, CancellationToken cancellationToken);
}
