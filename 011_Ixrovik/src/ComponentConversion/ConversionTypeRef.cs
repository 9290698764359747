namespace Ixrovik.ComponentConversion
{
    /// <summary>
    /// A component type by id and name.
    /// </summary>
    public sealed class ConversionTypeRef
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
    }
}
