namespace Ixrovik.Preview.Protocol.ReviewScopes;

/// <summary>
/// The outcome of verifying a Review Scope token.
///
/// <see cref="Scope"/> is the reviews the scope names, and is set only when the
/// token verified for this audience and this subject and has not expired.
/// Otherwise <see cref="Refusal"/> names why: the token was missing or invalid,
/// was for another store or subject, or ran out, and the presenter refuses
/// accordingly.
///
/// Whether the subject still holds membership is not something this library can
/// answer. The signed scope is a snapshot taken when the ticket was issued, and
/// revocation rides the scope/membership feed: a presenter that has seen a
/// membership removed, or a delete under the subject, stops serving the
/// customer's unexpired scopes.
/// </summary>
public sealed class ReviewScopeVerification
{
    /// <summary>
    /// Exactly one of scope and refusal is set, because only the two factories below build an
    /// instance.
    /// </summary>
    private ReviewScopeVerification(ReviewScope? scope, string? refusal)
    {
        Scope = scope;
        Refusal = refusal;
    }

    /// <summary>The reviews the scope names; <c>null</c> when the token did not verify.</summary>
    public ReviewScope? Scope { get; }

    /// <summary>Why the reviews may not be served; <c>null</c> when they may.</summary>
    public string? Refusal { get; }

    /// <summary><c>true</c> when the request may answer the scope's reviews.</summary>
    public bool IsVerified => Scope is not null;

    internal static ReviewScopeVerification Verified(ReviewScope scope) =>
        new(scope, null);

    internal static ReviewScopeVerification Refused(string refusal) =>
        new(null, refusal);
}
