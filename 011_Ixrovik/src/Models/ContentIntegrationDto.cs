#nullable disable
using System;
using System.Collections.Generic;

namespace Ixrovik.Models;

/// <summary>
/// One mounted content integration: its databases, capabilities, health and details, and the
/// sources it is made of.
/// </summary>
[PreserveNames]
public class ContentIntegrationDto
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Kind { get; set; }
    public string Description { get; set; }
    public List<string> Databases { get; set; }
    public bool CanWrite { get; set; }
    public List<string> Capabilities { get; set; }

    /// <summary>"ready", "notConfigured", "unavailable" or "resyncRequired".</summary>
    public string Health { get; set; }
    public string HealthDetail { get; set; }
    public DateTime? LastRefreshUtc { get; set; }
    public List<ContentIntegrationDetailDto> Details { get; set; }
    public List<ContentIntegrationDto> Sources { get; set; }
}
