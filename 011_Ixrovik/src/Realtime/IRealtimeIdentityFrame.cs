namespace Ixrovik.Realtime;

/// <summary>
/// What a component contributes to the realtime identity frame.
/// </summary>
public interface IRealtimeIdentityFrame
{
    /// <summary>
    /// Sender stores this component's frame may affect. Empty when the frame names no store.
    /// </summary>
    IEnumerable<string> FrameStores { get; }

    /// <summary>The frame this component can emit, or null when there is nothing to close.</summary>
    object IdentityFrame();
}
