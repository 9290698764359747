/*
 * Exposes the review invitation email settings as plain strings read from one settings item
 * through the shared base reader, so each getter returns null when the field is missing and, in a
 * non-English language, falls back to the English value when empty.
 */
using Sitecore.Data.Items;
using Sitecore.Globalization;

namespace Ixrovik.Settings
{
	public class ReviewsSettingsConfiguration : SettingsConfiguration
	{
		public ReviewsSettingsConfiguration(Item reviewsSettingsItem, Language currentLanguage, ITraceLog traceLog)
			: base(reviewsSettingsItem, currentLanguage, traceLog)
		{
		}

		public string GetInvitationEmailTemplate() => GetFieldValue("Invitation Email Template");

		public string GetInvitationEmailSubject() => GetFieldValue("Invitation Email Subject Template");

		public string GetInvitationEmailBody() => GetFieldValue("Invitation Email Body Template");

		public string GetInvitationFromEmailAddress() => GetFieldValue("Invitation Email From Address");

		public string GetInvitationBaseUrl() => GetFieldValue("Invitation Base URL");
	}
}
