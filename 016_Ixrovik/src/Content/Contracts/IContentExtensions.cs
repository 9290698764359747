namespace Ixrovik.Content.Contracts;

/// <summary>
/// Hands out the store's extension of type T.
/// </summary>
public interface IContentExtensions
{
    // Page Render Specifications render-target states and the
    // site-authorized read later use this native-facade member.
    T Of<T>(string storeId) where T : class, IContentExtension;
}
