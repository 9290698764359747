namespace Ixrovik.ComponentConversion
{
    /// <summary>
    /// A source field the user can map onto a target field; in a merge it names its component.
    /// </summary>
    public sealed class ConversionSourceOption
    {
        public string? Key { get; set; }
        public string? ComponentId { get; set; }
        public string? ComponentName { get; set; }
        public Guid FieldId { get; set; }
        public string? Name { get; set; }
        public string? DisplayName { get; set; }
        public string? Type { get; set; }
        public string? Section { get; set; }
    }
}
