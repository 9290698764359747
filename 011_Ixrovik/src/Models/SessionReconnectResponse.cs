#nullable disable
using System;
using Newtonsoft.Json;

namespace Ixrovik.Models;

/// <summary>
/// Returned to the client after a reconnect, reporting whether it
/// succeeded and which session id to use.
/// </summary>
[PreserveNames]
public class SessionReconnectResponse
{
    /// <summary>
    /// When Succeeded is true, the client switches to the SessionId returned here.
    /// </summary>
    [JsonProperty("succeeded")]
    public bool Succeeded { get; set; }

    [JsonProperty("sessionId")]
    public Guid SessionId { get; set; }
}
