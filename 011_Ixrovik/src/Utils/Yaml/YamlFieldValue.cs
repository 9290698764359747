using System;
using System.Collections.Generic;

namespace Ixrovik.Utils.Yaml;

/// <summary>
/// One field value of a YAML item, named by the field's id. Ordered by Id, so a SortedSet of
/// values writes in a stable order and keeps one value per field.
/// </summary>
public class YamlFieldValue : IComparable<YamlFieldValue>
{
    /// <summary>
    /// Keys a field entry may carry between its ID and its Value that describe the value for a
    /// reader (the field's name, its type, a blob id); they are read past, not kept.
    /// </summary>
    private static readonly HashSet<string> DescriptiveKeys = new(StringComparer.Ordinal) { "Hint", "Type", "BlobID" };

    public Guid Id { get; set; }
    public string Value { get; set; }

    public int CompareTo(YamlFieldValue other)
    {
        return Id.CompareTo(other.Id);
    }

    public void WriteYaml(IYamlItemWriter writer)
    {
        writer.WriteBeginListItem("ID", Id.ToString("D"));
        writer.WriteMap("Value", Value);
    }

    public bool ReadYaml(IYamlItemReader reader)
    {
        var idKey = reader.PeekMap();
        // Returns false without consuming, which ends the caller's Fields loop.
        if (!idKey.HasValue || !idKey.Value.Key.Equals("ID", StringComparison.Ordinal))
        {
            return false;
        }

        Id = reader.ReadExpectedGuidMap("ID");

        while (true)
        {
            var next = reader.PeekMap();
            if (!next.HasValue || !DescriptiveKeys.Contains(next.Value.Key))
            {
                break;
            }

            reader.ReadMap();
        }

        // Throws when the Value key is absent.
        Value = reader.ReadExpectedMap("Value");
        return true;
    }
}
