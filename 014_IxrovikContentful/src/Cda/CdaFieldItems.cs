namespace Ixrovik.Contentful.Cda;

/// <summary>The shape of one item of an <c>Array</c> field: its type, link type and validations.</summary>
public sealed class CdaFieldItems
{
    public string Type { get; set; } = "";

    public string? LinkType { get; set; }

    public List<CdaValidation>? Validations { get; set; }
}
