using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Typo3.Protocol.Answers;

namespace Ixrovik.Typo3.Contracts;

/// <summary>
/// The schema the fetcher reported about itself, shaped for the questions this provider actually asks:
/// which tables exist, how the languages map to and from locale strings, which workflow stages are
/// named, and which tables are owned as child collections of a parent table.
/// </summary>
internal sealed class Typo3Schema
{
    private readonly Dictionary<string, SchemaTable> _tables;
    private readonly Dictionary<int, Typo3Language> _byId;
    private readonly Dictionary<string, Typo3Language> _byLocale;
    private readonly Dictionary<long, string> _stages;
    private readonly HashSet<string> _ownedTables;

    public Typo3Schema(ConnectorSchema answer)
    {
        Answer = answer ?? throw new ArgumentNullException(nameof(answer));

        // Rows without a name or named as the file table are dropped, and the first row wins among
        // duplicates, so the fixed file table below can never be shadowed.
        _tables = (answer.Tables ?? [])
            .Where(table => !string.IsNullOrEmpty(table.Table) && table.Table != Files)
            .GroupBy(table => table.Table, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        // The reported schema need not carry the file table at all. The file-metadata vocabulary
        // is fixed rather than read from any one site, so the provider owes it here.
        _tables[Files] = FileTable;

        _byId = [];
        var problems = new List<string>();
        foreach (var site in answer.Sites ?? [])
            foreach (var language in site.Languages ?? [])
            {
                // Languages without a locale or with a negative id are skipped silently rather
                // than reported.
                if (string.IsNullOrWhiteSpace(language.Locale) || language.LanguageId < 0) continue;
                var locale = language.Locale.Trim();
                // The first site to declare an id fixes its locale and title; later sites only add
                // a problem when their locale differs, compared without regard to case.
                if (_byId.TryGetValue(language.LanguageId, out var existing))
                {
                    if (!string.Equals(existing.Locale, locale, StringComparison.OrdinalIgnoreCase))
                        problems.Add($"language {language.LanguageId} is {existing.Locale} on one site and {locale} on site '{site.Identifier}'");
                    continue;
                }
                // An empty title falls back to the locale, so every language has a display name.
                _byId[language.LanguageId] = new Typo3Language(language.LanguageId, locale,
                    string.IsNullOrWhiteSpace(language.Title) ? locale : language.Title);
            }

        _byLocale = new Dictionary<string, Typo3Language>(StringComparer.OrdinalIgnoreCase);
        // Walking in id order makes the lower id keep a shared locale, so the winner does not
        // depend on site order. For example, ids 0 and 3 both "en-US" leave "en-US" naming 0 and
        // record one problem.
        foreach (var language in _byId.Values.OrderBy(language => language.Id))
        {
            if (!_byLocale.TryAdd(language.Locale, language))
                problems.Add($"locale {language.Locale} names languages {_byLocale[language.Locale].Id} and {language.Id}");
        }
        LanguageProblems = problems;
        // Locales follows the same order, so index i of Locales is the locale of Languages[i].
        Languages = _byId.Values.OrderBy(language => language.Id).ToArray();
        Locales = Languages.Select(language => language.Locale).ToArray();
        // Only id 0 counts as the default; without it the default locale is the empty string, not
        // null.
        DefaultLocale = _byId.TryGetValue(0, out var @default) ? @default.Locale : "";
        // A duplicated stage uid keeps its first title; a null title is stored as empty and
        // StageTitle then reports it as unnamed.
        _stages = (answer.Stages ?? []).GroupBy(stage => stage.Uid)
            .ToDictionary(group => group.Key, group => group.First().Title ?? "");
        // Only child table names are kept here; OwnerTablesOf rereads the raw answer because it
        // needs the parent names too.
        _ownedTables = (answer.Collections ?? []).Select(collection => collection.Child)
            .Where(child => !string.IsNullOrEmpty(child)).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>The schema's answer exactly as the fetcher sent it.</summary>
    public ConnectorSchema Answer { get; }

    /// <summary>One row per distinct language id, in identifier order.</summary>
    public IReadOnlyList<Typo3Language> Languages { get; }

    /// <summary>Locales in identifier order. Declaration order would reshuffle translation indices.</summary>
    public IReadOnlyList<string> Locales { get; }

    /// <summary>The locale of the default language, or empty when no site declares one.</summary>
    public string DefaultLocale { get; }

    /// <summary>Sites that disagree about what a language id or locale is called.</summary>
    public IReadOnlyList<string> LanguageProblems { get; }

    public IEnumerable<SchemaTable> Tables => _tables.Values;

    /// <summary>
    /// Lookups are ordinal and case-sensitive, matching how the table names were keyed.
    /// </summary>
    public SchemaTable? Table(string name) => name is not null && _tables.TryGetValue(name, out var table) ? table : null;

    /// <summary>True when some parent table's field reaches this table as a child collection, which is
    /// how <c>tt_content</c> is cascaded rather than edited on its own.</summary>
    public bool IsOwnedTable(string? table) => table is not null && _ownedTables.Contains(table);

    /// <summary>Every parent table that names <paramref name="table"/> as a child collection.</summary>
    public IReadOnlySet<string> OwnerTablesOf(string table) =>
        (Answer.Collections ?? []).Where(collection => collection.Child == table)
            .Select(collection => collection.Table).ToHashSet(StringComparer.Ordinal);

    /// <summary>True when the locale names a language this TYPO3 declares.</summary>
    public bool Declares(string? locale) => locale is not null && _byLocale.ContainsKey(locale);

    /// <summary>
    /// Locale lookups ignore case, so "de-de" finds the language declared as "de-DE"; Canonical
    /// relies on this to return the declared casing.
    /// </summary>
    public Typo3Language? LanguageOf(string? locale) => locale is not null && _byLocale.TryGetValue(locale, out var language) ? language : null;

    public string? LocaleOf(int id) => _byId.TryGetValue(id, out var language) ? language.Locale : null;

    /// <summary>Canonical casing and shape of a locale the connector declared, or null.</summary>
    public string? Canonical(string? locale) => LanguageOf(locale)?.Locale;

    /// <summary>
    /// A stage with an empty title is treated the same as an unknown stage.
    /// </summary>
    public string? StageTitle(long uid) => _stages.TryGetValue(uid, out var title) && title.Length > 0 ? title : null;

    /// <summary>The layout an identifier names, or null when no layout column declares it.</summary>
    public SchemaLayout? Layout(string? identifier) => string.IsNullOrEmpty(identifier)
        ? null
        : (Answer.Columns ?? []).FirstOrDefault(layout => string.Equals(layout.Layout, identifier, StringComparison.Ordinal));

    /// <summary>The storage a file-list reference names, or null when the connector did not report it.</summary>
    public SchemaStorage? Storage(long uid) =>
        (Answer.Storages ?? []).FirstOrDefault(storage => storage.Uid == uid);

    public const string Pages = "pages";
    public const string Content = "tt_content";
    public const string Files = "sys_file";
    public const string FileTypeKey = "sys_file";
    public const string FolderTypeKey = "folder";

    /// <summary>
    /// The fields Canvas asks a picture about, in the one order they are asked in. The order is part
    /// of the contract: titles, alternative texts and descriptions travel in parallel answer lists
    /// that only agree if everyone keeps this one. Do not reorder it.
    /// </summary>
    public static readonly IReadOnlyList<string> FileMetadata = ["title", "alternative", "description"];

    /// <summary>
    /// Every metadata field shares one shape and the "file-metadata" group and differs only in
    /// input type and label.
    /// </summary>
    private static SchemaField MetadataField(string type, string label) => new(
        type,
        label,
        "value",
        false,
        null,
        false,
        false,
        null,
        null,
        "file-metadata");

    /// <summary>
    /// The schema of the one file type Canvas asks metadata of. Its single form is the three metadata
    /// fields: they are all the provider can let the writer edit, and all it needs in order to ask.
    /// The <c>"file-metadata"</c> group is the marker Canvas tells this type's own fields apart by.
    /// </summary>
    private static SchemaTable FileTable { get; } = new(
        Files, "File", false, false, null, null,
        [new SchemaRecordType("", "File", FileMetadata, null, null, null)],
        new Dictionary<string, SchemaField>(StringComparer.Ordinal)
        {
            ["title"] = MetadataField("input", "Title"),
            ["alternative"] = MetadataField("text", "Alternative text"),
            ["description"] = MetadataField("text", "Description"),
        });
}
