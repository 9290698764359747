using System.Security.Cryptography;
using System.Text;

namespace Ixrovik.ComponentProviders
{
    /// <summary>
    /// Mirrors a rendering definition with string fields; SettingsRevisionOf hashes only Parameters
    /// and RulesXml.
    /// </summary>
    public class ComponentPresentationData
    {
        public string? ItemID { get; set; }
        public string? UniqueId { get; set; }
        public string? Placeholder { get; set; }
        public string? Datasource { get; set; }
        public string? Parameters { get; set; }
        public string? RulesXml { get; set; }

        /// <summary>
        /// The settings revision of a placement (primitives 1.3): a hash over its
        /// Parameters AND Rules, which a rename or a move leaves exactly as they were
        /// and an edit of either one does not.
        ///
        /// Null when there is no definition or it has neither parameters nor rules;
        /// otherwise "set1." followed by the first 12 bytes of the SHA-256 hash, in hex.
        /// </summary>
        public static string? SettingsRevisionOf(ComponentPresentationData? definition)
        {
            // Null only when both are null; an empty string on either side still yields a hash.
            if (definition is null || definition is { Parameters: null, RulesXml: null })
                return null;
            using var sha = SHA256.Create();
            // The "|" joins the two fields, so Parameters "a" with no rules hashes differently
            // from rules "a" with no parameters.
            var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(
                (definition.Parameters ?? string.Empty) + "|" + (definition.RulesXml ?? string.Empty)));
            // The "set1." prefix names the scheme; 12 bytes become 24 hex chars, so a result is 29
            // characters.
            var sb = new StringBuilder("set1.");
            for (var i = 0; i < 12; i++)
                sb.Append(bytes[i].ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }
}
