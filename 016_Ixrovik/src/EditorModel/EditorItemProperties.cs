namespace Ixrovik.EditorModel;

using System;
using System.Linq;
using Ixrovik.Content.Editor;

public static class EditorItemProperties
{
    /// <summary>Reads the configured item-property providers for an item, isolating a provider
    /// that throws so it neither fails the request nor hides the others. <typeparamref name="TLogSource"/>
    /// only keys the log.</summary>
    public static System.Collections.Generic.IReadOnlyList<EditorItemPropertyModel> Read<TLogSource>(
        Ixrovik.ComponentProviders.ContentItemReference item,
        System.Collections.Generic.IEnumerable<IItemPropertyProvider> providers,
        ITraceLog traceLog)
    {
        var properties = new System.Collections.Generic.List<EditorItemPropertyModel>();
        foreach (var provider in providers)
        {
            try
            {
                // A provider that returns null contributes nothing and does not stop the loop.
                var values = provider.GetProperties(item);
                if (values == null)
                {
                    continue;
                }
                // Null key, label and value become "", so each property reads as non-null
                // downstream.
                properties.AddRange(values.Select(property => new EditorItemPropertyModel
                {
                    Key = property.Key ?? string.Empty,
                    Label = property.Label ?? string.Empty,
                    Value = property.Value ?? string.Empty
                }));
            }
            catch (Exception ex)
            {
                // Only the warning is logged; properties from other providers, and from earlier
                // providers, are still returned.
                traceLog.Warn<TLogSource>("Error getting custom properties from provider " + provider.GetType().Name + ": " + ex.Message, ex);
            }
        }
        return properties;
    }
}
