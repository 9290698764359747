/*
 * Carries a site's display name and nothing else.
 */
namespace Ixrovik.Models
{
    [PreserveNames]
    public class SiteDto
    {
        public string Name { get; set; }
    }
}
