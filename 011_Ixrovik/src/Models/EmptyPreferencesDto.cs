/*
 * Declares a preferences DTO with no members; it serializes as an empty JSON object.
 */
namespace Ixrovik.Models
{
    [PreserveNames]
    public class EmptyPreferencesDto
    {
    }
}
