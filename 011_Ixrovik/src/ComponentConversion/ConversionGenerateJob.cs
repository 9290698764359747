namespace Ixrovik.ComponentConversion;

/// <summary>Lists the existing fields/instructions and grabs each source's values</summary>
public sealed class ConversionGenerateJob
{
    /// <summary>The existing parent component about to be converted</summary>
    public string ComponentName { get; set; }

    /// <summary>Type of the data being converted from, used to read only field values</summary>
    public string SourceTypeName { get; set; }

    /// <summary>Type of the data being converted to</summary>
    public string TargetTypeName { get; set; }

    /// <summary>Compatible fields that already have instructions and values</summary>
    public System.Collections.Generic.List<ConversionGenerateSource> Sources { get; set; } = new System.Collections.Generic.List<ConversionGenerateSource>();

    /// <summary>Compatible fields that are still missing an instruction</summary>
    public System.Collections.Generic.List<ConversionGenerateTarget> Targets { get; set; } = new System.Collections.Generic.List<ConversionGenerateTarget>();
}
