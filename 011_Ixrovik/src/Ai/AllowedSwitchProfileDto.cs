/*
 * Wire shape naming a profile allowed for switching, by id and name.
 */
namespace Ixrovik.Ai
{
    [PreserveNames]
    public class AllowedSwitchProfileDto
    {
        public System.Guid Id { get; set; }

        public string Name { get; set; }
    }
}
