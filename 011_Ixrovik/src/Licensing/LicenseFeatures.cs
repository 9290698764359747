/*
 * Names the license features as lowercase string constants, so code that checks a license compares
 * against one fixed set of values.
 */
namespace Ixrovik.Licensing
{
    /// <summary>
    /// Known Ixrovik license feature names.
    /// </summary>
    public static class LicenseFeatures
    {
        public const string Full = "full";
        public const string Ai = "ai";
        public const string Translation = "translation";
        public const string PageWizard = "page-wizard";
        public const string Reviews = "reviews";
        public const string Minimal = "minimal";
    }
}
