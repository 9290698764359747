using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// The refusal for shared fields: a writer whose Umbraco record does not authorise the site's
/// default language cannot write them, because every language shares the one value.
/// </summary>
internal static class UmbracoSharedFields
{
    /// <summary>The refusal, naming the language the shared value lives under.</summary>
    public static string Reason(string defaultLanguage)
        => "This field is shared by every language. Your Umbraco account may not edit " + defaultLanguage
            + ", the site's default language, so it cannot change shared fields.";

    /// <summary>
    /// The refusal for that record and that site, or null when the writer may write them: the
    /// language, read from the record's own language grants.
    /// </summary>
    /// <param name="user">The writer's record.</param>
    /// <param name="locale">The locale opening, or empty when none.</param>
    /// <param name="defaultLanguage">The site's default language.</param>
    /// <param name="sharedValuesFromAnyLanguage">Whether the site opens shared fields through whichever language the writer is authorised on; null when unknown, which is treated as not.</param>
    /// <returns>The refusal, or null when the writer may write them.</returns>
    public static string? ReasonFor(
        UmbracoCurrentUser user,
        string locale,
        UmbracoLanguage defaultLanguage,
        bool? sharedValuesFromAnyLanguage)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(defaultLanguage);

        // The site may open shared fields through whichever language the writer is authorised on,
        // so a record that cannot write the default language still writes them under one it can.
        if (sharedValuesFromAnyLanguage == true)
        {
            // Only an explicit true skips the check; null counts as false.
            return null;
        }

        // Opening under the default language itself permits, compared case-insensitively, whatever
        // the record grants.
        if (string.Equals(locale, defaultLanguage.IsoCode, StringComparison.OrdinalIgnoreCase)
            || user.MayWriteLocale(defaultLanguage.IsoCode))
        {
            return null;
        }

        // A language without a name is named by its code.
        string name = string.IsNullOrWhiteSpace(defaultLanguage.Name) ? defaultLanguage.IsoCode : defaultLanguage.Name;
        return Reason(name);
    }
}
