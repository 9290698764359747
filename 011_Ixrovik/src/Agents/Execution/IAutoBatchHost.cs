using System.Threading.Tasks;

namespace Ixrovik.Agents.Execution;

/// <summary>
/// The host operations an automatic approval batch drives for each of its calls.
/// </summary>
public interface IAutoBatchHost
{
    /// <summary>
    /// Each method settles one call in a different way; a batch calls exactly one terminal path per
    /// call: execute, refuse, deny, park or mark not run.
    /// </summary>
    Task ReuseCapturedResultAsync(AutoBatchCall call);
    Task<AutoDispatchCheck> CheckBeforeDispatchAsync(AutoBatchCall call);
    /// <summary>
    /// autoApproved tells the host whether the call is running without a human grant.
    /// </summary>
    Task<AutoExecutionOutcome> ExecuteAsync(AutoBatchCall call, bool autoApproved);
    Task RefuseAsync(AutoBatchCall call, string reason);
    Task DenyAsync(AutoBatchCall call, string reason);
    Task ParkAsync(AutoBatchCall call, string reason);
    Task MarkNotRunAsync(AutoBatchCall call, string reason);
}
