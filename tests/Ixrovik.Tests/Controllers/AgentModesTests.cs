using Ixrovik.Agents.Execution;
using Xunit;

namespace Ixrovik.Tests.Controllers;

/// <summary>
/// The agent modes Init switches on at start: auto mode only with a reviewer, narrowing by grant.
/// </summary>
public class AgentModesTests
{
    [Theory]
    [InlineData(" Autonomous ", "autonomous")]
    [InlineData("READ-ONLY", "read-only")]
    [InlineData(null, "supervised")]
    [InlineData("yolo", "supervised")]
    public void ModesAreCanonicalAndUnknownOnesAreSupervised(string mode, string expected)
    {
        Assert.Equal(expected, AgentModes.Normalize(mode));
        Assert.Null(AgentModes.NormalizeIfPresent("  "));
    }

    [Fact]
    public void AutoModeNeedsAReviewer()
    {
        var previous = AgentModes.AutoModeEnabled;
        try
        {
            AgentModes.AutoModeEnabled = () => false;
            Assert.Equal("supervised", AgentModes.Normalize("auto"));

            AgentModes.AutoModeEnabled = () => true;
            Assert.Equal("auto", AgentModes.Normalize("auto"));
            Assert.True(AgentModes.UsesSupervisedEvaluation("auto"));
            Assert.False(AgentModes.IsAutonomous("auto"));
        }
        finally
        {
            AgentModes.AutoModeEnabled = previous;
        }
    }

    [Theory]
    [InlineData("autonomous", false, false, "read-only")]
    [InlineData("autonomous", true, true, "supervised")]
    [InlineData("read-only", true, false, "read-only")]
    [InlineData("autonomous", true, false, "autonomous")]
    public void AGrantNarrowsTheRequestedMode(string requested, bool writeAllowed, bool approveEveryWrite, string expected)
    {
        Assert.Equal(expected, AgentModes.Narrow(requested, writeAllowed, approveEveryWrite));
    }
}
