/*
 * Builds a one-line description of item naming rules from Sitecore settings, adding a sentence
 * only for each rule that is configured.
 */
using System.Collections.Generic;
using System.Linq;
using Sitecore.Configuration;

namespace Ixrovik.Utils
{
    public static class SitecoreItemNameValidationHelper
    {
        public static string BuildParameterDescription(string prefix)
        {
            var segments = new List<string>
            {
                prefix?.Trim() ?? string.Empty
            };

            var validationPattern = Settings.GetSetting("ItemNameValidation");
            var invalidCharacters = Settings.GetSetting("InvalidItemNameChars");
            // A missing MaxItemNameLength setting yields 0, which suppresses the length sentence.
            var maxLength = Settings.GetIntSetting("MaxItemNameLength", 0);

            if (!string.IsNullOrWhiteSpace(validationPattern))
            {
                segments.Add($"Must satisfy the Sitecore ItemNameValidation pattern: {validationPattern}.");
            }

            if (!string.IsNullOrWhiteSpace(invalidCharacters))
            {
                // Backslashes are stripped from the configured character list before it is shown.
                segments.Add($"Cannot contain these InvalidItemNameChars: {invalidCharacters.Replace("\\", string.Empty)}.");
            }

            if (maxLength > 0)
            {
                segments.Add($"Maximum length: {maxLength} characters.");
            }

            // A null or blank prefix is dropped here, so prefix null with MaxItemNameLength 100
            // gives just "Maximum length: 100 characters."
            return string.Join(" ", segments.Where(x => !string.IsNullOrWhiteSpace(x)));
        }
    }
}
