using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Integrations;
using Ixrovik.Integrations;

namespace Ixrovik.Contentful.Contracts;

/// <summary>
/// The Contentful mount's <b>integration information</b>: a card naming what an
/// Integrations-backed consumer program would vet in this space — its organization,
/// environment, content model, and environment aliases.
/// <para>
/// <see cref="Over(IContentfulMountAccessor)"/> describes the space through the mount
/// accessor; <see cref="Over(ContentfulItemProvider)"/> through an already-owned provider.
/// </para>
/// </summary>
public sealed class ContentfulIntegrationDescription : IIntegrationDescriptionExtension
{
    private readonly Func<ContentIntegrationDescriptor> _describe;

    private ContentfulIntegrationDescription(Func<ContentIntegrationDescriptor> describe)
    {
        _describe = describe;
    }

    public static ContentfulIntegrationDescription Over(IContentfulMountAccessor mount)
    {
        ArgumentNullException.ThrowIfNull(mount);
        // The provider is looked up through the accessor on every call rather than captured, so
        // each description reflects the currently mounted provider.
        return new ContentfulIntegrationDescription(() =>
            mount.Read(provider => provider.DescribeSpace()));
    }

    /// <summary>Over an already-owned <see cref="ContentfulItemProvider"/>.</summary>
    public static ContentfulIntegrationDescription Over(ContentfulItemProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        // Bound once to this provider instance; later remounts are not followed.
        return new ContentfulIntegrationDescription(provider.DescribeSpace);
    }

    public ContentIntegrationDescriptor DescribeIntegration()
    {
        return _describe();
    }
}
