/*
 * Three small response bodies for review links: a target string, an ask flag with an optional
 * account, and a gateway string.
 */
namespace Ixrovik.Models;

[PreserveNames]
public sealed class ReviewLinkTargetResponse
{
    public string? Target { get; set; }
}

[PreserveNames]
public sealed class ReviewLinkAskResponse
{
    public bool Ask { get; set; }

    public string? Account { get; set; }
}

[PreserveNames]
public sealed class ReviewLinkGatewayResponse
{
    public string? Gateway { get; set; }
}
