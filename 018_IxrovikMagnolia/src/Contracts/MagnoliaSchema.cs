using System.Collections.Generic;
using System.Linq;
using Ixrovik.Magnolia.Protocol.Answers;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>The live schema, indexed for use — built from the connector's fresh answer.</summary>
internal sealed class MagnoliaSchema
{
    private readonly Dictionary<string, SchemaTemplate> _templates;
    private readonly Dictionary<string, SchemaForm> _forms;
    private readonly IReadOnlyDictionary<string, string> _formMap;
    private readonly List<SchemaContentType> _contentTypes;
    private readonly Dictionary<string, SchemaContentType> _byWorkspace;
    private readonly HashSet<string> _owned;
    private readonly Dictionary<string, string> _suffixes;

    public MagnoliaSchema(ConnectorSchema wire)
    {
        System.ArgumentNullException.ThrowIfNull(wire);

        // The instance's dialect, verbatim — every locale it declares and every suffix
        // its store gives localized data under. No BCP-47, no assumed separator, no
        // invented default: a module module-per-region install says "de/_de/_en", and
        // that is the grammar, because no other grammar is the truth.
        var stated = (wire.Site?.Locales ?? System.Array.Empty<SchemaLocale>())
            .Where(l => !string.IsNullOrWhiteSpace(l.Code))
            .GroupBy(l => l.Code.Trim(), System.StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First()).ToList();
        // Codes are trimmed and deduplicated case-insensitively, keeping the first spelling, so
        // "DE" after "de" is dropped.
        var declared = stated.Select(l => l.Code.Trim()).ToList();
        // An explicit site default wins. Failing that, the first declared code is used, and ""
        // when nothing was declared. An empty default matches no locale, so every localized
        // property then gets suffixed.
        DefaultLocale =
            !string.IsNullOrWhiteSpace(wire.Site?.Default) ? wire.Site!.Default.Trim() :
            declared.FirstOrDefault()
            ?? "";

        if (DefaultLocale.Length > 0 &&
            !declared.Contains(DefaultLocale, System.StringComparer.OrdinalIgnoreCase))
        {
            // A default the site did not list is put first, so that Locales, Declares and the
            // suffix table all know it.
            declared.Insert(0, DefaultLocale);
        }

        Locales = declared;

        // A locale equal to the default maps to an empty suffix. Any other locale takes its stated
        // suffix when that is non-empty, otherwise "_" plus its code. With default "de" and "en"
        // stated without a suffix, this gives de→"" and en→"_en". Lookups ignore case.
        _suffixes = declared.ToDictionary(
            code => code,
            code => string.Equals(code, DefaultLocale, System.StringComparison.OrdinalIgnoreCase)
                ? ""
                : stated.FirstOrDefault(l => string.Equals(l.Code.Trim(), code,
                                  System.StringComparison.OrdinalIgnoreCase))?.Suffix
                  is { Length: > 0 } id ? id : "_" + code,
            System.StringComparer.OrdinalIgnoreCase);
        SiteName = string.IsNullOrWhiteSpace(wire.Site?.Name) ? null : wire.Site!.Name.Trim();

        // Template and form ids are matched case-sensitively and the first of a duplicate set
        // wins, unlike locales, which ignore case.
        _templates = (wire.Templates ?? System.Array.Empty<SchemaTemplate>())
            .Where(t => !string.IsNullOrWhiteSpace(t.Id))
            .GroupBy(t => t.Id, System.StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), System.StringComparer.Ordinal);
        _forms = (wire.Forms ?? System.Array.Empty<SchemaForm>())
            .Where(f => !string.IsNullOrWhiteSpace(f.Id))
            .GroupBy(f => f.Id, System.StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), System.StringComparer.Ordinal);
        // The map is used as received, so its key comparison is whatever the answer's dictionary
        // uses.
        _formMap = wire.FormMap ?? new Dictionary<string, string>();

        // Types lacking a workspace or an id are skipped. Of duplicate ids the first wins,
        // whatever its workspace.
        _contentTypes = (wire.ContentTypes ?? System.Array.Empty<SchemaContentType>())
            .Where(c => !string.IsNullOrWhiteSpace(c.Workspace) && !string.IsNullOrWhiteSpace(c.Id))
            .GroupBy(c => c.Id, System.StringComparer.Ordinal)
            .Select(g => g.First())
            .ToList();
        // Only the first content type per workspace, in wire order after id deduplication, becomes
        // the workspace's entry. The rest are reachable through ContentTypeOf(workspace,
        // nodeType).
        _byWorkspace = _contentTypes
            .GroupBy(c => c.Workspace, System.StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), System.StringComparer.Ordinal);

        var nt = wire.NodeTypes;
        // When node types are listed, only those flagged owned count. Otherwise the rule's types,
        // or the built-in defaults, are used, with mgnl:area and mgnl:component always added. The
        // set absorbs the duplicates this produces.
        IEnumerable<string> own = nt is { Count: > 0 }
            ? nt.Where(t => t.Owned).Select(t => t.Name)
            : (wire.OwnedRule?.Types is { Count: > 0 } ruleTypes ? ruleTypes : DefaultOwnedTypes).Concat(new[] { "mgnl:area", "mgnl:component" });
        _owned = new HashSet<string>(own, System.StringComparer.Ordinal);
        // A content node type declared as a type is always owned, whatever the rule says.
        foreach (var t in wire.OwnedRule?.Types ?? System.Array.Empty<string>())
        {
            _owned.Add(t);
        }

        // A workspace is only as much as the schema named. `website` and `dam` are the
        // only pair every Magnolia instance has by definition; anything beyond comes
        // from the instance's own answer. No hardcoded module list, no fallback that
        // invents a workspace the app never said existed.
        IEnumerable<string> named = wire.Workspaces is { Count: > 0 } wss
            ? wss
            : ["website", "dam", .. _byWorkspace.Keys];
        // Blank names are dropped, and repeats are removed case-sensitively with the first
        // position kept.
        Workspaces = named.Where(w => !string.IsNullOrWhiteSpace(w))
            .Distinct(System.StringComparer.Ordinal).ToArray();
    }

    /// <summary>The workspaces the schema declared. Nothing else is declared.</summary>
    public IReadOnlyList<string> Workspaces { get; }

    /// <summary>The schema's site name as the connector reported it; <c>null</c> when
    /// the schema had none.</summary>
    public string? SiteName { get; }

    /// <summary>The <b>complete</b> locale grammar of the instance, the connector's own
    /// verbatim — <c>de</c>, <c>_de</c>, <c>_en</c> for the proxy configuration this
    /// serves. Order and spelling are the instance's and are never re-shaped: a default
    /// that isn't listed is inserted, a code is not re-cased, nothing is prefixed or
    /// sorted. Empty is the honest answer when the schema declared no site.</summary>
    public IReadOnlyList<string> Locales { get; }

    /// <summary>The suffix the instance stores a locale's data under, exactly as it wrote
    /// it — <c>_de</c>, or the site's document <c>propertySuffix</c> where the instance
    /// stated one (a <c>.</c> or none at all must round-trip). The default takes none;
    /// a locale the instance never named falls back to <c>_{locale}</c>, the convention
    /// this grammar suffix is formed under.</summary>
    public string SuffixOf(string locale) =>
        _suffixes.TryGetValue(locale, out var suffix) ? suffix : "_" + locale;

    /// <summary>The default site locale's code — the one an unscoped reference resolves
    /// to, and the one never suffixed.</summary>
    public string DefaultLocale { get; }

    /// <summary>The configured content types, needed as written, never re-cased.</summary>
    public IReadOnlyCollection<SchemaContentType> ContentTypes => _contentTypes;

    public IReadOnlyCollection<SchemaTemplate> Templates => _templates.Values;

    /// <summary>Whether a workspace is one of the workspaces the schema declared.</summary>
    public bool Allows(string workspace) =>
        Workspaces.Contains(workspace, System.StringComparer.Ordinal);

    public SchemaTemplate? Template(string? id) =>
        id is not null && _templates.TryGetValue(id, out var t) ? t : null;

    public SchemaForm? Form(string? id) =>
        id is not null && _forms.TryGetValue(id, out var f) ? f : null;

    /// <summary>
    /// The form a template declares through its dialog — the mapping the connector
    /// reports, read first since it is the sharper grain (several templates may open
    /// one dialog). The `.properties` declaration remains the fallback, so a schema
    /// carrying no formMap reads exactly as before.
    /// </summary>
    public SchemaForm? FormOfTemplate(string templateId)
    {
        // A mapped form id that names no known form is ignored rather than returned as null, so
        // the template's own dialog still gets a chance.
        if (templateId is not null && _formMap.TryGetValue(templateId, out var formId) &&
            Form(formId) is { } f)
        {
            return f;
        }

        return Form(Template(templateId)?.Dialog);
    }

    /// <summary>The content type behind a workspace — by the connector's own id, which
    /// for the built-in pair is the workspace name itself.</summary>
    public SchemaContentType? ContentTypeOf(string workspace) =>
        _byWorkspace.TryGetValue(workspace, out var c) ? c : null;

    /// <summary>
    /// The content type for a primary node type <b>within</b> a workspace — the
    /// connector's more specific rule (<c>subtype</c>, <c>subNodes</c>, a
    /// <c>parentType</c>). Falls back to the workspace default (a type naming no node
    /// type), then the first type carried in the workspace.
    /// </summary>
    public SchemaContentType? ContentTypeOf(string workspace, string? nodeType)
    {
        // Candidates strictly within the workspace — never across it.
        var candidates = _contentTypes.Where(type =>
            System.StringComparer.Ordinal.Equals(type.Workspace, workspace)).ToList();
        // The order is an exact node-type match, then a type naming no node type, then the
        // workspace's first type. An empty or null nodeType skips straight to the second step.
        return candidates.FirstOrDefault(type =>
                nodeType is { Length: > 0 } && System.StringComparer.Ordinal.Equals(type.NodeType, nodeType)) ??
            candidates.FirstOrDefault(type => string.IsNullOrWhiteSpace(type.NodeType)) ??
            candidates.FirstOrDefault();
    }

    /// <summary>
    /// The dialog that governs a content type — named explicitly where the connector
    /// stated one, then through the connector's form mapping, then read through the
    /// type's own name where the instance declared the documented pair by convention
    /// (website/websiteSubNode, dam/damAsset). A stated form always wins.
    /// </summary>
    public SchemaForm? FormOfContentType(SchemaContentType type)
    {
        System.ArgumentNullException.ThrowIfNull(type);

        // The order is the type's stated form, then the form map keyed by the type id, then a form
        // whose id equals the type id. The first that resolves to a known form wins.
        return Form(type.Form)
            ??
            (_formMap.TryGetValue(type.Id, out var formId) ? Form(formId) : null)
            ?? Form(type.Id);
    }

    /// <summary>
    /// Node-type names are compared case-sensitively.
    /// </summary>
    public bool IsOwned(string primaryType) => _owned.Contains(primaryType);

    /// <summary>
    /// Whether the instance declared this locale verbatim — the schema is the complete
    /// grammar, so membership is the answer, not a shape.
    /// </summary>
    public bool Declares(string locale) =>
        !string.IsNullOrWhiteSpace(locale) &&
        Locales.Contains(locale, System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The declared spelling of a locale as the connector wrote it, or <c>null</c> when
    /// the instance never named it. Used to present a locale under the instance's own
    /// spelling — a `de-DE` install reports `de-DE`, never a reconstructed code.
    /// </summary>
    public string? LocaleSpelling(string locale) =>
        locale is null ? null
        : Locales.FirstOrDefault(l => string.Equals(l, locale,
            System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A content type's data property as stored for a locale: the default locale is
    /// stored under itself, every other locale under the field suffixed with the
    /// instance's own verbatim suffix (<c>_de</c>, or the site's document
    /// <c>propertySuffix</c> — a <c>.</c> where the site configures one, never an
    /// invented <c>_</c>).
    /// </summary>
    public string PropertyOf(string field, bool localized, string? locale) =>
        localized && !string.Equals(locale, DefaultLocale, System.StringComparison.OrdinalIgnoreCase)
            ? field + SuffixOf(locale!)
            : field;

    private static readonly string[] DefaultOwnedTypes =
        ["mgnl:contentNode", "mgnl:metaData", "mgnl:resource", "mgnl:area", "mgnl:component"];
}
