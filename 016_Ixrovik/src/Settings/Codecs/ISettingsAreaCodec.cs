/*
 * Contract for one settings area's codec. Each codec reports a key, an area and a kind, and turns
 * shipped and stored document lists into one effective list. It also classifies a single document
 * for import and computes prune actions against embedded documents.
 */
using System.Collections.Generic;
using Ixrovik.Settings.Sql;

namespace Ixrovik.Settings.Codecs;

public interface ISettingsAreaCodec
{
	string Key { get; }

	string Area { get; }

	SettingsAreaCodecKind Kind { get; }

	PreparedSettingsDocuments Prepare(IReadOnlyList<SettingsDocument> documents);

	IReadOnlyList<SettingsDocument> Effective(
		IReadOnlyList<SettingsDocument> shipped,
		IReadOnlyList<SettingsDocument> stored
	);

	/// <summary>
	/// This overload takes shipped documents already run through Prepare instead of the raw list.
	/// </summary>
	IReadOnlyList<SettingsDocument> Effective(
		PreparedSettingsDocuments shipped,
		IReadOnlyList<SettingsDocument> stored
	);

	SettingsImportClassification ClassifyForImport(
		IReadOnlyList<SettingsDocument> shipped,
		SettingsDocument itemValue
	);

	IReadOnlyList<SettingsPruneAction> PruneAgainst(
		IReadOnlyList<SettingsDocument> embedded,
		IReadOnlyList<SettingsDocument> stored
	);
}
