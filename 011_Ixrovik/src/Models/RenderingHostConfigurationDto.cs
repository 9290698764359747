#nullable disable
using System.Collections.Generic;

namespace Ixrovik.Models;

/// <summary>
/// One configured rendering host with where its configuration came from and whether it answered
/// the status probe.
/// </summary>
[PreserveNames]
public class RenderingHostConfigurationDto
{
    public string Name { get; set; }
    public string Url { get; set; }

    /// <summary>"direct" or "proxy".</summary>
    public string Mode { get; set; }

    /// <summary>"online" or "offline".</summary>
    public string Status { get; set; }
    public List<string> Sites { get; set; }
    public string SourcePath { get; set; }
    public string ConfigurationSource { get; set; }
    public string ConfigurationKey { get; set; }
}
