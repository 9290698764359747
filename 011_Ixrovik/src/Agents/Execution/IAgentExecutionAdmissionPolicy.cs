/*
 * Declares an asynchronous policy that turns one admission request into an admission decision.
 */
namespace Ixrovik.Agents.Execution;

public interface IAgentExecutionAdmissionPolicy
{
    Task<AdmissionDecision> AdmitAsync(AdmissionRequest request);
}
