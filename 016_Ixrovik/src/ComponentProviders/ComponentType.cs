/*
 * Settable data holder for a component type: a Guid id plus optional name, icon, description,
 * group and thumbnail strings.
 */
namespace Ixrovik.ComponentProviders
{
    public class ComponentType
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? Icon { get; set; }
        public string? Description { get; set; }
        public string? GroupName { get; set; }
        public string? Thumbnail { get; set; }
    }
}
