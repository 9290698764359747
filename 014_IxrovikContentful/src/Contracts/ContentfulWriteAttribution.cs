using Ixrovik.Content;
using Ixrovik.Extensions.Attribution;

namespace Ixrovik.Contentful.Contracts;

// Answers write attribution by delegating to the provider's own members.
internal sealed class ContentfulWriteAttribution : IWriteAttributionExtension
{
    private readonly ContentfulItemProvider _provider;

    /// <summary>
    /// The provider is required; every answer is delegated to it.
    /// </summary>
    public ContentfulWriteAttribution(ContentfulItemProvider provider) =>
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));

    // The linked writes refused on this person's behalf, as the provider answers them.
    public string? WriteRefusalFor(ActingSubject subject) => _provider.LinkedWriteRefusalFor(subject);
}
