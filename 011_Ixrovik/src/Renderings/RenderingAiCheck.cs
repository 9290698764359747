using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Ixrovik.Renderings;

/// <summary>One finding of the AI check of a rendering's code.</summary>
public sealed class RenderingAiCheckFinding
{
    [JsonProperty("severity")]
    public string? Severity { get; set; }

    [JsonProperty("title")]
    public string? Title { get; set; }

    [JsonProperty("detail")]
    public string? Detail { get; set; }

    [JsonProperty("source")]
    public string? Source { get; set; }

    [JsonProperty("line")]
    public int? Line { get; set; }

    [JsonProperty("excerpt")]
    public string? Excerpt { get; set; }
}

/// <summary>What the AI check reports on a rendering's code.</summary>
public sealed class RenderingAiCheckReport
{
    public string? Summary { get; set; }

    /// <summary>The number of high-severity findings.</summary>
    public int HighCount => Findings.Count(f => f.Severity == "high");

    /// <summary>
    /// Findings starts as an empty list, so HighCount is 0 when nothing is reported, unless the
    /// list is set to null.
    /// </summary>
    public List<RenderingAiCheckFinding> Findings { get; set; } = new List<RenderingAiCheckFinding>();
}
