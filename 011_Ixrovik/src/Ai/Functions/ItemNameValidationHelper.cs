using System.Collections.Generic;
using Ixrovik.Hosting;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Tells the model the host's item naming rules where it proposes a name, so that the name it
    /// sends is one the store accepts.
    /// </summary>
    public static class ItemNameValidationHelper
    {
        /// <summary>
        /// The description followed by the naming rules: the characters a name may not hold, the
        /// pattern it must match and its longest length, each where the host sets it.
        /// </summary>
        public static string BuildParameterDescription(string description)
        {
            var rules = new List<string>();
            var invalidChars = HostSettings.GetSetting("InvalidItemNameChars");
            if (!string.IsNullOrEmpty(invalidChars))
                rules.Add("It may not contain any of these characters: " + invalidChars);
            var pattern = HostSettings.GetSetting("ItemNameValidation");
            if (!string.IsNullOrWhiteSpace(pattern))
                rules.Add("It must match the regular expression " + pattern);
            rules.Add("It may be at most " + HostSettings.GetIntSetting("MaxItemNameLength", 100) + " characters long");
            return description + " " + string.Join(". ", rules) + ".";
        }
    }
}
