using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Integrations;
using Ixrovik.Integrations;


namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>
/// The integration description an authorized projection serves, over the same space.
/// </summary>
internal sealed class ContentfulAuthorizedIntegrationDescription : IIntegrationDescriptionExtension
{
    private readonly ContentfulAuthorizedProjection _projection;

    /// <summary>Wrap <paramref name="projection"/>, the authorized face's shared state.</summary>
    public ContentfulAuthorizedIntegrationDescription(ContentfulAuthorizedProjection projection)
    {
        this._projection = projection;
    }

    /// <inheritdoc />
    public ContentIntegrationDescriptor DescribeIntegration()
    {
        // Describes the same projection the other authorized faces wrap, so the description and
        // the served data stay over one space.
        return this._projection.DescribeProjection();
    }
}
