/*
 * Checks when a recorded approval still covers the tool call about to run. The arguments are the
 * binding mode, the approving user, the approved call id and arguments, and then the current call
 * id and arguments. Each mode draws the line at a different point.
 */
using Ixrovik.Agents.Execution;
using Xunit;

namespace Ixrovik.Tests.Agents;

/// <summary>
/// Whether a recorded approval covers the call about to run, by how tightly it is bound.
/// </summary>
public class ApprovalBindingTests
{
    /// <summary>
    /// Both strings hold the same object with keys reordered at both levels, so arguments are
    /// compared by content and not as text.
    /// </summary>
    private const string Approved = "{\"item\":\"a\",\"fields\":{\"title\":\"x\",\"body\":\"y\"}}";
    private const string Reordered = "{\"fields\":{\"body\":\"y\",\"title\":\"x\"},\"item\":\"a\"}";

    [Fact]
    public void RecordedApprovalCoversOnlyTheSameCallWithTheSameArguments()
    {
        Assert.True(ToolCallApprovalBinding.IsValid(ApprovalBindingMode.RecordedApproval, "editor", "call_1", Approved, "call_1", Reordered));
        Assert.False(ToolCallApprovalBinding.IsValid(ApprovalBindingMode.RecordedApproval, "editor", "call_1", Approved, "call_2", Approved));
        Assert.False(ToolCallApprovalBinding.IsValid(ApprovalBindingMode.RecordedApproval, "editor", "call_1", Approved, "call_1", "{\"item\":\"b\"}"));
        // An approval without an approving user covers nothing.
        Assert.False(ToolCallApprovalBinding.IsValid(ApprovalBindingMode.RecordedApproval, null, "call_1", Approved, "call_1", Approved));
    }

    [Fact]
    public void LooserAndTighterModesDifferOnNestedCallsAndMissingArguments()
    {
        // Under None any call and any arguments are covered, provided an approving user is
        // present, which the empty-string case shows.
        Assert.True(ToolCallApprovalBinding.IsValid(ApprovalBindingMode.None, "editor", "call_1", Approved, "other", "{}"));
        Assert.False(ToolCallApprovalBinding.IsValid(ApprovalBindingMode.None, "", "call_1", Approved, "call_1", Approved));

        // Strict accepts a nested call id "call_1:0" with different arguments, where
        // RecordedApproval refuses the same nested id.
        Assert.True(ToolCallApprovalBinding.IsValid(ApprovalBindingMode.Strict, "editor", "call_1", Approved, "call_1:0", "{}"));
        Assert.False(ToolCallApprovalBinding.IsValid(ApprovalBindingMode.RecordedApproval, "editor", "call_1", Approved, "call_1:0", Approved));

        // Under Mcp an approval recorded without arguments covers any arguments, but recorded
        // arguments must match.
        Assert.True(ToolCallApprovalBinding.IsValid(ApprovalBindingMode.Mcp, "editor", "call_1", null, "call_1", "{\"any\":1}"));
        Assert.False(ToolCallApprovalBinding.IsValid(ApprovalBindingMode.Mcp, "editor", "call_1", Approved, "call_1", "{\"item\":\"b\"}"));
    }
}
