/*
 * Holds one language of a serialized item, with its unversioned fields and its versions. It reads
 * and writes that block through Sitecore's YamlReader and YamlWriter in a fixed order: Language,
 * optional Fields, then Versions.
 */
using System;
using System.Collections.Generic;
using Sitecore.Data.Serialization;
using Sitecore.Data.Serialization.Yaml;

namespace Ixrovik.Utils.Yaml
{
	/// <summary>
	/// Based off of Sitecore's json model.
	/// </summary>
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

		public int CompareTo(YamlLanguage other)
		{
			return string.Compare(Language, other.Language, StringComparison.Ordinal);
		}

		public void WriteYaml(YamlWriter writer)
		{
			// A language with no fields and no versions writes nothing; otherwise the Versions map
			// is written even when it has no entries.
			if (UnversionedFields.Count == 0 && Versions.Count == 0)
				return;
			writer.WriteBeginListItem("Language", Language);
			if (UnversionedFields.Count > 0)
			{
				writer.WriteMap("Fields");
				writer.IncreaseIndent();
				foreach (YamlFieldValue field in (IEnumerable<YamlFieldValue>) UnversionedFields)
					field.WriteYaml(writer);
				writer.DecreaseIndent();
			}

			writer.WriteMap("Versions");
			writer.IncreaseIndent();
			foreach (YamlVersion version in Versions)
				version.WriteYaml(writer);
			writer.DecreaseIndent();
		}

		public bool ReadYaml(YamlReader reader)
		{


			// Language comes first
			var next = reader.PeekMap();
			// Returns false before reading anything further if the next key is not exactly
			// Language.
			if (next == null || !next.Value.Key.Equals("Language", StringComparison.Ordinal)) return false;
			Language = reader.ReadExpectedMap("Language");

			// Then fields
			var fields = reader.PeekMap();
			// Unlike the Language key, Fields is matched ignoring case.
			if (fields != null && fields.Value.Key.Equals("Fields", StringComparison.OrdinalIgnoreCase))
			{
				reader.ReadExpectedMap("Fields");
				while (true)
				{
					var field = new YamlFieldValue();
					if (field.ReadYaml(reader))
						UnversionedFields.Add(field);
					else
						break;
				}
			}

			// Then versions
			reader.ReadExpectedMap("Versions");
			// Versions are read until YamlVersion.ReadYaml finds no Version key. The sorted set
			// keeps them ordered by number and drops a repeated number.
			while (true)
			{
				var version = new YamlVersion();
				if (version.ReadYaml(reader))
					Versions.Add(version);
				else
					break;
			}
			return true;
		}

	}
}
