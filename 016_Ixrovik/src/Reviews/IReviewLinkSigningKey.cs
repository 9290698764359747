namespace Ixrovik.Reviews;

/// <summary>Hands review links a per-instance signing key.</summary>
public interface IReviewLinkSigningKey
{
    /// <summary>
    /// Returns the signing key for review links.
    /// </summary>
    string Get();
}
