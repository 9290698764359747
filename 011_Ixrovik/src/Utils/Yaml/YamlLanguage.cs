/*
 * Holds one language of an item, with unversioned fields and numbered versions kept in sorted
 * sets. It reads and writes the language as one list item of the exchange format. Writing skips a
 * language that has neither fields nor versions. Reading returns false, consuming nothing, when
 * the next key is not Language.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Utils.Yaml;

public class YamlLanguage : IComparable<YamlLanguage>
{
    public YamlLanguage()
    {
        Versions = new SortedSet<YamlVersion>();
        UnversionedFields = new SortedSet<YamlFieldValue>();
    }

    public string Language { get; set; }
    public SortedSet<YamlVersion> Versions { get; }
    public SortedSet<YamlFieldValue> UnversionedFields { get; }

    /// <summary>
    /// The ordinal comparison puts "EN" before "en". Two languages with the same code compare
    /// equal, so a sorted set would keep only one of them.
    /// </summary>
    public int CompareTo(YamlLanguage other)
    {
        return string.Compare(Language, other.Language, StringComparison.Ordinal);
    }

    public void WriteYaml(IYamlItemWriter writer)
    {
        if (UnversionedFields.Count == 0 && Versions.Count == 0)
        {
            return;
        }

        writer.WriteBeginListItem("Language", Language);

        if (UnversionedFields.Count > 0)
        {
            writer.WriteMap("Fields");
            writer.IncreaseIndent();
            foreach (YamlFieldValue fv in UnversionedFields)
            {
                fv.WriteYaml(writer);
            }
            writer.DecreaseIndent();
        }

        // ReadYaml always reads a Versions key after the optional Fields. For that reason, the key
        // is written even when only unversioned fields exist.
        writer.WriteMap("Versions");
        writer.IncreaseIndent();
        foreach (YamlVersion v in Versions)
        {
            v.WriteYaml(writer);
        }
        writer.DecreaseIndent();
    }

    public bool ReadYaml(IYamlItemReader reader)
    {
        var languageKey = reader.PeekMap();
        if (!languageKey.HasValue || !languageKey.Value.Key.Equals("Language", StringComparison.Ordinal))
        {
            return false;
        }

        Language = reader.ReadExpectedMap("Language");

        var maybeFields = reader.PeekMap();
        // Fields matches case-insensitively here, unlike Language and Versions. The loop ends at
        // the first entry that YamlFieldValue.ReadYaml rejects.
        if (maybeFields.HasValue && maybeFields.Value.Key.Equals("Fields", StringComparison.OrdinalIgnoreCase))
        {
            reader.ReadExpectedMap("Fields");
            while (true)
            {
                var fv = new YamlFieldValue();
                if (!fv.ReadYaml(reader))
                {
                    break;
                }

                UnversionedFields.Add(fv);
            }
        }

        reader.ReadExpectedMap("Versions");
        while (true)
        {
            var version = new YamlVersion();
            if (!version.ReadYaml(reader))
            {
                break;
            }

            Versions.Add(version);
        }

        return true;
    }
}
