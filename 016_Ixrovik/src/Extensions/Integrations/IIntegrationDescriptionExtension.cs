using Ixrovik.Content.Contracts;
using Ixrovik.Integrations;

namespace Ixrovik.Extensions.Integrations;

/// <summary>A self-describing integration.</summary>
public interface IIntegrationDescriptionExtension : IContentExtension
{
    /// <summary>The integration's descriptor.</summary>
    ContentIntegrationDescriptor DescribeIntegration();
}
