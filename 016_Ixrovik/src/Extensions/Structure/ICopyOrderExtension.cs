using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Structure;

/// <summary>Predicts the native positions of promised copies below a parent.</summary>
public interface ICopyOrderExtension : IContentExtension
{
    /// <summary>Native slots of the named promised copies in response order, or the empty list when indeterminate.</summary>
    IReadOnlyList<int> NativeSlotsOf(ContentRef parent, IReadOnlyList<NamedSource> copies);
}
