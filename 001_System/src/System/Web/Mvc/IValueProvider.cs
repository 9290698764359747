namespace System.Web.Mvc;

/// <summary>
/// Resolves named values from a request, used as a model-binding value source.
/// </summary>
public interface IValueProvider
{
    bool ContainsPrefix(string prefix);
    /// <summary>
    /// Returns null when the key has no value, unlike ContainsPrefix, which tests a prefix.
    /// </summary>
    ValueProviderResult? GetValue(string key);
}
