using Ixrovik.Content;
using Ixrovik.Extensions.Canvas;

namespace Ixrovik.Integrations.Kit;

/// <summary>
/// The render source of a store the site renders from directly: a write is served the moment it commits, so there is
/// nothing to wait for and every check answers served.
/// </summary>
public sealed class ImmediateRenderSource : IRenderSourceExtension
{
    private ImmediateRenderSource()
    {
    }

    /// <summary>The one instance; it holds no state.</summary>
    public static ImmediateRenderSource Instance { get; } = new();

    public RenderSourceConsistency Consistency => RenderSourceConsistency.Immediate;

    /// <summary>The writes themselves are the expectation; nothing is read.</summary>
    public Task<RenderSourceExpectation> ExpectAsync(
        IReadOnlyList<RenderSourceWrite> writes,
        ActingSubject person,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(writes);
        return Task.FromResult(RenderSourceExpectation.Of(writes, writes.Count));
    }

    public Task<RenderSourceCheck> CheckAsync(RenderSourceExpectation expectation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(expectation);
        return Task.FromResult(RenderSourceCheck.ServedNow);
    }
}
