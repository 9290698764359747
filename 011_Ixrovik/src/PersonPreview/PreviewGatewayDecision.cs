using Ixrovik.Extensions.Preview;

namespace Ixrovik.PersonPreview;

/// <summary>
/// What the gateway's authorisation returns: either the grant, or the
/// refusal with the extension that may shape it.
/// </summary>
internal sealed record PreviewGatewayDecision(
    PreviewGatewayGrant Grant, PreviewRefusal Refusal,
    IPersonPreviewExtension Shaper);
