using System;
using System.Collections.Generic;
using Ixrovik.Realtime;

namespace Ixrovik.Reviews
{
    /// <summary>
    /// The review invalidation signal. The payload stays deliberately small — a signal, not the entity.
    /// </summary>
    [PreserveNames]
    public class ReviewInvalidationPayload : IRealtimeIdentityFrame
    {
        /// <summary>Review admin state has no database identity frame.</summary>
        IEnumerable<string> IRealtimeIdentityFrame.FrameStores => Array.Empty<string>();

        /// <summary>
        /// The payload itself is the identity frame, with no stores attached.
        /// </summary>
        object IRealtimeIdentityFrame.IdentityFrame() => this;
    }
}
