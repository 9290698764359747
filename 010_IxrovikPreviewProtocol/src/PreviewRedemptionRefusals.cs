namespace Ixrovik.Preview.Protocol;

/// <summary>
/// The refusal codes the redemption route emits.
/// </summary>
public static class PreviewRedemptionRefusals
{
    /// <summary>
    /// Signature-related refusals; all of them answer with Status.
    /// </summary>
    public const string Unsigned = "preview-redemption-unsigned";

    public const string SignatureInvalid = "preview-signature-invalid";

    public const string SignatureStale = "preview-signature-stale";

    public const string SignatureReplayed = "preview-signature-replayed";

    public const string KeyUnknown = "preview-key-unknown";

    public const string Origin = "preview-signature-origin";

    /// <summary>Every one of these reasons: <c>401</c>.</summary>
    public const int Status = 401;
}
