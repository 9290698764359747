/*
 * Holds one numbered version of an item, with its fields in a sorted set, and reads or writes it
 * as one list item. Versions order by number, so equal numbers compare equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Utils.Yaml;

public class YamlVersion : IComparable<YamlVersion>
{
    public YamlVersion()
    {
        Fields = new SortedSet<YamlFieldValue>();
    }

    public int VersionNumber { get; set; }
    public SortedSet<YamlFieldValue> Fields { get; }

    public int CompareTo(YamlVersion other)
    {
        return VersionNumber.CompareTo(other.VersionNumber);
    }

    public void WriteYaml(IYamlItemWriter writer)
    {
        // The Fields key is omitted when there are no fields. ReadYaml treats the key as optional,
        // so such a version still round-trips.
        writer.WriteBeginListItem("Version", VersionNumber.ToString());
        if (Fields.Any())
        {
            writer.WriteMap("Fields");
            writer.IncreaseIndent();
            foreach (YamlFieldValue fv in Fields)
            {
                fv.WriteYaml(writer);
            }
            writer.DecreaseIndent();
        }
    }

    public virtual bool ReadYaml(IYamlItemReader reader)
    {
        var versionKey = reader.PeekMap();
        if (!versionKey.HasValue || !versionKey.Value.Key.Equals("Version", StringComparison.Ordinal))
        {
            return false;
        }

        // int.Parse uses the current culture and throws on a non-numeric value instead of
        // returning false.
        VersionNumber = int.Parse(reader.ReadExpectedMap("Version"));

        var maybeFields = reader.PeekMap();
        // Unlike YamlLanguage, the Fields key must match case-sensitively here.
        if (maybeFields.HasValue && maybeFields.Value.Key.Equals("Fields", StringComparison.Ordinal))
        {
            // ReadMap consumes the Fields key that was already peeked. The loop then stops at the
            // first entry that is not a field.
            reader.ReadMap();
            while (true)
            {
                var fv = new YamlFieldValue();
                if (!fv.ReadYaml(reader))
                {
                    break;
                }

                Fields.Add(fv);
            }
        }

        return true;
    }
}
