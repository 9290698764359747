using System;
using Newtonsoft.Json.Linq;
using Ixrovik.Mcp;

namespace Ixrovik.Agents.Execution;

/// <summary>
/// Decides whether an approval covers the call that is about to run, according to how tightly it
/// is bound (see <see cref="ApprovalBindingMode"/>).
/// </summary>
public static class ToolCallApprovalBinding
{
    public static bool IsValid(
        ApprovalBindingMode mode,
        string approvedBy,
        string approvedCallId,
        string approvedArguments,
        string callId,
        string arguments)
    {
        // With no approver recorded, nothing is valid, in any mode.
        if (string.IsNullOrEmpty(approvedBy))
        {
            return false;
        }

        // None binds the approval to nothing, so any call and any arguments are accepted.
        if (mode == ApprovalBindingMode.None)
        {
            return true;
        }

        // A strict approval also covers the sub-calls nested under the approved call id.
        if (mode == ApprovalBindingMode.Strict && IsNestedCallOf(approvedCallId, callId))
        {
            // Nested calls skip the argument check, so anything run under the approved call is
            // covered by it.
            return true;
        }

        // Otherwise only the exact call that was approved may run.
        if (string.IsNullOrEmpty(callId)
            || !string.Equals(approvedCallId, callId, StringComparison.Ordinal))
        {
            return false;
        }

        // For Mcp, an approval stored without arguments covers whatever arguments the matching
        // call id carries.
        if (mode == ApprovalBindingMode.Mcp)
        {
            return approvedArguments == null || CanonicalJson.AreEquivalent(approvedArguments, arguments);
        }

        // The arguments must be the same as those approved, compared in canonical form.
        if (!AutoActionFingerprint.TryParseArguments(approvedArguments, out JObject approvedObject, out _)
            || !AutoActionFingerprint.TryParseArguments(arguments, out JObject actualObject, out _))
        {
            return false;
        }

        return string.Equals(
            CanonicalJson.Canonicalize(approvedObject),
            CanonicalJson.Canonicalize(actualObject),
            StringComparison.Ordinal);
    }

    private static bool IsNestedCallOf(string approvedCallId, string callId)
    {
        return !string.IsNullOrEmpty(approvedCallId)
            && !string.IsNullOrEmpty(callId)
            && callId.Length > approvedCallId.Length + 1
            && callId.StartsWith(approvedCallId + ":", StringComparison.Ordinal);
    }
}
