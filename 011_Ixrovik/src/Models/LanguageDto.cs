/*
 * Describes one language for the client: language and country codes, a display name, an icon, and
 * a CanWrite flag.
 */
namespace Ixrovik.Models
{
    [PreserveNames]
    public class LanguageDto
    {
        public string LanguageCode { get; set; }
        public string CountryCode { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
        public bool CanWrite { get; set; }
    }
}
