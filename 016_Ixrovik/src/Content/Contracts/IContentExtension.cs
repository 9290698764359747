namespace Ixrovik.Content.Contracts;

/// <summary>
/// The common base of a store's optional extensions: what <see cref="IContentExtensions.Of{T}"/> hands out.
/// </summary>
public interface IContentExtension
{
}
