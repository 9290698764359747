#nullable disable
using System.Collections.Generic;
using Ixrovik.Operations;
using Ixrovik.Realtime;

namespace Ixrovik.Models;

/// <summary>
/// The <c>itemVersionAdded</c> event notification. Its identity frame
/// reduces <see cref="Item"/> to its identity and keeps
/// <see cref="SessionId"/>.
/// </summary>
[PreserveNames]
public class ItemVersionAddedPayload : IRealtimeIdentityFrame
{
    /// <summary>
    /// The full Item goes only in the full payload; the identity frame holds its identity only.
    /// </summary>
    public ItemDescriptor Item { get; set; }
    public string SessionId { get; set; }

    /// <summary>
    /// Item is null-guarded, so the frame yields one null store rather than throwing.
    /// </summary>
    IEnumerable<string> IRealtimeIdentityFrame.FrameStores => new[] { Item?.Database };

    /// <summary>
    /// A new object is built here, so the identity frame shares no mutable Item with the full
    /// payload.
    /// </summary>
    object IRealtimeIdentityFrame.IdentityFrame() => new ItemVersionAddedPayload
    {
        Item = PersonStoreFrames.Identity(Item),
        SessionId = SessionId,
    };
}
