using System;
using System.Collections.Generic;

namespace Ixrovik.Operations;

/// <summary>The judgement of a removal against the writer's base: refused as a whole, or the
/// components still on the page to remove and those already gone.</summary>
public sealed class RemovalVerdict
{
    private RemovalVerdict(IReadOnlyList<string> remaining, IReadOnlyList<string> gone, string refusal)
    {
        Remaining = remaining;
        Gone = gone;
        Refusal = refusal;
    }

    /// <summary>The components to remove, in the order asked.</summary>
    public IReadOnlyList<string> Remaining { get; }

    /// <summary>The components that were already gone from the page.</summary>
    public IReadOnlyList<string> Gone { get; }

    public string Refusal { get; }
    public bool Refused => Refusal != null;

    /// <summary>Everything asked for is already gone, so nothing is written.</summary>
    public bool NothingLeft => !Refused && Remaining.Count == 0;

    public static RemovalVerdict Of(IReadOnlyList<string> remaining, IReadOnlyList<string> gone)
        => new RemovalVerdict(remaining ?? Array.Empty<string>(), gone ?? Array.Empty<string>(), null);

    public static RemovalVerdict No(string refusal)
        => new RemovalVerdict(Array.Empty<string>(), Array.Empty<string>(), refusal);
}
