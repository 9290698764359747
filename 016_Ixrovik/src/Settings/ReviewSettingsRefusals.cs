/*
 * String refusal codes for invalid review invitation settings: subject, body, sender and base URL.
 */
namespace Ixrovik.Settings;

public static class ReviewSettingsRefusals
{
	public const string SubjectInvalid = "invitation-subject-invalid";
	public const string BodyInvalid = "invitation-body-invalid";
	public const string SenderInvalid = "invitation-sender-invalid";
	public const string BaseUrlInvalid = "invitation-base-url-invalid";
}
