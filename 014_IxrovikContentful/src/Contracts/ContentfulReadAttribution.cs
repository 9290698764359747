using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Attribution;

namespace Ixrovik.Contentful.Contracts;

// Answers read attribution by delegating to the provider's own members.
internal sealed class ContentfulReadAttribution : IReadAttributionExtension
{
    private readonly ContentfulItemProvider _provider;

    /// <summary>
    /// The provider is required; every answer is delegated to it.
    /// </summary>
    public ContentfulReadAttribution(ContentfulItemProvider provider) =>
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));

    public bool ReadsAsPerson => _provider.ReadsAsPerson;

    // The linked reads refused on this person's behalf, as the provider answers them.
    public string? ReadRefusalFor(ActingSubject subject) => _provider.LinkedReadRefusalFor(subject);
}
