/*
 * Wire shape naming an allowed skill by id and name.
 */
namespace Ixrovik.Ai
{
    [PreserveNames]
    public class AllowedSkillDto
    {
        public System.Guid Id { get; set; }

        public string Name { get; set; }
    }
}
