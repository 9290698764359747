using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Lookup;

/// <summary>Resolves a lookup source's named child items as ordered id-label pairs — owned by the native Sitecore behaviour.</summary>
public interface INameValueMapExtension : IContentExtension
{
    /// <summary>
    /// Returns ordered id-label pairs as a list, not a dictionary, so the lookup source's child
    /// order survives.
    /// </summary>
    IReadOnlyList<KeyValuePair<string, string>> NameValueMap(global::Ixrovik.Content.Contracts.ContentRef context, string lookupSource);
}
