/*
 * Declares what a person-preview behaviour offers: the surfaces it serves, the credential slots a
 * request may use, a check on an acting subject, refusal shaping and the read itself.
 * PreviewRefusalFor yields a string or null for a subject. ShapeRefusal turns a numeric status
 * plus a refusal into a PersonPreviewAnswer, the same type ServeAsync returns, so refused and
 * served reads reach the caller in one shape. The refusal codes are fixed strings gathered in
 * PersonPreviewRefusalCodes.
 */
using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Preview;

/// <summary>The person-preview behaviour's shaping capability.</summary>
public interface IPersonPreviewExtension : IContentExtension
{
    IReadOnlyList<string> Surfaces { get; }
    IReadOnlyList<PersonPreviewCredentialSlot> CredentialSlots { get; }
    string? PreviewRefusalFor(global::Ixrovik.Content.ActingSubject subject);
    PersonPreviewAnswer ShapeRefusal(int status, PersonPreviewRefusal refusal);
    Task<PersonPreviewAnswer> ServeAsync(PersonPreviewRead read, global::Ixrovik.Content.ActingSubject person, CancellationToken cancellationToken);
}

/// <summary>
/// A credential slot is read from either a request header or a query parameter.
/// </summary>
public enum PersonPreviewCredentialKind { Header, Query }

/// <summary>The closed refusal codes response triage switches on.</summary>
public static class PersonPreviewRefusalCodes
{
    /// <summary>
    /// These are public const strings, so compiled callers in other assemblies hold their own
    /// copies of the values and must be rebuilt if one changes. Callers match the exact text.
    /// </summary>
    public const string CodeInvalid = "preview-code-invalid";
    public const string CodeExpired = "preview-code-expired";
    public const string CodeSpent = "preview-code-spent";
    public const string CodeRevoked = "preview-code-revoked";
    public const string CodeAudience = "preview-code-audience";
    public const string CodeStamp = "preview-code-stamp";
    public const string CodeSession = "preview-code-session";
    public const string TicketMissing = "preview-ticket-missing";
    public const string TicketInvalid = "preview-ticket-invalid";
    public const string TicketExpired = "preview-ticket-expired";
    public const string TicketRevoked = "preview-ticket-revoked";
    public const string TicketAudience = "preview-ticket-audience";
    public const string TicketBusy = "preview-ticket-busy";
    public const string Throttled = "preview-throttled";
    public const string ReadTooLarge = "preview-read-too-large";
    public const string SurfaceNotServed = "preview-surface-not-served";
    public const string PersonRefused = "preview-person-refused";
    public const string MethodNotRead = "preview-method-not-read";
    public const string CmsThrottled = "preview-cms-throttled";
    public const string CmsUnavailable = "preview-cms-unavailable";
    public const string ReviewEnded = "preview-review-ended";
    public const string ReviewGuestNotServed = "preview-review-guest-not-served";
}
