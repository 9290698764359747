/*
 * Holds seven distinct string codes naming why a review scope was refused, all sharing the
 * "review-scope-" prefix so a caller can tell them apart by value alone.
 */
namespace Ixrovik.Preview.Protocol.ReviewScopes;

/// <summary>Machine-distinct review-scope refusal codes.</summary>
public static class ReviewScopeRefusals
{
    /// <summary>
    /// Unlike the redemption refusals, this set declares no accompanying status code.
    /// </summary>
    public const string Missing = "review-scope-missing";
    public const string Invalid = "review-scope-invalid";
    public const string Expired = "review-scope-expired";
    public const string Audience = "review-scope-audience";
    public const string Subject = "review-scope-subject";
    public const string Locale = "review-scope-locale";
    public const string Outside = "review-scope-outside";
}
