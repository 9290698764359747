using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Places;

/// <summary>Confirms whether derived places follow their content.</summary>
public interface IDerivedPlacesExtension : IContentExtension
{
    /// <summary>True once the backend's derivation serves covering places.</summary>
    bool PlacesFollowContent { get; }
}
