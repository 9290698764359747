using System.Collections.Generic;
using System.Reflection;

namespace System.Web.Routing;

/// <summary>
/// Case-insensitive route values. Built from a dictionary or from an object's public properties
/// (the anonymous <c>new { controller = "Home" }</c> of a route registration). A missing key
/// reads as null.
/// </summary>
public class RouteValueDictionary : Dictionary<string, object>
{
    public RouteValueDictionary()
        : base(StringComparer.OrdinalIgnoreCase)
    {
    }

    public RouteValueDictionary(IDictionary<string, object> dictionary)
        : base(dictionary, StringComparer.OrdinalIgnoreCase)
    {
    }

    public RouteValueDictionary(object values)
        : base(StringComparer.OrdinalIgnoreCase)
    {
        if (values is IDictionary<string, object> dictionary)
        {
            foreach (var pair in dictionary)
            {
                this[pair.Key] = pair.Value;
            }

            return;
        }

        // Null gives an empty dictionary.
        if (values == null)
        {
            return;
        }

        foreach (var property in values.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.GetIndexParameters().Length == 0)
            {
                this[property.Name] = property.GetValue(values);
            }
        }
    }

    public new object this[string key]
    {
        get => TryGetValue(key, out var value) ? value : null;
        set => base[key] = value;
    }
}
