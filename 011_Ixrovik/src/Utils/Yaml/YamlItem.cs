/*
 * Holds one item's YAML form and converts it both ways. WriteYaml emits ID, Parent, Template and
 * Path, then DB and BranchID only when set, then the SharedFields and Languages sections, with
 * each child writing itself. ReadYaml expects that same order: it reads the four required keys,
 * then peeks for each optional key in turn. Sorted sets keep the children in their own comparison
 * order, so repeated writes come out the same.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Utils.Yaml;

/// <summary>
/// One item as a YAML document holds it: its identity, parent, template and path, the store it
/// was taken from, its shared fields and its languages with their versions.
/// </summary>
public class YamlItem
{
    public YamlItem()
    {
        // These get-only sets are the only instances; ReadYaml adds to them without clearing, so
        // reading twice into one item merges the entries.
        SharedFields = new SortedSet<YamlFieldValue>();
        Languages = new SortedSet<YamlLanguage>();
    }

    public Guid Id { get; set; }
    public Guid ParentId { get; set; }
    public Guid TemplateId { get; set; }
    public string Path { get; set; }
    public string DatabaseName { get; set; }
    public Guid BranchId { get; set; }
    public SortedSet<YamlFieldValue> SharedFields { get; }
    public SortedSet<YamlLanguage> Languages { get; }

    public void WriteYaml(IYamlItemWriter writer)
    {
        writer.WriteMap("ID", Id.ToString("D"));
        writer.WriteMap("Parent", ParentId.ToString("D"));
        writer.WriteMap("Template", TemplateId.ToString("D"));
        writer.WriteMap("Path", Path);

        // DB and BranchID are written only when they say something.
        if (!string.IsNullOrEmpty(DatabaseName))
        {
            writer.WriteMap("DB", DatabaseName);
        }

        // An empty branch is left out, and a read that finds no BranchID leaves Guid.Empty, so the
        // value survives a round trip.
        if (BranchId != Guid.Empty)
        {
            writer.WriteMap("BranchID", BranchId.ToString("D"));
        }

        if (SharedFields.Count > 0)
        {
            writer.WriteMap("SharedFields");
            writer.IncreaseIndent();
            foreach (YamlFieldValue fv in SharedFields)
            {
                fv.WriteYaml(writer);
            }
            writer.DecreaseIndent();
        }

        if (Languages.Count > 0)
        {
            writer.WriteMap("Languages");
            writer.IncreaseIndent();
            foreach (YamlLanguage language in Languages)
            {
                language.WriteYaml(writer);
            }
            writer.DecreaseIndent();
        }
    }

    public void ReadYaml(IYamlItemReader reader)
    {
        Id = reader.ReadExpectedGuidMap("ID");
        ParentId = reader.ReadExpectedGuidMap("Parent");
        TemplateId = reader.ReadExpectedGuidMap("Template");
        Path = reader.ReadExpectedMap("Path");

        // Optional keys are peeked in written order (DB, BranchID, SharedFields, Languages); a key
        // found out of that order is left unread.
        var next = reader.PeekMap();
        if (next.HasValue && next.Value.Key.Equals("DB", StringComparison.Ordinal))
        {
            DatabaseName = reader.ReadExpectedMap("DB");
            next = reader.PeekMap();
        }

        if (next.HasValue && next.Value.Key.Equals("BranchID", StringComparison.Ordinal))
        {
            BranchId = reader.ReadExpectedGuidMap("BranchID");
            next = reader.PeekMap();
        }

        if (next.HasValue && next.Value.Key.Equals("SharedFields", StringComparison.Ordinal))
        {
            reader.ReadMap();
            while (true)
            {
                var fv = new YamlFieldValue();
                // Stops at the first entry whose key is not ID; an entry whose id is already in
                // the set is dropped by Add.
                if (!fv.ReadYaml(reader))
                {
                    break;
                }

                SharedFields.Add(fv);
            }

            // Peeks again so the Languages check sees the key after the last field entry.
            next = reader.PeekMap();
        }

        if (next.HasValue && next.Value.Key.Equals("Languages", StringComparison.Ordinal))
        {
            reader.ReadMap();
            while (true)
            {
                var language = new YamlLanguage();
                if (!language.ReadYaml(reader))
                {
                    break;
                }

                Languages.Add(language);
            }
        }
    }
}
