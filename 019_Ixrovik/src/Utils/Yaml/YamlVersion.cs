/*
 * Holds one numbered version and its fields, ordered in sets by version number. It writes or reads
 * that version as a Version list item followed by an optional Fields map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sitecore.Data.Serialization;
using Sitecore.Data.Serialization.Yaml;

namespace Ixrovik.Utils.Yaml
{
	/// <summary>
	/// Based off of Sitecore's json model.
	/// </summary>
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

		public void WriteYaml(YamlWriter writer)
		{
			writer.WriteBeginListItem("Version", VersionNumber.ToString());
			if (Fields.Any())
			{
				writer.WriteMap("Fields");
				writer.IncreaseIndent();
				foreach (var field in Fields)
					field.WriteYaml(writer);
				writer.DecreaseIndent();
			}
		}

		public virtual bool ReadYaml(YamlReader reader)
		{
			var next = reader.PeekMap();
			if (next == null || !next.Value.Key.Equals("Version", StringComparison.Ordinal)) return false;
			// int.Parse throws on a non-numeric version value rather than returning false.
			VersionNumber = int.Parse(reader.ReadExpectedMap("Version"));
			var field = reader.PeekMap();
			// Fields is matched case-sensitively here. ReadMap consumes its header, and fields are
			// then read until YamlFieldValue.ReadYaml returns false.
			if (field != null && field.Value.Key.Equals("Fields", StringComparison.Ordinal))
			{
				reader.ReadMap();
				while (true)
				{
					var fv = new YamlFieldValue();
					if (fv.ReadYaml(reader))
						Fields.Add(fv);
					else
						break;
				}
			}
			return true;
		}
	}
}
