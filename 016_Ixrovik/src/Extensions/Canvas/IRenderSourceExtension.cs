/*
 * A store extension that forms an expectation from a person's writes and later checks a render
 * source against it. Consistency says whether results are immediate or eventual.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Canvas;

public enum RenderSourceConsistency
{
    Immediate,
    Eventual
}

/// <summary>
/// Fixed refusal codes, kept as string constants.
/// </summary>
public static class RenderSourceRefusals
{
    public const string WriteUnknown = "render-source-write-unknown";
    public const string Unreadable = "render-source-unreadable";
    public const string NotComparable = "render-source-not-comparable";
}

public interface IRenderSourceExtension : IContentExtension
{
    RenderSourceConsistency Consistency { get; }

    /// <summary>
    /// ExpectAsync must come first, because CheckAsync takes the RenderSourceExpectation it
    /// returned.
    /// </summary>
    Task<RenderSourceExpectation> ExpectAsync(
        IReadOnlyList<RenderSourceWrite> writes,
        ActingSubject person,
        CancellationToken cancellationToken);

    Task<RenderSourceCheck> CheckAsync(
        RenderSourceExpectation expectation,
        CancellationToken cancellationToken);
}
