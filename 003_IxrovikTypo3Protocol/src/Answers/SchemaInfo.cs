using System.Text.Json;

namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>
/// One parsed option in a select's <c>items</c> array.
/// <para>
/// <see cref="Value"/> is kept as the raw <see cref="JsonElement"/> so the exact
/// representation received can be round-tripped.
/// </para>
/// <para>
/// An option without a value is kept with <c>Value = null</c>.
/// </para>
/// </summary>
public sealed record SchemaItem(JsonElement? Value, string Label);

/// <summary>Single TYPO3 record type with its fields, tabs and optional per-field settings.</summary>
public sealed record SchemaRecordType(
    string Type,
    string Label,
    IReadOnlyList<string> Fields,
    IReadOnlyList<SchemaTab> Tabs,
    IReadOnlyDictionary<string, string>? ReadOnly = null,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? Config = null);

/// <summary>One backend layout and its columns.</summary>
public sealed record SchemaLayout(string Layout, string Title, IReadOnlyList<SchemaColumn> Columns);

/// <summary>Language-fallback chain for one language.</summary>
public sealed record SchemaLanguage(
    int LanguageId,
    string Title,
    string Locale,
    string Base,
    bool Enabled,
    string FallbackType,
    IReadOnlyList<int> Fallbacks);

/// <summary>
/// One site TYPO3 knows about, with its identifier, root page, base and languages.
/// </summary>
public sealed record SchemaSite(
    string Identifier,
    long RootPageId,
    string Base,
    IReadOnlyList<SchemaLanguage> Languages);

/// <summary>One workspace stage TYPO3 knows about.</summary>
public sealed record SchemaStage(long Uid, string Title);
