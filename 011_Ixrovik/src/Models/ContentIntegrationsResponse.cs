#nullable disable
using System.Collections.Generic;

namespace Ixrovik.Models;

/// <summary>The content integrations the platform has mounted.</summary>
[PreserveNames]
public class ContentIntegrationsResponse
{
    public List<ContentIntegrationDto> Integrations { get; set; }
}
