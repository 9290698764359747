using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace System.Web.Mvc;

/// <summary>
/// The result of looking up one key against a value provider, including the
/// raw value and the attempted string form.
/// </summary>
public class ValueProviderResult
{
    public ValueProviderResult(object rawValue, string attemptedValue, CultureInfo culture)
    {
        RawValue = rawValue;
        AttemptedValue = attemptedValue;
        Culture = culture;
    }

    public object RawValue { get; }
    public string AttemptedValue { get; }
    public CultureInfo Culture { get; }
}

public abstract class ValueProviderFactory
{
    public abstract IValueProvider GetValueProvider(ControllerContext controllerContext);
}

/// <summary>
/// Case-insensitive dictionary value provider. A prefix matches the exact
/// key or any key starting with "prefix." or "prefix[".
/// </summary>
public class DictionaryValueProvider<TValue> : IValueProvider
{
    private readonly Dictionary<string, TValue> _values;
    private readonly CultureInfo _culture;

    public DictionaryValueProvider(IDictionary<string, TValue> dictionary, CultureInfo culture)
    {
        // The keys are copied into a new case-insensitive dictionary, so later changes to the
        // source dictionary are not seen. Keys that differ only by case make this constructor
        // throw.
        _values = new Dictionary<string, TValue>(dictionary, StringComparer.OrdinalIgnoreCase);
        _culture = culture;
    }

    /// <summary>
    /// For prefix "user", the keys "user", "User.Name" and "user[0]" match, but "username" does
    /// not.
    /// </summary>
    public bool ContainsPrefix(string prefix)
    {
        // This is a linear scan over all keys on every call.
        return _values.Keys.Any(key =>
            key.Equals(prefix, StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith(prefix + ".", StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith(prefix + "[", StringComparison.OrdinalIgnoreCase));
    }

    public ValueProviderResult GetValue(string key)
    {
        // A missing key gives null, while a key present with a null value gives a result whose
        // AttemptedValue is null.
        if (!_values.TryGetValue(key, out var value))
            return null;

        return new ValueProviderResult(value, value?.ToString(), _culture);
    }
}
