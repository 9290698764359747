using System;

namespace Ixrovik.Security;

/// <summary>
/// What a cross-site request forgery check reads of one request, taken from whichever host
/// serves it: its address and method, the origin headers, the anti-forgery token and cookies,
/// and the forwarded headers that place the origin behind a proxy.
/// </summary>
public sealed class CsrfRequestFacts
{
    public Uri RawRequestUri { get; set; }
    public string HttpMethod { get; set; }
    public string Origin { get; set; }
    public string Referer { get; set; }
    public string IxrovikRequestHeader { get; set; }

    /// <summary>Reads one request cookie by name; null when the request carries none.</summary>
    public Func<string, string> ReadCookie { get; set; }

    public string HeaderToken { get; set; }
    public bool RequireIxrovikRequestHeader { get; set; }
    public string RemoteAddress { get; set; }
    public string ForwardedProto { get; set; }
    public string ForwardedHost { get; set; }
    public string ForwardedPort { get; set; }
}
