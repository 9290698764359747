using System;
using System.Collections.Generic;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Canvas;

/// <summary>
/// One change to the content the sources render from: the item, whether the write deleted it, and whether the change
/// came from outside.
/// </summary>
public sealed class RenderSourceWrite
{
    public RenderSourceWrite(ContentRef item, bool deleted, bool outside = false)
    {
        Item = item ?? throw new ArgumentNullException(nameof(item));
        Deleted = deleted;
        Outside = outside;
    }

    public ContentRef Item { get; }

    public bool Deleted { get; }

    public bool Outside { get; }
}

/// <summary>
/// What the sources read at the commit point, before a save: the state to compare the successor against, and the
/// number of items covered, or the reason the read was refused.
/// </summary>
public sealed class RenderSourceExpectation
{
    /// <summary>
    /// Only the factories build instances. Of needs a non-null state; Refused keeps a null state
    /// and zero items.
    /// </summary>
    RenderSourceExpectation(object state, int items, string refusal)
    {
        State = state;
        Items = items;
        Refusal = refusal;
    }

    public object State { get; }

    public int Items { get; }

    public string Refusal { get; }

    public static RenderSourceExpectation Of(object state, int items)
        => new(state ?? throw new ArgumentNullException(nameof(state)), items, null);

    public static RenderSourceExpectation Refused(string refusal)
        => new(null, 0, refusal ?? throw new ArgumentNullException(nameof(refusal)));
}

/// <summary>
/// One read back from the sources: whether the work may proceed, the names that are still behind, or the reason the
/// sources could not be asked.
/// </summary>
public sealed class RenderSourceCheck
{
    /// <summary>
    /// Three outcomes: served with nothing behind; not served with some names behind; or not served
    /// with a refusal. Served is false for both the second and the third, so read Refusal to tell
    /// them apart.
    /// </summary>
    RenderSourceCheck(bool served, IReadOnlyList<string> behind, string refusal)
    {
        Served = served;
        Behind = behind;
        Refusal = refusal;
    }

    /// <summary>Whether everything asked for is served.</summary>
    public bool Served { get; }

    public IReadOnlyList<string> Behind { get; }

    public string Refusal { get; }

    /// <summary>
    /// An empty behind list is accepted; Served is still false.
    /// </summary>
    public static RenderSourceCheck NotYet(IReadOnlyList<string> behind)
        => new(false, behind ?? throw new ArgumentNullException(nameof(behind)), null);

    /// <summary>There is nothing to wait for; later reads see the change.</summary>
    public static RenderSourceCheck ServedNow { get; } = new(true, Array.Empty<string>(), null);

    /// <summary>
    /// A source the read could not be asked of: inconclusive.
    /// </summary>
    public static RenderSourceCheck Refused(string refusal)
        => new(false, Array.Empty<string>(), refusal ?? throw new ArgumentNullException(nameof(refusal)));
}
