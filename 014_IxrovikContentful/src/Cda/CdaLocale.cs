namespace Ixrovik.Contentful.Cda;

/// <summary>A locale of a Contentful environment: its code, name, fallback and whether it is the default.</summary>
public sealed class CdaLocale
{
    public string Code { get; set; } = "";

    public string Name { get; set; } = "";

    public string? FallbackCode { get; set; }

    public bool Default { get; set; }
}
