namespace Ixrovik.Contentful.Cda;

/// <summary>The <c>regexp</c> rule of a Contentful validation.</summary>
public sealed class CdaRegexp
{
    public string Pattern { get; set; } = "";

    public string? Flags { get; set; }
}
