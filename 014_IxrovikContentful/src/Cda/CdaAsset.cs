using System.Text.Json;

namespace Ixrovik.Contentful.Cda;

/// <summary>A Contentful asset: its <c>sys</c> block and its field values by field id and locale.</summary>
public sealed class CdaAsset
{
    public CdaSys Sys { get; set; } = new();

    public Dictionary<string, Dictionary<string, JsonElement>> Fields { get; set; } = new();
}
