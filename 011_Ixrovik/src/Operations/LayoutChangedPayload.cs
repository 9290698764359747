using System.Collections.Generic;
using Ixrovik.Realtime;

namespace Ixrovik.Operations;

/// <summary>
/// Pushed over the realtime hub when the layout of <see cref="Item"/> changed
/// in the named store.
/// <see cref="Kind"/> is "shared" or "final"; <see cref="SessionId"/> is the
/// session that made the change, if any.
/// </summary>
public sealed class LayoutChangedPayload : IRealtimeIdentityFrame
{
    public string StoreId { get; set; }
    public ItemDescriptor Item { get; set; }
    public string Kind { get; set; }
    public string SessionId { get; set; }

    /// <summary>
    /// Both store names are reported, either of which may be null.
    /// </summary>
    IEnumerable<string> IRealtimeIdentityFrame.FrameStores => new[] { StoreId, Item?.Database };

    /// <summary>
    /// The identity frame copies the payload but runs the item through PersonStoreFrames.Identity.
    /// </summary>
    object IRealtimeIdentityFrame.IdentityFrame() => new LayoutChangedPayload
    {
        StoreId = StoreId,
        Item = PersonStoreFrames.Identity(Item),
        Kind = Kind,
        SessionId = SessionId
    };
}
