using System.Net.WebSockets;

namespace System.Web.WebSockets;

/// <summary>
/// The accepted WebSocket handed to the callback an action registered with
/// <see cref="HttpContextBase.AcceptWebSocketRequest"/>.
/// </summary>
public class AspNetWebSocketContext
{
    public AspNetWebSocketContext(WebSocket webSocket)
    {
        WebSocket = webSocket;
    }

    public WebSocket WebSocket { get; }
}
