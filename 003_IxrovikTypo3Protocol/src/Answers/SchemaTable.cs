using System.Text.Json;

namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>
/// The page-8 form model (AB3.0 R-19) — carried as <c>application/json</c> on the first frame of the
/// Answer Batch replying to <c>table.schema</c> (protocol.md §5.9). Not a <see cref="ReadResult"/> kind:
/// it describes the form rather than a record.
/// </summary>
public sealed record SchemaTable(
	string Table,
	string Label,
	bool WorkspaceAware,
	bool LanguageAware,
	string? TypeField,
	string? LabelField,
	IReadOnlyList<SchemaRecordType> Types,
	IReadOnlyDictionary<string, SchemaField> Fields);
